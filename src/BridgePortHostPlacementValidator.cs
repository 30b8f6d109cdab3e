/*
 * Checks requested placements of Bridge Port Host entities against the bridge entrances and hosts
 * already in the world. The validator keeps its own lists of entrances and hosts. The first CanAdd
 * call fills them with a full scan of static entities, and after that the entity-added and
 * entity-removed events keep them current. A request is rejected when no entrance is found for its
 * footprint, or when another host is bound to that entrance, or is unbound but within gap range of
 * it. Any exception during validation lets the placement through.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Guards <see cref="BridgePortHostData"/> placements: each host must sit next to
    /// an entrance of an existing bridge, and only one host is allowed per bridge end.
    /// Highlights the parent entrance while a valid candidate is being placed.
    /// </summary>
    public class BridgePortHostPlacementValidator : IEntityAdditionValidator<LayoutEntityAddRequest>
    {
        private readonly IEntitiesManager m_entitiesManager;
        /// <summary>
        /// Set once the first full scan has run. Until then, added-entity events are ignored
        /// because the scan will pick those entities up.
        /// </summary>
        private bool m_scanned;

        public EntityValidatorPriority Priority => EntityValidatorPriority.Default;

        private readonly List<IStaticEntity> m_entrances = new List<IStaticEntity>();
        private readonly List<IStaticEntity> m_hubs = new List<IStaticEntity>();
        /// <summary>
        /// Caches footprints by entity id. Entries for removed entities are evicted in
        /// OnStaticEntityRemoved.
        /// </summary>
        private readonly HubFootprintCache m_footprints = new HubFootprintCache();

        /// <summary>
        /// If subscribing throws, the error is swallowed and the lists reflect only the single scan
        /// done by EnsureScanned.
        /// </summary>
        public BridgePortHostPlacementValidator(IEntitiesManager entitiesManager)
        {
            m_entitiesManager = entitiesManager;
            try
            {
                m_entitiesManager.StaticEntityAdded.AddNonSaveable(this, OnStaticEntityAdded);
                m_entitiesManager.StaticEntityRemoved.AddNonSaveable(this, OnStaticEntityRemoved);
            }
            catch (Exception) { }
        }

        public EntityValidationResult CanAdd(LayoutEntityAddRequest addRequest)
        {
            // Requests with no prototype, or for any other prototype, pass unchanged, so this
            // validator only constrains hosts.
            if (addRequest?.Proto == null) return EntityValidationResult.Success;
            if (addRequest.Proto.Id.Value != BridgePortHostData.BridgePortHostId.Value)
                return EntityValidationResult.Success;
            try
            {
                EnsureScanned();
                HubFootprint footprint = BuildRequestFootprint(addRequest);
                IStaticEntity entrance = BridgeHubGeometry.FindNearestEntrance(
                    m_entrances, footprint, m_footprints, out _);
                if (entrance == null)
                {
                    BridgeHubHighlighter.ClearCandidate();
                    return EntityValidationResult.CreateError(
                        ModTranslation.Get("Must be placed next to a bridge entrance.").AsLoc());
                }
                // The highlight is reported before the one-per-end check, so the entrance stays
                // highlighted even when that check then fails.
                BridgeHubHighlighter.ReportCandidate(entrance.Id.Value);
                int entranceId = entrance.Id.Value;
                HubFootprint entranceFp = m_footprints.Get(entrance);
                for (int i = 0; i < m_hubs.Count; i++)
                {
                    IStaticEntity hub = m_hubs[i];
                    if (hub == null || hub.IsDestroyed) continue;
                    // A binding of 0 is treated as unbound. Such a hub is matched by distance
                    // instead: its rebuilt footprint counts as occupying this entrance when it
                    // lies within MAX_GAP_TO_ENTRANCE.
                    int binding = BridgePortHostData.GetHostBinding(hub.Id.Value);
                    if (binding == entranceId
                        || (binding == 0 && BridgeHubGeometry.Distance(
                                BridgeHubGeometry.BuildFor(hub), entranceFp)
                            <= BridgeHubGeometry.MAX_GAP_TO_ENTRANCE))
                    {
                        return EntityValidationResult.CreateError(
                            ModTranslation.Get("Another Bridge Port Host is already on this end of the bridge. Place hubs on opposite ends — only one per side.").AsLoc());
                    }
                }
                return EntityValidationResult.Success;
            }
            catch (Exception)
            {
                // An error during validation allows the placement rather than blocking it.
                return EntityValidationResult.Success;
            }
        }

        /// <summary>The add-request has no entity id yet; its tile footprint is
        /// rebuilt right here from the requested origin + layout (indexed pass).</summary>
        private static HubFootprint BuildRequestFootprint(LayoutEntityAddRequest addRequest)
        {
            ReadOnlyArray<OccupiedTileRelative> rel = addRequest.OccupiedTiles;
            int ox = addRequest.Origin.X;
            int oy = addRequest.Origin.Y;
            // Tiles are stored flattened as x,y pairs. For example, origin (10,5) with a relative
            // tile (1,-2) gives tiles[0]=11 and tiles[1]=3.
            int[] tiles = new int[rel.Length * 2];
            for (int i = 0; i < rel.Length; i++)
            {
                RelTile2i c = rel[i].RelCoord;
                tiles[i * 2] = ox + c.X;
                tiles[i * 2 + 1] = oy + c.Y;
            }
            return BridgeHubGeometry.Build(tiles);
        }

        private void EnsureScanned()
        {
            if (m_scanned) return;
            // The flag is set before scanning, so a scan that throws partway is not retried, and
            // the lists keep whatever was tracked so far.
            m_scanned = true;
            try
            {
                foreach (IStaticEntity e in m_entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
                    Track(e);
            }
            catch (Exception) { }
        }

        private void OnStaticEntityAdded(IStaticEntity entity)
        {
            if (!m_scanned) return;
            Track(entity);
        }

        private void OnStaticEntityRemoved(IStaticEntity entity)
        {
            // This also runs before the first scan. Removing an untracked entity leaves the lists
            // unchanged.
            if (entity == null) return;
            try
            {
                m_footprints.Forget(entity.Id.Value);
                m_entrances.Remove(entity);
                m_hubs.Remove(entity);
            }
            catch (Exception) { }
        }

        private void Track(IStaticEntity entity)
        {
            if (entity?.Prototype == null) return;
            try
            {
                // Hosts are checked first and return early, so a host is never also listed as an
                // entrance. The Contains checks stop an entity from being listed twice.
                if (entity.Prototype.Id.Value == BridgePortHostData.BridgePortHostId.Value)
                {
                    if (!m_hubs.Contains(entity)) m_hubs.Add(entity);
                    return;
                }
                if (BridgeTransportManager.IsEntranceProto(entity.Prototype) && !m_entrances.Contains(entity))
                {
                    m_entrances.Add(entity);
                }
            }
            catch (Exception) { }
        }
    }
}
