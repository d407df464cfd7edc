// Stand-in for the game's menus: MenuManager (pages, popups, the hover and click loop), MenuPage,
// MenuButton and its confirm popup, and the main, lobby and escape menu pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Sound
{
    public enum SoundType { Default, Cutscene }
    public SoundType Type;
}

public class MenuManager : MonoBehaviour
{
    public enum MenuState { Open, Closed }

    public static MenuManager instance;
    public MenuState currentMenuState = MenuState.Closed;
    public bool stateStart;
    public string currentMenuID = "";
    public Transform currentMenuIDTransform;
    public List<MenuButton> allMenuButtons = new List<MenuButton>();
    public Vector3 soundPosition;
    public Vector2 mouseHoldPosition;
    public bool textInputActive;
    public float textInputActiveTimer;
    public bool cutsceneSoundOverride;
    public float cutsceneSoundOverrideTimer;
    public Sound.SoundType defaultSoundType;
    public Sound soundAction = new Sound(), soundConfirm = new Sound(), soundDeny = new Sound(), soundDud = new Sound(),
        soundTick = new Sound(), soundHover = new Sound(), soundPageIntro = new Sound(), soundPageOutro = new Sound(),
        soundWindowPopUp = new Sound(), soundWindowPopUpClose = new Sound(), soundMove = new Sound();

    /// <summary>The menu pages, bottom to top.</summary>
    internal readonly List<MenuPage> pages = new List<MenuPage>();
    internal Transform canvas;

    private void Awake()
    {
        instance = this;
        canvas = new GameObject("Menu Canvas", typeof(RectTransform)).transform;
    }

    /// <summary>The game's own menu loop: every button registers its hover, then processes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        List<MenuButton> list = allMenuButtons.ToList();
        foreach (MenuButton button in list) button.RegisterHover();
        foreach (MenuButton button in list) button.ProcessHover();
        if (currentMenuState == MenuState.Open) StateOpen();
        else StateClosed();
    }

    /// <summary>With a menu open, escape leaves the top page (a lobby menu opens the escape menu).</summary>
    public void StateOpen()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || pages.Count == 0) return;
        MenuPage page = pages.Last(p => !p.openedOnTop);
        REPOPopupPage popup = page.GetComponent<REPOPopupPage>();
        if (popup != null) popup.Escape();
        else if (page is MenuPageLobby) MenuPageEsc.Open();
        else if (page.closable) PageClose(page, true);
    }

    /// <summary>With no menu open, escape opens the escape menu.</summary>
    public void StateClosed()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !SemiFunc.MenuLevel()) MenuPageEsc.Open();
    }

    /// <summary>A popup with one button that closes it.</summary>
    public void PagePopUp(string _headerText, Color _headerColor, string _bodyText, string _buttonText, bool _richText)
    {
        // _headerColor and _richText are ignored in this stub, and _headerText only names the
        // page, while the game shows the header in that color and lets the body text use rich
        // text.
        Engine.Post(() =>
        {
            MenuPage page = MenuPage.Popup(_headerText, _bodyText);
            MenuPage.Button(_buttonText, page.transform, () => PageClose(page, true));
            PageOpen(page, false);
        });
    }

    internal void PageOpen(MenuPage page, bool openOnTop)
    {
        page.openedOnTop = openOnTop;
        page.gameObject.SetActive(true);
        pages.Add(page);
        Restack();
    }

    internal void PageClose(MenuPage page, bool closePagesAddedOnTop)
    {
        int index = pages.IndexOf(page);
        if (index < 0) return;
        if (closePagesAddedOnTop)
            foreach (MenuPage above in pages.Skip(index + 1).ToList()) { pages.Remove(above); Destroy(above.gameObject); }
        pages.Remove(page);
        page.currentPageState = MenuPage.PageState.Inactive;
        if (page.closable) Destroy(page.gameObject);
        Restack();
    }

    /// <summary>The top page is active; a page stays active under a page opened on top of it.</summary>
    internal void Restack()
    {
        pages.RemoveAll(p => !p);
        bool active = true;
        for (int i = pages.Count - 1; i >= 0; i--)
        {
            pages[i].currentPageState = active ? MenuPage.PageState.Active : MenuPage.PageState.Inactive;
            pages[i].addedPageOnTop = i < pages.Count - 1 && pages[i + 1].openedOnTop;
            active = active && pages[i].openedOnTop;
        }
        currentMenuState = pages.Count > 0 ? MenuState.Open : MenuState.Closed;
    }
}

public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Inactive, Closing }

    public PageState currentPageState = PageState.Inactive;
    public bool addedPageOnTop;
    public string menuHeaderName = "";
    internal bool openedOnTop, closable;

    internal static T Create<T>(string header, Transform parent) where T : MenuPage
    {
        GameObject go = new GameObject("Menu Page " + header, typeof(RectTransform));
        go.SetActive(false);
        go.transform.parent = parent;
        T page = go.AddComponent<T>();
        page.menuHeaderName = header;
        return page;
    }

    /// <summary>A popup page with its header and text; the caller adds its buttons and opens it.</summary>
    internal static MenuPage Popup(string header, string body)
    {
        MenuPage page = Create<MenuPage>(header, MenuManager.instance.canvas);
        page.closable = true;
        Text(body, page.transform);
        return page;
    }

    internal static TextMeshProUGUI Text(string text, Transform parent)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform));
        go.transform.parent = parent;
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    /// <summary>A game button; its label is set before its Awake, as a prefab's is.</summary>
    internal static MenuButton Button(string label, Transform parent, UnityAction onClick, MenuButtonPopUp popUp = null)
    {
        GameObject go = new GameObject("Menu Button - " + label, typeof(RectTransform));
        go.SetActive(false);
        go.transform.parent = parent;
        go.transform.localPosition = new Vector3(0, -40 * parent.childCount, 0);
        MenuButton button = go.AddComponent<MenuButton>();
        button.buttonText = Text(label, go.transform);
        button.button = go.AddComponent<Button>();
        if (onClick != null) button.button.onClick.AddListener(onClick);
        button.menuButtonPopUp = popUp;
        go.SetActive(true);
        return button;
    }
}

public class MenuButtonPopUp
{
    public string headerText, bodyText;
    public UnityEvent option1Event = new UnityEvent();
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public Button button;
    public MenuButtonPopUp menuButtonPopUp;
    public RectTransform rectTransform;
    public bool hovering;
    public MenuPage parentPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        rectTransform = (RectTransform)transform;
        parentPage = gameObject.GetComponentInParent<MenuPage>();
        MenuManager.instance.allMenuButtons.Add(this);
    }

    private void OnDestroy() => MenuManager.instance.allMenuButtons.Remove(this);

    /// <summary>Hovered while the pointer is on this button.</summary>
    public void RegisterHover()
    {
        hovering = Input.pointerTarget == rectTransform.gameObject;
        if (!hovering) return;
        MenuManager.instance.currentMenuID = buttonText.text;
        MenuManager.instance.currentMenuIDTransform = transform;
    }

    /// <summary>A press on a hovered, enabled button clicks it, or opens its confirm popup.</summary>
    public void ProcessHover()
    {
        if (!hovering || !enabled || !Input.GetMouseButtonDown(0)) return;
        if (menuButtonPopUp == null)
        {
            button.onClick.Invoke();
            return;
        }
        MenuButtonPopUp popUp = menuButtonPopUp;
        MenuPage page = MenuPage.Popup(popUp.headerText, popUp.bodyText);
        MenuPage.Button("Yes", page.transform, () => { MenuManager.instance.PageClose(page, true); popUp.option1Event.Invoke(); });
        MenuPage.Button("No", page.transform, () => MenuManager.instance.PageClose(page, true));
        MenuManager.instance.PageOpen(page, false);
    }
}

public class MenuPageMain : MenuPage
{
    private static readonly string[] labels = { "Public Game", "Private Game", "singleplayer", "Join Friend", "Tutorial", "Settings", "Quit game" };

    internal static void Open()
    {
        MenuPageMain page = Create<MenuPageMain>("Main Menu", MenuManager.instance.canvas);
        Transform left = new GameObject("LeftTransform", typeof(RectTransform)).transform;
        left.parent = page.transform;
        Transform buttons = new GameObject("Buttons", typeof(RectTransform)).transform;
        buttons.parent = left;
        foreach (string label in labels)
        {
            UnityAction click = null;
            if (label == "Private Game" || label == "Public Game") click = () => SemiFunc.MenuActionHostGame(null, null);
            else if (label == "Join Friend") click = () => NetworkManager.instance.JoinTeam();
            else if (label == "Quit game") click = () => Environment.Exit(0);
            MenuButtonPopUp popUp = label == "Private Game" ? new MenuButtonPopUp { headerText = "Private Game", bodyText = "Host a private game?" } : null;
            popUp?.option1Event.AddListener(click);
            Button(label, buttons, popUp == null ? click : null, popUp);
        }
        MenuManager.instance.PageOpen(page, false);
        MenuAPI.BuildOn(page);
    }
}

public class MenuPageLobby : MenuPage
{
    public static MenuPageLobby instance;
    private TextMeshProUGUI playerList;
    private readonly List<string> players = new List<string>();

    internal static void Open()
    {
        MenuPageLobby page = Create<MenuPageLobby>("Lobby Menu", MenuManager.instance.canvas);
        instance = page;
        page.playerList = Text("Players:", page.transform);
        Button("start game", page.transform, page.ButtonStart);
        MenuButtonPopUp leave = new MenuButtonPopUp { headerText = "Leave", bodyText = "Leave the lobby?" };
        leave.option1Event.AddListener(() => MenuPageEsc.QuitToMainMenu());
        Button("Leave", page.transform, null, leave);
        MenuManager.instance.PageOpen(page, false);
        MenuAPI.BuildOn(page);
        page.PlayerAdd(Steamworks.SteamClient.Name);
    }

    /// <summary>The master client starts the run; a member waits for the master.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Engine.Post(() => RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAdd(string player)
    {
        players.Add(player);
        playerList.text = "Players: " + string.Join(", ", players);
    }
}

public class MenuPageEsc : MenuPage
{
    internal static void Open()
    {
        MenuPageEsc page = Create<MenuPageEsc>("Escape Menu", MenuManager.instance.canvas);
        page.closable = true;
        Button("Quit to menu", page.transform, page.ButtonEventQuitToMenu);
        MenuManager.instance.PageOpen(page, false);
        MenuAPI.BuildOn(page);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonEventQuitToMenu() => QuitToMainMenu();

    /// <summary>Leaves the team (done on the next frame, as a network leave is) and goes back to the main menu.</summary>
    internal static void QuitToMainMenu() => Engine.Post(() =>
    {
        NetworkManager.instance.LeaveTeam();
        RunManager.instance.ResetProgress();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    });
}

public class LobbyMenuOpen : MonoBehaviour
{
    public static LobbyMenuOpen instance;
    public bool opened;

    private void Awake() => instance = this;
    private void Start() => opened = true;
}
