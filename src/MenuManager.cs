/*
 * Harmony patches that fit the game's lobby and run flow around a versus match, using the static
 * state kept on RepoVersus. The host's lobby page gets a replacement start button. Its label and
 * click behaviour follow the players' ready flags: a click either toggles readiness through the
 * websocket or, once everyone is ready, starts the run locally and over Photon. In multiplayer,
 * level changes and the run manager's update are held back until the lobby is marked started.
 * Finished levels are reported to the server, and reaching the last required level ends the match
 * instead of continuing. Several patches only suppress game behaviour.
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
using TMPro;
using RepoSeeded;
namespace RepoVersus;

/// <summary>
/// Blocks the game's start while a match is running. PreventExtraStart patches the same method the
/// same way.
/// </summary>
[HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonStart))]
public class PreventStart
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original ButtonStart, so the game cannot start
    /// while inMatch is set.
    /// </summary>
    public static bool Prefix()
    {
        return (!RepoVersus.inMatch);
    }
}

public class ChangeMenuButtons {
    /// <summary>
    /// Rewrites the replacement start button's label from the lobby's ready state when update is
    /// true, and in every case re-syncs the outline colour with the label. It relies on
    /// EditLobbyMenu having already built the "New Buttons Holder" under the lobby page.
    /// </summary>
    public static void updateStartButton(bool update)
    {
        Transform startButtonParent = UnityEngine.Object.FindObjectOfType<MenuPageLobby>().transform.Find("New Buttons Holder");
        Transform startButton = startButtonParent.Find("Menu Button - Start");

        if (update)
        {
            // Label choice: "START" when every player is ready (isReady is false for an empty
            // lobby), "READY UP" when there are two or more players and someone is not ready, and
            // "READY" for a lone unready player. For example, two players with one ready gives
            // "READY UP".
            if (RepoVersus.currentLobby.isReady())
            {
                startButton.GetComponentInChildren<TMP_Text>().text = "START";
            }
            else if (RepoVersus.currentLobby.playerData.Count > 1)
            {
                startButton.GetComponentInChildren<TMP_Text>().text = "READY UP";
            }
            else
            {
                startButton.GetComponentInChildren<TMP_Text>().text = "READY";
            }
        }

        // Stops any running outline-thickness tween on the button before its fill colour is
        // overwritten below.
        LeanTween.cancel(startButton.GetComponentInChildren<LeanAddOutlineThicknessLocalized>().Id);

        var label = startButton.GetComponentInChildren<MenuLib.MonoBehaviors.REPOLabel>();
        // The outline fill is copied from the label's current text colour, so both always match
        // after a refresh.
        startButton.GetComponentInChildren<LeanAddOutlineThicknessLocalized>(true).fillColor = label.labelTMP.color;
    }
}

[HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.Start))]
public class EditLobbyMenu
{
    /// <summary>
    /// Runs after the lobby page's Start, only for the master client or in singleplayer. Other
    /// clients keep the game's own lobby buttons.
    /// </summary>
    public static void Postfix()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            MenuPageLobby lobbyMenu = UnityEngine.Object.FindObjectOfType<MenuPageLobby>();
            GameObject originalStartButton = lobbyMenu.startButton;

            GameObject newButtonsHolder = new GameObject("New Buttons Holder");
            newButtonsHolder.transform.SetParent(originalStartButton.transform.parent);
            // The holder sits at the original start button's local position, shifted by (5, -6.5).
            // Its START and BACK children are placed 30 units above and below its centre.
            newButtonsHolder.transform.localPosition = originalStartButton.transform.localPosition + new Vector3(5, -6.5f, 0);

            GameObject newButtons = new GameObject("New Buttons");
            newButtons.transform.SetParent(newButtonsHolder.transform);
            newButtons.transform.localPosition = Vector3.zero;

            GameObject startButton = MenuAPI.CreateButton(
                "START",
                new Vector2(0, 30),
                newButtons.transform,
                newButtons => {
                    // With all players ready, the click starts the run here and tells other Photon
                    // clients to do the same through the "buttonStart" RPC. ButtonStart is still
                    // subject to the PreventStart prefix.
                    if (RepoVersus.currentLobby.isReady())
                    {
                        MenuPageLobby.instance.ButtonStart();

                        if (SemiFunc.IsMasterClient())
                        {
                            PunManager.instance.photonView.RPC("buttonStart", RpcTarget.Others, null);
                        }
                    }
                    else
                    {
                        // Otherwise the click is a ready toggle. The server is told with an empty
                        // action, and the local player's ready flag is flipped straight away
                        // instead of waiting for a reply.
                        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
                        packet.type = "ready";
                        packet.action = "";
                        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));

                        // Indexing by the local player's name expects that player to already be in
                        // playerData, which createdLobby and joinedLobby arrange.
                        RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready = !RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].ready;

                        ChangeMenuButtons.updateStartButton(true);
                    }
                },
                new Vector2(65, 10)
            );

            // The BACK button would close the lobby page back to its parent page, but it is
            // switched off below and only START is shown.
            GameObject backButton = MenuAPI.CreateButton(
                "BACK",
                new Vector2(0, -30),
                newButtons.transform,
                newButtons => MenuManager.instance.PageCloseWithParent(lobbyMenu.gameObject, lobbyMenu.backPage)
            );



            startButton.transform.localRotation = Quaternion.identity;

            // Reparents the holder under the lobby-menu root that MenuLib supplies, keeping its
            // world position (the true argument).
            MenuAPI.AddElementToLobbyMenu(
                parent => {
                    newButtonsHolder.transform.SetParent(parent, true);
                }
            );
            // Passing false only refreshes the outline colour and leaves the "START" text from
            // creation in place.
            ChangeMenuButtons.updateStartButton(false);
            // Hides the game's own start button so the replacement is the only way to start.
            originalStartButton.SetActive(false);
            backButton.SetActive(false);
        }
    }
}

[HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.PopPage))]
public class CloseFancyMenu
{
    public static void Postfix()
    {
        // PopPage also runs outside the closing animation. The versus popup is closed only once
        // the menu page has entered its Outro state.
        if (MenuManager.instance.currentPageState == MenuManager.MenuPageState.Outro)
        {
            RepoVersus.closeLobbyPage();
        }
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.SetLevelCompleted))]
public class FakeLevelCompleted
{
    public static void Postfix()
    {
        // Only the master client or a singleplayer session reports a finished level, so a shared
        // run sends one "level" update per completion.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        ServerManager.UpdateOutboundPacket packet = new ServerManager.UpdateOutboundPacket();
        packet.type = "update";
        packet.action = "level";
        RepoVersus.sendWsMessage(JsonUtility.ToJson(packet));
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.ExtractionForceDone))]
public class InterceptExtraction
{
    /// <summary>
    /// Runs before the forced end of extraction, on the master client only, and not while a return
    /// to the lobby is in progress. Returning false replaces the game's handling with ending the
    /// match.
    /// </summary>
    public static bool Prefix()
    {
        if (SemiFunc.IsMasterClient() && !RepoVersus.returningToLobby)
        {
            // With a level filter set, levels whose names do not match the filter are skipped by
            // advancing RepoSeeded's internal level counter.
            if (!RepoVersus.currentLobby.settings.levelFilter.IsNullOrWhiteSpace())
            {
                var levelMode = RepoVersus.currentLobby.settings.levelFilter;

                var nextLevel = RepoSeeded.RepoSeeded.advanceRNG(RunManager.instance.levelsCompleted - 1);
                var finalLevel = RepoSeeded.RepoSeeded.advanceRNG(RunManager.instance.levelsCompleted);

                // Skipping stops at the first level that matches the filter, or once
                // levelsCompleted plus the skips reaches levels - 1. Each pass asks advanceRNG
                // again after the counter bump.
                for (int skipped = 0; RunManager.instance.levelsCompleted + skipped < (RepoVersus.currentLobby.settings.levels - 1); skipped++)
                {
                    var lvlName = RepoSeeded.RepoSeeded.advanceRNG(RunManager.instance.levelsCompleted).Replace("Level - ", "");
                    // A level counts as excluded when its name holds one of the known area words
                    // but the filter is a different area. A name with none of these words ends the
                    // loop like a match.
                    if ((lvlName.Contains("Shop") && levelMode != "Shop") ||
                        (lvlName.Contains("Manor") && levelMode != "The Manor") ||
                        (lvlName.Contains("Arctic") && levelMode != "The Arctic") ||
                        (lvlName.Contains("Museum") && levelMode != "The Museum") ||
                        (lvlName.Contains("Swamp") && levelMode != "The Swamp") ||
                        (lvlName.Contains("Zero Gravity") && levelMode != "The Zero Gravity")) 
                    {
                        RepoSeeded.RepoSeeded.levelsCompletedInternalRNG++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                // Without a filter, at most one level is skipped, and only when the next level's
                // name holds one of the known area words and more levels remain.
                var nextLevel = RepoSeeded.RepoSeeded.advanceRNG(RunManager.instance.levelsCompleted - 1);
                var finalLevel = RepoSeeded.RepoSeeded.advanceRNG(RunManager.instance.levelsCompleted);

                if (RunManager.instance.levelsCompleted < (RepoVersus.currentLobby.settings.levels - 1) &&
                    (nextLevel.Contains("Shop") ||
                     nextLevel.Contains("Manor") ||
                     nextLevel.Contains("Arctic") ||
                     nextLevel.Contains("Museum") ||
                     nextLevel.Contains("Swamp") ||
                     nextLevel.Contains("Zero Gravity")))
                {
                    RepoSeeded.RepoSeeded.levelsCompletedInternalRNG++;
                }
            }

            // The match ends when levelsCompleted reaches levels - 1. For example, with levels = 3
            // the match ends once two levels have been completed.
            if (RunManager.instance.levelsCompleted >= (RepoVersus.currentLobby.settings.levels - 1))
            {
                // The win path starts a return to the lobby here, and playerWon starts another.
                // The returningToLobby guard in TryReturnToLobby makes the second call exit at
                // once.
                RepoVersus.Instance.StartCoroutine(RepoVersus.Instance.TryReturnToLobby(true));
                RepoVersus.Instance.playerWon();

                return false;
            }
        }

        // Every other case lets the game finish extraction as normal.
        return true;
    }
}

[HarmonyPatch(typeof(RunManagerUI), nameof(RunManagerUI.DisableAllUI))]
public class DeadControl
{
    public static bool Prefix()
    {
        // With forfeit-on-death on, the UI being torn down counts as a forfeit. The original
        // DisableAllUI still always runs, because the prefix returns true.
        if (RepoVersus.currentLobby.settings.forfeitOnDeath)
        {
            RepoVersus.Instance.playerForfeit();
        }

        return true;
    }
}

[HarmonyPatch(typeof(DebugIntroShowStats), "Update")]
public class StatsControl
{
    public static void Prefix()
    {
        // Builds a text block listing the seeded levels and hands it to RepoSeeded's extraInfo,
        // refreshed on every Update of the stats screen.
        string levels = "Levels using the seed:";

        if (RepoVersus.currentLobby.settings == null) return;
        // Lists levels - 1 entries from advanceRNG(0) upward. For example, levels = 3 adds two
        // lines.
        int numLevels = RepoVersus.currentLobby.settings.levels - 1;

        for (int i = 0; i < numLevels; i++)
        {
            levels += $"\n{RepoSeeded.RepoSeeded.advanceRNG(i)}";
        }

        RepoSeeded.RepoSeeded.extraInfo = levels;
    }
}

[HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonStart))]
public class PreventExtraStart
{
    /// <summary>
    /// Same ButtonStart guard as PreventStart. Harmony runs both prefixes, and either one returning
    /// false skips the original.
    /// </summary>
    public static bool Prefix()
    {
        return !RepoVersus.inMatch;
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
public class RepoIntercept
{
    public static bool Prefix()
    {
        // In multiplayer, level changes are refused until the server's "start" message has set the
        // lobby as started. Singleplayer is never blocked.
        if (SemiFunc.IsMultiplayer() && !RepoVersus.currentLobby.started)
        {
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.Update))]
public class RemoveRunManagerUpdate
{
    public static bool Prefix()
    {
        // The run manager's per-frame update is suppressed under the same condition as
        // ChangeLevel, so the run does not advance before the match starts.
        if (SemiFunc.IsMultiplayer() && !RepoVersus.currentLobby.started)
        {
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevelLocal))]
public class LocalRepoIntercept
{
    public static bool Prefix()
    {
        // The local level change is blocked under the same rule, so no client leaves the lobby on
        // its own.
        if (SemiFunc.IsMultiplayer() && !RepoVersus.currentLobby.started)
        {
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.OnJoinedRoom))]
public class HideRoomError
{
    public static bool Prefix(PunManager __instance)
    {
        // OnJoinedRoom is skipped on any PunManager whose photon view is not owned by this client.
        if (!__instance.photonView.IsMine)
        {
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnJoinRoomFailed), new Type[] { typeof(short), typeof(string)} )]
public class HideJoinRoomFailed
{
    public static bool Prefix()
    {
        // Always returns false, so the game's join-failed handling never runs.
        return false;
    }
}

[HarmonyPatch(typeof(GameDirector), nameof(GameDirector.OverrideZeroPlayerDeath))]
public class DontEliminatePlayers
{
    public static bool Prefix()
    {
        // Always skips the game's OverrideZeroPlayerDeath.
        return false;
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.ReloadSceneInternal))]
public class SetMenuReady
{
    public static void Postfix(PunManager __instance)
    {
        // After the scene reload, the client counts as in a match, which blocks ButtonStart and
        // trySetSeed. The lobby key is dropped.
        RepoVersus.inMatch = true;
        RepoVersus.key = null;

        // Resets the shared extraction counter to its starting value of 1 and removes the toast
        // panel left from the previous scene.
        ExtractTracking.extract = 1;
        UIManager.RemoveToastPanel();
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.ReloadScene))]
public class ShowWhoLeft
{
    public static void Postfix()
    {
        // After a reload, one or zero living players counts as a loss for this client.
        if (PunManager.instance.GetAlivePlayerCount() <= 1)
        {
            RepoVersus.Instance.playerLost();
        }
    }
}
