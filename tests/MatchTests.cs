/*
 * Plays matches from start to results. Start brings a TwoTeams pair from the lobby into run level
 * 1. Inputs such as extract, complete, die and the escape menu's Forfeit then drive the run, and
 * the tests assert on toasts, RPCs and result pages in each side's log. Pushed takes the lobby a
 * master last sent to its team, so a teammate's launcher can be given it as an rpc input. The last
 * test calls the plugin's static seed methods directly rather than through a launcher.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoVersus.Tests
{
    /// <summary>The match, played by launchers against the lobby server stand-in.</summary>
    public class MatchTests
    {
        /// <summary>Both close what is open, Bob readies up and Alice starts the match; both are in run level 1.</summary>
        private static void Start(TwoTeams teams, string close = "escape")
        {
            // Bob readies first because Alice's Start match is only enabled once he is ready.
            // close is escape for the lobby page, or click Close when a finished match has left
            // the results page open.
            teams.Bob.Send(close, "click Ready up");
            teams.Alice.ShowUntil("[Start match] at", close);
            teams.Alice.ShowUntil("Run level 1", "click Start match");
            teams.Bob.ShowUntil("Run level 1");
        }

        /// <summary>The lobby the master last pushed to its team.</summary>
        private static string Pushed(Player master) =>
            Regex.Matches(master.Output, @"RPC setLobby\((.*)\) to Others").Cast<Match>().Last().Groups[1].Value;

        [Fact]
        public void Extractions_and_levels_reach_the_other_team_and_levels_missed_while_away_are_caught_up()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            // Five levels keep the three completions below from reaching the count that ends the
            // match.
            alice.Send("slide Levels 5");
            Start(teams);

            // Each extract and the completion give Bob a toast naming Alice, numbered by extract
            // and level; the level toast is awaited because it comes last.
            alice.Send("extract", "extract", "complete");
            bob.Seen("RPC newToast(Alice has completed level 1.) to Others", 1);
            Assert.Contains("RPC newToast(Alice has completed extract 1 in level 1.) to Others\n", bob.Output);
            Assert.Contains("RPC newToast(Alice has completed extract 2 in level 1.) to Others\n", bob.Output);
            Assert.Contains("Toast: Alice has completed level 1.", bob.Show());
            // Alice's own completion toast is also pushed to her own team.
            Assert.Contains("RPC newToast(Alice has completed level 1.) to Others", alice.Output);

            // The completion made while the sockets are down is followed by the reconnect on both
            // sides. The level 3 toast is awaited, and the level 2 toast must already be in Bob's
            // log, so the level done while away was caught up.
            teams.Server.Drop();
            alice.Send("complete");
            alice.Seen("Reconnected to the server!", 1);
            bob.Seen("Reconnected to the server!", 1);
            alice.Send("complete");
            bob.Seen("RPC newToast(Alice has completed level 3.) to Others", 1);
            Assert.Contains("RPC newToast(Alice has completed level 2.) to Others\n", bob.Output);
        }

        [Fact]
        public void The_first_through_the_levels_wins_and_everyone_goes_back_with_the_new_seed()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            // The server counts each player's level updates and ends the match once the count
            // reaches the Levels setting. At 1, Alice's first completion takes her count from 0 to
            // 1 and wins; the server then resets every count and sends finish with a new seed.
            alice.Send("slide Levels 1");
            Start(teams);

            string won = alice.ShowUntil("# Match results", "complete");
            Assert.Contains("=== Lobby Menu === Alice", won);
            Assert.Contains("You won!", won);
            string lost = bob.ShowUntil("# Match results");
            Assert.Contains("=== Lobby Menu === Bob", lost);
            Assert.Contains("You lost :(", lost);

            // The new seed is read from the finish message in Alice's log; the server draws it
            // from 100000 to 999999.
            string seed = Regex.Match(alice.Output, "\"type\":\"finish\",\"winner\":\"Alice\",\"newSeed\":\"(\\d+)\"").Groups[1].Value;
            // Click Close leaves the results page, and both sides must then start the next match
            // with the seed from finish.
            Start(teams, "click Close");
            Assert.Contains("Starting with seed: " + seed + "\nRepoSeeded seed: " + seed, alice.Output);
            Assert.Contains("Starting with seed: " + seed + "\nRepoSeeded seed: " + seed, bob.Output);
        }

        [Fact]
        public void Forfeit_in_the_escape_menu_tells_the_others_and_sends_the_player_back_with_the_loss()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            Start(teams);

            // The forfeit ends the match for Alice only: Bob stays in his run and gets a toast.
            string lost = alice.ShowUntil("# Match results", "escape", "click Forfeit");
            Assert.Contains("=== Lobby Menu === Alice", lost);
            Assert.Contains("You lost :(", lost);
            bob.Seen("RPC newToast(Alice has forfeit the match., 10) to Others", 1);
            string run = bob.Show();
            Assert.Contains("Run level 1", run);
            Assert.Contains("Toast: Alice has forfeit the match.", run);
        }

        [Fact]
        public void Dying_replays_the_run_from_its_save_or_restarts_it_and_forfeits_when_forfeit_on_death_is_on()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server);
            alice.Enter("abc");
            // Alice plays alone; only the first line of the run page is compared, and after die
            // the same level 1 comes up again.
            string first = alice.ShowUntil("Run level 1", "escape", "click Start match").Split('\n')[0];
            Assert.StartsWith(first + "\nRun level 1", alice.Show("die"));

            // Waiting for the extract toast makes sure the extract has been counted before the
            // next input.
            alice.WaitFor("completed extract 1 in level 1.", "extract");
            string second = alice.ShowUntil("Run level 2", "complete").Split('\n')[0];
            alice.WaitFor("completed extract 1 in level 2.", "extract");
            Assert.StartsWith(second + "\nRun level 2", alice.Show("die"));
            // After dying in level 2 with one extract, two more extracts reach only extract 2, so
            // the extract count starts again from zero when the level is replayed.
            alice.WaitFor("completed level 2.", "extract", "extract", "complete");
            Assert.Contains("completed extract 2 in level 2.", alice.Output);
            Assert.DoesNotContain("completed extract 3 in level 2.", alice.Output);

            alice.ShowUntil("# Match results", "escape", "click Forfeit");
            // With Forfeit on death switched on, a death ends the match with a loss instead of a
            // replay.
            alice.ShowUntil("Run level 1", "click Close", "click Versus Lobby", "toggle Forfeit on death ON", "escape", "click Start match");
            string lost = alice.ShowUntil("# Match results", "die");
            Assert.Contains("=== Lobby Menu === Alice", lost);
            Assert.Contains("You lost :(", lost);
        }

        [Fact]
        public void Levels_and_enemies_switched_off_never_come_up_unless_every_level_is_off()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server);
            alice.Enter("abc");
            // The fixed seed makes the enemy list asserted below the same on every run. Every
            // level is switched off here, along with Duck and Group of Gnomes.
            alice.Send("toggle Randomize seed OFF", "type Seed 1003", "click Level filter", "toggle The Manor OFF", "toggle The Arctic OFF",
                "toggle The Museum OFF", "toggle The Swamp OFF", "toggle The Zero Gravity OFF", "click Close",
                "click Enemy filter", "toggle Duck OFF", "toggle Group of Gnomes OFF", "click Close");
            string all = alice.ShowUntil("Run level 1", "escape", "click Start match");
            Assert.DoesNotContain("The Zero Gravity", all);
            Assert.Contains("Run level 1, enemies: Enemy - Spewer,", all);

            alice.ShowUntil("# Match results", "escape", "click Forfeit");
            // Switching The Museum back on leaves it the only allowed level, so both level 1 and
            // level 2 must be The Museum.
            alice.Send("click Close", "click Versus Lobby", "click Level filter", "toggle The Museum ON", "click Close", "escape");
            Assert.Contains("=== The Museum ===", alice.ShowUntil("Run level 1", "click Start match"));
            string next = alice.ShowUntil("Run level 2", "complete");
            Assert.Contains("=== The Museum ===", next);
            Assert.Contains("Run level 2, enemies: Enemy - Spewer,", next);
        }

        [Fact]
        public void The_master_pushes_the_lobby_and_toasts_to_its_team()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server), carol = new Player("Carol", server);
            alice.Enter("abc");
            // Carol makes her own team and the master switch then makes her a member, as her view
            // below shows. Alice then takes Carol as a teammate, which makes Alice push the lobby.
            carol.Send("click Create team", "hostleft");
            alice.WaitFor("RPC setLobby({\"playerData\":{\"Alice\"", "escape", "teammate Carol");

            // Carol is handed Alice's last pushed lobby as an rpc input and shows it read-only,
            // without a Leave Lobby button.
            string view = carol.Show("rpc setLobby " + Pushed(alice), "click Versus Lobby");
            Assert.Contains("=== Lobby Menu === Carol, member\n# ABC\n  Players\n  Alice\n# Settings\n  Levels: 3\n  Forfeit on death: Off\n", view);
            alice.WaitFor("RPC setLobby(", "click Versus Lobby", "slide Levels 7");
            Assert.Contains("Levels: 7", carol.Show("rpc setLobby " + Pushed(alice)));

            // Bye carries a second field after the bar; afterwards Hello must come back into view.
            Assert.Contains("Toast: Hello", carol.Show("rpc newToast Hello"));
            Assert.Contains("Toast: Bye", carol.Show("rpc newToast Bye | 1"));
            carol.ShowUntil("Toast: Hello");

            alice.WaitFor("RPC setLobby(", "click Leave Lobby");
            // After Alice leaves, the lobby she pushes clears Carol's lobby page.
            Assert.DoesNotContain("# ABC", carol.Show("rpc setLobby " + Pushed(alice)));
        }

        [Fact]
        public void Set_seed_and_try_set_seed_set_the_libraries_and_the_lobbys_seed()
        {
            // global:: is needed because inside RepoVersus.Tests the name RepoVersus would find
            // the class RepoVersus.RepoVersus before the namespace.
            global::RepoVersus.RepoVersus.trySetSeed("1234");
            Assert.Equal("1234", RepoSeeded.RepoSeeded.currentSeed);
            Assert.Equal("1234", global::RepoVersus.RepoVersus.currentLobby.seed);

            // In a match trySetSeed leaves the seed alone, and only setSeed changes it.
            global::RepoVersus.RepoVersus.inMatch = true;
            global::RepoVersus.RepoVersus.trySetSeed("5678");
            Assert.Equal("1234", RepoSeeded.RepoSeeded.currentSeed);
            global::RepoVersus.RepoVersus.setSeed("5678");
            // inMatch is static, so it is set back before the asserts; a failing assert then can't
            // leave it true for later tests.
            global::RepoVersus.RepoVersus.inMatch = false;
            Assert.Equal("5678", RepoSeeded.RepoSeeded.currentSeed);
            Assert.Equal("5678", global::RepoVersus.RepoVersus.currentLobby.seed);
        }
    }
}
