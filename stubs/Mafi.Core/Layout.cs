// Stand-in for the host game's building layouts (namespace Mafi.Core.Entities.Static.Layout): the text layout parser and the layout entity protos.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities.Static.Layout
{
    [Flags]
    public enum LayoutTileConstraint { None = 0, FastDiffHeight = 1, Ground = 2, Ocean = 4 }

    public readonly partial struct ThicknessIRange
    {
        public readonly int From, To;
        public ThicknessIRange(int from, int to) { From = from; To = to; }
    }

    /// <summary>What one layout token occupies: heights from and to (relative to the base), and an optional vehicle surface.</summary>
    public partial class LayoutTokenSpec
    {
        public LayoutTokenSpec(int heightFrom, int heightToExcl, LayoutTileConstraint constraint = LayoutTileConstraint.None,
            int? terrainSurfaceHeight = null, int? minTerrainHeight = null, int? maxTerrainHeight = null, Fix32? vehicleSurfaceHeight = null)
        {
            HeightFrom = heightFrom;
            HeightToExcl = heightToExcl;
            Constraint = constraint;
            TerrainSurfaceHeight = terrainSurfaceHeight;
            MinTerrainHeight = minTerrainHeight;
            MaxTerrainHeight = maxTerrainHeight;
            VehicleSurfaceHeight = vehicleSurfaceHeight;
        }

        public int HeightFrom { get; }
        public int HeightToExcl { get; }
        public LayoutTileConstraint Constraint { get; }
        public int? TerrainSurfaceHeight { get; }
        public int? MinTerrainHeight { get; }
        public int? MaxTerrainHeight { get; }
        public Fix32? VehicleSurfaceHeight { get; }
        public bool HasVehicleSurface => VehicleSurfaceHeight.HasValue;
    }

    /// <summary>A 3-character token of the mod's own; a '0' in it stands for any digit, handed to the spec function as the height.</summary>
    public partial class CustomLayoutToken
    {
        public CustomLayoutToken(string token, Func<EntityLayoutParams, int, LayoutTokenSpec> spec)
        {
            Token = token;
            Spec = spec;
        }

        public string Token { get; }
        public Func<EntityLayoutParams, int, LayoutTokenSpec> Spec { get; }

        internal bool TryMatch(string text, out int height)
        {
            height = 0;
            if (text.Length != Token.Length) return false;
            for (int i = 0; i < text.Length; i++)
            {
                if (Token[i] == '0' && char.IsDigit(text[i])) { height = height * 10 + (text[i] - '0'); continue; }
                if (Token[i] != text[i]) return false;
            }
            return true;
        }
    }

    /// <summary>Parameters of a layout. The parameters marked "not read" are accepted for the callers and have no effect here.</summary>
    public partial class EntityLayoutParams
    {
        public EntityLayoutParams(
            Func<LayoutTokenSpec, bool> vehicleSurfaceTiles = null,
            IEnumerable<CustomLayoutToken> customTokens = null,
            bool hardenedFloor = false,
            Proto.ID? requiredTerrainSurface = null,
            object notRead5 = null,
            object notRead6 = null,
            object notRead7 = null,
            object notRead8 = null,
            ThicknessIRange? allowedPortHeights = null,
            Option<IEnumerable<KeyValuePair<char, int>>> customPortHeights = default,
            bool notRead11 = false,
            object notRead12 = null,
            object notRead13 = null)
        {
            VehicleSurfaceTiles = vehicleSurfaceTiles;
            CustomTokens = customTokens?.ToArray() ?? new CustomLayoutToken[0];
            HardenedFloor = hardenedFloor;
            RequiredTerrainSurface = requiredTerrainSurface;
            AllowedPortHeights = allowedPortHeights;
            CustomPortHeights = customPortHeights.HasValue ? customPortHeights.Value.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<char, int>();
        }

        public static readonly EntityLayoutParams Default = new EntityLayoutParams();
        public Func<LayoutTokenSpec, bool> VehicleSurfaceTiles { get; }
        public IReadOnlyList<CustomLayoutToken> CustomTokens { get; }
        public bool HardenedFloor { get; }
        public Proto.ID? RequiredTerrainSurface { get; }
        public ThicknessIRange? AllowedPortHeights { get; }
        public IReadOnlyDictionary<char, int> CustomPortHeights { get; }
    }

    public readonly partial struct OccupiedTileRelative
    {
        public readonly RelTile2i RelCoord;
        public readonly int FromHeightRel;
        public readonly int ToHeightRelExcl;
        public readonly Fix32? VehicleSurfaceHeight;
        public readonly bool IsVehicleSurface;

        public OccupiedTileRelative(RelTile2i relCoord, int fromHeightRel, int toHeightRelExcl, Fix32? vehicleSurfaceHeight, bool isVehicleSurface)
        {
            RelCoord = relCoord;
            FromHeightRel = fromHeightRel;
            ToHeightRelExcl = toHeightRelExcl;
            VehicleSurfaceHeight = vehicleSurfaceHeight;
            IsVehicleSurface = isVehicleSurface;
        }
    }

    /// <summary>A port of a layout: its name letter, tile, outward direction, flow and shape.</summary>
    public partial class IoPortTemplate
    {
        public IoPortTemplate(char name, RelTile3i relativePosition, RelTile2i direction, IoPortType type, IoPortShapeProto shape)
        {
            Name = name;
            RelativePosition = relativePosition;
            Direction = direction;
            Type = type;
            Shape = shape;
        }

        public char Name { get; }
        public RelTile3i RelativePosition { get; }
        /// <summary>Unit step from the building out through the port.</summary>
        public RelTile2i Direction { get; }
        public IoPortType Type { get; }
        public IoPortShapeProto Shape { get; }
    }

    public partial class EntityLayout
    {
        public EntityLayout(string[] source, ImmutableArray<OccupiedTileRelative> occupiedTiles, ImmutableArray<IoPortTemplate> ports, int width, int height)
        {
            SourceLines = source;
            OccupiedTiles = occupiedTiles;
            Ports = ports;
            LayoutSize = new RelTile2i(width, height);
        }

        public string[] SourceLines { get; }
        public ImmutableArray<OccupiedTileRelative> OccupiedTiles { get; }
        public ImmutableArray<IoPortTemplate> Ports { get; }
        public RelTile2i LayoutSize { get; }
    }

    /// <summary>
    /// Parses text layouts. Each row is a run of 3-character tokens; the first row is the far side
    /// (highest Y). Tokens: "   " nothing; " * " a flat tile of the building; "[n]" a tile n high; "_n_" a tile n high with a
    /// vehicle surface on top; a custom token; or a port: a name letter, a shape character and an
    /// arrow (&lt; &gt; ^ v, or + for both ways) in either order. An arrow pointing into the building
    /// makes an input, one pointing out an output.
    /// </summary>
    public partial class LayoutParser
    {
        private readonly ProtosDb m_protosDb;
        public LayoutParser(ProtosDb protosDb) { m_protosDb = protosDb; }

        private static readonly string ARROWS = "<>^v+";

        public EntityLayout ParseLayoutOrThrow(EntityLayoutParams layoutParams, params string[] rows)
        {
            layoutParams ??= EntityLayoutParams.Default;
            if (rows == null || rows.Length == 0) throw new FormatException("Empty layout.");
            int width = rows.Max(r => r.Length);
            if (rows.Any(r => r.Length % 3 != 0)) throw new FormatException("Every layout row must be a run of 3-character tokens.");
            width /= 3;
            int height = rows.Length;
            var tiles = new Dictionary<RelTile2i, OccupiedTileRelative>();
            var portTokens = new List<(RelTile2i at, string token)>();
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c * 3 < rows[r].Length; c++)
                {
                    string t = rows[r].Substring(c * 3, 3);
                    var at = new RelTile2i(c, height - 1 - r);
                    if (t == "   ") continue;
                    LayoutTokenSpec spec = TokenSpec(layoutParams, t);
                    if (spec != null)
                    {
                        bool surface = spec.HasVehicleSurface || (layoutParams.VehicleSurfaceTiles?.Invoke(spec) ?? false);
                        tiles[at] = new OccupiedTileRelative(at, spec.HeightFrom, spec.HeightToExcl, spec.VehicleSurfaceHeight, surface);
                        continue;
                    }
                    if (t.Count(ch => ARROWS.IndexOf(ch) >= 0) == 1 && t.Count(char.IsLetter) >= 1) { portTokens.Add((at, t)); continue; }
                    throw new FormatException($"Unknown layout token '{t}' in row {r}.");
                }
            }

            var ports = new List<IoPortTemplate>();
            foreach (var (at, token) in portTokens)
            {
                char arrow = token.First(ch => ARROWS.IndexOf(ch) >= 0);
                int arrowIdx = token.IndexOf(arrow);
                // The name is the letter at the end opposite the arrow; what remains is the shape.
                int nameIdx = arrowIdx == 0 ? 2 : arrowIdx == 2 ? 0 : -1;
                if (nameIdx < 0 || !char.IsLetter(token[nameIdx])) throw new FormatException($"Bad port token '{token}'.");
                char name = token[nameIdx];
                char shapeChar = token[1];
                IoPortShapeProto shape = m_protosDb.All<IoPortShapeProto>().FirstOrDefault(s => s.LayoutChar == shapeChar)
                    ?? throw new FormatException($"No port shape uses '{shapeChar}' (token '{token}').");
                RelTile2i outward = FindOutward(tiles, at, arrow) ?? throw new FormatException($"Port '{token}' touches no tile of the building.");
                IoPortType type = arrow == '+' ? IoPortType.Any
                    : ArrowStep(arrow) == outward ? IoPortType.Output : IoPortType.Input;
                int portHeight = layoutParams.CustomPortHeights.TryGetValue(name, out int h) ? h : 0;
                ports.Add(new IoPortTemplate(name, new RelTile3i(at.X, at.Y, portHeight), outward, type, shape));
            }

            if (tiles.Count == 0) throw new FormatException("A layout needs at least one occupied tile.");
            return new EntityLayout(rows, tiles.Values.ToImmutableArray(), ports.ToImmutableArray(), width, height);
        }

        private static LayoutTokenSpec TokenSpec(EntityLayoutParams p, string t)
        {
            foreach (CustomLayoutToken custom in p.CustomTokens)
                if (custom.TryMatch(t, out int h)) return custom.Spec(p, h);
            if (t == " * ") return new LayoutTokenSpec(0, 0);
            if (t[0] == '[' && t[2] == ']' && char.IsDigit(t[1])) return new LayoutTokenSpec(0, t[1] - '0');
            if (t[0] == '_' && t[2] == '_' && char.IsDigit(t[1])) return new LayoutTokenSpec(0, t[1] - '0', vehicleSurfaceHeight: Fix32.FromInt(t[1] - '0'));
            return null;
        }

        private static RelTile2i ArrowStep(char arrow) => arrow switch
        {
            '<' => new RelTile2i(-1, 0),
            '>' => new RelTile2i(1, 0),
            '^' => new RelTile2i(0, 1),
            _ => new RelTile2i(0, -1),
        };

        /// <summary>
        /// The step from the building out through the port: along the arrow's axis (any axis for
        /// '+'), with a building tile behind the port and, preferably, none in front of it.
        /// </summary>
        private static RelTile2i? FindOutward(Dictionary<RelTile2i, OccupiedTileRelative> tiles, RelTile2i at, char arrow)
        {
            var steps = arrow == '<' || arrow == '>' ? new[] { new RelTile2i(1, 0), new RelTile2i(-1, 0) }
                : arrow == '^' || arrow == 'v' ? new[] { new RelTile2i(0, 1), new RelTile2i(0, -1) }
                : new[] { new RelTile2i(1, 0), new RelTile2i(-1, 0), new RelTile2i(0, 1), new RelTile2i(0, -1) };
            RelTile2i? fallback = null;
            foreach (RelTile2i step in steps)
            {
                if (!tiles.ContainsKey(new RelTile2i(at.X - step.X, at.Y - step.Y))) continue;
                if (!tiles.ContainsKey(new RelTile2i(at.X + step.X, at.Y + step.Y))) return step;
                fallback ??= step;
            }
            return fallback;
        }
    }

    public partial interface ILayoutEntityProto : IProto
    {
        EntityLayout Layout { get; }
    }

    public partial class LayoutEntityProto : StaticEntityProto, ILayoutEntityProto
    {
        public partial class Gfx
        {
            public Gfx(string prefabPath, Option<string> customIconPath = default, ImmutableArray<ToolbarEntryData>? categories = null)
            {
                PrefabPath = prefabPath;
                CustomIconPath = customIconPath;
                Categories = categories ?? ImmutableArray<ToolbarEntryData>.Empty;
            }

            public string PrefabPath { get; }
            public Option<string> CustomIconPath { get; }
            public ImmutableArray<ToolbarEntryData> Categories { get; }
        }

        public LayoutEntityProto(Proto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings)
        {
            Layout = layout;
            Costs = costs;
            Graphics = graphics;
        }

        public EntityLayout Layout { get; }
        public EntityCosts Costs { get; }
        public Gfx Graphics;
    }

    public readonly partial struct ToolbarEntryData
    {
        public readonly ToolbarCategoryProto Category;
        public readonly float Order;
        public ToolbarEntryData(ToolbarCategoryProto category, float order = 0f) { Category = category; Order = order; }
    }
}

namespace Mafi.Core.Ports.Io
{
    public enum IoPortType { Input, Output, Any }

    /// <summary>The kind of a port (pipe, conveyor, ...), written in layouts as its character.</summary>
    public partial class IoPortShapeProto : Proto
    {
        public IoPortShapeProto(Proto.ID id, Str strings, char layoutChar) : base(id, strings) { LayoutChar = layoutChar; }
        public char LayoutChar { get; }
    }
}
