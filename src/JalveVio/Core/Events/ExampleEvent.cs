/*
 * Static event holder: CastEvent passes the two-integer argument object to the handlers on
 * onExampleEvent, and does nothing when none are subscribed.
 */
using System;
using UnityEngine;

namespace JalveVio.Core.Events {

  public class ExampleEventArguments
  {
    public int myArg1;

    public int myArg2;
  }

  public static class ExampleEvent
  {
    public static Action<ExampleEventArguments> onExampleEvent;
    public static void CastEvent(ExampleEventArguments arguments)
    {
      if (onExampleEvent != null) onExampleEvent(arguments);
    }
  }
}
