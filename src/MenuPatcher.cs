/*
 * Takes the place of MenuManager's per-frame update with its own copy. That copy resets the
 * current menu ID, runs hover registration and then hover processing for each active button, runs
 * the open or closed state handler, tracks where a left-mouse hold began, and counts down the
 * text-input and cutscene-sound timers. A separate postfix adds a TeamHandler component to the
 * PunManager object when it starts.
 */
using UnityEngine;
using System.Linq;
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(MenuManager))]
    class MenuManagerPatcher
    {
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static bool patch()
        {
            // replaces the original Update method entirely, so it is never called

            var Instance = MenuManager.instance;

            Instance.currentMenuID = "";
            Instance.currentMenuIDTransform = null;
            // ToList copies the buttons into a new list, so changes to allMenuButtons during these
            // loops do not break the iteration.
            var allButtons = Instance.allMenuButtons.ToList<MenuButton>();
            foreach(var button in allButtons)
            {
                // A button takes part if it is hovering, has no parent page, or its page has a
                // page added on top, or else if its page is neither Inactive nor Closing.
                if ((button.hovering || !button.parentPage || button.parentPage.addedPageOnTop) || (button.parentPage.currentPageState != MenuPage.PageState.Inactive && button.parentPage.currentPageState != MenuPage.PageState.Closing))
                {
                    try
                    {
                        // Two separate passes mean that every button registers its hover before
                        // any button processes one. A button that throws NullReferenceException is
                        // skipped, and the rest still run.
                        button.RegisterHover();
                    }
                    catch (System.NullReferenceException)
                    {
                        continue;
                    }
                }
            }
            foreach(var button in allButtons)
            {
                if ((button.hovering || !button.parentPage || button.parentPage.addedPageOnTop) || (button.parentPage.currentPageState != MenuPage.PageState.Inactive && button.parentPage.currentPageState != MenuPage.PageState.Closing))
                {
                    try
                    {
                        button.ProcessHover();
                    }
                    catch (System.NullReferenceException)
                    {
                        continue;
                    }
                }
            }
            // Menu sounds come from the player's position when a PlayerController exists, and from
            // the menu manager's own position otherwise.
            if (PlayerController.instance)
            {
                Instance.soundPosition = PlayerController.instance.transform.position;
            }
            else
            {
                Instance.soundPosition = Instance.transform.position;
            }
            switch (Instance.currentMenuState)
            {
                case MenuManager.MenuState.Open:
                    Instance.StateOpen();
                    // stateStart is cleared after the handler runs, so a handler sees it only on
                    // the frame it was set.
                    Instance.stateStart = false;
                    break;
                case MenuManager.MenuState.Closed:
                    Instance.StateClosed();
                    Instance.stateStart = false;
                    break;
            }
            if (Input.GetMouseButton(0))
            {
                // Vector2.zero means that no hold is being tracked. The first frame of a hold
                // records the position, and releasing the button clears it.
                if (Instance.mouseHoldPosition == Vector2.zero)
                {
                    Instance.mouseHoldPosition = SemiFunc.UIMousePosToUIPos();
                }
            }
            else
            {
                Instance.mouseHoldPosition = Vector2.zero;
            }
            if (Instance.textInputActive)
            {
                // The flag is checked before the timer is lowered, so it clears on the frame after
                // the timer reaches zero. For example, 0.01 minus 0.016 gives -0.006, and the flag
                // clears on the next frame.
                if (Instance.textInputActiveTimer <= 0f)
                {
                    Instance.textInputActive = false;
                }
                Instance.textInputActiveTimer -= Time.deltaTime;
            }
            if (Instance.cutsceneSoundOverride)
            {
                if (Instance.cutsceneSoundOverrideTimer <= 0f)
                {
                    // When the override timer runs out, all eleven menu sounds go back to
                    // defaultSoundType.
                    Instance.cutsceneSoundOverride = false;
                    Instance.soundAction.Type = Instance.defaultSoundType;
                    Instance.soundConfirm.Type = Instance.defaultSoundType;
                    Instance.soundDeny.Type = Instance.defaultSoundType;
                    Instance.soundDud.Type = Instance.defaultSoundType;
                    Instance.soundTick.Type = Instance.defaultSoundType;
                    Instance.soundHover.Type = Instance.defaultSoundType;
                    Instance.soundPageIntro.Type = Instance.defaultSoundType;
                    Instance.soundPageOutro.Type = Instance.defaultSoundType;
                    Instance.soundWindowPopUp.Type = Instance.defaultSoundType;
                    Instance.soundWindowPopUpClose.Type = Instance.defaultSoundType;
                    Instance.soundMove.Type = Instance.defaultSoundType;
                }
                Instance.cutsceneSoundOverrideTimer -= Time.deltaTime;
            }

            return false;
        } 
    }

    [HarmonyPatch(typeof(PunManager))]
    class PunManagerPatcher
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        public static void startPost()
        {
            // The TeamHandler is attached once PunManager's Start has finished.
            PunManager.instance.gameObject.AddComponent<TeamHandler>();
        }
    }
}
