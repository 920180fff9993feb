/*
 * Checks the accessibility plug-in end to end against the stubbed engine. Each test drives a
 * scripted game with text commands given to Play's Said or Run, then compares the lines returned
 * with the expected speech, or reads and sets the focus through Selected. Run's output keeps
 * tagged lines such as [Tolk] and [Game], so the tests that use it search or filter it. Calls
 * within one test share state, so each assertion sees the screen left by the commands before it.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine.UI;
using Xunit;
using static Tests.Play;

namespace Tests
{
    /// <summary>One test for each job in shared/design.md, run through the example's commands.</summary>
    public class JobTests
    {
        [Fact]
        public void StartLoadsThePluginAndAppliesEveryPatch()
        {
            Assert.Contains("Accessibility mod loaded.", StartLog);
            Assert.DoesNotContain("Warning", StartLog);
            // Each patched method is named by its declaring type and method name only, so a match
            // ignores namespaces; Press is the private method that the UI stub's OnSubmit calls.
            string[] patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
            Assert.Contains("AdvUguiMessageWindow.OnTextChanged", patched);
            Assert.Contains("Button.Press", patched);
            Assert.Contains("Button.OnSubmit", patched);
            Assert.Contains("AdvCommandAlphaText.DoCommand", patched);
            Assert.Contains("SystemUiDialog3Button.Open", patched);
        }

        [Fact]
        public void StoryLinesAreSpokenWithTheirNameAndRepeatsWithinASecondDropped()
        {
            // Three lines go in and two come out, because the repeated speaker line is dropped.
            Assert.Equal(new[] { "纪明：你好", "独白" }, Said("screen story", "line 纪明|你好", "line 纪明|你好", "line 独白"));
        }

        [Fact]
        public void AffinityChangesAreSpokenAsHints()
        {
            Assert.Equal(new[] { "提示：好感 增加 2" }, Said("screen story", "param Param好感+=2"));
        }

        [Fact]
        public void StoryChoicesAreAnnouncedAndNavigated()
        {
            Assert.Equal(new[] { "出现 3 个选项。当前：去河边" }, Said("screen story", "choices 去河边|回家|等待"));
            // UpArrow on the first of three choices wraps to the last, and DownArrow wraps back.
            Assert.Equal(new[] { "等待", "去河边" }, Said("key UpArrow", "key DownArrow"));
            Said("key RightArrow");
            // A sideways key must leave the focus on the first choice.
            Assert.Equal(Labelled("去河边"), Selected);
            Selected = Labelled("回家");
            // Focus moved without a key is still spoken, here within a tenth of a second.
            Assert.Equal(new[] { "回家" }, Said("wait 0.1"));
        }

        [Fact]
        public void BottomMenuOpensOnBackquoteAndClosesBackToTheStory()
        {
            Assert.Equal(new[] { "底部菜单。当前：思绪整理" }, Said("screen story", "key BackQuote"));
            Assert.Equal(new[] { "关闭菜单", "思绪整理", "关闭菜单" }, Said("key LeftArrow", "key RightArrow", "key LeftArrow"));
            // Return on 关闭菜单 must resume the story without the game's hide-interface line.
            string[] output = Run("key Return");
            Assert.Contains("[Tolk] 返回剧情", output);
            Assert.DoesNotContain("[Game] 界面已隐藏", output);
            // Without a bottom bar the failure is spoken exactly once; the filter drops the
            // credits screen's other lines.
            Assert.Equal(new[] { "未找到底部菜单" }, Said("screen credits", "key BackQuote", "wait 1").Where(line => line == "未找到底部菜单"));
            // An open-menu button whose bar never becomes usable ends the search too.
            Said("screen story");
            foreach (Button button in Named("BottomBar").GetComponentsInChildren<Button>(true)) button.interactable = false;
            Assert.Contains("未找到底部菜单", Said("key BackQuote", "wait 1"));
        }

        [Fact]
        public void TitleMenuIsReadInTitleOrderAndWraps()
        {
            Assert.Equal(new[] { "从头开始", "继续旅程" }, Said("screen title", "key DownArrow"));
            // Starting from 从头开始, UpArrow wraps to 退出 and DownArrow wraps back.
            Assert.Equal(new[] { "从头开始", "退出", "从头开始" }, Said("key UpArrow", "key UpArrow", "key DownArrow"));
        }

        [Fact]
        public void SettingsAreGroupedAndAdjusted()
        {
            Assert.Equal(new[] { "语言，简体中文" }, Said("screen story", "screen settings"));
            // PageDown reads the new group's name and its first setting; Right and Left re-read a
            // setting with its new value.
            Assert.Equal(new[] { "设置类型：画面", "画面模式，窗口模式", "画面模式，全屏", "分辨率，1920x1080", "分辨率，1280x720" },
                Said("key PageDown", "key RightArrow", "key DownArrow", "key LeftArrow"));
            Assert.Equal(new[] { "设置类型：选项", "快进模式，跳过已读", "设置类型：声音", "总音量，50%", "总音量，55%" }, Said("key PageDown", "key PageDown", "key RightArrow"));
            Assert.Equal(new[] { "设置类型：中断语音", "播放语音时隐藏文本框，关闭", "设置类型：底部命令", "重置设置" }, Said("key PageDown", "key PageDown"));
        }

        [Fact]
        public void NameInputReadsTheBoxAndConfirms()
        {
            Assert.Equal(new[] { "名字输入框，提示：请输入名字，当前为空" }, Said("screen name"));
            // Return after typing re-reads the box with its text, before DownArrow reaches the
            // confirm button.
            Assert.Equal(new[] { "名字输入框，当前：阿月", "确认" }, Said("type 阿月", "key Return", "key DownArrow"));
            Assert.Equal(new[] { "[Game] 名字：阿月" }, Run("key Return").Where(line => line.StartsWith("[Game]")));
        }

        [Fact]
        public void MessagePanelReadsItsMessageThenItsButtons()
        {
            Assert.Equal(new[] { "确定要覆盖存档吗？" }, Said("screen story", "panel 确定要覆盖存档吗？"));
            Assert.Equal(new[] { "确认", "取消" }, Said("key RightArrow", "key LeftArrow"));
            Assert.Contains("[Game] 面板：取消", Run("key Return"));
        }

        [Fact]
        public void SystemDialogIsReadWithItsButtonsAndFocusesTheFirst()
        {
            Assert.Equal(new[] { "保存设置？。按钮：是，否" }, Said("screen credits", "dialog 保存设置？|是|否").Where(line => line.Contains("按钮")));
            Assert.Equal(Labelled("是"), Selected);
        }

        [Fact]
        public void SaveSlotsAreReadInFullAndLostFocusGoesToTheFirst()
        {
            Assert.Equal(new[] { "01 第一章 初雪 2026/12/01 20:10" }, Said("screen story", "screen saves"));
            Selected = null;
            // With nothing selected, the EventSystem stub ignores arrow keys, so the two presses
            // are expected to yield only slot 02's line.
            Assert.Equal(new[] { "02 第二章 灯会 2026/12/02 20:11" }, Said("key DownArrow", "key DownArrow"));
        }

        [Fact]
        public void EndCreditsSpeakEachLineOnce()
        {
            string[] said = Said("screen credits", "alpha 那一年的春天，花开得很早。", "wait 2");
            // Eighteen lines in all, with the alpha command's text last, after the credit lines.
            Assert.Equal(18, said.Length);
            Assert.Equal("协力：白鹭、青松", said[1]);
            Assert.Equal("产品顾问：青松 HD", said[15]);
            Assert.Equal("特别鸣谢：每一位玩家", said[16]);
            Assert.Equal("那一年的春天，花开得很早。", said[17]);
        }

        [Fact]
        public void ReturnPutsFocusBackOnVisibleChoices()
        {
            Said("screen story", "choices 去河边|回家", "screen saves");
            Selected = Labelled("返回");
            Assert.Contains("返回选项。当前：去河边", Said("key Return", "wait 0.5"));
        }

        [Fact]
        public void SceneChangeStartsEveryReaderAfresh()
        {
            Said("screen story", "line 纪明|你好");
            // The same line right after a scene change is spoken again, unlike the repeat dropped
            // in the story-line test.
            Assert.Equal(new[] { "纪明：你好" }, Said("screen story", "line 纪明|你好"));
        }
    }
}
