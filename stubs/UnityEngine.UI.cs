// Stand-in for Unity's UI (UnityEngine.UI), which is not on this machine: widgets as
// plain components that hold their state; the example host shows them and types into them.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Toggle : Selectable
    {
        public bool isOn;
    }

    public class Button : Selectable
    {
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}
