using UnityEngine;

namespace GameplayPP
{
    // Open/close animator for the Excavator Parking depot.
    public class ExcavatorParkingDoorAnimator : MonoBehaviour
    {
        public int HQEntityId;
        public Animator TargetAnimator;
        public float OpenSpeed = 0.6f;
        private float _t;
        private static readonly int DoorUpHash = Animator.StringToHash("VehicleDepot_DoorUp");

        // Stores last normalized time we applied, used to skip redundant Play() calls (which are expensive-ish).
        private float _lastAppliedT = float.NaN;

        // Next unscaled time at which the clip state is re-applied even when _t appears stable.
        private float _nextForceApply;
        private void LateUpdate()
        {
            if (TargetAnimator == null) return;

            float target = ExcavatorParkingManager.IsDoorOpen(HQEntityId) ? 1f : 0f;
            // Time.deltaTime is scaled, so the door freezes while the game is paused. At OpenSpeed
            // 0.6 a full open or close takes about 1.67 s.
            _t = Mathf.MoveTowards(_t, target, Time.deltaTime * OpenSpeed);

            // Periodic refresh: in case Mecanim drifted, force-apply even if _t looks unchanged.
            float now = Time.unscaledTime;
            // The exact float compare works because MoveTowards lands exactly on 0 or 1. The
            // initial NaN never equals _t, so the first frame always applies.
            if (_t == _lastAppliedT && now < _nextForceApply)
            {
                return;
            }
            _lastAppliedT = _t;
            // Unscaled time keeps the half-second refresh running while the game is paused.
            _nextForceApply = now + 0.5f;

            try
            {
                // speed=0 freezes Mecanim so it then plays our clip to match _t.
                TargetAnimator.speed = 0f;
                TargetAnimator.Play(DoorUpHash, 0, _t);
                // Evaluates the pose immediately at the chosen normalized time without advancing
                // it.
                TargetAnimator.Update(0f);
            }
            catch { /* never crash the render loop */ }
        }
    }
}
