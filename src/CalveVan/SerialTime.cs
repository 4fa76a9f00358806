using System;

namespace CalveVan {

  internal class SystemTimeProvider : ISerialTime
  {
    /// <summary>
    /// Because it is based on wall-clock time, clock changes shift the result.
    /// </summary>
    private Int64 _baseline = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
    public Int64 Now => DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - _baseline;
  }

  internal class FakeTimeProvider : ISerialTime
  {
    private Int64 _fakeTime;
    public Int64 Now => _fakeTime;

    public FakeTimeProvider(Int64 fakeTime) {
      _fakeTime = fakeTime;
    }
  }


  internal class StopwatchTimePrivder : ISerialTime {
    System.Diagnostics.Stopwatch stopWatch;
    public Int64 Now => GetNow();

    public StopwatchTimePrivder() {
       stopWatch = new System.Diagnostics.Stopwatch();
       stopWatch.Start();
    }

    private Int64 GetNow() {
      return stopWatch.ElapsedMilliseconds;
    }

  }


  //we switched SystemTimeProvider to Stopwatch time b/c the time provider was resetting fairly often
  //C# apparently doesn't have any native sense of waiting a elapsed time, so we have to roll our own...
  public class SerialTime {
    internal static ISerialTime _time = new StopwatchTimePrivder();
    public static Int64 Now {
      get => _time.Now;
      set => _time = new FakeTimeProvider(value);
    }
  }
}
