using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.Play;

namespace Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on, grouped by the part of src/ that owns them.</summary>
    public class RuleTests
    {
        [Fact]
        public void MainGivesKeysToTheFirstActiveReaderOnly()
        {
            // Settings and a confirmation panel are both open here, so the two keys must reach
            // only the panel and yield just its button label.
            Said("screen story", "screen settings", "panel 确定要重置吗？");
            Assert.Equal(new[] { "确认" }, Said("key RightArrow", "key Return", "wait 0.5"));
        }

        [Fact]
        public void ScreenReaderSpeaksNoBlankText()
        {
            Assert.Empty(Said("screen story", "panel"));
        }

        [Fact]
        public void DialogTextIsCleanedAndARepeatAfterASecondIsSpoken()
        {
            // The expected text shows tags stripped, the bar split into speaker and line, the
            // escaped newline turned into a space, and the same line spoken again after one
            // second.
            Assert.Equal(new[] { "纪明：春天 来了", "纪明：春天 来了" }, Said("screen story", "line <b>纪明</b>|春天\\n来了", "wait 1", "line <b>纪明</b>|春天\\n来了"));
        }

        [Fact]
        public void AffinityHintsReadEachOperatorAndIgnoreOtherParams()
        {
            // Worked mapping: -= reads 减少, = reads 等于, += reads 增加, and a leading "Param " is
            // dropped; 旗标 yields no hint at all.
            Assert.Equal(new[] { "提示：好感 减少 1", "提示：亲密 等于 3", "提示：LOVE 增加 1" },
                Said("screen story", "param 好感-=1", "param 亲密=3", "param Param LOVE+=1", "param 旗标=1"));
        }

        [Fact]
        public void SelectionDropsAHiddenChoiceAndClampsItsIndex()
        {
            Said("screen story", "choices 去河边|回家|等待", "key UpArrow");
            // With 等待 hidden, the expected speech shows focus clamped onto 回家, and one more
            // UpArrow reaches 去河边.
            Labelled("等待").SetActive(false);
            Assert.Equal(new[] { "回家", "去河边" }, Said("wait 0.1", "key UpArrow"));
        }

        [Fact]
        public void BottomMenuKeepsItsOrderAndLetsOtherEntriesSubmit()
        {
            Said("screen story");
            Object.Destroy(Named("MenuBarButton0"));
            // The button is added after the menu was first read, yet the menu announces it as
            // current.
            StandInGame.MakeButton("LateButton", Named("BottomBar").transform, 1900f, 40f, "思绪整理", null);
            Assert.Equal(new[] { "底部菜单。当前：思绪整理", "历史" }, Said("key BackQuote", "key RightArrow"));
            // The [Game] line proves that Return on a remaining entry reaches the game.
            Assert.Contains("[Game] 历史", Run("key Return"));
        }

        [Fact]
        public void MainMenuSortsByLabelAndPutsFocusBackOnSideKeys()
        {
            Said("screen title");
            Selected = Named("MenuItem5");
            Assert.Empty(Said("key LeftArrow"));
            // LeftArrow speaks nothing but moves the selection back to MenuItem0.
            Assert.Equal(Named("MenuItem0"), Selected);
            Object.Destroy(Named("MenuItem0"));
            GameObject start = StandInGame.MakeObject("LateStart", Named("Title").transform, 300f, 100f, 320f, 70f);
            start.AddComponent<Image>().sprite = new Sprite("title_menu_start_b");
            start.AddComponent<Button>();
            Selected = null;
            // The new button has only a sprite name, and it is read as 从头开始 once the selection is
            // cleared.
            Assert.Equal(new[] { "从头开始" }, Said("wait 0.5"));
        }

        [Fact]
        public void SettingsSkipEmptyGroupsAndClampEachControl()
        {
            Said("screen story", "screen settings");
            Named("HideOnVoice").GetComponent<Toggle>().interactable = false;
            // HideOnVoice is no longer interactable, so it is passed over.
            Assert.Equal(new[] { "语言，繁体中文" }, Said("key RightArrow"));
            // Repeated values show the resolution control staying on its last option at the end of
            // its range.
            Assert.Equal(new[] { "设置类型：画面", "画面模式，窗口模式", "分辨率，1920x1080", "分辨率，1920x1080" }, Said("key PageDown", "key DownArrow", "key RightArrow"));
            Assert.Equal(new[] { "设置类型：选项", "快进模式，跳过已读", "遇到选项停止快进，开启", "遇到选项停止快进，开启", "遇到选项停止快进，关闭", "遇到选项停止快进，关闭" },
                Said("key PageDown", "key DownArrow", "key RightArrow", "key LeftArrow", "key LeftArrow"));
            // Worked range: 0.98 reads 98% and one RightArrow reaches 100%; 0.02 reads 2% and one
            // LeftArrow reaches 0%.
            Named("MasterVolume").GetComponent<Slider>().value = 0.98f;
            Named("BgmVolume").GetComponent<Slider>().value = 0.02f;
            Assert.Equal(new[] { "设置类型：声音", "总音量，98%", "总音量，100%", "音乐音量，2%", "音乐音量，0%" },
                Said("key PageDown", "key RightArrow", "key DownArrow", "key LeftArrow"));
            Assert.Equal(new[] { "设置类型：底部命令", "重置设置" }, Said("key PageDown"));
        }

        [Fact]
        public void ClosedSettingsAskForTheReturnRestore()
        {
            Said("screen story", "choices 去河边|回家", "screen settings");
            Object.Destroy(Named("Config"));
            // Destroying Config and reactivating StoryUi acts as closing settings by hand.
            Named("StoryUi").SetActive(true);
            Assert.Contains("返回选项。当前：去河边", Said("wait 0.5"));
        }

        [Fact]
        public void NameInputReadsABlankNameAsEmpty()
        {
            Said("screen name");
            Named("Placeholder").GetComponent<Text>().text = string.Empty;
            // With the placeholder blank, a name of spaces is read as empty.
            Assert.Equal(new[] { "名字输入框，当前为空" }, Said("type   ", "key Return"));
        }

        [Fact]
        public void MessagePanelKeepsFocusOnItsUsableButton()
        {
            Said("screen story", "panel 确定要覆盖存档吗？");
            Named("RightButton").GetComponent<Button>().interactable = false;
            // With RightButton disabled, RightArrow leaves focus where it is.
            Assert.Empty(Said("key RightArrow"));
            Assert.Equal(Named("OffButton"), Selected);
            Selected = Named("MenuButton");
            // Selecting a button outside the panel is undone on the next poll.
            Assert.Empty(Said("wait 0.1"));
            Assert.Equal(Named("OffButton"), Selected);
        }

        [Fact]
        public void SystemDialogWithoutTitleReadsItsButtonsAndAnEmptyOneNothing()
        {
            Said("screen story");
            Assert.Equal("按钮：确定", Said("dialog |确定")[0]);
            Said("screen story");
            Assert.Empty(Said("dialog |"));
            // A dialog without buttons speaks nothing and selects nothing.
            Assert.Null(Selected);
        }

        [Fact]
        public void FocusLabelsFallBackToTheSpriteThenTheObjectName()
        {
            Said("screen story");
            GameObject icon = StandInGame.MakeObject("auto_button", null, 100f, 100f, 80f, 80f);
            icon.AddComponent<Button>();
            icon.AddComponent<Image>().sprite = new Sprite("icon_auto_play");
            GameObject plain = StandInGame.MakeObject("skip_button", null, 300f, 100f, 80f, 80f);
            plain.AddComponent<Button>();
            Selected = icon;
            // Underscores in the sprite name become spaces; with no sprite, the object name is
            // used the same way.
            Assert.Equal(new[] { "icon auto play" }, Said("wait 0.5"));
            Selected = plain;
            Assert.Equal(new[] { "skip button" }, Said("wait 0.1"));
        }

        [Fact]
        public void EndCreditsSkipDialogueAndUiWordsAndSpeakTheStaffOnFin()
        {
            Assert.Equal(new[] { "春天来了。" }, Said("screen story", "alpha 春天来了。"));
            GameObject alpha = StandInGame.MakeObject("AlphaText", null, 960f, 700f, 1600f, 200f);
            alpha.AddComponent<AlphaTextController>().text = StandInGame.MakeText("AlphaTextLabel", alpha.transform, 960f, 700f, string.Empty);
            // Speaker lines and UI words are skipped, and an identical repeat is spoken only once.
            Assert.Equal(new[] { "花开得很早。" }, Said("alpha 纪明：你好", "alpha 返回", "alpha 花开得很早。", "alpha 花开得很早。"));
            string[] said = Said("alpha FIN");
            // FIN yields the sixteen staff lines.
            Assert.Equal(16, said.Length);
            Assert.Equal("协力：白鹭、青松", said[1]);
        }
    }
}
