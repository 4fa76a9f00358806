// Stand-in for TextMesh Pro's UI text component (TMPro.TextMeshProUGUI): a text property only.
using UnityEngine;

namespace TMPro
{
	public class TextMeshProUGUI : MonoBehaviour
	{
		public string text { get; set; } = string.Empty;
	}
}
