// Stand-in for the game's building of transports and its joining of ports: a belt or pipe laid between two tiles, and each new entity's ports linked to the facing ports of its neighbours.
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace StandIn
{
    public partial class StandInGame
    {
        /// <summary>
        /// The player lays a belt or pipe from one tile to another. Where a port points at an end
        /// tile, the path leaves it (or comes into it) straight away from that port; in between it
        /// goes along X, then along Y. Its ends face out along the path and join the ports that face them.
        /// </summary>
        public Transport Build(TransportProto proto, Tile2i from, Tile2i to)
        {
            var waypoints = new List<Tile3f>();
            int x = from.X, y = from.Y;
            void Add() => waypoints.Add(new Tile3f(Fix32.FromInt(x), Fix32.FromInt(y), Fix32.Zero));
            void GoTo(Tile2i tile)
            {
                while (x != tile.X) { x += Math.Sign(tile.X - x); Add(); }
                while (y != tile.Y) { y += Math.Sign(tile.Y - y); Add(); }
            }
            Add();
            RelTile3i? startPort = PortPointingAt(from), endPort = PortPointingAt(to);
            if (startPort.HasValue) GoTo(new Tile2i(from.X + startPort.Value.X, from.Y + startPort.Value.Y));
            GoTo(endPort.HasValue ? new Tile2i(to.X + endPort.Value.X, to.Y + endPort.Value.Y) : to);
            GoTo(to);
            var transport = new Transport(default, proto, new TransportTrajectory(waypoints.ToImmutableArray()), Resolver.Resolve<IProductsManager>());
            transport.CenterTile = new Tile3i(from.X, from.Y, 0);
            transport.IsConstructed = true;
            EntitiesManager.AddEntity(transport);
            JoinPorts(transport);
            return transport;
        }

        /// <summary>The outward step of the port that points at the tile, if any.</summary>
        private RelTile3i? PortPointingAt(Tile2i tile)
        {
            var at = new Tile3i(tile.X, tile.Y, 0);
            foreach (IEntityWithPorts entity in EntitiesManager.GetAllEntitiesOfType<IEntityWithPorts>())
                foreach (IoPort port in entity.Ports)
                    if (!port.IsConnected && port.ExpectedConnectedPortCoord == at) return port.Direction.ToTileDirection();
            return null;
        }

        /// <summary>Links each free port of the new entity to a free port of another entity that faces it: same shape, each one's ExpectedConnectedPortCoord at the other's tile, not two inputs or two outputs.</summary>
        private void JoinPorts(IEntityWithPorts entity)
        {
            foreach (IoPort port in entity.Ports)
            {
                foreach (IEntityWithPorts other in EntitiesManager.GetAllEntitiesOfType<IEntityWithPorts>())
                {
                    if (port.IsConnected) break;
                    if (other == entity) continue;
                    foreach (IoPort facing in other.Ports)
                    {
                        if (facing.IsConnected || facing.ShapePrototype != port.ShapePrototype) continue;
                        if (!facing.ExpectedConnectedPortCoord.Equals(port.Position) || !port.ExpectedConnectedPortCoord.Equals(facing.Position)) continue;
                        if (facing.Type != IoPortType.Any && facing.Type == port.Type) continue;
                        port.ConnectTo(facing);
                        break;
                    }
                }
            }
        }
    }
}
