/*
 * Forwards Unity's per-frame Update to the assigned manager's Tick, so the manager advances once
 * per frame whenever one is set.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Simulation;
using UnityEngine;
using Mafi.Core.Mods;

namespace GameplayPP
{
    public class BridgeTransportTicker : MonoBehaviour
    {
        public BridgeTransportManager Manager;
        void Update()
        {
            if (Manager == null) return;
            Manager.Tick();
        }
    }
}
