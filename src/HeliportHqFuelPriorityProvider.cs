/*
 * Provides input buffer priorities by forwarding each request to the HQ manager, and carries
 * hand-written serialization for the game's blob format. The static constructor creates the Shared
 * instance and the two delegates that the serialization methods enqueue. Serialize and Deserialize
 * first register the class record and then enqueue a data step, and that data step writes and
 * reads nothing.
 */
using System;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;
using Mafi.Serialization;

namespace GameplayPP;

/// <summary>
/// Input buffer priority provider for fuel deliveries that defers to the HQ manager.
/// </summary>
[ManuallyWrittenSerialization]
public sealed class HeliportHqFuelPriorityProvider : IInputBufferPriorityProvider
{
    /// <summary>
    /// A single instance created in the static constructor; the provider has no per-instance state.
    /// </summary>
    public static readonly HeliportHqFuelPriorityProvider Shared;

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;
    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;

    public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
    {
        // The whole decision is made by the manager from the buffer and the pending quantity.
        return HeliportHQManager.GetFuelInputPriority(buffer, pendingQuantity);
    }

    static HeliportHqFuelPriorityProvider()
    {
        Shared = new HeliportHqFuelPriorityProvider();
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer)
        {
            ((HeliportHqFuelPriorityProvider)obj).SerializeData(writer);
        };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader)
        {
            ((HeliportHqFuelPriorityProvider)obj).DeserializeData(reader);
        };
    }

    public static void Serialize(HeliportHqFuelPriorityProvider value, BlobWriter writer)
    {
        // The data step is enqueued only when the writer starts a new class record for this value.
        if (writer.TryStartClassSerialization<HeliportHqFuelPriorityProvider>(value))
        {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    public static HeliportHqFuelPriorityProvider Deserialize(BlobReader reader)
    {
        HeliportHqFuelPriorityProvider provider;
        // When this returns false, the out value is returned without enqueuing a data step.
        if (reader.TryStartClassDeserialization<HeliportHqFuelPriorityProvider>(out provider, null, null, false))
        {
            reader.EnqueueDataDeserialization(provider, s_deserializeDataDelayedAction, null);
        }
        return provider;
    }

    /// <summary>
    /// Empty on both sides, so a saved provider is only its class record; anything written here
    /// must be read back in the same order in DeserializeData.
    /// </summary>
    private void SerializeData(BlobWriter writer)
    {
    }

    private void DeserializeData(BlobReader reader)
    {
    }
}
