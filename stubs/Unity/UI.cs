// Stand-in for Unity's UI and TextMeshPro: plain data that the code fills and a test can read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        /// <summary>
        /// Anchors start at 0,0 here, not at Unity's 0.5,0.5. offsetMin and offsetMax are plain
        /// fields here, while Unity derives them from anchoredPosition and sizeDelta.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// The rect always starts at 0,0 and takes its size from sizeDelta alone. Unity places it
        /// at minus pivot times size and adds the anchor span to the size.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
        public enum Axis { Horizontal, Vertical }
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public bool overrideSorting; }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) { listeners.Add(a); }
        public void RemoveListener(Action a) { listeners.Remove(a); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) { listeners.Add(a); }
        public void RemoveListener(Action<T> a) { listeners.Remove(a); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T v) { foreach (Action<T> a in listeners.ToArray()) a(v); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public Type type;
        public enum Type { Simple, Sliced, Tiled, Filled }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class Text : MaskableGraphic
    {
        public string text = "";
        public int fontSize = 14;
        public Font font;
        public TextAnchor alignment;
    }
    public class Selectable : Behaviour { public bool interactable = true; public Image image; }
    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
    }
    /// <summary>
    /// Has no isOn or onValueChanged, which Unity's Toggle has.
    /// </summary>
    public class Toggle : Selectable
    {
    }
    public class ScrollRect : Behaviour { public RectTransform content; public float verticalNormalizedPosition = 1f; }
    public class LayoutElement : Behaviour { public float minWidth, minHeight, preferredWidth, preferredHeight, flexibleWidth, flexibleHeight; }
    public class HorizontalOrVerticalLayoutGroup : Behaviour { public float spacing; public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight; public RectOffset padding = new RectOffset(); }
    public class ContentSizeFitter : Behaviour { public FitMode verticalFit, horizontalFit; public enum FitMode { Unconstrained, MinSize, PreferredSize } }
}

namespace UnityEngine
{
    public class Font : Object { }
    public class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; } }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public float fontSize = 14f;
        public bool enableAutoSizing, richText = true, enableWordWrapping;
        public float fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public class TextMeshProUGUI : TMP_Text { }
}
