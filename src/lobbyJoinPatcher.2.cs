/*
 * Each time a player is added to the lobby page, RepoVersus.setNewLobbyForTeam is called.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuPageLobby))]
    class lobbyJoinPatcher 
    {
        [HarmonyPostfix]
        [HarmonyPatch("PlayerAdd")]
        public static void playerJoined()
        {
            RepoVersus.setNewLobbyForTeam();
        }
    }
}
