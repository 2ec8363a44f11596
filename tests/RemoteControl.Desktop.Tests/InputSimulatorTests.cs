using System;
using RemoteControl.Desktop.Services;
using Xunit;

namespace RemoteControl.Desktop.Tests
{
    [Collection(InputStandIn.Name)]
    public class InputSimulatorTests
    {
        public InputSimulatorTests()
        {
            InputStandIn.Reset();
        }

        [Fact]
        public void ShortcutPressesKeysInOrderWithTheirCodesAndReleasesThemInReverse()
        {
            InputSimulator.SendShortcut("ctrl+shift+c");
            InputSimulator.SendShortcut("win+alt+f12");
            InputSimulator.SendShortcut("num7");
            InputSimulator.SendShortcut("left");
            InputSimulator.SendShortcut("pagedown");
            InputSimulator.SendShortcut("9");

            Assert.Equal("down 0x11\ndown 0x10\ndown 0x43\nup 0x43\nup 0x10\nup 0x11\n" +
                         "down 0x5B\ndown 0x12\ndown 0x7B\nup 0x7B\nup 0x12\nup 0x5B\n" +
                         "down 0x67\nup 0x67\ndown 0x25\nup 0x25\ndown 0x22\nup 0x22\ndown 0x39\nup 0x39\n", InputStandIn.Record);
        }

        [Fact]
        public void SpacedAndOtherSpellingsPressTheSameKeys()
        {
            InputSimulator.SendShortcut("ctrl+win+enter");
            var expected = InputStandIn.Record;
            InputStandIn.Reset();

            InputSimulator.SendShortcut("Control + Windows + Return");

            Assert.Equal(expected, InputStandIn.Record);
        }

        [Fact]
        public void UnknownKeyNamePressesNothing()
        {
            var error = Assert.Throws<ArgumentException>(() => InputSimulator.SendShortcut("ctrl+oemplus"));

            Assert.Contains("oemplus", error.Message);
            Assert.Equal("", InputStandIn.Record);
        }

        [Theory]
        [InlineData(false, "剪贴板里原来的文本")]
        [InlineData(true, "你好，电脑")]
        public void TextIsPastedByCtrlVThenTheClipboardIsRestoredUnlessPreserved(bool preserve, string clipboardAfter)
        {
            InputSimulator.SetClipboardText("剪贴板里原来的文本");
            InputSimulator.PreserveClipboardTextAfterSend = preserve;
            try
            {
                InputSimulator.SendText("你好，电脑");
            }
            finally
            {
                InputSimulator.PreserveClipboardTextAfterSend = false;
            }

            Assert.Equal("down 0x11\ndown 0x56\npaste 你好，电脑\nup 0x56\nup 0x11\n", InputStandIn.Record);
            Assert.Equal(clipboardAfter, InputSimulator.GetClipboardText());
        }
    }
}
