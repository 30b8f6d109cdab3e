// Stand-in for the host game's game-loop events and frame time (namespaces Mafi.Core, Mafi.Core.GameLoop) and its RGBA colour (namespace Mafi).
namespace Mafi.Core
{
    /// <summary>Time of one engine frame.</summary>
    public partial class GameTime
    {
        public GameTime(float deltaTime) { DeltaTime = deltaTime; }
        public float DeltaTime { get; }
    }
}

namespace Mafi.Core.GameLoop
{
    public partial interface IGameLoopEvents
    {
        /// <summary>Fires once per engine frame, when the simulation and the view are in sync.</summary>
        IEvent<GameTime> SyncUpdate { get; }
    }

    public partial class GameLoopEvents : IGameLoopEvents
    {
        private readonly Event<GameTime> m_syncUpdate = new Event<GameTime>();
        public IEvent<GameTime> SyncUpdate => m_syncUpdate;
        public void InvokeSyncUpdate(GameTime time) => m_syncUpdate.Invoke(time);
    }
}

namespace Mafi
{
    public readonly partial struct ColorRgba : System.IEquatable<ColorRgba>
    {
        public readonly byte R, G, B, A;
        public ColorRgba(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        public static readonly ColorRgba Yellow = new ColorRgba(255, 255, 0);
        public bool Equals(ColorRgba o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is ColorRgba c && Equals(c);
        public override int GetHashCode() => (R << 24) | (G << 16) | (B << 8) | A;
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }
}
