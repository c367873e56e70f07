/*
 * Resolve turns a sprite name, its hierarchy path and a scope string into a theme role. Each role
 * needs an exact sprite name together with exact path fragments or whole paths, so anything else
 * falls through to None. HUD, chat and window scopes each have their own rules, and a null or
 * unknown scope matches nothing.
 */
using System;

/// <summary>
/// Classifies native UI sprites into themeable roles by sprite name, hierarchy path and scope.
/// </summary>
internal static class NativeUIThemeRules
{
    /// <summary>
    /// None means the sprite is not themed. Ornament comes from two window rules: corner sprites
    /// and the header tab.
    /// </summary>
    internal enum Role
    {
        None,
        Menu,
        Skill,
        Window,
        ChatInput,
        Ornament,
        Bar
    }

    internal static Role Resolve(string sprite, string path, string scope)
    {
        // A null or empty sprite or path is never themed, whatever the scope.
        if (string.IsNullOrEmpty(sprite) || string.IsNullOrEmpty(path)) return Role.None;
        if (scope == "hud")
        {
            // The player panel and portrait art are left untouched.
            if (path.Contains("/PlayerPanel/") || path.Contains("/PortraitLayer/"))
                return Role.None;
            if (sprite == "MiniMenuBG_0" &&
                path.Contains("/MiniMenu/") && path.EndsWith("/Graphics/BG", StringComparison.Ordinal))
                return Role.Menu;
            if (sprite == "SkillButton_Frame" &&
                path.Contains("/SlotsContainer/") && path.EndsWith("/ButtonGraphic/Frame", StringComparison.Ordinal))
                return Role.Skill;
            // Both background sprite names count as bars, but only on a Background node under
            // XPBars.
            if (path.Contains("/XPBars/") &&
                (sprite == "BarFillBackgroundSmall" ||
                 sprite == "Button Grey") &&
                path.EndsWith("/Background", StringComparison.Ordinal))
                return Role.Bar;
        }
        if (scope == "chat" && sprite == "InputFieldFloatingBG" &&
            path.EndsWith("/UIChatBody/InputField (TMP)", StringComparison.Ordinal))
            return Role.ChatInput;
        if (scope == "window")
        {
            // Window backgrounds must match one of these whole paths exactly. A longer path with
            // the same sprite can still reach the ornament checks below.
            if (sprite == "9 Slice Main Window Background Round" &&
                (path == "Image" || path == "WindowBG" ||
                 path == "WindowContainer/Image" ||
                 path == "GameObject/WindowContainer" ||
                 path == "GameObject/WindowContainer/WindowBG"))
                return Role.Window;
            // Only direct children of the window container count as ornaments.
            var direct = path.StartsWith("GameObject/WindowContainer/", StringComparison.Ordinal)
                ? path.Substring("GameObject/WindowContainer/".Length) : path;
            if (!direct.Contains("/") &&
                (sprite == "Window Corner Bottom Left" ||
                 sprite == "Dragon Corner" ||
                 sprite == "Dragon Top Left"))
                return Role.Ornament;
            // The tab sprite counts only on the header node, so tabs elsewhere return None.
            if (direct == "Header" && sprite == "9 Slice Tab")
                return Role.Ornament;
        }
        return Role.None;
    }
}
