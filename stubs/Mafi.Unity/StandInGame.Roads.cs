// Stand-in for the game's part in roads, bridges and placing buildings: road pieces joined into the road network, their views, the placement validators and the preview while placing.
using System;
using System.Linq;
using Mafi;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Roads;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;

namespace StandIn
{
    public partial class StandInGame
    {
        private readonly LayoutEntityPreview m_preview = new LayoutEntityPreview();

        /// <summary>The roads and bridges of the world, which vehicles keep to.</summary>
        public RoadsManager Roads { get; }

        /// <summary>
        /// The player holds the proto's build tool over the tile: its preview stands there and every placement
        /// validator is asked about it. Returns the first refusal's message, or null when it can be built.
        /// </summary>
        public string Hover(EntityProto proto, Tile2i at)
        {
            if (!(proto is ILayoutEntityProto layout)) return null;
            if (m_preview.Proto != layout) m_preview.Initialize(layout);
            return Validate(layout, at);
        }

        /// <summary>Before a build: every placement validator is asked (a refusal stops the build with its message), then placing ends.</summary>
        private void CheckPlacement(EntityProto proto, Tile2i at, Direction90 rotation)
        {
            string refusal = proto is ILayoutEntityProto layout ? Validate(layout, at, rotation) : null;
            if (refusal != null) throw new InvalidOperationException(refusal);
            if (m_preview.Proto != null) m_preview.DestroyAndReturnToPool();
        }

        private string Validate(ILayoutEntityProto proto, Tile2i at, Direction90 rotation = default)
        {
            var request = new LayoutEntityAddRequest(proto, new Tile3i(at.X, at.Y, 0), new ReadOnlyArray<OccupiedTileRelative>(proto.Layout.GetOccupiedTilesAroundCenter()
                .Select(t => new OccupiedTileRelative(rotation.Rotate(t.RelCoord), t.FromHeightRel, t.ToHeightRelExcl, t.VehicleSurfaceHeight, t.IsVehicleSurface)).ToArray()));
            // The validators are the mods' and the game's services, there once the mods are loaded.
            var validators = Resolver?.ResolveAll<IEntityAdditionValidator<LayoutEntityAddRequest>>() ?? Enumerable.Empty<IEntityAdditionValidator<LayoutEntityAddRequest>>();
            foreach (var validator in validators.OrderBy(v => v.Priority))
            {
                EntityValidationResult result = validator.CanAdd(request);
                if (result.IsError) return result.ErrorMessage.TranslatedString;
            }
            return null;
        }

        /// <summary>A road piece's view stands on its tile; a bridge piece's carries the deck's collider, named after its proto.</summary>
        private static EntityMb CreateRoadView(RoadEntity piece)
        {
            var go = new GameObject(piece.Prototype.Id.Value);
            go.transform.position = piece.CenterTile.ToGroundCenterVector3();
            if (piece is BridgeRoadEntity)
            {
                var deck = go.AddComponent<BoxCollider>();
                deck.size = new Vector3(1f, 0.25f, 1f);
                deck.center = new Vector3(0f, -0.125f, 0f);
            }
            return go.AddComponent<EntityMb>();
        }
    }
}
