/*
 * Each frame, copies the source text into the target once both references are assigned.
 */
namespace JalveVio.Core.UI {
  using UnityEngine;
  using TMPro;

  public class TextMirror : MonoBehaviour {

    public TextMeshProUGUI source;
    public TextMeshProUGUI target;

    void Update() {
      if (source != null && target != null) {
        target.text = source.text;
      }
    }
  }
}
