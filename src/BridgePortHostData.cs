using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameplayPP
{
    /// <summary>
    /// Host building placed at each end of a bridge. It is a storage with
    /// extra per-host buffer slots and port-to-product mappings; Harmony
    /// patches on Storage route the host's ports through these buffers,
    /// and the storage inspector gets panels to configure them.
    /// </summary>
    public class BridgePortHostData : IModData
    {
        /// <summary>
        /// Every patch compares storage.Prototype.Id with this id to decide whether to act. Every
        /// other storage falls through to vanilla.
        /// </summary>
        public static readonly StaticEntityProto.ID BridgePortHostId =
            new StaticEntityProto.ID("GameplayPP_BridgePortHost");

        /// <summary>Number of extra buffer slots on each host.</summary>
        public const int EXTRA_SLOTS = 3;

        /// <summary>Capacity per extra slot.</summary>
        public const int CAPACITY = 200;

        // entityId → assigned buffers indexed by slot (0..EXTRA_SLOTS-1).
        private static readonly Dictionary<int, SecondaryBuffer[]>
            s_extraBuffers = new Dictionary<int, SecondaryBuffer[]>();

        // entityId -> (port name -> product list) mapping.
        private static readonly Dictionary<int, Dictionary<char, List<ProductProto>>>
            s_portMappings = new Dictionary<int, Dictionary<char, List<ProductProto>>>();

        // host entityId -> entrance id of the bridge port this host's
        // cargo routes through.
        private static readonly Dictionary<int, int>
            s_hostBindings = new Dictionary<int, int>();
        /// <summary>
        /// Only the host-binding map is guarded by this lock. The buffer and port-mapping
        /// dictionaries are read and written without it.
        /// </summary>
        private static readonly object s_hostBindingsLock = new object();

        /// <summary>
        /// These are the ports shown in the products-to-ports panel, one picker row each, in this
        /// order.
        /// </summary>
        private static readonly char[] s_outputPorts = { 'B', 'D' };

        /// <summary>
        /// Both are set by SetSaveName. Until then, SaveAll and LoadAll return without touching
        /// disk.
        /// </summary>
        private static ProtosDb s_protosDb;
        private static string s_configDir;

        /// <summary>
        /// Resolved once in PatchStorageInspector. The constructor postfix is applied only when
        /// both were found.
        /// </summary>
        private static PropertyInfo s_inspEntityProp;
        private static MethodInfo s_addPanelMethod;

        // ------------------------------------------------------------------
        // Data registration (host building proto)
        // ------------------------------------------------------------------

        public void RegisterData(ProtoRegistrator registrator)
        {
            // Any failure here is swallowed, leaving the host unregistered.
            try
            {
                var protosDb = registrator.PrototypesDb;
                // Returning early keeps a second call from building the proto again.
                if (protosDb.TryGetProto<StaticEntityProto>(BridgePortHostId, out _))
                {
                    return;
                }
                // This fallback layout char is used if the conveyor port shape is not found or the
                // lookup throws, since the layout string below is built from it.
                char conveyorChar = '#';
                try
                {
                    foreach (var port in protosDb.All<Mafi.Core.Ports.Io.IoPortShapeProto>())
                    {
                        if (port.Id.Value == "IoPortShape_LooseMaterialConveyor")
                        {
                            conveyorChar = port.LayoutChar;
                            break;
                        }
                    }
                }
                catch { }
                var subCategory = BuildingCategoryHelper.GetSubCategory(
                    registrator, BuildingCategoryHelper.StorageSubId);
                // Ports A and B use the conveyor shape char and C and D use '@'. The routing
                // patches key on these exact letters. The core slot takes storable loose products,
                // excluding ids starting with "ParkVehicle_", and uses the same CAPACITY as each
                // extra slot.
                registrator.StorageProtoBuilder
                    .Start(ModTranslation.Get("Bridge Port Host"),BridgePortHostId)
                    .Description(ModTranslation.Get(
                        "Transports products across a cable-stayed bridge without using trucks.\n\n" +
                        "Place one hub at each end of the bridge — the bridge's built-in belt and pipe channels carry items between the two hubs, handling both belt goods and fluids.\n\n" +
                        "Only one hub per side; placing a second hub close to an existing one is blocked.\n\n" +
                        "Use it to bypass road traffic when shipping bulk material between two halves of your island."),"short description")
                    .SetCost(Mafi.Base.EntityCostsBuilderExtensions.CP(
                        Mafi.Base.Costs.Build, 1).Priority(4), false)
                    .SetCategories(new[] { subCategory })
                    .SetCapacity(CAPACITY)
                    .SetNoTransferLimit()
                    .SetLayout(
                        "[1][1][1][1]",
                        "A" + conveyorChar + "^B" +
                        conveyorChar + "vC@^D@v")
                    .SetCustomIconPath("GameplayPP/Icons/HubIcon.png")
                    .SetPrefabPath("EMPTY")
                    .SetProductsFilter(p => p.IsStorable && IsLoose(p) && !p.Id.Value.StartsWith("ParkVehicle_"))
                    .BuildAndAdd();
            }
            catch (Exception)
            {
            }
        }
        // ------------------------------------------------------------------
        // Secondary storage slot logic (receiving, sending, removal)
        // ------------------------------------------------------------------

        public class SecondaryBuffer
        {
            /// <summary>
            /// One product with a quantity kept between zero and Capacity by StoreAsMuchAs and
            /// RemoveAsMuchAs. LoadAll sets Quantity directly, so restored amounts do not go
            /// through NotifyStatsChange.
            /// </summary>
            public ProductProto Product;
            public Quantity Quantity;
            public Quantity Capacity;

            public SecondaryBuffer(ProductProto product, Quantity capacity)
            {
                Product = product;
                Quantity = Quantity.Zero;
                Capacity = capacity;
            }

            /// <summary>
            /// Attempt to store up to qty in this buffer. Returns amount
            /// that did NOT fit.
            /// </summary>
            public Quantity StoreAsMuchAs(Quantity qty)
            {
                // If the buffer is full or above capacity, all of qty comes back. For example,
                // Capacity 200, Quantity 150 and qty 80 stores 50 and returns 30.
                Quantity spaceLeft = Capacity - Quantity;
                if (spaceLeft <= Quantity.Zero)
                    return qty;

                Quantity stored = qty.Min(spaceLeft);
                Quantity += stored;
                if (stored.IsPositive)
                    NotifyStatsChange(Product, stored);
                return qty - stored;
            }

            /// <summary>
            /// Attempt to remove up to maxQty from this buffer.
            /// Returns the amount actually removed.
            /// </summary>
            public Quantity RemoveAsMuchAs(Quantity maxQty)
            {
                // Never removes more than is held. For example, holding 30 with maxQty 50 removes
                // 30 and returns 30.
                Quantity removed = maxQty.Min(Quantity);
                Quantity -= removed;
                if (removed.IsPositive)
                    NotifyStatsChange(Product, Quantity.Zero - removed);
                return removed;
            }
        }
        // Products manager used to report extra-slot quantity changes to
        // the product stats.  Set via SetProductsManager(...).
        private static IProductsManager s_productsManager;

        /// <summary>
        /// Reports that an extra-slot buffer has changed by `diff` so that
        /// the product stats stay in sync.
        ///
        /// Uses GetStatsFor(product).StoredAvailableQuantityChange(diff,false).
        /// </summary>
        private static void NotifyStatsChange(ProductProto product, Quantity diff)
        {
            // This is a no-op until SetProductsManager is called, so buffer changes made before
            // that never reach the stats.
            if (s_productsManager == null || product == null) return;
            // A zero change is not reported.
            if (!diff.IsPositive && !diff.IsNegative) return;
            // A throwing stats call is swallowed, so a transfer never fails because of reporting.
            try
            {
                var stats = s_productsManager.GetStatsFor(product);
                stats.StoredAvailableQuantityChange(diff, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Hand the manager instance to BridgePortHostData for the
        /// extra-slot stats notifier.</summary>
        public static void SetProductsManager(IProductsManager mgr)
        {
            s_productsManager = mgr;
        }

        /// <summary>Get extra buffer for a host, by entity ID and slot index.</summary>
        public static SecondaryBuffer GetExtraBuffer(int entityId, int slotIndex)
        {
            // Null means no buffers for the entity, an index out of range, or an unassigned slot.
            // Callers treat all three as an empty slot.
            if (!s_extraBuffers.TryGetValue(entityId, out var slots))
                return null;
            if (slotIndex < 0 || slotIndex >= slots.Length)
                return null;
            return slots[slotIndex];
        }

        /// <summary>Get all extra buffers for a host.</summary>
        public static SecondaryBuffer[] GetAllExtraBuffers(int entityId)
        {
            // Returns null, not an empty array, for a host without buffers. Callers null-check.
            s_extraBuffers.TryGetValue(entityId, out var slots);
            return slots;
        }

        /// <summary>Assigns a product to a secondary buffer slot (host building).</summary>
        public static void AssignExtraProduct(int entityId, int slotIndex,
                                              ProductProto product, Quantity capacity)
        {
            // slotIndex must be in 0..EXTRA_SLOTS-1, otherwise the array access below throws.
            if (!s_extraBuffers.TryGetValue(entityId, out var slots))
            {
                slots = new SecondaryBuffer[EXTRA_SLOTS];
                s_extraBuffers[entityId] = slots;
            }
            // Replaces any earlier buffer in this slot with an empty one. The quantity it held is
            // not carried over; ClearExtraProduct reports it as removed.
            ClearExtraProduct(entityId, slotIndex);
            slots[slotIndex] = new SecondaryBuffer(product, capacity);
        }

        /// <summary>Clear a secondary buffer assignment.</summary>
        public static void ClearExtraProduct(int entityId, int slotIndex)
        {
            if (!s_extraBuffers.TryGetValue(entityId, out var slots))
                return;
            // Same slotIndex range as AssignExtraProduct. The held amount is reported as removed
            // before the slot is nulled.
            var buf = slots[slotIndex];
            if (buf != null && buf.Quantity.IsPositive)
                NotifyStatsChange(buf.Product, Quantity.Zero - buf.Quantity);
            slots[slotIndex] = null;
        }

        /// <summary>Drops all state kept for a removed host.</summary>
        public static void OnHostRemoved(int entityId)
        {
            // Failures are swallowed, so a partial cleanup can leave some state behind.
            try
            {
                if (s_extraBuffers.TryGetValue(entityId, out var slots))
                {
                    // Clearing each slot reports its held quantity as removed before the array is
                    // dropped.
                    for (int i = 0; i < slots.Length; i++)
                    {
                        if (slots[i] != null)
                            ClearExtraProduct(entityId, i);
                    }
                    s_extraBuffers.Remove(entityId);
                }
                s_portMappings.Remove(entityId);
                ClearHostBinding(entityId);
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------------------
        // Port-to-product mapping (multi-product)
        // ------------------------------------------------------------------

        /// <summary>Assign a product to a specific port on a host building.</summary>
        public static void AssignProductToPort(int entityId, char portName,
                                               ProductProto product)
        {
            // Entries are created on demand and pruned in RemoveProductFromPort, so a port entry
            // exists only while it lists at least one product.
            if (!s_portMappings.TryGetValue(entityId, out var portProducts))
            {
                portProducts = new Dictionary<char, List<ProductProto>>();
                s_portMappings[entityId] = portProducts;
            }
            if (!portProducts.TryGetValue(portName, out var products))
            {
                products = new List<ProductProto>();
                portProducts[portName] = products;
            }
            // Duplicates are ignored, so a product appears at most once per port.
            if (!products.Contains(product))
            {
                products.Add(product);
            }
        }

        /// <summary>Remove a product from a specific port mapping.</summary>
        public static void RemoveProductFromPort(int entityId, char portName,
                                                 ProductProto product)
        {
            if (!s_portMappings.TryGetValue(entityId, out var portProducts))
                return;
            if (!portProducts.TryGetValue(portName, out var products))
                return;
            products.Remove(product);
            // Empty lists and empty per-host maps are removed so that HasPortMapping reflects real
            // assignments.
            if (products.Count == 0)
            {
                portProducts.Remove(portName);
            }
            if (portProducts.Count == 0)
            {
                s_portMappings.Remove(entityId);
            }
        }

        /// <summary>Get all product mappings for a specific port.</summary>
        public static IEnumerable<ProductProto> GetProductsForPort(int entityId,
                                                                  char portName)
        {
            if (!s_portMappings.TryGetValue(entityId, out var portProducts))
                return Enumerable.Empty<ProductProto>();
            if (!portProducts.TryGetValue(portName, out var products))
                return Enumerable.Empty<ProductProto>();
            // This is the stored list itself. Changing the port's products while a caller
            // enumerates it throws InvalidOperationException.
            return products;
        }

        /// <summary>Check if a host has any port product mappings.</summary>
        public static bool HasPortMapping(int entityId)
        {
            return s_portMappings.ContainsKey(entityId)
                && s_portMappings[entityId].Count > 0;
        }

        // ------------------------------------------------------------------
        // Host-binding map
        // ------------------------------------------------------------------

        public static int GetHostBinding(int hostId)
        {
            lock (s_hostBindingsLock)
            {
                // 0 means no binding. SetHostBinding never stores a value of 0 or less, so 0
                // cannot be confused with a real entrance.
                return s_hostBindings.TryGetValue(hostId, out var p) ? p : 0;
            }
        }

        public static void SetHostBinding(int hostId, int entranceId)
        {
            lock (s_hostBindingsLock)
            {
                // A non-positive entrance id removes the binding instead of storing it.
                if (entranceId <= 0) s_hostBindings.Remove(hostId);
                else                 s_hostBindings[hostId] = entranceId;
            }
        }

        public static void ClearHostBinding(int hostId)
        {
            lock (s_hostBindingsLock) { s_hostBindings.Remove(hostId); }
        }

        // ------------------------------------------------------------------
        // Persistence — per-save config files for extra slots, port
        // mappings and host bindings.
        // ------------------------------------------------------------------

        public static void SetSaveName(string gameName, ProtosDb protosDb)
        {
            // The protos db must be set before LoadAll, because saved product ids are resolved
            // against it.
            s_protosDb  = protosDb;
            // For example, "a/b " becomes "a_b", since invalid file-name characters are replaced
            // before trimming.
            string safeName = SanitizeFolderName(gameName);
            s_configDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry",
                "Bradelin++ Saved settings",
                "Gameplay++ Saved settings", safeName);
            // Loading replaces all in-memory state, so nothing from a previous game is kept.
            LoadAll();
        }

        public static void SaveNow() { SaveAll(); }

        private static void SaveAll()
        {
            if (string.IsNullOrEmpty(s_configDir)) return;
            try
            {
                // Each file is rewritten whole, so an entry missing from memory is also dropped
                // from disk.
                System.IO.Directory.CreateDirectory(s_configDir);

                // --- extra slot assignments: entityId:slotIndex=productId,amount ---
                var slotLines = new List<string>();
                foreach (var kv in s_extraBuffers)
                {
                    for (int i = 0; i < kv.Value.Length; i++)
                    {
                        var sb = kv.Value[i];
                        // Example line: "12:0=P,150", meaning entity 12, slot 0, product id P,
                        // quantity 150.
                        if (sb != null)
                            slotLines.Add(kv.Key + ":" + i + "=" +
                                          sb.Product.Id.Value + "," +
                                          sb.Quantity.Value);
                    }
                }
                System.IO.File.WriteAllLines(
                    System.IO.Path.Combine(s_configDir, "bridge_port_host_slots.txt"),
                    slotLines);

                // --- port mappings: entityId:portName=productId1,productId2 ---
                var portLines = new List<string>();
                foreach (var kv in s_portMappings)
                {
                    foreach (var portKv in kv.Value)
                    {
                        string productIds = string.Join(",",
                            portKv.Value.Select(p => p.Id.Value));
                        // LoadAll splits on '=' and ',', so this format round-trips only product
                        // ids without those characters.
                        portLines.Add(kv.Key + ":" + portKv.Key + "=" + productIds);
                    }
                }
                System.IO.File.WriteAllLines(
                    System.IO.Path.Combine(s_configDir, "bridge_port_host_ports.txt"),
                    portLines);

                // --- host bindings: hostId=entranceId ---
                var bridgeLines = new List<string>();
                // The snapshot is taken under the same lock that guards every other binding
                // change.
                lock (s_hostBindingsLock)
                    foreach (var kv in s_hostBindings)
                        bridgeLines.Add(kv.Key + "=" + kv.Value);
                // If a later write fails, files already written this call keep their new contents.
                System.IO.File.WriteAllLines(
                    System.IO.Path.Combine(s_configDir, "bridge_port_host_bridge.txt"),
                    bridgeLines);
            }
            catch (Exception)
            {
            }
        }

        private static void LoadAll()
        {
            // State is cleared before the directory and db checks, so a missing config still
            // starts from empty.
            s_extraBuffers.Clear();
            s_portMappings.Clear();
            lock (s_hostBindingsLock) { s_hostBindings.Clear(); }

            if (string.IsNullOrEmpty(s_configDir) || s_protosDb == null) return;

            try
            {
                string slotFile = System.IO.Path.Combine(s_configDir, "bridge_port_host_slots.txt");
                if (System.IO.File.Exists(slotFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(slotFile))
                    {
                        // A malformed line is skipped on its own without stopping the rest of the
                        // file.
                        var parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        var left = parts[0].Split(':');
                        if (left.Length != 2) continue;
                        if (!int.TryParse(left[0], out int entityId)) continue;
                        if (!int.TryParse(left[1], out int slotIndex)) continue;

                        var rightParts = parts[1].Split(',');
                        if (rightParts.Length < 1) continue;
                        ProductProto.ID pid = new ProductProto.ID(rightParts[0]);
                        // Products no longer found in the db are dropped.
                        if (!s_protosDb.TryGetProto<ProductProto>(pid, out var product)) continue;
                        int amt = 0;
                        // A missing or unparseable amount loads as 0.
                        if (rightParts.Length >= 2) int.TryParse(rightParts[1], out amt);

                        if (!s_extraBuffers.TryGetValue(entityId, out var slots))
                        {
                            slots = new SecondaryBuffer[EXTRA_SLOTS];
                            s_extraBuffers[entityId] = slots;
                        }
                        if (slotIndex < 0 || slotIndex >= EXTRA_SLOTS) continue;
                        // Capacity is not saved, so it is always restored as CAPACITY.
                        var buf = new SecondaryBuffer(product, new Quantity(CAPACITY));
                        buf.Quantity = new Quantity(amt);
                        slots[slotIndex] = buf;
                    }
                }

                string portFile = System.IO.Path.Combine(s_configDir, "bridge_port_host_ports.txt");
                if (System.IO.File.Exists(portFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(portFile))
                    {
                        var parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        var left = parts[0].Split(':');
                        if (left.Length != 2) continue;
                        if (!int.TryParse(left[0], out int entityId)) continue;
                        // The port name must be exactly one character.
                        if (left[1].Length != 1) continue;
                        char portName = left[1][0];

                        var productIds = parts[1].Split(',');
                        foreach (var pidStr in productIds)
                        {
                            if (string.IsNullOrEmpty(pidStr)) continue;
                            ProductProto.ID pid = new ProductProto.ID(pidStr);
                            if (!s_protosDb.TryGetProto<ProductProto>(pid, out var product))
                                continue;
                            // Going through AssignProductToPort collapses duplicate ids within a
                            // line.
                            AssignProductToPort(entityId, portName, product);
                        }
                    }
                }

                string bridgeFile = System.IO.Path.Combine(s_configDir, "bridge_port_host_bridge.txt");
                if (System.IO.File.Exists(bridgeFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(bridgeFile))
                    {
                        var parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        // Only positive ids load, matching what SetHostBinding would keep.
                        if (int.TryParse(parts[0], out int hostId) && int.TryParse(parts[1], out int entranceId)
                            && hostId > 0 && entranceId > 0)
                        {
                            lock (s_hostBindingsLock) { s_hostBindings[hostId] = entranceId; }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string SanitizeFolderName(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        // ------------------------------------------------------------------
        // Harmony patches on Storage so the host's ports route through the
        // extra buffers.
        // ------------------------------------------------------------------

        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                // 1. ReceiveFromPortPrefix — compiler-generated explicit interface
                //    impl.  Ignore the interface-level name and read the
                //    InterfaceMapping so the patch matches the actual target.
                MethodInfo recvMethod = null;
                // GetInterfaceMap returns the class method that implements each interface member,
                // even when it is an explicit implementation whose name is not the plain member
                // name. The first member whose name contains "ReceiveAsMuchAs" wins.
                var stType = typeof(Storage).BaseType;        // StorageBase
                var ipType = typeof(Mafi.Core.Ports.IEntityWithPorts);
                if (ipType != null && stType != null)
                {
                    var ipMap = stType.GetInterfaceMap(ipType);
                    for (int i = 0; i < ipMap.InterfaceMethods.Length; i++)
                    {
                        if (ipMap.InterfaceMethods[i].Name.Contains("ReceiveAsMuchAs"))
                        {
                            recvMethod = ipMap.TargetMethods[i];
                            break;
                        }
                    }
                }
                // Each of the three lookups patches only if it found a target. A failed lookup
                // leaves just that behaviour on vanilla while the others still apply.
                if (recvMethod != null)
                {
                    harmony.Patch(
                        recvMethod,
                        prefix: new HarmonyMethod(typeof(BridgePortHostData), nameof(ReceiveFromPortPrefix)));
                }

                // 2. CouldReceive — find the StorageBase interface whose name
                //    contains "EarlyExit" and patch its implementation of the
                //    method whose name contains "CouldReceive".
                MethodInfo couldMethod = null;
                Type couldInterfaceType = null;

                foreach (var iface in stType.GetInterfaces())
                {
                    if (iface.Name.Contains("EarlyExit"))
                    {
                        couldInterfaceType = iface;
                        break;
                    }
                }
                if (couldInterfaceType != null)
                {
                    var couldMap = stType.GetInterfaceMap(couldInterfaceType);
                    for (int i = 0; i < couldMap.InterfaceMethods.Length; i++)
                    {
                        if (couldMap.InterfaceMethods[i].Name.Contains("CouldReceive"))
                        {
                            couldMethod = couldMap.TargetMethods[i];
                            break;
                        }
                    }
                }
                if (couldMethod != null)
                {
                    harmony.Patch(
                        couldMethod,
                        prefix: new HarmonyMethod(typeof(BridgePortHostData), nameof(EarlyExitPrefix)));
                }

                // 3. SendAllOutputsIfCan — walk the base types of Storage for
                //    the first non-public declaration of that name.
                MethodInfo sendMethod = null;
                // The search starts at Storage's base type, so a declaration on Storage itself is
                // not considered. The first base that declares a non-public instance method of
                // that name is used.
                for (var t = typeof(Storage).BaseType; t != null && sendMethod == null;
                     t = t.BaseType)
                {
                    sendMethod = t.GetMethod("SendAllOutputsIfCan",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (sendMethod != null)
                {
                    harmony.Patch(
                        sendMethod,
                        prefix: new HarmonyMethod(typeof(BridgePortHostData), nameof(SendOutputsPrefix)));
                }

                // These run even if the three patches above found nothing, and each has its own
                // try, so one failing does not stop the others.
                PatchPortProductResolver(harmony);
                PatchStorageInspector(harmony);
                PatchLogisticsControl(harmony);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Patches StoragePortProductResolver.GetPortProduct so the host's
        /// ports advertise the products held in their buffers.
        /// </summary>
        private static void PatchPortProductResolver(Harmony harmony)
        {
            try
            {
                // Find the nested resolver type by walking the Storage
                // assembly — Type.GetType's string syntax is brittle across
                // assembly aliases for `+` nested types.
                Type resolverType = null;
                // Assembly.GetTypes throws ReflectionTypeLoadException if any type fails to load.
                // The catch below then skips the resolver patch.
                foreach (var t in typeof(Storage).Assembly.GetTypes())
                {
                    if (t.Name == "StoragePortProductResolver")
                    {
                        resolverType = t;
                        break;
                    }
                }
                if (resolverType == null)
                {
                    return;
                }

                // Match the target by name fragment and parameter shapes.
                MethodInfo getPortProduct = null;
                foreach (var m in resolverType
                    .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var ps = m.GetParameters();
                    if (!m.Name.Contains("GetPortProduct"))
                        continue;
                    if (ps.Length < 2)
                        continue;
                    // The parameter checks keep other GetPortProduct overloads out.
                    // PortResolverPrefix binds its arguments by position (__0 entity, __1 port),
                    // so this shape must hold.
                    if (!typeof(Mafi.Core.Entities.IEntity).IsAssignableFrom(ps[0].ParameterType))
                        continue;
                    if (ps[1].ParameterType != typeof(Mafi.Core.Ports.Io.IoPort))
                        continue;
                    getPortProduct = m;
                    break;
                }

                if (getPortProduct != null)
                {
                    harmony.Patch(
                        getPortProduct,
                        prefix: new HarmonyMethod(typeof(BridgePortHostData), nameof(PortResolverPrefix)));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forces Storage.LogisticsInputControl / LogisticsOutputControl
        /// to a fixed value for host entities.
        /// </summary>
        private static void PatchLogisticsControl(Harmony harmony)
        {
            try
            {
                var getInputControl = AccessTools.Method(
                    typeof(Storage), "get_LogisticsInputControl");
                var getOutputControl = AccessTools.Method(
                    typeof(Storage), "get_LogisticsOutputControl");
                var prefix = new HarmonyMethod(
                    typeof(BridgePortHostData),
                    nameof(LogisticsControlPrefix));

                if (getInputControl != null)
                {
                    harmony.Patch(getInputControl, prefix: prefix);
                }
                if (getOutputControl != null)
                {
                    harmony.Patch(getOutputControl, prefix: prefix);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both getters report Disabled for host storages. Returning false skips the original
        /// getter, and every other storage is left untouched.
        /// </summary>
        public static bool LogisticsControlPrefix(
            object __instance, ref LogisticsControl __result)
        {
            try
            {
                var storage = __instance as Storage;
                if (storage == null
                    || storage.Prototype.Id != BridgePortHostId)
                {
                    return true;
                }
                __result = LogisticsControl.Disabled;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Arguments are positional to match the shape checked in PatchPortProductResolver: __0 is
        /// the entity and __1 is the port.
        /// </summary>
        public static bool PortResolverPrefix(
            object __0, IoPort __1, ref ImmutableArray<ProductProto> __result)
        {
            try
            {
                var storage = __0 as Storage;
                if (storage == null
                    || storage.Prototype.Id != BridgePortHostId)
                {
                    return true;   // vanilla handles non-host storage
                }

                int entityId = storage.Id.Value;
                char portName = __1.Name;

                // Gather the extra buffers.
                var extras = GetAllExtraBuffers(entityId);

                switch (portName)
                {
                    // Port A advertises the core slot's product, not an extra buffer. It
                    // advertises nothing while the core slot is empty.
                    case 'A':   // loose INPUT — main core slot
                        __result = storage.StoredProduct.HasValue
                            ? ImmutableArray.Create(storage.StoredProduct.Value)
                            : ImmutableArray<ProductProto>.Empty;
                        return false;

                    case 'C':   // fluid INPUT — first extra slot
                    {
                        // The slot index for each port must agree with SendOutputsPrefix (B uses
                        // slot 1, D uses slot 2) and with the inspector titles (slot 0 is C, 1 is
                        // B, 2 is D). Changing one without the others splits what a port
                        // advertises from what it sends.
                        var s = extras != null && extras.Length > 0 ? extras[0] : null;
                        __result = s != null
                            ? ImmutableArray.Create(s.Product)
                            : ImmutableArray<ProductProto>.Empty;
                        return false;
                    }
                    case 'B':   // loose OUTPUT — second extra slot
                    {
                        var s = extras != null && extras.Length > 1 ? extras[1] : null;
                        __result = s != null
                            ? ImmutableArray.Create(s.Product)
                            : ImmutableArray<ProductProto>.Empty;
                        return false;
                    }
                    case 'D':   // fluid OUTPUT — third extra slot
                    {
                        var s = extras != null && extras.Length > 2 ? extras[2] : null;
                        __result = s != null
                            ? ImmutableArray.Create(s.Product)
                            : ImmutableArray<ProductProto>.Empty;
                        return false;
                    }
                    // Ports other than A to D keep vanilla behaviour.
                    default:
                        return true;   // vanilla handles other ports
                }
            }
            catch
            {
                return true;
            }
        }
        // ------------------------------------------------------------------
        // Product classification — is this product a fluid (liquid / gas)?
        // ------------------------------------------------------------------

        /// <summary>
        /// True if a type in the product's class hierarchy has "Fluid",
        /// "Gas" or "Liquid" in its name and not "Molten".
        /// </summary>
        private static bool IsFluid(ProductProto p)
        {
            if (p == null) return false;
            // Each type name in the chain is tested on its own. The "Molten" exclusion therefore
            // rejects only that one name, and a base type whose name has "Fluid", "Gas" or
            // "Liquid" still makes the result true.
            for (Type t = p.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                string name = t.Name;
                if ((name.Contains("Fluid") || name.Contains("Gas")
                     || name.Contains("Liquid")) && !name.Contains("Molten"))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Product classification — is this product a loose good (belt ware)?
        // ------------------------------------------------------------------

        /// <summary>
        /// True if the product's class hierarchy includes LooseProductProto.
        /// </summary>
        private static bool IsLoose(ProductProto p)
        {
            if (p == null) return false;
            for (Type t = p.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // The match is by simple name, not by type identity, so any class called
                // LooseProductProto in the hierarchy counts.
                if (t.Name == "LooseProductProto")
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Storage patches — accept fluids into extra slots and route outbound
        // transfers through our per-host buffer structures.
        // ------------------------------------------------------------------

        /// <summary>
        /// SendAllOutputsIfCan prefix.  For a host, pushes the contents of
        /// the extra buffers out through the connected output ports B and D
        /// and skips vanilla.
        /// </summary>
        public static bool SendOutputsPrefix(object __instance, ref Quantity __result)
        {
            try
            {
                var storage = __instance as Storage;
                if (storage == null
                    || storage.Prototype.Id != BridgePortHostId)
                {
                    return true;   // vanilla handles every other Storage
                }

                int entityId = storage.Id.Value;
                // For a host, vanilla sending is skipped entirely, so only extra buffers 1 and 2
                // ever leave through this call. Nothing in the core slot is pushed out here.
                __result = Quantity.Zero;

                var extras = GetAllExtraBuffers(entityId);

                foreach (var port in storage.Ports)
                {
                    if (!port.IsConnectedAsOutput)
                        continue;
                    int slot;
                    switch (port.Name)
                    {
                        // Only the output ports drain extra buffers.
                        case 'B': slot = 1; break;   // loose OUTPUT
                        case 'D': slot = 2; break;   // fluid OUTPUT
                        default:  continue;
                    }

                    SecondaryBuffer extra = extras != null
                                       && slot < extras.Length
                                       ? extras[slot] : null;
                    if (extra == null || !extra.Quantity.IsPositive)
                        continue;

                    var ioData = new IoPortData(port);
                    var pq     = new ProductQuantity(extra.Product, extra.Quantity);
                    Quantity notSent = ioData.SendAsMuchAs(pq);

                    // SendAsMuchAs returns the part that did not go. For example, a buffer holding
                    // 150 with a port taking 40 gives notSent 110 and sent 40, leaving 110 in the
                    // buffer.
                    Quantity sent = extra.Quantity - notSent;
                    if (sent.IsPositive)
                        extra.RemoveAsMuchAs(sent);

                    __result = __result + sent;
                }
                return false;   // skip vanilla
            }
            catch (Exception)
            {
                // If an exception occurs after some ports have already sent, vanilla still runs
                // for this call. Amounts already removed from buffers stay removed.
                return true;   // fall back to vanilla on any failure
            }
        }

        /// <summary>
        /// CouldReceive prefix.  For a host whose first extra slot is
        /// unassigned or still has room, answers true and skips vanilla;
        /// otherwise vanilla decides.
        /// </summary>
        public static bool EarlyExitPrefix(object __instance, ref bool __result)
        {
            try
            {
                var storage = __instance as Storage;
                if (storage == null
                    || storage.Prototype.Id != BridgePortHostId)
                {
                    return true;   // leave vanilla answering for other storages
                }

                int entityId = storage.Id.Value;
                // Before any fluid has arrived, slot 0 is unassigned and adopts the first fluid
                // offered (ReceiveFromPortPrefix), so the host can receive.
                if (!s_extraBuffers.TryGetValue(entityId, out var slots) || slots[0] == null)
                {
                    __result = true;
                    return false;
                }

                // The fluid slot still has room: accept.
                if (slots[0] != null && slots[0].Quantity < slots[0].Capacity)
                {
                    // Only slot 0 is consulted, whatever product is being offered. If slot 0 is
                    // full, the answer is left to vanilla.
                    __result = true;
                    return false;
                }

                // Otherwise leave the decision to vanilla.
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// ReceiveFromPort prefix.  For fluid products on the host, store
        /// the product into extra slot 0 instead of the main core slot.
        /// Returns the quantity that did not fit, exactly like the vanilla
        /// ReceiveAsMuchAs would.
        /// </summary>
        public static bool ReceiveFromPortPrefix(
            object __instance, ProductQuantity pq, ref Quantity __result)
        {
            try
            {
                var storage = __instance as Storage;
                if (storage == null
                    || storage.Prototype.Id != BridgePortHostId)
                {
                    return true;   // run vanilla logic
                }

                // Loose goods fall through to vanilla, so the core slot and the proto's product
                // filter decide them.
                if (!IsFluid(pq.Product))
                    return true;   // loose goods — vanilla logic on core slot

                int entityId = storage.Id.Value;

                // Lazy init: allocate extra buffers on first fluid transfer
                if (!s_extraBuffers.TryGetValue(entityId, out var slots))
                {
                    slots = new SecondaryBuffer[EXTRA_SLOTS];
                    s_extraBuffers[entityId] = slots;
                }

                // Fluids go into extra slot 0.
                if (slots[0] == null)
                {
                    // An unassigned slot 0 adopts the first fluid offered. From then on only that
                    // fluid is accepted until the slot is cleared or reassigned in the inspector.
                    slots[0] = new SecondaryBuffer(pq.Product, new Quantity(CAPACITY));
                }
                else if (slots[0].Product != pq.Product)
                {
                    // Different fluid — reject, caller gets everything back
                    __result = pq.Quantity;
                    return false;
                }

                // Same fluid type — store into slot 0
                __result = slots[0].StoreAsMuchAs(pq.Quantity);
                // Returns the remainder, as vanilla does. For example, slot 0 at 190 of 200
                // offered 25 stores 10 and returns 15.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // ------------------------------------------------------------------
        // UI: StorageInspector — add product pickers per port
        // ------------------------------------------------------------------

        /// <summary>
        /// Patch StorageInspector constructor via postfix to add our
        /// product picker panels.  Uses reflection to find the type.
        /// </summary>
        private static void PatchStorageInspector(Harmony harmony)
        {
            try
            {
                // Locate StorageInspector.
                Type inspType = null;
                // The first non-abstract type with this name in the UI assembly is used.
                var asm = typeof(Mafi.Unity.UiToolkit.Component.UiComponent).Assembly;
                foreach (var t in asm.GetTypes())
                {
                    if (t.Name == "StorageInspector" && !t.IsAbstract)
                    {
                        inspType = t;
                        break;
                    }
                }
                if (inspType == null) return;

                // Resolve Entity property lazily (cache once)
                if (s_inspEntityProp == null)
                {
                    s_inspEntityProp = inspType.GetProperty("Entity",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                // AddPanelWithHeader may be declared on a base class;
                // walk the BaseType chain until we find a declaration with
                // the matching parameter list.
                if (s_addPanelMethod == null)
                {
                    for (Type cur = inspType;
                         cur != null && s_addPanelMethod == null;
                         cur = cur.BaseType)
                    {
                        // Only an overload taking exactly UiComponent[] is accepted. The first
                        // class up the chain that declares it wins.
                        s_addPanelMethod = cur.GetMethod("AddPanelWithHeader",
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { typeof(UiComponent[]) }, null);
                    }
                }

                if (s_addPanelMethod == null || s_inspEntityProp == null)
                {
                    return;
                }

                // Postfix the first constructor to add our panels.
                var ctor = inspType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Only the first constructor returned is postfixed. With several constructors,
                // which one gets the panels depends on reflection order.
                if (ctor.Length > 0)
                {
                    harmony.Patch(ctor[0],
                        postfix: new HarmonyMethod(typeof(BridgePortHostData), nameof(InspectorCtorPostfix)));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Postfix after StorageInspector constructor — adds our panels.</summary>
        public static void InspectorCtorPostfix(object __instance)
        {
            try
            {
                AddHostPanels(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Localize a literal string.  The ID is derived from the
        /// translated string's hash so each string gets its own key.</summary>
        private static Mafi.Localization.LocStrFormatted Loc(string text)
        {
            string translated = ModTranslation.Get(text);
            // The id comes from the translated text, so identical text always maps to the same id.
            string id = "GPP_BPH_" + translated.GetHashCode().ToString("X");
            return LocalizationManager
                .CreateAlreadyLocalizedStr(id, translated).AsFormatted;
        }

        // Adds one panel per extra slot (product picker + buffer bar) and a
        // hidden panel mapping products to the output ports B and D.
        private static void AddHostPanels(object inspector)
        {
            // One picker-and-bar panel per extra slot, plus a ports panel. All start hidden.
            var slotPanels = new PanelWithHeader[EXTRA_SLOTS];
            var barPanels  = new BufferWithSlider[EXTRA_SLOTS];

            for (int slot = 0; slot < EXTRA_SLOTS; slot++)
            {
                // A `for` loop has one variable shared by all iterations. This per-iteration copy
                // is what the closures below capture. Without it, every picker would see slot 3
                // after the loop ends, and GetExtraBuffer would return null for it.
                int slotIndex = slot;
                // Slots 0 and 2 offer fluids. Slot 1 offers loose products that the host proto's
                // filter supports.
                bool slotWantsFluid = slot != 1;
                Func<IEnumerable<ProductProto>> getOptions = () =>
                {
                    // The entity is read at call time rather than captured. Each callback
                    // therefore acts on whichever storage the inspector shows when it runs.
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return Enumerable.Empty<ProductProto>();
                    return storage.Context.ProtosDb.All<ProductProto>()
                        .Where(p =>
                            slotWantsFluid
                                ? IsFluid(p)
                                : IsLoose(p) && storage.Prototype.IsProductSupported(p));
                };
                Action<ProductProto> setProduct = delegate(ProductProto product) {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return;
                    // Picking the product the slot already holds keeps its stock.
                    if (GetExtraBuffer(storage.Id.Value, slotIndex)?.Product == product) return;
                    AssignExtraProduct(storage.Id.Value, slotIndex, product, new Quantity(CAPACITY));
                };
                Func<Option<ProductProto>> getCurrentProduct = () =>
                {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return Option<ProductProto>.None;
                    var buf = GetExtraBuffer(storage.Id.Value, slotIndex);
                    if (buf == null) return Option<ProductProto>.None;
                    return Option.Some(buf.Product);
                };
                Action clearProduct = delegate {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return;
                    ClearExtraProduct(storage.Id.Value, slotIndex);
                };
                var picker = new SingleProductPickerUi(
                    getOptions, setProduct, getCurrentProduct, clearProduct, null, false, false);

                var bar = new BufferWithSlider(false, false);
                // The bar shows 0 of CAPACITY until the periodic refresh writes real values for a
                // host.
                bar.Fill();
                bar.Values(Quantity.Zero, new Quantity(CAPACITY));
                barPanels[slot] = bar;

                var row = new Mafi.Unity.UiToolkit.Library.Row(new Px(4f));
                row.RootElement.style.alignItems = Align.Center;
                row.Add((UiComponent)picker);
                row.Add((UiComponent)bar);

                // Panels are created hidden. Only the periodic refresh shows the slot panels, and
                // only for hosts.
                var panel = (PanelWithHeader)s_addPanelMethod
                    .Invoke(inspector, new object[] { new UiComponent[] { row } });
                string title = slot == 0 ? "Fluid input (C)"
                              : slot == 1 ? "Loose output (B)" : "Fluid output (D)";
                panel.Title(Loc(title));
                ((UiComponent)panel).SetVisible(false);
                slotPanels[slot] = panel;
            }

            // --- Ports panel: one row per output port with label and picker ---
            var portsRow = new Mafi.Unity.UiToolkit.Library.Row(new Px(2f));
            portsRow.RootElement.style.flexWrap = Wrap.Wrap;
            portsRow.RootElement.style.alignItems = Align.Center;
            foreach (char p in s_outputPorts)
            {
                char portName = p;
                Action<ProductProto> add = delegate(ProductProto product) {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return;
                    AssignProductToPort(storage.Id.Value, portName, product);
                };
                Action<ProductProto> rem = delegate(ProductProto product) {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return;
                    RemoveProductFromPort(storage.Id.Value, portName, product);
                };
                Func<IEnumerable<ProductProto>> products = () => {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return Enumerable.Empty<ProductProto>();
                    return GetProductsForPort(storage.Id.Value, portName);
                };
                // Port letter label (small, bold)
                var label = new Mafi.Unity.UiToolkit.Library.Label(Loc($"{portName}"));
                label.FontSize(13);
                label.RootElement.style.unityFontStyleAndWeight = UnityEngine.FontStyle.Bold;
                label.RootElement.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.Width(16.px());

                // Multi-product picker for this port; the options are the
                // products currently held by the host.
                var picker = new MultipleProductsPickerUi(
                    () => {
                        var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                        if (storage == null) return Enumerable.Empty<ProductProto>();
                        var allAvailable = new List<ProductProto>();
                        if (storage.StoredProduct.HasValue)
                            allAvailable.Add(storage.StoredProduct.Value);
                        var extras = GetAllExtraBuffers(storage.Id.Value);
                        if (extras != null)
                            for (int i = 0; i < extras.Length; i++)
                                if (extras[i] != null)
                                    allAvailable.Add(extras[i].Product);
                        return allAvailable;
                    },
                    products, add, rem,
                    Mafi.Localization.LocStrFormatted.Empty,
                    Mafi.Unity.UiToolkit.Library.Button.IconOnly,
                    true, true, false)
                    .MarginLeftRight(1.pt());

                // Label | Picker, side by side on one flex row.
                var portRow = new Mafi.Unity.UiToolkit.Library.Row(new Px(0f));
                portRow.RootElement.style.alignItems = Align.Center;
                portRow.RootElement.style.marginRight = 4f;  // separates port columns
                portRow.Add((UiComponent)label);
                portRow.Add((UiComponent)picker);

                portsRow.Add((UiComponent)portRow);
            }

            var portsPanel = (PanelWithHeader)s_addPanelMethod
                .Invoke(inspector, new object[] { new UiComponent[] { portsRow } });
            portsPanel.Title(Loc("Products to ports map"));
            ((UiComponent)portsPanel).SetVisible(false);

            // Remember the panels for the periodic refresh below.
            var state = new InspState
            {
                SlotPanels  = slotPanels,
                PortsPanel  = portsPanel,
                BufferBars  = barPanels,
            };
            // One state per constructed inspector, looked up by instance.
            s_inspStates[inspector] = state;

            // Move our panels right after the first child of the container.
            try
            {
                // Inserting the slot panels in reverse at index 1 leaves them in order 0, 1, 2
                // right after the first child. The ports panel then goes to index 1 + EXTRA_SLOTS
                // = 4.
                var parent = slotPanels[0].RootElement.parent;
                // With only one child, the panels stay where AddPanelWithHeader put them.
                if (parent != null && parent.childCount > 1)
                {
                    int insertAt = 1;
                    for (int s = EXTRA_SLOTS - 1; s >= 0; s--)
                    {
                        parent.Remove(slotPanels[s].RootElement);
                        parent.Insert(insertAt, slotPanels[s].RootElement);
                    }
                    parent.Remove(portsPanel.RootElement);
                    parent.Insert(insertAt + EXTRA_SLOTS, portsPanel.RootElement);
                }
            }
            catch (Exception)
            {
            }

            // Collect every other panel in the container except the first;
            // these are hidden while a host is inspected.
            try
            {
                var parent = slotPanels[0].RootElement.parent;
                if (parent != null)
                {
                    var extraElems = new HashSet<VisualElement>();
                    for (int s = 0; s < EXTRA_SLOTS; s++)
                        extraElems.Add(slotPanels[s].RootElement);
                    extraElems.Add(portsPanel.RootElement);

                    var baseElems = new List<VisualElement>();
                    // The first child stays visible while a host is shown.
                    bool skipFirst = true;   // skip the first child
                    foreach (var child in parent.Children())
                    {
                        if (skipFirst) { skipFirst = false; continue; }
                        if (extraElems.Contains(child)) continue;
                        baseElems.Add(child);
                    }
                    // Captured once at construction, so panels added to the container later are
                    // never hidden by the refresh.
                    state.BasePanelsToHide = baseElems;
                }
            }
            catch (Exception)
            {
            }

            // Periodic refresh: show our slot panels only for hosts, hide
            // the other panels while a host is shown and restore them
            // afterwards, and update the buffer bars.
            ((UiComponent)barPanels[0]).Schedule.Execute(delegate {
                try {
                    var storage = s_inspEntityProp?.GetValue(inspector) as Storage;
                    if (storage == null) return;
                    bool hostInspector = storage.Prototype.Id == BridgePortHostId;

                    for (int s = 0; s < EXTRA_SLOTS; s++)
                        ((UiComponent)state.SlotPanels[s]).SetVisible(hostInspector);
                    ((UiComponent)state.PortsPanel).SetVisible(false);

                    // CurrentlyHiddenByUs is non-null exactly while we have
                    // hidden a set of base panels.  Hide when entering a
                    // host, restore when leaving.
                    if (state.BasePanelsToHide != null)
                    {
                        // CurrentlyHiddenByUs is non-null exactly while base panels are hidden by
                        // this refresh. Hiding and restoring each happen once per host entry or
                        // exit, not on every tick.
                        bool wasOpen = state.CurrentlyHiddenByUs != null;
                        if (hostInspector && !wasOpen)
                        {
                            state.CurrentlyHiddenByUs = new List<VisualElement>();
                            foreach (var e in state.BasePanelsToHide)
                            {
                                // Only panels that were visible at hide time are recorded. Panels
                                // hidden for other reasons are not made visible on restore.
                                if (e.resolvedStyle.display != DisplayStyle.None)
                                {
                                    e.style.display = DisplayStyle.None;
                                    state.CurrentlyHiddenByUs.Add(e);
                                }
                            }
                        }
                        else if (!hostInspector && wasOpen)
                        {
                            foreach (var e in state.CurrentlyHiddenByUs)
                                e.style.display = DisplayStyle.Flex;
                            state.CurrentlyHiddenByUs = null;
                        }
                    }

                    // For non-host storages the bars are not updated.
                    if (!hostInspector) return;

                    // Live bar readouts.
                    int id = storage.Id.Value;
                    for (int s = 0; s < EXTRA_SLOTS; s++)
                    {
                        var buf = GetExtraBuffer(id, s);
                        if (buf != null)
                            state.BufferBars[s].Values(buf.Quantity, buf.Capacity);
                        else
                            state.BufferBars[s]
                                .Values(Quantity.Zero, new Quantity(CAPACITY));
                    }
                } catch { }
            }).Every(10L);
        }

        private class InspState
        {
            public PanelWithHeader[]     SlotPanels;
            public PanelWithHeader       PortsPanel;
            public BufferWithSlider[]    BufferBars;
            // Other panels in the container, and the subset we hid, so
            // they can be restored when leaving a host.
            public List<VisualElement>   BasePanelsToHide;
            public List<VisualElement>   CurrentlyHiddenByUs;
        }

        private static readonly Dictionary<object, InspState> s_inspStates =
            new Dictionary<object, InspState>();
    }
}
