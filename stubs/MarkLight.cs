// Stand-in for the MarkLight UI framework, which is not on this machine: views, view fields
// and a view switcher, with only what MainView.cs and MainScene.cs use.
using System.Collections.Generic;
using UnityEngine;

namespace MarkLight
{
    public class ViewField<T>
    {
        public T Value;
    }

    public class _string : ViewField<string>
    {
    }

    public class _bool : ViewField<bool>
    {
    }

    public class View : MonoBehaviour
    {
        public _bool IsVisible = new _bool { Value = true };

        public virtual void Initialize()
        {
        }
    }
}

namespace MarkLight.Views.UI
{
    public class UIView : View
    {
    }

    public class Group : UIView
    {
    }

    public class Button : UIView
    {
    }

    public class ViewSwitcher : UIView
    {
        public List<View> Views = new List<View>();

        // shows only the child view at index
        public void SwitchTo(int index, bool animate)
        {
            for (int i = 0; i < Views.Count; i++)
            {
                Views[i].IsVisible.Value = i == index;
            }
        }
    }
}
