using System.Collections.Generic;
using JalveVio.Bottango.Articulation;

namespace CalveVan {

  /// <summary>
  /// A driver API effector on a controller: it holds the curves handed to it, in order, until each
  /// is sent. The studio adds curves on the main thread while the loop thread takes them.
  /// </summary>
  public class SerialEffector : ISerialEffector {
    protected readonly List<IMovementCurve> curves = new List<IMovementCurve>();
    private bool invalid;

    public ISerialHardwareConfiguration HardwareConfiguration { get; }

    public SerialEffector(ISerialHardwareConfiguration configuration) {
      HardwareConfiguration = configuration;
    }

    public string GetDescription() {
      return HardwareConfiguration.GetDescription();
    }

    public void AddCurve(IMovementCurve curve) {
      lock (curves) {
        if (!invalid) {
          curves.Add(curve);
        }
      }
    }

    public int PendingCurveCount {
      get { lock (curves) { return curves.Count; } }
    }

    public void Stop() {
      ClearAllCurves(false);
    }

    public void Invalidate() {
      invalid = true;
      ClearAllCurves(false);
    }

    /// <summary>
    /// Clears the curves held here; the device-wide clear is the controller's to send.
    /// </summary>
    public void ClearAllCurves(bool sendToDevice) {
      lock (curves) {
        curves.Clear();
      }
    }

    /// <summary>
    /// The next curve in line, as a command intent; the curve leaves this effector once the intent
    /// has produced its command.
    /// </summary>
    public virtual ICommandIntent GetCurveCommandIntent(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS) {
      lock (curves) {
        if (curves.Count == 0) {
          return null;
        }
        IMovementCurve curve = curves[0];
        return new CommandIntent_SetBezierCurve(HardwareConfiguration.GetIdentifier(), curve, () => { lock (curves) { curves.Remove(curve); } });
      }
    }
  }
}
