using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Keeps a BridgeVehicleScaler on every Terex truck view. BridgeAccessPatch adds the scaler when
    /// the view is made; a view that lost it gets it back here, with the same base scale. Views that
    /// are gone are dropped from TerexTruckVisualPatch.Views. One instance lives per session.
    /// </summary>
    public class TerexScalerHealer : MonoBehaviour
    {
        // Same base scale as BridgeAccessPatch.TruckCreate_Postfix gives the Terex trucks.
        private const float TEREX_BASE_SCALE = 0.952f;
        private const float CHECK_INTERVAL_SEC = 1f;
        private float _nextCheckTime;

        void Update()
        {
            float now = Time.unscaledTime;
            if (now < _nextCheckTime) return;
            _nextCheckTime = now + CHECK_INTERVAL_SEC;
            Heal();
        }

        /// <summary>Returns how many views got their scaler back.</summary>
        public static int Heal()
        {
            int healed = 0;
            List<int> gone = null;
            foreach (KeyValuePair<int, GameObject> kv in TerexTruckVisualPatch.Views)
            {
                GameObject go = kv.Value;
                if (go == null)
                {
                    (gone ??= new List<int>()).Add(kv.Key);
                    continue;
                }
                if (go.GetComponent<BridgeVehicleScaler>() != null) continue;
                var scaler = go.AddComponent<BridgeVehicleScaler>();
                scaler.SetBaseScale(TEREX_BASE_SCALE);
                scaler.SetEntityId(kv.Key, true);
                healed++;
            }
            if (gone != null)
                foreach (int id in gone) TerexTruckVisualPatch.Views.Remove(id);
            return healed;
        }
    }
}
