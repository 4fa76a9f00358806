/*
 * Log stamps each message with SerialTime.Now and forwards it to the replaceable Logger; the
 * assertions log, then throw a plain Exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace CalveVan {

  public static class Utils {

    public static ILogger Logger = new ConsoleLogger();

    /// <summary>
    /// Synchronized locks on the Utils type, so concurrent Log calls reach Logger one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Log(string msg) {
      long now = SerialTime.Now;
      Logger.log(msg, now);
    }

    public static void AssertThat(bool assertion, string message = "") {
      if (!assertion) {
        Log("ASSERTION FAILED: " + message);
        throw new Exception("Assertion failed: " + message);
      }
    }

    public static void AssertNotNull(object obj) {
      if (obj == null) {
        Log("ASSERTION FAILED: Cannot be null");
        throw new Exception("Cannot be null");
      }
    }
  }
}
