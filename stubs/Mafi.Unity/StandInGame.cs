// Stand-in for the host game's loop: creates the game's services, loads mods in the game's order and runs steps, frames, saves and the end.
using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using UnityEngine;

namespace StandIn
{
    public partial class StandInGame
    {
        private readonly List<IMod> m_mods = new List<IMod>();
        private readonly DependencyResolverBuilder m_builder = new DependencyResolverBuilder();
        private bool m_loaded;

        public StandInGame(string modFolder, string gameName = "StandInGame")
        {
            ModFolder = modFolder;
            ProtosDb = new ProtosDb();
            Registrator = new ProtoRegistrator(ProtosDb);
            Registrator.RegisterData<BaseData>();
            EntitiesManager = new EntitiesManager();
            SimLoopEvents = new SimLoopEvents();
            GameLoopEvents = new GameLoopEvents();
            SaveManager = new SaveManager(gameName);
            foreach (object service in new object[] { ProtosDb, Registrator, EntitiesManager, SimLoopEvents, GameLoopEvents, SaveManager })
                m_builder.RegisterInstance(service);
            CreateServices(m_builder);
        }

        public string ModFolder { get; }
        public ProtosDb ProtosDb { get; }
        public ProtoRegistrator Registrator { get; }
        public EntitiesManager EntitiesManager { get; }
        public SimLoopEvents SimLoopEvents { get; }
        public GameLoopEvents GameLoopEvents { get; }
        public SaveManager SaveManager { get; }
        public DependencyResolver Resolver { get; private set; }
        public IReadOnlyList<IMod> Mods => m_mods;

        /// <summary>The other services of the game, made in the files beside this one.</summary>
        partial void CreateServices(DependencyResolverBuilder builder);

        /// <summary>
        /// The game's loading sequence, each phase for every mod in order: prototypes twice (the
        /// game validates), dependencies, early init, init.
        /// </summary>
        public void Load(params IMod[] mods)
        {
            if (m_loaded) throw new InvalidOperationException("Mods are loaded once per game.");
            m_loaded = true;
            m_mods.AddRange(mods);
            foreach (IMod mod in mods) mod.RegisterPrototypes(Registrator);
            foreach (IMod mod in mods) mod.RegisterPrototypes(Registrator);
            foreach (IMod mod in mods) mod.RegisterDependencies(m_builder, ProtosDb, false);
            Resolver = m_builder.Build();
            foreach (IMod mod in mods) mod.EarlyInit(Resolver);
            foreach (IMod mod in mods) mod.Initialize(Resolver, false);
        }

        /// <summary>Runs n simulation steps.</summary>
        public void Step(int n = 1)
        {
            for (int i = 0; i < n; i++) SimLoopEvents.RunStep(EntitiesSimUpdate);
        }

        /// <summary>The entities' own work in a step, added by the files beside this one.</summary>
        partial void EntitiesSimUpdateParts();
        private void EntitiesSimUpdate() => EntitiesSimUpdateParts();

        /// <summary>Runs n engine frames of the given length.</summary>
        public void Frame(int n = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
            {
                MonoBehaviourRunner.RunFrame(deltaTime);
                GameLoopEvents.InvokeSyncUpdate(new GameTime(deltaTime, Time.time, 1));
            }
        }

        public void Save() => SaveManager.Save();

        /// <summary>The end of the game session: Terminate, then each mod is disposed.</summary>
        public void Terminate()
        {
            GameLoopEvents.InvokeTerminate();
            foreach (IMod mod in m_mods) (mod as IDisposable)?.Dispose();
        }
    }
}
