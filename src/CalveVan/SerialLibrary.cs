using System;

namespace CalveVan {

  public enum SerialMode {
    REAL,
    JustLog
  }

  public static class Config {
    /// <summary>JustLog replaces every link with one that only logs, so no hardware is touched.</summary>
    public static SerialMode SerialMode { get; internal set; } = SerialMode.REAL;
  }

  public static class SerialLibrary {
    public static void Setup(ILogger logger, SerialMode mode) {
      Utils.Logger = logger;
      Config.SerialMode = mode;
    }
  }

  public class ConsoleLogger : ILogger {
    public void log(string msg, long timeMs) {
      Console.WriteLine("[" + timeMs + "] " + msg);
    }
  }
}
