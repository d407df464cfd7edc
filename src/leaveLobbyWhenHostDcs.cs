/*
 * Leaves the versus lobby on every client, host or not, whenever the master client switches.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(NetworkManager))]
    class leaveLobbyWhenHostDcs
    {
        [HarmonyPrefix, HarmonyPatch(nameof(NetworkManager.OnMasterClientSwitched))]
        static void resetLobbyOnHostDc()
        {
            RepoVersus.Instance.leaveLobby();
        }
    }
}
