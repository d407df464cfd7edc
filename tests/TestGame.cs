using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RepoVersus.Tests
{
    /// <summary>A game folder with the plugin installed where BepInEx looks for it.</summary>
    internal static class TestGame
    {
        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "repoversus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RepoVersus.dll"), Path.Combine(folder, "BepInEx", "plugins", "RepoVersus.dll"));
            return folder;
        }
    }

    /// <summary>One player: the launcher started as a new user starts it, driven by its commands.</summary>
    internal sealed class Player : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();
        private readonly string folder = TestGame.Folder();

        /// <summary>Starts the launcher; with a server, its config points the plugin at it, with any other settings given.</summary>
        public Player(string name, LobbyServer server = null, params string[] settings)
        {
            if (server != null)
                File.WriteAllLines(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName, "Dalnorex.RepoVersus.cfg"),
                    new[] { "[General]", "Server address = " + server.Address }.Concat(settings));
            process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"Launcher.exe --name {name} --game {folder}")
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                },
            };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return string.Join("\n", output); } }

        public void Send(params string[] commands)
        {
            foreach (string command in commands) process.StandardInput.WriteLine(command);
        }

        /// <summary>Runs the commands, then returns the screen printed after them.</summary>
        public string Show(params string[] commands)
        {
            int ends = Count("=== end ===");
            Send(commands);
            Send("show");
            Wait(() => Count("=== end ===") > ends);
            string all = Output;
            int end = all.LastIndexOf("=== end ===");
            int start = all.LastIndexOf("\n=== ", end - 1);
            return all.Substring(start + 1, end - start - 1);
        }

        /// <summary>Runs the commands, then waits until the launcher prints the text once more.</summary>
        public void WaitFor(string text, params string[] commands)
        {
            int seen = Count(text);
            Send(commands);
            Wait(() => Count(text) > seen);
        }

        /// <summary>Waits until the launcher has printed the text that many times in all.</summary>
        public void Seen(string text, int times) => Wait(() => Count(text) >= times);

        /// <summary>Runs the commands, then shows the screen until it holds the text.</summary>
        public string ShowUntil(string text, params string[] commands)
        {
            string screen = Show(commands);
            Wait(() => screen.Contains(text) || (screen = Show()).Contains(text));
            return screen;
        }

        /// <summary>Makes a team and creates (or joins) the versus lobby, once its socket is open.</summary>
        public void Enter(string lobby, string button = "Create Lobby") =>
            WaitFor("Connected to the websocket", "click Create team", "click Versus Lobby", "type Lobby name " + lobby, "click " + button);

        private int Count(string text) { lock (output) return output.Count(l => l.Contains(text)); }

        private void Wait(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(40), "Timed out; the launcher printed:\n" + Output);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Two teams' hosts against one server: Alice has created lobby ABC and Bob has joined it.</summary>
    internal sealed class TwoTeams : IDisposable
    {
        public readonly LobbyServer Server = new LobbyServer();
        public readonly Player Alice, Bob;

        public TwoTeams()
        {
            Alice = new Player("Alice", Server);
            Bob = new Player("Bob", Server);
            Alice.Enter("abc");
            Bob.Enter("abc", "Join Lobby");
        }

        public void Dispose()
        {
            Alice.Dispose();
            Bob.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// The lobby server stand-in on a free loopback port, reached through a relay that can drop every
    /// connection at once, as a network failure does.
    /// </summary>
    internal sealed class LobbyServer : IDisposable
    {
        private readonly Process process;
        private readonly TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> links = new List<TcpClient>();

        public string Address => "http://127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port;

        public LobbyServer()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string dll = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "stubs", "LobbyServer", "bin", new DirectoryInfo(bin).Parent.Name, "net10.0", "LobbyServer.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}") { UseShellExecute = false, RedirectStandardOutput = true });
            process.BeginOutputReadLine();
            while (!Answers(port)) Thread.Sleep(100);
            relay.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = relay.AcceptTcpClient(), server = new TcpClient();
                    lock (links) links.AddRange(new[] { client, server });
                    Run(() =>
                    {
                        try { server.Connect(IPAddress.Loopback, port); }
                        catch (SocketException) { client.Close(); return; }
                        Run(() => Pump(client, server));
                        Pump(server, client);
                    });
                }
            });
        }

        /// <summary>Each link gets threads of its own, so blocked copies never starve the test's thread pool.</summary>
        private static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private static bool Answers(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        private static void Pump(TcpClient from, TcpClient to)
        {
            try { from.GetStream().CopyTo(to.GetStream()); }
            catch (Exception) { }
            from.Close();
            to.Close();
        }

        /// <summary>Cuts every open connection; the server keeps running.</summary>
        public void Drop()
        {
            lock (links) foreach (TcpClient link in links) link.Close();
        }

        /// <summary>The server goes away.</summary>
        public void Stop() => process.Kill();

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            relay.Stop();
            Drop();
        }
    }
}
