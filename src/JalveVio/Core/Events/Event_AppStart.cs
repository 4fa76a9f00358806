/*
 * Static app-start event: CastEvent invokes the handlers on onEvent_AppStart, and does nothing
 * when none are subscribed.
 */
using System;
using UnityEngine;

namespace JalveVio.Core.Events {

  public class Event_AppStartArguments
  {

  }

  public static class Event_AppStart
  {
    public static Action<Event_AppStartArguments> onEvent_AppStart;
    public static void CastEvent(Event_AppStartArguments arguments)
    {
      if (onEvent_AppStart != null) onEvent_AppStart(arguments);
    }
  }
}
