// Stand-in for the host game's prototypes (namespace Mafi.Core.Prototypes): protos keyed by string ids in one ProtosDb.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public partial interface IProto
    {
        Proto.ID Id { get; }
    }

    public abstract partial class Proto : IProto
    {
        public readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value ?? throw new ArgumentNullException(nameof(value)); }
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public readonly partial struct Str
        {
            public readonly LocStr Name;
            public readonly LocStr DescShort;
            public Str(LocStr name, LocStr descShort) { Name = name; DescShort = descShort; }
            public static readonly Str Empty = new Str(LocStr.Empty, LocStr.Empty);
        }

        protected Proto(ID id, Str strings)
        {
            Id = id;
            Strings = strings;
        }

        public ID Id { get; }
        public Str Strings { get; }
        public bool IsNotAvailable { get; set; }

        /// <summary>
        /// The translationComment argument is ignored here, whereas the game passes it on with the
        /// strings as a note for translators; the stub only builds ids of the form id + "__name"
        /// and id + "__desc".
        /// </summary>
        public static Str CreateStr(ID id, string name, string descShort = null, string translationComment = null) =>
            new Str(new LocStr(id.Value + "__name", name), new LocStr(id.Value + "__desc", descShort ?? ""));

        public override string ToString() => Id.Value;
    }

    /// <summary>All prototypes, one per id.</summary>
    public partial class ProtosDb
    {
        private readonly Dictionary<Proto.ID, Proto> m_protos = new Dictionary<Proto.ID, Proto>();
        private readonly List<Proto> m_ordered = new List<Proto>();

        /// <summary>
        /// The lockOnAdd argument is ignored in this stub, so a proto stays changeable after it is
        /// added, while the game's ProtosDb can lock a proto as it adds it.
        /// </summary>
        public T Add<T>(T proto, bool lockOnAdd = false) where T : Proto
        {
            if (m_protos.ContainsKey(proto.Id)) throw new InvalidOperationException($"Proto '{proto.Id}' is already registered.");
            m_protos[proto.Id] = proto;
            m_ordered.Add(proto);
            return proto;
        }


        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : class
        {
            proto = m_protos.TryGetValue(id, out Proto p) ? p as T : null;
            return proto != null;
        }

        public Option<T> Get<T>(Proto.ID id) where T : class => TryGetProto(id, out T p) ? p : Option<T>.None;

        public T GetOrThrow<T>(Proto.ID id) where T : class =>
            TryGetProto(id, out T p) ? p : throw new KeyNotFoundException($"No proto '{id}' of type {typeof(T).Name}.");

        public IEnumerable<T> All<T>() where T : class => m_ordered.OfType<T>();
        public IEnumerable<Proto> All() => m_ordered;
        public IEnumerable<T> Filter<T>(Func<T, bool> predicate) where T : class => All<T>().Where(predicate);
        public int Count => m_ordered.Count;
    }
}

namespace Mafi.Localization
{
    public readonly partial struct LocStr
    {
        public readonly string Id;
        public readonly string TranslatedString;
        public LocStr(string id, string translated) { Id = id; TranslatedString = translated ?? ""; }
        public static readonly LocStr Empty = new LocStr("", "");
        public override string ToString() => TranslatedString;
    }

    public readonly partial struct LocStrFormatted
    {
        public readonly string Value;
        public LocStrFormatted(string value) { Value = value ?? ""; }
        public static readonly LocStrFormatted Empty = new LocStrFormatted("");
        public bool IsEmpty => string.IsNullOrEmpty(Value);
        public static implicit operator LocStrFormatted(LocStr s) => new LocStrFormatted(s.TranslatedString);
        public override string ToString() => Value;
    }
}
