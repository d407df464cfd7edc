/*
 * Replaces MenuManager.Update entirely and performs its per-frame work in this code. Each frame it
 * runs two hover passes over the menu buttons, skipping idle buttons on inactive or closing pages,
 * and passes over any button that throws NullReferenceException. It also updates the sound
 * position, runs the open or closed state handler, tracks where a mouse hold began, and counts
 * down the text-input and cutscene-sound timers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuManager))]
    class MenuManagerPatcher
    {
        [HarmonyPrefix, HarmonyPatch("Update")]
        static bool patch()
        {
            MenuManager menuManager = MenuManager.instance;

            // The current menu ID and transform are cleared each frame before the hover passes
            // run.
            menuManager.currentMenuID = "";
            menuManager.currentMenuIDTransform = null;

            // Iterates a copy, so changes to allMenuButtons during the calls below cannot break
            // the foreach.
            List<MenuButton> list = menuManager.allMenuButtons.ToList();
            foreach (MenuButton button in list)
            {
                // A button is skipped only if it is not hovered, has a parent page with nothing
                // added on top, and that page is Inactive or Closing. A button with no parent page
                // is never skipped.
                if ((!button.hovering && button.parentPage && !button.parentPage.addedPageOnTop)
                    && (button.parentPage.currentPageState == MenuPage.PageState.Inactive || button.parentPage.currentPageState == MenuPage.PageState.Closing))
                {
                    continue;
                }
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

            // Every button registers hover before any button processes it.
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

            if (PlayerController.instance)
            {
                menuManager.soundPosition = PlayerController.instance.transform.position;
            }
            else
            {
                menuManager.soundPosition = menuManager.transform.position;
            }

            switch (menuManager.currentMenuState)
            {
                case MenuManager.MenuState.Open:
                    menuManager.StateOpen();
                    // stateStart is cleared after the state handler has run once with it set.
                    menuManager.stateStart = false;
                    break;
                case MenuManager.MenuState.Closed:
                    menuManager.StateClosed();
                    menuManager.stateStart = false;
                    break;
            }
            if (Input.GetMouseButton(0))
            {
                // Records the UI position where the hold began; zero marks that no hold is
                // recorded.
                if (menuManager.mouseHoldPosition == Vector2.zero)
                {
                    menuManager.mouseHoldPosition = SemiFunc.UIMousePosToUIPos();
                }
            }
            else
            {
                menuManager.mouseHoldPosition = Vector2.zero;
            }
            if (menuManager.textInputActive)
            {
                // The timer is checked before it is decremented. Example: 0.02 with deltaTime
                // 0.016 goes to 0.004, then -0.012, and the flag drops on the third frame.
                if (menuManager.textInputActiveTimer <= 0)
                {
                    menuManager.textInputActive = false;
                }
                menuManager.textInputActiveTimer -= Time.deltaTime;
            }
            if (menuManager.cutsceneSoundOverride)
            {
                // When the override expires, every listed menu sound is returned to
                // defaultSoundType.
                if (menuManager.cutsceneSoundOverrideTimer <= 0)
                {
                    menuManager.cutsceneSoundOverride = false;
                    menuManager.soundAction.Type = menuManager.defaultSoundType;
                    menuManager.soundConfirm.Type = menuManager.defaultSoundType;
                    menuManager.soundDeny.Type = menuManager.defaultSoundType;
                    menuManager.soundDud.Type = menuManager.defaultSoundType;
                    menuManager.soundTick.Type = menuManager.defaultSoundType;
                    menuManager.soundHover.Type = menuManager.defaultSoundType;
                    menuManager.soundPageIntro.Type = menuManager.defaultSoundType;
                    menuManager.soundPageOutro.Type = menuManager.defaultSoundType;
                    menuManager.soundWindowPopUp.Type = menuManager.defaultSoundType;
                    menuManager.soundWindowPopUpClose.Type = menuManager.defaultSoundType;
                    menuManager.soundMove.Type = menuManager.defaultSoundType;
                    
                }
                menuManager.cutsceneSoundOverrideTimer -= Time.deltaTime;
            }

            // Returning false skips the original Update.
            return false;
        }
    }
}
