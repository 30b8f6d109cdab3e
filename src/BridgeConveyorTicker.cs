/*
 * Unity component that throttles calls into BridgeConveyorManager from Update: spawning runs every
 * 10th frame and bridge auto-placement every 120th.
 */
using UnityEngine;

namespace GameplayPP
{
    public class BridgeConveyorTicker : MonoBehaviour
    {
        public BridgeConveyorManager Manager;
        private int _tickCounter;
        private int _pairCheckCounter;

        private void Update()
        {
            // Counters only advance once Manager is assigned.
            if (Manager == null) return;

            _tickCounter++;
            if (_tickCounter >= 10)
            {
                // Resetting to zero makes the spawn call fire on frames 10, 20, 30 and so on.
                _tickCounter = 0;
                Manager.TickConveyorSpawn();
            }

            // Pair-Check alle 120 Frames.
            _pairCheckCounter++;
            if (_pairCheckCounter >= 120)
            {
                _pairCheckCounter = 0;
                Manager.TryAutoPlaceAtBridges();
            }
        }
    }
}
