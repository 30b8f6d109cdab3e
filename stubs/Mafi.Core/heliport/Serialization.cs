// Stand-in for the host game's save serialization (Mafi.Serialization): objects written once by reference, their data written after.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Mafi.Serialization
{
    /// <summary>Marks a class whose Serialize/Deserialize are written by hand.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed partial class ManuallyWrittenSerializationAttribute : Attribute { }

    /// <summary>
    /// Writes a save: each object once, as a reference id (0 for null) followed, the first time, by
    /// its type name; the objects' data is written after, in the order it was queued.
    /// </summary>
    public partial class BlobWriter
    {
        private readonly BinaryWriter m_writer;
        private readonly Dictionary<object, int> m_ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly Queue<(object obj, Action<object, BlobWriter> write)> m_pending = new Queue<(object, Action<object, BlobWriter>)>();

        public BlobWriter(Stream stream) { m_writer = new BinaryWriter(stream); }

        public void WriteInt(int value) => m_writer.Write(value);
        public void WriteString(string value) => m_writer.Write(value ?? "");

        /// <summary>True the first time the object is written: the caller then queues its data.</summary>
        public bool TryStartClassSerialization<T>(T value) where T : class
        {
            if (value == null) { WriteInt(0); return false; }
            if (m_ids.TryGetValue(value, out int id)) { WriteInt(id); return false; }
            id = m_ids.Count + 1;
            m_ids[value] = id;
            WriteInt(id);
            WriteString(value.GetType().AssemblyQualifiedName);
            return true;
        }

        public void EnqueueDataSerialization(object obj, Action<object, BlobWriter> write) => m_pending.Enqueue((obj, write));

        /// <summary>Writes the queued data (which may queue more) and flushes.</summary>
        public void Finish()
        {
            while (m_pending.Count > 0)
            {
                var (obj, write) = m_pending.Dequeue();
                write(obj, this);
            }
            m_writer.Flush();
        }
    }

    /// <summary>Reads what BlobWriter wrote, in the same order; an object read twice is the same instance.</summary>
    public partial class BlobReader
    {
        private readonly BinaryReader m_reader;
        private readonly Dictionary<int, object> m_objects = new Dictionary<int, object>();
        private readonly Queue<(object obj, Action<object, BlobReader> read)> m_pending = new Queue<(object, Action<object, BlobReader>)>();

        public BlobReader(Stream stream) { m_reader = new BinaryReader(stream); }

        public int ReadInt() => m_reader.ReadInt32();
        public string ReadString() => m_reader.ReadString();

        /// <summary>
        /// True when the object is read for the first time: the caller then queues the reading of
        /// its data. It is made by factory when given, else without running a constructor. A type
        /// that no longer exists is made by missingTypeFactory from its name, else it is null, or
        /// an error when throwOnMissingType.
        /// </summary>
        public bool TryStartClassDeserialization<T>(out T obj, Func<BlobReader, Type, T> factory = null,
            Func<BlobReader, string, T> missingTypeFactory = null, bool throwOnMissingType = false) where T : class
        {
            int id = ReadInt();
            if (id == 0) { obj = null; return false; }
            if (m_objects.TryGetValue(id, out object known)) { obj = (T)known; return false; }
            string typeName = ReadString();
            Type type = Type.GetType(typeName, false);
            if (type == null)
            {
                if (missingTypeFactory == null && throwOnMissingType) throw new InvalidDataException($"Type '{typeName}' of a saved object is missing.");
                obj = missingTypeFactory?.Invoke(this, typeName);
            }
            else obj = factory != null ? factory(this, type) : (T)RuntimeHelpers.GetUninitializedObject(type);
            m_objects[id] = obj;
            return obj != null;
        }

        /// <summary>Queues the reading of the object's data; state is handed to nothing and may be null.</summary>
        public void EnqueueDataDeserialization(object obj, Action<object, BlobReader> read, object state = null) => m_pending.Enqueue((obj, read));

        /// <summary>Reads the queued data (which may queue more).</summary>
        public void Finish()
        {
            while (m_pending.Count > 0)
            {
                var (obj, read) = m_pending.Dequeue();
                read(obj, this);
            }
        }
    }
}
