// Stand-in for the host game's collections (namespaces Mafi.Collections*): lists, maps, sets, queues, immutable arrays and bit maps over the .NET ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Collections
{
    public partial class Lyst<T> : List<T>
    {
        /// <summary>
        /// Lyst, Dict and Set add emptiness checks and shortcuts to the .NET List, Dictionary and
        /// HashSet. Queueue keeps items in a ring array of four slots. When the array is full, it
        /// copies the items out in head order into an array twice the size, starting at slot 0.
        /// ImmutableArray.Create clones its input. Add, Remove, Map and Filter each return a new
        /// array, and a default instance reads as empty. ReadOnlyArray wraps the caller's array
        /// without copying it, and a null array gives length 0.
        /// </summary>
        public Lyst() { }
        public Lyst(int capacity) : base(capacity) { }
        public Lyst(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count > 0;
        public T First => this[0];
        public T Last => this[Count - 1];
        public void AddRange(params T[] items) => base.AddRange(items);
        public ImmutableCollections.ImmutableArray<T> ToImmutableArray() => ImmutableCollections.ImmutableArray.Create(ToArray());
    }

    public partial class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public Dict() { }
        public Dict(int capacity) : base(capacity) { }
        public bool IsEmpty => Count == 0;
    }

    public partial class Set<T> : HashSet<T>
    {
        public Set() { }
        public Set(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count > 0;
    }

    /// <summary>First-in first-out queue over a growing ring array; items are also reachable by index from the head.</summary>
    public partial class Queueue<T> : IEnumerable<T>
    {
        private T[] m_array = new T[4];
        private int m_head;
        private int m_tail;
        private int m_count;
        public int Count => m_count;
        public bool IsEmpty => m_count == 0;
        public bool IsNotEmpty => m_count > 0;
        public T this[int index]
        {
            get => m_array[slot(index)];
            set => m_array[slot(index)] = value;
        }
        private int slot(int index)
        {
            if ((uint)index >= (uint)m_count) throw new ArgumentOutOfRangeException(nameof(index));
            return (m_head + index) % m_array.Length;
        }
        private void grow()
        {
            if (m_count < m_array.Length) return;
            T[] items = this.ToArray();
            m_array = new T[m_array.Length * 2];
            Array.Copy(items, m_array, items.Length);
            m_head = 0;
            m_tail = m_count;
        }
        public T PeekLast() => this[m_count - 1];
        public void Enqueue(T item) { grow(); m_array[m_tail] = item; m_tail = (m_tail + 1) % m_array.Length; m_count++; }
        public T Dequeue()
        {
            T v = this[0];
            m_array[m_head] = default;
            m_head = (m_head + 1) % m_array.Length;
            m_count--;
            return v;
        }
        public bool Contains(T item) => this.Any(x => EqualityComparer<T>.Default.Equals(x, item));
        public void Clear() { Array.Clear(m_array); m_head = m_tail = m_count = 0; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BitMap
    {
        private readonly BitArray m_bits;
        public BitMap(int size) { m_bits = new BitArray(size); }
        public int Size => m_bits.Length;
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
