/*
 * Adds a machine that takes in depleted steam and gives out the same amount of water, the recipe
 * that does this, and a research node that unlocks both. All three are registered through one
 * ProtoRegistrator in a single call. The machine proto is built first because the recipe is
 * attached to it. The research node comes last and finds both by ID. The node's parent is the
 * vanilla ResearchLab2 node, which is looked up in the prototypes database, so the base game's
 * protos must already be registered when RegisterData runs.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace GameplayPP
{
    /// <summary>
    /// Registers the District Heater, which takes depleted steam to warm settlements and gives the
    /// condensed water back, its recipe, and the District Heating research node (parent of the Steam
    /// Heater's).
    /// </summary>
    public class DistrictHeatingData : IModData
    {
        /// <summary>
        /// The research node in RegisterData unlocks the machine by this ID and the recipe by the
        /// next, so each must be the same ID the proto itself is registered under.
        /// </summary>
        public static readonly MachineProto.ID DistrictHeaterId = new MachineProto.ID("DistrictHeater");
        public static readonly RecipeProto.ID DistrictHeaterRecipeId = new RecipeProto.ID("Recipe_DistrictHeater_Steam");
        public static readonly ResearchNodeProto.ID DistrictHeatingResearchId = new ResearchNodeProto.ID("GameplayPP_DistrictHeating");

        /// <summary>
        /// The order of the steps matters. The machine is built first because the recipe setup
        /// takes the returned heater proto. The research node is built last so that both protos it
        /// unlocks exist by then.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator)
        {
            // The same translated text is used for the machine's description and for the research
            // node's description, so changing it here changes both.
            string description = ModTranslation.Get("Uses depleted steam to warm your settlements. Pipe depleted steam in, pipe the condensed water out.");
            // The body is four rows of four "[3]" tiles. The two middle rows end in ports: "<@S"
            // has its arrow pointing into the building and ">@W" points out. S and W are the port
            // names that the recipe binds its depleted-steam input and water output to, so
            // renaming a port here means renaming it in the recipe too.
            MachineProto heater = registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("District Heater"), DistrictHeaterId, "name of a machine")
                .Description(description, "short description of a machine")
                .SetCost(Costs.Build.CP2(40).Steel(40), false)
                .SetCategories(BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.OtherSubId))
                .SetLayout(
                    "[3][3][3][3]   ",
                    "[3][3][3][3]<@S",
                    "[3][3][3][3]>@W",
                    "[3][3][3][3]   ")
                .SetPrefabPath("Assets/Base/Settlements/WasteModule.prefab")
                .SetCustomIconPath(BuildingIconPatch.HeaterGenIconPath)
                .BuildAndAdd();

            // One Steam Heater makes 40 depleted steam a minute; one District Heater takes that.
            RecipeCompat.Finish(RecipeCompat.Start(registrator, DistrictHeaterRecipeId, ModTranslation.Get("District heating"), heater)
                .AddInput(40, Ids.Products.SteamDepleted, "S")
                .AddOutput(40, Ids.Products.Water, "W"),
                heater, 60.Seconds());

            // The cost of 15 and the grid position (64, -9) set this node's place in the research
            // tree. GetOrThrow throws if ResearchLab2 is not in the database yet, which stops
            // registration instead of adding a node with no parent.
            registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("District Heating"), DistrictHeatingResearchId, 15, "title of a research node in the research tree")
                .Description(description, "description of a research node in the research tree")
                .SetGridPosition(new Vector2i(64, -9))
                .AddParents(registrator.PrototypesDb.GetOrThrow<ResearchNodeProto>(Ids.Research.ResearchLab2))
                .AddMachineToUnlock(DistrictHeaterId)
                .AddRecipeToUnlock(DistrictHeaterRecipeId)
                .BuildAndAdd();
        }
    }
}
