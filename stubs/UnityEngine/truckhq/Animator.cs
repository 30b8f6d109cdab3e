// Stand-in for the engine's Animator (namespace UnityEngine): evaluating the state played.
using System;

namespace UnityEngine
{
    public partial class Animator
    {
        /// <summary>Advances the state played by deltaTime at the current speed (a clip of one second).</summary>
        public void Update(float deltaTime) => CurrentNormalizedTime = Math.Clamp(CurrentNormalizedTime + deltaTime * speed, 0f, 1f);
    }
}
