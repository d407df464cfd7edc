/*
 * Links the lobby to a remote server and builds the lobby-settings menu. HTTP calls run as
 * UnityWebRequest coroutines against the configured address, and live events and setting changes
 * go out as JSON over RepoVersus.sendWsMessage. GameSettings.putInScrollView builds two kinds of
 * page. The host gets editable controls, and each change sends a SettingsPacket and then calls
 * RepoVersus.setNewLobbyForTeam. Other players get gray read-only labels stored in ClientFields,
 * which ClientFields.update refreshes from RepoVersus.currentLobby. The static widget references
 * stay null until a page is built, so every refresh checks them first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MenuLib;
using MenuLib.MonoBehaviors;
using RepoSeeded;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;


namespace RepoVersus;

internal static class ServerManager
{
    /// <summary>
    /// Assigned only by the host branch of putInScrollView and cleared by clearSeedFields. It is
    /// null on non-host players, so each write to it is guarded by a null check.
    /// </summary>
    private static REPOInputField seedFieldHost;


    /// <summary>
    /// Sends a websocket "update" packet with action "bounce extract" and does not wait for or
    /// handle any reply.
    /// </summary>
    internal static void finishedExtract()
    {
        UpdateOutboundPacket updateOutboundPacket = new UpdateOutboundPacket();
        updateOutboundPacket.type = "update";
        updateOutboundPacket.action = "bounce extract";
        string encodedMessage = JsonUtility.ToJson(updateOutboundPacket);
        RepoVersus.sendWsMessage(encodedMessage);
    }

    /// <summary>
    /// Same as finishedExtract but with action "bounce level". Both packets differ only in the
    /// action string.
    /// </summary>
    internal static void finishedLevel()
    {
        UpdateOutboundPacket updateOutboundPacket = new UpdateOutboundPacket();
        updateOutboundPacket.type = "update";
        updateOutboundPacket.action = "bounce level";
        string encodedMessage = JsonUtility.ToJson(updateOutboundPacket);
        RepoVersus.sendWsMessage(encodedMessage);
    }

    /// <summary>
    /// Read from the config entry on every access, so a changed address applies to the next
    /// request. Endpoints are appended by plain string concatenation, so the "/" between host and
    /// path must come from one side or the other.
    /// </summary>
    internal static string address => RepoVersus.Instance.serverAddress.Value;

    /// <summary>
    /// Coroutine that issues a GET and ignores the result and any error. The request is disposed
    /// once the yield resumes.
    /// </summary>
    internal static IEnumerator getRequest(string endpoint)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(address + endpoint))
        {
            yield return webRequest.SendWebRequest();
        }
    }

    /// <summary>
    /// Coroutine that POSTs the message as UTF-8 text/plain. On failure it logs the error and never
    /// calls callOnComplete, so callers see no callback. On success the callback receives the raw
    /// response body. It does nothing unless started with StartCoroutine or yielded from another
    /// coroutine.
    /// </summary>
    internal static IEnumerator postTextRequest(string endpoint, string message, Action<string> callOnComplete = null)
    {
        byte[] messageB = Encoding.UTF8.GetBytes(message);
        using (UnityWebRequest www = new UnityWebRequest(address + endpoint, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(messageB);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "text/plain");
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                RepoVersus.Logger.LogError("POST Failed: " + www.error);
            }
            else
            {
                callOnComplete?.Invoke(www.downloadHandler.text);
            }
        }
    }


    /// <summary>
    /// Same flow as postTextRequest, but the body is JsonUtility.ToJson(message). That serializes
    /// only the public (or [SerializeField]) fields of a [Serializable] object, so message should
    /// be one of the packet classes below.
    /// </summary>
    internal static IEnumerator postJsonRequest(string endpoint, object message, Action<string> callOnComplete = null)
    {
        string jsonString = JsonUtility.ToJson(message);
        byte[] messageB = Encoding.UTF8.GetBytes(jsonString);
        using (UnityWebRequest www = new UnityWebRequest(address + endpoint, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(messageB);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                RepoVersus.Logger.LogError("POST Failed: " + www.error);
            }
            else
            {
                callOnComplete?.Invoke(www.downloadHandler.text);
            }
        }
    }

    /// <summary>
    /// Holds the widgets from the non-host branch of putInScrollView so that update can rewrite
    /// them when lobby state changes. All of them are null until that branch runs.
    /// </summary>
    internal static class ClientFields
    {
        public static REPOLabel levelsField;
        public static REPOLabel seedField;
        public static REPOLabel ffOnDeathField;
        public static REPOLabel useMultiplayerItemsField;

        public static REPOButton levelFilterButton;
        public static REPOButton enemyFilterButton;
        /// <summary>
        /// Keyed by level NarrativeName and by shortened enemy name, the same keys the filter lists
        /// use. Rebuilding the page overwrites entries under the same key rather than adding new
        /// ones.
        /// </summary>
        public static Dictionary<string, REPOLabel> levelFilterFields = new Dictionary<string, REPOLabel>();
        public static Dictionary<string, REPOLabel> enemyFilterFields = new Dictionary<string, REPOLabel>();

        /// <summary>
        /// Pulls every displayed value from RepoVersus.currentLobby and pushes it into whichever
        /// widgets exist, skipping any that are null.
        /// </summary>
        public static void update()
        {
            if (ServerManager.seedFieldHost != null)
            {
                ServerManager.seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, tickSound: false);
            }
            // The seed label is also checked for its scroll-view element before its visibility is
            // set.
            if (seedField != null && seedField.repoScrollViewElement != null)
            {
                seedField.labelTMP.text = $"Seed: {RepoVersus.currentLobby.seed}";
                // The seed is shown only when the lobby uses a set seed. With a randomized seed
                // the label stays hidden.
                seedField.repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.setSeed;
            }
            if (levelsField != null)
            {
                levelsField.labelTMP.text = $"Levels: {RepoVersus.currentLobby.settings.levels}";
            }
            if (ffOnDeathField != null)
            {
                ffOnDeathField.labelTMP.text = $"Forfeit on death: {(RepoVersus.currentLobby.settings.forfeitOnDeath ? "On" : "Off")}";
            }
            if (levelFilterButton != null)
            {
                // The "Disabled Levels" button appears only when at least one level is filtered
                // out. An empty levelFilter hides it.
                levelFilterButton.repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.levelFilter.Count != 0;
            }
            // The loop walks the game's own level list and touches only levels that have a
            // registered label.
            foreach (Level level in RunManager.instance.levels)
            {
                if (levelFilterFields.ContainsKey(level.NarrativeName))
                {
                    // A label is visible exactly when its level is in levelFilter, so the popup
                    // lists only the disabled levels.
                    levelFilterFields[level.NarrativeName].repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.levelFilter.Contains(level.NarrativeName);
                }
            }
            if (enemyFilterButton != null)
            {
                enemyFilterButton.repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.enemyFilter.Count != 0;
            }
            // Mirrors the level loop for enemies, using the same shortened names that the labels
            // were keyed by.
            foreach (string enemyName in EnemyFilter.getAllEnemiesWithShortenedName())
            {
                if (enemyFilterFields.ContainsKey(enemyName))
                {
                    enemyFilterFields[enemyName].repoScrollViewElement.visibility = RepoVersus.currentLobby.settings.enemyFilter.Contains(enemyName);
                }
            }
            // The label is a Unity object, so Unity's equality also treats a destroyed label as
            // null.
            if (useMultiplayerItemsField != null)
            {
                bool isOn = RepoVersus.currentLobby.settings.useMultiplayerItems;
                // Besides updating the label, this applies the lobby setting locally: true maps to
                // Override and false to Disabled. The call only happens once the label exists.
                RepoSeeded.RepoSeeded.setUseMultiplayerItems(isOn ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Override : RepoSeeded.RepoSeeded.UseMultiplayerItems.Disabled);
                // The label text reads "Multiplayer items off", so it is shown only when the
                // setting is false.
                useMultiplayerItemsField.repoScrollViewElement.visibility = !isOn;
            }
        }
    }

    /// <summary>
    /// Request body that carries only a lobby name and a player, with no key.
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
        /// Filled from RepoVersus.key when the object is constructed. A key that changes later is
        /// not reflected in an existing instance.
        /// </summary>
        public string key = RepoVersus.key;
    }

    /// <summary>
    /// Lobby options that are shared between host and players and sent as SettingsPacket messages
    /// when changed. The defaults are a random seed, no forfeit, empty filters and multiplayer
    /// items on.
    /// </summary>
    [Serializable]
    public class GameSettings
    {
        public bool setSeed = false;
        public int levels;
        public bool forfeitOnDeath = false;
        public List<string> levelFilter = new List<string>();
        public List<string> enemyFilter = new List<string>();
        public bool useMultiplayerItems = true;
        
        /// <summary>
        /// Adds the settings section to page. When hosting is true it adds live controls bound to
        /// these fields; otherwise it adds labels registered in ClientFields.
        /// </summary>
        public void putInScrollView(REPOPopupPage page, bool hosting)
        {
            if (!hosting)
            {
                // label is reused across several builder delegates. The code dereferences it right
                // after each AddElementToScrollView call, so it relies on the delegate having run
                // inside that call.
                REPOLabel label = null;
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    label = MenuAPI.CreateREPOLabel($"Seed: {RepoVersus.currentLobby.seed}", scrollView);
                    label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    label.labelTMP.color = Color.gray;
                    ClientFields.seedField = label;
                    return label.rectTransform;
                });
                // The text comes from currentLobby.seed, but visibility comes from this instance's
                // setSeed.
                label.repoScrollViewElement.visibility = setSeed;
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    label = MenuAPI.CreateREPOLabel($"Levels: {levels}", scrollView);
                    label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    label.labelTMP.color = Color.gray;
                    ClientFields.levelsField = label;
                    return label.rectTransform;
                }, 0f, -10f);
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    var forfeitLabel = MenuAPI.CreateREPOLabel($"Forfeit on death: {(RepoVersus.currentLobby.settings.forfeitOnDeath ? "On" : "Off")}", scrollView);
                    forfeitLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    forfeitLabel.labelTMP.color = Color.gray;
                    ClientFields.ffOnDeathField = forfeitLabel;
                    return forfeitLabel.rectTransform;
                }, 0f, -10f);
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    label = MenuAPI.CreateREPOLabel("Multiplayer items off", scrollView);
                    label.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    label.labelTMP.color = Color.gray;
                    ClientFields.useMultiplayerItemsField = label;
                    return label.rectTransform;
                });
                // Shown only when multiplayer items are off, matching the rule in
                // ClientFields.update.
                label.repoScrollViewElement.visibility = !useMultiplayerItems;
                
                REPOButton button = null;

                // Builds a right-side popup listing every level as a label, each hidden unless
                // that level is filtered. The button closes the settings page and opens that list.
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    REPOPopupPage disabledPage = MenuAPI.CreateREPOPopupPage("Disabled Levels", REPOPopupPage.PresetSide.Right, false, false);
                    foreach (Level level in RunManager.instance.levels)
                    {
                        REPOLabel levelLabel = null;
                        disabledPage.AddElementToScrollView(delegate (Transform parent)
                        {
                            levelLabel = MenuAPI.CreateREPOLabel(level.NarrativeName, parent);
                            levelLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                            levelLabel.labelTMP.color = Color.gray;
                            ClientFields.levelFilterFields[level.NarrativeName] = levelLabel;
                            return levelLabel.rectTransform;
                        });
                        // The negative bottom padding tightens the spacing between the stacked
                        // name labels.
                        levelLabel.repoScrollViewElement.bottomPadding = -10f;
                        levelLabel.repoScrollViewElement.visibility = levelFilter.Contains(level.NarrativeName);
                    }
                    button = MenuAPI.CreateREPOButton("Disabled Levels", delegate
                    {
                        page.ClosePage();
                        disabledPage.OpenPage();
                    }, scrollView);
                    button.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    button.labelTMP.fontStyle |= FontStyles.Bold;
                    button.labelTMP.fontSize = 30;
                    Vector3 position = button.rectTransform.localPosition;
                    position.x = -7f;
                    button.rectTransform.localPosition = position;
                    ClientFields.levelFilterButton = button;
                    return button.rectTransform;
                }, -10f, -10f);
                // The button is hidden when nothing is filtered, the same rule that update applies
                // later.
                button.repoScrollViewElement.visibility = levelFilter.Count != 0;

                // Same construction as the level list, but over the shortened enemy names and
                // enemyFilter.
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    REPOPopupPage disabledPage = MenuAPI.CreateREPOPopupPage("Disabled Enemies", REPOPopupPage.PresetSide.Right, false, false);
                    foreach (string enemy in EnemyFilter.getAllEnemiesWithShortenedName())
                    {
                        REPOLabel enemyLabel = null;
                        disabledPage.AddElementToScrollView(delegate (Transform parent)
                        {
                            enemyLabel = MenuAPI.CreateREPOLabel(enemy, parent);
                            enemyLabel.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                            enemyLabel.labelTMP.color = Color.gray;
                            ClientFields.enemyFilterFields[enemy] = enemyLabel;
                            return enemyLabel.rectTransform;
                        });
                        enemyLabel.repoScrollViewElement.bottomPadding = -10f;
                        enemyLabel.repoScrollViewElement.visibility = enemyFilter.Contains(enemy);
                    }
                    button = MenuAPI.CreateREPOButton("Disabled Enemies", delegate
                    {
                        page.ClosePage();
                        disabledPage.OpenPage();
                    }, scrollView);
                    button.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    button.labelTMP.fontStyle |= FontStyles.Bold;
                    button.labelTMP.fontSize = 30;
                    Vector3 position = button.rectTransform.localPosition;
                    position.x = -7f;
                    button.rectTransform.localPosition = position;
                    ClientFields.enemyFilterButton = button;
                    return button.rectTransform;
                }, -10f, 0f);
                button.repoScrollViewElement.visibility = enemyFilter.Count != 0;
            }
            else
            {
                // The toggle reads "Randomize seed", so its value is the inverse of setSeed.
                // Switching it ON sets setSeed to false, hides the seed field and sends newValue
                // "False". Its initial state is !setSeed.
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    return MenuAPI.CreateREPOToggle("Randomize seed", delegate (bool randomize)
                    {
                        setSeed = !randomize;
                        // seedFieldHost is dereferenced without a check, so the seed input below
                        // must already exist by the time this toggle is clicked.
                        seedFieldHost.repoScrollViewElement.visibility = setSeed;
                        seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, tickSound: false);
                        SettingsPacket settingsPacket = new SettingsPacket();
                        settingsPacket.setting = "setSeed";
                        settingsPacket.newValue = setSeed.ToString();
                        string encodedMessage = JsonUtility.ToJson(settingsPacket);
                        RepoVersus.sendWsMessage(encodedMessage);
                        // Every host control follows the same order: update the local field,
                        // broadcast the SettingsPacket, then call setNewLobbyForTeam.
                        RepoVersus.setNewLobbyForTeam();
                    }, scrollView, default(Vector2), "ON", "OFF", !setSeed).rectTransform;
                });

                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    // The seed is applied locally through RepoVersus.setSeed before it is
                    // broadcast. With hasSubmitButton false, the callback receives the typed value
                    // directly.
                    seedFieldHost = MenuAPI.CreateREPOInputField("Seed", delegate (string newSeed)
                    {
                        RepoVersus.setSeed(newSeed); // update instantly
                        SettingsPacket settingsPacket = new SettingsPacket();
                        settingsPacket.setting = "seed";
                        settingsPacket.newValue = newSeed;
                        string encodedMessage = JsonUtility.ToJson(settingsPacket);
                        RepoVersus.sendWsMessage(encodedMessage);
                        RepoVersus.setNewLobbyForTeam();
                    }, scrollView, default(Vector2), hasSubmitButton: false, "", RepoVersus.currentLobby.seed);
                    return seedFieldHost.rectTransform;
                });
                // Like the client label, the input is visible only while a set seed is used.
                seedFieldHost.repoScrollViewElement.visibility = setSeed;

                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    return MenuAPI.CreateREPOToggle("Forfeit on death", delegate (bool ffOnDeath)
                    {
                        forfeitOnDeath = ffOnDeath;
                        SettingsPacket settingsPacket = new SettingsPacket();
                        settingsPacket.setting = "forfeitOnDeath";
                        settingsPacket.newValue = forfeitOnDeath.ToString();
                        string encodedMessage = JsonUtility.ToJson(settingsPacket);
                        RepoVersus.sendWsMessage(encodedMessage);
                        RepoVersus.setNewLobbyForTeam();
                    }, scrollView, default(Vector2), "ON", "OFF", forfeitOnDeath).rectTransform;
                });
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    return MenuAPI.CreateREPOToggle("Multiplayer items", delegate (bool mpItems)
                    {
                        useMultiplayerItems = mpItems;
                        // The host applies the RepoSeeded mode immediately, using the same
                        // true-to-Override and false-to-Disabled mapping that clients apply in
                        // update.
                        RepoSeeded.RepoSeeded.setUseMultiplayerItems(mpItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.Override : RepoSeeded.RepoSeeded.UseMultiplayerItems.Disabled);
                        SettingsPacket settingsPacket = new SettingsPacket();
                        settingsPacket.setting = "multiplayerItems";
                        settingsPacket.newValue = mpItems.ToString();
                        string encodedMessage = JsonUtility.ToJson(settingsPacket);
                        RepoVersus.sendWsMessage(encodedMessage);
                        RepoVersus.setNewLobbyForTeam();
                    }, scrollView, default(Vector2), "ON", "OFF", useMultiplayerItems).rectTransform;
                });

                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    // The slider ranges from 1 to 20 and starts at the current levels value. Each
                    // move sends the new count as a string, for example "5".
                    REPOSlider slider = MenuAPI.CreateREPOSlider("Levels", "", delegate (int lvls)
                    {
                        levels = lvls;
                        SettingsPacket settingsPacket = new SettingsPacket();
                        settingsPacket.setting = "levels";
                        settingsPacket.newValue = levels.ToString();
                        string encodedMessage = JsonUtility.ToJson(settingsPacket); 
                        RepoVersus.sendWsMessage(encodedMessage);
                        RepoVersus.setNewLobbyForTeam();
                    }, scrollView, default(Vector2), 1, 20, levels);
                    UIManager.removeSliderBackground(slider);
                    return slider.rectTransform;
                });

                // One variable is reused for both filter buttons. Each topPadding adjustment is
                // applied right after its own AddElementToScrollView call.
                REPOButton filterButton = null;
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    filterButton = MenuAPI.CreateREPOButton("Level filter", delegate { createLevelFilterMenu(page); }, scrollView);
                    filterButton.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    filterButton.labelTMP.fontStyle |= FontStyles.Bold;
                    filterButton.labelTMP.fontSize = 30;
                    Vector3 position = filterButton.rectTransform.localPosition;
                    position.x = -10f;
                    filterButton.rectTransform.localPosition = position;
                    return filterButton.rectTransform;
                });
                filterButton.repoScrollViewElement.topPadding = -20f;
                
                page.AddElementToScrollView(delegate (Transform scrollView)
                {
                    filterButton = MenuAPI.CreateREPOButton("Enemy filter", delegate { createEnemyFilterMenu(page); }, scrollView);
                    filterButton.rectTransform.localScale = new Vector2(0.7f, 0.7f);
                    filterButton.labelTMP.fontStyle |= FontStyles.Bold;
                    filterButton.labelTMP.fontSize = 30;
                    Vector3 position = filterButton.rectTransform.localPosition;
                    position.x = -10f;
                    filterButton.rectTransform.localPosition = position;
                    return filterButton.rectTransform;
                });
                filterButton.repoScrollViewElement.topPadding = -20f;
            }
        }

        /// <summary>
        /// Builds a right-side popup page with one ON/OFF toggle per option. Each toggle starts at
        /// defaultValue(option) and reports (option, newState) to onClick.
        /// </summary>
        private REPOPopupPage createFilterMenu(string name, List<string> options, Action<string, bool> onClick, Func<string, bool> defaultValue)
        {
            REPOPopupPage filterPage = MenuAPI.CreateREPOPopupPage(name, REPOPopupPage.PresetSide.Right, false, true);
            
            foreach (var option in options)
            {
                filterPage.AddElementToScrollView(delegate (Transform parent)
                {
                    return MenuAPI.CreateREPOToggle(option, delegate (bool isOn)
                        {
                            onClick(option, isOn);
                        }, parent, default(Vector2), "ON", "OFF", defaultValue(option)).rectTransform;
                });
            }
            
            return filterPage;
        }
        
        /// <summary>
        /// Writes the host seed input, then delegates to ClientFields.update, which also refreshes
        /// the client labels. Both steps skip widgets that are null.
        /// </summary>
        public void updateFields()
        {
            if (ServerManager.seedFieldHost != null)
            {
                ServerManager.seedFieldHost.inputStringSystem.SetValue(RepoVersus.currentLobby.seed, tickSound: false);
            }
            ServerManager.ClientFields.update();
        }

        /// <summary>
        /// After this call, refreshes skip the seed widgets until putInScrollView creates them
        /// again.
        /// </summary>
        public void clearSeedFields()
        {
            ClientFields.seedField = null;
            seedFieldHost = null;
        }


        /// <summary>
        /// ON means the enemy is allowed and OFF means it is disabled, while enemyFilter stores
        /// only the disabled names. Turning a toggle off adds the name, and the Contains check
        /// keeps duplicates out. Turning it on removes the name.
        /// </summary>
        internal void createEnemyFilterMenu(REPOPopupPage page)
        {
            List<string> options = EnemyFilter.getAllEnemiesWithShortenedName();
            var filterPage = createFilterMenu("Enemy Filter", options, delegate (string enemy, bool on)
            {
                if (!on && !enemyFilter.Contains(enemy))
                {
                    enemyFilter.Add(enemy);
                }
                else if (on)
                {
                    enemyFilter.Remove(enemy);
                }
                SettingsPacket settingsPacket = new SettingsPacket();
                settingsPacket.setting = "enemyFilter";
                // A char plus a string concatenates, so the value is a one-letter state prefix
                // followed by the name. For a name "Name", ON gives "VName" and OFF gives "XName".
                settingsPacket.newValue = (on ? 'V' : 'X') + enemy;
                string encodedMessage = JsonUtility.ToJson(settingsPacket);
                RepoVersus.sendWsMessage(encodedMessage);
                RepoVersus.setNewLobbyForTeam();
            }, (string enemy) => !enemyFilter.Contains(enemy));
            // The Close button closes the filter page and reactivates the settings page, which was
            // hidden with SetActive(false) rather than closed.
            filterPage.AddElement(delegate (Transform parent)
            {
                MenuAPI.CreateREPOButton("Close", delegate
                {
                    filterPage.ClosePage();
                    page.gameObject.SetActive(true);
                }, parent, new Vector2(490f, 19f));
            });
            // The settings page is deactivated before the filter page opens, so only one of the
            // two is visible at a time.
            page.gameObject.SetActive(false);
            filterPage.OpenPage();
        }
        
        internal void createLevelFilterMenu(REPOPopupPage page)
        {
            // Options are the NarrativeName of every level, the same keys that levelFilter and
            // levelFilterFields use.
            List<string> options = RunManager.instance.levels.Select(l => l.NarrativeName).ToList();
            var filterPage = createFilterMenu("Level Filter", options, delegate (string level, bool on)
            {
                // Uses the same add-if-absent and remove-on-ON rule as the enemy filter, so
                // levelFilter holds only disabled levels.
                if (!on && !levelFilter.Contains(level))
                {
                    levelFilter.Add(level);
                }
                else if (on)
                {
                    levelFilter.Remove(level);
                }
                SettingsPacket settingsPacket = new SettingsPacket();
                settingsPacket.setting = "levelFilter";
                settingsPacket.newValue = (on ? 'V' : 'X') + level;
                string encodedMessage = JsonUtility.ToJson(settingsPacket);
                RepoVersus.sendWsMessage(encodedMessage);
                RepoVersus.setNewLobbyForTeam();
            }, (string level) => !levelFilter.Contains(level));
            filterPage.AddElement(delegate (Transform parent)
            {
                MenuAPI.CreateREPOButton("Close", delegate
                {
                    filterPage.ClosePage();
                    page.gameObject.SetActive(true);
                }, parent, new Vector2(490f, 149f));
            });
            page.gameObject.SetActive(false);
            filterPage.OpenPage();
        }
    }
    
    /// <summary>
    /// Generic server reply. Every field, including success, is a string, so callers compare text
    /// rather than bools.
    /// </summary>
    [Serializable]
    public class GenericResponse
    {
        public string success;
        public string error;
        public string seed;
        public string key;
    }

    /// <summary>
    /// Lobby state as held in RepoVersus.currentLobby. Per-player progress is keyed by player name
    /// in playerData.
    /// </summary>
    [Serializable]
    public class Lobby
    {
        public Dictionary<string, PlayerData> playerData = new Dictionary<string, PlayerData>();
        public bool started = false;
        public string name;
        public string host;
        public string seed;
        public GameSettings settings;

        /// <summary>
        /// Puts every player's progress back to level 1 and extract 1 and clears forfeit. The ready
        /// flags, started, seed and settings are left unchanged.
        /// </summary>
        public void reset()
        {
            foreach (PlayerData data in playerData.Values)
            {
                data.level = 1;
                data.extract = 1;
                data.forfeit = false;
            }
        }
    }
    
    [Serializable]
    public class PlayerList
    {
        public List<string> players;
    }

    /// <summary>
    /// Per-player progress. Counters start at 1, matching the values that Lobby.reset restores.
    /// </summary>
    [Serializable]
    public class PlayerData
    {
        public int extract = 1;
        public int level = 1;
        public bool forfeit = false;
        public bool ready = false;
    }
    
    /// <summary>
    /// Outbound event packet. finishedExtract and finishedLevel send it with type "update" and a
    /// "bounce ..." action.
    /// </summary>
    [Serializable]
    public class UpdateOutboundPacket
    {
        public string type;
        public string action;
    }
    
    /// <summary>
    /// type defaults to "setting" so that senders fill only setting and newValue. newValue is
    /// always a string, so bools travel as "True" or "False" and counts as decimal text.
    /// </summary>
    [Serializable]
    public class SettingsPacket
    {
        public string type = "setting";
        public string setting;
        public string newValue;
    }
    
    /// <summary>
    /// Incoming event carrying a type, an action and the name of the player it concerns.
    /// </summary>
    [Serializable]
    public class UpdateInboundPacket
    {
        public string type;
        public string action;
        public string player;
    }
    
    /// <summary>
    /// Incoming end-of-game message carrying the winner and a new seed.
    /// </summary>
    [Serializable]
    public class FinishInboundPacket
    {
        public string type;
        public string winner;
        public string newSeed;
    }
}
