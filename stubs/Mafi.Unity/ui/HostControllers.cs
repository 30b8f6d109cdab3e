// Stand-in for the host's game speed and camera controllers (Mafi.Unity.InputControl, Mafi.Unity.Camera): pause state and the camera's target tile.
using Mafi;

namespace Mafi.Unity.InputControl
{
    public partial class GameSpeedController
    {
        public bool IsPaused { get; private set; }
        public void SetPaused(bool paused) => IsPaused = paused;
    }
}

namespace Mafi.Unity.Camera
{
    public partial class CameraController
    {
        /// <summary>The tile the camera looks at.</summary>
        public Tile2f Target { get; private set; }
        public void PanTo(Tile2f target) => Target = target;
    }
}
