/*
 * Holds the lobby's match settings and shows them as controls in the settings popup. The public
 * fields travel with the Lobby when it is serialized, and the private widget and setting
 * references stay null until putInScrollView builds the controls. Host edits change the fields
 * and, for some options, apply at once to RepoSeeded or the Photon team. Values from the server go
 * the other way through updateFields. clearFields and clearSeedFields switch the setting wrappers
 * off again, for example when the lobby is dropped.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using WebSocketSharp;
using BepInEx.Configuration;
using Steamworks;
using static RepoVersus.ServerManager;
using Photon.Realtime;
using UnityEngine.Networking;

namespace RepoVersus;

using System;
using MenuLib.MonoBehaviors;
using MenuLib;
using UnityEngine;
using TMPro;
using Zorro.Settings;

public partial class ServerManager
{
    public class Settings
    {
        public int levels;
        public string seed;
        public bool setSeed;
        public bool forfeitOnDeath;
        public string levelFilter;
        public bool useMultiplayerItems;

        /// <summary>
        /// The filter choices. Their text has to match the names InterceptExtraction compares
        /// levelFilter against, and index 0, "None", is the fallback.
        /// </summary>
        private string[] levelOptions = {
            "None",
            "Shop",
            "The Manor",
            "The Arctic",
            "The Museum",
            "The Swamp",
            "The Zero Gravity"
        };

        private REPOSlider? levelsSlider = null;
        private IntSetting? levelsSetting = null;
        private REPOInputField? seedInputField = null;
        private StringSetting? seedSetting = null;
        private REPOKeyboardKnob? setSeedKnob = null;
        private BoolSetting? setSeedSetting = null;
        private REPOKeyboardKnob? multiplayerKnob = null;
        private BoolSetting? multiplayerSetting = null;
        private REPOKeyboardKnob? forfeitOnDeathKnob = null;
        private BoolSetting? forfeitOnDeathSetting = null;
        private REPOOptionsSelector? levelFilterKnob = null;
        private StringSetting? levelFilterSetting = null;

        /// <summary>
        /// Recorded by putInScrollView. It is true only when the local player is the lobby's host.
        /// </summary>
        private bool host = false;

        /// <summary>
        /// Defaults describe 3 levels, seed "0", no fixed seed, no forfeit on death, no level
        /// filter and no multiplayer items.
        /// </summary>
        public Settings(int levels = 3, string seed = "0", bool setSeed = false, bool forfeitOnDeath = false, string levelFilter = "None", bool useMultiplayerItems = false)
        {
            this.levels = levels;
            this.seed = seed;
            this.setSeed = setSeed;
            this.forfeitOnDeath = forfeitOnDeath;
            this.levelFilter = levelFilter;
            this.useMultiplayerItems = useMultiplayerItems;
        }

        public void putInScrollView(REPOPopupPage page, bool host)
        {
            // With no page nothing is built, and every widget reference stays null, so
            // updateFields keeps doing nothing.
            if(page == null) return;
            this.host = host;

            GameObject settingsCanvas = page.GetComponentInChildren<Canvas>().gameObject;
            // The canvas is halved in scale and given a higher dynamic pixel density, and each
            // child's canvas controller is switched on before the controls are added.
            settingsCanvas.GetComponent<CanvasScaler>().dynamicPixelsPerUnit = 4;
            settingsCanvas.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

            page.gameObject.transform.D_IterateOverChildren((Transform child) =>
            {
                Prefabs.ToggleCanvasControllerActive(child.gameObject, true);
            });

            var settingsUI = page.gameObject.AddComponent<SettingsUI>();

            page.AddElement(r =>
            {
                var levelSlider = MenuAPI.CreateREPOSlider(
                    "Levels",
                    $"{this.levels}",
                    newValue => {
                        // The slider's float value is cut down to an int before it is stored and
                        // shown as the label.
                        this.levels = (int)newValue;
                        levelsSlider.labelValue = $"{levels}";
                    },
                    r,
                    levels,
                    4,
                    19
                );

                levelsSlider = levelSlider;
                // Each control built below is interactive only for the host. Every other player
                // sees the values read-only.
                levelSlider.elementInteractivity = host;
                // Each control is wrapped in a setting object under its setting name, registered
                // with the page's SettingsUI and loaded right away.
                levelsSetting = new IntSetting(levelSlider, "levels");
                settingsUI.AddSetting(levelsSetting);
                levelsSetting.Load();

                return levelSlider.rectTransform;
            });

            page.AddElement(r =>
            {
                REPOOptionsSelector filter = MenuAPI.CreateREPOOptionsSelector(
                    "Level Filter",
                    levelOptions,
                    levelFilter,
                    newValue => {
                        // A filter change is stored and then copied to the Photon team when the
                        // local player belongs to the lobby.
                        this.levelFilter = newValue;
                        UpdateLevelfilter();
                    },
                    r
                );

                filter.elementInteractivity = host;
                levelFilterKnob = filter;
                levelFilterSetting = new StringSetting(filter, "levelFilter");
                settingsUI.AddSetting(levelFilterSetting);
                levelFilterSetting.Load();

                return filter.rectTransform;
            });

            page.AddElement(r =>
            {
                REPOKeyboardKnob multiplayerKnob = MenuAPI.CreateREPOKnob(
                    "Use Multiplayer Items",
                    newValue => {
                        useMultiplayerItems = newValue == "Yes";
                        // The item mode is applied to RepoSeeded at once, not only when the match
                        // starts.
                        RepoSeeded.RepoSeeded.setUseMultiplayerItems(useMultiplayerItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.UseGameItems : RepoSeeded.RepoSeeded.UseMultiplayerItems.DontUseItems);
                    },
                    r,
                    useMultiplayerItems ? "Yes" : "No"
                );

                // The knob's value is set directly as well as through the initial text, so the
                // first read shows the current field.
                multiplayerKnob.knobValue = useMultiplayerItems ? "Yes" : "No";

                multiplayerKnob.elementInteractivity = host;
                this.multiplayerKnob = multiplayerKnob;
                multiplayerSetting = new BoolSetting(multiplayerKnob, "multiplayerItems");
                settingsUI.AddSetting(multiplayerSetting);
                multiplayerSetting.Load();

                return multiplayerKnob.rectTransform;
            });

            page.AddElement(r =>
            {
                REPOKeyboardKnob forfeitOnDeathKnob = MenuAPI.CreateREPOKnob(
                    "Forfeit on death",
                    newValue => {
                        // Only the field changes here. DeadControl reads it when the UI is torn
                        // down after death.
                        forfeitOnDeath = newValue == "Yes";
                    },
                    r,
                    forfeitOnDeath ? "Yes" : "No"
                );

                forfeitOnDeathKnob.knobValue = forfeitOnDeath ? "Yes" : "No";

                forfeitOnDeathKnob.elementInteractivity = host;
                this.forfeitOnDeathKnob = forfeitOnDeathKnob;
                forfeitOnDeathSetting = new BoolSetting(forfeitOnDeathKnob, "forfeitOnDeath");
                settingsUI.AddSetting(forfeitOnDeathSetting);
                forfeitOnDeathSetting.Load();

                return forfeitOnDeathKnob.rectTransform;
            });

            page.AddElement(r =>
            {
                REPOKeyboardKnob setSeedKnob = MenuAPI.CreateREPOKnob(
                    "Set seed",
                    newValue => {
                        setSeed = newValue == "Yes";
                    },
                    r,
                    setSeed ? "Yes" : "No"
                );

                setSeedKnob.knobValue = setSeed ? "Yes" : "No";

                setSeedKnob.elementInteractivity = host;
                this.setSeedKnob = setSeedKnob;
                setSeedSetting = new BoolSetting(setSeedKnob, "setSeed");
                settingsUI.AddSetting(setSeedSetting);
                setSeedSetting.Load();

                return setSeedKnob.rectTransform;
            });

            page.AddElement(r =>
            {
                REPOInputField inputField = MenuAPI.CreateREPOInputField(
                    "Seed",
                    newValue => {
                        // A typed seed goes through RepoVersus.setSeed, which updates RepoSeeded
                        // and the lobby's seed rather than this object's seed field.
                        RepoVersus.setSeed(newValue);
                    },
                    r,
                    default,
                    true,
                    "",
                    this.seed
                );

                inputField.elementInteractivity = host;
                seedInputField = inputField;
                seedSetting = new StringSetting(inputField, "seed");
                settingsUI.AddSetting(seedSetting);
                seedSetting.Load();

                return inputField.rectTransform;
            });
        }

        private void UpdateLevelfilter()
        {
            // Only a player who is listed in the current lobby pushes the lobby to the team.
            if (!RepoVersus.currentLobby.playerData.ContainsKey(RepoVersus.getPlayerName())) return;
            RepoVersus.setNewLobbyForTeam();
        }

        public void updateFields() // when data comes in from the server, it is expected to be in the game rather than in the lobby, so only update the fields when needed.
        {
            // Runs only once all six widgets exist, meaning putInScrollView has built this popup.
            // Otherwise the incoming values stay in the fields alone.
            if (levelsSlider != null && seedInputField != null && setSeedKnob != null && levelFilterKnob != null && forfeitOnDeathKnob != null && multiplayerKnob != null)
            {
                levelsSlider.slider.value = levels;
                levelsSlider.labelValue = $"{levels}";
                seedInputField.inputField.text = seed;
                setSeedKnob.knobText.text = setSeed ? "Yes" : "No";
                setSeedKnob.knobValue = setSeed ? "Yes" : "No";
                forfeitOnDeathKnob.knobText.text = forfeitOnDeath ? "Yes" : "No";
                forfeitOnDeathKnob.knobValue = forfeitOnDeath ? "Yes" : "No";
                multiplayerKnob.knobText.text = useMultiplayerItems ? "Yes" : "No";
                multiplayerKnob.knobValue = useMultiplayerItems ? "Yes" : "No";

                // A known filter selects its index in levelOptions. An unknown one resets the
                // selector and field to "None" and pushes that choice to the team.
                if (levelOptions.Contains(levelFilter))
                {
                    levelFilterKnob.SetChoice(Array.IndexOf(levelOptions, levelFilter));
                }
                else
                {
                    levelFilterKnob.SetChoice(0);
                    levelFilter = "None";
                    UpdateLevelfilter();
                }

                // The displayed seed and item mode are applied to RepoSeeded again, so the
                // generator matches what the widgets show.
                RepoVersus.setSeed(seed);
                RepoSeeded.RepoSeeded.setUseMultiplayerItems(useMultiplayerItems ? RepoSeeded.RepoSeeded.UseMultiplayerItems.UseGameItems : RepoSeeded.RepoSeeded.UseMultiplayerItems.DontUseItems);
            }
        }

        /// <summary>
        /// Switches off all six setting wrappers, skipping any that were never built.
        /// </summary>
        public void clearFields()
        {
            if(levelsSetting != null)
            {
                levelsSetting.SetActive(false);
            }
            if (levelFilterSetting != null)
            {
                levelFilterSetting.SetActive(false);
            }
            if (seedSetting != null)
            {
                seedSetting.SetActive(false);
            }
            if (setSeedSetting != null)
            {
                setSeedSetting.SetActive(false);
            }
            if (multiplayerSetting != null)
            {
                multiplayerSetting.SetActive(false);
            }
            if (forfeitOnDeathSetting != null)
            {
                forfeitOnDeathSetting.SetActive(false);
            }
        }

        /// <summary>
        /// Switches off only the levels, level filter and set-seed wrappers, leaving the seed,
        /// multiplayer-item and forfeit settings alone.
        /// </summary>
        public void clearSeedFields()
        {
            if (levelsSetting != null)
            {
                levelsSetting.SetActive(false);
            }
            if (levelFilterSetting != null)
            {
                levelFilterSetting.SetActive(false);
            }
            if (setSeedSetting != null)
            {
                setSeedSetting.SetActive(false);
            }
        }
    }
}
