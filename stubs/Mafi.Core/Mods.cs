// Stand-in for the host game's mod interface (namespace Mafi.Core.Mods) and its dependency resolver (namespace Mafi).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Mafi.Collections;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods
{
    public partial interface IConfig { }

    public partial interface IMod
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }

    public partial interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public partial class ModManifest
    {
        public ModManifest(string id, string rootDirectoryPath) { Id = id; RootDirectoryPath = rootDirectoryPath; }
        public string Id { get; }
        public string RootDirectoryPath { get; }
    }

    /// <summary>
    /// The mod's settings: config.json in the mod folder declares each key with its "default";
    /// the player's own values, which the game keeps apart (<see cref="PlayerModSettings"/>), override them.
    /// </summary>
    public partial class ModJsonConfig
    {
        private Dict<string, object> m_parameters = new Dict<string, object>();
        public string ModId { get; private set; }

        public ModJsonConfig(IMod mod)
        {
            ModId = mod.Manifest.Id;
            string path = Path.Combine(mod.Manifest.RootDirectoryPath, "config.json");
            if (File.Exists(path))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("default", out JsonElement v)) m_parameters[p.Name] = ValueOf(v);
            }
            foreach (var kv in PlayerModSettings.Read(ModId)) m_parameters[kv.Key] = kv.Value;
        }

        /// <summary>A setting as kept: a number as a double, anything else as its text.</summary>
        internal static object ValueOf(JsonElement v) => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (object)v.ToString();

        public int GetInt(string key, int defaultValue)
        {
            if (!m_parameters.TryGetValue(key, out object v)) return defaultValue;
            return v is double d ? (int)d : throw new FormatException($"Setting '{key}' is not a number.");
        }

        public void SetValue(string key, object value) => m_parameters[key] = value;

        /// <summary>Writes the settings into a save as "key=value" lines.</summary>
        private void SerializeData(TextWriter writer)
        {
            writer.WriteLine(ModId.Length.ToString());
            foreach (var kv in m_parameters) writer.WriteLine($"{kv.Key}={kv.Value}");
        }

        public string Serialize()
        {
            var w = new StringWriter();
            SerializeData(w);
            return w.ToString();
        }
    }

    /// <summary>Hands the ProtosDb and the proto builders to each mod's data classes.</summary>
    public partial class ProtoRegistrator
    {
        public ProtoRegistrator(ProtosDb db) { PrototypesDb = db; }
        public ProtosDb PrototypesDb { get; }

        public void RegisterData<T>() where T : IModData, new() => new T().RegisterData(this);
    }
}

namespace Mafi
{
    public partial class DependencyResolverBuilder
    {
        internal readonly List<Registration> Registrations = new List<Registration>();
        internal readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public partial class Registration
        {
            internal readonly Type Type;
            internal readonly List<Type> As = new List<Type>();
            internal Registration(Type type) { Type = type; }
            public Registration AsSelf() { As.Add(Type); return this; }
            public Registration AsAllInterfaces(bool alsoAsSelf = true)
            {
                As.AddRange(Type.GetInterfaces());
                if (alsoAsSelf) As.Add(Type);
                return this;
            }
        }

        public Registration RegisterDependency<T>()
        {
            var r = new Registration(typeof(T));
            Registrations.Add(r);
            return r;
        }

        /// <summary>Registers a ready-made instance under its own type, its base types and its interfaces.</summary>
        public void RegisterInstance(object instance)
        {
            for (Type t = instance.GetType(); t != null && t != typeof(object); t = t.BaseType) Instances[t] = instance;
            foreach (Type i in instance.GetType().GetInterfaces()) Instances.TryAdd(i, instance);
        }

        public DependencyResolver Build() => new DependencyResolver(this);
    }

    /// <summary>Serves registered instances and builds registered types once, with their constructor's dependencies.</summary>
    public partial class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances;
        private readonly Dictionary<Type, Type> m_types = new Dictionary<Type, Type>();

        private readonly List<DependencyResolverBuilder.Registration> m_registrations;

        internal DependencyResolver(DependencyResolverBuilder builder)
        {
            m_registrations = builder.Registrations.ToList();
            m_instances = new Dictionary<Type, object>(builder.Instances);
            m_instances[typeof(DependencyResolver)] = this;
            foreach (var r in builder.Registrations)
                foreach (Type t in r.As) m_types[t] = r.Type;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            Option<object> r = TryResolve(type);
            return r.HasValue ? r.Value : throw new InvalidOperationException($"No dependency of type {type.FullName} is registered.");
        }

        public Option<object> TryResolve(Type type)
        {
            if (m_instances.TryGetValue(type, out object inst)) return inst;
            if (!m_types.TryGetValue(type, out Type impl)) return Option<object>.None;
            object created = GetOrCreate(impl);
            m_instances[type] = created;
            return created;
        }

        /// <summary>The one instance of a registered type, built on first use with its constructor's dependencies.</summary>
        private object GetOrCreate(Type impl)
        {
            if (m_instances.TryGetValue(impl, out object inst)) return inst;
            ConstructorInfo ctor = impl.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length).First();
            object created = ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            m_instances[impl] = created;
            return created;
        }

        public Option<T> TryResolve<T>() where T : class
        {
            Option<object> r = TryResolve(typeof(T));
            return r.HasValue ? (T)r.Value : Option<T>.None;
        }

        /// <summary>Every registered type served as T (each built once), in the order they were registered.</summary>
        public IEnumerable<T> ResolveAll<T>() =>
            m_registrations.Where(r => r.As.Contains(typeof(T))).Select(r => (T)GetOrCreate(r.Type)).Distinct().ToList();

    }
}
