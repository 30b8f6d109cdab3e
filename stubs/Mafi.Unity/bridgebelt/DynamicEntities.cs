// Stand-in for the host game's views of moving vehicles (Mafi.Unity.Entities.Dynamic): they follow the simulation's pose and turn their wheels.
using System.Runtime.CompilerServices;
using Mafi.Core;
using UnityEngine;

namespace Mafi.Unity.Entities.Dynamic
{
    /// <summary>The simulation's pose of a vehicle at its last sync.</summary>
    public sealed partial class DynamicEntitySyncPose
    {
        public Vector3 Position;
        /// <summary>Tiles per simulation step.</summary>
        public float SpeedTpt;
        public float SteeringAngleRad;
    }

    /// <summary>What the simulation said about the vehicle's mode at its last sync.</summary>
    public readonly partial struct DynamicEntitySimSnapshot
    {
        public DynamicEntitySimSnapshot(bool followRoadHeight) { FollowRoadHeight = followRoadHeight; }
        /// <summary>True while the vehicle drives on a road and takes the road's height rather than the terrain's.</summary>
        public bool FollowRoadHeight { get; }
    }

    /// <summary>
    /// A ground vehicle's view. On terrain each render update moves it to the synced pose and turns its wheels by the
    /// synced speed; in road mode (and for a few frames after leaving a road) the road's trajectory carries it and the
    /// wheels are left as they are.
    /// </summary>
    public partial class DynamicGroundEntityMb : EntityMb
    {
        private const int ROAD_MODE_COOLDOWN_FRAMES = 10;
        private const float SIM_STEPS_PER_SEC = 10f;
        private const float WHEEL_RADIUS_TILES = 0.5f;

        private DynamicEntitySimSnapshot m_sync;
        private DynamicEntitySyncPose m_syncPose;
        private int m_roadModeCooldown;

        /// <summary>How far the wheels have turned, in radians.</summary>
        public float WheelsAngleRad { get; private set; }
        public float SteeringAngleRad { get; private set; }

        /// <summary>Called by the simulation's sync with the vehicle's latest pose and mode.</summary>
        public void SyncUpdate(DynamicEntitySyncPose pose, bool followRoadHeight)
        {
            if (m_sync.FollowRoadHeight && !followRoadHeight) m_roadModeCooldown = ROAD_MODE_COOLDOWN_FRAMES;
            m_syncPose = pose;
            m_sync = new DynamicEntitySimSnapshot(followRoadHeight);
        }

        /// <summary>Each frame, after the frame's sync, the view renders the synced state.</summary>
        private void LateUpdate() => RenderUpdateAfterSync(new GameTime(Time.deltaTime, Time.time, 1));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUpdateAfterSync(GameTime time)
        {
            if (m_syncPose == null) return;
            transform.position = m_syncPose.Position;
            if (m_sync.FollowRoadHeight) return;
            if (m_roadModeCooldown > 0)
            {
                m_roadModeCooldown--;
                return;
            }
            ApplyNewSpeed(time, m_syncPose.SpeedTpt, m_syncPose.SteeringAngleRad);
        }

        private void ApplyNewSpeed(GameTime time, float speedTpt, float steeringAngleRad)
        {
            WheelsAngleRad += speedTpt * SIM_STEPS_PER_SEC * time.DeltaTimeSec / WHEEL_RADIUS_TILES;
            SteeringAngleRad = steeringAngleRad;
        }
    }
}
