// Stand-in for UnityEngine.UI (uGUI) and the UnityEngine Canvas types: settings kept, no layout or drawing.
using UnityEngine.Events;

namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
    }

    public partial class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        /// <summary>
        /// Starts at 0 in this stub, unlike Unity, where an Image's multiplier starts at 1.
        /// </summary>
        public float pixelsPerUnitMultiplier { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Starts as an all-zero block in this stub, unlike Unity, where a Selectable starts with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;

        // Listeners added at run time are not copied: a button made by Instantiate starts with none.
        internal override Component CloneComponent()
        {
            var copy = (Button)base.CloneComponent();
            copy.m_OnClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public partial class ScrollRect : MonoBehaviour
    {
        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        /// <summary>
        /// horizontal, vertical and inertia start false and scrollSensitivity starts at 0 in this
        /// stub; in Unity, a new ScrollRect starts with true, true, true and 1.
        /// </summary>
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public bool inertia { get; set; }
        public float scrollSensitivity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public partial class RectMask2D : MonoBehaviour
    {
    }

    public partial class Mask : MonoBehaviour
    {
    }

    public abstract partial class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft,
            UpperRight,
            LowerLeft,
            LowerRight
        }

        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; }
    }

    public partial class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public sealed partial class LayoutRebuilder
    {
        // Nothing reads laid-out positions in the stand-in, so there is nothing to rebuild.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
