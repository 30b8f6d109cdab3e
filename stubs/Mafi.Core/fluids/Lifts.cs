// Stand-in for the host game's lifts (namespace Mafi.Core.Factory.Lifts) and what their protos take: animation params, proto params, toolbar entries of categories, colors.
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace Mafi
{
    public static partial class Make
    {
        public static KeyValuePair<TKey, TValue> Kvp<TKey, TValue>(TKey key, TValue value) => new KeyValuePair<TKey, TValue>(key, value);
    }

    public readonly partial struct ColorRgba
    {
        public static readonly ColorRgba White = new ColorRgba(255, 255, 255);
    }
}

namespace Mafi.Core.Prototypes
{
    /// <summary>An extra setting a proto carries.</summary>
    public partial interface IProtoParam { }

    public partial class Proto
    {
        private readonly List<IProtoParam> m_params = new List<IProtoParam>();
        public IReadOnlyList<IProtoParam> Params => m_params;

        public Proto AddParam(IProtoParam param)
        {
            m_params.Add(param);
            return this;
        }
    }

    /// <summary>Shows the proto in the toolbar as one entry with the given proto.</summary>
    public partial class CombineUnderProtoParam : IProtoParam
    {
        public CombineUnderProtoParam(Proto combineUnder) { CombineUnder = combineUnder; }
        public Proto CombineUnder { get; }
    }
}

namespace Mafi.Core.Gfx
{
    public partial class ToolbarIconSizeParam : IProtoParam
    {
        public static readonly ToolbarIconSizeParam LARGE = new ToolbarIconSizeParam(2);
        public ToolbarIconSizeParam(int size) { Size = size; }
        public int Size { get; }
    }
}

namespace Mafi.Core.Mods
{
    public partial class ProtoRegistrator
    {
        /// <summary>A toolbar entry for each of the categories, which must be registered.</summary>
        public ImmutableArray<ToolbarEntryData> GetCategoriesProtos(params Proto.ID[] categories) =>
            categories.Select(id => new ToolbarEntryData(PrototypesDb.GetOrThrow<ToolbarCategoryProto>(id))).ToImmutableArray();
    }
}

namespace Mafi.Core.Entities.Animations
{
    public abstract partial class AnimationParams { }

    /// <summary>Plays the entity's animation in a loop at the given speed.</summary>
    public partial class LoopAnimationParams : AnimationParams
    {
        public LoopAnimationParams(Percent speed, bool isReversed, string stateName)
        {
            Speed = speed;
            IsReversed = isReversed;
            StateName = stateName;
        }

        public Percent Speed { get; }
        public bool IsReversed { get; }
        public string StateName { get; }
    }
}

namespace Mafi.Core.Factory.Lifts
{
    /// <summary>Moves products of one port shape up or down by HeightDelta tiles.</summary>
    public partial class LiftProto : LayoutEntityProto
    {
        public LiftProto(StaticEntityProto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Electricity electricityConsumed,
            IoPortShapeProto portsShape, ImmutableArray<AnimationParams> animationParams, ThicknessTilesI heightDelta,
            ThicknessTilesI minHeight, PartialQuantity maxThroughputPerTick, Gfx graphics)
            : base(id, strings, layout, costs, graphics)
        {
            ElectricityConsumed = electricityConsumed;
            PortsShape = portsShape;
            AnimationParams = animationParams;
            HeightDelta = heightDelta;
            MinHeight = minHeight;
            MaxThroughputPerTick = maxThroughputPerTick;
        }

        public Electricity ElectricityConsumed { get; }
        public IoPortShapeProto PortsShape { get; }
        public ImmutableArray<AnimationParams> AnimationParams { get; }
        public ThicknessTilesI HeightDelta { get; }
        public ThicknessTilesI MinHeight { get; }
        public PartialQuantity MaxThroughputPerTick { get; }

        public new partial class Gfx : LayoutEntityProto.Gfx
        {
            public Gfx(string prefabPath, string inputIcon, string outputIcon, object portsGfx, Option<string> customIconPath,
                ColorRgba color, bool useSemiInstancedRendering, object soundParams, ImmutableArray<ToolbarEntryData> categories,
                bool hideInToolbar, bool disableBlueprints, object customInfo, object instancedData, ImmutableArray<string> iconRotations,
                int iconSize, bool isSmall)
                : base(prefabPath, customIconPath, categories)
            {
                InputIcon = inputIcon;
                OutputIcon = outputIcon;
                PortsGfx = portsGfx;
                Color = color;
                UseSemiInstancedRendering = useSemiInstancedRendering;
                SoundParams = soundParams;
                HideInToolbar = hideInToolbar;
                DisableBlueprints = disableBlueprints;
                CustomInfo = customInfo;
                InstancedData = instancedData;
                IconRotations = iconRotations;
                IconSize = iconSize;
                IsSmall = isSmall;
            }

            public string InputIcon { get; }
            public string OutputIcon { get; }
            public object PortsGfx { get; }
            public ColorRgba Color { get; }
            public bool UseSemiInstancedRendering { get; }
            public object SoundParams { get; }
            public bool HideInToolbar { get; }
            public bool DisableBlueprints { get; }
            public object CustomInfo { get; }
            public object InstancedData { get; }
            public ImmutableArray<string> IconRotations { get; }
            public int IconSize { get; }
            public bool IsSmall { get; }
        }
    }
}
