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
        /// The player lays a belt or pipe from one tile to another. Each end leaves along the axis of
        /// the port that faces it (X when none does), turning once or twice on the way; its ends face
        /// out along the path and join the ports that face them.
        /// </summary>
        public Transport Build(TransportProto proto, Tile2i from, Tile2i to)
        {
            bool startAlongX = LeavesAlongX(from), endAlongX = LeavesAlongX(to);
            var waypoints = new List<Tile3f>();
            int x = from.X, y = from.Y;
            void Add() => waypoints.Add(new Tile3f(Fix32.FromInt(x), Fix32.FromInt(y), Fix32.Zero));
            void GoX(int toX) { while (x != toX) { x += Math.Sign(toX - x); Add(); } }
            void GoY(int toY) { while (y != toY) { y += Math.Sign(toY - y); Add(); } }
            Add();
            if (startAlongX && endAlongX) { GoX((from.X + to.X) / 2); GoY(to.Y); GoX(to.X); }
            else if (startAlongX) { GoX(to.X); GoY(to.Y); }
            else if (endAlongX) { GoY(to.Y); GoX(to.X); }
            else { GoY((from.Y + to.Y) / 2); GoX(to.X); GoY(to.Y); }
            var transport = new Transport(default, proto, new TransportTrajectory(waypoints.ToImmutableArray()), Resolver.Resolve<IProductsManager>());
            transport.CenterTile = new Tile3i(from.X, from.Y, 0);
            transport.IsConstructed = true;
            EntitiesManager.AddEntity(transport);
            JoinPorts(transport);
            return transport;
        }

        /// <summary>Whether the port that points at the tile, if any, points along X.</summary>
        private bool LeavesAlongX(Tile2i tile)
        {
            var at = new Tile3i(tile.X, tile.Y, 0);
            foreach (IEntityWithPorts entity in EntitiesManager.GetAllEntitiesOfType<IEntityWithPorts>())
                foreach (IoPort port in entity.Ports)
                    if (port.ExpectedConnectedPortCoord == at) return port.Direction.ToTileDirection().X != 0;
            return true;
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
