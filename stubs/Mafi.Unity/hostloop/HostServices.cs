// Stand-in for the host's entity highlight renderer (Mafi.Unity.Entities.EntitiesRenderingManager), a service the host loop serves; its members come with the callers that use them.
namespace Mafi.Unity.Entities
{
    public partial class EntitiesRenderingManager { }
}
