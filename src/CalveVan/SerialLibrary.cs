using System;

namespace CalveVan {

  public enum SerialMode {
    REAL,
    JustLog
  }

  public enum SerialMode_Bottango {
    REAL,
    JustLog
  }

  public static class Config {
    /// <summary>JustLog replaces every link with one that only logs, so no hardware is touched.</summary>
    public static SerialMode_Bottango SerialMode { get; internal set; } = SerialMode_Bottango.REAL;
  }

  public static class SerialLibrary {
    public static void Setup(ILogger logger, SerialMode mode) {
      Utils.Logger = logger;
      Config.SerialMode = mode == SerialMode.JustLog ? SerialMode_Bottango.JustLog : SerialMode_Bottango.REAL;
    }
  }

  public class ConsoleLogger : ILogger {
    public void log(string msg, long timeMs) {
      Console.WriteLine("[" + timeMs + "] " + msg);
    }
  }
}
