using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuManager))]
    class pleaseHelpOhgodFuckUI
    {
        /// <summary>
        /// Replaces MenuManager.Update entirely by returning false. Any behaviour of the game's
        /// Update not repeated here does not run.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("Update")]
        static bool patch()
        {
            MenuManager __instance = MenuManager.instance;

            // The hover target is cleared every frame before buttons register again.
            __instance.currentMenuID = "";
            __instance.currentMenuIDTransform = null;

            // Iterates a copy, so buttons added or removed during hover calls cannot break the
            // loop.
            List<MenuButton> list = __instance.allMenuButtons.ToList();
            foreach (MenuButton button in list)
            {
                // Skips a button that is not hovered and whose page is inactive or closing, unless
                // a page sits on top. Buttons without a parent page are always handled.
                if ((!button.hovering && button.parentPage && !button.parentPage.addedPageOnTop)
                    && (button.parentPage.currentPageState == MenuPage.PageState.Inactive || button.parentPage.currentPageState == MenuPage.PageState.Closing))
                {
                    continue;
                }
                // A NullReferenceException skips only that button, not the rest of the frame.
                try
                {
                    button.RegisterHover();
                }
                catch (NullReferenceException)
                {
                    continue;
                    //When the for loop encounters an undefined object (yes, that can happen due to other mods / menu improvements)
                    //It basically skipped to the next object instead of wanting to kill the program
                }
            }

            // Every button registers its hover before any button processes it.
            foreach (MenuButton button in list)
            {
                if ((!button.hovering && button.parentPage && !button.parentPage.addedPageOnTop)
                    && (button.parentPage.currentPageState == MenuPage.PageState.Inactive || button.parentPage.currentPageState == MenuPage.PageState.Closing))
                {
                    continue;
                }
                try
                {
                    button.ProcessHover();
                }
                catch (NullReferenceException)
                {
                    continue;
                              //When the for loop encounters an undefined object (yes, that can happen due to other mods / menu improvements)
                              //It basically skipped to the next object instead of wanting to kill the program
                }
            }

            // Menu sounds play at the player, or at the manager when there is no player.
            if (PlayerController.instance)
            {
                __instance.soundPosition = PlayerController.instance.transform.position;
            }
            else
            {
                __instance.soundPosition = __instance.transform.position;
            }

            switch (__instance.currentMenuState)
            {
                case MenuManager.MenuState.Open:
                    __instance.StateOpen();
                    // stateStart is cleared after the state handler has run once.
                    __instance.stateStart = false;
                    break;
                case MenuManager.MenuState.Closed:
                    __instance.StateClosed();
                    __instance.stateStart = false;
                    break;
            }
            if (Input.GetMouseButton(0))
            {
                // Zero means "not held", so the press position is captured only once per press.
                if (__instance.mouseHoldPosition == Vector2.zero)
                {
                    __instance.mouseHoldPosition = SemiFunc.UIMousePosToUIPos();
                }
            }
            else
            {
                __instance.mouseHoldPosition = Vector2.zero;
            }
            if (__instance.textInputActive)
            {
                // The check comes before the decrement, so the flag clears one frame after the
                // timer reaches zero.
                if (__instance.textInputActiveTimer <= 0)
                {
                    __instance.textInputActive = false;
                }
                __instance.textInputActiveTimer -= Time.deltaTime;
            }
            if (__instance.cutsceneSoundOverride)
            {
                // When the timer runs out, every menu sound goes back to the default type.
                if (__instance.cutsceneSoundOverrideTimer <= 0)
                {
                    __instance.cutsceneSoundOverride = false;
                    __instance.soundAction.Type = __instance.defaultSoundType;
                    __instance.soundConfirm.Type = __instance.defaultSoundType;
                    __instance.soundDeny.Type = __instance.defaultSoundType;
                    __instance.soundDud.Type = __instance.defaultSoundType;
                    __instance.soundTick.Type = __instance.defaultSoundType;
                    __instance.soundHover.Type = __instance.defaultSoundType;
                    __instance.soundPageIntro.Type = __instance.defaultSoundType;
                    __instance.soundPageOutro.Type = __instance.defaultSoundType;
                    __instance.soundWindowPopUp.Type = __instance.defaultSoundType;
                    __instance.soundWindowPopUpClose.Type = __instance.defaultSoundType;
                    __instance.soundMove.Type = __instance.defaultSoundType;
                    
                }
                __instance.cutsceneSoundOverrideTimer -= Time.deltaTime;
            }

            return false;
        }
    }
}
