using UnityEngine;

namespace JalveVio.Core {

  /// <summary>
  /// A manager that lives once in the scene and is found there on first use, as SerialCommsManager
  /// finds itself.
  /// </summary>
  public abstract class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
  {
    private static T _instance;
    public static T Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = FindObjectOfType<T>();
        }
        return _instance;
      }
    }
  }
}
