/*
 * Rewrites menu buttons when each one wakes, choosing what to change by the button's label text.
 * "Leave", "join friend", "Private Game" and "versus lobby" get new actions, labels or layout. The
 * "start game" button becomes the versus start control: for the host it sends a "start" packet,
 * and for other players it toggles a ready state. The start button is kept in a static field so
 * updateStartButton can run setup on it again and recheck whether every non-host player is ready.
 * Changes to label, position and size are applied one frame later through coroutines started on
 * the plugin instance.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuButton))]
    class ChangeMenuButtons
    {
        /// <summary>
        /// Holds the start button from the last setup. Labels change to "Start match", "Ready up"
        /// or "Unready", so the text check alone would no longer find this button; comparing
        /// against this field keeps it on the start-button path when setup runs again.
        /// </summary>
        static MenuButton startButton;

        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        public static void setup(MenuButton __instance) {
            MenuButton button = __instance;
            // lobby mode
            if (button.buttonText.text != "start game" && button != startButton)
            {
                if (button.buttonText.text == "Leave")
                {
                    // AddListener adds leaveLobby next to the confirm option's existing listeners
                    // instead of replacing them.
                    button.menuButtonPopUp.option1Event.AddListener(RepoVersus.Instance.leaveLobby);
                }
                else if (button.buttonText.text.ToLower() == "join friend")
                {
                    // This label is matched case-insensitively. Label, position and size are all
                    // set one frame later.
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Join Teammate"));
                    RepoVersus.Instance.StartCoroutine(setPositionDelayed(button, new Vector3(0, 202, 0)));
                    RepoVersus.Instance.StartCoroutine(setSizeDelayed(button, new Vector2(124, 36)));
                }
                else if (button.buttonText.text == "Private Game")
                {
                    // Dropping the pop-up and every existing click listener leaves the delegate
                    // below as this button's only click action.
                    button.menuButtonPopUp = null;
                    button.button.onClick.RemoveAllListeners();
                    button.button.onClick.AddListener(delegate {
                        // hack to make it appear in the correct lobby menu
                        DataDirector.instance.networkRegion = "";
                        SemiFunc.MenuActionHostGame(null, null);
                    });
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Create team"));
                }
                else if (button.buttonText.text.ToLower() == "versus lobby")
                {
                    // Only the master client, or a single-player session, can open the lobby page.
                    // Every other client gets an explanatory pop-up instead.
                    if (SemiFunc.IsMasterClientOrSingleplayer()) {
                        button.button.onClick.RemoveAllListeners();
                        button.button.onClick.AddListener(RepoVersus.Instance.openLobbyPage);
                    } else {
                        button.button.onClick.RemoveAllListeners();
                        button.button.onClick.AddListener(delegate {
                            MenuManager.instance.PagePopUp("Could not open lobby menu", Color.white, "Sorry! For now only the host can join a lobby.", "Alrighty!", false);
                        });
                    }
                }
            }
            // start game button
            else
            {
                // Listeners are cleared first so that each setup call, including the repeats from
                // updateStartButton, leaves exactly one handler.
                startButton = button;
                button.menuButtonPopUp = null;
                button.button.onClick.RemoveAllListeners();

                // set host action
                if (RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
                {
                    button.button.onClick.AddListener(delegate
                    {
                        // The host's click disables the button component and sends a "start"
                        // packet.
                        button.enabled = false;
                        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                        packet.type = "start";
                        packet.action = ""; // anything non-null
                        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
                    });
                }
                else
                {
                    button.button.onClick.AddListener(delegate
                    {
                        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                        packet.type = "ready";
                        packet.action = ""; // anything non-null
                        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
                        // The same "ready" packet is sent on every click, so the local flag and
                        // label are flipped to match: false becomes true with the label "Unready",
                        // and true becomes false with "Ready up". This lookup assumes the local
                        // player has a playerData entry.
                        if (!RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready)
                        {
                            button.buttonText.SetText("Unready");
                            RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready = true;
                        }
                        else
                        {
                            button.buttonText.SetText("Ready up");
                            RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready = false;
                        }
                    });
                }

                // show greyed out / allow clicking
                if (!RepoVersus.currentLobby.playerData.ContainsKey(RepoVersus.getPlayerName()) || RepoVersus.currentLobby.started)
                {
                    // Dark grey with the component disabled marks the button as unusable, either
                    // because the local player has no entry or because the match has started.
                    // Color.gray below is the usable look.
                    button.buttonText.color = new Color(0.25f, 0.25f, 0.25f);
                    button.enabled = false;
                }
                else
                {
                    button.buttonText.color = Color.gray;
                    button.enabled = true;
                }

                // Passing false keeps updateStartButton from calling setup again, which would
                // otherwise loop back here.
                updateStartButton(false);

                if (RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
                {
                    // The label depends on role: the host sees "Start match", while others see
                    // "Ready up" when they have no entry or are not ready, and "Unready" once they
                    // are ready.
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Start match"));
                }
                else if (!RepoVersus.currentLobby.playerData.ContainsKey(RepoVersus.getPlayerName()) || !RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready)
                {
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Ready up"));
                }
                else
                {
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Unready"));
                }
            }
        }

        /// <summary>
        /// Each of the three helpers waits one frame with yield return null before applying its
        /// value. This way the value is set after Awake rather than inside it.
        /// </summary>
        static IEnumerator setTextDelayed(MenuButton button, string text)
        {
            yield return null;
            button.buttonText.SetText(text);
        }

        static IEnumerator setPositionDelayed(MenuButton button, Vector3 pos)
        {
            yield return null;
            button.transform.localPosition = pos;
        }

        static IEnumerator setSizeDelayed(MenuButton button, Vector2 sizeDelta)
        {
            yield return null;
            button.rectTransform.sizeDelta = sizeDelta;
        }

        // set the "start match" button depending off of whether all players are ready
        public static void updateStartButton(bool setupAgain = true)
        {
            // Calling setup again rebuilds the listeners and label from the current lobby state.
            // Setup then calls back here with false, so the pair runs only once.
            if (setupAgain && startButton != null) setup(startButton);

            if (startButton != null && RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
            {
                // The host's own entry is skipped. For example, with players {host, A ready, B not
                // ready}, B sets foundUnready and the button is greyed out; with only the host
                // present, the button is enabled.
                bool foundUnready = false;
                foreach (KeyValuePair<string, ServerManager.PlayerData> entry in RepoVersus.currentLobby.playerData)
                {
                    if (entry.Key == RepoVersus.getPlayerName()) continue;
                    if (!entry.Value.ready)
                    {
                        foundUnready = true;
                        break;
                    }
                }

                if (!foundUnready)
                {
                    startButton.enabled = true;
                    startButton.buttonText.color = Color.gray;
                    startButton.buttonText.SetText("Start match");
                }
                else
                {
                    startButton.buttonText.color = new Color(0.25f, 0.25f, 0.25f);
                    startButton.enabled = false;
                }
            }
        }
    }
}
