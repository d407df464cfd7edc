/*
 * Runs the versus mode as a BepInEx plugin and keeps the state the patches share: the current
 * lobby, the server key, the websocket and the match flags. Lobby creation and joining go through
 * HTTP requests, and success starts a websocket to the same server. Every websocket message
 * updates currentLobby, then refreshes the start button, pushes settings into the UI or starts and
 * ends matches. The master client copies the lobby to other Photon clients through the "setLobby"
 * RPC after connect, reconnect and disconnect. TryReturnToLobby serializes match endings and shows
 * the results popup. Menu buttons added in Awake open the lobby popup or forfeit.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using RepoSeeded;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using WebSocketSharp;
using BepInEx.Configuration;
using Steamworks;
using System.Text.RegularExpressions;
using static RepoVersus.ServerManager;
using Photon.Realtime;
using UnityEngine.Networking;

namespace RepoVersus;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
public class RepoVersus : BaseUnityPlugin
{
    // Plugin entry point
    internal static RepoVersus Instance { get; private set; } = null!;
    internal new static ManualLogSource Logger => Instance._logger;
    private ManualLogSource _logger => base.Logger;
    internal Harmony? Harmony { get; set; }
    internal static bool returningToLobby = false;
    /// <summary>
    /// Server-issued lobby key from createdLobby or joinedLobby. It is part of the websocket
    /// address and the start request, and SetMenuReady clears it once a match scene loads.
    /// </summary>
    internal static string key;
    /// <summary>
    /// Shared lobby state read by every patch and UI callback. It is replaced with a fresh Lobby
    /// whenever the connection ends or cannot be restored.
    /// </summary>
    internal static ServerManager.Lobby currentLobby = new Lobby();
    /// <summary>
    /// Bound in Awake. When true, the popup title stays "Lobby" instead of showing the lobby's
    /// name.
    /// </summary>
    private ConfigEntry<bool> hideLobbyName;

    // WebSocket connection
    private static WebSocket? ws = null;
    /// <summary>
    /// Set true by the first OnOpen and false when the socket closes. sendWsMessage drops messages
    /// while it is false, and OnOpen closes any second socket that opens while it is true.
    /// </summary>
    private static bool wsOn = false;

    // Menu status
    public static bool inMatch = false;
    /// <summary>
    /// The open versus popup, or null after Escape. refreshLobbyPage and closeLobbyPage do nothing
    /// while it is null.
    /// </summary>
    private static REPOPopupPage lobbyPage;

    /// <summary>
    /// Text typed into the lobby name field, with spaces stripped and upper-cased. It is the name
    /// used by Create Lobby and Join Lobby.
    /// </summary>
    private static string currentCode = "";

    // level/extract stats
    private static ServerManager.PlayerData highestLevel = new ServerManager.PlayerData();
    internal static string newestToast = "";
    private static string playerName = null;
    internal const bool DEBUG = false;

    /// <summary>
    /// Seed changes are ignored while a match is running, so the level sequence cannot change
    /// mid-run.
    /// </summary>
    public static void trySetSeed(string seed)
    {
        if (inMatch)
        {
           return;
        }

        setSeed(seed);
    }

    /// <summary>
    /// Applies the seed to RepoSeeded and records it as the lobby's seed, so both stay in step.
    /// </summary>
    public static void setSeed(string seed) {
        RepoSeeded.RepoSeeded.setSeed(seed);
        currentLobby.seed = seed;
    }

    /// <summary>
    /// With a live socket, only the socket is closed, and its OnClose handler clears the lobby.
    /// Without one, the seed-related setting widgets are switched off and the lobby is reset here.
    /// </summary>
    internal void leaveLobby()
    {
        UIManager.SetToast("");
        ExtractTracking.extract = 1;
        if (ws != null && wsOn)
        {
            ws.Close();
        }
        else
        {
            if(currentLobby.settings != null)
            {
                currentLobby.settings.clearSeedFields();
            }
            currentLobby = new ServerManager.Lobby();
        }
    }

    /// <summary>
    /// Builds a string of length characters, each drawn independently from 62 letters and digits.
    /// For example, length 8 gives an 8-character code.
    /// </summary>
    private static string GenerateRandomChars(int length)
    {
        System.Random random = new System.Random();
        return new string(Enumerable.Range(0, length)
                                     .Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[random.Next("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".Length)])
                                     .ToArray());
    }

    /// <summary>
    /// The Steam name is read once and cached. A null name becomes "", and that "" is what keys
    /// playerData and goes into requests.
    /// </summary>
    internal static string getPlayerName()
    {
        if (playerName == null)
        {
            playerName = SteamClient.Name ?? "";
        }

        return playerName;
    }
    /// <summary>
    /// Instance is set before Patch so patched methods can reach the plugin. Detaching and
    /// HideAndDontSave keep the plugin object out of the scene hierarchy and out of saves.
    /// </summary>
    private void Awake()
    {
        hideLobbyName = Config.Bind("General", "Hide lobby name", false);
        Instance = this;
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Patch();

        // RepoSeeded is driven as a library with a fixed, non-random seed, so this plugin controls
        // the seed through setSeed.
        RepoSeeded.RepoSeeded.isLibrary = true;
        RepoSeeded.RepoSeeded.shouldSave = true;
        RepoSeeded.RepoSeeded.randomizeSeed = false;
        MenuAPI.AddElementToLobbyMenu(parent => {
            MenuAPI.CreateREPOButton("Versus Lobby", openLobbyPage, parent, new Vector3(128, 64, 0));
        });

        MenuAPI.AddElementToEscapeMenu(parent =>
        {
            // The Forfeit button is built only for the master client or in singleplayer.
            if(SemiFunc.IsMasterClientOrSingleplayer())
            {
                MenuAPI.CreateREPOButton("Forfeit", () =>
                {
                    playerForfeit();
                }, parent, new Vector2(126, 70));
            }
        });

        MenuAPI.AddElementToMainMenu(parent =>
        {
            // LeftTransform -> Buttons -> Menu Button - Public Game
            // LeftTransform -> Buttons -> Menu Button - Settings
            // LeftTransform -> Buttons -> Menu Button - Singleplayer
            // LeftTransform -> Buttons -> Menu Button - Tutorial
            // LeftTransform -> Buttons -> Menu Button - Quit game

            var mainTransform = parent.Find("LeftTransform");
            mainTransform = mainTransform.Find("Buttons");

            // Hides the public, singleplayer and tutorial buttons, then moves Quit into the
            // tutorial's slot and Settings into the singleplayer's slot to close the gaps.
            var publicButton = mainTransform.Find("Menu Button - Public Game");
            publicButton.gameObject.SetActive(false);

            var singlePlayerButton = mainTransform.Find("Menu Button - singleplayer");
            singlePlayerButton.gameObject.SetActive(false);

            var tutorialButton = mainTransform.Find("Menu Button - Tutorial");
            tutorialButton.gameObject.SetActive(false);

            var quitButton = mainTransform.Find("Menu Button - Quit game");
            quitButton.localPosition = tutorialButton.localPosition;

            var settingsButton = mainTransform.Find("Menu Button - Settings");
            settingsButton.localPosition = singlePlayerButton.localPosition;
        });

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    /// <summary>
    /// Only the master client pushes the whole lobby, serialized with Newtonsoft, to the other
    /// Photon clients through the "setLobby" RPC.
    /// </summary>
    internal static void setNewLobbyForTeam()
    {
        if (SemiFunc.IsMasterClient())
        {
            PunManager.instance.photonView.RPC("setLobby", RpcTarget.Others, JsonConvert.SerializeObject(currentLobby));
        }
    }

    /// <summary>
    /// The popup is closed and rebuilt from scratch, because openLobbyPage builds its contents from
    /// currentLobby only once, at the moment it opens.
    /// </summary>
    private static void refreshLobbyPage()
    {
        if (lobbyPage == null) return;
        System.Console.WriteLine("Reopening the lobby menu.");
        lobbyPage.ClosePage(true);
        Instance.openLobbyPage();
    }

    internal static void closeLobbyPage()
    {
        if (lobbyPage == null) return;
        lobbyPage.ClosePage(true);
    }

    public void openLobbyPage()
    {
        // The title falls back to "Lobby" with no joined lobby or with the hide option on.
        string lobbyName = "Lobby";
        if (currentLobby != null && currentLobby.name != null)
        {
            if (!hideLobbyName.Value)
            {
                lobbyName = currentLobby.name;
            }
        }

        lobbyPage = MenuAPI.CreateREPOPopupPage(lobbyName, REPOPopupPage.PresetSide.Left, false, true, 1.5f);

        // Escape forgets the popup reference, so later refreshes do not touch a closed page.
        // Returning true lets the close go ahead.
        lobbyPage.onEscapePressed = () =>
        {
            lobbyPage = null;
            return true;
        };

        // No lobby yet: non-hosts only see a notice, while the host or a singleplayer user gets
        // the name field and the Create and Join buttons.
        if (currentLobby == null || currentLobby.name == null)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    var label = MenuAPI.CreateREPOLabel(
                        "The lobby leader has not",
                        scrollView);
                    label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    label.labelTMP.color = Color.gray;
                    return label.rectTransform;
                });
                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    var label = MenuAPI.CreateREPOLabel(
                        "joined a RepoVersus lobby yet.",
                        scrollView);
                    label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    label.labelTMP.color = Color.gray;
                    return label.rectTransform;
                });

                lobbyPage.OpenPage(false);
            }
            else
            {
                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    // Code input field
                    return MenuAPI.CreateREPOInputField(
                        "Lobby name",
                        code => { currentCode = code.Replace(" ", "").ToUpper(); },
                        scrollView,
                        default,
                        false,
                        "",
                        currentCode).rectTransform;
                });

                lobbyPage.AddElement(page =>
                {
                    MenuAPI.CreateREPOButton(
                        "Create Lobby",
                        () =>
                        {
                            // After a successful create, the popup is rebuilt to show the lobby,
                            // but only if it is still open.
                            StartCoroutine(MakeLobby(currentCode, (bool created) =>
                            {
                                if (created && lobbyPage != null)
                                {
                                    ChangeMenuButtons.updateStartButton(true);
                                    refreshLobbyPage();
                                }
                            }));
                        },
                        page, new Vector2(70, 240));
                });

                lobbyPage.AddElement(page =>
                {
                    MenuAPI.CreateREPOButton(
                        "Join Lobby",
                        () =>
                        {
                            StartCoroutine(JoinLobby(currentCode, (bool joined) =>
                            {
                                if (joined && lobbyPage != null)
                                {
                                    ChangeMenuButtons.updateStartButton(true);
                                    refreshLobbyPage();
                                }
                            }));

                            // The typed code is cleared as soon as the join request starts. The
                            // coroutine already holds the name it was given.
                            currentCode = "";
                        }, page, new Vector2(190, 240));
                });
                lobbyPage.OpenPage(false);
            }
        }
        else
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The Leave button is shown only to the master client or in singleplayer. Closing
                // the socket makes OnClose reset the lobby.
                lobbyPage.AddElement(parent =>
                {
                    MenuAPI.CreateREPOButton(
                    "Leave Lobby",
                    () =>
                    {
                        ws.Close();
                        lobbyPage.ClosePage(true);
                        ChangeMenuButtons.updateStartButton(true);
                    },
                    parent,
                    new Vector2(50, 35));
                });
            }

            lobbyPage.AddElementToScrollView(scrollView =>
            {
                var playersLabel = MenuAPI.CreateREPOLabel(
                    "Players",
                    scrollView);
                playersLabel.rectTransform.localScale = new Vector2(0.8f, 0.85f);
                return playersLabel.rectTransform;
            }, 10, -10);

            // One grey label for each player key, in the dictionary's enumeration order.
            foreach (var player in currentLobby.playerData.Keys)
            {
                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    var playerLabel = MenuAPI.CreateREPOLabel(
                        player ?? "",
                        scrollView);
                    playerLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    playerLabel.labelTMP.color = Color.gray;
                    return playerLabel.rectTransform;
                }, 0, -10);
            }

            lobbyPage.OpenPage(false);
            // Settings open in a separate right-side popup. Its controls are editable only when
            // the local player is the lobby's recorded host.
            var settingsPopup = MenuAPI.CreateREPOPopupPage("Settings", REPOPopupPage.PresetSide.Right, false, false, 0);

            currentLobby.settings.putInScrollView(settingsPopup, currentLobby.host == getPlayerName());

            settingsPopup.OpenPage(true);
        }
    }

    /// <summary>
    /// Posts the name and player to the create endpoint. Any response text containing "error"
    /// counts as failure and is shown in a popup. onCreate gets the result only when
    /// postJsonRequest calls back, which it does not do on a connection error.
    /// </summary>
    internal IEnumerator MakeLobby(string name, Action<bool> onCreate)
    {
        GenericUnsafeRequest request = new GenericUnsafeRequest();
        request.name = name;
        request.player = getPlayerName();

        yield return StartCoroutine(postJsonRequest("/api/createlobby", request, (response) => {
            var wasMade = !response.Contains("error");

            if (wasMade)
            {
                createdLobby(response);
            }
            else
            {
                var error = JsonUtility.FromJson<ServerManager.GenericResponse>(response);
                MenuManager.instance.PagePopUp("Something went wrong while creating the lobby!", Color.gray, error.error, "Close");
            }
            onCreate(wasMade); 
        }));
    }
    /// <summary>
    /// Mirrors MakeLobby against the join endpoint. Success hands the response to joinedLobby,
    /// failure shows the server's error text, and onJoin gets the same flag.
    /// </summary>
    internal IEnumerator JoinLobby(string name, Action<bool> onJoin)
    {
        Logger.LogMessage($"Joining lobby {name}.\n");
        GenericUnsafeRequest joinRequest = new GenericUnsafeRequest();
        joinRequest.name = name;
        joinRequest.player = getPlayerName();

        yield return StartCoroutine(postJsonRequest("/api/join", joinRequest, (response) => {
            var wasJoined = !response.Contains("error");

            if (wasJoined)
            {
                joinedLobby(response);
            }
            else
            {
                var error = JsonUtility.FromJson<ServerManager.GenericResponse>(response);
                MenuManager.instance.PagePopUp("Something went wrong while joining the lobby!", Color.gray, error.error, "Close");
            }

            onJoin(wasJoined); 
        }));
    }

    private void showWinScreen()
    {
        MenuManager.instance.PagePopUp("Match results", Color.green, "You won!", "Close");
    }

    private void showLossScreen()
    {
        MenuManager.instance.PagePopUp("Match results", Color.red, "You lost :(", "Close");
    }

    /// <summary>
    /// Shown only if the lobby had started a match, and the progress toast is cleared with it.
    /// </summary>
    private void showMatchEndedScreen()
    {
        if (!currentLobby.started)
        {
            return;
        }

        MenuManager.instance.PagePopUp("Match ended", Color.red, "The ongoing match has ended, you can now ready up and play another round!", "Close");
        UIManager.SetToast("");
    }

    /// <summary>
    /// Brings this client back to the lobby menu and then shows the result. The returningToLobby
    /// flag stops a second call from running at the same time, and every call after the first exits
    /// at once until the first finishes.
    /// </summary>
    internal IEnumerator TryReturnToLobby(bool playerWon, bool lostConnection = false)
    {
        if (returningToLobby) yield break;

        returningToLobby = true;
        bool startedInLobbyMenu = false;

        RunManager rm = RunManager.instance;

        // Already being in the menu level means the match ended while this client was in the
        // lobby. It gets the "match ended" notice, and the win or loss popup is not shown later.
        if (SemiFunc.MenuLevel())
        {
            startedInLobbyMenu = true;
            showMatchEndedScreen();
        }

        UIManager.SetToast("");

        // Asks the run manager for the lobby menu again every 3 seconds until the menu level is
        // loaded.
        while (!SemiFunc.MenuLevel())
        {
            rm.ChangeLevel(
                true,
                SemiFunc.RunIsArena(),
                RunManager.ChangeLevelType.LobbyMenu
            );

            yield return new WaitForSeconds(3);
        }
        // Run progress and every player's ready and progress values are reset before the start
        // button label is recomputed.
        rm.ResetProgress();
        currentLobby.reset();
        ChangeMenuButtons.updateStartButton(true);

        // Waits a frame at a time until the lobby menu reports it is open, or stops early if the
        // game went to the main menu.
        while (LobbyMenuOpen.instance == null || !LobbyMenuOpen.instance.opened)
        {
            if (SemiFunc.IsMainMenu())
            {break;}
            yield return null;
        }

        returningToLobby = false;

        if (lostConnection)
        {
            MenuManager.instance.PagePopUp("Disconnected", Color.red, "You got disconnected from the server. Check the logs for more info.", "Close");
            yield break;
        }

        // The result popup appears only when the return started from inside a run and ended in the
        // menu level.
        if (!startedInLobbyMenu && SemiFunc.MenuLevel())
        {
            if (playerWon)
            {
                showWinScreen();
            }
            else
            {
                showLossScreen();
            }
        }
    }

    /// <summary>
    /// Tries to reconnect up to 10 times, one second apart, stopping early once the socket is alive
    /// or wsOn shows an open connection.
    /// </summary>
    private IEnumerator tryAndReconnect()
    {
        UIManager.SetToast("Disconnected from the server, reconnecting...", 15);
        int tries = 0;
        while (tries < 10)
        {
            if (ws != null && ws.IsAlive)
            {
                break;
            }
            if (wsOn)
            {
                break;
            }

            ConnectToLobbyWs();
            tries++;
            yield return new WaitForSeconds(1);
        }

        // If every attempt failed, the lobby is dropped and the player is sent back with the
        // disconnect message. In both outcomes the master pushes the resulting lobby to its team.
        if (ws == null || !ws.IsAlive)
        {
            wsOn = false;

            currentLobby.settings.clearSeedFields();
            currentLobby = new ServerManager.Lobby();

            StartCoroutine(TryReturnToLobby(false, true));
        }
        else
        {
            UIManager.SetToast("Reconnected to the server!",5);
        }
        setNewLobbyForTeam();
    }

    internal void ConnectToLobbyWs()
    {
        // Does nothing while a socket is still alive, so repeated calls do not open a second
        // connection.
        if (ws != null && ws.IsAlive) return;

        Console.WriteLine("Connecting to the websocket");

        // The socket address carries the lobby name, the player name and the lobby key as path
        // parts.
        ws = new WebSocket($"wss://lobby-server.example/ws/{currentLobby.name}/{getPlayerName()}/{key}");

        ws.OnOpen += (sender, e) =>
        {
            Console.WriteLine("Connected to the websocket");
            // When a connection is already marked open, this newer socket is closed straight away,
            // so only one connection stays active.
            if (wsOn)
            {
                ws.Close();
            }
            else
            {
                wsOn = true;
            }

            setNewLobbyForTeam();
        };

        ws.OnMessage += (sender, e) =>
        {
            // Every message is first read as an UpdateInboundPacket just to get its type. Settings
            // and finish messages are then read again as their own packet types.
            var packet = JsonUtility.FromJson<UpdateInboundPacket>(e.Data);
            Console.WriteLine("Message received: " + e.Data);

            if (packet.type == "update")
            {
                // A finished level resets that player's extract count to 1 and then increments
                // their level. The toast uses the level before the increment, so a player on level
                // 1 is announced as completing level 1 and moves to level 2.
                if (packet.action == "level")
                {
                    currentLobby.playerData[packet.player].extract = 1;
                    if (currentLobby.playerData[packet.player].level >= highestLevel.level)
                    {
                        UIManager.SetToast($"{packet.player} has completed level {currentLobby.playerData[packet.player].level}.");
                    }
                    currentLobby.playerData[packet.player].level++;
                }
                else if (packet.action == "extract")
                {
                    // The toast appears only when the player's level and extract are both at or
                    // above the reference values, and the extract count increments in every case.
                    if (currentLobby.playerData[packet.player].level >= highestLevel.level && currentLobby.playerData[packet.player].extract >= highestLevel.extract)
                    {
                        UIManager.SetToast($"{packet.player} has completed extract {currentLobby.playerData[packet.player].extract} in level {currentLobby.playerData[packet.player].level}.");
                    }
                    currentLobby.playerData[packet.player].extract++;
                }
                else if (packet.action == "forfeit")
                {
                    UIManager.SetToast($"{packet.player} has forfeit the match.", 10);
                }
            }
            else if (packet.type == "join")
            {
                // A join adds or replaces the player's entry with a fresh, unready PlayerData.
                currentLobby.playerData[packet.player] = new PlayerData();

                ChangeMenuButtons.updateStartButton(true);
            }
            else if (packet.type == "leave")
            {
                // After the leaver is removed, cont becomes true if another player is still ready
                // or if the local player is not ready. If neither holds, for example when the
                // local player is the only one left and is ready, this client wins.
                bool cont = false;
                currentLobby.playerData.Remove(packet.player);
                foreach (var playerData in currentLobby.playerData)
                {
                    if ((playerData.Value.ready && playerData.Key != getPlayerName()) || !currentLobby.playerData[getPlayerName()].ready)
                    {
                        cont = true;
                        break;
                    }
                }
                if (!cont)
                {
                    playerWon();
                }

                // When the host leaves, this client closes its own socket, and OnClose then takes
                // it out of the lobby.
                if(packet.player == currentLobby.host)
                {
                    ws.Close();
                }

                ChangeMenuButtons.updateStartButton(true);
            }
            else if (packet.type == "setting")
            {
                var settingPacket = JsonUtility.FromJson<ServerManager.SettingsPacket>(e.Data);

                if(settingPacket.setting == "levels")
                {
                    // Setting values arrive as strings: levels is parsed as an integer, and the
                    // flags compare against "True", the text C# gives a true bool.
                    currentLobby.settings.levels = Int32.Parse(settingPacket.newValue);
                }
                else if(settingPacket.setting == "seed")
                {
                    setSeed(settingPacket.newValue);
                }
                else if (settingPacket.setting == "setSeed")
                {
                    currentLobby.settings.setSeed = (settingPacket.newValue == "True");
                }
                else if (settingPacket.setting == "forfeitOnDeath")
                {
                    currentLobby.settings.forfeitOnDeath = (settingPacket.newValue == "True");
                }
                else if (settingPacket.setting == "levelFilter")
                {
                    currentLobby.settings.levelFilter = settingPacket.newValue;
                }
                else if (settingPacket.setting == "multiplayerItems")
                {
                    currentLobby.settings.useMultiplayerItems = (settingPacket.newValue == "True");
                }

                // After any setting change the values are pushed into the settings widgets, if
                // they have been built.
                currentLobby.settings.updateFields();
            }
            else if (packet.type == "ready")
            {
                currentLobby.playerData[packet.player].ready = !currentLobby.playerData[packet.player].ready;

                ChangeMenuButtons.updateStartButton(true);
            }
            else if (packet.type == "start")
            {
                // A start marks every player ready and the lobby as started, which lifts the
                // ChangeLevel and Update blocks before ButtonStart runs.
                ExtractTracking.extract = 1;

                foreach (var playerData in currentLobby.playerData.Values)
                {
                    playerData.ready = true;
                }

                currentLobby.started = true;

                Console.WriteLine("Starting with seed: " + currentLobby.seed + "\nRepoSeeded seed: " + RepoSeeded.RepoSeeded.currentSeed);

                MenuPageLobby.instance.ButtonStart();
            }
            // Finish gives the lobby the next seed, resets every player's progress, and returns
            // this client with a win only if the server named it the winner.
            if (packet.type == "finish")
            {
                var finish = JsonUtility.FromJson<ServerManager.FinishInboundPacket>(e.Data);

                UIManager.SetToast("");

                setSeed(finish.newSeed);

                // Iterates over a copy of the keys because entries are reassigned inside the loop.
                foreach (var player in currentLobby.playerData.Keys.ToList())
                {
                    currentLobby.playerData[player] = new ServerManager.PlayerData();
                }

                ExtractTracking.extract = 1;

                StartCoroutine(TryReturnToLobby(finish.winner == getPlayerName()));
                // The lobby is marked as no longer started after the return coroutine has begun.
                currentLobby.started = false;
            }
        };

        ws.OnClose += (sender, e) =>
        {
            if(!e.WasClean)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"The websocket to the lobby was closed for unclean reason:\n{e.Reason}\nCode: {e.Code}");
                Console.ResetColor();
                // An unclean drop forgets the socket so ConnectToLobbyWs will build a new one.
                ws = null;
                // Only a live socket's drop starts reconnecting; tryAndReconnect counts its own
                // failed attempts.
                if (!wsOn) return;
                wsOn = false;
                StartCoroutine(tryAndReconnect());
            }
            else
            {
                // A clean close means the player or server ended the session, so the lobby and its
                // seed-related widgets are cleared and nothing reconnects.
                wsOn = false;

                currentLobby.settings.clearSeedFields();
                currentLobby = new ServerManager.Lobby();

                // edge case where you manually disconnect before loading in, return you to the lobby.
                if (!SemiFunc.RunIsLobbyMenu() && !SemiFunc.IsMainMenu())
                {
                    StartCoroutine(TryReturnToLobby(false, true));
                }

                setNewLobbyForTeam();
            }
        };

        // Connects without blocking. The handlers above run once the connection opens, receives
        // data or closes.
        ws.ConnectAsync();
    }

    internal static void sendWsMessage(string message)
    {
        // Messages are dropped without notice unless a connection is marked open.
        if (!wsOn) return;

        ws.SendAsync(message, null);
    }

    /// <summary>
    /// The creator becomes the lobby's only player and its host.
    /// </summary>
    internal void createdLobby(string response)
    {
        currentLobby = JsonConvert.DeserializeObject<Lobby>(response);
        currentLobby.playerData[getPlayerName()] = new PlayerData();

        currentLobby.host = getPlayerName();

        // The key is cut out of the raw response text: it starts just after the first "key":" and
        // runs up to the next quote. For example, "key":"ab12" yields ab12.
        var keyStart = response.IndexOf("\"key\":\"");
        var keyStartIndex = keyStart + "\"key\":\"".Length;
        var keyEndIndex = response.IndexOf("\"", keyStartIndex);
        key = response.Substring(keyStartIndex, keyEndIndex - keyStartIndex);

        // The lobby's seed and multiplayer-item choice are applied to RepoSeeded before the socket
        // connects.
        setSeed(currentLobby.seed);
        RepoSeeded.RepoSeeded.setUseMultiplayerItems(currentLobby.settings.useMultiplayerItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.UseGameItems : RepoSeeded.RepoSeeded.UseMultiplayerItems.DontUseItems);

        ConnectToLobbyWs();
    }

    internal void joinedLobby(string response)
    {
        currentLobby = JsonConvert.DeserializeObject<Lobby>(response);
        // The key is read with JsonUtility from the same response that Newtonsoft read as a Lobby.
        key = (JsonUtility.FromJson<ServerManager.GenericResponse>(response)).key;

        var players = JsonConvert.DeserializeObject<PlayerList>(response);

        // Each player the server lists gets a fresh PlayerData, replacing any entry the Lobby
        // deserialization produced.
        foreach (var player in players.players)
        {
            currentLobby.playerData[player] = new PlayerData();
        }

        setSeed(currentLobby.seed);
        RepoSeeded.RepoSeeded.setUseMultiplayerItems(currentLobby.settings.useMultiplayerItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.UseGameItems : RepoSeeded.RepoSeeded.UseMultiplayerItems.DontUseItems);

        ConnectToLobbyWs();
    }

    /// <summary>
    /// Posts the lobby name, player and key to the start endpoint, with no response handler.
    /// </summary>
    internal IEnumerator StartLobby()
    {
        GenericSafeRequest request = new GenericSafeRequest();
        request.name = currentLobby.name;
        request.player = getPlayerName();
        request.key = key;

        yield return StartCoroutine(postJsonRequest("/api/startlobby", request, null));
    }

    internal void playerWon()
    {
        StartCoroutine(TryReturnToLobby(true));
        // If the local player is still marked ready, a "ready" packet (the same toggle the START
        // button sends) goes to the server and the button label is refreshed.
        if (currentLobby.playerData[getPlayerName()].ready)
        {
            UpdateOutboundPacket packet = new UpdateOutboundPacket();
            packet.type = "ready";
            packet.action = "";
            sendWsMessage(JsonUtility.ToJson(packet));

            ChangeMenuButtons.updateStartButton(true);
        }
        UIManager.SetToast("");
    }

    internal void playerLost()
    {
        // The local player's progress and ready flag are reset before the return to the lobby with
        // a loss.
        currentLobby.playerData[getPlayerName()] = new PlayerData();
        StartCoroutine(TryReturnToLobby(false));
    }

    internal void playerForfeit()
    {
        // The server is told about the forfeit first, and then the player is handled exactly as a
        // loss.
        UpdateOutboundPacket packet = new UpdateOutboundPacket();
        packet.type = "update";
        packet.action = "forfeit";
        sendWsMessage(JsonUtility.ToJson(packet));
        playerLost();
    }

    internal void Patch()
    {
        // The Harmony instance is created once under the plugin GUID. PatchAll applies every
        // [HarmonyPatch] class in this assembly.
        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();
    }

    internal void Unpatch()
    {
        Harmony?.UnpatchSelf();
    }
}
