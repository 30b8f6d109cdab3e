// Stand-in for the host game's entity highlights (namespace Mafi.Unity.Entities), tile-to-world conversions (namespace Mafi.Unity) and the placement preview (namespace Mafi.Unity.InputControl.Factory).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using UnityEngine;

namespace Mafi.Unity.Entities
{
    /// <summary>Keeps the colour highlights drawn over entities; each added highlight has its own handle.</summary>
    public partial class EntitiesRenderingManager
    {
        private readonly Dictionary<ulong, (IEntity Entity, ColorRgba Color)> m_highlights = new Dictionary<ulong, (IEntity, ColorRgba)>();
        private ulong m_lastHandle;

        public IEnumerable<(IEntity Entity, ColorRgba Color)> Highlights => m_highlights.Values;

        public ulong AddHighlight(IEntity entity, ColorRgba color)
        {
            ulong handle = ++m_lastHandle;
            m_highlights[handle] = (entity, color);
            return handle;
        }

        public void RemoveHighlight(ulong handle) => m_highlights.Remove(handle);
    }
}

namespace Mafi.Unity
{
    /// <summary>Tile coordinates to world space: one world unit per tile, height Z up along world Y.</summary>
    public static partial class UnityExtensions
    {
        public static Vector3 ToGroundCenterVector3(this Tile3i tile) => new Vector3(tile.X + 0.5f, tile.Z, tile.Y + 0.5f);
    }
}

namespace Mafi.Unity.InputControl.Factory
{
    /// <summary>The ghost of a layout entity while the player places it; pooled and re-initialized for each proto.</summary>
    public partial class LayoutEntityPreview
    {
        public ILayoutEntityProto Proto { get; private set; }
        public bool IsDestroyed { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ILayoutEntityProto proto)
        {
            Proto = proto;
            IsDestroyed = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyAndReturnToPool()
        {
            IsDestroyed = true;
            Proto = null;
        }
    }
}
