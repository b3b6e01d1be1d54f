// Stands in for the Unity engine's TextMesh Pro (TMPro): a text component that only holds what the scripts set.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }
}
