/*
 * Mod data entry point whose registration step adds nothing to the registrator.
 */
using Mafi;
using Mafi.Core.Mods;

namespace GameplayPP
{
    internal class BridgeConveyorData : IModData
    {
        public void RegisterData(ProtoRegistrator registrator)
        {
        }
    }
}
