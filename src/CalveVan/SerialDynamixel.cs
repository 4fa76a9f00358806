using System;
using JalveVio.Bottango.Articulation;

namespace CalveVan {

  /// <summary>
  /// A Dynamixel motor on a controller. Its curves are sampled: each tick that a curve covers sends
  /// the goal position at that time, within MinGoal and MaxGoal; a curve is done once its end has
  /// been sent. When pollPosition is set it asks for its present position.
  /// </summary>
  public class SerialDynamixel : SerialEffector, IClosedLoopSerialEffector {
    public const string GOAL_POSITION = "gGOAL";
    private readonly DynamixelHardwareConfiguration configuration;
    public bool pollPosition;

    public SerialDynamixel(DynamixelHardwareConfiguration configuration, SerialController controller) : base(configuration) {
      this.configuration = configuration;
    }

    public bool ShouldPollPosition() {
      return pollPosition;
    }

    public override ICommandIntent GetCurveCommandIntent(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS) {
      lock (curves) {
        if (curves.Count == 0 || curves[0].startTimeMS > timeInMS) {
          return null;
        }
        IMovementCurve curve = curves[0];
        int goal = (int)Math.Round(curve.Evaluate(timeInMS));
        goal = Math.Max(configuration.MinGoal, Math.Min(configuration.MaxGoal, goal));
        bool last = timeInMS >= curve.startTimeMS + curve.durationMS;
        return new CommandIntent_SetBezierCurve(() => { if (last) { lock (curves) { curves.Remove(curve); } } }, GOAL_POSITION, configuration.Id, goal);
      }
    }
  }
}
