// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour): plain objects, nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static readonly List<GameObject> s_liveObjects = new List<GameObject>();
        internal bool m_destroyed;
        public string name { get; set; } = "";

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        public override string ToString() => name;

        internal static List<GameObject> LiveObjects => s_liveObjects;

        /// <summary>
        /// Destruction here happens at once, while Unity defers Destroy until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay is ignored and the object is destroyed at once; Unity waits the given seconds
        /// before destroying.
        /// </summary>
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList())
                    DestroyImmediate(child.gameObject);
                foreach (Component c in go.Components.ToList())
                    go.RemoveComponent(c);
                go.transform.SetParent(null);
                s_liveObjects.Remove(go);
            }
            else if (obj is Component comp && comp.gameObject != null)
            {
                comp.gameObject.RemoveComponent(comp);
            }
            obj.m_destroyed = true;
        }

        /// <summary>
        /// This stub has an empty body; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return go.CloneTree(null) as T;
            if (original is Material material) return new Material(material) as T;
            // A component is copied here as a shallow copy of itself alone; Unity clones the
            // component's whole GameObject and returns the matching component on the clone.
            return (T)original.MemberwiseClone();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return go.CloneTree(parent) as T;
            // The parent is ignored for anything but a GameObject; Unity clones a component's
            // GameObject under that parent.
            return (T)original.MemberwiseClone();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Inactive objects are included here; Unity's FindObjectsOfType returns only active
            // ones by default.
            if (typeof(T) == typeof(GameObject)) return s_liveObjects.ToArray().Cast<T>().ToArray();
            return s_liveObjects.ToArray().SelectMany(g => g.Components).OfType<T>().ToArray();
        }
    }

    public partial class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            LiveObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        internal IEnumerable<Component> Components => m_components;

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => m_activeSelf = value;

        /// <summary>
        /// This stub also finds inactive objects and does not follow '/' paths; Unity's
        /// GameObject.Find returns only active objects and accepts paths.
        /// </summary>
        public static GameObject Find(string name) => LiveObjects.FirstOrDefault(g => g.name == name);

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            if (m_components.Remove(c)) (c as MonoBehaviour)?.RunOnDestroy();
            c.m_destroyed = true;
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            // Awake runs here even when the GameObject is inactive; Unity delays it until the
            // object is first activated.
            Attach(c);
            (c as MonoBehaviour)?.RunAwake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal GameObject CloneTree(Transform parent)
        {
            // The clone keeps the source name; Unity's Instantiate appends "(Clone)" to the root
            // clone's name.
            var copy = new GameObject(name) { layer = layer, tag = tag };
            copy.m_activeSelf = m_activeSelf;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                // Cloned MonoBehaviours never get Awake here; Unity calls Awake on the behaviours
                // of an active instantiated copy.
                var cc = c.CloneFor(copy);
                copy.Attach(cc);
            }
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.CloneTree(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag => gameObject?.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            return c;
        }
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Awake runs when the component is added; Start, Update and LateUpdate are run by the host
    /// loop's frames (see <see cref="MonoBehaviourRunner"/>).
    /// </summary>
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        private void Invoke(string method)
        {
            var m = GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == 0) m.Invoke(this, null);
        }

        internal void RunAwake() => Invoke("Awake");
        internal void RunOnDestroy() => Invoke("OnDestroy");
        internal void RunStart() { m_started = true; Invoke("Start"); }
        internal void RunUpdate() => Invoke("Update");
        internal void RunLateUpdate() => Invoke("LateUpdate");

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // The first step waits for the next RunFrame here; Unity runs the routine up to its
            // first yield inside StartCoroutine.
            var co = new Coroutine(routine);
            MonoBehaviourRunner.Coroutines.Add((this, co));
            return co;
        }

    }

    public sealed class Coroutine
    {
        internal readonly System.Collections.IEnumerator Routine;
        /// <summary>Scaled time before which the routine waits (set by a yielded WaitForSeconds).</summary>
        internal float WaitUntil;
        internal Coroutine(System.Collections.IEnumerator routine) { Routine = routine; }

        /// <summary>Runs the routine to its next yield unless it is waiting; false once it has ended.</summary>
        internal bool Step()
        {
            if (Time.time < WaitUntil) return true;
            if (!Routine.MoveNext()) return false;
            // Only WaitForSeconds delays the routine here, and any other yielded value resumes it
            // on the next frame; Unity also runs a yielded IEnumerator or Coroutine as a nested
            // routine and waits for it.
            if (Routine.Current is WaitForSeconds w) WaitUntil = Time.time + w.Seconds;
            return true;
        }
    }

    /// <summary>The host loop's frame: runs Start once, then Update and LateUpdate on each live behaviour, and steps coroutines.</summary>
    public static class MonoBehaviourRunner
    {
        internal static readonly List<(MonoBehaviour owner, Coroutine co)> Coroutines = new List<(MonoBehaviour, Coroutine)>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            var behaviours = Object.LiveObjects.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var b in behaviours) if (!b.m_started && !b.m_destroyed) b.RunStart();
            foreach (var b in behaviours) if (!b.m_destroyed) b.RunUpdate();
            foreach (var (owner, co) in Coroutines.ToArray())
                if (owner.m_destroyed || !co.Step()) Coroutines.Remove((owner, co));
            foreach (var b in behaviours) if (!b.m_destroyed) b.RunLateUpdate();
            Time.frameCount++;
        }
    }

    public partial class Transform : Component, System.Collections.IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal List<Transform> Children => m_children;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = m_parent == null ? Vector3.one : m_parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
        }

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }


        internal T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(result, includeInactive);
            return result.ToArray();
        }

        private void Collect<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf) return;
            result.AddRange(gameObject.GetComponents<T>());
            foreach (Transform c in m_children.ToList()) c.Collect(result, includeInactive);
        }

        internal T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public System.Collections.IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }
}
