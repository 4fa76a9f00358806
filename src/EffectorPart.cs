using CalveVan;
using JalveVio.Bottango.Articulation;

/// <summary>
/// What an effector part needs to be driven by a driver: its identifier on the board and its
/// registration with a driver.
/// </summary>
public interface IHardwareEffector
{
	string GetSerialIdentifier();
	void RegisterWithSerialController(SerialController controller);
	void DeregisterWithSerialController();
}

/// <summary>
/// A part that drives hardware. Registering it adds it to the driver's metadata and its hardware to
/// the driver; the driver then registers it on the board.
/// </summary>
public class EffectorPart : Part, IHardwareEffector
{
	public ISerialHardwareConfiguration hardwareConfiguration { get; protected set; }
	public SerialController registeredController { get; private set; }
	public ISerialEffector serialEffector { get; private set; }
	/// <summary>The last position the hardware reported, if it reports one.</summary>
	public int? reportedSignal { get; private set; }

	public EffectorPart(string name, ISerialHardwareConfiguration hardwareConfiguration = null) : base(name)
	{
		this.hardwareConfiguration = hardwareConfiguration;
	}

	public string GetSerialIdentifier()
	{
		return hardwareConfiguration.GetIdentifier();
	}

	public void RegisterWithSerialController(SerialController controller)
	{
		if (controller == null)
			return;

		SerialCommsManager.Instance.GetMetaDataForController(controller).Effectors.Add(this);
		registeredController = controller;
		serialEffector = controller.AddEffector(hardwareConfiguration);
	}

	public void DeregisterWithSerialController()
	{
		if (registeredController == null)
			return;

		SerialCommsManager.Instance.GetMetaDataForController(registeredController)?.Effectors.Remove(this);
		if (serialEffector != null)
		{
			registeredController.RemoveEffector(serialEffector);
		}
		registeredController = null;
		serialEffector = null;
	}

	public void OnHardwareSignalReported(int position)
	{
		reportedSignal = position;
	}
}

/// <summary>
/// A motor: an effector whose position the studio and the hardware agree on once it is
/// synchronized.
/// </summary>
public class Motor : EffectorPart, ISelectable
{
	public bool synchronized { get; private set; }

	public Motor(string name, ISerialHardwareConfiguration hardwareConfiguration = null) : base(name, hardwareConfiguration)
	{
	}

	public void SetSynchronized(bool synchronized)
	{
		this.synchronized = synchronized;
	}
}

/// <summary>
/// A Dynamixel motor on a Dynamixel bus, known by its bus id.
/// </summary>
public class Dynamixel : Motor
{
	public Dynamixel(string name, byte id, int minGoal, int maxGoal, int maxSpeed, int protocol, DynamixelControlTable controlTable) : base(name)
	{
		hardwareConfiguration = new DynamixelHardwareConfiguration(id, minGoal, maxGoal, maxSpeed, protocol, controlTable, this);
	}
}

public enum I2SExportedAudioStatus
{
	Unknown,
	NotExported,
	Exported
}

/// <summary>
/// A media (audio) effector, which can be exported to a board's I2S audio module.
/// </summary>
public class BotMediaEffector
{
	public I2SExportedAudioStatus i2sExportedAudioStatus { get; private set; } = I2SExportedAudioStatus.Unknown;

	public void UpdateI2SExportedAudioStatus(I2SExportedAudioStatus status)
	{
		i2sExportedAudioStatus = status;
	}
}
