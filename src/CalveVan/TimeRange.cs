/*
 * Immutable pair of float start and end times.
 */
namespace CalveVan {

  public class TimeRange {

    public float StartTime { get; }
    public float EndTime { get; }

    public TimeRange(float startTime, float endTime) {
      StartTime = startTime;
      EndTime = endTime;
    }
  }
}
