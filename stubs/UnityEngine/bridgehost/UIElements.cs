// Stand-in for UnityEngine's UI elements (namespace UnityEngine.UIElements): the font size of an inline style.
namespace UnityEngine.UIElements
{
    public sealed partial class InlineStyle
    {
        public StyleLength fontSize;
    }
}
