// Stand-in for the host's fluid level indicator (Mafi.Unity.Factory.Transports) and the view of storages that show one (FluidStorageMb, made by StorageMbFactory).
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

namespace Mafi.Unity.Entities.Static
{
    using System.IO;
    using System.Runtime.CompilerServices;
    using Mafi.Core.Buildings.Storages;
    using Mafi.Unity.Entities;
    using Mafi.Unity.Factory.Transports;

    /// <summary>The view of a storage that shows its fluid level on a gauge.</summary>
    public partial class FluidStorageMb : EntityMb
    {
        private StorageBase m_storage;
        private StrongBox<FluidIndicatorState> m_fluidIndicatorState;

        internal void Bind(StorageBase storage, FluidIndicatorState indicator)
        {
            m_storage = storage;
            m_fluidIndicatorState = new StrongBox<FluidIndicatorState>(indicator);
        }
    }

    public partial class StorageMbFactory
    {
        /// <summary>
        /// The view component: for a storage with a fluid indicator, a FluidStorageMb with its gauge
        /// (a renderer named after the indicator's model); else a plain EntityMb.
        /// </summary>
        private EntityMb addView(GameObject go, Storage entity)
        {
            string gaugePath = entity.Prototype.FluidIndicatorPath;
            if (string.IsNullOrEmpty(gaugePath)) return go.AddComponent<EntityMb>();
            var gauge = new GameObject(Path.GetFileName(gaugePath));
            gauge.transform.SetParent(go.transform, false);
            gauge.AddComponent<MeshFilter>();
            MeshRenderer renderer = gauge.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = gauge.name };
            FluidStorageMb mb = go.AddComponent<FluidStorageMb>();
            mb.Bind(entity, new FluidIndicatorState(renderer));
            return mb;
        }
    }
}
