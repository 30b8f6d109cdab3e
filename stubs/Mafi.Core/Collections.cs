// Stand-in for the host game's collections (namespaces Mafi.Collections*): lists, maps, sets, queues, immutable arrays and bit maps over the .NET ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Collections
{
    public partial class Lyst<T> : List<T>
    {
        public Lyst() { }
        public Lyst(int capacity) : base(capacity) { }
        public Lyst(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count > 0;
        public T First => this[0];
        public T Last => this[Count - 1];
        public void AddRange(params T[] items) => base.AddRange(items);
        public bool AddIfNotPresent(T item) { if (Contains(item)) return false; Add(item); return true; }
        public void RemoveAtReplaceWithLast(int index) { this[index] = this[Count - 1]; RemoveAt(Count - 1); }
        public ImmutableCollections.ImmutableArray<T> ToImmutableArray() => ImmutableCollections.ImmutableArray.Create(ToArray());
    }

    public partial class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public Dict() { }
        public Dict(int capacity) : base(capacity) { }
        public bool IsEmpty => Count == 0;
        public TValue GetValueOrDefault(TKey key) => TryGetValue(key, out TValue v) ? v : default;
    }

    public partial class Set<T> : HashSet<T>
    {
        public Set() { }
        public Set(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count > 0;
    }

    public partial class Queueue<T> : IEnumerable<T>
    {
        private readonly LinkedList<T> m_items = new LinkedList<T>();
        public int Count => m_items.Count;
        public bool IsEmpty => m_items.Count == 0;
        public bool IsNotEmpty => m_items.Count > 0;
        public T Peek() => m_items.First.Value;
        public T PeekLast() => m_items.Last.Value;
        public void Enqueue(T item) => m_items.AddLast(item);
        public void EnqueueFirst(T item) => m_items.AddFirst(item);
        public T Dequeue() { T v = m_items.First.Value; m_items.RemoveFirst(); return v; }
        public bool TryDequeue(out T item) { if (IsEmpty) { item = default; return false; } item = Dequeue(); return true; }
        public bool Contains(T item) => m_items.Contains(item);
        public bool TryRemove(T item) => m_items.Remove(item);
        public void Clear() => m_items.Clear();
        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BitMap
    {
        private readonly BitArray m_bits;
        public BitMap(int size) { m_bits = new BitArray(size); }
        public int Size => m_bits.Length;
        public bool IsSet(int i) => m_bits[i];
        public void SetBit(int i) => m_bits[i] = true;
        public void ClearBit(int i) => m_bits[i] = false;
        public void ClearAllBits() => m_bits.SetAll(false);
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly partial struct ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        internal ImmutableArray(T[] items) { m_items = items; }
        public static readonly ImmutableArray<T> Empty = new ImmutableArray<T>(new T[0]);
        private T[] Items => m_items ?? Array.Empty<T>();
        public int Length => Items.Length;
        public bool IsEmpty => Items.Length == 0;
        public bool IsNotEmpty => Items.Length > 0;
        public T this[int index] => Items[index];
        public T First => Items[0];
        public T Last => Items[Items.Length - 1];
        public bool Contains(T item) => Items.Contains(item);
        public int IndexOf(T item) => Array.IndexOf(Items, item);
        public T[] ToArray() => (T[])Items.Clone();
        public Lyst<T> ToLyst() => new Lyst<T>(Items);
        public ImmutableArray<T> Add(T item) => new ImmutableArray<T>(Items.Append(item).ToArray());
        public ImmutableArray<T> AddRange(IEnumerable<T> items) => new ImmutableArray<T>(Items.Concat(items).ToArray());
        public ImmutableArray<T> Remove(T item) { var l = Items.ToList(); l.Remove(item); return new ImmutableArray<T>(l.ToArray()); }
        public ImmutableArray<TOut> Map<TOut>(Func<T, TOut> f) => new ImmutableArray<TOut>(Items.Select(f).ToArray());
        public ImmutableArray<T> Filter(Func<T, bool> f) => new ImmutableArray<T>(Items.Where(f).ToArray());
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}

namespace Mafi.Collections.ReadonlyCollections
{
    public readonly partial struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        public ReadOnlyArray(T[] items) { m_items = items; }
        public int Length => m_items?.Length ?? 0;
        public T this[int index] => m_items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
