/*
 * Makes the versus lobby follow the game session: the host leaves it when quitting to the menu,
 * and every client leaves it whenever the master client changes.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuPageEsc))]
    class LeaveLobbyOnLeaveREPOLobby
    {
        [HarmonyPatch("ButtonEventQuitToMenu")]
        [HarmonyPrefix]
        static void leaveVersusLobby()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            RepoVersus.Instance.leaveLobby();
        }
    }

    [HarmonyPatch(typeof(NetworkManager))]
    class leaveLobbyWhenHostDcs
    {
        [HarmonyPrefix]
        [HarmonyPatch("OnMasterClientSwitched")]
        static void resetLobbyOnHostDc()
        {
            RepoVersus.Instance.leaveLobby();
        }
    }
}
