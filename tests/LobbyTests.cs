/*
 * Plays the versus lobby end to end. Each test starts a LobbyServer with Player launchers, or
 * takes Alice, Bob and their Server from a TwoTeams. It feeds them scripted inputs such as clicks,
 * typing, toggles and escape, and asserts on the menu text that Show returns or on the log in
 * Output. ShowUntil and WaitFor take the text to wait for first and the inputs after it, which
 * keeps the tests in step with messages arriving over the sockets. Seen takes a message and how
 * many times it must have arrived so far. The error texts asserted are the ones the server answers
 * with.
 */
using Xunit;

namespace RepoVersus.Tests
{
    /// <summary>The versus lobby, played by launchers against the lobby server stand-in.</summary>
    public class LobbyTests
    {
        /// <summary>
        /// The leave message the server broadcasts to the rest of the lobby when a player's socket
        /// closes cleanly, with its keys in the order the server adds them.
        /// </summary>
        private const string BobLeft = "{\"type\":\"leave\",\"player\":\"Bob\"}";

        [Fact]
        public void Creating_a_lobby_opens_its_page_and_an_empty_or_taken_name_is_refused()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server), bob = new Player("Bob", server);
            // Alice types abc and the plugin shows it as ABC, which is also the name the server
            // stores, as the duplicate refusal at the end of this test shows.
            alice.Enter("abc");
            string page = alice.Show();
            Assert.Contains("# ABC\n  [Leave Lobby] at (50, 35)\n  Players\n  Alice\n# Settings", page);

            // Bob has typed no name, so the create request carries an empty one and the server
            // answers with its error text, which the plugin shows under its own heading.
            string empty = bob.ShowUntil("The lobby needs a name.", "click Create team", "click Versus Lobby", "click Create Lobby");
            Assert.Contains("# Something went wrong while creating the lobby!", empty);
            // Close dismisses that error page; Alice already holds ABC, so the second create hits
            // the server's duplicate-name check.
            string taken = bob.ShowUntil("A lobby called ABC already exists.", "click Close", "type Lobby name abc", "click Create Lobby");
            Assert.Contains("# Something went wrong while creating the lobby!", taken);
        }

        [Fact]
        public void Joining_a_lobby_lists_both_players_and_an_unknown_lobby_is_refused()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server), bob = new Player("Bob", server, "Hide lobby name = true");
            alice.Enter("abc");
            string unknown = bob.ShowUntil("There is no lobby called XYZ.", "click Create team", "click Versus Lobby", "type Lobby name xyz", "click Join Lobby");
            Assert.Contains("# Something went wrong while joining the lobby!", unknown);

            // Waiting for the socket log makes sure the join has gone through before Bob's page is
            // read.
            bob.WaitFor("Connected to the websocket", "click Close", "type Lobby name abc", "click Join Lobby");
            Assert.Contains("# Lobby\n  [Leave Lobby] at (50, 35)\n  Players\n  Alice\n  Bob\n", bob.Show());
            // Alice learns of Bob from the join message the server sends to the others on his
            // first socket connection; she leaves and reopens the lobby page so it is drawn again.
            Assert.Contains("# ABC\n  [Leave Lobby] at (50, 35)\n  Players\n  Alice\n  Bob\n", alice.Show("escape", "click Versus Lobby"));
        }

        [Fact]
        public void The_hosts_settings_reach_the_other_hosts_read_only_view_and_the_team()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            // Bob's read-only view before any change: the defaults (random seed, multiplayer items
            // on, empty filters) add no lines.
            string before = bob.Show();
            Assert.DoesNotContain("Seed:", before);
            Assert.DoesNotContain("Multiplayer items off", before);
            Assert.DoesNotContain("Disabled", before);

            alice.Show("toggle Randomize seed OFF", "type Seed 4242", "toggle Forfeit on death ON", "toggle Multiplayer items OFF", "slide Levels 5",
                "click Level filter", "toggle The Manor OFF", "click Close", "click Enemy filter", "toggle Group of Gnomes OFF", "click Close");
            // Alice, as master, pushes the whole lobby to her team; the settings keys are those of
            // the server's Settings class, and each filter lists the entries switched off.
            Assert.Contains("RPC setLobby({\"playerData\":{\"Alice\":{\"extract\":1,\"level\":1,\"forfeit\":false,\"ready\":false},\"Bob\":{\"extract\":1,\"level\":1,\"forfeit\":false,\"ready\":false}},"
                + "\"started\":false,\"name\":\"ABC\",\"host\":\"Alice\",\"seed\":\"4242\",\"settings\":{\"setSeed\":true,\"levels\":5,\"forfeitOnDeath\":true,"
                + "\"levelFilter\":[\"The Manor\"],\"enemyFilter\":[\"Group of Gnomes\"],\"useMultiplayerItems\":false}}) to Others", alice.Output);

            // The changes reach Bob one by one over the socket, so his view is awaited until the
            // last one has arrived.
            string view = bob.ShowUntil("[Disabled Enemies]");
            Assert.Contains("# Settings\n  [Disabled Levels] at (-7, 0)\n  [Disabled Enemies] at (-7, 0)\n  Seed: 4242\n  Levels: 5\n  Forfeit on death: On\n  Multiplayer items off\n", view);
            Assert.EndsWith("# Disabled Levels\n  The Manor\n", bob.Show("click Disabled Levels"));
            // Two escapes and reopening the lobby page get back from the disabled-levels list to
            // the settings.
            Assert.EndsWith("# Disabled Enemies\n  Group of Gnomes\n", bob.Show("escape", "escape", "click Versus Lobby", "click Disabled Enemies"));
        }

        [Fact]
        public void Players_come_and_go_the_last_ready_player_wins_and_the_host_leaving_ends_the_lobby()
        {
            using LobbyServer server = new LobbyServer();
            using Player alice = new Player("Alice", server), bob = new Player("Bob", server), carol = new Player("Carol", server);
            alice.Enter("abc");
            // The second argument picks the button, here joining the lobby Alice made.
            bob.Enter("abc", "Join Lobby");
            carol.Enter("abc", "Join Lobby");
            Assert.Contains("Players\n  Alice\n  Bob\n  Carol\n", alice.Show("escape", "click Versus Lobby"));

            // The server relays the ready message to everyone but Bob.
            bob.Send("escape", "click Ready up");
            alice.Seen("{\"type\":\"ready\",\"player\":\"Bob\"}", 1);
            // A clean close removes Carol on the server and sends her leave to both Alice and Bob.
            carol.Send("click Leave Lobby");
            alice.Seen("{\"type\":\"leave\",\"player\":\"Carol\"}", 1);
            bob.Seen("{\"type\":\"leave\",\"player\":\"Carol\"}", 1);
            Assert.Contains("Players\n  Alice\n  Bob\n#", alice.Show("escape", "click Versus Lobby"));
            bob.Show();
            // Bob stayed in his team, so the empty toast RPC that leaving a team sends (see
            // MenuTests) must not be in his log.
            Assert.DoesNotContain("RPC newToast() to Others", bob.Output);
            alice.Show("escape", "click Start match");
            bob.ShowUntil("Run level 1");
            alice.ShowUntil("Run level 1");
            // Alice is the host, so her clean close also removes the lobby on the server. Bob, the
            // one player left, gets the win, and his lobby page then offers Create Lobby again.
            alice.Send("escape", "click Quit to menu");
            Assert.Contains("You won!", bob.ShowUntil("# Match results"));
            Assert.Contains("[Create Lobby]", bob.Show("click Close", "click Versus Lobby"));
        }

        [Fact]
        public void Ready_up_enables_the_hosts_start_and_start_match_starts_the_run_for_both()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            // Start match stays disabled until Bob is ready; his ready and unready below flip it
            // both ways.
            Assert.Contains("[Start match] (disabled)", alice.Show("escape"));
            Assert.Contains("[Unready] at", bob.Show("escape", "click Ready up"));
            alice.ShowUntil("[Start match] at");
            Assert.Contains("[Ready up] at", bob.Show("click Unready"));
            alice.ShowUntil("[Start match] (disabled)");

            bob.Send("click Ready up");
            alice.ShowUntil("[Start match] at");
            // Only the first line of Alice's run page is kept, with her name swapped for Bob's;
            // finding it on Bob's page shows that both start the same level.
            string level = alice.ShowUntil("Run level 1", "click Start match").Split('\n')[0].Replace("Alice", "Bob");
            Assert.Contains(level, bob.ShowUntil("Run level 1"));
        }

        [Fact]
        public void Leave_lobby_the_lobby_menus_leave_quit_to_menu_and_a_master_switch_each_leave_the_lobby()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            // Each of the four ways of leaving below sends Alice one more BobLeft, so the expected
            // count climbs from 1 to 4, with Bob rejoining between them.
            bob.Send("click Leave Lobby");
            alice.Seen(BobLeft, 1);

            bob.WaitFor("Connected to the websocket", "click Versus Lobby", "type Lobby name abc", "click Join Lobby");
            // Leave and Yes leave Bob's team from the escape menu, and that leaves the lobby too.
            bob.Send("escape", "click Leave", "click Yes");
            alice.Seen(BobLeft, 2);

            bob.Enter("abc", "Join Lobby");
            bob.Send("escape", "escape", "click Quit to menu");
            alice.Seen(BobLeft, 3);

            bob.Enter("abc", "Join Lobby");
            // hostleft is the input for the master switch named in the test name.
            bob.Send("hostleft");
            alice.Seen(BobLeft, 4);
        }

        [Fact]
        public void A_dropped_socket_reconnects_and_a_lost_server_sends_the_player_back()
        {
            using TwoTeams teams = new TwoTeams();
            Player alice = teams.Alice, bob = teams.Bob;
            alice.Show("escape");

            // Drop ends the sockets without a clean close, so the server keeps both players. On
            // reconnect Connected is already true, so no second join is broadcast.
            teams.Server.Drop();
            // The reconnect toast is awaited first; the disconnect toast, sent before it, must
            // then already be logged.
            alice.Seen("RPC newToast(Reconnected to the server!, 5) to Others", 1);
            Assert.Contains("RPC newToast(Disconnected from the server, reconnecting..., 15) to Others", alice.Output);
            Assert.Contains("Toast: Reconnected to the server!", alice.Show());
            // A ready message that reaches Alice proves both sockets work again.
            bob.Send("escape", "click Ready up");
            alice.ShowUntil("[Start match] at");

            // With the server stopped there is nothing to reconnect to, so Alice ends on the
            // Disconnected page.
            teams.Server.Stop();
            Assert.Contains("You got disconnected from the server.", alice.ShowUntil("# Disconnected"));
        }
    }
}
