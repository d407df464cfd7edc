/*
 * Rewires menu buttons as they wake, choosing the new behaviour by the text each button shows. The
 * Leave, join friend, Private Game and versus lobby buttons get new listeners, labels or layout.
 * The start game button becomes the lobby's start control for the host and a ready toggle for
 * everyone else. That button is cached in startButton so that updateStartButton can later run
 * setup on it again. The host's button is then enabled only when every other player in the lobby
 * data is ready. Label, position and size changes go through coroutines that wait one frame before
 * applying them.
 */
using HarmonyLib;
using RepoSeeded;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuButton))]
    class ChangeMenuButtons
    {
        /// <summary>
        /// Set by the first start game button that reaches setup, and read by updateStartButton
        /// whenever lobby state changes.
        /// </summary>
        static MenuButton startButton;

        [HarmonyPostfix, HarmonyPatch("Awake")]
        public static void setup(MenuButton __instance)
        {
            MenuButton button = __instance;

            // The identity check sends the cached start button to the else branch even after its
            // label has become Start match, Ready up or Unready.
            if (button.buttonText.text != "start game" && button != startButton)
            {
                if (button.buttonText.text == "Leave")
                {
                    button.menuButtonPopUp.option1Event.AddListener(RepoVersus.Instance.leaveLobby);
                }
                else if (button.buttonText.text.ToLower() == "join friend")
                {
                    // Relabels the button, moves it to local (0, 202, 0) and resizes it to 124 by
                    // 36, each a frame later.
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Join Teammate"));
                    RepoVersus.Instance.StartCoroutine(setPositionDelayed(button, new Vector3(0, 202, 0)));
                    RepoVersus.Instance.StartCoroutine(setSizeDelayed(button, new Vector2(124, 36)));
                }
                else if (button.buttonText.text == "Private Game")
                {
                    // Clears the popup reference and the runtime click listeners, so clicking runs
                    // the hosting delegate below in place of the previous runtime listeners.
                    button.menuButtonPopUp = null;
                    button.button.onClick.RemoveAllListeners();
                    button.button.onClick.AddListener(delegate
                    {
                        DataDirector.instance.networkRegion = "";
                        SemiFunc.MenuActionHostGame(null, null);
                    });
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Create team"));
                }
                else if (button.buttonText.text.ToLower() == "versus lobby")
                {
                    // Clients that are not the master get an explanatory popup instead of the
                    // lobby page.
                    if (!SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        button.button.onClick.RemoveAllListeners();
                        button.button.onClick.AddListener(delegate
                        {
                            MenuManager.instance.PagePopUp("Could not open lobby menu", Color.white, "Sorry! For now only the host can join a lobby.", "Alrighty!", false);
                        });
                    }
                    else
                    {

                        button.button.onClick.RemoveAllListeners();
                        button.button.onClick.AddListener(RepoVersus.Instance.openLobbyPage);

                    }
                }
            }
            else
            {
                // Also reached when updateStartButton runs setup again, so listeners are cleared
                // first to keep exactly one runtime handler from this code.
                startButton = button;
                button.menuButtonPopUp = null;
                button.button.onClick.RemoveAllListeners();
                if (RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
                {
                    button.button.onClick.AddListener(delegate
                    {
                        // Disables the host's button after a click; it is enabled again only
                        // through setup or updateStartButton.
                        button.enabled = false;
                        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                        packet.type = "start";
                        packet.action = "";
                        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
                    });
                }
                else
                {
                    button.button.onClick.AddListener(delegate
                    {
                        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                        packet.type = "ready";
                        packet.action = "";
                        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));

                        // The ready packet carries no value, so the local flag and the label are
                        // flipped here from the flag's current state.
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
                // Dims the button to (0.25, 0.25, 0.25) and disables it if the local player has no
                // lobby entry or the match has started.
                if (!RepoVersus.currentLobby.playerData.ContainsKey(RepoVersus.getPlayerName()) || RepoVersus.currentLobby.started)
                {
                    button.buttonText.color = new Color(0.25f, 0.25f, 0.25f);
                    button.enabled = false;
                }
                else
                {
                    button.buttonText.color = Color.gray;
                    button.enabled = true;
                }
                // Passing false stops updateStartButton from calling setup again, which would
                // recurse without end.
                updateStartButton(false);
                // Label choice: the host gets Start match, a player with no entry or not ready
                // gets Ready up, and a ready player gets Unready.
                if (RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
                {
                    RepoVersus.Instance.StartCoroutine(setTextDelayed(button, "Start match"));
                }else if (!RepoVersus.currentLobby.playerData.ContainsKey(RepoVersus.getPlayerName()) || !RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready)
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
        /// Waits one frame, then sets the text. setPositionDelayed and setSizeDelayed below follow
        /// the same pattern.
        /// </summary>
        static IEnumerator setTextDelayed(MenuButton button, string text)
        {
            yield return null;
            button.buttonText.SetText(text);
        }

        static IEnumerator setPositionDelayed(MenuButton button, Vector3 pos)
        {
            yield return null;
            button.gameObject.transform.localPosition = pos;
        }
        static IEnumerator setSizeDelayed(MenuButton button, Vector2 sizeDelta)
        {
            yield return null;
            button.rectTransform.sizeDelta = sizeDelta;
        }

        /// <summary>
        /// With setupAgain true, it first reruns setup, which calls back here with false. For the
        /// host, it then scans playerData and skips the host's own entry. Example: host plus A
        /// ready and B not ready gives allReady false at B, so the button is dimmed and disabled.
        /// With no other players, allReady stays true and the host can start. The label is set only
        /// in the ready case.
        /// </summary>
        public static void updateStartButton(bool setupAgain = true)
        {
            
            // Does nothing until some start button has run setup and filled startButton.
            if(setupAgain && startButton != null)
            {
                setup(startButton);
            }
            if (startButton != null && RepoVersus.currentLobby.host == RepoVersus.getPlayerName())
            {
                bool allReady = true;
                foreach (var kvp in RepoVersus.currentLobby.playerData)
                {
                    if (kvp.Key == RepoVersus.getPlayerName())
                    {
                        continue;
                    }
                    if (!kvp.Value.ready)
                    {
                        allReady = false;
                        break;
                    }
                }
                if (allReady)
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
