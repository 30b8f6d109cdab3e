// Stand-in for the host's menus and game speed: the player pauses the game, opens the game menu and the build menu.
using Mafi.Core.Entities;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Toolbar;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace StandIn
{
    public partial class StandInGame
    {
        private readonly GameSpeedController m_gameSpeed = new GameSpeedController();
        private UiComponent m_gameMenu;

        /// <summary>The view the game shows for a built entity.</summary>
        public EntityMb ViewOf(IEntity entity) => m_views[entity];

        /// <summary>The player pauses or resumes the game.</summary>
        public void SetPaused(bool paused) => m_gameSpeed.SetPaused(paused);

        /// <summary>The player opens or closes the game menu: a screen-sized panel on the menus layer.</summary>
        public void SetGameMenuOpen(bool open)
        {
            if (m_gameMenu == null)
            {
                m_gameMenu = new UiComponent();
                m_gameMenu.RootElement.style.width = Screen.width;
                m_gameMenu.RootElement.style.height = Screen.height;
                UiRoot.AddComponent(m_gameMenu, UiLayer.MENUS);
            }
            m_gameMenu.Visible(open);
        }

        /// <summary>The player opens the build menu: every category and buildable proto with its icon.</summary>
        public BuildMenu OpenBuildMenu()
        {
            var menu = new BuildMenu(ProtosDb, m_assetsDb, UiRoot);
            UiRoot.AddComponent(menu, UiLayer.TOOLBAR);
            return menu;
        }
    }
}
