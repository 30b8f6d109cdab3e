// Stand-in for the host game's save: the world as the game stores it and each mod's serialized settings.
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;

namespace StandIn
{
    /// <summary>What <see cref="StandInGame.Save"/> keeps and a <see cref="StandInGame"/> made with it loads.</summary>
    public sealed class GameSave
    {
        internal GameSave(string gameName, int connectivityDirtyBits)
        {
            GameName = gameName;
            ConnectivityDirtyBits = connectivityDirtyBits;
        }

        public string GameName { get; }
        /// <summary>The size of the vehicle connectivity's dirty-chunk map when saved.</summary>
        internal int ConnectivityDirtyBits { get; }
        internal List<SavedEntity> Entities { get; } = new List<SavedEntity>();
        /// <summary>The logistics zones the player drew: each one's mask bit and tiles.</summary>
        internal List<(ulong Mask, Tile2i Min, Tile2i Max)> Zones { get; } = new List<(ulong, Tile2i, Tile2i)>();
        /// <summary>The workers the workers manager held back.</summary>
        internal int WorkersWithheld { get; set; }
        /// <summary>Each mod's JsonConfig as it serialized itself, by mod name.</summary>
        public Dictionary<string, string> ModConfigs { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One entity as the game stores it: proto, id, tile, what it holds (a storage's contents, a truck's cargo), a vehicle's pose,
    /// fuel and zones, a transport's path and the goods on it, a building's rotation, a storage's truck levels, logistics switches and whether the player picked its product.
    /// </summary>
    internal sealed record SavedEntity(Proto.ID Proto, int Id, Tile2i Tile, List<(Proto.ID Product, Quantity Quantity)> Products,
        bool IsSpawned, Tile2f Position, AngleDegrees1f Direction, Quantity Fuel, ulong ZoneMask, TransportTrajectory Trajectory,
        List<(Proto.ID Product, Quantity Quantity, int Waypoint)> Transported, Direction90 Rotation, (Percent Import, Percent Export) Levels,
        (LogisticsControl Input, LogisticsControl Output) Logistics, bool ProductPicked);
}
