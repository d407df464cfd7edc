/*
 * Calls setNewLobbyForTeam after each player is added to the lobby page.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuPageLobby))]
    class lobbyJoinPatcher
    {
        [HarmonyPostfix, HarmonyPatch("PlayerAdd")]
        public static void playerJoined()
        {
            RepoVersus.setNewLobbyForTeam();
        }
    }
}
