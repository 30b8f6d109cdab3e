using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace GameplayPP
{
    /// <summary>Ensures players only place Bridge Port Hosts on opposite ends of a port-bridge chain.</summary>
    public class BridgePortHostPlacementValidator : IEntityAdditionValidator<LayoutEntityAddRequest>
    {
        /// <summary>
        /// Hosts farther apart than this are never compared, so hosts more than 125 tiles apart are
        /// always allowed.
        /// </summary>
        private const int MIN_TILES_BETWEEN_HOSTS = 125;
        /// <summary>
        /// Distances are compared squared to avoid square roots: 125 tiles becomes 15625.
        /// </summary>
        private const int MIN_TILES_SQ = MIN_TILES_BETWEEN_HOSTS * MIN_TILES_BETWEEN_HOSTS;
        /// <summary>
        /// A host counts as beside a bridge only if a segment centre is within 25 tiles, or 625
        /// squared.
        /// </summary>
        private const int MAX_HOST_TO_SEGMENT_DIST = 25;
        private const int MAX_HOST_TO_SEGMENT_DIST_SQ = MAX_HOST_TO_SEGMENT_DIST * MAX_HOST_TO_SEGMENT_DIST;

        private readonly IEntitiesManager m_entitiesManager;

        public EntityValidatorPriority Priority => default(EntityValidatorPriority);

        public BridgePortHostPlacementValidator(IEntitiesManager entitiesManager) { m_entitiesManager = entitiesManager; }

        public EntityValidationResult CanAdd(LayoutEntityAddRequest addRequest)
        {
            // Requests with no prototype, and anything other than a host, are not this validator's
            // concern.
            if (addRequest?.Proto == null)
                return EntityValidationResult.Success;

            if (addRequest.Proto.Id.Value != BridgePortHostData.BridgePortHostId.Value)
                return EntityValidationResult.Success;

            int X = addRequest.Origin.X;
            int Y = addRequest.Origin.Y;

            // Find nearest bridge segment to this host placement position (within MAX_HOST_TO_SEGMENT_DIST tiles)
            IEntity nearestSegment = null;
            int nearestSegDistSq = int.MaxValue;
            List<IStaticEntity> existingHosts = null;
            List<IEntity> allSegments = null;

            foreach (IStaticEntity se in m_entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList())
            {
                if (se?.Prototype == null) continue;

                if (BridgeTransportManager.IsBridgeSegment(se.Prototype))
                {
                    int dx = se.CenterTile.X - X;
                    int dy = se.CenterTile.Y - Y;
                    int dSq = dx * dx + dy * dy;
                    // Only the nearest in-range segment is kept, and ties keep the first seen.
                    // Every segment is collected whatever its distance, so existing hosts can find
                    // their own segment later.
                    if (dSq <= MAX_HOST_TO_SEGMENT_DIST_SQ && dSq < nearestSegDistSq) { nearestSegDistSq = dSq; nearestSegment = se; }
                    (allSegments ?? (allSegments = new List<IEntity>())).Add(se);
                }
                else if (se.Prototype.Id.Value == BridgePortHostData.BridgePortHostId.Value)
                {
                    int dx = se.CenterTile.X - X;
                    int dy = se.CenterTile.Y - Y;
                    // Only hosts within 125 tiles of the new origin can clash with it.
                    if (dx * dx + dy * dy < MIN_TILES_SQ) (existingHosts ?? (existingHosts = new List<IStaticEntity>())).Add(se);
                }
            }

            // With no nearby host, or no segment near the new host, placement is allowed.
            if (existingHosts == null) return EntityValidationResult.Success;
            if (nearestSegment == null) return EntityValidationResult.Success;

            List<IEntity> chain = BridgeTransportManager.WalkChain(nearestSegment);
            if (chain == null || chain.Count == 0) return EntityValidationResult.Success;

            // The smallest entity id identifies a chain, so walks started from different segments
            // of one chain compare equal: ids 40, 12 and 57 give 12.
            int chainMinId = MinIdValue(chain);
            // Null if the chain has no entrance, and then no error can be reported.
            IEntity chainEntrance = NearestEntranceInChain(chain, X, Y);

            foreach (IStaticEntity ex in existingHosts)
            {
                // A host with no segment within 25 tiles belongs to no chain and is ignored.
                IEntity exSeg = FindNearestSegmentForTile(allSegments, ex.CenterTile.X, ex.CenterTile.Y);
                if (exSeg == null) continue;

                List<IEntity> exChain = BridgeTransportManager.WalkChain(exSeg);
                if (exChain == null || exChain.Count == 0) continue;
                if (MinIdValue(exChain) != chainMinId) continue;

                IEntity exEntrance = NearestEntranceInChain(exChain, ex.CenterTile.X, ex.CenterTile.Y);
                if (exEntrance == null || chainEntrance == null) continue;

                // Same chain and same nearest entrance means both hosts sit on one end.
                if (exEntrance.Id.Value == chainEntrance.Id.Value)
                {
                    return EntityValidationResult.CreateError(
                        ModTranslation.Get(
                            "Another Bridge Port Host is already on this end of the bridge. Place hubs on opposite ends — only one per side.").AsLoc());
                }
            }

            return EntityValidationResult.Success;
        }

        private static IEntity FindNearestSegmentForTile(List<IEntity> segments, int x, int y)
        {
            if (segments == null) return null;
            IEntity nearest = null;
            int bestDist = int.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                var se = segments[i] as IStaticEntity;
                if (se == null) continue;
                int dx = se.CenterTile.X - x;
                int dy = se.CenterTile.Y - y;
                int dSq = dx * dx + dy * dy;
                if (dSq <= MAX_HOST_TO_SEGMENT_DIST_SQ && dSq < bestDist) { bestDist = dSq; nearest = segments[i]; }
            }
            return nearest;
        }

        private static int MinIdValue(List<IEntity> chain)
        {
            int min = int.MaxValue;
            for (int i = 0; i < chain.Count; i++)
            {
                int id = chain[i].Id.Value;
                if (id < min) min = id;
            }
            return min;
        }

        /// <summary>
        /// Compares squared distance to each entrance only, and returns null when the chain has
        /// none.
        /// </summary>
        private static IEntity NearestEntranceInChain(List<IEntity> chain, int x, int y)
        {
            IEntity nearest = null;
            int bestDist = int.MaxValue;
            for (int i = 0; i < chain.Count; i++)
            {
                var se = chain[i] as IStaticEntity;
                if (se?.Prototype == null || !BridgeTransportManager.IsEntranceProto(se.Prototype)) continue;
                int dx = se.CenterTile.X - x;
                int dy = se.CenterTile.Y - y;
                int d = dx * dx + dy * dy;
                if (d < bestDist) { bestDist = d; nearest = chain[i]; }
            }
            return nearest;
        }
    }
}
