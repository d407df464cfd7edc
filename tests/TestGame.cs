using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        public Player(string name)
        {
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

        public void WaitFor(string text) => Wait(() => Output.Contains(text));

        private int Count(string text) { lock (output) return output.Count(l => l.Contains(text)); }

        private void Wait(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "Timed out; the launcher printed:\n" + Output);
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
}
