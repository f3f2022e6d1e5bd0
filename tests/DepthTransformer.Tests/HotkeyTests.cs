/*
 * Checks LowLevelHotkey's lookup table. A registered pair of numbers is found only when both
 * numbers match. Registering the same ShortcutType a second time replaces its pair, so the older
 * pair is no longer found. The callbacks are empty because these tests check only the table and
 * press no keys.
 */
using DepthTransformer.WindowHelper;
using Xunit;
using static DepthTransformer.WindowHelper.MessageHelp;

namespace DepthTransformer.Tests
{
    public class HotkeyTests
    {
        [Fact]
        public void TheTableFindsARegisteredPairOnly()
        {
            var hotkey = new LowLevelHotkey();
            hotkey.Register(ShortcutType.Stereo, 113, 2, () => { });
            Assert.True(hotkey.IsHotkeyRegistered(113, 2));
            Assert.False(hotkey.IsHotkeyRegistered(113, 9));
            Assert.False(hotkey.IsHotkeyRegistered(114, 2));
        }

        [Fact]
        public void RegisteringAShortcutTypeAgainReplacesItsPair()
        {
            var hotkey = new LowLevelHotkey();
            hotkey.Register(ShortcutType.StereoParaxAdd, 38, 2, () => { });
            hotkey.Register(ShortcutType.StereoParaxAdd, 39, 9, () => { });
            Assert.False(hotkey.IsHotkeyRegistered(38, 2));
            Assert.True(hotkey.IsHotkeyRegistered(39, 9));
        }
    }
}
