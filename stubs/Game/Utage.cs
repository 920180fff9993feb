// Stand-in for the Utage engine types that the game uses and the plug-in reads by name: the message
// window, story commands, choices, system dialogs and the UI manager. Only what the stand-in game
// shows is here; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Utage
{
    public class TextData
    {
        public TextData(string originalText)
        {
            OriginalText = originalText;
        }

        public string OriginalText { get; private set; }

        /// <summary>The text without its meta tags, such as &lt;speed=2&gt;.</summary>
        public string NoneMetaString
        {
            get { return Regex.Replace(OriginalText ?? string.Empty, "<.*?>", string.Empty); }
        }
    }

    public class AdvMessageWindow
    {
        public AdvMessageWindow(string nameText, string text)
        {
            NameText = nameText;
            Text = new TextData(text);
        }

        public string NameText { get; private set; }
        public TextData Text { get; private set; }
    }

    public class AdvUguiMessageWindow : MonoBehaviour
    {
        public Text nameText;
        public Text messageText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTextChanged(AdvMessageWindow window)
        {
            nameText.text = window.NameText;
            messageText.text = window.Text.NoneMetaString;
        }
    }

    public class AdvUguiMessageWindowManager : MonoBehaviour
    {
        public GameObject window;

        public void Open()
        {
            window.SetActive(true);
        }
    }

    public class StringGridRow
    {
        public StringGridRow(params string[] strings)
        {
            Strings = strings;
        }

        public string[] Strings { get; private set; }
    }

    public abstract class AdvCommand
    {
        protected AdvCommand(StringGridRow row)
        {
            RowData = row;
            Id = row.Strings[0];
        }

        public StringGridRow RowData { get; private set; }
        public string Id { get; private set; }

        public abstract void DoCommand(AdvEngine engine);
    }

    public class AdvCommandParam : AdvCommand
    {
        public AdvCommandParam(StringGridRow row) : base(row)
        {
        }

        /// <summary>The stand-in keeps no story parameters, so the expression has nothing to change.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoCommand(AdvEngine engine)
        {
        }
    }

    public enum UiStatus
    {
        Default
    }

    public class AdvUiManager : MonoBehaviour
    {
        public GameObject root;
        public AdvUguiMessageWindowManager messageWindowManager;
        public GameObject menuBar;

        public UiStatus Status { get; set; }

        public void Open()
        {
            root.SetActive(true);
        }

        public void ChangeStatus(UiStatus status)
        {
            Status = status;
        }

        public void ShowMessageWindow()
        {
            messageWindowManager.Open();
        }

        public void ShowMenuButton()
        {
            menuBar.SetActive(true);
        }
    }

    public class AdvEngine : MonoBehaviour
    {
        public AdvUiManager uiManager;
    }

    public class AdvSelection
    {
        public AdvSelection(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class AdvUguiSelection : MonoBehaviour
    {
        public AdvSelection Data { get; set; }
    }

    public class AdvUguiSelectionManager : MonoBehaviour
    {
        private readonly List<GameObject> _items = new List<GameObject>();

        public List<GameObject> Items
        {
            get { return _items; }
        }

        public void Show(string[] labels)
        {
            Clear();
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];
                Button button = StandInGame.MakeButton("Selection" + i, transform, 960f, 700f - i * 120f, label, () =>
                {
                    StandInGame.Print("选择：" + label);
                    Clear();
                });
                button.gameObject.AddComponent<AdvUguiSelection>().Data = new AdvSelection(label);
                _items.Add(button.gameObject);
            }
            OnBeginWaitInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeginWaitInput()
        {
        }

        private void Clear()
        {
            foreach (GameObject item in _items) Destroy(item);
            _items.Clear();
        }
    }

    /// <summary>The one-, two- and three-button dialogs share their fields; each declares its own Open.</summary>
    public abstract class SystemUiDialog : MonoBehaviour
    {
        public Text titleText;
        public Text button1Text;
        public Text button2Text;
        public Text button3Text;

        protected void Show(string text, string[] buttonTexts, UnityAction[] callbacks)
        {
            titleText = StandInGame.MakeText("Title", transform, 960f, 640f, text);
            Text[] texts = new Text[buttonTexts.Length];
            for (int i = 0; i < buttonTexts.Length; i++)
            {
                UnityAction callback = callbacks[i];
                Button button = StandInGame.MakeButton("Button" + (i + 1), transform, 960f + (i - (buttonTexts.Length - 1) / 2f) * 320f, 440f, buttonTexts[i], () =>
                {
                    StandInGame.CloseLater(gameObject, null);
                    callback();
                });
                texts[i] = button.GetComponentInChildren<Text>(true);
            }
            button1Text = texts[0];
            button2Text = texts.Length > 1 ? texts[1] : null;
            button3Text = texts.Length > 2 ? texts[2] : null;
        }
    }

    public class SystemUiDialog1Button : SystemUiDialog
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string text, string buttonText1, UnityAction callbackOnClickButton1)
        {
            Show(text, new[] { buttonText1 }, new[] { callbackOnClickButton1 });
        }
    }

    public class SystemUiDialog2Button : SystemUiDialog
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string text, string buttonText1, string buttonText2, UnityAction callbackOnClickButton1, UnityAction callbackOnClickButton2)
        {
            Show(text, new[] { buttonText1, buttonText2 }, new[] { callbackOnClickButton1, callbackOnClickButton2 });
        }
    }

    public class SystemUiDialog3Button : SystemUiDialog
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string text, string buttonText1, string buttonText2, string buttonText3, UnityAction callbackOnClickButton1, UnityAction callbackOnClickButton2, UnityAction callbackOnClickButton3)
        {
            Show(text, new[] { buttonText1, buttonText2, buttonText3 }, new[] { callbackOnClickButton1, callbackOnClickButton2, callbackOnClickButton3 });
        }
    }
}
