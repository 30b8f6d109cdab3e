// Stand-in for the host game's entity parts the Truck HQ touches outside the vehicles (entity titles, static entity state and path-finding targets, storages, ports).
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Entities
{
    public static partial class EntityTitleExtensions
    {
        /// <summary>The name the player sees: the entity's proto name.</summary>
        public static string GetTitle(this IEntity entity) => entity.Prototype?.Strings.Name.TranslatedString ?? "";
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntity
    {
        bool IsPaused { get; }
        bool IsConstructed { get; }
    }

    public abstract partial class StaticEntity
    {
        public bool IsPaused { get; set; }
        public bool IsConstructed { get; set; }
        public Tile3i CenterTile { get; set; }

        /// <summary>When true, vehicles drive to <see cref="GetCustomPfTargetTiles"/> instead of the entity's own tiles.</summary>
        protected virtual bool AlwaysUseCustomPfTargetTiles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool GetCustomPfTargetTiles(int retryNumber, Lyst<Tile2i> outTiles) => false;

        /// <summary>The tile vehicles drive to when they come to this entity.</summary>
        public Tile2i GetVehicleTargetTile(int retryNumber = 0)
        {
            var tiles = new Lyst<Tile2i>();
            if (AlwaysUseCustomPfTargetTiles && GetCustomPfTargetTiles(retryNumber, tiles) && tiles.IsNotEmpty) return tiles.First;
            return CenterTile.Xy;
        }
    }
}

namespace Mafi.Core.Ports.Io
{
    /// <summary>A port of a building, named by a letter.</summary>
    public partial class IoPort
    {
        public IoPort(char name) { Name = name; }
        public char Name { get; }
    }
}
