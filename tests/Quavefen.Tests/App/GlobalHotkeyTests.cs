using Quavefen.App.Infrastructure;

namespace Quavefen.Tests.App;

public class GlobalHotkeyTests
{
    [Fact]
    public void A_settings_gesture_reads_as_modifier_flags_and_virtual_key()
    {
        Assert.True(GlobalHotkey.TryParse("Strg+Umschalt+F9", out var modifiers, out var key));
        Assert.Equal(0x2u | 0x4u, modifiers);
        Assert.Equal(0x78u, key);
        Assert.True(GlobalHotkey.TryParse("alt + d", out modifiers, out key));
        Assert.Equal((0x1u, (uint)'D'), (modifiers, key));
        Assert.True(GlobalHotkey.TryParse("Win+Entf", out _, out key));
        Assert.Equal(0x2Eu, key);
    }

    [Theory]
    [InlineData("F9")]               // no modifier: the game keeps its plain keys
    [InlineData("Strg+Strg+F9")]     // a modifier twice
    [InlineData("Strg+F25")]         // no such function key
    [InlineData("Strg+Hyper+F9")]    // an unknown modifier
    [InlineData("Strg+Umschalt")]    // no key
    [InlineData("")]
    public void Anything_else_is_refused(string gesture)
        => Assert.False(GlobalHotkey.TryParse(gesture, out _, out _));
}
