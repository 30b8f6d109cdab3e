/*
 * Rebuilds a road GraphTerrainConnection with a different lane type, copying its other values from
 * an existing one. The constructor is chosen by reflection among those whose first parameter is
 * int: a six-parameter one, which also receives the Direction field value, is preferred over a
 * five-parameter one.
 */
using System.Reflection;
using Mafi.Core.Roads;

namespace GameplayPP
{
    public static class GraphConnectionCompat
    {
        private static bool s_init;
        private static bool s_isNew;
        private static ConstructorInfo s_ctorNew;
        private static ConstructorInfo s_ctorOld;
        private static FieldInfo s_directionField;

        /// <summary>
        /// Scans constructors only on the first call; later calls return at once because s_init
        /// stays true.
        /// </summary>
        private static void Init()
        {
            if (s_init) return;
            var ctors = typeof(GraphTerrainConnection).GetConstructors();
            foreach (var ctor in ctors)
            {
                var pars = ctor.GetParameters();
                if (pars.Length >= 5 && pars[0].ParameterType == typeof(int))
                {
                    if (pars.Length == 6) s_ctorNew = ctor;
                    else if (pars.Length == 5) s_ctorOld = ctor;
                }
            }
            s_isNew = s_ctorNew != null;
            s_directionField = typeof(GraphTerrainConnection).GetField("Direction");
            s_init = true;
        }

        /// <summary>
        /// Arguments go in fixed order: node id, tile, new lane type, IsFromTerrainToRoad, then
        /// Direction (six-parameter form only) and entity. Direction is passed as null when no
        /// public Direction field exists.
        /// </summary>
        public static GraphTerrainConnection Recreate(GraphTerrainConnection src, RoadLaneType newLaneType)
        {
            Init();
            if (s_isNew)
            {
                var dir = s_directionField != null ? s_directionField.GetValue(src) : null;
                return (GraphTerrainConnection)s_ctorNew.Invoke(new object[]
                {
                    src.RoadNodeId, src.TerrainTile, newLaneType,
                    src.IsFromTerrainToRoad, dir, src.Entity
                });
            }
            return (GraphTerrainConnection)s_ctorOld.Invoke(new object[]
            {
                src.RoadNodeId, src.TerrainTile, newLaneType,
                src.IsFromTerrainToRoad, src.Entity
            });
        }
    }
}
