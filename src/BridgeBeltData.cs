/*
 * Builds a hidden tunnel-transport prototype by copying LooseMaterialConveyorT3 from the prototype
 * database, and stores it in a static field that the Proto property exposes. RegisterData fetches
 * the source proto and reads its port shape and construction duration by reflection. It then
 * clones the source graphics with two arguments changed and constructs the new TransportProto.
 * Finally it adds the proto to the database and tries to switch its availability off through a
 * non-public method. Every failure is swallowed, so Proto stays null whenever the source lookup or
 * any step before the constructor fails.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace GameplayPP
{
    /// <summary>
    /// Bridge Belt: a hidden, non-buildable transport proto derived at game load from
    /// LooseMaterialConveyorT3 (Advanced Conveyor), used to span tunnel gaps.
    /// </summary>
    public class BridgeBeltData : IModData
    {
        public static readonly StaticEntityProto.ID BridgeBeltId =
            new StaticEntityProto.ID("GameplayPP_BridgeBelt");

        /// <summary>
        /// Assigned before db.Add runs, so it already holds the built proto even if the Add call
        /// then throws.
        /// </summary>
        private static TransportProto s_proto;

        /// <summary>The generated Bridge Belt transport proto, or null if it failed to build.</summary>
        public static TransportProto Proto
        {
            get { return s_proto; }
        }

        public void RegisterData(ProtoRegistrator registrator)
        {
            try
            {
                ProtosDb db = registrator.PrototypesDb;

                // GetOrThrow raises when the id is absent; the outer catch then ends registration
                // with no proto built.
                TransportProto source = db.GetOrThrow<TransportProto>(
                    new StaticEntityProto.ID("LooseMaterialConveyorT3"));

                // Can be null when no port-shape member is found; that null is passed straight
                // into the constructor below.
                IoPortShapeProto portShape = ReadPortShape(source);

                EntityCosts costs = source.Costs;
                // Two-second default, replaced only when TryReadConstructionDur finds a matching
                // Duration field on the source.
                Duration duration = 2.Seconds();
                TryReadConstructionDur(source, ref duration);

                TransportProto.Gfx srcGfx = source.Graphics;
                // Copies the source graphics argument by argument, except two. The fifteenth
                // becomes a fixed Option string and the last is passed as false. Material,
                // cross-section and rendering data all match the source.
                TransportProto.Gfx hiddenGfx = new TransportProto.Gfx(
                    srcGfx.CrossSectionLods,
                    srcGfx.RenderProducts,
                    srcGfx.MaterialPath,
                    srcGfx.TransportUvLength,
                    srcGfx.RenderTransportedProducts,
                    srcGfx.SoundOnBuildPrefabPath,
                    srcGfx.FlowIndicator,
                    srcGfx.VerticalConnectorPrefabPath,
                    srcGfx.PillarAttachments,
                    srcGfx.UvShiftY,
                    srcGfx.InstancedRenderingData,
                    srcGfx.CrossSectionRadius,
                    srcGfx.CrossSectionScale,
                    srcGfx.UsePerProductColoring,
                    Option.Some("GPP_BridgeBelt_NoIcon"),
                    srcGfx.UseInstancedRendering,
                    srcGfx.MaxRenderedLod,
                    srcGfx.Categories,
                    false);

                // Apart from the constant arguments shown, every value comes from the source
                // conveyor: height, quantities, spacing, speed, tile surface, pillar radius,
                // corner sharpness and costs. Electricity is zero and the tunnel flag is true.
                s_proto = new TransportProto(
                    BridgeBeltId,
                    Mafi.Core.Prototypes.Proto.CreateStr(BridgeBeltId, ModTranslation.Get("Bridge Belt"), ModTranslation.Get("Auto-placed underground transport for cable bridge tunnels. Not player-buildable."), null),
                    source.SurfaceRelativeHeight,
                    source.MaxQuantityPerTransportedProduct,
                    source.TransportedProductsSpacing,
                    source.SpeedPerTick,
                    new RelTile1i(0),
                    false,
                    true,   // IsTransportTunnel
                    source.TileSurfaceWhenOnGround,
                    source.MaxPillarSupportRadius,
                    portShape,
                    Electricity.Zero,
                    source.CornersSharpnessPercent,
                    false,
                    false,
                    costs,
                    duration,
                    hiddenGfx);

                db.Add<TransportProto>(s_proto, false);

                // Mark unavailable after ProtosDb.Add, via reflection.
                try
                {
                    // Looks the method up as a non-public instance member of Proto; when it is
                    // absent, mi is null and the proto keeps whatever availability it already had.
                    var mi = typeof(Proto).GetMethod("SetAvailabilityRuntime",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (mi != null)
                        mi.Invoke(s_proto, new object[] { false });
                }
                catch (Exception)
                {
                    // Availability stays unchanged.
                }
            }
            catch (Exception)
            {
                // Never throw from a mod loader.
            }
        }

        /// <summary>
        /// TransportProto does not expose a public IoPortShapeProto accessor, so the
        /// source transport's port shape is found by reflection over the class
        /// hierarchy. Returns null if nothing is found.
        /// </summary>
        private static IoPortShapeProto ReadPortShape(TransportProto source)
        {
            // DeclaredOnly makes each GetFields or GetProperties call return only members declared
            // on t, so walking BaseType visits every level once without duplicates. NonPublic
            // reaches private fields.
            const BindingFlags flags = BindingFlags.Public
                | BindingFlags.NonPublic
                | BindingFlags.Instance
                | BindingFlags.DeclaredOnly;

            // Starts at TransportProto rather than source.GetType(), so members added by a
            // subclass are not scanned; the walk stops before object.
            for (Type t = typeof(TransportProto);
                 t != null && t != typeof(object);
                 t = t.BaseType)
            {
                foreach (FieldInfo fi in t.GetFields(flags))
                {
                    // IsAssignableFrom also accepts fields typed as subclasses. A null value is
                    // skipped and the search continues. On each level fields are checked before
                    // properties, so a field wins over a property declared at the same level.
                    if (typeof(IoPortShapeProto).IsAssignableFrom(fi.FieldType))
                    {
                        IoPortShapeProto value =
                            fi.GetValue(source) as IoPortShapeProto;
                        if (value != null)
                            return value;
                    }
                }

                // Also check readable properties, in case the shape is exposed that way.
                foreach (PropertyInfo pi in t.GetProperties(flags))
                {
                    if (typeof(IoPortShapeProto).IsAssignableFrom(pi.PropertyType)
                        && pi.CanRead)
                    {
                        IoPortShapeProto value =
                            pi.GetValue(source) as IoPortShapeProto;
                        if (value != null)
                            return value;
                    }
                }
            }

            // Reached only when no level yields a non-null shape.
            return null;
        }

        /// <summary>
        /// Copies the source's construction duration from the first Duration field whose
        /// name matches; keeps the given default otherwise.
        /// </summary>
        private static void TryReadConstructionDur(TransportProto source, ref Duration result)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly;

                for (Type t = typeof(TransportProto);
                     t != null && t != typeof(object);
                     t = t.BaseType)
                {
                    foreach (FieldInfo fi in t.GetFields(flags))
                    {
                        // "onstruction" matches both "Construction" and "construction". The first
                        // field in reflection order whose name contains any of the three
                        // substrings wins, whatever duration it actually holds.
                        if (fi.FieldType == typeof(Duration)
                            && (fi.Name.Contains("onstruction") || fi.Name.Contains("Duration") || fi.Name.Contains("duration")))
                        {
                            // Unboxes the field value into the caller's variable; any exception
                            // here falls to the catch and leaves the caller's default in place.
                            result = (Duration)fi.GetValue(source);
                            return;
                        }
                    }
                }
            }
            catch
            {
                // keep default
            }
        }
    }
}
