// Stand-in for MenuLib: builders added to the game's main, lobby and escape menus, and the REPO
// elements (button, label, input field, toggle, slider) and popup pages the plugin builds.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        private static readonly List<BuilderDelegate> mainMenu = new List<BuilderDelegate>();
        private static readonly List<BuilderDelegate> lobbyMenu = new List<BuilderDelegate>();
        private static readonly List<BuilderDelegate> escapeMenu = new List<BuilderDelegate>();

        public static void AddElementToMainMenu(BuilderDelegate builder) => mainMenu.Add(builder);
        public static void AddElementToLobbyMenu(BuilderDelegate builder) => lobbyMenu.Add(builder);
        public static void AddElementToEscapeMenu(BuilderDelegate builder) => escapeMenu.Add(builder);

        /// <summary>Called by the game when one of its pages opens.</summary>
        internal static void BuildOn(MenuPage page)
        {
            List<BuilderDelegate> builders = page is MenuPageLobby ? lobbyMenu : page is MenuPageEsc ? escapeMenu : mainMenu;
            foreach (BuilderDelegate builder in builders) Engine.Guard(() => builder(page.transform));
        }

        /// <summary>Makes an element object under parent, inactive until its parts are set.</summary>
        private static T Element<T>(string name, Transform parent, Vector2 localPosition, string label) where T : REPOElement
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.parent = parent;
            go.transform.localPosition = localPosition;
            T element = go.AddComponent<T>();
            GameObject text = new GameObject("Label", typeof(RectTransform));
            text.transform.parent = go.transform;
            element.labelTMP = text.AddComponent<TextMeshProUGUI>();
            element.labelTMP.text = label;
            return element;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            REPOButton element = Element<REPOButton>("Menu Button - " + text, parent, localPosition, text);
            MenuButton menuButton = element.gameObject.AddComponent<MenuButton>();
            menuButton.buttonText = element.labelTMP;
            menuButton.button = element.gameObject.AddComponent<Button>();
            menuButton.button.onClick.AddListener(() => onClick());
            element.gameObject.SetActive(true);
            return element;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            REPOLabel element = Element<REPOLabel>("Label - " + text, parent, localPosition, text);
            element.gameObject.SetActive(true);
            return element;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent, Vector2 localPosition = default, bool hasSubmitButton = false, string defaultValue = "", string placeholderText = "")
        {
            REPOInputField element = Element<REPOInputField>("Input Field - " + labelText, parent, localPosition, labelText);
            element.onValueChanged = onValueChanged;
            element.inputStringSystem = new REPOInputStringSystem { value = defaultValue, placeholder = placeholderText };
            element.gameObject.SetActive(true);
            return element;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default, string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            REPOToggle element = Element<REPOToggle>("Toggle - " + text, parent, localPosition, text);
            element.onToggle = onToggle;
            element.onText = leftButtonText;
            element.offText = rightButtonText;
            element.state = defaultValue;
            element.gameObject.SetActive(true);
            return element;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent, Vector2 localPosition = default, int min = 0, int max = 1, int defaultValue = 0)
        {
            REPOSlider element = Element<REPOSlider>("Slider - " + text, parent, localPosition, text);
            element.onValueChanged = onValueChanged;
            element.min = min;
            element.max = max;
            element.value = defaultValue;
            GameObject background = new GameObject("SliderBG", typeof(RectTransform));
            background.transform.parent = element.transform;
            new GameObject("RawImage (3)", typeof(RectTransform)).transform.parent = background.transform;
            element.gameObject.SetActive(true);
            return element;
        }

        /// <summary>
        /// presetSide, pageDimmerVisibility and spacing are ignored in this stub, while MenuLib
        /// uses them to put the page on the left or right, show or hide the dimmer behind it, and
        /// space the scroll view's elements.
        /// </summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage = false, bool pageDimmerVisibility = false, float spacing = 0f)
        {
            GameObject go = new GameObject("Popup Page - " + headerText, typeof(RectTransform));
            go.SetActive(false);
            go.transform.parent = MenuManager.instance.canvas;
            MenuPage menuPage = go.AddComponent<MenuPage>();
            menuPage.menuHeaderName = headerText;
            REPOPopupPage page = go.AddComponent<REPOPopupPage>();
            page.menuPage = menuPage;
            page.cached = shouldCachePage;
            GameObject content = new GameObject("Scroll View", typeof(RectTransform));
            content.transform.parent = go.transform;
            page.scrollView = content.transform;
            return page;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public REPOScrollViewElement repoScrollViewElement;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class REPOButton : REPOElement { }

    public class REPOLabel : REPOElement { }

    public class REPOToggle : REPOElement
    {
        internal Action<bool> onToggle;
        internal string onText, offText;
        internal bool state;

        /// <summary>The player picks a side of the toggle.</summary>
        public void SetState(bool value)
        {
            state = value;
            onToggle?.Invoke(value);
        }

        public override string ToString() => $"{labelTMP.text}: {(state ? onText : offText)}";
    }

    public class REPOSlider : REPOElement
    {
        internal Action<int> onValueChanged;
        internal int min, max, value;

        /// <summary>The player drags the slider; the value stays within its range.</summary>
        public void SetValue(int newValue)
        {
            value = Math.Max(min, Math.Min(max, newValue));
            onValueChanged?.Invoke(value);
        }

        public override string ToString() => $"{labelTMP.text}: {value} ({min}-{max})";
    }

    public class REPOInputField : REPOElement
    {
        internal Action<string> onValueChanged;
        public REPOInputStringSystem inputStringSystem;

        /// <summary>The player types into the field.</summary>
        public void Type(string text)
        {
            inputStringSystem.value = text;
            onValueChanged?.Invoke(text);
        }

        public override string ToString() => inputStringSystem.value == ""
            ? $"{labelTMP.text}: ({inputStringSystem.placeholder})"
            : $"{labelTMP.text}: {inputStringSystem.value}";
    }

    public class REPOInputStringSystem
    {
        internal string value = "", placeholder = "";

        /// <summary>Sets the text without notifying the field's listener.</summary>
        public void SetValue(string value, bool tickSound = true) => this.value = value ?? "";
    }

    public class REPOScrollViewElement : MonoBehaviour
    {
        public float topPadding, bottomPadding;

        public bool visibility
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        public delegate bool ShouldCloseMenuDelegate();

        public ShouldCloseMenuDelegate onEscapePressed;
        internal MenuPage menuPage;
        internal Transform scrollView;
        internal bool cached;

        public void AddElement(MenuAPI.BuilderDelegate builder) => builder(transform);

        /// <summary>Runs the builder at once and wraps what it returns as a scroll view element.</summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            RectTransform element = builder(scrollView);
            REPOScrollViewElement scrollElement = element.gameObject.AddComponent<REPOScrollViewElement>();
            scrollElement.topPadding = topPadding;
            scrollElement.bottomPadding = bottomPadding;
            REPOElement repoElement = element.GetComponent<REPOElement>();
            if (repoElement != null) repoElement.repoScrollViewElement = scrollElement;
        }

        public void OpenPage(bool openOnTop = false)
        {
            gameObject.SetActive(true);
            MenuManager.instance.PageOpen(menuPage, openOnTop);
        }

        public void ClosePage(bool closePagesAddedOnTop = false)
        {
            MenuManager.instance.PageClose(menuPage, closePagesAddedOnTop);
            if (cached) gameObject.SetActive(false);
            else Destroy(gameObject);
        }

        /// <summary>Escape closes the page unless onEscapePressed says otherwise.</summary>
        internal void Escape()
        {
            if (onEscapePressed == null || onEscapePressed()) ClosePage(true);
        }
    }
}
