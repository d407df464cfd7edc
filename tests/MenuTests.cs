/*
 * Checks how the plugin rewires the game's menus. It uses Player launchers with no lobby server
 * and asserts on rendered labels, positions and disabled states. One test boots the game itself
 * and builds buttons through MenuAPI to check that clicks get past a broken button and skip a
 * disabled one.
 */
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using Xunit;

namespace RepoVersus.Tests
{
    public class MenuTests
    {
        [Fact]
        public void Load_patches_the_game_and_builds_its_menus()
        {
            using Player alice = new Player("Alice"), bob = new Player("Bob");
            string main = alice.Show();
            Assert.Contains("RepoVersus v1.0.7 has loaded!", alice.Output);
            // The main menu loses the public, singleplayer and tutorial entries, and Settings and
            // Quit game move to the positions asserted.
            Assert.DoesNotContain("Public Game", main);
            Assert.DoesNotContain("singleplayer]", main);
            Assert.DoesNotContain("Tutorial", main);
            Assert.Contains("[Settings] at (0, -120)", main);
            Assert.Contains("[Quit game] at (0, -200)", main);

            Assert.Contains("[Versus Lobby]", alice.Show("click Create team"));
            Assert.Contains("[Forfeit]", alice.Show("escape"));
            // Bob joins as a member, and his escape menu lacks the Forfeit that Alice's master
            // menu has.
            string memberEscape = bob.Show("click Join Teammate", "escape");
            Assert.Contains("[Quit to menu]", memberEscape);
            Assert.DoesNotContain("Forfeit", memberEscape);
        }

        [Fact]
        public void Menu_buttons_are_rewired_for_versus_play()
        {
            using Player alice = new Player("Alice"), bob = new Player("Bob");
            Assert.Contains("[Join Teammate] at (0, 202)", alice.Show());
            string lobbyMenu = alice.Show("click Create team");
            Assert.Contains("=== Lobby Menu === Alice, master client", lobbyMenu);
            Assert.Contains("[Ready up] (disabled)", lobbyMenu);
            Assert.DoesNotContain("start game", lobbyMenu);
            Assert.Contains("[Create Lobby]", alice.Show("click Versus Lobby"));

            alice.Show("escape", "click Leave", "click Yes");
            // Leaving the team sends an empty toast RPC to the others.
            Assert.Contains("RPC newToast() to Others", alice.Output);

            Assert.Contains("=== Lobby Menu === Bob, member", bob.Show("click Join Teammate"));
            // Only the master can reach a lobby; a member gets this message on the lobby page.
            Assert.Contains("Sorry! For now only the host can join a lobby.", bob.Show("click Versus Lobby"));
        }

        [Fact]
        public void Clicks_go_through_the_plugins_menu_loop_past_a_broken_button()
        {
            Game.Boot(TestGame.Folder(), "Tester");
            for (int i = 0; i < 3; i++) Launcher.Frame();
            // Single throws unless exactly one root is named Menu Canvas; its first child is the
            // parent of the new buttons.
            Transform menu = Engine.Roots().Single(r => r.name == "Menu Canvas").transform.GetChild(0);
            int clicks = 0, disabledClicks = 0;
            MenuButton broken = MenuAPI.CreateREPOButton("Broken", () => { }, menu).GetComponent<MenuButton>();
            // The broken button has no rectTransform and is moved to the front of allMenuButtons,
            // so the click loop meets it before the others.
            broken.rectTransform = null;
            MenuManager.instance.allMenuButtons.Remove(broken);
            MenuManager.instance.allMenuButtons.Insert(0, broken);
            MenuAPI.CreateREPOButton("Counter", () => clicks++, menu);
            MenuAPI.CreateREPOButton("Off", () => disabledClicks++, menu).GetComponent<MenuButton>().enabled = false;

            Launcher.Execute("click Counter");
            Launcher.Execute("click Off");

            // Counter must still get its one click past the broken button, and the disabled Off
            // button must get none.
            Assert.Equal(1, clicks);
            Assert.Equal(0, disabledClicks);
        }

        [Fact]
        public void Lobby_page_without_a_lobby_offers_create_and_join_to_the_master_only()
        {
            using Player alice = new Player("Alice");
            string page = alice.Show("click Create team", "click Versus Lobby");
            Assert.Contains("[Create Lobby]", page);
            Assert.Contains("[Join Lobby]", page);
            Assert.Contains("Lobby name: ()", page);
            // The typed name is shown uppercased with its space dropped, and it is kept after
            // leaving and reopening the page.
            Assert.Contains("Lobby name: (ABC)", alice.Show("type Lobby name ab c", "escape", "click Versus Lobby"));

            // After the master switch Alice is a member, and her lobby page says the leader has no
            // lobby yet instead of offering create and join.
            string member = alice.Show("escape", "hostleft", "click Versus Lobby");
            Assert.Contains("The lobby leader has not", member);
            Assert.Contains("joined a RepoVersus lobby yet.", member);
        }
    }
}
