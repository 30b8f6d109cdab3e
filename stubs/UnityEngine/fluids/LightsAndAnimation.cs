// Stand-in for UnityEngine's lights, cameras and animators, and lookups the fluid buildings' views use: values are kept, nothing is lit or played.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public partial class Flare : Object { }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public Flare flare { get; set; }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    /// <summary>Keeps the state last played, its layer and normalized time, and the speed.</summary>
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public int CurrentStateHash { get; private set; }
        public int CurrentLayer { get; private set; }
        public float CurrentNormalizedTime { get; private set; }

        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            CurrentStateHash = stateNameHash;
            CurrentLayer = layer;
            CurrentNormalizedTime = normalizedTime;
        }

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

    public static partial class Mathf
    {
        public static float Min(params float[] v) { float m = v[0]; foreach (float f in v) m = Math.Min(m, f); return m; }
    }

    public partial class GameObject
    {
        /// <summary>The first component whose type has this name.</summary>
        public Component GetComponent(string type) => GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == type);
    }

    public partial class Component
    {
        public Component GetComponent(string type) => gameObject.GetComponent(type);
    }
}
