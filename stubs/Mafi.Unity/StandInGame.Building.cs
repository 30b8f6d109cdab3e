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
        /// tile, the path leaves it (or comes into it) straight away from that port, at that port's
        /// height; in between it goes along X, then along Y. Its ends face out along the path and
        /// join the ports that face them.
        /// </summary>
        public Transport Build(TransportProto proto, Tile2i from, Tile2i to)
        {
            var waypoints = new List<Tile3f>();
            IoPort startPort = PortPointingAt(from), endPort = PortPointingAt(to);
            int x = from.X, y = from.Y, z = startPort?.Position.Z ?? 0;
            void Add() => waypoints.Add(new Tile3f(Fix32.FromInt(x), Fix32.FromInt(y), Fix32.FromInt(z)));
            void GoTo(Tile2i tile)
            {
                while (x != tile.X) { x += Math.Sign(tile.X - x); Add(); }
                while (y != tile.Y) { y += Math.Sign(tile.Y - y); Add(); }
            }
            Add();
            if (startPort != null) GoTo(from + Step(startPort));
            GoTo(endPort != null ? to + Step(endPort) : to);
            z = endPort?.Position.Z ?? z;
            GoTo(to);
            Transport transport = NewTransport(proto, new TransportTrajectory(waypoints.ToImmutableArray()), default);
            AddToWorld(transport);
            return transport;
        }

        /// <summary>A constructed transport along the trajectory, with the id (default: a new one); its centre is its first waypoint.</summary>
        private Transport NewTransport(TransportProto proto, TransportTrajectory trajectory, EntityId id)
        {
            Tile3f first = trajectory.Waypoints[0];
            var transport = new Transport(id, proto, trajectory, Resolver.Resolve<IProductsManager>());
            transport.CenterTile = new Tile3i(first.X.ToIntRounded(), first.Y.ToIntRounded(), first.Z.ToIntRounded());
            transport.IsConstructed = true;
            return transport;
        }

        /// <summary>The free port that points at the tile (at any height), if any.</summary>
        private IoPort PortPointingAt(Tile2i tile)
        {
            foreach (IEntityWithPorts entity in EntitiesManager.GetAllEntitiesOfType<IEntityWithPorts>())
                foreach (IoPort port in entity.Ports)
                    if (!port.IsConnected && port.ExpectedConnectedPortCoord.Xy == tile) return port;
            return null;
        }

        private static RelTile2i Step(IoPort port) => new RelTile2i(port.Direction.ToTileDirection().X, port.Direction.ToTileDirection().Y);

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
                        AskPortProducts(port, facing);
                        break;
                    }
                }
            }
        }
    }
}
