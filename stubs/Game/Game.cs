// Stand-in for the game itself: its own MonoBehaviours in the global namespace, named and shaped as
// the plug-in reads them, and StandInGame, which builds its screens from the stand-in engine and
// raises its events for a host. Buttons without game behaviour print their label when clicked.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utage;
using Object = UnityEngine.Object;

public class UtageUguiTitle : MonoBehaviour
{
}

public class UtageUguiMainGame : MonoBehaviour
{
    public AdvEngine engine;
    public GameObject storyUi;

    public void OnOpen()
    {
        storyUi.SetActive(true);
    }
}

public enum SettingLanguage
{
    SimpleCN,
    TraditionalCN,
    English,
    Japanese
}

public class GameConfig
{
    public SettingLanguage SettingLanguage { get; set; }
}

public class UtageUguiConfig : MonoBehaviour
{
    public Button ChangeLanguageLeft;
    public Button ChangeLanguageRight;
    public Dropdown resolutionDrop;
    public Toggle checkFullscreen;
    public Toggle checkMouseWheel;
    public Toggle checkSkipUnread;
    public Toggle checkStopSkipInSelection;
    public Toggle checkHideMessageWindowOnPlyaingVoice;
    public Slider sliderMessageSpeed;
    public Slider sliderMessageSpeedRead;
    public Slider sliderAutoBrPageSpeed;
    public Slider sliderMessageWindowTransparency;
    public Slider sliderSoundMasterVolume;
    public Slider sliderBgmVolume;
    public Slider sliderSeVolume;
    public Slider sliderAmbienceVolume;
    public Slider sliderVoiceVolume;

    public GameConfig Config { get; } = new GameConfig();

    public void StepLanguage(int step)
    {
        int count = Enum.GetValues(typeof(SettingLanguage)).Length;
        Config.SettingLanguage = (SettingLanguage)(((int)Config.SettingLanguage + step + count) % count);
    }
}

public class UtageUguiSaveLoadItem : MonoBehaviour
{
    public Text no;
    public Text text;
    public Text date;
}

public class MessagePanel : MonoBehaviour
{
    public Text messageText;
    public Button offButton;
    public Button rightButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(string txt)
    {
        messageText.text = txt;
        gameObject.SetActive(true);
    }
}

public class AlphaTextController : MonoBehaviour
{
    public Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(string txt)
    {
        text.text = txt;
        gameObject.SetActive(true);
    }
}

/// <summary>The game's AlphaText story command: shows its text on the AlphaTextController.</summary>
public class AdvCommandAlphaText : AdvCommand
{
    private readonly string _text;

    public AdvCommandAlphaText(StringGridRow row) : base(row)
    {
        _text = row.Strings.Length > 1 ? row.Strings[1] : string.Empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoCommand(AdvEngine engine)
    {
        foreach (AlphaTextController controller in Resources.FindObjectsOfTypeAll<AlphaTextController>()) controller.Init(_text);
    }
}

/// <summary>Closes a screen on the frame after the click, as the game's fading screens do.</summary>
public class ClosingView : MonoBehaviour
{
    public UnityAction afterClose;

    private void Update()
    {
        Destroy(gameObject);
        if (afterClose != null) afterClose();
    }
}

public static class StandInGame
{
    public static void Print(string text)
    {
        Console.WriteLine("[Game] " + text);
    }

    /// <summary>Shows a screen: title, story, name and credits are scenes of their own; settings and saves open over the story.</summary>
    public static bool Show(string screen)
    {
        if (screen == "settings") MakeOverlay("Config", BuildSettings);
        else if (screen == "saves") MakeOverlay("SaveLoad", BuildSaves);
        else if (screen == "title" || screen == "story" || screen == "name" || screen == "credits")
        {
            SceneManager.LoadScene(screen);
            // In Unity, an EventSystem without an input module such as StandaloneInputModule turns
            // no keys or clicks into events, and none is added here.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            if (screen == "title") BuildTitle();
            else if (screen == "story") BuildStory();
            else if (screen == "name") BuildName();
            else BuildCredits();
        }
        else return false;
        return true;
    }

    public static bool ShowLine(string name, string text)
    {
        AdvUguiMessageWindow window = Find<AdvUguiMessageWindow>();
        if (window == null) return false;
        window.OnTextChanged(new AdvMessageWindow(name, text));
        return true;
    }

    public static void RunCommand(AdvCommand command)
    {
        AdvEngine engine = Find<AdvEngine>();
        command.DoCommand(engine);
    }

    public static bool ShowChoices(string[] labels)
    {
        AdvUguiSelectionManager manager = Find<AdvUguiSelectionManager>();
        if (manager == null) return false;
        manager.Show(labels);
        return true;
    }

    public static void OpenPanel(string txt)
    {
        GameObject root = MakeObject("MessagePanel", null, 960f, 540f, 900f, 400f);
        root.SetActive(false);
        MessagePanel panel = root.AddComponent<MessagePanel>();
        panel.messageText = MakeText("Message", root.transform, 960f, 600f, string.Empty);
        panel.offButton = MakeButton("OffButton", root.transform, 800f, 420f, "取消", () => ClosePanel(root, "取消"));
        panel.rightButton = MakeButton("RightButton", root.transform, 1120f, 420f, "确认", () => ClosePanel(root, "确认"));
        panel.Init(txt);
    }

    public static void OpenDialog(string title, string[] buttons)
    {
        GameObject root = MakeObject("SystemUiDialog", null, 960f, 540f, 1000f, 500f);
        UnityAction[] callbacks = new UnityAction[buttons.Length];
        for (int i = 0; i < buttons.Length; i++)
        {
            string label = buttons[i];
            callbacks[i] = () => Print("对话框：" + label);
        }
        if (buttons.Length == 1) root.AddComponent<SystemUiDialog1Button>().Open(title, buttons[0], callbacks[0]);
        else if (buttons.Length == 2) root.AddComponent<SystemUiDialog2Button>().Open(title, buttons[0], buttons[1], callbacks[0], callbacks[1]);
        else root.AddComponent<SystemUiDialog3Button>().Open(title, buttons[0], buttons[1], buttons[2], callbacks[0], callbacks[1], callbacks[2]);
    }

    public static void CloseLater(GameObject gameObject, UnityAction afterClose)
    {
        gameObject.AddComponent<ClosingView>().afterClose = afterClose;
    }

    public static GameObject MakeObject(string name, Transform parent, float x, float y, float width, float height)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        // In Unity, an object made by new GameObject(name) carries a plain Transform, so this cast
        // would throw; Unity's RectTransform also has no settable size, only sizeDelta.
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.position = new Vector3(x, y, 0f);
        rect.size = new Vector3(width, height, 0f);
        return gameObject;
    }

    public static Text MakeText(string name, Transform parent, float x, float y, string text)
    {
        Text component = MakeObject(name, parent, x, y, 300f, 60f).AddComponent<Text>();
        component.text = text;
        return component;
    }

    /// <summary>A button with a text label; with no action it prints its label when clicked.</summary>
    public static Button MakeButton(string name, Transform parent, float x, float y, string label, UnityAction onClick)
    {
        Button button = MakeObject(name, parent, x, y, 300f, 80f).AddComponent<Button>();
        MakeText("Label", button.transform, x, y, label);
        button.onClick.AddListener(onClick ?? (() => Print(label)));
        return button;
    }

    private static T Find<T>() where T : Object
    {
        T[] found = Object.FindObjectsOfType<T>();
        return found.Length > 0 ? found[0] : null;
    }

    private static T MakeControl<T>(string name, Transform parent, float y) where T : Selectable
    {
        return MakeObject(name, parent, 960f, y, 600f, 40f).AddComponent<T>();
    }

    private static void ClosePanel(GameObject root, string label)
    {
        Print("面板：" + label);
        root.SetActive(false);
    }

    private static void BuildTitle()
    {
        GameObject root = MakeObject("Title", null, 960f, 540f, 1920f, 1080f);
        root.AddComponent<UtageUguiTitle>();
        string[] sprites = { "title_menu_start_b", "title_menu_load_b", "title_menu_flowchart_b", "title_menu_extra_b", "title_menu_dlc_b", "title_menu_sys_b", "title_menu_exit_b" };
        for (int i = 0; i < sprites.Length; i++)
        {
            string sprite = sprites[i];
            GameObject item = MakeObject("MenuItem" + i, root.transform, 300f, 800f - i * 90f, 320f, 70f);
            // Unity has no public Sprite constructor, since sprites come from Sprite.Create or
            // from assets; here the sprite takes its name directly, and that name is the only
            // label these buttons carry, because they get no Text.
            item.AddComponent<Image>().sprite = new Sprite(sprite);
            item.AddComponent<Button>().onClick.AddListener(() => Print(sprite));
        }
    }

    private static void BuildStory()
    {
        GameObject root = MakeObject("MainGame", null, 960f, 540f, 1920f, 1080f);
        UtageUguiMainGame mainGame = root.AddComponent<UtageUguiMainGame>();
        mainGame.storyUi = MakeObject("StoryUi", root.transform, 960f, 540f, 1920f, 1080f);
        Transform ui = mainGame.storyUi.transform;

        GameObject windowManager = MakeObject("MessageWindowManager", ui, 960f, 180f, 1600f, 260f);
        AdvUguiMessageWindowManager manager = windowManager.AddComponent<AdvUguiMessageWindowManager>();
        manager.window = MakeObject("MessageWindow", windowManager.transform, 960f, 180f, 1600f, 260f);
        AdvUguiMessageWindow window = manager.window.AddComponent<AdvUguiMessageWindow>();
        window.nameText = MakeText("NameText", manager.window.transform, 400f, 280f, string.Empty);
        window.messageText = MakeText("MessageText", manager.window.transform, 960f, 180f, string.Empty);

        GameObject bar = MakeObject("BottomBar", ui, 960f, 40f, 1920f, 80f);
        string[] labels = { "思绪整理", "历史", "存档", "快进", "自动播放", "读档", "设置", "关闭菜单" };
        for (int i = 0; i < labels.Length; i++)
        {
            UnityAction action = null;
            if (labels[i] == "关闭菜单")
            {
                action = () =>
                {
                    manager.window.SetActive(false);
                    bar.SetActive(false);
                    Print("界面已隐藏");
                };
            }
            MakeButton("MenuBarButton" + i, bar.transform, 260f + i * 200f, 40f, labels[i], action);
        }
        bar.SetActive(false);
        MakeButton("MenuButton", ui, 1800f, 1030f, "打开菜单", () => bar.SetActive(true));
        MakeObject("Selections", ui, 960f, 600f, 900f, 500f).AddComponent<AdvUguiSelectionManager>();

        GameObject engineObject = MakeObject("AdvEngine", root.transform, 0f, 0f, 0f, 0f);
        mainGame.engine = engineObject.AddComponent<AdvEngine>();
        AdvUiManager uiManager = engineObject.AddComponent<AdvUiManager>();
        uiManager.root = mainGame.storyUi;
        uiManager.messageWindowManager = manager;
        uiManager.menuBar = bar;
        mainGame.engine.uiManager = uiManager;
    }

    /// <summary>An overlay hides the story's UI while it is open and shows it again on 返回.</summary>
    private static void MakeOverlay(string name, Action<GameObject> build)
    {
        UtageUguiMainGame mainGame = Find<UtageUguiMainGame>();
        GameObject storyUi = mainGame != null ? mainGame.storyUi : null;
        if (storyUi != null) storyUi.SetActive(false);
        GameObject root = MakeObject(name, null, 960f, 540f, 1920f, 1080f);
        build(root);
        MakeButton("BackButton", root.transform, 1700f, 60f, "返回", () => CloseLater(root, () =>
        {
            if (storyUi != null) storyUi.SetActive(true);
        }));
    }

    private static void BuildSettings(GameObject root)
    {
        UtageUguiConfig config = root.AddComponent<UtageUguiConfig>();
        Transform parent = root.transform;
        Text languageName = MakeText("LanguageName", parent, 960f, 1020f, "简体中文");
        string[] languageNames = { "简体中文", "繁體中文", "English", "日本語" };
        UnityAction showLanguage = () => languageName.text = languageNames[(int)config.Config.SettingLanguage];
        config.ChangeLanguageLeft = MakeObject("LanguageLeft", parent, 700f, 1020f, 60f, 40f).AddComponent<Button>();
        config.ChangeLanguageLeft.onClick.AddListener(() => config.StepLanguage(-1));
        config.ChangeLanguageLeft.onClick.AddListener(showLanguage);
        config.ChangeLanguageRight = MakeObject("LanguageRight", parent, 1220f, 1020f, 60f, 40f).AddComponent<Button>();
        config.ChangeLanguageRight.onClick.AddListener(() => config.StepLanguage(1));
        config.ChangeLanguageRight.onClick.AddListener(showLanguage);

        config.resolutionDrop = MakeControl<Dropdown>("Resolution", parent, 960f);
        config.resolutionDrop.captionText = MakeText("Caption", config.resolutionDrop.transform, 960f, 960f, string.Empty);
        config.resolutionDrop.options.Add(new Dropdown.OptionData("1280x720"));
        config.resolutionDrop.options.Add(new Dropdown.OptionData("1920x1080"));
        config.resolutionDrop.value = 1;

        config.checkFullscreen = MakeControl<Toggle>("Fullscreen", parent, 910f);
        config.checkMouseWheel = MakeControl<Toggle>("MouseWheel", parent, 860f);
        config.checkSkipUnread = MakeControl<Toggle>("SkipUnread", parent, 810f);
        config.checkStopSkipInSelection = MakeControl<Toggle>("StopSkipInSelection", parent, 760f);
        config.checkStopSkipInSelection.isOn = true;
        config.sliderMessageSpeed = MakeControl<Slider>("MessageSpeed", parent, 710f);
        config.sliderMessageSpeedRead = MakeControl<Slider>("MessageSpeedRead", parent, 660f);
        config.sliderAutoBrPageSpeed = MakeControl<Slider>("AutoPageSpeed", parent, 610f);
        config.sliderMessageWindowTransparency = MakeControl<Slider>("WindowTransparency", parent, 560f);
        config.sliderSoundMasterVolume = MakeControl<Slider>("MasterVolume", parent, 510f);
        config.sliderBgmVolume = MakeControl<Slider>("BgmVolume", parent, 460f);
        config.sliderSeVolume = MakeControl<Slider>("SeVolume", parent, 410f);
        config.sliderAmbienceVolume = MakeControl<Slider>("AmbienceVolume", parent, 360f);
        config.sliderVoiceVolume = MakeControl<Slider>("VoiceVolume", parent, 310f);
        foreach (Slider slider in root.GetComponentsInChildren<Slider>(true)) slider.value = 0.5f;
        config.checkHideMessageWindowOnPlyaingVoice = MakeControl<Toggle>("HideOnVoice", parent, 260f);

        string[] commands = { "重置设置", "结束游戏", "回到标题" };
        for (int i = 0; i < commands.Length; i++) MakeButton("CommandButton" + i, parent, 400f + i * 400f, 60f, commands[i], null);
    }

    private static void BuildSaves(GameObject root)
    {
        string[] chapters = { "第一章 初雪", "第二章 灯会", "第三章 归途" };
        for (int i = 0; i < chapters.Length; i++)
        {
            string number = "0" + (i + 1);
            Button slot = MakeButton("Slot" + i, root.transform, 960f, 850f - i * 200f, string.Empty, () => Print("读取存档 " + number));
            Object.Destroy(slot.GetComponentInChildren<Text>(true).gameObject);
            UtageUguiSaveLoadItem item = slot.gameObject.AddComponent<UtageUguiSaveLoadItem>();
            item.no = MakeText("No", slot.transform, 500f, 850f - i * 200f, number);
            item.text = MakeText("Text", slot.transform, 900f, 850f - i * 200f, chapters[i]);
            item.date = MakeText("Date", slot.transform, 1300f, 850f - i * 200f, "2026/12/0" + (i + 1) + " 20:1" + i);
        }
        MakeButton("Page1", root.transform, 800f, 250f, "第 1 页", null);
        MakeButton("Page2", root.transform, 1120f, 250f, "第 2 页", null);
    }

    private static void BuildName()
    {
        GameObject root = MakeObject("NameEntry", null, 960f, 540f, 1920f, 1080f);
        InputField input = MakeObject("NameInput", root.transform, 960f, 600f, 600f, 80f).AddComponent<InputField>();
        input.placeholder = MakeText("Placeholder", input.transform, 960f, 600f, "请输入名字");
        MakeButton("ConfirmButton", root.transform, 960f, 420f, "确认", () =>
        {
            Print("名字：" + input.text);
            root.SetActive(false);
        });
    }

    private static void BuildCredits()
    {
        GameObject root = MakeObject("Credits", null, 960f, 540f, 1920f, 1080f);
        GameObject alpha = MakeObject("AlphaText", root.transform, 960f, 700f, 1600f, 200f);
        alpha.AddComponent<AlphaTextController>().text = MakeText("AlphaTextLabel", alpha.transform, 960f, 700f, string.Empty);
        MakeObject("StaffImage", root.transform, 960f, 300f, 1200f, 400f).AddComponent<Image>().sprite = new Sprite("edcut_text");
        MakeText("ThanksText", root.transform, 960f, 80f, "特别鸣谢：每一位玩家");
    }
}
