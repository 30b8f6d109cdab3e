// Stand-in for UnityEngine's 3D text component (TextMesh) and its text alignment: the text and its settings are kept, nothing is drawn.
namespace UnityEngine
{
    public enum TextAlignment { Left, Center, Right }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
