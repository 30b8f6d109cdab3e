// Stand-in for the host game's ore sorting plant proto (namespace Mafi.Core.Buildings.OreSorting): a layout entity with its power costs, batch size and graphics.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.OreSorting
{
    public partial class OreSortingPlantProto : LayoutEntityProto
    {
        public OreSortingPlantProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Quantity checkElectricityCost,
            Quantity extractElectricityCost, Quantity idleElectricityCost, Duration avgDurationForMaxOutput, Quantity numProductsInOneBatch,
            Percent efficencyIncreaseForTreeCuttingCore, Electricity extraPowerForTreeCutting, ImmutableArray<AnimationParams> animationParams, Gfx gfx)
            : base(id, strings, layout, costs, gfx)
        {
            CheckElectricityCost = checkElectricityCost;
            ExtractElectricityCost = extractElectricityCost;
            IdleElectricityCost = idleElectricityCost;
            AvgDurationForMaxOutput = avgDurationForMaxOutput;
            NumProductsInOneBatch = numProductsInOneBatch;
            EfficencyIncreaseForTreeCuttingCore = efficencyIncreaseForTreeCuttingCore;
            ExtraPowerForTreeCutting = extraPowerForTreeCutting;
            AnimationParams = animationParams;
        }

        public Quantity CheckElectricityCost { get; }
        public Quantity ExtractElectricityCost { get; }
        public Quantity IdleElectricityCost { get; }
        public Duration AvgDurationForMaxOutput { get; }
        public Quantity NumProductsInOneBatch { get; }
        public Percent EfficencyIncreaseForTreeCuttingCore { get; }
        public Electricity ExtraPowerForTreeCutting { get; }
        public ImmutableArray<AnimationParams> AnimationParams { get; }

        public new partial class Gfx : LayoutEntityProto.Gfx
        {
            public Gfx(string prefabPath, string anim, LoosePileTextureParams particlesStocking, RelTile3f particlesUnstockOffset,
                Option<string> animationOverride, ColorRgba unloadedParticlesColorTint, bool showBubblesSlowlyWhenWorking,
                ImmutableArray<string>? visualizedLayersOverride, ImmutableArray<ToolbarEntryData>? toolbarTagsForUi, bool hdrp4kLod1Override)
                : base(prefabPath, default, toolbarTagsForUi)
            {
                Anim = anim;
                ParticlesStocking = particlesStocking;
                ParticlesUnstockOffset = particlesUnstockOffset;
                AnimationOverride = animationOverride;
                UnloadedParticlesColorTint = unloadedParticlesColorTint;
                ShowBubblesSlowlyWhenWorking = showBubblesSlowlyWhenWorking;
                VisualizedLayersOverride = visualizedLayersOverride;
                Hdrp4kLod1Override = hdrp4kLod1Override;
            }

            public string Anim { get; }
            public LoosePileTextureParams ParticlesStocking { get; }
            public RelTile3f ParticlesUnstockOffset { get; }
            public Option<string> AnimationOverride { get; }
            public ColorRgba UnloadedParticlesColorTint { get; }
            public bool ShowBubblesSlowlyWhenWorking { get; }
            public ImmutableArray<string>? VisualizedLayersOverride { get; }
            public bool Hdrp4kLod1Override { get; }
        }
    }
}

namespace Mafi.Core.Entities.Animations
{
    public abstract partial class AnimationParams { }
}
