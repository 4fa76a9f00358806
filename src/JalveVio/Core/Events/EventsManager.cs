using System.Collections.Generic;


namespace JalveVio.Core.Events {

  public class BaseEvent
  {
  }

  public interface IEventResponder
  {
    void HandleEvent(BaseEvent baseEvent);
  }

  /// <summary>
  /// The studio's event bus: every registered responder gets every event sent, synchronously, in
  /// the order the responders registered.
  /// </summary>
  public class EventsManager : SceneSingleton<EventsManager>
  {
    private readonly List<IEventResponder> responders = new List<IEventResponder>();

    public void RegisterResponder(IEventResponder responder, bool register)
    {
      if (register && !responders.Contains(responder))
      {
        responders.Add(responder);
      }
      else if (!register)
      {
        responders.Remove(responder);
      }
    }

    public void SendEvent(BaseEvent e)
    {
      foreach (IEventResponder responder in responders.ToArray())
      {
        responder.HandleEvent(e);
      }
    }
  }
}
