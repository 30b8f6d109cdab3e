// Stand-in for the host game's proto kinds used across the mod: products, research, toolbar categories, recipes and machines.
using System;
using System.Collections.Generic;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    public partial class ProductProto : Proto
    {
        public new readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID o) => Value == o.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public ProductProto(Proto.ID id, Str strings) : base(id, strings) { }
        public new ID Id => new ID(base.Id.Value);
    }
}

namespace Mafi.Core.Research
{
    public partial class ResearchNodeProto : Proto
    {
        public new readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID o) => Value == o.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public ResearchNodeProto(Proto.ID id, Str strings) : base(id, strings) { }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public enum AllSubcategoryPolicy { Disabled, Enabled, EnabledAndDefault }

    public partial class ToolbarCategoryProto : Proto
    {
        /// <summary>
        /// In this stub the hiddenIn argument is dropped, so no category is ever hidden anywhere,
        /// while the game's ToolbarCategoryProto keeps the ids of the places where the category is
        /// hidden.
        /// </summary>
        public ToolbarCategoryProto(Proto.ID id, Str strings, float order, string iconPath, bool isTransportBuildAllowed,
            string shortcutId, AllSubcategoryPolicy? allSubcategoryPolicy, ImmutableArray<Proto.ID>? hiddenIn, ToolbarCategoryProto parent)
            : base(id, strings)
        {
            Order = order;
            IconPath = iconPath;
            IsTransportBuildAllowed = isTransportBuildAllowed;
            ShortcutId = shortcutId;
            AllSubcategory = allSubcategoryPolicy;
            Parent = parent;
        }

        public float Order { get; }
        public string IconPath { get; }
        public bool IsTransportBuildAllowed { get; }
        public string ShortcutId { get; }
        public AllSubcategoryPolicy? AllSubcategory { get; }
        public Option<ToolbarCategoryProto> Parent { get; }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    using Mafi.Core.Factory.Machines;
    using Mafi.Core.Mods;

    public partial class RecipeProto : Proto
    {
        public new readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID o) => Value == o.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public RecipeProto(Proto.ID id, Str strings) : base(id, strings) { }

        public Option<MachineProto> Machine { get; private set; }
        public Duration Duration { get; private set; }

        /// <summary>Binds the recipe to the machine that runs it, with its duration.</summary>
        public RecipeProto BindTo(MachineProto machine, Duration duration, int quantityMultiplier = 1)
        {
            Machine = machine;
            Duration = duration * quantityMultiplier;
            machine.Recipes.Add(this);
            return this;
        }
    }

    public partial class RecipeProtoBuilder
    {
        private readonly ProtoRegistrator m_registrator;
        public RecipeProtoBuilder(ProtoRegistrator registrator) { m_registrator = registrator; }

        public State Start(RecipeProto.ID id) => new State(m_registrator, id);

        public partial class State
        {
            private readonly ProtoRegistrator m_registrator;
            private readonly RecipeProto.ID m_id;
            internal State(ProtoRegistrator registrator, RecipeProto.ID id) { m_registrator = registrator; m_id = id; }

            public RecipeProto BuildAndAdd()
            {
                var proto = new RecipeProto(m_id, Proto.CreateStr(m_id, m_id.Value));
                Fill(proto);
                return m_registrator.PrototypesDb.Add(proto);
            }

            partial void Fill(RecipeProto proto);
        }
    }
}

namespace Mafi.Core.Mods
{
    public partial class ProtoRegistrator
    {
        private Factory.Recipes.RecipeProtoBuilder m_recipeProtoBuilder;
        public Factory.Recipes.RecipeProtoBuilder RecipeProtoBuilder => m_recipeProtoBuilder ??= new Factory.Recipes.RecipeProtoBuilder(this);
    }
}
