/*
 * Runs a competitive lobby mode for the game against an external lobby server. HTTP requests
 * create or join a lobby, and the server's key is then used to open a websocket. The socket's
 * callbacks are moved onto the main thread, and they update the shared static currentLobby, the
 * menus and the toasts. The host copies that lobby to teammates in the same Photon session through
 * the "setLobby" RPC. When a match ends, TryReturnToLobby brings the player back to the lobby
 * menu. Awake must run first because it sets Instance and the main thread id that the static
 * helpers rely on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Newtonsoft.Json;
using Photon.Pun;
using RepoSeeded;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using WebSocketSharp;

namespace RepoVersus
{
    /// <summary>
    /// BepInEx loads this class as the plugin, and Patch reuses the GUID string as the Harmony id.
    /// </summary>
    [BepInPlugin("Dalnorex.RepoVersus", "RepoVersus", "1.0.7")]
    public class RepoVersus : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. Static members such as Logger and refreshLobbyPage reach instance members
        /// through it, so they must not run before Awake.
        /// </summary>
        internal static RepoVersus Instance { get; private set; } = null!;
        /// <summary>
        /// Per-lobby key from the server, stored by createdLobby or joinedLobby. It goes into the
        /// websocket path and into StartLobby's request, so it must be set before ConnectToLobbyWs
        /// runs.
        /// </summary>
        internal static string key = null!;
        /// <summary>
        /// Makes TryReturnToLobby single-entry. It is set when a return starts and cleared once the
        /// lobby menu is reached, so overlapping finish, win and disconnect triggers produce one
        /// return.
        /// </summary>
        private static bool returningToLobby = false;
        /// <summary>
        /// The single lobby state read by the pages, the socket handlers and the team RPC. On
        /// create, join, clean close or leave without a socket, a new object replaces it rather
        /// than having its fields cleared.
        /// </summary>
        internal static ServerManager.Lobby currentLobby = new ServerManager.Lobby();
        /// <summary>
        /// True while an opened socket is accepted. sendWsMessage drops messages while it is false,
        /// and OnOpen closes a socket that opens while it is already true.
        /// </summary>
        private static bool wsOn = false;
        /// <summary>
        /// While true, trySetSeed ignores seed changes.
        /// </summary>
        public static bool inMatch = false;
        /// <summary>
        /// Lets static members log through the BepInEx logger of Instance.
        /// </summary>
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }
        /// <summary>
        /// Text typed into the lobby name field, with spaces removed and letters upper-cased. The
        /// Create and Join buttons both send it.
        /// </summary>
        private static string currentCode = "";
        /// <summary>
        /// Baseline that each player's level and extract counters are compared against to decide
        /// whether a progress toast appears. Nothing in this class assigns it after its
        /// initializer, so it keeps the values of a new PlayerData.
        /// </summary>
        private static ServerManager.PlayerData highestLevel = new ServerManager.PlayerData();
        internal static string newestToast = "";

        /// <summary>
        /// Read when the lobby page opens. When true, the page title stays "Lobby" instead of
        /// showing the lobby's name.
        /// </summary>
        private ConfigEntry<bool> hideLobbyName;
        internal ConfigEntry<string> serverAddress;

        /// <summary>
        /// The current lobby socket. It is null before the first connect and after an unclean
        /// close, and ConnectToLobbyWs replaces it whenever no live socket exists.
        /// </summary>
        private static WebSocket? ws;
        /// <summary>
        /// Set by openLobbyPage and set to null when Escape closes the page. refreshLobbyPage and
        /// closeLobbyPage do nothing while it is null.
        /// </summary>
        private static REPOPopupPage lobbyPage = null!;

        // The socket raises its events on its own thread; Update runs them on the main thread.
        private static readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();
        /// <summary>
        /// Id of the thread that ran Awake. onMainThread compares against it to decide whether an
        /// action can run immediately.
        /// </summary>
        private static int mainThreadId;

        internal const bool DEBUG = false;

        /// <summary>
        /// Seed change that is skipped during a match, so a running match keeps the seed it started
        /// with.
        /// </summary>
        public static void trySetSeed(string seed)
        {
            if (inMatch) return;
            setSeed(seed);
        }
        
        /// <summary>
        /// Sends the seed to RepoSeeded and records it on the lobby, keeping the two equal. Finish
        /// and setting packets use this path, which ignores inMatch.
        /// </summary>
        public static void setSeed(string seed)
        {
            RepoSeeded.RepoSeeded.setSeed(seed);
            currentLobby.seed = seed;
        }

        /// <summary>
        /// Clears the toast and resets the extract counter to 1. With an open socket it only closes
        /// the socket and leaves the lobby reset to the OnClose handler; without one it resets the
        /// lobby here.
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
                // The guard skips clearing seed fields when the lobby has no settings object.
                if (currentLobby.settings != null) currentLobby.settings.clearSeedFields();
                currentLobby = new ServerManager.Lobby();
            }
        }

        /// <summary>
        /// Builds a string of the given length, with each character drawn independently by
        /// System.Random from 62 letters and digits. A length of 0 gives an empty string.
        /// </summary>
        private static string GenerateRandomChars(int length)
        {
            Random random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>
        /// Cache for the Steam name, filled on the first call to getPlayerName.
        /// </summary>
        private static string? playerName = null;
        /// <summary>
        /// Returns the Steam display name, read once and then cached, with a null name turned into
        /// an empty string. This name identifies the player everywhere here: as the playerData key,
        /// in the host comparison and in the websocket path.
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
        /// Binds the config entries and records Instance and the main thread id. It then applies
        /// Harmony patches, sets the RepoSeeded flags and registers the menu additions.
        /// </summary>
        private void Awake()
        {
            hideLobbyName = Config.Bind("General", "Hide lobby name", false);
            serverAddress = Config.Bind("General", "Server address", "https://lobby-server.example");
            Instance = this;
            mainThreadId = Thread.CurrentThread.ManagedThreadId;

            // Moves the object to the root and marks it HideAndDontSave, which keeps it out of the
            // hierarchy and out of saving so that Update keeps draining the socket queue.
            base.gameObject.transform.parent = null;
            base.gameObject.hideFlags = HideFlags.HideAndDontSave;

            Patch();
            // Seeds reach RepoSeeded through setSeed calls from this class, with random seeds
            // turned off.
            RepoSeeded.RepoSeeded.isLibrary = true;
            RepoSeeded.RepoSeeded.shouldSave = true;
            RepoSeeded.RepoSeeded.randomizeSeed = false;

            // Adds a button to the game's lobby menu that opens the versus lobby page.
            MenuAPI.AddElementToLobbyMenu(parent => { MenuAPI.CreateREPOButton("Versus Lobby", openLobbyPage, parent, new Vector2(128, 64)); });
            MenuAPI.AddElementToEscapeMenu(parent =>
            {
                // Only the master client or a single player gets the Forfeit button in the escape
                // menu.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                MenuAPI.CreateREPOButton("Forfeit", () => { playerForfeit(); },parent, new Vector2(126, 70));
            });

            // Hides the public, singleplayer and tutorial buttons on the main menu. Quit and
            // Settings are then moved into the slots those hidden buttons occupied.
            MenuAPI.AddElementToMainMenu(parent =>
            {
                Transform LeftTransform = parent.Find("LeftTransform");

                Transform Buttons = LeftTransform.Find("Buttons");

                Transform publicButton = Buttons.Find("Menu Button - Public Game");
                publicButton.gameObject.SetActive(false);

                Transform singlePlayerButton = Buttons.Find("Menu Button - singleplayer");
                singlePlayerButton.gameObject.SetActive(false);

                Transform tutorialButton = Buttons.Find("Menu Button - Tutorial");
                tutorialButton.gameObject.SetActive(false);
                
                Transform quitButton = Buttons.Find("Menu Button - Quit game");
                // Quit takes the tutorial slot and Settings takes the singleplayer slot.
                quitButton.localPosition = tutorialButton.localPosition;
                
                Transform settingsButton = Buttons.Find("Menu Button - Settings");
                settingsButton.localPosition = singlePlayerButton.localPosition;
            });

            Logger.LogInfo(
                $"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        /// <summary>
        /// Runs the action at once when called on the main thread; from any other thread it queues
        /// the action for the next Update. Socket callbacks arrive off the main thread but touch
        /// Unity objects and the shared lobby.
        /// </summary>
        private static void onMainThread(Action action)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId) action();
            else mainThreadActions.Enqueue(action);
        }

        /// <summary>
        /// Drains the whole queue each frame in the order the actions were added. Actions queued
        /// while the drain is running also run in that frame.
        /// </summary>
        private void Update()
        {
            while (mainThreadActions.TryDequeue(out Action action)) action();
        }

        /// <summary>
        /// Host only. Serializes the whole lobby to JSON and sends it to every other Photon client,
        /// so teammates mirror it. It runs after socket opens, clean closes and reconnect attempts.
        /// </summary>
        internal static void setNewLobbyForTeam()
        {
            if (!SemiFunc.IsMasterClient()) return;
            PunManager.instance.photonView.RPC("setLobby", RpcTarget.Others, JsonConvert.SerializeObject(currentLobby));
        }

        /// <summary>
        /// A page's content is built when it opens, so refreshing means closing the page and
        /// building a new one from currentLobby.
        /// </summary>
        private static void refreshLobbyPage()
        {
            if (lobbyPage == null) return;
            lobbyPage.ClosePage(true);
            Instance.openLobbyPage();
        }

        internal static void closeLobbyPage()
        {
            if (lobbyPage == null) return;
            lobbyPage.ClosePage(true);
        }

        /// <summary>
        /// Builds the page from currentLobby in one of three cases. With no lobby, a non-host
        /// client sees a waiting message, while the host sees a name field plus Create and Join
        /// buttons. With a lobby, it lists the players and opens a Settings page on the right.
        /// </summary>
        public void openLobbyPage()
        {
            String lobbyPageName = "Lobby";
            if (currentLobby != null && currentLobby.name != null && !hideLobbyName.Value) lobbyPageName = currentLobby.name;
            lobbyPage = MenuAPI.CreateREPOPopupPage(lobbyPageName, REPOPopupPage.PresetSide.Left, false, true, 1.5f);
            // Escape drops the page reference, so later refresh and close calls stop acting on a
            // page that has gone.
            lobbyPage.onEscapePressed = () =>
            {
                lobbyPage = null;
                return true;
            };


            // A lobby without a name counts as not joined.
            if (currentLobby == null || currentLobby.name == null)
            {
                // A non-host client cannot create or join; it sees a message split over two gray
                // labels.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    lobbyPage.AddElementToScrollView(scrollView =>
                    {
                        REPOLabel repoLabel = MenuAPI.CreateREPOLabel("The lobby leader has not",scrollView, new Vector2());
                        repoLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        repoLabel.labelTMP.color = Color.gray;
                        return repoLabel.rectTransform;
                    });
                    
                    lobbyPage.AddElementToScrollView(scrollView =>
                    {
                        REPOLabel repoLabel = MenuAPI.CreateREPOLabel("joined a RepoVersus lobby yet.",scrollView, new Vector2());
                        repoLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        repoLabel.labelTMP.color = Color.gray;
                        return repoLabel.rectTransform;
                    });
                    
                    
                    lobbyPage.OpenPage();
                    return;
                }

                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    // Each edit is normalized, so typing "ab c" stores "ABC".
                    return MenuAPI.CreateREPOInputField("Lobby name", (code) => { currentCode = code.Replace(" ", "").ToUpper(); }, scrollView, new Vector2(), false, "",
                        currentCode).rectTransform;
                });

                lobbyPage.AddElement(page =>
                {
                    MenuAPI.CreateREPOButton("Create Lobby", () =>
                    {
                        // The page refreshes only if the server reports success and the page is
                        // still open when the answer arrives.
                        StartCoroutine(MakeLobby(currentCode, (bool created) =>
                        {
                            if (created && lobbyPage != null)
                            {
                                ChangeMenuButtons.updateStartButton();
                                refreshLobbyPage();
                            }
                        }));
                    }, page, new Vector2(70, 240));
                });
                lobbyPage.AddElement(page =>
                {
                    MenuAPI.CreateREPOButton("Join Lobby", () =>
                    {
                        StartCoroutine(JoinLobby(currentCode, (bool joined) =>
                        {
                            if (joined && lobbyPage != null)
                            {
                                ChangeMenuButtons.updateStartButton();
                                refreshLobbyPage();
                            }
                        }));
                        // The field is cleared right after the join starts. The coroutine already
                        // received the name as its argument, so the request is unaffected.
                        currentCode = "";
                    }, page, new Vector2(190, 240));
                });

                lobbyPage.OpenPage();
                return;
            }

            // Only the master client or a single player gets the Leave button.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                lobbyPage.AddElement(parent =>
                {
                    MenuAPI.CreateREPOButton("Leave Lobby", () =>
                    {
                        leaveLobby();
                        lobbyPage.ClosePage(true);
                        ChangeMenuButtons.updateStartButton();
                    }, parent, new Vector2(50, 35));
                });
            }

            lobbyPage.AddElementToScrollView(scrollView =>
            {
                REPOLabel repoLabel = MenuAPI.CreateREPOLabel("Players", scrollView, new Vector2());
                repoLabel.rectTransform.localScale = new Vector2(0.8f, 0.85f);
                return repoLabel.rectTransform;
            }, 10f, -10f);

            // One gray label per player, taken from the keys of playerData.
            foreach (string playerName in currentLobby.playerData.Keys)
            {
                lobbyPage.AddElementToScrollView(scrollView =>
                {
                    REPOLabel repoLabel = MenuAPI.CreateREPOLabel($"{playerName}", scrollView, new Vector2());
                    repoLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    repoLabel.labelTMP.color = Color.gray;
                    return repoLabel.rectTransform;
                }, 0f, -10f);
            }

            lobbyPage.OpenPage();

            REPOPopupPage settingsPage = MenuAPI.CreateREPOPopupPage("Settings", REPOPopupPage.PresetSide.Right);

            // The last argument is true only when the local name equals the lobby's host name.
            currentLobby.settings.putInScrollView(settingsPage, currentLobby.host == getPlayerName());

            settingsPage.OpenPage(true);
        }

        /// <summary>
        /// Posts the typed name and the player name to /api/createlobby. When the error field is
        /// empty, createdLobby stores the lobby and opens the socket before onCreate(true) runs.
        /// Otherwise a popup shows the error and onCreate(false) runs.
        /// </summary>
        internal IEnumerator MakeLobby(String name, Action<bool> onCreate)
        {
            ServerManager.GenericUnsafeRequest req = new ServerManager.GenericUnsafeRequest();
            req.name = name;
            req.player = getPlayerName();
            yield return StartCoroutine(ServerManager.postJsonRequest("/api/createlobby",
                req,
                response =>
                {
                    // Any response with an error field counts as failure, and that field is shown.
                    bool created = string.IsNullOrEmpty(JsonUtility.FromJson<ServerManager.GenericResponse>(response).error);
                    if (created)
                    {
                        createdLobby(response);
                    }
                    else
                    {
                        String error = JsonUtility.FromJson<ServerManager.GenericResponse>(response).error;
                        MenuManager.instance.PagePopUp("Something went wrong while creating the lobby!", Color.gray, error, "Close", false);
                    }

                    onCreate(created);
                }));
        }

        /// <summary>
        /// Works like MakeLobby but posts to /api/join and passes a successful response to
        /// joinedLobby.
        /// </summary>
        internal IEnumerator JoinLobby(String name, Action<bool> onJoin)
        {
            Logger.LogMessage("Joining lobby " + name + ".\n");
            ServerManager.GenericUnsafeRequest req = new ServerManager.GenericUnsafeRequest();
            req.name = name;
            req.player = getPlayerName();
            yield return StartCoroutine(ServerManager.postJsonRequest("/api/join",
                req,
                response =>
                {
                    bool joined = string.IsNullOrEmpty(JsonUtility.FromJson<ServerManager.GenericResponse>(response).error);
                    if (joined)
                    {
                        joinedLobby(response);
                    }
                    else
                    {
                        String error = JsonUtility.FromJson<ServerManager.GenericResponse>(response).error;
                        MenuManager.instance.PagePopUp("Something went wrong while joining the lobby!", Color.gray, error, "Close", false);
                    }

                    onJoin(joined);
                }));
        }

        private void showWinScreen()
        {
            MenuManager.instance.PagePopUp("Match results", Color.green, "You won!", "Close", false);
        }

        private void showLossScreen()
        {
            MenuManager.instance.PagePopUp("Match results", Color.red, "You lost :(", "Close", false);
        }

        /// <summary>
        /// Shows its popup only if the lobby's match has started, and then clears the toast.
        /// </summary>
        private void showMatchEndedScreen()
        {
            if (!currentLobby.started) return;
            MenuManager.instance.PagePopUp("Match ended", Color.red,
                "The ongoing match has ended, you can now ready up and play another round!", "Close", false);
            UIManager.SetToast("");
        }

        /// <summary>
        /// Brings the player back to the lobby menu and then shows the result. It requests the
        /// lobby level every three seconds until a menu level is reached, then resets run progress
        /// and lobby state. It waits for the lobby menu to open, or for the main menu, and finally
        /// shows a disconnect, win or loss popup.
        /// </summary>
        internal IEnumerator TryReturnToLobby(bool playerWon, bool lostConnection = false)
        {
            // A second call made while a return is running exits at once. For example, a finish
            // packet arriving after playerWon does not start another return.
            if (returningToLobby) yield break;
            returningToLobby = true;

            

            bool startedInLobbyMenu = false;

            RunManager rm = RunManager.instance;
            // Starting on a menu level means the match-ended popup is shown, and the win or loss
            // popup is skipped at the end.
            if (SemiFunc.MenuLevel())
            {
                startedInLobbyMenu = true;
                showMatchEndedScreen();
            }
            
            UIManager.SetToast("");


            // The level change is requested again every three seconds until the current level is a
            // menu level.
            while (!SemiFunc.MenuLevel())
            {
                rm.ChangeLevel(true,SemiFunc.RunIsArena(),RunManager.ChangeLevelType.LobbyMenu);
                yield return new WaitForSeconds(3f);
            }

            // Run progress and lobby state are reset only after the menu level is reached.
            rm.ResetProgress();
            currentLobby.reset();
            ChangeMenuButtons.updateStartButton();
            
            // Waits one frame at a time for the lobby menu to report that it is open. Reaching the
            // main menu also ends the wait.
            while (LobbyMenuOpen.instance == null || !LobbyMenuOpen.instance.opened)
            {
                if (SemiFunc.IsMainMenu()) break;
                yield return null;
            }

            // Cleared before the popups are shown, so a new return can start.
            returningToLobby = false;

            // A lost connection shows only the disconnect popup, with no win or loss result.
            if (lostConnection)
            {
                MenuManager.instance.PagePopUp("Disconnected", Color.red,
                    "You got disconnected from the server. Check the logs for more info.", "Close", false);
                yield break;
            }

            if (startedInLobbyMenu || !SemiFunc.MenuLevel()) yield break;

            if (playerWon)
            {
                showWinScreen();
            }
            else
            {
                showLossScreen();
            }
        }

        /// <summary>
        /// Makes up to ten connect attempts one second apart, stopping early once a socket is alive
        /// or wsOn is set. If no live socket results, the lobby is dropped and the player is
        /// returned with the disconnect popup. Otherwise a "Reconnected" toast appears. In both
        /// cases the host then sends the lobby to teammates.
        /// </summary>
        private IEnumerator tryAndReconnect()
        {
            StartCoroutine(UIManager.SetToast("Disconnected from the server, reconnecting...", 15));

            for (int i = 0; i < 10; i++)
            {
                if (ws != null && ws.IsAlive) break;
                // OnOpen sets wsOn on the main thread, so this also stops the loop when a socket
                // opened between two checks.
                if (wsOn) break;
                ConnectToLobbyWs();
                yield return new WaitForSeconds(1f);
            }

            // After ten failed tries, about ten seconds have passed.
            if (ws == null || !ws.IsAlive)
            {
                wsOn = false;
                currentLobby.settings.clearSeedFields();
                currentLobby = new ServerManager.Lobby();
                StartCoroutine(TryReturnToLobby(false, true));
            }
            else
            {
                StartCoroutine(UIManager.SetToast("Reconnected to the server!", 5));
            }

            setNewLobbyForTeam();
        }


        internal void ConnectToLobbyWs()
        {
            if (ws != null && ws.IsAlive) return;
            Console.WriteLine("Connecting to the websocket");
            // ws for http and wss for https.
            ws = new WebSocket($"ws{ServerManager.address.Substring(4)}/ws/{currentLobby.name}/{getPlayerName()}/{key}");
            ws.OnOpen += (sender, e) => onMainThread(() =>
            {
                Console.WriteLine("Connected to the websocket");
                // When wsOn is already set, the open is treated as a second connection and the
                // socket is closed. In both cases the host then sends the lobby to teammates.
                if (wsOn)
                {
                    ws.Close();
                }
                else
                {
                    wsOn = true;
                }


                setNewLobbyForTeam();
            });

            // Dispatches on packet.type: update, join, leave, setting, ready, start or finish. Any
            // other type changes nothing.
            ws.OnMessage += (sender, e) => onMainThread(() =>
            {
                // Every message is first read as the common packet. Setting and finish messages
                // are read again from the same text with their own packet types.
                ServerManager.UpdateInboundPacket packet = JsonUtility.FromJson<ServerManager.UpdateInboundPacket>(e.Data);
                Console.WriteLine("Message received: " + e.Data);
                if (packet.type == "update")
                {
                    // A level update resets that player's extract count to 1 and then raises their
                    // level. The toast names the level before the increment: at level 2 it reports
                    // level 2 completed, and the player moves to level 3.
                    if (packet.action == "level")
                    {
                        currentLobby.playerData[packet.player].extract = 1;
                        if (!(currentLobby.playerData[packet.player].level < highestLevel.level))
                        {
                            UIManager.SetToast(
                                $"{packet.player} has completed level {currentLobby.playerData[packet.player].level}.");
                        }
                        currentLobby.playerData[packet.player].level++;
                    }
                    else if (packet.action == "extract")
                    {
                        // The extract toast appears only for a player not behind highestLevel in
                        // both level and extract. It names the extract number before the
                        // increment.
                        if (currentLobby.playerData[packet.player].level >= highestLevel.level && !(currentLobby.playerData[packet.player].extract < highestLevel.extract))
                        {
                            UIManager.SetToast(
                                $"{packet.player} has completed extract {currentLobby.playerData[packet.player].extract} in level {currentLobby.playerData[packet.player].level}.");
                        }

                        currentLobby.playerData[packet.player].extract++;
                    }
                    else if (packet.action == "forfeit")
                    {
                        StartCoroutine(UIManager.SetToast($"{packet.player} has forfeit the match.", 10));
                    }
                }
                else if (packet.type == "join")
                {
                    // A joining player gets a new PlayerData; a name that is already present is
                    // overwritten.
                    currentLobby.playerData[packet.player] = new ServerManager.PlayerData();
                    ChangeMenuButtons.updateStartButton();
                }
                else if (packet.type == "leave")
                {
                    int remainingReadyPlayers = 0;
                    currentLobby.playerData.Remove(packet.player);
                    foreach (KeyValuePair<string, ServerManager.PlayerData> player in currentLobby.playerData)
                    {
                        // The loop leaves the count at 0 only when the local player is ready and
                        // no other remaining player is ready, and also when no players remain. A
                        // count of 0 in a started match means the local player wins.
                        if (player.Value.ready && player.Key != getPlayerName())
                        {
                            remainingReadyPlayers++;
                            break;
                        }

                        if (currentLobby.playerData[getPlayerName()].ready) continue;
                        remainingReadyPlayers++;
                        break;
                    }

                    // A started match with no other ready player counts as a win for the local
                    // player.
                    if (remainingReadyPlayers == 0 && currentLobby.started)
                    {
                        playerWon();
                    }


                    // When the host leaves, the socket is closed and the OnClose handler takes
                    // over.
                    if (packet.player == currentLobby.host)
                    {
                        ws.Close();
                    }

                    ChangeMenuButtons.updateStartButton();
                }
                else if (packet.type == "setting")
                {
                    ServerManager.SettingsPacket settingPacket =
                        JsonUtility.FromJson<ServerManager.SettingsPacket>(e.Data);
                    if (settingPacket.setting == "levels")
                    {
                        // The levels value arrives as text and is parsed as an integer.
                        currentLobby.settings.levels = int.Parse(settingPacket.newValue);
                    }
                    else if (settingPacket.setting == "seed")
                    {
                        setSeed(settingPacket.newValue);
                    }
                    else if (settingPacket.setting == "setSeed")
                    {
                        // Flags arrive as text, and only the exact string "True" sets them; any
                        // other text clears them.
                        currentLobby.settings.setSeed = settingPacket.newValue == "True";
                    }
                    else if (settingPacket.setting == "forfeitOnDeath")
                    {
                        currentLobby.settings.forfeitOnDeath = settingPacket.newValue == "True";
                    }
                    else if (settingPacket.setting == "levelFilter")
                    {
                        // A filter change is a delta. The first character selects the operation
                        // and is always stripped: with "VFoo", "Foo" is removed; with "XFoo",
                        // "Foo" is added unless already present.
                        bool isMinus = settingPacket.newValue.StartsWith("V");
                        settingPacket.newValue = settingPacket.newValue.Remove(0, 1);

                        if (!isMinus)
                        {
                            if (!currentLobby.settings.levelFilter.Contains(settingPacket.newValue))
                            {
                                currentLobby.settings.levelFilter.Add(settingPacket.newValue);
                            }
                        }
                        else
                        {
                            currentLobby.settings.levelFilter.Remove(settingPacket.newValue);
                        }
                    }
                    else if (settingPacket.setting == "enemyFilter")
                    {
                        bool isMinus = settingPacket.newValue.StartsWith("V");
                        settingPacket.newValue = settingPacket.newValue.Remove(0, 1);

                        if (!isMinus)
                        {
                            if (!currentLobby.settings.enemyFilter.Contains(settingPacket.newValue))
                            {
                                currentLobby.settings.enemyFilter.Add(settingPacket.newValue);
                            }
                        }
                        else
                        {
                            currentLobby.settings.enemyFilter.Remove(settingPacket.newValue);
                        }

                    }
                    else if (settingPacket.setting == "multiplayerItems")
                    {
                        currentLobby.settings.useMultiplayerItems = settingPacket.newValue == "True";
                    }


                    // Runs after every setting packet, including one with an unknown setting name.
                    currentLobby.settings.updateFields();
                }
                else if (packet.type == "ready")
                {
                    // Each ready message flips the flag, so two messages for the same player
                    // return it to its prior value.
                    currentLobby.playerData[packet.player].ready = !currentLobby.playerData[packet.player].ready;
                    ChangeMenuButtons.updateStartButton();
                }
                else if (packet.type == "start")
                {
                    // A start marks every player ready, resets the extract counter, flags the
                    // match as started, logs both seeds and presses the game's start button.
                    ExtractTracking.extract = 1;
                    foreach (ServerManager.PlayerData playerData in currentLobby.playerData.Values)
                    {
                        playerData.ready = true;
                    }
                    currentLobby.started = true;
                    Console.WriteLine(
                        "Starting with seed: " + currentLobby.seed + "\nRepoSeeded seed: " + RepoSeeded.RepoSeeded.currentSeed);
                    MenuPageLobby.instance.ButtonStart();
                }

                if (packet.type == "finish")
                {
                    // A finish applies the new seed and gives every player a new PlayerData. The
                    // keys are copied with ToList because the loop writes to the dictionary.
                    ServerManager.FinishInboundPacket finishPacket =
                        JsonUtility.FromJson<ServerManager.FinishInboundPacket>(e.Data);

                    UIManager.SetToast("");
                    setSeed(finishPacket.newSeed);
                    foreach (string player in currentLobby.playerData.Keys.ToList())
                    {
                        currentLobby.playerData[player] = new ServerManager.PlayerData();
                    }

                    ExtractTracking.extract = 1;

                    // The local player wins only if the winner name equals their own name. started
                    // is cleared after StartCoroutine, which runs up to its first yield, so a
                    // player already on a menu level still sees the match-ended popup.
                    StartCoroutine(TryReturnToLobby(finishPacket.winner == getPlayerName()));
                    currentLobby.started = false;
                        
                }
            });
            ws.OnClose += (sender, e) => onMainThread(() =>
            {
                // An unclean close keeps the lobby and may reconnect; a clean close ends the
                // lobby.
                if (!e.WasClean)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(
                        $"The websocket to the lobby was closed for unclean reason:\n{e.Reason}\nCode: {e.Code}");
                    Console.ResetColor();
                    ws = null;
                    // Only a live socket's drop starts reconnecting; tryAndReconnect counts its own
                    // failed attempts.
                    if (!wsOn) return;
                    wsOn = false;
                    StartCoroutine(tryAndReconnect());
                }
                else
                {
                    // A clean close drops the lobby. Outside the lobby menu and the main menu, the
                    // player is returned with the disconnect popup.
                    wsOn = false;
                    currentLobby.settings.clearSeedFields();
                    currentLobby = new ServerManager.Lobby();

                    if (!SemiFunc.RunIsLobbyMenu() && !SemiFunc.IsMainMenu())
                    {
                        StartCoroutine(TryReturnToLobby(false, true));
                    }

                    setNewLobbyForTeam();
                }
            });
            ws.ConnectAsync();
        }

        /// <summary>
        /// Sends only while wsOn is true, asynchronously and with no completion callback.
        /// </summary>
        internal static void sendWsMessage(String message)
        {
            if (!wsOn) return;
            ws.SendAsync(message, null);
        }

        /// <summary>
        /// Host path. It reads the lobby from the response, adds the local player and sets the host
        /// to the local name. It then takes the key, sends the seed and the multiplayer item mode
        /// to RepoSeeded, and opens the socket last, because the key is part of the socket path.
        /// </summary>
        internal void createdLobby(String response)
        {
            currentLobby = JsonConvert.DeserializeObject<ServerManager.Lobby>(response);
            //I believe the server, that as host, we "joined" the lobby.
            currentLobby.playerData[getPlayerName()] = new ServerManager.PlayerData();
            currentLobby.host = getPlayerName();

            // The key is cut from the raw text: in {"key":"abc","x":1}, the text starts after
            // "key":" and ends at the next quote, giving abc.
            int startIndex = response.IndexOf("\"key\":\"") + "\"key\":\"".Length;
            int endIndex = response.IndexOf("\"", startIndex);
            key = response.Substring(startIndex, endIndex - startIndex);

            setSeed(currentLobby.seed);
            RepoSeeded.RepoSeeded.setUseMultiplayerItems(currentLobby.settings.useMultiplayerItems
                ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Yes
                : RepoSeeded.RepoSeeded.UseMultiplayerItems.No_DuplicateVanillaItems);
            ConnectToLobbyWs();
        }

        /// <summary>
        /// Join path. The key is read as a response field, and each name in the players list gets a
        /// new PlayerData. The seed and item mode are then applied and the socket is opened.
        /// </summary>
        internal void joinedLobby(String response)
        {
            currentLobby = JsonConvert.DeserializeObject<ServerManager.Lobby>(response);
            key = JsonUtility.FromJson<ServerManager.GenericResponse>(response).key;
            ServerManager.PlayerList playerList = JsonConvert.DeserializeObject<ServerManager.PlayerList>(response);
            foreach (string player in playerList.players)
            {
                currentLobby.playerData[player] = new ServerManager.PlayerData();
            }

            setSeed(currentLobby.seed);
            RepoSeeded.RepoSeeded.setUseMultiplayerItems(currentLobby.settings.useMultiplayerItems
                ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Yes
                : RepoSeeded.RepoSeeded.UseMultiplayerItems.No_DuplicateVanillaItems);
            ConnectToLobbyWs();
        }

        /// <summary>
        /// Posts the lobby name, the player name and the key to /api/startlobby with no response
        /// handler, so the result is not checked here.
        /// </summary>
        internal IEnumerator StartLobby()
        {
            ServerManager.GenericSafeRequest request = new ServerManager.GenericSafeRequest();
            request.name = currentLobby.name;
            request.player = getPlayerName();
            request.key = key;
            yield return StartCoroutine(ServerManager.postJsonRequest("/api/startlobby", request, null));
        }

        /// <summary>
        /// Starts the return to the lobby as a winner. If the local player is still marked ready,
        /// it sends a ready packet, which the ready handler treats as a toggle, and refreshes the
        /// start button.
        /// </summary>
        internal void playerWon()
        {
            StartCoroutine(TryReturnToLobby(true));
            if (currentLobby.playerData[getPlayerName()].ready)
            {
                ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                packet.type = "ready";
                packet.action = "";
                sendWsMessage(JsonUtility.ToJson(packet));
                ChangeMenuButtons.updateStartButton();
            }
            UIManager.SetToast("");
        }

        /// <summary>
        /// Resets the local player's data and starts the return to the lobby as a loser.
        /// </summary>
        internal void playerLost()
        {
            currentLobby.playerData[getPlayerName()] = new ServerManager.PlayerData();
            StartCoroutine(TryReturnToLobby(false));
        }

        /// <summary>
        /// Reports the forfeit over the socket, where it is dropped if no socket is active, and
        /// then handles the loss locally.
        /// </summary>
        internal void playerForfeit()
        {
            ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
            packet.type = "update";
            packet.action = "forfeit";
            sendWsMessage(JsonUtility.ToJson(packet));
            playerLost();
        }

        internal void Patch()
        {
            // Creates the Harmony instance only once, so repeated calls do not make a second one.
            // PatchAll applies the patch classes in this assembly.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            // Removes the patches made under this Harmony id, and does nothing if Patch never ran.
            Harmony?.UnpatchSelf();
        }
    }
}
