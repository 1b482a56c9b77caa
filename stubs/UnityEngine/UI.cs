// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (Unity.TextMeshPro): the components
// keep the values set on them; layout is not computed.
using UnityEngine;

namespace UnityEngine.UI
{
    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public TextAnchor childAlignment;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        public FitMode horizontalFit, verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth, preferredWidth, minHeight, preferredHeight, flexibleWidth, flexibleHeight;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity UI, which recomputes the layout under the root
        /// at once; sizes and positions stay as they were set.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public bool enableAutoSizing;
        public float fontSize;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }
}
