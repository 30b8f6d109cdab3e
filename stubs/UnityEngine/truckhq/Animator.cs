// Stand-in for the engine's Animator (namespace UnityEngine): the state played, its normalized time and the speed it runs at.
using System;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public int CurrentStateHash { get; private set; }
        public float CurrentNormalizedTime { get; private set; }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            CurrentStateHash = stateNameHash;
            CurrentNormalizedTime = normalizedTime;
        }

        /// <summary>Advances the state played by deltaTime at the current speed (a clip of one second).</summary>
        public void Update(float deltaTime) => CurrentNormalizedTime = Math.Clamp(CurrentNormalizedTime + deltaTime * speed, 0f, 1f);

        /// <summary>A stable hash of the name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }
    }
}
