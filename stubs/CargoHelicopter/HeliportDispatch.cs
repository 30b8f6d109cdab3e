// Stand-in for the cargo helicopter mod's dispatcher (CargoHelicopter.Heliport.HeliportDispatch): homes, stands and return flights of helicopters.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace CargoHelicopter.Heliport
{
    public static class HeliportDispatch
    {
        /// <summary>A heliport the helicopters land at: a depot at a position with a number of landing stands.</summary>
        public sealed class Port
        {
            public readonly int DepotId;
            public readonly Tile2f Position;
            public readonly int Stands;
            public Port(int depotId, Tile2f position, int stands) { DepotId = depotId; Position = position; Stands = stands; }
        }

        /// <summary>A helicopter the dispatcher holds: flying home, or parked at a stand of DepotId.</summary>
        public sealed class Managed
        {
            public const int ST_RETURNING = 5;
            public const int ST_PARKED = 10;
            public int State;
            public int DepotId;
        }

        private static readonly Dictionary<int, int> s_homeDepotByHeli = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_freeStandsByDepot = new Dictionary<int, int>();
        internal static readonly Dictionary<int, Managed> s_heli = new Dictionary<int, Managed>();
        private static readonly Dictionary<int, Port> s_ports = new Dictionary<int, Port>();
        private static VehicleGoalsFactory s_goalsFactory;
        private static NavigateToJob.Factory s_navJobFactory;

        /// <summary>Starts a fresh dispatcher whose helicopters fly to their goals as the game's vehicles go to theirs.</summary>
        public static void Reset(VehicleGoalsFactory goalsFactory, NavigateToJob.Factory navJobFactory)
        {
            s_goalsFactory = goalsFactory;
            s_navJobFactory = navJobFactory;
            s_homeDepotByHeli.Clear();
            s_freeStandsByDepot.Clear();
            s_heli.Clear();
            s_ports.Clear();
            HeliApi.s_helis.Clear();
        }

        public static void AddPort(int depotId, Tile2f position, int stands)
        {
            s_ports[depotId] = new Port(depotId, position, stands);
            s_freeStandsByDepot[depotId] = stands;
        }

        public static void RemovePort(int depotId)
        {
            s_ports.Remove(depotId);
            s_freeStandsByDepot.Remove(depotId);
            foreach (int heli in s_heli.Where(kv => kv.Value.DepotId == depotId).Select(kv => kv.Key).ToList()) s_heli.Remove(heli);
        }



        public static int FreeStands(int depotId) => s_freeStandsByDepot.TryGetValue(depotId, out int n) ? n : 0;

        /// <summary>
        /// A helicopter just built is based at the nearest port and lands on one of its stands; at a port
        /// without a free stand it is blocked, and TryBeginReturn offers it to another port.
        /// </summary>
        internal static void HomeAtNearestPort(Truck truck)
        {
            Port nearest = s_ports.Values.OrderBy(p => p.Position.DistanceSqrTo(truck.Position2f)).FirstOrDefault();
            if (nearest == null) return;
            s_homeDepotByHeli[truck.Id.Value] = nearest.DepotId;
            TryBeginReturn(nearest, nearest.DepotId, truck, truck.Id.Value, false);
        }

        /// <summary>Drops a helicopter that left the world, giving back its stand.</summary>
        internal static void Forget(int heliId)
        {
            if (s_heli.TryGetValue(heliId, out Managed m) && s_ports.TryGetValue(m.DepotId, out Port p)) AbortManaged(heliId, p, m, "removed");
            s_homeDepotByHeli.Remove(heliId);
            HeliApi.s_helis.Remove(heliId);
        }

        /// <summary>
        /// Starts a return flight of the helicopter to the port: it takes one of the port's stands, takes off,
        /// flies there a tile per sim step as vehicles go, and lands. A port without a free stand refuses unless
        /// allowWithoutStand, and the helicopter is then offered to another port with TryMigrateBlockedHeli.
        /// </summary>
        public static bool TryBeginReturn(Port port, int depotId, Truck truck, int heliId, bool allowWithoutStand)
        {
            if (port == null || truck == null || !HeliApi.s_helis.TryGetValue(heliId, out HeliApi.Heli heli)) return false;
            if (s_heli.ContainsKey(heliId)) return false;
            if (FreeStands(depotId) <= 0 && !allowWithoutStand)
            {
                TryMigrateBlockedHeli(heliId, depotId);
                return false;
            }
            s_freeStandsByDepot[depotId] = FreeStands(depotId) - 1;
            s_homeDepotByHeli[heliId] = depotId;
            s_heli[heliId] = new Managed { State = Managed.ST_RETURNING, DepotId = depotId };
            heli.LandingState = HeliLandingState.Airborne;
            truck.GoTo(port.Position.Tile2i, s_goalsFactory, s_navJobFactory);
            return true;
        }

        /// <summary>Lets go of a managed helicopter: it leaves the dispatcher and its stand at the port is free again.</summary>
        public static void AbortManaged(int heliId, Port port, Managed managed, string reason)
        {
            if (!s_heli.Remove(heliId)) return;
            if (port != null && s_freeStandsByDepot.ContainsKey(port.DepotId)) s_freeStandsByDepot[port.DepotId]++;
            Log.Info($"[CargoHelicopter] heli {heliId} released from depot {managed?.DepotId}: {reason}");
        }

        /// <summary>Moves the home of a helicopter that cannot land at currentHome to the port with the most free stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryMigrateBlockedHeli(int heliId, int currentHome)
        {
            Port best = s_ports.Values.Where(p => p.DepotId != currentHome && FreeStands(p.DepotId) > 0)
                .OrderByDescending(p => FreeStands(p.DepotId)).FirstOrDefault();
            if (best == null) return false;
            s_homeDepotByHeli[heliId] = best.DepotId;
            return true;
        }

        /// <summary>One simulation step: emerging helicopters are out; flying helicopters that reached their port land and park there.</summary>
        public static void SimUpdate()
        {
            foreach (HeliApi.Heli h in HeliApi.s_helis.Values) h.Emerging = false;
            foreach (var kv in s_heli)
            {
                if (kv.Value.State != Managed.ST_RETURNING) continue;
                HeliApi.s_helis.TryGetValue(kv.Key, out HeliApi.Heli h);
                // Still flying: the return flight is the helicopter's job until it reaches the port.
                if (h != null && !h.Truck.IsIdle) continue;
                kv.Value.State = Managed.ST_PARKED;
                if (h == null) continue;
                h.LandingState = HeliLandingState.Landed;
                if (s_ports.TryGetValue(kv.Value.DepotId, out Port port)) h.Truck.Spawn(port.Position, h.Truck.Direction);
            }
        }
    }
}
