// Stand-in for the base game's transports that the mod names through Mafi.Base.Ids.Transports.
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;

namespace Mafi.Base
{
    public partial class BaseData
    {
        /// <summary>
        /// Adds a pipe and a conveyor proto to the registrator's database, the conveyor under a
        /// string ID. Each looks up its port shape with GetOrThrow, so the pipe and loose material
        /// conveyor shapes must be registered before this runs.
        /// </summary>
        partial void RegisterTransports(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            db.Add(new TransportProto(Ids.Transports.PipeT4, Proto.CreateStr(Ids.Transports.PipeT4, "Pipe T4"),
                new ThicknessTilesF(Fix32.Half), new Quantity(4), 1.Tiles(), 0.5.Tiles(), new RelTile1i(1), true, false,
                Option<TerrainTileSurfaceProto>.None, new ThicknessTilesI(2), db.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.Pipe),
                Electricity.Zero, Percent.Fifty, false, true, Costs.Build.CP3(1).MaintenanceT1(1).MapToEntityCosts(registrator),
                Duration.FromSec(1),
                new TransportProto.Gfx(null, true, "Assets/Base/Transports/Pipes/PipeT4.mat", 1f, true, null, null,
                    "Assets/Base/Transports/Pipes/PipeT4Vertical.prefab", null, 0f, null, 0.4f, 1f, true,
                    "Assets/Unity/Generated/Icons/Transport/PipeT4.png", true, 2, null, false)));
            var conveyorT3 = new StaticEntityProto.ID("LooseMaterialConveyorT3");
            db.Add(new TransportProto(conveyorT3, Proto.CreateStr(conveyorT3, "Conveyor T3"),
                new ThicknessTilesF(Fix32.Half), new Quantity(4), 1.Tiles(), 0.5.Tiles(), new RelTile1i(1), true, false,
                Option<TerrainTileSurfaceProto>.None, new ThicknessTilesI(2), db.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.LooseMaterialConveyor),
                Electricity.Zero, Percent.Fifty, false, true, Costs.Build.CP2(1).MaintenanceT1(1).MapToEntityCosts(registrator),
                Duration.FromSec(1),
                new TransportProto.Gfx(null, true, "Assets/Base/Transports/Conveyors/ConveyorT3.mat", 1f, true, null, null,
                    "Assets/Base/Transports/Conveyors/ConveyorT3Vertical.prefab", null, 0f, null, 0.4f, 1f, true,
                    "Assets/Unity/Generated/Icons/Transport/LooseMaterialConveyorT3.png", true, 2, null, false)));
        }
    }
}
