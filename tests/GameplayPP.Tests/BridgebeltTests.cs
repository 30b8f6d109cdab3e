using GameplayPP;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class BridgebeltTests
    {
        [Fact]
        public void Vehicle_scaler_shrinks_on_a_bridge_and_restores_after_the_debounce()
        {
            var bridge = new GameObject("BridgeCableStayed");
            bridge.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
            var truck = new GameObject("Truck");
            truck.transform.position = new Vector3(0, 0.5f, 0);
            var scaler = truck.AddComponent<BridgeVehicleScaler>();
            scaler.SetBaseScale(0.952f);
            scaler.SetEntityId(4242, true);
            try
            {
                MonoBehaviourRunner.RunFrame(0.2f);
                Assert.True(scaler.IsOnBridge());
                Assert.Equal(0.952f * 0.7f, truck.transform.localScale.x, 4);
                Assert.Contains(4242, BridgeVehicleScaler.EntitiesOnBridge);

                truck.transform.position = new Vector3(50, 0.5f, 0);
                for (int i = 0; i < 4; i++) MonoBehaviourRunner.RunFrame(0.2f);
                Assert.True(scaler.IsOnBridge());
                MonoBehaviourRunner.RunFrame(0.2f);
                Assert.False(scaler.IsOnBridge());
                Assert.Equal(0.952f, truck.transform.localScale.x, 4);
                Assert.DoesNotContain(4242, BridgeVehicleScaler.EntitiesOnBridge);
            }
            finally
            {
                Object.DestroyImmediate(truck);
                Object.DestroyImmediate(bridge);
            }
        }
    }
}
