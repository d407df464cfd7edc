/*
 * Holds the lobby model, the game settings and the HTTP helpers for the versus mode. Settings live
 * in a GameSettings instance inside RepoVersus.currentLobby. The host edits them with menu
 * controls, and each change is sent as a SettingsPacket over RepoVersus.sendWsMessage and then
 * passed on with RepoVersus.setNewLobbyForTeam. Other players get read-only labels, kept in
 * ClientFields, that update() redraws from currentLobby. The static seedFieldHost is shared by
 * both paths. The POST coroutines send a UTF-8 body to the base address and hand the response text
 * to a callback only when the request succeeds.
 */
using MenuLib;
using MenuLib.MonoBehaviors;
using Newtonsoft.Json;
using RepoSeeded;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RepoVersus
{
    /// <summary>
    /// The nested classes marked [Serializable] are written with JsonUtility.ToJson, which writes
    /// their public fields, so the field names are the wire names.
    /// </summary>
    internal static class ServerManager
    {
        /// <summary>
        /// Base URL that every request joins with its endpoint path by plain string concatenation,
        /// so endpoints must start with their own separator.
        /// </summary>
        private static string address = "https://lobby-server.example";

        /// <summary>
        /// Request body carrying only a name and a player, with no key field.
        /// </summary>
        [Serializable]
        public class GenericUnsafeRequest
        {
            public string name;
            public string player;
        }

        [Serializable]
        public class GenericSafeRequest
        {
            public string name;
            public string player;
            /// <summary>
            /// Takes the value of RepoVersus.key when the object is constructed, so a later change
            /// to that key does not reach requests already built.
            /// </summary>
            public string key = RepoVersus.key;
        }

        /// <summary>
        /// Progress of one player inside a Lobby. reset() sets level and extract back to these
        /// starting values of 1.
        /// </summary>
        [Serializable]
        public class PlayerData
        {
            public int extract = 1; // 1 is default because leaving the level should count as being on extract 1
            public int level = 1;
            public bool forfeit = false;
            public bool ready = false;
        }



        /// <summary>
        /// Match options that the host edits and that are shown to clients. putInScrollView builds
        /// the page for either role, and updateFields redraws it after the lobby changes.
        /// </summary>
        [Serializable]
        public class GameSettings
        {
            public int levels;
            public bool setSeed = false;
            public bool forfeitOnDeath = false;
            public string levelFilter = "All";
            public bool useMultiplayerItems = true;

            /// <summary>
            /// Builds the settings section of a lobby page. With hosting false it adds gray labels
            /// scaled to 0.7 and stores each one in ClientFields. With hosting true it adds
            /// controls whose callbacks change this instance, broadcast a SettingsPacket and then
            /// call setNewLobbyForTeam.
            /// </summary>
            public void putInScrollView(REPOPopupPage page, bool hosting)
            {
                // Client branch: these labels are only shown, and ClientFields.update later
                // rewrites their text and visibility from currentLobby.
                if (!hosting)
                {
                    // Seed
                    REPOLabel seedLabel = null;
                    page.AddElementToScrollView(scrollView =>
                    {
                        seedLabel = MenuAPI.CreateREPOLabel("Seed: " + RepoVersus.currentLobby.seed, scrollView, Vector2.zero);
                        seedLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        seedLabel.labelTMP.color = Color.gray;
                        ClientFields.seedField = seedLabel;
                        return seedLabel.rectTransform;
                    }, 0f, 0f);
                    // seedLabel is assigned inside the builder lambda and read right after the
                    // call, which relies on AddElementToScrollView running the builder before it
                    // returns. The seed line is shown only when a set seed is in use.
                    seedLabel.repoScrollViewElement.visibility = setSeed;

                    // Levels
                    page.AddElementToScrollView(scrollView =>
                    {
                        REPOLabel label = MenuAPI.CreateREPOLabel($"Levels: {levels}", scrollView, Vector2.zero);
                        label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        label.labelTMP.color = Color.gray;
                        ClientFields.levelsField = label;
                        return label.rectTransform;
                    }, 0f, -10f);

                    // Forfeit on death
                    page.AddElementToScrollView(scrollView =>
                    {
                        REPOLabel label = MenuAPI.CreateREPOLabel("Forfeit on death: " + (RepoVersus.currentLobby.settings.forfeitOnDeath ? "On" : "Off"), scrollView, Vector2.zero);
                        label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        label.labelTMP.color = Color.gray;
                        ClientFields.ffOnDeathField = label;
                        return label.rectTransform;
                    }, 0f, -10f);

                    // Filter
                    REPOLabel filterLabel = null;
                    page.AddElementToScrollView(scrollView =>
                     {
                         // "All" is shown as is, and any other filter gets the prefix "Only ". For
                         // example, a filter of "X" is shown as "Only X".
                         filterLabel = MenuAPI.CreateREPOLabel(levelFilter == "All" ? levelFilter : "Only " + levelFilter, scrollView, Vector2.zero);
                         filterLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                         filterLabel.labelTMP.color = Color.gray;
                         ClientFields.levelFilterField = filterLabel;
                         return filterLabel.rectTransform;
                     }, 0f, -10f);
                    // The filter line is hidden while no filter is active.
                    filterLabel.repoScrollViewElement.visibility = levelFilter != "All";

                    // Multiplayer items
                    REPOLabel mpItemsLabel = null;
                    page.AddElementToScrollView(scrollView =>
                    {
                        mpItemsLabel = MenuAPI.CreateREPOLabel("Multiplayer items off", scrollView, Vector2.zero);
                        mpItemsLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                        mpItemsLabel.labelTMP.color = Color.gray;
                        ClientFields.useMultiplayerItemsField = mpItemsLabel;
                        return mpItemsLabel.rectTransform;
                    }, 0f, 0f);
                    // This label is a notice that only shows when multiplayer items are turned
                    // off.
                    mpItemsLabel.repoScrollViewElement.visibility = !useMultiplayerItems;
                }
                else
                {
                    // Seed
                    page.AddElementToScrollView(
                       scrollView => MenuAPI.CreateREPOToggle("Randomize seed",
                       randomize =>
                       {
                           // The toggle asks whether to randomize, which is the opposite of
                           // setSeed. Turning it ON gives setSeed false, hides the seed field and
                           // sends newValue "False". The toggle therefore starts at !setSeed.
                           setSeed = !randomize;
                           seedFieldHost.repoScrollViewElement.visibility = setSeed;
                           // Refreshes the seed field with the lobby's current seed, so that
                           // revealing it shows the active value rather than stale input.
                           seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, false);
                           SettingsPacket settingsPacket = new SettingsPacket();
                           settingsPacket.setting = "setSeed";
                           settingsPacket.newValue = setSeed.ToString();
                           RepoVersus.sendWsMessage(JsonUtility.ToJson(settingsPacket));
                           // The packet is sent before setNewLobbyForTeam, and every host control
                           // below uses the same order.
                           RepoVersus.setNewLobbyForTeam();
                       }, scrollView, Vector2.zero, "ON", "OFF", !setSeed).rectTransform);

                    // Seed field
                    page.AddElementToScrollView(scrollView =>
                    {
                        // Kept in the static seedFieldHost so that the randomize toggle,
                        // updateFields and ClientFields.update can reach it after this builder has
                        // returned.
                        seedFieldHost = MenuAPI.CreateREPOInputField("Seed",
                        newSeed =>
                        {
                            // RepoVersus.setSeed applies the typed seed locally before it is
                            // broadcast under the setting name "seed".
                            RepoVersus.setSeed(newSeed);
                            SettingsPacket settingsPacket = new SettingsPacket();
                            settingsPacket.setting = "seed";
                            settingsPacket.newValue = newSeed;
                            RepoVersus.sendWsMessage(JsonUtility.ToJson(settingsPacket));
                            RepoVersus.setNewLobbyForTeam();
                        },
                        scrollView, Vector2.zero, false, "", RepoVersus.currentLobby.seed);
                        return seedFieldHost.rectTransform;
                    });
                    // Hidden at first unless a set seed is already in use, in the same way the
                    // randomize toggle shows and hides it.
                    seedFieldHost.repoScrollViewElement.visibility = setSeed;

                    // Forfeit on death
                    page.AddElementToScrollView(
                       scrollView => MenuAPI.CreateREPOToggle("Forfeit on death",
                       ffOnDeath =>
                       {
                           forfeitOnDeath = ffOnDeath;
                           SettingsPacket settingsPacket = new SettingsPacket();
                           settingsPacket.setting = "forfeitOnDeath";
                           settingsPacket.newValue = forfeitOnDeath.ToString();
                           RepoVersus.sendWsMessage(JsonUtility.ToJson(settingsPacket));
                           RepoVersus.setNewLobbyForTeam();
                       }, scrollView, Vector2.zero, "ON", "OFF", forfeitOnDeath).rectTransform);

                    // Level amount
                    page.AddElementToScrollView(scrollView =>
                    {
                        // Integer slider from 1 to 20 that starts at the current levels value.
                        // Each change sends the number as text, for example "7".
                        REPOSlider slider = MenuAPI.CreateREPOSlider("Levels",
                        "",
                        (lvls) =>
                        {
                            levels = lvls;
                            SettingsPacket settingsPacket = new SettingsPacket();
                            settingsPacket.setting = "levels";
                            settingsPacket.newValue = levels.ToString();
                            string payload = JsonUtility.ToJson(settingsPacket);

                            RepoVersus.sendWsMessage(payload);
                            RepoVersus.setNewLobbyForTeam();
                        }, scrollView, Vector2.zero, 1, 20, levels);
                        UIManager.removeSliderBackground(slider);
                        return slider.rectTransform;
                    });

                    // Level filter
                    page.AddElementToScrollView(scrollView =>
                    {
                        // Choices are "All" followed by the NarrativeName of each entry in
                        // RunManager.instance.levels, so index 0 always means no filter.
                        List<string> options = new List<string>();
                        options.Add("All");
                        foreach (Level level in RunManager.instance.levels)
                        {
                            options.Add(level.NarrativeName);
                        }

                        // This overload takes a string array, and the callback receives the chosen
                        // string, which becomes both levelFilter and the packet value.
                        REPOSlider slider = MenuAPI.CreateREPOSlider("Level filter", "", s =>
                        {
                            levelFilter = s;
                            SettingsPacket settingsPacket = new SettingsPacket();
                            settingsPacket.setting = "levelFilter";
                            settingsPacket.newValue = s;
                            string payload = JsonUtility.ToJson(settingsPacket);

                            RepoVersus.sendWsMessage(payload);
                            RepoVersus.setNewLobbyForTeam();
                        },
                        scrollView,
                        options.ToArray(),
                        levelFilter);
                        UIManager.removeSliderBackground(slider);
                        return slider.rectTransform;
                    });

                    // Multiplayer items
                    page.AddElementToScrollView(
                       scrollView => MenuAPI.CreateREPOToggle("Multiplayer items",
                       mpItems =>
                       {
                           useMultiplayerItems = mpItems;
                           // Applies the choice to RepoSeeded on the host right away, while
                           // clients apply it in ClientFields.update when the lobby arrives.
                           RepoSeeded.RepoSeeded.setUseMultiplayerItems(mpItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Yes : RepoSeeded.RepoSeeded.UseMultiplayerItems.No);
                           SettingsPacket settingsPacket = new SettingsPacket();
                           settingsPacket.setting = "multiplayerItems";
                           settingsPacket.newValue = mpItems.ToString();
                           RepoVersus.sendWsMessage(JsonUtility.ToJson(settingsPacket));
                           RepoVersus.setNewLobbyForTeam();
                       }, scrollView, Vector2.zero, "ON", "OFF", useMultiplayerItems).rectTransform);
                }
            }

            /// <summary>
            /// Redraws whichever settings elements exist. The host seed field is refreshed both
            /// here and again inside ClientFields.update, and every value is read from
            /// RepoVersus.currentLobby, not from this instance.
            /// </summary>
            public void updateFields()
            {
                if (seedFieldHost != null)
                {
                    seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, false);
                }
                ClientFields.update();
            }

            /// <summary>
            /// Clears the stored seed widgets so that later updates skip them until a page is built
            /// again.
            /// </summary>
            public void clearSeedFields()
            {
                ClientFields.seedField = null;
                seedFieldHost = null;
            }
        }

        /// <summary>
        /// Host seed input, shared by every GameSettings instance and by ClientFields. It is null
        /// while no host page holds it.
        /// </summary>
        private static REPOInputField seedFieldHost = null;

        /// <summary>
        /// References to the client-side labels. Each one stays null until putInScrollView builds
        /// it, and update() skips those that are null.
        /// </summary>
        internal static class ClientFields
        {
            public static REPOLabel levelsField = null;
            public static REPOLabel seedField = null;
            public static REPOLabel ffOnDeathField = null;
            public static REPOLabel levelFilterField = null;
            public static REPOLabel useMultiplayerItemsField = null;

            /// <summary>
            /// Rewrites client labels from RepoVersus.currentLobby. For example, levels 5 gives
            /// "Levels: 5", and setSeed false hides the seed line.
            /// </summary>
            public static void update()
            {
                if (seedFieldHost != null)
                {
                    seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, false);
                }

                // The seed label also needs its scroll-view element, because visibility is set
                // through it.
                if (seedField != null && seedField.repoScrollViewElement != null)
                {
                    seedField.labelTMP.text = "Seed: " + RepoVersus.currentLobby.seed;
                    seedField.repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.setSeed;
                }
                if (levelsField != null)
                {
                    levelsField.labelTMP.text = "Levels: " + RepoVersus.currentLobby.settings.levels.ToString();
                }
                if (ffOnDeathField != null)
                {
                    ffOnDeathField.labelTMP.text = "Forfeit on death: " + (RepoVersus.currentLobby.settings.forfeitOnDeath ? "On" : "Off");
                }
                if (levelFilterField != null)
                {
                    string filter = RepoVersus.currentLobby.settings.levelFilter;
                    levelFilterField.labelTMP.text = filter == "All" ? filter : "Only " + filter;
                    levelFilterField.repoScrollViewElement.visibility = filter != "All";
                }
                if (useMultiplayerItemsField != null)
                {
                    bool value = RepoVersus.currentLobby.settings.useMultiplayerItems;
                    // Besides hiding the notice, this applies the lobby's setting to RepoSeeded.
                    // That happens only when this label exists, which means a client page has been
                    // built.
                    RepoSeeded.RepoSeeded.setUseMultiplayerItems(value ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Yes : RepoSeeded.RepoSeeded.UseMultiplayerItems.No);
                    useMultiplayerItemsField.repoScrollViewElement.visibility = !value;
                }
            }
        }

        /// <summary>
        /// Full lobby state. It holds a Dictionary, which JsonUtility does not serialize, and the
        /// shown code reads it with JsonConvert in TeamHandler.setLobby.
        /// </summary>
        [Serializable]
        public class Lobby
        {
            // General
            public string name;
            public string host;
            public string seed;
            public GameSettings settings;
            /// <summary>
            /// Progress for each player, keyed by the player string.
            /// </summary>
            public Dictionary<string, PlayerData> playerData = new Dictionary<string, PlayerData>();

            // Runtime variables
            public bool started = false;

            /// <summary>
            /// Puts every player back at level 1, extract 1 and not forfeited. ready, started and
            /// settings are left as they are, and an empty dictionary makes this a no-op.
            /// </summary>
            public void reset()
            {
                foreach (PlayerData player in playerData.Values)
                {
                    player.level = 1;
                    player.extract = 1;
                    player.forfeit = false;
                }
            }
        }

        [Serializable]
        public class GenericResponse
        {
            /// <summary>
            /// success is read as a string, not a bool.
            /// </summary>
            public string success;
            public string error;
            public string seed;
            public string key;
        }

        [Serializable]
        public class PlayerList
        {
            public List<string> players;
        }

        /// <summary>
        /// Outgoing progress notice whose action is filled in by finishedExtract or finishedLevel.
        /// </summary>
        [Serializable]
        public class UpdateOutboundPacket
        {
            public string type;
            public string action;
        }

        [Serializable]
        public class SettingsPacket
        {
            /// <summary>
            /// The type is fixed to "setting", so only setting and newValue vary, and both are sent
            /// as strings.
            /// </summary>
            public string type = "setting";
            public string setting;
            public string newValue;
        }

        /// <summary>
        /// Incoming update naming the player it applies to.
        /// </summary>
        [Serializable]
        public class UpdateInboundPacket
        {
            public string type;
            public string action;
            public string player;
        }

        /// <summary>
        /// Incoming end-of-match message with the winner and the next seed.
        /// </summary>
        [Serializable]
        public class FinishInboundPacket
        {
            public string type;
            public string winner;
            public string newSeed;
        }

        /// <summary>
        /// Sends {"type":"update","action":"bounce extract"} over the websocket, with no player
        /// field, and waits for nothing.
        /// </summary>
        internal static void finishedExtract()
        {
            UpdateOutboundPacket packet = new UpdateOutboundPacket();
            packet.type = "update";
            packet.action = "bounce extract";
            RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
        }

        /// <summary>
        /// Same as finishedExtract, but with the action "bounce level".
        /// </summary>
        internal static void finishedLevel()
        {
            UpdateOutboundPacket packet = new UpdateOutboundPacket();
            packet.type = "update";
            packet.action = "bounce level";
            RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
        }

        /// <summary>
        /// Sends a GET and disposes the request once it completes. The response is not read, so the
        /// caller learns only that the coroutine has finished.
        /// </summary>
        internal static IEnumerator getRequest(string endpoint)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(address + endpoint))
            {
                yield return webRequest.SendWebRequest();
            }
        }

        /// <summary>
        /// Must run as a coroutine. It posts the message as a raw UTF-8 text/plain body and keeps
        /// the response text in a buffer.
        /// </summary>
        internal static IEnumerator postTextRequest(string endpoint, string message, Action<string> callOnComplete = null)
        {
            byte[] messageB = System.Text.Encoding.UTF8.GetBytes(message);

            using (UnityWebRequest www = new UnityWebRequest(address + endpoint, "POST"))
            {
                // Create a UploadHandlerRaw with the data
                www.uploadHandler = new UploadHandlerRaw(messageB);
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "text/plain");

                // Send the request
                yield return www.SendWebRequest();

                // A failed request is only logged, and callOnComplete is not invoked, so callers
                // waiting on the callback never hear back.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    RepoVersus.Logger.LogError("POST Failed: " + www.error);
                }
                else
                {
                    if (callOnComplete != null)
                    {
                        callOnComplete(www.downloadHandler.text);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as postTextRequest, but the object is serialized and sent as application/json.
        /// </summary>
        internal static IEnumerator postJsonRequest(string endpoint, object message, Action<string> callOnComplete = null)
        {
            // JsonUtility writes the public fields of a [Serializable] object, so a
            // GenericSafeRequest becomes name, player and key.
            string json = JsonUtility.ToJson(message);
            byte[] messageB = System.Text.Encoding.UTF8.GetBytes(json);

            using (UnityWebRequest www = new UnityWebRequest(address + endpoint, "POST"))
            {
                // Create a UploadHandlerRaw with the data
                www.uploadHandler = new UploadHandlerRaw(messageB);
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");

                // Send the request
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    RepoVersus.Logger.LogError("POST Failed: " + www.error);
                }
                else
                {
                    if (callOnComplete != null)
                    {
                        callOnComplete(www.downloadHandler.text);
                    }
                }
            }
        }
    }
}
