// Stand-in for TextMesh Pro (TMPro), which is not on this machine: an input field and a
// text label as plain components that hold their text.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public string text = string.Empty;
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
    }
}
