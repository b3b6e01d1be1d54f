// Stands in for the Unity engine's UI (UnityEngine.UI): components that only hold the values the scripts
// set; nothing is laid out or drawn. A Button's onClick is invoked by the host program.
using System;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Only Sliced exists here, so a new Image's type is Sliced. In Unity the enum also has
        /// Simple, Tiled and Filled, and a new Image is Simple.
        /// </summary>
        public enum Type { Sliced }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent
        {
            private Action _listeners;
            public void AddListener(Action listener) => _listeners += listener;
            public void RemoveListener(Action listener) => _listeners -= listener;
            public void Invoke() => _listeners?.Invoke();
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport, content;
        public bool horizontal, vertical;
    }

    public class RectMask2D : MonoBehaviour { }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public bool childControlHeight, childControlWidth, childForceExpandHeight, childForceExpandWidth;
        public float spacing;
        public RectOffset padding;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight, flexibleHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { PreferredSize }

        public FitMode verticalFit;
    }
}
