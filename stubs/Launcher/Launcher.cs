// The start: boots the game stand-in with the plugin through the BepInEx chainloader stand-in,
// runs Unity's frame loop, prints what is on screen and reads the player's commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

public static class Launcher
{
    private static float waitUntil;

    public static void Main(string[] args)
    {
        string name = "Player", folder = AppDomain.CurrentDomain.BaseDirectory;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--name") name = args[i + 1];
            else if (args[i] == "--game") folder = args[i + 1];
        }
        Game.Boot(folder, name);
        BlockingCollection<string> input = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) input.Add(line);
            input.Add("quit");
        }) { IsBackground = true }.Start();
        while (true)
        {
            Frame();
            if (Time.time >= waitUntil && input.TryTake(out string command))
            {
                if (command.Trim() == "quit") break;
                Execute(command);
            }
        }
        Console.Out.Flush();
        Environment.Exit(0);
    }

    /// <summary>One frame of the game, at about 60 frames a second.</summary>
    public static void Frame()
    {
        Engine.Frame();
        Console.Out.Flush();
        Thread.Sleep(16);
    }

    /// <summary>Runs one player command; a failing command is logged and the game goes on.</summary>
    public static void Execute(string command)
    {
        Console.WriteLine("> " + command);
        string[] parts = command.Trim().Split(new[] { ' ' }, 2);
        string verb = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
        Engine.Guard(() =>
        {
            switch (verb)
            {
                case "": break;
                case "show": Console.Write(Screen()); break;
                case "click": Input.Click(Find<MenuButton>(b => Same(b.buttonText.text, rest), rest).gameObject); break;
                case "escape": Input.PressEscape(); break;
                case "hostleft": NetworkManager.instance.OnMasterClientSwitched(); break;
                case "extract": InRun(); RoundDirector.instance.ExtractionCompleted(); break;
                case "complete": InRun(); RunManager.instance.ChangeLevel(true, false); break;
                case "die": InRun(); RunManager.instance.ChangeLevel(false, true); break;
                case "teammate": MenuPageLobby.instance.PlayerAdd(rest); break;
                case "rpc":
                    string[] call = rest.Split(new[] { ' ' }, 2);
                    PunManager.instance.photonView.Receive(call[0], call.Length > 1 ? call[1].Split('|').Select(a => a.Trim()).ToArray() : new string[0]);
                    break;
                case "wait": waitUntil = Time.time + float.Parse(rest, CultureInfo.InvariantCulture); break;
                case "type":
                    REPOInputField field = Find<REPOInputField>(f => rest.StartsWith(f.labelTMP.text + " ", StringComparison.OrdinalIgnoreCase), rest);
                    field.Type(rest.Substring(field.labelTMP.text.Length + 1));
                    break;
                case "toggle":
                    string label = LabelOf(rest, out string state);
                    Find<REPOToggle>(t => Same(t.labelTMP.text, label), label).SetState(Same(state, "ON"));
                    break;
                case "slide":
                    string slider = LabelOf(rest, out string value);
                    Find<REPOSlider>(s => Same(s.labelTMP.text, slider), slider).SetValue(int.Parse(value));
                    break;
                default: Console.WriteLine($"Unknown command \"{verb}\""); break;
            }
        });
        for (int i = 0; i < 5; i++) Frame();
    }

    /// <summary>The game's level events happen only in a run level.</summary>
    private static void InRun()
    {
        if (!RunManager.instance.levels.Contains(RunManager.instance.levelCurrent)) throw new InvalidOperationException("Not in a run level");
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits "label words VALUE" into the label and the last word.</summary>
    private static string LabelOf(string rest, out string last)
    {
        int space = rest.LastIndexOf(' ');
        last = rest.Substring(space + 1);
        return space < 0 ? "" : rest.Substring(0, space);
    }

    /// <summary>The topmost element of that kind on screen that matches.</summary>
    private static T Find<T>(Func<T, bool> match, string what) where T : Component
    {
        T found = Visible().SelectMany(go => go.components.OfType<T>()).LastOrDefault(match);
        return found ?? throw new ArgumentException($"Nothing called \"{what}\" on screen");
    }

    private static IEnumerable<GameObject> Visible() =>
        MenuManager.instance.pages.Where(p => p.currentPageState == MenuPage.PageState.Active).SelectMany(p => Tree(p.transform));

    private static IEnumerable<GameObject> Tree(Transform t) =>
        new[] { t.gameObject }.Concat(Ordered(t).SelectMany(Tree));

    private static IEnumerable<Transform> Ordered(Transform t) =>
        t.children.Where(c => c.gameObject.activeSelf).OrderByDescending(c => c.localPosition.y).ThenBy(c => c.localPosition.x);

    /// <summary>What is on screen: the level, the open pages and their elements, the toasts.</summary>
    public static string Screen()
    {
        StringBuilder screen = new StringBuilder();
        NetworkManager team = NetworkManager.instance;
        RunManager run = RunManager.instance;
        string role = !team.multiplayer ? "singleplayer" : team.masterClient ? "master client" : "member";
        screen.AppendLine($"=== {run.levelCurrent.NarrativeName} === {Steamworks.SteamClient.Name}, {role}");
        if (run.levels.Contains(run.levelCurrent))
            screen.AppendLine($"Run level {run.levelsCompleted + 1}, enemies: {string.Join(", ", EnemyDirector.instance.enemyList.Select(e => e.name))}");
        foreach (MenuPage page in MenuManager.instance.pages.Where(p => p.currentPageState == MenuPage.PageState.Active))
        {
            screen.AppendLine("# " + page.menuHeaderName);
            foreach (GameObject go in Tree(page.transform).Skip(1)) Describe(go, screen);
        }
        foreach (TMP_Text toast in Engine.Roots().Where(r => r.name == "HUD Canvas").SelectMany(r => r.transform.children)
                     .Where(c => c.gameObject.activeSelf).Select(c => c.GetComponent<TMP_Text>()).Where(t => t != null && t.text != ""))
            screen.AppendLine("Toast: " + toast.text);
        return screen.AppendLine("=== end ===").ToString();
    }

    private static void Describe(GameObject go, StringBuilder screen)
    {
        if (go.transform.parent.GetComponent<MenuButton>() != null || go.transform.parent.GetComponent<REPOElement>() != null) return;
        MenuButton button = go.GetComponent<MenuButton>();
        REPOElement element = go.GetComponent<REPOElement>();
        TMP_Text text = go.GetComponent<TMP_Text>();
        Vector3 at = go.transform.localPosition;
        if (button != null) screen.AppendLine($"  [{button.buttonText.text}]{(button.enabled ? "" : " (disabled)")} at ({at.x}, {at.y})");
        else if (element is REPOLabel) screen.AppendLine("  " + element.labelTMP.text);
        else if (element != null && !(element is REPOButton)) screen.AppendLine("  " + element);
        else if (text != null) screen.AppendLine("  " + text.text);
    }
}
