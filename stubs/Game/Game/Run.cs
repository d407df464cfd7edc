// Stand-in for the game's run: RunManager and its levels, SemiFunc, the team (NetworkManager,
// PunManager), the HUD (HealthUI), RoundDirector, StatsManager, EnemyDirector and the small
// managers the plugin reads. Game.Boot starts it all.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using RepoSeeded;
using TMPro;
using UnityEngine;

public class Level : UnityEngine.Object
{
    public string NarrativeName;
}

public class EnemySetup : UnityEngine.Object { }

public static class Game
{
    /// <summary>Starts the engine, the game's managers and the plugins, then the main menu.</summary>
    public static void Boot(string gameFolder, string steamName)
    {
        Engine.Init();
        Paths.SetGameRoot(gameFolder);
        Steamworks.SteamClient.Name = steamName;
        new GameObject("Managers", typeof(RunManager), typeof(MenuManager), typeof(StatsManager), typeof(DataDirector),
            typeof(EnemyDirector), typeof(NetworkManager), typeof(RoundDirector));
        Transform hud = new GameObject("HUD Canvas", typeof(RectTransform)).transform;
        GameObject health = new GameObject("HealthUI", typeof(RectTransform));
        health.transform.parent = hud;
        GameObject healthMax = new GameObject("HealthMax", typeof(RectTransform));
        healthMax.transform.parent = health.transform;
        healthMax.AddComponent<TextMeshProUGUI>().text = "100";
        health.AddComponent<HealthUI>();
        new GameObject("PunManager", typeof(PhotonView), typeof(PunManager));
        Chainloader.Start();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, MainMenu }

    public static RunManager instance;
    public List<Level> levels;
    public Level levelCurrent, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena;
    public int levelsCompleted;
    internal Level levelNext;
    private GameObject levelRoot;

    private void Awake()
    {
        instance = this;
        levels = new[] { "Manor", "Arctic", "Museum", "Swamp", "Zero Gravity" }
            .Select(n => new Level { name = "Level - " + n, NarrativeName = "The " + n }).ToList();
        levelMainMenu = new Level { name = "Level - Main Menu", NarrativeName = "Main Menu" };
        levelLobbyMenu = new Level { name = "Level - Lobby Menu", NarrativeName = "Lobby Menu" };
        levelLobby = new Level { name = "Level - Lobby", NarrativeName = "Truck" };
        levelShop = new Level { name = "Level - Shop", NarrativeName = "Shop" };
        levelArena = new Level { name = "Level - Arena", NarrativeName = "Arena" };
    }

    /// <summary>Chooses the next level; it loads on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType == ChangeLevelType.MainMenu) levelNext = levelMainMenu;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) levelNext = levelLobbyMenu;
        else if (_levelFailed)
        {
            // The run is lost: back to the lobby menu.
            ResetProgress();
            levelNext = levelLobbyMenu;
        }
        else
        {
            if (_completedLevel && levels.Contains(levelCurrent))
            {
                levelsCompleted++;
                SemiFunc.StatSetRunLevel(levelsCompleted);
                StatsManager.instance.SaveRun(levelsCompleted);
            }
            SetRunLevel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel() => LevelAreaRNGPatch.SetupBeforeLevelLoad();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress() => levelsCompleted = 0;

    private void Update()
    {
        if (levelNext == null) return;
        Level level = levelNext;
        levelNext = null;
        Load(level);
    }

    /// <summary>Replaces the current level's objects and menus with the new level's.</summary>
    internal void Load(Level level)
    {
        if (levelRoot) Destroy(levelRoot);
        foreach (MenuPage page in MenuManager.instance.pages.ToList()) Destroy(page.gameObject);
        MenuManager.instance.Restack();
        levelCurrent = level;
        levelRoot = new GameObject(level.name);
        if (level == levelMainMenu) MenuPageMain.Open();
        else if (level == levelLobbyMenu)
        {
            levelRoot.AddComponent<LobbyMenuOpen>();
            MenuPageLobby.Open();
        }
        else if (levels.Contains(level))
        {
            new GameObject("Player", typeof(PlayerController)).transform.parent = levelRoot.transform;
            EnemyDirector.instance.SetupEnemies();
        }
    }
}

public static class SemiFunc
{
    public static bool IsMasterClient() => NetworkManager.instance.multiplayer && NetworkManager.instance.masterClient;
    public static bool IsMasterClientOrSingleplayer() => !NetworkManager.instance.multiplayer || NetworkManager.instance.masterClient;
    public static bool IsMainMenu() => RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;
    public static bool RunIsLobbyMenu() => RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu();
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool RunIsArena() => RunManager.instance.levelCurrent == RunManager.instance.levelArena;

    /// <summary>Hosts a team as its master client and opens the lobby menu.</summary>
    public static void MenuActionHostGame(string _saveFileName, List<string> _saveFileBackups)
    {
        // _saveFileName and _saveFileBackups are ignored in this stub, so hosting opens the lobby
        // menu without loading any save, while the game uses them to choose the save the hosted
        // run continues from.
        NetworkManager.instance.multiplayer = true;
        NetworkManager.instance.masterClient = true;
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    /// <summary>Loads a saved run: its completed levels, back in the truck before the next level.</summary>
    public static void SaveFileLoad(string _saveFileName, List<string> _saveFileBackups)
    {
        RunManager.instance.levelsCompleted = StatsManager.instance.saves[_saveFileName];
        RunManager.instance.levelCurrent = RunManager.instance.levelLobby;
    }

    public static Vector2 UIMousePosToUIPos() => Input.pointerTarget ? (Vector2)Input.pointerTarget.transform.position : Vector2.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StatSetRunLevel(int value) => StatsManager.instance.runLevel = value;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string saveFileCurrent = "";
    internal int runLevel;
    internal readonly Dictionary<string, int> saves = new Dictionary<string, int>();

    private void Awake() => instance = this;

    /// <summary>Saves the run as it stands before its next level.</summary>
    internal void SaveRun(int levelsCompleted) => saves[saveFileCurrent] = levelsCompleted;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3;
    internal readonly List<EnemySetup> enemyList = new List<EnemySetup>();

    private static List<EnemySetup> Setups(params string[] names) => names.Select(n => new EnemySetup { name = n }).ToList();

    private void Awake()
    {
        instance = this;
        enemiesDifficulty1 = Setups("Enemy - Duck", "Enemy Group - Gnomes", "Enemy - Spewer");
        enemiesDifficulty2 = Setups("Enemy - Hidden", "Enemy - Mentalist", "Enemy Group - Bangs");
        enemiesDifficulty3 = Setups("Enemy - Huntsman", "Enemy - Robe", "Enemy - Trudge");
    }

    /// <summary>One enemy of each difficulty for the level, chosen by RepoSeeded.</summary>
    internal void SetupEnemies()
    {
        enemyList.Clear();
        foreach (List<EnemySetup> candidates in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
            enemyList.Add(EnemyRNGPatch.EnemyTypeRNGSeeder(candidates));
    }
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "";
    private void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal int extractionsCompleted;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted() => extractionsCompleted++;
}

/// <summary>The team: a master client hosts it, members join it.</summary>
public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    internal bool multiplayer, masterClient;
    private void Awake() => instance = this;

    internal void JoinTeam()
    {
        multiplayer = true;
        masterClient = false;
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    internal void LeaveTeam() => multiplayer = masterClient = false;

    /// <summary>The master client role moves to the other player of the (two-player) team.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched() => masterClient = !masterClient;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}
