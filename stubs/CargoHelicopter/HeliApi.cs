// Stand-in for the cargo helicopter mod's public API (CargoHelicopter.Api.HeliApi), which other mods read by name.
using System.Collections.Generic;
using CargoHelicopter.Heliport;
using Mafi.Core.Vehicles.Trucks;

namespace CargoHelicopter.Api
{
    public enum HeliLandingState
    {
        None = 0,
        Airborne = 1,
        Landed = 2,
    }

    public static class HeliApi
    {
        internal sealed class Heli
        {
            public Truck Truck;
            public HeliLandingState LandingState = HeliLandingState.Landed;
            /// <summary>Just built: still coming out of its heliport until the next sim step.</summary>
            public bool Emerging = true;
        }

        internal static readonly Dictionary<int, Heli> s_helis = new Dictionary<int, Heli>();

        /// <summary>A helicopter just built stands landed at its heliport, emerging.</summary>
        internal static void Track(Truck truck) => s_helis[truck.Id.Value] = new Heli { Truck = truck };

        public static bool IsHelicopter(int vehicleId) => s_helis.ContainsKey(vehicleId);

        public static HeliLandingState GetLandingState(int vehicleId) =>
            s_helis.TryGetValue(vehicleId, out Heli h) ? h.LandingState : HeliLandingState.None;

        /// <summary>True while the dispatcher holds the helicopter (flying home or parked at a stand).</summary>
        public static bool IsManaged(int vehicleId) => HeliportDispatch.s_heli.ContainsKey(vehicleId);

        /// <summary>True while the helicopter is still coming out of the heliport that built it.</summary>
        public static bool IsEmergingOrPending(int vehicleId) => s_helis.TryGetValue(vehicleId, out Heli h) && h.Emerging;
    }
}
