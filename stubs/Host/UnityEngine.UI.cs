// Stand-in for Unity's UnityEngine.UI module and Il2CppInterop (not served by any registry): graphics,
// buttons and scroll views that keep their state. A click is Button.onClick.Invoke(); nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture2D texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode;
    }

    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new();
            public void AddListener(Action action) => _listeners.Add(action);
            public void Invoke() { foreach (var listener in _listeners.ToArray()) listener(); }
        }

        public ButtonClickedEvent onClick { get; set; } = new();
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
    }

    public sealed class ScrollRect : Behaviour
    {
        private float _vertical = 1;
        public RectTransform content { get; set; }
        /// <summary>1 is the top of the content, 0 the bottom.</summary>
        public float verticalNormalizedPosition { get => _vertical; set => _vertical = Math.Clamp(value, 0, 1); }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Returns the managed System.Type here, while Il2CppInterop returns the IL2CPP runtime's
        /// Il2CppSystem.Type for T.
        /// </summary>
        public static Type Of<T>() => typeof(T);
    }
}
