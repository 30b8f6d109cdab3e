/*
 * Adds a multi-product storage building. RegisterData adds its prototype, a legacy fallback proto
 * and a research node. At runtime each warehouse entity gets up to three extra product slots, held
 * in static dictionaries keyed by entity id. Each slot wraps a logistics buffer that is registered
 * with the truck registry and the global asset pool. Harmony prefixes on the vanilla storage send
 * port input, output, early-exit checks and port product lookups to these slots and to per-port
 * product lists. Slot data and port lists persist in two text files per save, loaded by
 * SetSaveName and written by SaveNow, and a postfix on the storage inspector adds the slot and
 * port panels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Localization;
using Mafi.Serialization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Align = UnityEngine.UIElements.Align;
using Wrap = UnityEngine.UIElements.Wrap;
using VisualElement = UnityEngine.UIElements.VisualElement;
using FontStyle = UnityEngine.FontStyle;
using TextAnchor = UnityEngine.TextAnchor;

namespace GameplayPP
{
    /// <summary>
    /// All runtime state in this class is static, so every warehouse of the loaded game shares the
    /// same dictionaries; they are emptied only by LoadAll, which SetSaveName calls.
    /// </summary>
    public class WarehouseData : IModData
    {
        /// <summary>
        /// Id of the countable-product warehouse built in RegisterData. It is distinct from the
        /// legacy id "Warehouse" that RegisterLegacyWarehouseProto keeps loadable.
        /// </summary>
        public static readonly StaticEntityProto.ID WarehouseId = new StaticEntityProto.ID("WarehouseV2");
        public static readonly ResearchNodeProto.ID WarehouseResearchId = new ResearchNodeProto.ID("GameplayPP_Warehouse");

        /// <summary>
        /// True for the three warehouse variant ids only. Every patch, refresh loop and pool scan
        /// checks this first, so other storages fall through to vanilla behaviour untouched.
        /// </summary>
        internal static bool IsWarehouse(StaticEntityProto.ID id) => id == WarehouseId || id == WarehouseFluidData.WarehouseFluidId || id == WarehouseLooseData.WarehouseLooseId;

        // ========== Registration ==========

        public void RegisterData(ProtoRegistrator registrator)
        {
            // Any exception in the chain below is swallowed. A throw part way through leaves the
            // later steps undone, for example no research node if the storage builder fails.
            try
            {
                ProtosDb protosDb = registrator.PrototypesDb;
                Proto.ID categoryId = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.StorageSubId);

                // The port letters in the layout are the names that s_inputPorts and s_outputPorts
                // test: A, C, E and G sit on the left edge, B, D, F and H on the right. The
                // product filter admits only storable products with zero radioactivity whose id
                // does not start with "ParkVehicle_". 4000 is the capacity of the primary product,
                // and it also becomes the capacity of each extra slot, because the inspector
                // assigns slots with the proto capacity.
                registrator.StorageProtoBuilder
                    .Start(ModTranslation.Get("Warehouse Flat"), WarehouseId)
                    .Description(ModTranslation.Get("Stores up to 4 different products in one building — 4,000 capacity per slot.\n\nEach I/O port can be filtered to a specific product, so different items enter and leave on different sides without sorter belts.\n\nUse it as a central buffer for mixed factory output, or to replace 4 separate vanilla storages where space is tight."), "short description")
                    .SetCost(Costs.Build.CP(100).CP2(100).CP3(100)
                        .Electronics(150).Electronics2(150)
                        .Priority(4))
                    .SetCategories(categoryId)
                    .SetCapacity(4000)
                    .SetNoTransferLimit()
                    .SetPowerConsumedForProductsExchange(360.Kw())
                    .SetLayout(
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "A#>[8][8][8][8][8][8][8][8][8][8]>#B",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "C#>[8][8][8][8][8][8][8][8][8][8]>#D",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "E#>[8][8][8][8][8][8][8][8][8][8]>#F",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "G#>[8][8][8][8][8][8][8][8][8][8]>#H",
                        "   [8][8][8][8][8][8][8][8][8][8]   "
                    )
                    .SetPrefabPath("Assets/Base/Buildings/Storages/UnitT4.prefab")
                    .SetCustomIconPath("GameplayPP/Icons/Warehouse.png")
                    .SetProductsFilter(p => p.IsStorable && p.Radioactivity == 0 && !p.Id.Value.StartsWith("ParkVehicle_"))
                    .BuildAndAdd(new ProductType(typeof(CountableProductProto)));

                // Runs after the new proto has been added. It returns without change when a proto
                // with the legacy id already exists.
                RegisterLegacyWarehouseProto(protosDb);

                // GetOrThrow throws when the parent research node is missing. The outer catch then
                // skips the research node, but the storage protos already added stay registered.
                ResearchNodeProto researchNode = protosDb.GetOrThrow<ResearchNodeProto>(Mafi.Base.Ids.Research.ResearchLab3);
                // The node unlocks all three ids that IsWarehouse accepts, so the solid, fluid and
                // loose variants become available together.
                registrator.ResearchNodeProtoBuilder
                    .Start(ModTranslation.Get("Warehouse"), WarehouseResearchId, 25, "title of a research node in the research tree")
                    .Description(ModTranslation.Get("Stores up to 4 different products in one building — 4,000 capacity per slot.\n\nEach I/O port can be filtered to a specific product, so different items enter and leave on different sides without sorter belts.\n\nUse it as a central buffer for mixed factory output, or to replace 4 separate vanilla storages where space is tight."), "research node description")
                    .SetGridPosition(new Vector2i(72, 11))
                    .AddParents(researchNode)
                    .AddLayoutEntityToUnlock(WarehouseId)
                    .AddLayoutEntityToUnlock(WarehouseFluidData.WarehouseFluidId)
                    .AddLayoutEntityToUnlock(WarehouseLooseData.WarehouseLooseId)
                    .BuildAndAdd();
            }
            catch (Exception) { }
        }

        // Keep legacy "Warehouse" proto alive for old save compatibility.
        private static void RegisterLegacyWarehouseProto(ProtosDb protosDb)
        {
            // Failures here are swallowed, so a missing template or a bad cast only leaves the
            // legacy id unregistered.
            try
            {
                StaticEntityProto.ID legacyId = new StaticEntityProto.ID("Warehouse");
                // Skips registration when the id is already known, so protosDb.Add is never
                // reached for a duplicate id.
                if (protosDb.TryGetProto<StaticEntityProto>(legacyId, out _)) return;

                // Fallback template: use a simple proto so deserialization doesn't crash.
                OreSortingPlantProto template = protosDb.All<OreSortingPlantProto>()
                    .FirstOrDefault(p => p.Id.Value == "OreSortingPlantT1")
                    ?? protosDb.All<OreSortingPlantProto>().FirstOrDefault();
                // The template is the proto with id OreSortingPlantT1 when present, otherwise the
                // first ore sorting plant proto. With none registered, nothing is added.
                if (template == null) return;

                // The cast expects the template graphics to be a LayoutEntityProto.Gfx. If it is
                // not, the InvalidCastException is caught below and the legacy proto is not added.
                string prefabPath = ((LayoutEntityProto.Gfx)template.Graphics).PrefabPath;
                // Only the prefab path is taken from the template. The animation is empty,
                // particle settings are defaults, there is no animation override, and the toolbar
                // tags are an empty array.
                OreSortingPlantProto.Gfx legacyGfx = new OreSortingPlantProto.Gfx(
                    prefabPath: prefabPath,
                    anim: "",
                    particlesStocking: default(LoosePileTextureParams),
                    particlesUnstockOffset: default(RelTile3f),
                    animationOverride: Option<string>.None,
                    unloadedParticlesColorTint: default(ColorRgba),
                    showBubblesSlowlyWhenWorking: false,
                    visualizedLayersOverride: null,
                    toolbarTagsForUi: (ImmutableArray<ToolbarEntryData>?)ImmutableArray<ToolbarEntryData>.Empty,
                    hdrp4kLod1Override: false);
                // Layout, costs and animation parameters come from the template. The electricity
                // costs, batch size and durations are fixed values that apply to this legacy proto
                // only.
                OreSortingPlantProto legacyProto = new OreSortingPlantProto(
                    legacyId,
                    Proto.CreateStr(legacyId, "Warehouse (Legacy)", "Legacy compatibility proto."),
                    template.Layout,
                    template.Costs,
                    checkElectricityCost: new Quantity(100),
                    extractElectricityCost: new Quantity(100),
                    idleElectricityCost: new Quantity(50),
                    avgDurationForMaxOutput: 10.Seconds(),
                    numProductsInOneBatch: new Quantity(10),
                    efficencyIncreaseForTreeCuttingCore: 0.Percent(),
                    extraPowerForTreeCutting: 10.Kw(),
                    animationParams: template.AnimationParams,
                    gfx: legacyGfx);
                protosDb.Add(legacyProto);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// These three setters feed the statics that the registration, stats and truck helpers
        /// read. Each helper returns early while its static is still null, so these must be called
        /// before those helpers can do anything.
        /// </summary>
        public static void SetProductsManager(IProductsManager mgr) => s_productsManager = mgr;
        public static void SetVehicleBuffersRegistry(IVehicleBuffersRegistry reg) => s_vbReg = reg;
        public static void SetEntitiesManager(IEntitiesManager mgr) => s_entitiesManager = mgr;

        // Fix stale capacity on extra buffers after load/rebalance.
        public static void SyncExtraCapacities()
        {
            // Nothing to do without an entity manager to resolve ids, or when no warehouse has a
            // slot.
            if (s_entitiesManager == null || s_extraBuffers.Count == 0) return;
            try
            {
                // Each key is a warehouse entity id. Entities that no longer resolve, or that are
                // not a Storage, are skipped, and their slots keep their old capacity.
                foreach (KeyValuePair<int, SecondaryBuffer[]> kv in s_extraBuffers)
                {
                    Storage storage = null;
                    try
                    {
                        Option<IEntity> ent = s_entitiesManager.GetEntity(new EntityId(kv.Key));
                        if (ent.HasValue) storage = ent.Value as Storage;
                    }
                    catch { }
                    if (storage == null) continue;
                    Quantity cap = storage.Capacity;
                    // A non-positive storage capacity is never pushed into a slot, so slots are
                    // never forced down to zero.
                    if (!cap.IsPositive) continue;
                    foreach (SecondaryBuffer sb in kv.Value)
                    {
                        if (sb == null) continue;
                        // Only differing capacities are forced. For example, a storage at capacity
                        // 6000 with a slot still at 4000 gets the slot raised to 6000, and a slot
                        // already at 6000 is left alone.
                        if (sb.Lb.Capacity != cap) sb.Lb.ForceNewCapacityTo(cap);
                    }
                }
            }
            catch { }
        }

        // ========== Truck integration ==========

        // Secondary Truck stuff
        private static bool IsLogisticsInputDisabledFor(IProductBuffer buffer)
        {
            // The owner id comes from s_bufferOwner, which RegisterBufferWithTrucks fills. The
            // check is true only when that entity resolves, implements
            // IEntityWithSimpleLogisticsControl and has logistics input switched off. Unregistered
            // buffers, missing entities and any exception all give false.
            try
            {
                if (buffer != null && s_bufferOwner.TryGetValue(buffer, out int ownerId) && s_entitiesManager != null)
                {
                    Option<IEntity> ent = s_entitiesManager.GetEntity(new EntityId(ownerId));
                    if (ent.HasValue && ent.Value is IEntityWithSimpleLogisticsControl ic && ic.IsLogisticsInputDisabled)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Mirror of the input check, reading IsLogisticsOutputDisabled instead. A buffer with no
        /// recorded owner always counts as enabled.
        /// </summary>
        private static bool IsLogisticsOutputDisabledFor(IProductBuffer buffer)
        {
            try
            {
                if (buffer != null && s_bufferOwner.TryGetValue(buffer, out int ownerId) && s_entitiesManager != null)
                {
                    Option<IEntity> ent = s_entitiesManager.GetEntity(new EntityId(ownerId));
                    if (ent.HasValue && ent.Value is IEntityWithSimpleLogisticsControl ic && ic.IsLogisticsOutputDisabled)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Logistics buffer used for every extra slot. Its only addition over the base class is
        /// SuppressStats. SerializeData writes nothing beyond the base data, so SuppressStats is
        /// not saved and reads back as false.
        /// </summary>
        [ManuallyWrittenSerialization]
        public class WarehouseLogisticsBuffer : LogisticsBuffer
        {
            private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;
            private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;

            /// <summary>
            /// Set by SecondaryBuffer.Quantity while that setter clears and refills the buffer.
            /// This keeps those internal moves out of the product statistics.
            /// </summary>
            public bool SuppressStats;

            public WarehouseLogisticsBuffer(Quantity capacity, ProductProto product)
                : base(capacity, product, false)
            {
            }

            /// <summary>
            /// Every other quantity change is forwarded to NotifyStatsChange, so the
            /// stored-available figure for the product follows the slot contents as trucks and
            /// ports move goods.
            /// </summary>
            protected override void OnQuantityChanged(Quantity diff)
            {
                if (SuppressStats) return;
                NotifyStatsChange(Product, diff);
            }

            public static void Serialize(WarehouseLogisticsBuffer value, BlobWriter writer)
            {
                // Class serialization is started first, and the data write is queued through the
                // cached delegate instead of being done inline.
                if (!writer.TryStartClassSerialization<WarehouseLogisticsBuffer>(value)) return;
                writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
            }

            public static WarehouseLogisticsBuffer Deserialize(BlobReader reader)
            {
                WarehouseLogisticsBuffer result;
                // The data read is queued only when TryStartClassDeserialization returns true.
                // Otherwise the instance the reader supplied through the out parameter is returned
                // as it is.
                if (reader.TryStartClassDeserialization<WarehouseLogisticsBuffer>(out result))
                    reader.EnqueueDataDeserialization(result, s_deserializeDataDelayedAction);
                return result;
            }

            protected override void SerializeData(BlobWriter writer)
            {
                base.SerializeData(writer);
            }

            protected override void DeserializeData(BlobReader reader)
            {
                base.DeserializeData(reader);
            }

            /// <summary>
            /// Builds the two delegates once, so each Serialize and Deserialize call reuses the
            /// same instances.
            /// </summary>
            static WarehouseLogisticsBuffer()
            {
                s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer)
                {
                    ((WarehouseLogisticsBuffer)obj).SerializeData(writer);
                };
                s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader)
                {
                    ((WarehouseLogisticsBuffer)obj).DeserializeData(reader);
                };
            }
        }

        /// <summary>
        /// Stateless priority provider shared by every slot. It answers the truck registry's input
        /// and output priority requests and honours the owner's logistics on/off switches.
        /// </summary>
        [ManuallyWrittenSerialization]
        public sealed class SlotBufferPriority : IInputBufferPriorityProvider, IOutputBufferPriorityProvider
        {
            private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;
            private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;

            public static readonly SlotBufferPriority Shared = new SlotBufferPriority();

            /// <summary>
            /// Returns Ignore when the owning entity has logistics input disabled, or when the
            /// buffer is not a LogisticsBuffer. Otherwise it defers to the buffer's own
            /// GetInputPriority, passing the fixed value 8 and the pending quantity.
            /// </summary>
            public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
            {
                if (IsLogisticsInputDisabledFor(buffer)) return BufferStrategy.Ignore;
                LogisticsBuffer lb = buffer as LogisticsBuffer;
                if (lb != null) return lb.GetInputPriority(8, pendingQuantity);
                return BufferStrategy.Ignore;
            }

            /// <summary>
            /// Output counterpart. The owner switch is checked through request.Buffer, and a
            /// LogisticsBuffer is asked with the same fixed value 8.
            /// </summary>
            public BufferStrategy GetOutputPriority(OutputPriorityRequest request)
            {
                if (IsLogisticsOutputDisabledFor(request.Buffer)) return BufferStrategy.Ignore;
                LogisticsBuffer lb = request.Buffer as LogisticsBuffer;
                if (lb != null) return lb.GetOutputPriority(8, request);
                return BufferStrategy.Ignore;
            }

            /// <summary>
            /// The provider has no fields, so only the class reference is written and read back;
            /// the data methods are empty.
            /// </summary>
            private void SerializeData(BlobWriter writer)
            {
            }

            private void DeserializeData(BlobReader reader)
            {
            }

            public static void Serialize(SlotBufferPriority value, BlobWriter writer)
            {
                if (!writer.TryStartClassSerialization<SlotBufferPriority>(value)) return;
                writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
            }

            public static SlotBufferPriority Deserialize(BlobReader reader)
            {
                SlotBufferPriority result;
                if (reader.TryStartClassDeserialization<SlotBufferPriority>(out result))
                    reader.EnqueueDataDeserialization(result, s_deserializeDataDelayedAction);
                return result;
            }

            static SlotBufferPriority()
            {
                s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer)
                {
                    ((SlotBufferPriority)obj).SerializeData(writer);
                };
                s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader)
                {
                    ((SlotBufferPriority)obj).DeserializeData(reader);
                };
            }
        }

        // Route warehouse slot buffers through the vanilla truck register/unregister machinery.
        private static void RegisterBufferWithTrucks(IStaticEntity entity, SecondaryBuffer buf)
        {
            // Returns early for a missing registry, entity or buffer, and for a buffer already
            // flagged Registered. This makes repeated calls for the same buffer no-ops.
            if (s_vbReg == null || entity == null || buf == null || buf.Registered) return;
            try
            {
                // Before registering, any other WarehouseLogisticsBuffer the registry holds for
                // the same entity and product is removed, so a replaced slot buffer does not stay
                // registered beside the new one. Registered buffers that are not warehouse buffers
                // are left in place.
                Option<RegisteredInputBuffer> existingInput = s_vbReg.TryGetInputBuffer(entity, buf.Lb.Product);
                if (existingInput.HasValue && existingInput.Value.Buffer is WarehouseLogisticsBuffer && existingInput.Value.Buffer != buf.Lb)
                    s_vbReg.TryUnregisterInputBuffer(existingInput.Value.Buffer, false);

                Option<RegisteredOutputBuffer> existingOutput = s_vbReg.TryGetOutputBuffer(entity, buf.Lb.Product);
                if (existingOutput.HasValue && existingOutput.Value.Buffer is WarehouseLogisticsBuffer && existingOutput.Value.Buffer != buf.Lb)
                    s_vbReg.TryUnregisterOutputBuffer(existingOutput.Value.Buffer);

                // The slot buffer is registered both as a truck input and as a truck output, with
                // the shared SlotBufferPriority deciding per request.
                s_vbReg.TryRegisterInputBuffer(entity, buf.Lb, buf.Priority, false, false, false, false);
                s_vbReg.TryRegisterOutputBuffer(entity, buf.Lb, buf.Priority, false, false, false, false);
                // The flag and the owner entry are set only after both registrations return. If
                // one throws, the flag stays false and a later call tries again. The owner entry
                // is what the logistics-disabled checks use to find the entity.
                buf.Registered = true;
                s_bufferOwner[buf.Lb] = entity.Id.Value;
            }
            catch (Exception) { }
        }

        private static void UnregisterBufferFromTrucks(SecondaryBuffer buf)
        {
            // Skips buffers that were never registered. After this runs, s_bufferOwner no longer
            // maps the buffer, so the logistics-disabled checks report it as enabled.
            if (s_vbReg == null || buf == null || !buf.Registered) return;
            try
            {
                s_vbReg.TryUnregisterInputBuffer(buf.Lb, false);
                s_vbReg.TryUnregisterOutputBuffer(buf.Lb);
                buf.Registered = false;
                s_bufferOwner.Remove(buf.Lb);
            }
            catch (Exception) { }
        }

        // Call when a warehouse is placed/loaded.
        public static void OnWarehouseAdded(IStaticEntity entity)
        {
            // Only slots that already exist are registered, whether they came from LoadAll or
            // AssignExtraProduct. A newly placed warehouse with no slot entry does nothing here.
            if (entity?.Prototype == null || !IsWarehouse(entity.Prototype.Id)) return;
            if (!s_extraBuffers.TryGetValue(entity.Id.Value, out SecondaryBuffer[] bufs)) return;
            foreach (SecondaryBuffer buf in bufs)
            {
                if (buf == null) continue;
                RegisterBufferWithTrucks(entity, buf);
                RegisterBufferWithGlobalPool(entity, buf);
            }
        }

        /// <summary>
        /// Walks every static entity and registers each warehouse slot with both the trucks and the
        /// global pool. Because both helpers skip buffers that are already flagged, calling this
        /// again leaves registered buffers as they are.
        /// </summary>
        public static void ReregisterAllWithTrucks()
        {
            if (s_vbReg == null || s_entitiesManager == null) return;
            try
            {
                // The entity list is copied with ToList before the loop starts.
                List<IStaticEntity> entities = s_entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList();
                foreach (IStaticEntity entity in entities)
                {
                    if (entity?.Prototype == null) continue;
                    if (!IsWarehouse(entity.Prototype.Id)) continue;
                    if (!s_extraBuffers.TryGetValue(entity.Id.Value, out SecondaryBuffer[] bufs)) continue;
                    foreach (SecondaryBuffer buf in bufs)
                    {
                        if (buf == null) continue;
                        RegisterBufferWithTrucks(entity, buf);
                        RegisterBufferWithGlobalPool(entity, buf);
                    }
                }
            }
            catch (Exception) { }
        }

        // Global pool registration
        private static void RegisterBufferWithGlobalPool(IStaticEntity entity, SecondaryBuffer buf)
        {
            // Each slot buffer joins the global pool as both an output and an input, with priority
            // 10 and the warehouse as the owning entity. GlobalRegistered keeps this from
            // happening twice.
            if (s_productsManager == null || entity == null || buf == null || buf.GlobalRegistered) return;
            try
            {
                IAssetTransactionManager tm = s_productsManager.AssetManager;
                tm.AddGlobalOutput(buf.Lb, 10, Option.Some((IEntity)entity));
                tm.AddGlobalInput(buf.Lb, 10, Option.Some((IEntity)entity));
                buf.GlobalRegistered = true;
            }
            catch (Exception) { }
        }

        private static void UnregisterBufferFromGlobalPool(SecondaryBuffer buf)
        {
            // Removes both global entries and clears the flag, so a later
            // RegisterBufferWithGlobalPool adds the buffer again.
            if (s_productsManager == null || buf == null || !buf.GlobalRegistered) return;
            try
            {
                IAssetTransactionManager tm = s_productsManager.AssetManager;
                tm.RemoveGlobalOutput(buf.Lb);
                tm.RemoveGlobalInput(buf.Lb);
                buf.GlobalRegistered = false;
            }
            catch (Exception) { }
        }

        // Call BEFORE rebalance so the algorithm starts fresh (no duplicate buffers).
        public static void UnregisterAllFromGlobalPool()
        {
            // Walks every slot in the dictionary without resolving entities, so slots of
            // warehouses that no longer resolve are also taken out of the pool.
            if (s_productsManager == null) return;
            foreach (KeyValuePair<int, SecondaryBuffer[]> kv in s_extraBuffers)
                foreach (SecondaryBuffer buf in kv.Value)
                    if (buf != null) UnregisterBufferFromGlobalPool(buf);
        }

        /// <summary>
        /// Same walk for truck registrations. Each buffer's owner entry is dropped as it is
        /// unregistered.
        /// </summary>
        public static void UnregisterAllFromTrucks()
        {
            if (s_vbReg == null) return;
            foreach (KeyValuePair<int, SecondaryBuffer[]> kv in s_extraBuffers)
                foreach (SecondaryBuffer buf in kv.Value)
                    if (buf != null) UnregisterBufferFromTrucks(buf);
        }

        // Re-registers all warehouse buffers with the global pool after rebalance
        public static void ReregisterAllWithGlobalPool()
        {
            // Pool-only counterpart of ReregisterAllWithTrucks: truck registration is not touched
            // here.
            if (s_productsManager == null || s_entitiesManager == null) return;
            try
            {
                List<IStaticEntity> entities = s_entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList();

                foreach (IStaticEntity entity in entities)
                {
                    if (entity?.Prototype == null) continue;
                    if (!IsWarehouse(entity.Prototype.Id)) continue;

                    if (!s_extraBuffers.TryGetValue(entity.Id.Value, out SecondaryBuffer[] bufs)) continue;

                    foreach (SecondaryBuffer buf in bufs)
                    {
                        if (buf == null) continue;
                        RegisterBufferWithGlobalPool(entity, buf);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Recomputes the stored amount each product should have, summing every entity that reports
        /// a stored product with every slot buffer. It then pushes the difference into each
        /// ProductStats. For example, if entities hold 300 of a product and slots hold 200 while
        /// the stats show 450, the stats receive +50.
        /// </summary>
        public static void ReconcileStoredCache(IProductsManager productsManager, IEntitiesManager entitiesManager)
        {
            if (productsManager == null || entitiesManager == null) return;
            try
            {
                Dictionary<ProductProto, Quantity> expectedStored = new Dictionary<ProductProto, Quantity>();

                // Only entities implementing IEntityWithStoredProductForUi are counted here. A
                // warehouse's primary product comes in through this loop, and its slots are added
                // in the next loop.
                List<IEntityWithStoredProductForUi> entities = entitiesManager.GetAllEntitiesOfType<IEntityWithStoredProductForUi>().ToList();
                foreach (IEntityWithStoredProductForUi entity in entities)
                {
                    if (entity == null) continue;
                    Option<ProductProto> storedOpt = entity.StoredProduct;
                    if (!storedOpt.HasValue) continue;
                    ProductProto product = storedOpt.Value;
                    if (product == null) continue;
                    Quantity qty = entity.CurrentQuantity;
                    // Empty or negative holdings add nothing, so a product held nowhere has no
                    // entry in expectedStored.
                    if (!qty.IsPositive) continue;

                    if (expectedStored.TryGetValue(product, out Quantity prev))
                        expectedStored[product] = prev + qty;
                    else
                        expectedStored[product] = qty;
                }

                foreach (KeyValuePair<int, SecondaryBuffer[]> kv in s_extraBuffers)
                {
                    for (int i = 0; i < kv.Value.Length; i++)
                    {
                        SecondaryBuffer buf = kv.Value[i];
                        if (buf?.Product == null) continue;
                        if (!buf.Quantity.IsPositive) continue;
                        if (expectedStored.TryGetValue(buf.Product, out Quantity prev))
                            expectedStored[buf.Product] = prev + buf.Quantity;
                        else
                            expectedStored[buf.Product] = buf.Quantity;
                    }
                }

                // Products without an entry count as zero. A stats entry showing 120 for a product
                // that nothing holds receives -120.
                foreach (ProductStats stats in productsManager.ProductStats)
                {
                    ProductProto product = stats.Product;
                    if (product == null) continue;
                    Quantity expected = expectedStored.TryGetValue(product, out Quantity val) ? val : Quantity.Zero;
                    // Products whose stored figure does not convert to a Quantity are left
                    // unchanged.
                    Quantity? actualOpt = stats.StoredAvailableQuantity.ToQuantity();
                    if (!actualOpt.HasValue) continue;
                    Quantity diff = expected - actualOpt.Value;
                    // Only a non-zero difference is applied, so stats that already match receive
                    // no call.
                    if (diff.IsPositive || diff.IsNegative)
                        stats.StoredAvailableQuantityChange(diff, false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Zero differences and a missing products manager are ignored, and any exception from the
        /// stats call is swallowed.
        /// </summary>
        private static void NotifyStatsChange(ProductProto product, Quantity diff)
        {
            if (s_productsManager == null || product == null) return;
            if (!diff.IsPositive && !diff.IsNegative) return;
            try
            {
                s_productsManager.GetStatsFor(product).StoredAvailableQuantityChange(diff, false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One extra product slot: the buffer, two registration flags, and four threshold steps.
        /// ImportStep and ExportStep cache the buffer's truck thresholds. The transport steps exist
        /// only here and are read by the port patches. With the defaults, the slot sends from 0 and
        /// receives until 10 steps.
        /// </summary>
        public class SecondaryBuffer
        {
            public readonly WarehouseLogisticsBuffer Lb;
            /// <summary>
            /// Both flags start false on a new slot. They are set and cleared separately by the
            /// truck and global-pool helpers.
            /// </summary>
            public bool Registered;
            public bool GlobalRegistered;
            public int ImportStep;
            public int ExportStep = 10;
            public int TransportFromStep;
            public int TransportUntilStep = 10;

            public SecondaryBuffer(ProductProto product, Quantity capacity)
            {
                Lb = new WarehouseLogisticsBuffer(capacity, product);
            }

            /// <summary>
            /// Wraps the given buffer without creating a new one, so the slot and the caller share
            /// the same buffer object.
            /// </summary>
            public SecondaryBuffer(WarehouseLogisticsBuffer existing)
            {
                Lb = existing;
            }

            public SlotBufferPriority Priority => SlotBufferPriority.Shared;
            /// <summary>
            /// Ten steps make the whole range: TransportFromStep 3 gives 30 percent, and the
            /// default TransportUntilStep 10 gives 100 percent.
            /// </summary>
            public Percent TransportFromPercent => Percent.FromRatio(TransportFromStep, 10);
            public Percent TransportUntilPercent => Percent.FromRatio(TransportUntilStep, 10);
            public Percent PercentFull => Percent.FromRatio(Quantity.Value, Capacity.Value, true);

            public ProductProto Product => Lb.Product;
            public Quantity Capacity => Lb.Capacity;
            /// <summary>
            /// The setter replaces the contents without touching the stats: SuppressStats is raised
            /// around the clear and the store. Callers that use it, such as LoadAll, leave the
            /// stats to ReconcileStoredCache or handle them themselves.
            /// </summary>
            public Quantity Quantity
            {
                get => Lb.Quantity;
                set
                {
                    Lb.SuppressStats = true;
                    Lb.Clear();
                    if (value.IsPositive)
                        Lb.StoreAllIgnoreCapacity(value);
                    Lb.SuppressStats = false;
                }
            }

            /// <summary>
            /// ReceiveFromPortPrefix adds this return value to the part it cut off, so it is used
            /// there as the amount that did not fit.
            /// </summary>
            public Quantity StoreAsMuchAs(Quantity qty)
            {
                return Lb.StoreAsMuchAs(qty);
            }

            /// <summary>
            /// CheatModePostfix and SendOutputsPrefix use this return as the amount actually
            /// removed.
            /// </summary>
            public Quantity RemoveAsMuchAs(Quantity maxQty)
            {
                return Lb.RemoveAsMuchAs(maxQty);
            }
        }

        // ========== Per-slot data access API (called from Inspector) ==========

        public static SecondaryBuffer GetExtraBuffer(int entityId, int slotIndex)
        {
            // An unknown entity, a slot index out of range and an empty slot all give null, so
            // callers handle all three the same way.
            if (!s_extraBuffers.TryGetValue(entityId, out SecondaryBuffer[] arr)) return null;
            if (slotIndex < 0 || slotIndex >= arr.Length) return null;
            return arr[slotIndex];
        }

        /// <summary>
        /// Keeps a step within 0..10; for example -3 becomes 0 and 12 becomes 10.
        /// </summary>
        private static int ClampStep(int step)
        {
            if (step < 0) return 0;
            if (step > 10) return 10;
            return step;
        }

        /// <summary>
        /// Converts a buffer threshold percent back into a whole step by dividing by
        /// LogisticsBuffer.SingleStep and rounding.
        /// </summary>
        private static int StepFromPercent(Percent p)
        {
            return p.DivAsFix32(LogisticsBuffer.SingleStep).ToIntRounded();
        }

        /// <summary>
        /// The clamped step goes into the buffer first. Both cached steps are then re-read from the
        /// buffer, so they match whatever it holds afterwards, including any change on the export
        /// side.
        /// </summary>
        public static void SetExtraImportStep(IStaticEntity entity, int slot, int step)
        {
            if (entity == null) return;
            SecondaryBuffer buf = GetExtraBuffer(entity.Id.Value, slot);
            if (buf == null) return;
            buf.Lb.SetImportStep(ClampStep(step));
            buf.ImportStep = StepFromPercent(buf.Lb.ImportUntilPercent);
            buf.ExportStep = StepFromPercent(buf.Lb.ExportFromPercent);
        }

        /// <summary>
        /// Export counterpart. As with the import setter, both import and export are re-read from
        /// the buffer after the change.
        /// </summary>
        public static void SetExtraExportStep(IStaticEntity entity, int slot, int step)
        {
            if (entity == null) return;
            SecondaryBuffer buf = GetExtraBuffer(entity.Id.Value, slot);
            if (buf == null) return;
            buf.Lb.SetExportStep(ClampStep(step));
            buf.ImportStep = StepFromPercent(buf.Lb.ImportUntilPercent);
            buf.ExportStep = StepFromPercent(buf.Lb.ExportFromPercent);
        }

        /// <summary>
        /// Keeps TransportUntilStep at least one above the new from step, capped at 10. With until
        /// 4, setting from 6 raises until to 7. Setting from 10 gives until 10, so both are 10.
        /// </summary>
        public static void SetExtraTransportFromStep(IStaticEntity entity, int slot, int step)
        {
            if (entity == null) return;
            SecondaryBuffer buf = GetExtraBuffer(entity.Id.Value, slot);
            if (buf == null) return;
            step = ClampStep(step);
            buf.TransportFromStep = step;
            if (buf.TransportUntilStep < step + 1)
                buf.TransportUntilStep = (step + 1 > 10 ? 10 : step + 1);
        }

        /// <summary>
        /// Keeps TransportFromStep at least one below the new until step, floored at 0. With from
        /// 5, setting until 3 lowers from to 2. Setting until 0 gives from 0.
        /// </summary>
        public static void SetExtraTransportUntilStep(IStaticEntity entity, int slot, int step)
        {
            if (entity == null) return;
            SecondaryBuffer buf = GetExtraBuffer(entity.Id.Value, slot);
            if (buf == null) return;
            step = ClampStep(step);
            buf.TransportUntilStep = step;
            if (buf.TransportFromStep > step - 1)
                buf.TransportFromStep = (step - 1 < 0 ? 0 : step - 1);
        }

        /// <summary>
        /// Creates the entity's slot array of EXTRA_SLOTS entries on first use. The slot is then
        /// replaced by a new empty buffer. The old buffer is only unregistered, and its stock is
        /// not moved here, which is why the inspector calls ClearExtraProduct before this.
        /// </summary>
        public static void AssignExtraProduct(IStaticEntity entity, int slotIndex, ProductProto product, Quantity capacity)
        {
            if (entity == null) return;
            int id = entity.Id.Value;
            if (!s_extraBuffers.TryGetValue(id, out SecondaryBuffer[] arr))
            {
                arr = new SecondaryBuffer[EXTRA_SLOTS];
                s_extraBuffers[id] = arr;
            }
            // Unregister old buffer
            if (arr[slotIndex] != null)
            {
                UnregisterBufferFromTrucks(arr[slotIndex]);
                UnregisterBufferFromGlobalPool(arr[slotIndex]);
            }
            // The new buffer starts empty and is registered with trucks and the global pool
            // straight away, so it can take deliveries at once.
            SecondaryBuffer sb = new SecondaryBuffer(product, capacity);
            arr[slotIndex] = sb;
            RegisterBufferWithTrucks(entity, sb);
            RegisterBufferWithGlobalPool(entity, sb);
        }

        /// <summary>
        /// Empties one slot. It unregisters the buffer, removes its stock from the stats, stores
        /// the stock at a shipyard when ShipyardResolver finds one, and then nulls the slot. An
        /// unknown entity id returns without change. When no shipyard is found, the stock leaves
        /// with the nulled slot.
        /// </summary>
        public static void ClearExtraProduct(int entityId, int slotIndex, IEntitiesManager entitiesManager)
        {
            if (!s_extraBuffers.TryGetValue(entityId, out SecondaryBuffer[] arr)) return;
            SecondaryBuffer buf = arr[slotIndex];
            if (buf != null) UnregisterBufferFromTrucks(buf);
            if (buf != null) UnregisterBufferFromGlobalPool(buf);
            if (buf != null && buf.Quantity.IsPositive)
            {
                // Properly remove from products manager before clearing
                Quantity diff = Quantity.Zero - buf.Quantity;
                NotifyStatsChange(buf.Product, diff);
            }
            // Spill excess to shipyard
            if (buf != null && buf.Quantity.IsPositive && entitiesManager != null)
            {
                try
                {
                    // Reflection supplies the shipyard object and its store method, which receives
                    // the slot's whole stock as one ProductQuantity.
                    if (ShipyardResolver.TryGet(entitiesManager, out object sy, out System.Reflection.MethodInfo store))
                    {
                        store.Invoke(sy, new object[] { new ProductQuantity(buf.Product, buf.Quantity) });
                        // Zeroing through the Quantity setter suppresses stats, so the removal
                        // already reported above is not reported a second time.
                        buf.Quantity = Quantity.Zero;
                    }
                }
                catch (Exception) { }
            }
            arr[slotIndex] = null;
        }

        /// <summary>
        /// Clears every occupied slot through ClearExtraProduct, so stock follows the same stats
        /// and shipyard path. It then drops the slot array and the entity's port lists.
        /// </summary>
        public static void OnWarehouseRemoved(int entityId, IEntitiesManager entitiesManager)
        {
            try
            {
                if (s_extraBuffers.TryGetValue(entityId, out SecondaryBuffer[] arr))
                {
                    for (int i = 0; i < arr.Length; i++)
                        if (arr[i] != null) ClearExtraProduct(entityId, i, entitiesManager);
                    s_extraBuffers.Remove(entityId);
                }
                s_portMappings.Remove(entityId);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the nested dictionary and list on first use and ignores a product that is
        /// already listed. Products keep the order they were added, which is the order SaveAll
        /// writes them.
        /// </summary>
        public static void AssignProductToPort(int entityId, char portName, ProductProto product)
        {
            if (!s_portMappings.TryGetValue(entityId, out Dictionary<char, List<ProductProto>> ports))
            {
                ports = new Dictionary<char, List<ProductProto>>();
                s_portMappings[entityId] = ports;
            }
            if (!ports.TryGetValue(portName, out List<ProductProto> products))
            {
                products = new List<ProductProto>();
                ports[portName] = products;
            }
            if (!products.Contains(product))
                products.Add(product);
        }

        /// <summary>
        /// Empty lists and empty per-entity dictionaries are pruned. Once the last product is
        /// removed, HasPortMapping turns false and the warehouse's outputs fall back to vanilla
        /// handling.
        /// </summary>
        public static void RemoveProductFromPort(int entityId, char portName, ProductProto product)
        {
            if (!s_portMappings.TryGetValue(entityId, out Dictionary<char, List<ProductProto>> ports)) return;
            if (!ports.TryGetValue(portName, out List<ProductProto> products)) return;
            products.Remove(product);
            if (products.Count == 0) ports.Remove(portName);
            if (ports.Count == 0) s_portMappings.Remove(entityId);
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so a later assign or remove for that port
        /// shows through it. The patches in this class copy it with ToList.
        /// </summary>
        public static IEnumerable<ProductProto> GetProductsForPort(int entityId, char portName)
        {
            if (!s_portMappings.TryGetValue(entityId, out Dictionary<char, List<ProductProto>> ports))
                return Enumerable.Empty<ProductProto>();
            if (!ports.TryGetValue(portName, out List<ProductProto> products))
                return Enumerable.Empty<ProductProto>();
            return products;
        }

        /// <summary>
        /// True only when the entity has at least one port that still lists a product.
        /// </summary>
        public static bool HasPortMapping(int entityId)
        {
            return s_portMappings.ContainsKey(entityId) && s_portMappings[entityId].Count > 0;
        }

        // ========== Save/Load Persistence ==========
        
        public static void SetSaveName(string gameName, ProtosDb protosDb)
        {
            // Stores the protos db that LoadAll needs and builds a per-save folder under the
            // application data folder. It then reloads at once, which replaces any slots and port
            // lists in memory.
            s_protosDb = protosDb;
            // Each character that is invalid in a file name becomes '_' and the result is trimmed;
            // "My: Save " becomes "My_ Save".
            string safe = SanitizeFolderName(gameName);
            s_configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry", "Bradelin++ Saved settings",
                "Gameplay++ Saved settings", safe);
            LoadAll();
        }

        public static void SaveNow() { SaveAll(); }
        
        /// <summary>
        /// Does nothing until SetSaveName has set the folder. Both files are rewritten in full on
        /// every call, and any IO error is swallowed.
        /// </summary>
        private static void SaveAll()
        {
            if (string.IsNullOrEmpty(s_configDir)) return;
            try
            {
                Directory.CreateDirectory(s_configDir);
                
                // Save slot data
                List<string> slotLines = new List<string>();
                foreach (KeyValuePair<int, SecondaryBuffer[]> kv in s_extraBuffers)
                {
                    for (int s = 0; s < kv.Value.Length; s++)
                    {
                        SecondaryBuffer buf = kv.Value[s];
                        if (buf == null) continue;
                        // One line per occupied slot:
                        // entityId:slot=product,quantity,import,export,transportFrom,transportUntil,capacity.
                        // For example, "17:1=P,250,2,8,0,10,4000".
                        slotLines.Add(string.Format("{0}:{1}={2},{3},{4},{5},{6},{7},{8}",
                            kv.Key, s, buf.Product.Id.Value, buf.Quantity.Value,
                            buf.ImportStep, buf.ExportStep, buf.TransportFromStep,
                            buf.TransportUntilStep, buf.Capacity.Value));
                    }
                }
                // WriteAllLines overwrites the file, so an empty list leaves an empty file and no
                // stale slots survive.
                File.WriteAllLines(Path.Combine(s_configDir, "warehouse_slots.txt"), slotLines);
                
                // Save port mappings
                List<string> portLines = new List<string>();
                foreach (KeyValuePair<int, Dictionary<char, List<ProductProto>>> kv in s_portMappings)
                {
                    foreach (KeyValuePair<char, List<ProductProto>> port in kv.Value)
                    {
                        string products = string.Join(",", port.Value.Select(p => p.Id.Value));
                        // One line per port: entityId:port=productId,productId, in the list's
                        // stored order.
                        portLines.Add(string.Format("{0}:{1}={2}", kv.Key, port.Key, products));
                    }
                }
                File.WriteAllLines(Path.Combine(s_configDir, "warehouse_ports.txt"), portLines);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Both dictionaries are cleared before the guard, so an unset folder or protos db still
        /// leaves the state empty.
        /// </summary>
        private static void LoadAll()
        {
            s_extraBuffers.Clear();
            s_portMappings.Clear();
            if (string.IsNullOrEmpty(s_configDir) || s_protosDb == null) return;
            
            try
            {
                // Load slot data
                string slotsPath = Path.Combine(s_configDir, "warehouse_slots.txt");
                if (File.Exists(slotsPath))
                {
                    foreach (string line in File.ReadAllLines(slotsPath))
                    {
                        // A line needs exactly one '=' and exactly one ':' before it, and both key
                        // parts must parse as integers; any other line is skipped.
                        string[] parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        string[] keyParts = parts[0].Split(':');
                        if (keyParts.Length != 2) continue;
                        if (!int.TryParse(keyParts[0], out int entityId)) continue;
                        if (!int.TryParse(keyParts[1], out int slotIndex)) continue;
                        string[] valParts = parts[1].Split(',');
                        if (valParts.Length < 1) continue;
                        ProductProto.ID productId = new ProductProto.ID(valParts[0]);
                        // Product ids that no longer resolve are skipped, so slots for products
                        // that are not registered disappear on load.
                        if (!s_protosDb.TryGetProto<ProductProto>(productId, out ProductProto product)) continue;
                        // A missing or unparsable quantity leaves 0.
                        int qty = 0;
                        if (valParts.Length >= 2)
                            int.TryParse(valParts[1], out qty);
                        if (!s_extraBuffers.TryGetValue(entityId, out SecondaryBuffer[] arr))
                        {
                            arr = new SecondaryBuffer[EXTRA_SLOTS];
                            s_extraBuffers[entityId] = arr;
                        }
                        if (slotIndex >= 0 && slotIndex < EXTRA_SLOTS)
                        {
                            // Load capacity if saved (format: entityId:slot=product,qty,import,export,tf,tu,cap)
                            int capValue = 4000;
                            int cap;
                            // Capacity is read only when a seventh field exists and parses as a
                            // positive value; otherwise it stays 4000.
                            if (valParts.Length >= 7 && int.TryParse(valParts[6], out cap) && cap > 0)
                                capValue = cap;
                            arr[slotIndex] = new SecondaryBuffer(product, new Quantity(capValue));
                            // The contents are set through the stats-silent setter, so loading
                            // does not change product statistics.
                            arr[slotIndex].Quantity = new Quantity(qty);
                            // Thresholds are read only when at least six fields exist. With fewer,
                            // the slot keeps its defaults and its buffer thresholds are not
                            // touched.
                            if (valParts.Length >= 6)
                            {
                                // int.TryParse writes 0 on failure, so these initial values do not
                                // survive a bad field: an export field "x" becomes 0, not 10.
                                int importStep = 0, exportStep = 10, tfStep = 0, tuStep = 10;
                                int.TryParse(valParts[2], out importStep);
                                int.TryParse(valParts[3], out exportStep);
                                int.TryParse(valParts[4], out tfStep);
                                int.TryParse(valParts[5], out tuStep);
                                importStep = ClampStep(importStep);
                                exportStep = ClampStep(exportStep);
                                SecondaryBuffer sb = arr[slotIndex];
                                // Both thresholds are applied to the buffer, import first. The
                                // stored steps are then re-read from what the buffer settled on.
                                sb.Lb.SetImportStep(importStep);
                                sb.Lb.SetExportStep(exportStep);
                                sb.ImportStep = StepFromPercent(sb.Lb.ImportUntilPercent);
                                sb.ExportStep = StepFromPercent(sb.Lb.ExportFromPercent);
                                // The transport steps are clamped and then kept at least one step
                                // apart, as the setters do. A saved from 10 with until 5 loads as
                                // 10 and 10.
                                sb.TransportFromStep = ClampStep(tfStep);
                                sb.TransportUntilStep = ClampStep(tuStep);
                                if (sb.TransportUntilStep < sb.TransportFromStep + 1)
                                    sb.TransportUntilStep = (sb.TransportFromStep + 1 > 10 ? 10 : sb.TransportFromStep + 1);
                            }
                        }
                    }
                }
                
                // Load port mappings
                string portsPath = Path.Combine(s_configDir, "warehouse_ports.txt");
                if (File.Exists(portsPath))
                {
                    foreach (string line in File.ReadAllLines(portsPath))
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        string[] keyParts = parts[0].Split(':');
                        if (keyParts.Length != 2) continue;
                        if (!int.TryParse(keyParts[0], out int entityId)) continue;
                        // The port key must be exactly one character. Any single character is
                        // accepted, including letters the inspector never offers.
                        if (keyParts[1].Length != 1) continue;
                        char portName = keyParts[1][0];
                        string[] productIds = parts[1].Split(',');
                        foreach (string pidStr in productIds)
                        {
                            if (string.IsNullOrEmpty(pidStr)) continue;
                            ProductProto.ID pid = new ProductProto.ID(pidStr);
                            if (s_protosDb.TryGetProto<ProductProto>(pid, out ProductProto product))
                                AssignProductToPortInternal(entityId, portName, product);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Same steps as AssignProductToPort. LoadAll calls this one when rebuilding the port
        /// lists.
        /// </summary>
        private static void AssignProductToPortInternal(int entityId, char portName, ProductProto product)
        {
            if (!s_portMappings.TryGetValue(entityId, out Dictionary<char, List<ProductProto>> ports))
            {
                ports = new Dictionary<char, List<ProductProto>>();
                s_portMappings[entityId] = ports;
            }
            if (!ports.TryGetValue(portName, out List<ProductProto> products))
            {
                products = new List<ProductProto>();
                ports[portName] = products;
            }
            if (!products.Contains(product))
                products.Add(product);
        }

        private static string SanitizeFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        // ========== Harmony Patches ==========
        
        private static readonly Dictionary<int, SecondaryBuffer[]> s_extraBuffers 
            = new Dictionary<int, SecondaryBuffer[]>();

        /// <summary>
        /// Entity id, then port letter, then the ordered products that port may send. An entity has
        /// no entry until a product is assigned, and loses it when its last product is removed.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<char, List<ProductProto>>> s_portMappings 
            = new Dictionary<int, Dictionary<char, List<ProductProto>>>();

        /// <summary>
        /// Buffer to owning entity id. Entries are written when a buffer is registered with trucks
        /// and removed when it is unregistered.
        /// </summary>
        private static readonly Dictionary<IProductBuffer, int> s_bufferOwner
            = new Dictionary<IProductBuffer, int>();

        /// <summary>
        /// Each target is found by reflection, and each patch is applied only when its target turns
        /// up. An exception stops the remaining patches, including the resolver and inspector ones
        /// at the end.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                // Input/Receive Patch
                MethodInfo receiveAsMuchAsM = null;
                // Storage's base type is searched, and the interface map gives the concrete method
                // that implements ReceiveAsMuchAs, so the prefix is attached to the class method
                // the storage actually runs.
                Type stype = typeof(Storage).BaseType;
                Type ieType = typeof(Mafi.Core.Ports.IEntityWithPorts);
                if (ieType != null && stype != null)
                {
                    // Patch IEntityWithPorts ->ReceiveAsMuchAs for our storage
                    InterfaceMapping map = stype.GetInterfaceMap(ieType);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i].Name.Contains("ReceiveAsMuchAs"))
                        {
                            receiveAsMuchAsM = map.TargetMethods[i];
                            break;
                        }
                    }
                }
                if (receiveAsMuchAsM != null)
                {
                    harmony.Patch(receiveAsMuchAsM,
                        prefix: new HarmonyMethod(typeof(WarehouseData), nameof(ReceiveFromPortPrefix)));
                }

                // Early exit Check, if anything is below transport until percent return true
                MethodInfo couldM = null;
                Type early = null;
                // The early-exit target is the first interface on the same base type whose name
                // contains "EarlyExit". Within it, the target is the first mapped method whose
                // name contains "CouldReceive".
                foreach (Type iface in stype.GetInterfaces())
                {
                    if (iface.Name.Contains("EarlyExit"))
                    {
                        early = iface;
                        break;
                    }
                }
                if (early != null)
                {
                    InterfaceMapping map = stype.GetInterfaceMap(early);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i].Name.Contains("CouldReceive"))
                        {
                            couldM = map.TargetMethods[i];
                            break;
                        }
                    }
                }
                if (couldM != null)
                {
                    harmony.Patch(couldM,
                        prefix: new HarmonyMethod(typeof(WarehouseData), nameof(EarlyExitPrefix)));
                }

                // Patch output sending so products leave through their mapped ports
                MethodInfo sendOutputsM = null;
                // Walks up from Storage's base type and stops at the first class that declares a
                // non-public instance SendAllOutputsIfCan.
                for (Type t = typeof(Storage).BaseType; t != null && sendOutputsM == null; t = t.BaseType)
                    sendOutputsM = t.GetMethod("SendAllOutputsIfCan", BindingFlags.Instance | BindingFlags.NonPublic);
                if (sendOutputsM != null)
                {
                    harmony.Patch(sendOutputsM,
                        prefix: new HarmonyMethod(typeof(WarehouseData), nameof(SendOutputsPrefix)));
                }

                // Cheat-mode mirror: SimUpdateInternal fills/clears Quantity field directly
                MethodInfo simUpdateM = typeof(Storage).GetMethod("SimUpdateInternal", BindingFlags.Instance | BindingFlags.NonPublic);
                // This postfix runs after SimUpdateInternal on Storage itself, so the cheat-mode
                // state vanilla just applied is visible to it.
                if (simUpdateM != null)
                {
                    harmony.Patch(simUpdateM,
                        postfix: new HarmonyMethod(typeof(WarehouseData), nameof(CheatModePostfix)));
                }

                // The resolver and inspector are patched last, each through its own reflection
                // search.
                PatchPortProductResolver(harmony);
                PatchStorageInspector(harmony);
            }
            catch (Exception) { }
        }

        // Mirror vanilla's SimUpdateInternal cheat-mode fill/clear onto our secondary WarehouseLogisticsBuffers.
        public static void CheatModePostfix(Storage __instance)
        {
            try
            {
                // Nothing happens when cheat mode is off or the storage has no slots.
                if (__instance == null || s_extraBuffers.Count == 0) return;
                Storage.StorageCheatMode mode = __instance.CheatMode;
                if (mode == Storage.StorageCheatMode.None) return;
                if (!s_extraBuffers.TryGetValue(__instance.Id.Value, out SecondaryBuffer[] bufs)) return;
                // Filling waits until construction is finished. Clearing runs in any construction
                // state.
                bool fill = mode == Storage.StorageCheatMode.PlaceFull;
                // Only fill once construction is done
                if (fill && __instance.ConstructionState != ConstructionState.Built) return;
                for (int i = 0; i < bufs.Length; i++)
                {
                    SecondaryBuffer buf = bufs[i];
                    if (buf == null) continue;
                    if (fill)
                    {
                        // A request of Quantity.MaxValue fills to capacity. Only a positive amount
                        // is reported as created, so a slot that is already full produces no event
                        // on later updates.
                        Quantity added = buf.Lb.StoreAsMuchAsReturnStored(Quantity.MaxValue);
                        if (added.IsPositive && s_productsManager != null)
                            s_productsManager.ProductCreated(__instance.Prototype, buf.Lb.Product, added, CreateReason.CheatCreation);
                    }
                    else
                    {
                        // Clearing removes everything the slot holds and reports the removed
                        // amount, skipping empty slots in the same way.
                        Quantity removed = buf.Lb.RemoveAsMuchAs(Quantity.MaxValue);
                        if (removed.IsPositive && s_productsManager != null)
                            s_productsManager.ProductClearedNoChecks(buf.Lb.Product, removed);
                    }
                }
            }
            catch (Exception) { }
        }

        // Port product resolver: makes vanilla Storage multi-product + alt-port resolution work for warehouse.
        private static void PatchPortProductResolver(Harmony harmony)
        {
            // Searches Storage's assembly for a type named StoragePortProductResolver. The target
            // is the first method whose name contains GetPortProduct, whose first parameter is an
            // IEntity type and whose second is IoPort.
            try
            {
                Type resolverType = null;
                foreach (Type t in typeof(Storage).Assembly.GetTypes())
                {
                    if (t.Name == "StoragePortProductResolver")
                    {
                        resolverType = t;
                        break;
                    }
                }
                if (resolverType == null) return;

                MethodInfo target = null;
                foreach (MethodInfo m in resolverType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (!m.Name.Contains("GetPortProduct")) continue;
                    if (ps.Length < 2) continue;
                    if (!typeof(IEntity).IsAssignableFrom(ps[0].ParameterType)) continue;
                    if (ps[1].ParameterType != typeof(IoPort)) continue;
                    target = m;
                    break;
                }
                if (target != null)
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(WarehouseData), nameof(PortResolverPrefix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Input port letters as used in the layout. Ports with any other name are treated as
        /// outputs by PortResolverPrefix.
        /// </summary>
        private static readonly HashSet<char> s_inputPorts = new HashSet<char> { 'A', 'C', 'E', 'G' };
        /// <summary>
        /// Output letters in the order the port map panel lays them out.
        /// </summary>
        private static readonly char[] s_outputPorts = new[] { 'B', 'D', 'F', 'H' };

        /// <summary>
        /// Harmony passes the resolver's first two arguments by position. Returning false skips the
        /// vanilla resolver and uses __result. Parking buildings are handed to their own managers
        /// first, and any exception falls back to vanilla.
        /// </summary>
        public static bool PortResolverPrefix(object __0, IoPort __1, ref ImmutableArray<ProductProto> __result)
        {
            try
            {
                // Parking headquarters
                if (__0 is Storage psa && psa.Prototype.Id.Value == ParkingHouseData.ParkingHQId.Value)
                    return ParkingHQManager.GetPortProducts(psa, __1, ref __result);

                // Excavator parking
                if (__0 is Storage ex && ex.Prototype.Id.Value == ExcavatorParkingData.ExcavatorParkingId.Value)
                    return ExcavatorParkingManager.GetPortProducts(ex, __1, ref __result);

                Storage sa = __0 as Storage;
                if (sa == null) return true;
                // Storages that are not warehouses get vanilla resolution.
                if (!IsWarehouse(sa.Prototype.Id)) return true;
                int id = sa.Id.Value;
                char pn = __1.Name;

                // An input port lists the primary product followed by each slot product, without
                // duplicates. When the list comes out empty, vanilla resolves the port.
                if (s_inputPorts.Contains(pn))
                {
                    // Input ports (A,C,E,G): primary + secondary stored products
                    List<ProductProto> prods = new List<ProductProto>();
                    if (sa.StoredProduct.HasValue)
                        prods.Add(sa.StoredProduct.Value);
                    if (s_extraBuffers.TryGetValue(id, out SecondaryBuffer[] arr))
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] != null && !prods.Contains(arr[i].Product))
                                prods.Add(arr[i].Product);
                        }
                    }
                    if (prods.Count == 0) return true;
                    __result = ImmutableArray.Create(prods.ToArray());
                    return false;
                }
                else
                {
                    // Output ports (B,D,F,H): use port mapping
                    if (!HasPortMapping(id)) return true;
                    // Once a warehouse has any port list, output ports without one resolve to no
                    // products. For example, with only B mapped, ports D, F and H accept nothing
                    // to send.
                    List<ProductProto> mapped = GetProductsForPort(id, pn).ToList();
                    if (mapped.Count == 0)
                    {
                        __result = ImmutableArray<ProductProto>.Empty;
                        return false;
                    }
                    __result = ImmutableArray.Create(mapped.ToArray());
                    return false;
                }
            }
            catch { return true; }
        }

        // Sends each mapped product out through its assigned output ports.
        public static bool SendOutputsPrefix(object __instance, ref Quantity __result)
        {
            // Replaces vanilla output sending only for warehouses that have a port list, and
            // returns the total amount sent. For each connected output port, the primary product
            // and then each slot are offered, if the port lists them.
            try
            {
                Storage st = __instance as Storage;
                if (st == null || !IsWarehouse(st.Prototype.Id)) return true;
                int id = st.Id.Value;
                if (!HasPortMapping(id)) return true;

                __result = Quantity.Zero;

                // Ports are visited in the order st.Ports returns them, so a product listed on
                // several ports is offered to the earlier port first.
                ImmutableArray<IoPort> ports = st.Ports;
                foreach (IoPort port in ports)
                {
                    if (!port.IsConnectedAsOutput) continue;
                    char pn = port.Name;

                    List<ProductProto> prods = GetProductsForPort(id, pn).ToList();
                    if (prods.Count == 0) continue;

                    // One IoPortData per port is reused for every product sent through it on this
                    // call.
                    IoPortData finalPortData = new IoPortData(port);

                    // Primary
                    if (st.StoredProduct.HasValue && prods.Contains(st.StoredProduct.Value))
                    {
                        Percent percent = Percent.FromRatio(st.CurrentQuantity.Value, st.Capacity.Value, true);
                        // The primary is held while transport-from is set and the fill is at or
                        // below it. With 400 of 4000 stored (10%) and transport-from at 20%,
                        // nothing is sent.
                        bool held = st.TransportFromPercent.IsPositive && percent <= st.TransportFromPercent;
                        Quantity qty = st.CurrentQuantity;
                        if (!held && qty.IsPositive)
                        {
                            ProductQuantity pq = new ProductQuantity(st.StoredProduct.Value, qty);
                            Quantity unsent = finalPortData.SendAsMuchAs(pq);
                            // SendAsMuchAs returns the unsent part, so rem is what actually left.
                            // With 400 offered and 150 unsent, 250 is removed and counted.
                            Quantity rem = qty - unsent;
                            if (rem.IsPositive)
                            {
                                // The Buffer property is looked up on the runtime type or a base
                                // type and cached in s_bufferProp. Its value is read as an Option
                                // through HasValue and Value, and RemoveAsMuchAs is invoked on the
                                // contained buffer.
                                if (s_bufferProp == null)
                                {
                                    for (Type t = __instance.GetType(); t != null && s_bufferProp == null;
                                        t = t.BaseType)
                                        s_bufferProp = t.GetProperty("Buffer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                }
                                object buf = s_bufferProp?.GetValue(__instance);
                                object hasVal = buf?.GetType().GetProperty("HasValue")?.GetValue(buf);
                                if (hasVal is bool && (bool)hasVal)
                                {
                                    object poValue = buf.GetType().GetField("Value")?.GetValue(buf);
                                    MethodInfo rm = poValue?.GetType()
                                        .GetMethod("RemoveAsMuchAs", BindingFlags.Instance | BindingFlags.Public);
                                    if (rm != null)
                                        rm.Invoke(poValue, new object[] { rem });
                                }
                                __result = __result + rem;
                            }
                        }
                    }

                    // Secondaries
                    if (s_extraBuffers.TryGetValue(id, out SecondaryBuffer[] secs))
                    {
                        for (int i = 0; i < secs.Length; i++)
                        {
                            SecondaryBuffer buf = secs[i];
                            if (buf == null) continue;
                            if (!(buf.Quantity.IsPositive && prods.Contains(buf.Product))) continue;
                            // A slot is held while transport-from is set and its fill is at or
                            // below it. With step 3 and a capacity of 4000, 1200 stored (30%) is
                            // held and 1240 is sent.
                            if (buf.TransportFromPercent.IsPositive && buf.PercentFull <= buf.TransportFromPercent)
                                continue;

                            ProductQuantity pq = new ProductQuantity(buf.Product, buf.Quantity);
                            Quantity unsent = finalPortData.SendAsMuchAs(pq);
                            // As with the primary, rem is the part the port accepted. Only that
                            // part is taken from the slot and added to the total.
                            Quantity rem = buf.Quantity - unsent;
                            if (rem.IsPositive)
                                buf.RemoveAsMuchAs(rem);
                            __result = __result + rem;
                        }
                    }
                }
                // Returns false even when nothing was sent, so vanilla sending never runs for a
                // warehouse that has port lists.
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Parking buildings are handled by their own managers. For warehouses, __result becomes
        /// true and vanilla is skipped as soon as any slot is below its transport-until level.
        /// Otherwise vanilla decides.
        /// </summary>
        public static bool EarlyExitPrefix(object __instance, ref bool __result)
        {
            try
            {
                Storage psa = __instance as Storage;
                if (psa != null && psa.Prototype.Id.Value == ParkingHouseData.ParkingHQId.Value)
                    return ParkingHQManager.HandlePortCouldReceive(psa, ref __result);
                if (psa != null && psa.Prototype.Id.Value == ExcavatorParkingData.ExcavatorParkingId.Value)
                    return ExcavatorParkingManager.HandlePortCouldReceive(psa, ref __result);

                if (!(__instance is Storage st)) return true;
                if (!IsWarehouse(st.Prototype.Id)) return true;
                int id = st.Id.Value;
                if (!s_extraBuffers.TryGetValue(id, out SecondaryBuffer[] arr)) return true;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == null) continue;
                    // The level is capacity scaled by the until percent. With 4000 and step 8 the
                    // level is 3200, so a slot holding 3100 makes the check true.
                    if (arr[i].Quantity < arr[i].Capacity.ScaledBy(arr[i].TransportUntilPercent))
                    {
                        __result = true;
                        return false;
                    }
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Parking buildings are handled first. For a warehouse, incoming goods go to the first
        /// slot holding that product that has room below its transport-until level. If no slot
        /// qualifies, vanilla receives the goods.
        /// </summary>
        public static bool ReceiveFromPortPrefix(object __instance, ProductQuantity pq, ref Quantity __result)
        {
            try
            {
                // Parking headquarters: stored as StoredProduct only, bypass warehouse buffer redirection
                Storage psa = __instance as Storage;
                if (psa != null && psa.Prototype.Id.Value == ParkingHouseData.ParkingHQId.Value)
                    return ParkingHQManager.HandlePortReceive(psa, pq, ref __result);
                
                if (psa != null && psa.Prototype.Id.Value == ExcavatorParkingData.ExcavatorParkingId.Value)
                    return ExcavatorParkingManager.HandlePortReceive(psa, pq, ref __result);

                Storage st = __instance as Storage;
                if (st == null) return true;
                if (!IsWarehouse(st.Prototype.Id)) return true;
                int id = st.Id.Value;
                if (!s_extraBuffers.TryGetValue(id, out SecondaryBuffer[] arr)) return true;
                for (int i = 0; i < arr.Length; i++)
                {
                    SecondaryBuffer buf = arr[i];
                    if (buf == null) continue;
                    if (buf.Product != pq.Product) continue;
                    // The limit can be zero or negative when the slot is already at or above its
                    // level, and that slot is then passed over.
                    Quantity limit = buf.Capacity.ScaledBy(buf.TransportUntilPercent) - buf.Quantity;
                    if (limit.IsPositive)
                    {
                        // The result is what was not taken: the part cut by the limit plus what did not fit.
                        Quantity offer = pq.Quantity < limit ? pq.Quantity : limit;
                        // With capacity 4000, until 100%, 3900 stored and 250 offered: the limit
                        // is 100, the offer is 100, and the result is 150 plus whatever of the 100
                        // did not fit.
                        __result = pq.Quantity - offer + buf.StoreAsMuchAs(offer);
                        return false; // skip vanilla: only buffer used + deposited
                    }
                }
                return true;
            }
            catch (Exception) { return true; }
        }

        // ==================================================
        //  STORAGE INSPECTOR EXTENSION (specialized UI for slots)
        // ==================================================
        
        private static readonly System.Collections.Generic.Dictionary<object, InspState> s_inspStates 
            = new System.Collections.Generic.Dictionary<object, InspState>();

        /// <summary>
        /// Per-inspector UI state. The Last arrays cache the values last drawn for each slot, so
        /// the refresh loop rebuilds the sliders only when something changes.
        /// </summary>
        private class InspState
        {
            public PanelWithHeader[] SlotPanels;
            public PanelWithHeader PortsPanel;
            public BufferWithSlider[] BufferBars;
            public BufferSlider[] ImportSliders;
            public BufferSlider[] ExportSliders;
            public BufferSlider[] TransportFromSliders;
            public BufferSlider[] TransportUntilSliders;
            /// <summary>
            /// -2 marks "nothing drawn". It can never equal a step, because steps are kept within
            /// 0..10.
            /// </summary>
            public ProductProto[] LastProduct;
            public int[] LastImp;
            public int[] LastExp;
            public int[] LastTF;
            public int[] LastTU;
        }
        
        /// <summary>
        /// Finds the first non-abstract type named StorageInspector in the UI assembly. It needs
        /// the Entity property and an AddPanelWithHeader taking UiComponent[] before it patches the
        /// first constructor that reflection returns.
        /// </summary>
        private static void PatchStorageInspector(Harmony harmony)
        {
            try
            {
                Assembly unityAss = typeof(Mafi.Unity.UiToolkit.Component.UiComponent).Assembly;
                Type inspType = null;
                foreach (Type t in unityAss.GetTypes())
                {
                    if (t.Name == "StorageInspector" && !t.IsAbstract)
                    {
                        inspType = t;
                        break;
                    }
                }
                if (inspType == null)
                {
                    return;
                }

                // Every inspector delegate below re-reads the entity through this property, so it
                // follows whichever storage the inspector currently shows.
                s_inspEntityProp = inspType.GetProperty("Entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Look up AddPanelWithHeader via reflection (not public on StorageInspector)
                for (Type tb = inspType; tb != null && s_addPanelMethod == null; tb = tb.BaseType)
                {
                    s_addPanelMethod = tb.GetMethod("AddPanelWithHeader",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(UiComponent[]) },
                        null);
                }
                if (s_addPanelMethod == null || s_inspEntityProp == null)
                {
                    return;
                }

                ConstructorInfo[] ctors = inspType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (ctors.Length == 0)
                {
                    return;
                }

                harmony.Patch(
                    ctors[0],
                    postfix: new HarmonyMethod(typeof(WarehouseData), nameof(InspectorCtorPostfix))
                );
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// The postfix runs for every storage inspector. The refresh loop shows the added panels
        /// only while a warehouse is inspected.
        /// </summary>
        public static void InspectorCtorPostfix(object __instance)
        {
            try
            {
                AddWarehousePanels(__instance);
            }
            catch (Exception) { }
        }
        
        private static LocStrFormatted Loc(string text)
        {
            string localized = ModTranslation.Get(text);
            // The translated text is wrapped as an already localized string, with a key built from
            // its hash in hexadecimal, so the same text always gets the same key.
            return LocalizationManager.CreateAlreadyLocalizedStr("GPP_WH_" + localized.GetHashCode().ToString("X"), localized).AsFormatted;
        }

        /// <summary>
        /// Builds one panel per extra slot and one port-map panel, records an InspState for the
        /// inspector, moves the panels under the first vanilla panel, and starts the refresh loop.
        /// </summary>
        private static void AddWarehousePanels(object inspector)
        {
            PanelWithHeader[] slotPanels = new PanelWithHeader[EXTRA_SLOTS];
            BufferWithSlider[] bufferBars = new BufferWithSlider[EXTRA_SLOTS];
            BufferSlider[] impSliders = new BufferSlider[EXTRA_SLOTS];
            BufferSlider[] expSliders = new BufferSlider[EXTRA_SLOTS];
            BufferSlider[] tfSliders = new BufferSlider[EXTRA_SLOTS];
            BufferSlider[] tuSliders = new BufferSlider[EXTRA_SLOTS];

            Storage entity = s_inspEntityProp?.GetValue(inspector) as Storage;
            // This capacity shapes only the initial disabled sliders; the refresh loop redraws
            // them from the real slot or proto capacity.
            Quantity cap = entity != null ? entity.Prototype.Capacity : new Quantity(4000);

            // ---- One collapsable panel per secondary product slot ----
            for (int si = 0; si < EXTRA_SLOTS; si++)
            {
                // Each delegate needs its own copy of the index. Capturing si would make every
                // delegate see its final value, 3.
                int slot = si;

                // ----- Product picker -----
                Func<System.Collections.Generic.IEnumerable<ProductProto>> prodGetter = delegate()
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return Enumerable.Empty<ProductProto>();
                    System.Collections.Generic.HashSet<ProductProto> used 
                        = new System.Collections.Generic.HashSet<ProductProto>();
                    if (st.StoredProduct.HasValue)
                        used.Add(st.StoredProduct.Value);
                    if (s_extraBuffers.TryGetValue(st.Id.Value, out SecondaryBuffer[] a))
                    {
                        for (int i = 0; i < a.Length; i++) 
                            if (i != slot && a[i] != null) 
                                used.Add(a[i].Product);
                    }
                    return st.Context.ProtosDb.All<ProductProto>()
                            .Where(p => st.IsProductSupported(p) && !used.Contains(p));
                };

                Action<ProductProto> onSelect = delegate(ProductProto product)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return;
                    // The slot capacity is taken from the proto, so it matches the primary's
                    // capacity. The old product's stock is handled as ClearExtraProduct handles it;
                    // picking the product the slot already holds keeps its stock.
                    if (GetExtraBuffer(st.Id.Value, slot)?.Product == product) return;
                    ClearExtraProduct(st.Id.Value, slot, st.Context.EntitiesManager);
                    AssignExtraProduct(st, slot, product, st.Prototype.Capacity);
                };

                Func<Option<ProductProto>> currentGetter = delegate()
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return Option<ProductProto>.None;
                    SecondaryBuffer buf = GetExtraBuffer(st.Id.Value, slot);
                    if (buf == null) return Option<ProductProto>.None;
                    return Option.Some(buf.Product);
                };

                // Clearing from the picker follows the same path as replacing a product, including
                // the shipyard step.
                Action clearAction = delegate()
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return;
                    ClearExtraProduct(st.Id.Value, slot, st.Context.EntitiesManager);
                };

                SingleProductPickerUi picker = new SingleProductPickerUi(
                    prodGetter, onSelect, currentGetter, clearAction);

                // ----- Buffer sliders -----
                BufferWithSlider sliders = new BufferWithSlider(false, false);
                BufferSlider transportFromSlider = sliders.AddTransportsFromSlider();
                BufferSlider transportUntilSlider = sliders.AddTransportsUntilSlider();
                BufferSlider importSlider = sliders.AddTruckImportSlider();
                BufferSlider exportSlider = sliders.AddTruckExportSlider();

                // Links from with until and import with export as opposite sliders.
                transportFromSlider.OppositeSlider = Option.Some(transportUntilSlider);
                transportUntilSlider.OppositeSlider = Option.Some(transportFromSlider);
                importSlider.OppositeSlider = Option.Some(exportSlider);
                exportSlider.OppositeSlider = Option.Some(importSlider);

                // Slider changes go through the setters, which clamp the step and keep from and
                // until apart. The refresh loop then sees the changed steps and redraws.
                transportFromSlider.OnValueChanged(delegate(int step)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st != null) SetExtraTransportFromStep(st, slot, step);
                });
                transportUntilSlider.OnValueChanged(delegate(int step)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st != null) SetExtraTransportUntilStep(st, slot, step);
                });
                importSlider.OnValueChanged(delegate(int step)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st != null) SetExtraImportStep(st, slot, step);
                });
                exportSlider.OnValueChanged(delegate(int step)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st != null) SetExtraExportStep(st, slot, step);
                });

                // Sliders start disabled and show the full range until the refresh loop finds a
                // buffer in the slot.
                transportFromSlider.Enabled = transportUntilSlider.Enabled =
                    importSlider.Enabled = exportSlider.Enabled = false;
                BufferWithSlider.UpdateImportExportSlidersHelper(
                    importSlider, exportSlider,
                    Option.Some(transportFromSlider), Option.Some(transportUntilSlider),
                    false, cap, Percent.Zero, Percent.Hundred, Percent.Zero, Percent.Hundred);
                sliders.Fill();
                sliders.Values(Quantity.Zero, cap);

                bufferBars[si] = sliders;
                impSliders[si] = importSlider;
                expSliders[si] = exportSlider;
                tfSliders[si] = transportFromSlider;
                tuSliders[si] = transportUntilSlider;

                Row row = new Row(new Px(4f));
                row.RootElement.style.alignItems = Align.Center;
                row.Add(picker);
                row.Add(sliders);
                // Right column: fixed 96px spacer
                Row rightCol = new Row(new Px(0f));
                rightCol.RootElement.style.width = 96;
                rightCol.RootElement.style.flexShrink = 0;
                row.Add(rightCol);

                // AddPanelWithHeader is invoked by reflection. Titles count from 2, because the
                // primary product is the first: slot 0 is titled "Stored product 2".
                PanelWithHeader slotPanel = (PanelWithHeader)s_addPanelMethod.Invoke(inspector, new object[] { new UiComponent[] { row } });
                slotPanel.Title(Loc($"Stored product {si + 2}"));
                slotPanel.SetVisible(false);
                slotPanels[si] = slotPanel;
            }

            // ---- Products to port map panel ----
            Row portRow = new Row(new Px(2f));
            portRow.RootElement.style.flexWrap = Wrap.Wrap;
            portRow.RootElement.style.alignItems = Align.Center;
            
            // One label and one multi-product picker per output port. The picker offers the
            // primary product plus every slot product, and its callbacks edit that port's list.
            foreach (char pn in s_outputPorts)
            {
                Action<ProductProto> assignCb = delegate(ProductProto product)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return;
                    AssignProductToPort(st.Id.Value, pn, product);
                };
                Action<ProductProto> removeCb = delegate(ProductProto product)
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return;
                    RemoveProductFromPort(st.Id.Value, pn, product);
                };
                Func<System.Collections.Generic.IEnumerable<ProductProto>> currentGetter = delegate()
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return Enumerable.Empty<ProductProto>();
                    return GetProductsForPort(st.Id.Value, pn);
                };
                
                Label portLabel = new Label(Loc(pn.ToString()));
                portLabel.FontSize(13);
                portLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
                portLabel.RootElement.style.unityTextAlign = TextAnchor.MiddleCenter;
                portLabel.Width(16.px());
                
                Mafi.Unity.Ui.Library.MultipleProductsPickerUi picker = new Mafi.Unity.Ui.Library.MultipleProductsPickerUi(
                    delegate() {
                        Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                        if (st == null) return Enumerable.Empty<ProductProto>();
                        List<ProductProto> all = new List<ProductProto>();
                        if (st.StoredProduct.HasValue)
                            all.Add(st.StoredProduct.Value);
                        if (s_extraBuffers.TryGetValue(st.Id.Value, out SecondaryBuffer[] sec))
                            for (int i = 0; i < sec.Length; i++) 
                                if (sec[i] != null) 
                                    all.Add(sec[i].Product);
                        return all;
                    },
                    currentGetter,
                    assignCb,
                    removeCb,
                    LocStrFormatted.Empty,
                    Mafi.Unity.UiToolkit.Library.Button.IconOnly,
                    true,
                    true,
                    false
                );
                picker.MarginLeftRight(1.pt());
                
                Row colWrap = new Row(new Px(0f));
                colWrap.RootElement.style.alignItems = Align.Center;
                colWrap.RootElement.style.marginRight = 4;
                colWrap.Add(portLabel);
                colWrap.Add(picker);
                portRow.Add(colWrap);
            }

            // The port map panel starts hidden, like the slot panels.
            PanelWithHeader portsPanel = (PanelWithHeader)s_addPanelMethod.Invoke(inspector, new object[] { new UiComponent[] { portRow } });
            portsPanel.Title(Loc("Products to ports map"));
            portsPanel.SetVisible(false);

            InspState state = new InspState
            {
                SlotPanels = slotPanels,
                PortsPanel = portsPanel,
                BufferBars = bufferBars,
                ImportSliders = impSliders,
                ExportSliders = expSliders,
                TransportFromSliders = tfSliders,
                TransportUntilSliders = tuSliders,
                LastProduct = new ProductProto[EXTRA_SLOTS],
                LastImp = new int[EXTRA_SLOTS],
                LastExp = new int[EXTRA_SLOTS],
                LastTF = new int[EXTRA_SLOTS],
                LastTU = new int[EXTRA_SLOTS]
            };
            for (int i = 0; i < EXTRA_SLOTS; i++)
            {
                // Every step starts at the -2 sentinel, so the first refresh with a slot present
                // always redraws.
                state.LastImp[i] = -2; state.LastExp[i] = -2; state.LastTF[i] = -2; state.LastTU[i] = -2;
            }
            // Keyed by the inspector instance, which is the same object the refresh loop uses.
            s_inspStates[inspector] = state;
            
            // Reposition panels right below ProductStorage panel (index 0)
            try
            {
                VisualElement parent = slotPanels[0].RootElement.parent;
                if (parent != null && parent.childCount > 1)
                {
                    // Inserting at index 1 in reverse order leaves slot 0 first, straight after
                    // the vanilla storage panel.
                    int newIdx = 1;
                    // Move slots in reverse so they end in order slot0..2, then the ports panel after them.
                    for (int i = EXTRA_SLOTS - 1; i >= 0; i--)
                    {
                        parent.Remove(slotPanels[i].RootElement);
                        parent.Insert(newIdx, slotPanels[i].RootElement);
                    }
                    // With three slots, the ports panel goes to index 1 + 3 = 4, directly after
                    // the slot panels.
                    parent.Remove(portsPanel.RootElement);
                    parent.Insert(newIdx + EXTRA_SLOTS, portsPanel.RootElement);
                }
            }
            catch (Exception)
            {
                // Ignore repositioning errors
            }

            // Start update loop that refreshes the slot UI
            bufferBars[0].Schedule.Execute(delegate()
            {
                // Runs every 10 milliseconds through the UI scheduler. Every exception in a pass
                // is swallowed, so the next pass runs as usual.
                try
                {
                    Storage st = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (st == null) return;
                    // The panels are shown only while a warehouse is inspected, since the same
                    // inspector also serves other storages.
                    bool warehouse = IsWarehouse(st.Prototype.Id);
                    for (int i = 0; i < EXTRA_SLOTS; i++)
                        slotPanels[i].SetVisible(warehouse);
                    portsPanel.SetVisible(warehouse);
                    if (!warehouse) return;
                    
                    int id = st.Id.Value;
                    for (int i = 0; i < EXTRA_SLOTS; i++)
                    {
                        SecondaryBuffer buf = GetExtraBuffer(id, i);
                        BufferSlider imS = state.ImportSliders[i];
                        BufferSlider exS = state.ExportSliders[i];
                        BufferSlider tfS = state.TransportFromSliders[i];
                        BufferSlider tuS = state.TransportUntilSliders[i];
                        if (buf != null)
                        {
                            // The fill bar is updated on every pass. The sliders are rebuilt only
                            // when the product or one of the four steps differs from what was last
                            // drawn.
                            state.BufferBars[i].Values(buf.Quantity, buf.Capacity);
                            bool changed = state.LastProduct[i] != buf.Product
                                || state.LastImp[i] != buf.ImportStep
                                || state.LastExp[i] != buf.ExportStep
                                || state.LastTF[i] != buf.TransportFromStep
                                || state.LastTU[i] != buf.TransportUntilStep;
                            if (changed)
                            {
                                tfS.Enabled = tuS.Enabled = imS.Enabled = exS.Enabled = true;
                                BufferWithSlider.UpdateImportExportSlidersHelper(
                                    imS, exS,
                                    Option.Some(tfS), Option.Some(tuS),
                                    true, buf.Capacity,
                                    buf.Lb.ImportUntilPercent,
                                    buf.Lb.ExportFromPercent,
                                    buf.TransportFromPercent,
                                    buf.TransportUntilPercent);
                                state.LastProduct[i] = buf.Product;
                                state.LastImp[i] = buf.ImportStep;
                                state.LastExp[i] = buf.ExportStep;
                                state.LastTF[i] = buf.TransportFromStep;
                                state.LastTU[i] = buf.TransportUntilStep;
                            }
                        }
                        else
                        {
                            // An empty slot shows zero against the proto capacity. Its sliders are
                            // disabled and reset once, when the slot turns empty, and the
                            // sentinels are restored.
                            state.BufferBars[i].Values(Quantity.Zero, st.Prototype.Capacity);
                            if (state.LastProduct[i] != null)
                            {
                                tfS.Enabled = tuS.Enabled = imS.Enabled = exS.Enabled = false;
                                BufferWithSlider.UpdateImportExportSlidersHelper(
                                    imS, exS,
                                    Option.Some(tfS), Option.Some(tuS),
                                    false, st.Prototype.Capacity,
                                    Percent.Zero, Percent.Hundred,
                                    Percent.Zero, Percent.Hundred);
                                state.LastProduct[i] = null;
                                state.LastImp[i] = -2; state.LastExp[i] = -2; state.LastTF[i] = -2; state.LastTU[i] = -2;
                            }
                        }
                    }
                }
                catch { }
            }).Every(10);
        }

        /// <summary>
        /// Cached on first use by SendOutputsPrefix, and shared by all warehouses afterwards.
        /// </summary>
        private static PropertyInfo s_bufferProp;
        private static PropertyInfo s_inspEntityProp;
        /// <summary>
        /// Set by SetSaveName. LoadAll reads nothing while it is null.
        /// </summary>
        private static ProtosDb s_protosDb;
        /// <summary>
        /// While this is empty, SaveAll and LoadAll do no file work.
        /// </summary>
        private static string s_configDir;
        private static IProductsManager s_productsManager;
        private static IVehicleBuffersRegistry s_vbReg;
        private static IEntitiesManager s_entitiesManager;
        private static MethodInfo s_addPanelMethod;
        /// <summary>
        /// Sizes every slot array and every inspector array. Together with the primary product,
        /// this makes four products per warehouse.
        /// </summary>
        public const int EXTRA_SLOTS = 3;
    }
}
