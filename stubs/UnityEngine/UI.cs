// Stand-in for the Unity engine (UnityEngine): the canvas, UI components, UnityEvent and the TextMeshPro input field; no layout or rendering.
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        /// <summary>
        /// Listeners are called only when Render is invoked; Unity raises this event itself before
        /// it renders canvases.
        /// </summary>
        internal static void Render() => willRenderCanvases?.Invoke();

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }

    public class GridLayoutGroup : Behaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; }
    }

    public class ContentSizeFitter : Behaviour { }

    public class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        UnityAction<T0> listeners;

        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.Behaviour
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string value = "";

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public string text
        {
            get => value;
            set
            {
                if (value == this.value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
