/*
 * Leaves the versus lobby before quitting to the menu; clients that are not the master skip it.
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
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            RepoVersus.Instance.leaveLobby();
        }
    }
}
