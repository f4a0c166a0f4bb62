/*
 * Stand-in for the engine's UI graphics: a Graphic's colour, raycast flag and rect transform, an
 * Image showing a sprite (simple or sliced) and a LayoutElement that can leave the layout.
 */
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
