// Stand-in for the host game's switch that hides a proto from the player at run time (Mafi.Core.Prototypes).
namespace Mafi.Core.Prototypes
{
    public abstract partial class Proto
    {
        /// <summary>A proto that is not available cannot be built or unlocked by the player.</summary>
        private void SetAvailabilityRuntime(bool isAvailable) => IsNotAvailable = !isAvailable;
    }
}
