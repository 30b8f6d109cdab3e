/*
 * Registers a custom top-level toolbar category and five subcategories in the prototype database
 * on first use, and hands their ids to building registration code. Both public getters call
 * EnsureCreated before returning an id. Each proto is added only when its id is not already
 * present, so later calls add nothing. The top-level category is fetched or created first because
 * every subcategory needs it as its parent.
 */
using Mafi.Core.Mods;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace GameplayPP
{
    public static class BuildingCategoryHelper
    {
        public static readonly Proto.ID BradelinCategoryId = new Proto.ID("BradelinPP_Toolbar");
        public static readonly Proto.ID PowerSubId = new Proto.ID("BradelinPP_Power");
        public static readonly Proto.ID StorageSubId = new Proto.ID("BradelinPP_Storage");
        public static readonly Proto.ID MachinesSubId = new Proto.ID("BradelinPP_Machines");
        public static readonly Proto.ID TransportSubId = new Proto.ID("BradelinPP_Transport");
        public static readonly Proto.ID OtherSubId = new Proto.ID("BradelinPP_Other");

        /// <summary>
        /// Returns the fixed top-level id only after EnsureCreated has made sure the proto exists
        /// in the database.
        /// </summary>
        public static Proto.ID GetCategoryId(ProtoRegistrator registrator)
        {
            EnsureCreated(registrator);
            return BradelinCategoryId;
        }

        /// <summary>
        /// The id passed in is returned unchanged, even if it is not one of the five ids created
        /// below.
        /// </summary>
        public static Proto.ID GetSubCategory(ProtoRegistrator registrator, Proto.ID subId)
        {
            EnsureCreated(registrator);
            return subId;
        }

        private static void EnsureCreated(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
                        // All six protos share this single icon path.
                        string iconPath = "GameplayPP/Icons/BradelinPP.png";

            ToolbarCategoryProto categoryProto;
            // After this block, categoryProto holds either the existing proto or the newly added
            // one, so it is valid as the parent below.
            if (!db.TryGetProto<ToolbarCategoryProto>(BradelinCategoryId, out categoryProto))
            {
                // The top-level name is fixed English text, while each subcategory name goes
                // through ModTranslation.Get.
                categoryProto = db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(BradelinCategoryId, Proto.CreateStr(BradelinCategoryId, "Bradelin++", null, "toolbar category for Bradelin++ mod buildings"), 125f, iconPath, false, "", AllSubcategoryPolicy.EnabledAndDefault, null, null), false);
            }

            // existingSubProto only receives the TryGetProto output; its value is never read
            // afterwards.
            ToolbarCategoryProto existingSubProto;
            if (!db.TryGetProto<ToolbarCategoryProto>(PowerSubId, out existingSubProto))
            {
                // Each subcategory passes categoryProto as its parent. The float argument rises
                // from 0f to 4f in the order Power, Storage, Machines, Transport, Other.
                db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(PowerSubId, Proto.CreateStr(PowerSubId, ModTranslation.Get("Power"), null, ""), 0f, iconPath, false, "", null, null, categoryProto), false);
            }
            if (!db.TryGetProto<ToolbarCategoryProto>(StorageSubId, out existingSubProto))
            {
                db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(StorageSubId, Proto.CreateStr(StorageSubId, ModTranslation.Get("Storage"), null, ""), 1f, iconPath, false, "", null, null, categoryProto), false);
            }
            if (!db.TryGetProto<ToolbarCategoryProto>(MachinesSubId, out existingSubProto))
            {
                db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(MachinesSubId, Proto.CreateStr(MachinesSubId, ModTranslation.Get("Machines"), null, ""), 2f, iconPath, false, "", null, null, categoryProto), false);
            }
            if (!db.TryGetProto<ToolbarCategoryProto>(TransportSubId, out existingSubProto))
            {
                db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(TransportSubId, Proto.CreateStr(TransportSubId, ModTranslation.Get("Transport"), null, ""), 3f, iconPath, false, "", null, null, categoryProto), false);
            }
            if (!db.TryGetProto<ToolbarCategoryProto>(OtherSubId, out existingSubProto))
            {
                // Each of the five checks stands alone, so a subcategory that is missing is still
                // added even when the others already exist.
                db.Add<ToolbarCategoryProto>(new ToolbarCategoryProto(OtherSubId, Proto.CreateStr(OtherSubId, ModTranslation.Get("Other"), null, ""), 4f, iconPath, false, "", null, null, categoryProto), false);
            }
        }
    }
}
