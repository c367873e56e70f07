/*
 * Runs table-driven checks against the static rule methods behind the statue image redirect, pet
 * animation commands, UI theme unlocks and sprite roles, and random morph frames. Each test feeds
 * literal inputs straight into one rule and compares the result, so the tests need no scene,
 * frames or log.
 */
using System.Collections.Generic;
using Xunit;

public class RuleTests
{
    [Theory]
    [InlineData("https://statue.aq.com/12.png?v=3", "http://127.0.0.1:5077/statue/12.png?v=3")]
    [InlineData("https://STATUE.aq.com/7.png", "http://127.0.0.1:5077/statue/7.png")]
    [InlineData("http://statue.aq.com/12.png", null)]
    [InlineData("https://statue.aq.com:8443/12.png", null)]
    [InlineData("https://cdn.aq.com/12.png", null)]
    [InlineData("https://user@statue.aq.com/12.png", null)]
    [InlineData("https://statue.aq.com/x12.png", null)]
    [InlineData("https://statue.aq.com/12.jpg", null)]
    [InlineData("statue.aq.com/12.png", null)]
    public void StatueImageRedirectOnlyTakesPlainStatueAddresses(string original, string expected)
    {
        // The expected cases rewrite only an https address on the default port with no user info.
        // The file name must be digits plus .png, and host case does not matter. The query string
        // is carried over onto the API base under statue/.
        Assert.Equal(expected, NativeStatueBridge.ImageUrl("http://127.0.0.1:5077/", original));
    }

    [Fact]
    public void StatueImageRedirectNeedsAnApi()
    {
        // An empty API base gives null even for an address that would otherwise be rewritten.
        Assert.Null(NativeStatueBridge.ImageUrl("", "https://statue.aq.com/12.png"));
    }

    [Theory]
    [InlineData("PowerUp", .05f, 4f, true)]
    [InlineData("Buff", 10f, .1f, true)]
    [InlineData("Walk", 2f, 1f, false)]
    [InlineData(null, 2f, 1f, false)]
    [InlineData("Attack2", .04f, 1f, false)]
    [InlineData("Attack2", 10.5f, 1f, false)]
    [InlineData("Attack2", float.NaN, 1f, false)]
    [InlineData("Attack2", 2f, .09f, false)]
    [InlineData("Attack2", 2f, 4.5f, false)]
    [InlineData("Attack2", 2f, float.PositiveInfinity, false)]
    public void PetAnimationCommandBounds(string state, float duration, float speed, bool valid)
    {
        // Each Attack2 row keeps duration 2 and speed 1 and moves one value past its bound.
        // Duration .05 and 10 pass while .04 and 10.5 fail. Speed .1 and 4 pass while .09 and 4.5
        // fail, and NaN or infinity fails.
        Assert.Equal(valid, BattlepetForge.ValidCommand(state, duration, speed));
    }

    [Fact]
    public void ThemeLockRules()
    {
        var unlocked = new Dictionary<string, int> { ["cosmetics26"] = 5 };
        var locked = new Dictionary<string, int> { ["cosmetics26"] = 4 };
        // Theme 0 counts as unlocked even with no counts at all.
        Assert.True(NativeUIThemeAccess.IsUnlocked(0, null));
        Assert.True(NativeUIThemeAccess.IsUnlocked(3, unlocked));
        // With a count of 5, theme 3 is open but theme 4 is not.
        Assert.False(NativeUIThemeAccess.IsUnlocked(4, unlocked));
        Assert.False(NativeUIThemeAccess.IsUnlocked(-1, unlocked));
        Assert.False(NativeUIThemeAccess.IsUnlocked(1, locked));
        // Any theme other than 0 stays locked when the key is missing or the map is null.
        Assert.False(NativeUIThemeAccess.IsUnlocked(1, new Dictionary<string, int>()));
        Assert.False(NativeUIThemeAccess.IsUnlocked(1, null));
        // A locked selection falls back to theme 0 rather than keeping 2.
        Assert.Equal((2, 0), (NativeUIThemeAccess.ResolveSelection(2, unlocked), NativeUIThemeAccess.ResolveSelection(2, locked)));
        // The key ends with the theme number, and theme 0 has no key.
        Assert.Equal(("InfinityLoader.UITheme.v2.42", null), (NativeUIThemeAccess.PreferenceKey(42), NativeUIThemeAccess.PreferenceKey(0)));
    }

    [Theory]
    [InlineData("MiniMenuBG_0", "HUD/MiniMenu/Graphics/BG", "hud", "Menu")]
    [InlineData("MiniMenuBG_0", "HUD/PlayerPanel/MiniMenu/Graphics/BG", "hud", "None")]
    [InlineData("SkillButton_Frame", "HUD/SlotsContainer/Slot1/ButtonGraphic/Frame", "hud", "Skill")]
    [InlineData("Button Grey", "HUD/XPBars/Rep/Background", "hud", "Bar")]
    [InlineData("Button Grey", "HUD/XPBars/Rep/Fill", "hud", "None")]
    [InlineData("InputFieldFloatingBG", "Chat/UIChatBody/InputField (TMP)", "chat", "ChatInput")]
    [InlineData("InputFieldFloatingBG", "Chat/UIChatBody/InputField (TMP)", "hud", "None")]
    [InlineData("9 Slice Main Window Background Round", "GameObject/WindowContainer/WindowBG", "window", "Window")]
    [InlineData("9 Slice Main Window Background Round", "Panel/WindowBG", "window", "None")]
    [InlineData("Dragon Corner", "GameObject/WindowContainer/Corner", "window", "Ornament")]
    [InlineData("Dragon Corner", "GameObject/WindowContainer/Inner/Corner", "window", "None")]
    [InlineData("9 Slice Tab", "Header", "window", "Ornament")]
    [InlineData("9 Slice Tab", "Tabs/Header", "window", "None")]
    [InlineData("MiniMenuBG_0", "HUD/MiniMenu/Graphics/BG", null, "None")]
    public void ThemeRolesNeedTheExactSpritePathAndScope(string sprite, string path, string scope, string role)
    {
        // The role is compared by its enum name. Deeper nesting of the same sprite, the wrong
        // scope or a null scope all give None.
        Assert.Equal(role, NativeUIThemeRules.Resolve(sprite, path, scope).ToString());
    }

    [Fact]
    public void MorphRandomFramesRoundOverTheRangeAndRejectBadSamples()
    {
        // With 5 frames the results match rounding the sample over frames 0 to 4: .1 gives 0, .6
        // gives 2 and .99 gives 4.
        Assert.Equal((0, 2, 4), (FlashRigMorph.RoundedRandomFrame(5, .1), FlashRigMorph.RoundedRandomFrame(5, .6), FlashRigMorph.RoundedRandomFrame(5, .99)));
        // A single frame, a sample of exactly 1 and NaN are each rejected with
        // ArgumentOutOfRangeException.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => FlashRigMorph.RoundedRandomFrame(1, .5));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => FlashRigMorph.RoundedRandomFrame(5, 1));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => FlashRigMorph.RoundedRandomFrame(5, double.NaN));
    }
}
