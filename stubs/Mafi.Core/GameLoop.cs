// Stand-in for the host game's simulation and game loop events (Mafi.Core.Simulation, Mafi.Core.GameLoop) and its save manager (Mafi.Core.SaveGame).
using System;

namespace Mafi.Core
{
    /// <summary>The time of one rendered frame.</summary>
    public readonly partial struct GameTime
    {
        public readonly float DeltaTimeSec;
        public readonly float AbsoluteTimeSec;
        public readonly int SimStepsPerFrame;
        public GameTime(float deltaTimeSec, float absoluteTimeSec, int simStepsPerFrame)
        {
            DeltaTimeSec = deltaTimeSec;
            AbsoluteTimeSec = absoluteTimeSec;
            SimStepsPerFrame = simStepsPerFrame;
        }
    }
}

namespace Mafi.Core.Simulation
{
    public partial interface ISimLoopEvents
    {
        /// <summary>The number of the step being run (or last run).</summary>
        SimStep CurrentStep { get; }
        IEvent Update { get; }
        IEvent UpdateEnd { get; }
    }

    /// <summary>Runs one simulation step at a time: Update, then the entities' own step work, then UpdateEnd.</summary>
    public partial class SimLoopEvents : ISimLoopEvents
    {
        private readonly Event m_update = new Event();
        private readonly Event m_updateEnd = new Event();
        public SimStep CurrentStep { get; private set; }
        public IEvent Update => m_update;
        public IEvent UpdateEnd => m_updateEnd;

        public void RunStep(Action entitiesSimUpdate)
        {
            CurrentStep = CurrentStep.Next;
            m_update.Invoke();
            entitiesSimUpdate?.Invoke();
            m_updateEnd.Invoke();
        }
    }
}

namespace Mafi.Core.GameLoop
{
    public partial interface IGameLoopEvents
    {
        IEvent<GameTime> SyncUpdate { get; }
        IEvent Terminate { get; }
    }

    public partial class GameLoopEvents : IGameLoopEvents
    {
        private readonly Event<GameTime> m_syncUpdate = new Event<GameTime>();
        private readonly Event m_terminate = new Event();
        public IEvent<GameTime> SyncUpdate => m_syncUpdate;
        public IEvent Terminate => m_terminate;
        public void InvokeSyncUpdate(GameTime time) => m_syncUpdate.Invoke(time);
        public void InvokeTerminate() => m_terminate.Invoke();
    }
}

namespace Mafi.Core.SaveGame
{
    public partial interface ISaveManager
    {
        string GameName { get; }
        event Action OnSaveStart;
    }
}

namespace Mafi.Core.Game
{
    using Mafi.Core.SaveGame;

    /// <summary>Saves the game: tells the listeners a save starts, writes it (the game's world, given by the caller), and tells them it is done (true on success).</summary>
    public partial class SaveManager : ISaveManager
    {
        public SaveManager(string gameName) { GameName = gameName; }
        public string GameName { get; set; }
        public event Action OnSaveStart;
        public event Action<bool> OnSaveDone;
        public int SavesCount { get; private set; }

        public void Save(Action write)
        {
            OnSaveStart?.Invoke();
            write();
            SavesCount++;
            OnSaveDone?.Invoke(true);
        }
    }
}
