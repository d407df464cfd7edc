/*
 * Receives Photon RPCs for a team: toast text relayed by the master client, and whole-lobby
 * snapshots. setLobby replaces RepoVersus.currentLobby with the deserialized snapshot, then closes
 * the lobby page or redraws its settings, depending on what arrived.
 */
using MenuLib.MonoBehaviors;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;

namespace RepoVersus
{
    internal class TeamHandler : MonoBehaviour
    {
        /// <summary>
        /// The receiving client is not the master client, so UIManager.SetToast shows the text
        /// without relaying it again.
        /// </summary>
        [PunRPC]
        public void newToast(string text)
        {
            UIManager.SetToast(text);
        }

        /// <summary>
        /// The timed overload has to be started as a coroutine on this component so that it can
        /// wait before restoring the toast.
        /// </summary>
        [PunRPC]
        public void newToast(string text, int time)
        {
            StartCoroutine(UIManager.SetToast(text, time));
        }

        [PunRPC]
        public void setLobby(string lobbyJson)
        {
            // The old settings object is kept because the redraw below is started through it, and
            // updateFields reads from the new currentLobby.
            ServerManager.GameSettings settingsRef = RepoVersus.currentLobby.settings;
            RepoVersus.currentLobby = JsonConvert.DeserializeObject<ServerManager.Lobby>(lobbyJson);
            // JSON that deserializes to null leaves an empty Lobby in place, so later reads of
            // currentLobby do not fail, and the page is closed.
            if (RepoVersus.currentLobby == null)
            {
                RepoVersus.currentLobby = new ServerManager.Lobby();
                RepoVersus.closeLobbyPage();
            }
            else if (RepoVersus.currentLobby.settings == null)
            {
                // A lobby without settings also closes the page.
                RepoVersus.closeLobbyPage();
            }
            else
            {
                // Redraws only if a settings object existed before, since the page's widgets were
                // registered through it.
                if (settingsRef != null)
                {
                    settingsRef.updateFields();
                }
            }
        }
    }
}
