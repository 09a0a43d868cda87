// Stand-in for the game's Esc (pause) menu (Il2CppGameGUI.Options.GUI_PauseMenu): open state,
// its lobby screen, and the ways out of a session it offers.
using Il2CppKeepsake;
using UnityEngine;

namespace Il2CppGameGUI.Options
{
    public class GUI_PauseMenu : MonoBehaviour
    {
        public GameObject m_MenuParent;
        public GUI_ServerBrowser m_ServerBrowser;

        public bool IsOpen { get; set; }

        public void Open(bool instant)
        {
            IsOpen = true;
            gameObject.SetActive(true);
            Il2Cpp.GameWorld.MenuInput(true);
        }

        /// <summary>The lobby screen on your lobby's tab.</summary>
        public void OpenServerBrowser()
        {
            m_ServerBrowser.Open();
            m_ServerBrowser.Handle_NextTab();
        }

        public void ExitToMainMenu() => Sure("Leave the session?", Il2Cpp.GameWorld.Leave);

        public void ReturnToLobby() => Sure("Return to your hangar?", () =>
        {
            Il2Cpp.GameWorld.CloseEscMenu();
            Il2Cpp.GameWorld.Session.m_ChallengeRating.Value = 0;
        });

        private static void Sure(string question, System.Action yes)
            => Il2CppKeepsake.Modal.ModalManager.Show("Are you sure?", question, false, ("Yes", default, yes),
                ("No", Il2CppKeepsake.HyperSpace.NewInputSystem.InputManager.InputKeys.Cancel, null));
    }
}
