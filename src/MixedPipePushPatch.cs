using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace GameplayPP
{
    /// <summary>
    /// Proactively pushes mixed-pipe cargo toward its destination port. Two
    /// postfixes are used.
    ///
    /// Postfix A (tryMoveProducts): after the vanilla simulation step, once the
    /// head cargo item has reached the end of the trajectory, offer the other
    /// cargo items (one per product) to the connected output port. Fully sent
    /// items are removed from the pipe, partially sent items keep the rest,
    /// and items the port does not take stay where they are.
    ///
    /// Postfix B (ReceiveAsMuchAsFromPort): the vanilla result is the quantity
    /// that was not received. While the pipe holds less than its capacity
    /// (waypoints times the per-item maximum), the remainder is enqueued as
    /// further cargo items, each capped by the per-item maximum, and the
    /// result is reduced by what was added.
    /// </summary>
    public static class MixedPipePushPatch
    {
        /// <summary>
        /// Resolved once in Apply. All of them must be found for either postfix to do anything.
        /// </summary>
        private static FieldInfo s_productsField;
        private static FieldInfo s_endOutputPortField;
        private static FieldInfo s_productsManagerField;
        private static FieldInfo s_queueArrayField;
        private static FieldInfo s_queueCountField;
        private static FieldInfo s_queueTailField;
        private static PropertyInfo s_waypointsProp;
        private static PropertyInfo s_waypointsLenProp;
        /// <summary>
        /// Once set, both postfixes return at once, including any that were already installed.
        /// </summary>
        private static bool s_initFailed;

        public static void Apply(Harmony harmony)
        {
            try
            {
                Type transportType = typeof(Transport);
                s_productsField = transportType.GetField("m_products", BindingFlags.Instance | BindingFlags.NonPublic);
                s_endOutputPortField = transportType.GetField("m_endOutputPortFast", BindingFlags.Instance | BindingFlags.NonPublic);
                s_productsManagerField = transportType.GetField("m_productsManager", BindingFlags.Instance | BindingFlags.NonPublic);

                Type queueType = typeof(Queueue<TransportedProductMutable>);
                s_queueArrayField = queueType.GetField("m_array", BindingFlags.Instance | BindingFlags.NonPublic);
                s_queueCountField = queueType.GetField("m_count", BindingFlags.Instance | BindingFlags.NonPublic);
                s_queueTailField = queueType.GetField("m_tail", BindingFlags.Instance | BindingFlags.NonPublic);

                s_waypointsProp = GameplayReflection.GetPropertyOrWarn(typeof(TransportTrajectory), "Waypoints", BindingFlags.Instance | BindingFlags.Public, "Gameplay++ mixed fluid pipe");

                // If any field is missing, nothing is patched, so neither postfix reads a null
                // FieldInfo.
                if (s_productsField == null
                    || s_endOutputPortField == null
                    || s_productsManagerField == null
                    || s_queueArrayField == null
                    || s_queueCountField == null
                    || s_queueTailField == null
                    || s_waypointsProp == null)
                {
                    s_initFailed = true;
                    return;
                }

                MethodInfo tryMoveProducts = transportType.GetMethod("tryMoveProducts", BindingFlags.Instance | BindingFlags.NonPublic);
                if (tryMoveProducts == null)
                {
                    s_initFailed = true;
                    return;
                }
                harmony.Patch(
                    tryMoveProducts,
                    postfix: new HarmonyMethod(typeof(MixedPipePushPatch), nameof(TryMoveProductsPostfix)));

                // The pull path goes through the IEntityWithPorts interface, so
                // we resolve Transport's implementation of
                // IEntityWithPorts.ReceiveAsMuchAsFromPort through the
                // interface map and patch it directly.
                Type ieWithPortsType = typeof(IEntityWithPorts);
                MethodInfo ifaceMethod = ieWithPortsType.GetMethod("ReceiveAsMuchAsFromPort");
                // This stays null if the interface method or its mapping is absent. Postfix B is
                // then never installed, while Postfix A still is.
                MethodInfo transportImpl = null;
                if (ifaceMethod != null)
                {
                    InterfaceMapping map = transportType.GetInterfaceMap(ieWithPortsType);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i] == ifaceMethod)
                        {
                            transportImpl = map.TargetMethods[i];
                            break;
                        }
                    }
                }
                if (transportImpl != null)
                {
                    harmony.Patch(
                        transportImpl,
                        postfix: new HarmonyMethod(typeof(MixedPipePushPatch), nameof(ReceiveAsMuchAsFromPortPostfix)));
                }
            }
            catch (Exception e)
            {
                // An exception after Postfix A was patched still sets this flag, which leaves that
                // postfix inert.
                s_initFailed = true;
            }
        }

        // Reset the lazily-cached proto reference on each player session load.
        // The cache lives across sessions, so without this a previously-loaded
        // save's TransportProto instance gets compared against the new save's
        // TransportProto instances — which are not reference-equal even when
        // they describe the same entity ID.
        public static void ResetProtoCache() { s_mixedProto = null; }

        /// <summary>
        /// Held as object because it is only compared by reference.
        /// </summary>
        private static object s_mixedProto;

        // Match by entity ID rather than by proto instance.
        private static bool IsMixedPipe(Transport transport)
        {
            TransportProto p = transport.Prototype;
            // Fast path when the cached instance matches. The ID check below covers protos from a
            // newer load.
            if (object.ReferenceEquals(p, s_mixedProto)) return true;
            if (p.Id.Value != MixedFluidPipeData.MixedFluidPipeId.Value) return false;
            s_mixedProto = p;
            return true;
        }

        public static void TryMoveProductsPostfix(Transport __instance)
        {
            if (s_initFailed) return;
            try
            {
                if (__instance == null) return;
                if (!IsMixedPipe(__instance)) return;

                IoPortData outPort = (IoPortData)s_endOutputPortField.GetValue(__instance);
                if (!outPort.IsConnected) return;

                Queueue<TransportedProductMutable> products = (Queueue<TransportedProductMutable>)s_productsField.GetValue(__instance);
                // With only the head item, there is nothing else to offer.
                if (products.Count < 2) return;

                TransportedProductMutable head = products[0];
                int waypointsLen = GetWaypointsLength(__instance.Trajectory);
                if (waypointsLen < 0) return;
                // Absolute trajectory index is the relative index plus the base. With 10
                // waypoints, the head counts as at the end once masterIdx is 9.
                int masterIdx = head.TrajectoryIndexRelative + __instance.ProductsIndexBase;
                if (masterIdx + 1 < waypointsLen) return;

                ProductsSlimIdManager slim = ((IProductsManager)s_productsManagerField.GetValue(__instance)).SlimIdManager;

                ushort forfeitSlim = head.SlimId.Value;
                // The head's product is never offered here. Each product is offered at most once
                // per call, so later items of an already offered product are skipped.
                HashSet<ushort> forfeited = new HashSet<ushort> { forfeitSlim };

                int i = 1;
                // SpliceOut does not advance i, and it swallows failures. If the count does not
                // drop, this bound stops the loop from spinning forever.
                int maxIterations = products.Count * 2;
                int iterations = 0;
                while (i < products.Count && iterations++ < maxIterations)
                {
                    TransportedProductMutable item = products[i];
                    if (forfeited.Contains(item.SlimId.Value))
                    {
                        i++;
                        continue;
                    }
                    if (item.SlimId.IsPhantom) { i++; continue; }
                    if (item.Quantity.Value == 0) { i++; continue; }
                    ProductProto proto = slim.ResolveOrPhantom(item.SlimId);
                    if (proto.IsPhantom) { i++; continue; }

                    // SendAsMuchAs returns what the port did not take, so "unsent" is the part that
                    // stays in the pipe and "sent" the part that was sent.
                    Quantity unsent = outPort.SendAsMuchAs(proto.WithQuantity(item.Quantity));
                    int sent = item.Quantity.Value - unsent.Value;
                    forfeited.Add(item.SlimId.Value);
                    if (sent <= 0) { i++; continue; }
                    if (unsent.Value == 0)
                    {
                        SpliceOut(products, i);
                        // i stays put because the next item has shifted into slot i.
                        continue;
                    }
                    TransportedProductMutable updated = item;
                    updated.Quantity = unsent;
                    products[i] = updated;
                    i++;
                }
            }
            catch (Exception) { }
        }

        public static void ReceiveAsMuchAsFromPortPostfix(Transport __instance, ProductQuantity pq, ref Quantity __result)
        {
            if (s_initFailed) return;
            try
            {
                if (__instance == null) return;
                if (!IsMixedPipe(__instance)) return;
                // A result of zero means the vanilla code already received everything.
                if (__result.Value <= 0) return;
                if (pq.IsEmpty) return;
                if (!__instance.CanReceiveProducts) return;

                ProductType expectedType = __instance.Prototype.PortsShape.AllowedProductType;
                // Only products of the pipe's allowed type (for example fluid) are enqueued.
                if (!expectedType.Equals(pq.Product.Type)) return;

                Queueue<TransportedProductMutable> queue = (Queueue<TransportedProductMutable>)s_productsField.GetValue(__instance);

                // queue size in PIPE products (sum of cargo item quantities).
                int queueSize = 0;
                for (int i = 0; i < queue.Count; i++) queueSize += queue[i].Quantity.Value;

                int cargoMax = __instance.Prototype.MaxQuantityPerTransportedProduct.Value;
                int waypointsLen = GetWaypointsLength(__instance.Trajectory);
                if (waypointsLen < 0) return;
                // Example: 10 waypoints times 4 per item gives a capacity of 40, counted in
                // product units, not in items.
                int queueCapacity = waypointsLen * cargoMax;
                if (queueCapacity <= 0) return;

                if (queueSize >= queueCapacity) return;

                // Each added cargo item is capped by the smaller of the
                // product's and the pipe's per-item maximum.
                Quantity itemMax = pq.Product.MaxQuantityPerTransportedProduct.Min(__instance.Prototype.MaxQuantityPerTransportedProduct);
                if (itemMax.Value <= 0) return;

                ProductQuantity pending = pq.Product.WithQuantity(__result);
                ProductQuantity rest = default;

                int totalDelivered = 0;
                int newQueueSize = queueSize;
                while (pending.Quantity.Value > 0 && newQueueSize < queueCapacity)
                {
                    int room = queueCapacity - newQueueSize;
                    // Example: size 34 of 40, pending 10, item max 4. The first item takes min(4,
                    // 10, 6) = 4. The second takes min(4, 6, 2) = 2. The loop then stops and 4
                    // stay unreceived.
                    Quantity cargo = itemMax.Min(pending.Quantity).Min(new Quantity(room));

                    if (cargo.Value <= 0) break;

                    // taken is the part split off. rest receives the remainder and becomes the new
                    // pending.
                    ProductQuantity taken = pending.Remove(cargo, ref rest);
                    if (taken.Quantity.Value <= 0) break;

                    TransportedProductMutable newItem = new TransportedProductMutable(
                        taken.Product.SlimId,
                        (short)(-__instance.ProductsIndexBase),
                        taken.Quantity,
                        (ushort)0, 0);
                    queue.Enqueue(newItem);

                    newQueueSize += taken.Quantity.Value;
                    totalDelivered += taken.Quantity.Value;
                    pending = rest;
                }

                // If nothing was added, the vanilla result is left as it was.
                if (totalDelivered <= 0) return;

                // The result is the quantity that is still not received.
                __result = pending.Quantity;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns -1 when the length cannot be read, and callers then skip their work.
        /// </summary>
        private static int GetWaypointsLength(TransportTrajectory trajectory)
        {
            if (s_waypointsProp == null || trajectory == null) return -1;
            try
            {
                Object arr = s_waypointsProp.GetValue(trajectory);
                if (arr == null) return -1;
                Type t = arr.GetType();
                // The length property is cached per runtime type. Length covers arrays and Count
                // covers list-like types.
                if (s_waypointsLenProp == null || s_waypointsLenProp.DeclaringType != t)
                {
                    s_waypointsLenProp = t.GetProperty("Length", BindingFlags.Instance | BindingFlags.Public)
                                        ?? t.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
                }
                if (s_waypointsLenProp == null) return -1;
                return (int)s_waypointsLenProp.GetValue(arr);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static void SpliceOut(Queueue<TransportedProductMutable> queue, int index)
        {
            try
            {
                int count = queue.Count;
                if (index < 0 || index >= count) return;
                // Shifts later items left over the removed slot. The last slot keeps a stale copy,
                // which is hidden once the count and tail move back.
                for (int i = index; i < count - 1; i++) queue[i] = queue[i + 1];
                int storedCount = (int)s_queueCountField.GetValue(queue);
                s_queueCountField.SetValue(queue, storedCount - 1);
                int tail = (int)s_queueTailField.GetValue(queue);
                Array arr = (Array)s_queueArrayField.GetValue(queue);
                // Adding the array length keeps the value non-negative before %, because C# %
                // keeps the sign of a negative operand. Example: tail 0 with length 8 becomes 7.
                int newTail = (tail - 1 + arr.Length) % arr.Length;
                s_queueTailField.SetValue(queue, newTail);
            }
            catch (Exception)
            {
            }
        }
    }
}
