// Stand-in for the host game's frame time handed to render and sync updates (namespace Mafi.Core).
namespace Mafi.Core
{
    /// <summary>One engine frame: its number and the seconds since the previous frame.</summary>
    public readonly partial struct GameTime
    {
        public readonly int Frame;
        public readonly float DeltaTimeSec;
        public GameTime(int frame, float deltaTimeSec) { Frame = frame; DeltaTimeSec = deltaTimeSec; }
    }
}
