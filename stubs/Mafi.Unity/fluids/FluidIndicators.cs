// Stand-in for the host's fluid level indicator (Mafi.Unity.Factory.Transports): the gauge renderer and the color it shows.
using UnityEngine;

namespace Mafi.Unity.Factory.Transports
{
    /// <summary>
    /// Colors a fluid gauge: SetColor sets the color it moves to, SkipTransition puts that color on
    /// the gauge's material at once.
    /// </summary>
    public partial class FluidIndicatorState
    {
        private readonly MeshRenderer m_renderer;
        private Color m_targetColor;

        public FluidIndicatorState(MeshRenderer renderer) { m_renderer = renderer; }

        public Color CurrentColor { get; private set; }

        public void SetColor(Color color) => m_targetColor = color;

        public void SkipTransition()
        {
            CurrentColor = m_targetColor;
            if (m_renderer != null) m_renderer.sharedMaterial?.SetColor("_Color", m_targetColor);
        }
    }
}
