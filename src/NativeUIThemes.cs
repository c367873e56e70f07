/*
 * Reskins the game's native interface by patching four game methods with Harmony postfixes that
 * forward to one live component, created when the HUD starts. That component finds candidate
 * Images in loaded scenes and keeps them in a per-Image Binding, storing the game's own sprite and
 * colour. It classifies each candidate by sprite name and hierarchy path, and Apply then either
 * tints it or swaps in a sprite resampled from embedded artwork. Each LateUpdate re-checks the
 * player's character and achievement data, then detects sprite or colour changes made by the game
 * and reapplies the theme. The theme choice is resolved against achievements, stored per character
 * in PlayerPrefs, and edited through a dropdown cloned into the options screen; OnDestroy restores
 * the game's originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal sealed class NativeUIThemes : MonoBehaviour
{
    /// <summary>
    /// Names and Keys are parallel by theme index. Index 0 leaves the game's look untouched, and
    /// indexes 1 and 2 pick the tint colours in Apply. The key forms the embedded-resource folder
    /// and the cache key in Replacement.
    /// </summary>
    private static readonly string[] Names = { "Default", "DoomKnight", "Chaos", "BLOD" };
    private static readonly string[] Keys = { "default", "doomknight", "chaos", "blod" };

    /// <summary>
    /// The single live instance that the static postfixes forward to; hooks that fire before the
    /// HUD starts, or after OnDestroy, do nothing.
    /// </summary>
    private static NativeUIThemes current;
    /// <summary>
    /// One binding per recognised Image, keyed by the Image so repeated OnEnable calls never bind
    /// it twice.
    /// </summary>
    private readonly Dictionary<Image, Binding> bindings = new Dictionary<Image, Binding>();
    /// <summary>
    /// Generated sprites keyed by "theme/asset/original instance id"; a null value records a failed
    /// build so it is not retried.
    /// </summary>
    private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Maps each generated sprite back to the game sprite it was built from, so a binding that
    /// finds one of ours on its Image can recover the real original.
    /// </summary>
    private readonly Dictionary<Sprite, Sprite> originals = new Dictionary<Sprite, Sprite>();
    private readonly List<Texture2D> textures = new List<Texture2D>();
    /// <summary>
    /// Scratch list reused each frame for destroyed Images, because the dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private readonly List<Image> dead = new List<Image>();
    private readonly List<Dropdown> pickers = new List<Dropdown>();
    private readonly List<Text> requirements = new List<Text>();
    private int selected;
    private int characterId;
    private int achievementBits;
    /// <summary>
    /// Forces the first RefreshAccess call to run fully even when the character id and achievement
    /// bits are still 0.
    /// </summary>
    private bool accessInitialized;
    /// <summary>
    /// Set while code changes dropdown values, so the picker listener does not call Select again.
    /// </summary>
    private bool updatingPickers;

    /// <summary>
    /// Each hook is patched with the private static method whose name is passed as the postfix.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(HUDCanvas), "Start", "HUDReady");
        Patch(harmony, typeof(Image), "OnEnable", "ImageEnabled");
        Patch(harmony, typeof(UIOptionsManager), "Awake", "OptionsReady");
        Patch(harmony, typeof(UIOptionsManager), "DoResetToDefaults", "ResetConfirmed");
    }

    private static void Patch(Harmony harmony, Type type, string name, string postfix)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name);
        // A missing game method is logged and skipped, so the remaining hooks still install.
        if (method == null)
        {
            InfinityLoaderMod.SafeLog("[ui-skins] missing hook " + type.Name + "." + name);
            return;
        }
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(NativeUIThemes), postfix));
    }

    private static void HUDReady(HUDCanvas __instance)
    {
        try
        {
            // Only the first HUD creates the component. RefreshAccess runs before ScanScene so the
            // saved theme is already selected when bindings first apply.
            if (current != null) return;
            current = __instance.gameObject.AddComponent<NativeUIThemes>();
            current.RefreshAccess();
            current.ScanScene();
            InfinityLoaderMod.SafeLog("[ui-skins] native HUD ready; theme=" + Names[current.selected]);
        }
        catch (Exception e) { InfinityLoaderMod.SafeLog("[ui-skins] HUD setup failed: " + e.Message); }
    }

    /// <summary>
    /// Catches Images enabled after the initial scan, such as windows opened later.
    /// </summary>
    private static void ImageEnabled(Image __instance)
    {
        if (current == null) return;
        try { current.Register(__instance); }
        catch (Exception e) { InfinityLoaderMod.SafeLog("[ui-skins] binding failed: " + e.Message); }
    }

    private static void OptionsReady(UIOptionsManager __instance)
    {
        if (current == null) return;
        // The scene is rescanned after the picker is added, because the options screen's own
        // images may now be loaded.
        try { current.AddPicker(__instance); current.ScanScene(); }
        catch (Exception e) { InfinityLoaderMod.SafeLog("[ui-skins] picker failed: " + e.Message); }
    }

    private static void ResetConfirmed()
    {
        // Resetting options to defaults also reverts to the Default theme, and Select saves that
        // choice.
        if (current != null) current.Select(0);
    }

    private void ScanScene()
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene checks keep
        // only instances living in loaded scenes.
        foreach (Image image in Resources.FindObjectsOfTypeAll<Image>())
            if (image != null && image.gameObject.scene.IsValid() && image.gameObject.scene.isLoaded)
                Register(image);
    }

    private void Register(Image image)
    {
        if (image == null || !image.gameObject.scene.IsValid() || !image.gameObject.scene.isLoaded ||
            bindings.ContainsKey(image) || image.sprite == null) return;
        string audited = image.sprite.name;
        // Only these game sprite names can be themed; any other sprite returns before the
        // hierarchy lookups.
        if (audited != "MiniMenuBG_0" && audited != "SkillButton_Frame" &&
            audited != "9 Slice Main Window Background Round" && audited != "InputFieldFloatingBG" &&
            audited != "Window Corner Bottom Left" && audited != "Dragon Corner" &&
            audited != "Dragon Top Left" && audited != "9 Slice Tab" && audited != "BarFillBackgroundSmall" &&
            audited != "Button Grey") return;

        string scope = null;
        string path = null;
        HUDCanvas hud = image.GetComponentInParent<HUDCanvas>(true);
        UIChat chat = image.GetComponentInParent<UIChat>(true);
        UIWindow window = image.GetComponentInParent<UIWindow>(true);
        // Scope goes to the nearest recognised owner in the order chat, window, HUD, then the hero
        // panel treated as a window. Window-style paths leave out the owner's own name, while chat
        // and HUD paths include it.
        if (chat != null)
        {
            scope = "chat";
            path = PathFrom(image.transform, chat.transform, true);
        }
        else if (window != null)
        {
            scope = "window";
            path = PathFrom(image.transform, window.transform, false);
        }
        else if (hud != null)
        {
            scope = "hud";
            path = PathFrom(image.transform, hud.transform, true);
        }
        else
        {
            UIYourHero yourHero = image.GetComponentInParent<UIYourHero>(true);
            if (yourHero != null)
            {
                scope = "window";
                path = PathFrom(image.transform, yourHero.transform, false);
            }
        }
        NativeUIThemeRules.Role role = NativeUIThemeRules.Resolve(audited, path, scope);
        // Images that Resolve rejects are not stored, so they are evaluated again the next time
        // they are enabled.
        if (role == NativeUIThemeRules.Role.None) return;
        Binding binding = new Binding { Image = image, Role = role, AuditedName = audited, Original = image.sprite, OriginalColor = image.color };
        bindings.Add(image, binding);
        Apply(binding);
    }

    /// <summary>
    /// Walks up from child to root and joins the names top-down. For example, "Frame" under "Bg"
    /// under root "Chat" gives "Chat/Bg/Frame" with includeRoot and "Bg/Frame" without it. If root
    /// is not an ancestor, the walk goes to the top of the hierarchy.
    /// </summary>
    private static string PathFrom(Transform child, Transform root, bool includeRoot)
    {
        List<string> names = new List<string>();
        for (Transform current = child; current != null && current != root; current = current.parent) names.Add(current.name);
        if (includeRoot) names.Add(root.name);
        names.Reverse();
        return string.Join("/", names);
    }

    private void LateUpdate()
    {
        // Runs every frame but returns early unless the character or achievement bits have
        // changed.
        RefreshAccess();
        dead.Clear();
        foreach (KeyValuePair<Image, Binding> pair in bindings)
        {
            Binding binding = pair.Value;
            if (binding.Image == null) { dead.Add(pair.Key); continue; }
            // A sprite that differs from the one last applied means the game swapped it. The new
            // sprite becomes the original, mapped back through originals if it is one of ours, and
            // the theme is reapplied to it.
            if ((binding.Applied != null && binding.Image.sprite != binding.Applied) ||
                (binding.Applied == null && binding.Image.sprite != binding.Original))
            {
                Sprite original;
                binding.Original = binding.Image.sprite != null && originals.TryGetValue(binding.Image.sprite, out original) ? original : binding.Image.sprite;
                binding.Applied = null;
                Apply(binding);
            }
            // The game recoloured a tinted image; Apply adopts the new colour as the original and
            // tints it again.
            if (binding.Tinted && binding.Image.color != binding.AppliedColor) Apply(binding);
        }
        foreach (Image image in dead) bindings.Remove(image);
    }

    /// <summary>
    /// Alpha is ignored, so the game fading an image does not count as a recolour.
    /// </summary>
    private static bool SameRGB(Color a, Color b)
    {
        return Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);
    }

    /// <summary>
    /// The index stored and saved is the result of ResolveSelection, not the raw dropdown index.
    /// Nothing is saved when PreferenceKey returns null.
    /// </summary>
    private void Select(int index)
    {
        RefreshAccess();
        PlayerInfo profile = Entity.myPlayerData == null ? null : Entity.myPlayerData.Info;
        selected = NativeUIThemeAccess.ResolveSelection(
            index,
            characterId > 0 && profile != null ? profile.achievements : null);
        string key = NativeUIThemeAccess.PreferenceKey(characterId);
        if (key != null) { PlayerPrefs.SetInt(key, selected); PlayerPrefs.Save(); }
        foreach (Binding binding in bindings.Values) if (binding.Image != null) Apply(binding);
        ScanScene();
        // Dropdowns are set without notification, and updatingPickers guards the listener as well,
        // so Select is not re-entered.
        updatingPickers = true;
        pickers.RemoveAll(picker => picker == null);
        foreach (Dropdown picker in pickers) picker.SetValueWithoutNotify(selected);
        updatingPickers = false;
        InfinityLoaderMod.SafeLog("[ui-skins] selected " + Names[selected] + "; decorative bindings=" + bindings.Count);
    }

    /// <summary>
    /// Reads the current character id and the "cosmetics26" achievement value, which are 0 when
    /// there is no player or entry. When the character changes, that character's saved theme is
    /// loaded; otherwise the current selection is re-resolved against the new achievements.
    /// Bindings and pickers are then refreshed.
    /// </summary>
    private void RefreshAccess()
    {
        PlayerInfo profile = Entity.myPlayerData == null ? null : Entity.myPlayerData.Info;
        int nextId = profile == null ? 0 : profile.CharID;
        int bits = 0;
        if (profile != null && profile.achievements != null)
            profile.achievements.TryGetValue("cosmetics26", out bits);
        if (accessInitialized && characterId == nextId && achievementBits == bits) return;
        accessInitialized = true;
        bool loadedCharacter = characterId != nextId;
        characterId = nextId;
        achievementBits = bits;
        string key = NativeUIThemeAccess.PreferenceKey(nextId);
        int requested = loadedCharacter && key != null ? PlayerPrefs.GetInt(key, 0) : selected;
        selected = NativeUIThemeAccess.ResolveSelection(requested, nextId > 0 && profile != null ? profile.achievements : null);
        foreach (Binding binding in bindings.Values) if (binding.Image != null) Apply(binding);
        RefreshPickers();
    }

    /// <summary>
    /// Produces one label per theme in index order, so a dropdown value equals a theme index.
    /// </summary>
    private List<string> PickerNames()
    {
        PlayerInfo profile = Entity.myPlayerData == null ? null : Entity.myPlayerData.Info;
        List<string> values = new List<string>();
        for (int i = 0; i < Names.Length; i++)
        {
            bool unlocked = NativeUIThemeAccess.IsUnlocked(
                i,
                characterId > 0 && profile != null ? profile.achievements : null);
            values.Add(Names[i] + (unlocked ? "" : " (Locked)"));
        }
        return values;
    }

    private void RefreshPickers()
    {
        updatingPickers = true;
        pickers.RemoveAll(picker => picker == null);
        foreach (Dropdown picker in pickers)
        {
            // Closes any open list before its options are replaced.
            picker.Hide();
            picker.ClearOptions();
            picker.AddOptions(PickerNames());
            picker.SetValueWithoutNotify(selected);
        }
        requirements.RemoveAll(label => label == null);
        // Bit 1 of the achievement value, for a loaded character only, decides the unlock text.
        string text = (achievementBits & 1) != 0 && characterId > 0
            ? "Border Collector earned."
            : "Earn Border Collector: redeem border.";
        foreach (Text label in requirements) label.text = text;
        updatingPickers = false;
    }

    /// <summary>
    /// Works in this order: recover the true original sprite, undo any previous tint, then apply
    /// the current theme. Theme 0 only restores state, and other themes either tint ornaments and
    /// bars or swap the frame sprites.
    /// </summary>
    private void Apply(Binding b)
    {
        if (b.Image.sprite != b.Applied && b.Image.sprite != b.Original)
        {
            Sprite origin; b.Original = b.Image.sprite != null && originals.TryGetValue(b.Image.sprite, out origin) ? origin : b.Image.sprite;
        }
        bool tinted = b.Role == NativeUIThemeRules.Role.Ornament || b.Role == NativeUIThemeRules.Role.Bar;
        if (b.Tinted)
        {
            Color current = b.Image.color;
            // If the RGB is still what this code set, the stored colour is restored, keeping the
            // game's current alpha. Otherwise the game recoloured the image, so its colour becomes
            // the new original.
            if (SameRGB(current, b.AppliedColor))
            {
                b.OriginalColor.a = current.a;
                b.Image.color = b.OriginalColor;
            }
            else b.OriginalColor = current;
        }
        b.Tinted = false;
        if (selected == 0)
        {
            // The sprite is restored only when it is still ours, so a sprite the game set is left
            // alone.
            if (b.Image.sprite == b.Applied) b.Image.sprite = b.Original;
            b.Applied = null;
            return;
        }
        // Skips images whose original no longer carries the sprite name they were classified by.
        if (b.Original == null || b.Original.name != b.AuditedName) return;
        if (tinted)
        {
            Color target = selected == 1 ? new Color(0.8f, 0.28f, 0.28f) :
                (selected == 2 ? new Color(0.68f, 0.38f, 1f) : Color.white);
            // Component-wise multiply; for example, white (1,1,1,1) under theme 1 becomes
            // (0.8,0.28,0.28,1). Theme 3 multiplies by white, so the colour is kept but still
            // counts as tinted.
            b.AppliedColor = b.OriginalColor * target;
            b.Image.color = b.AppliedColor;
            b.Tinted = true;
            return;
        }
        // Menu and skill roles have their own artwork; every other role, chat input included, uses
        // the window artwork. The original must also be the game sprite expected for its role.
        string asset = b.Role == NativeUIThemeRules.Role.Menu ? "menu" : (b.Role == NativeUIThemeRules.Role.Skill ? "skill" : "window");
        string expected = b.Role == NativeUIThemeRules.Role.Menu ? "MiniMenuBG_0" :
            (b.Role == NativeUIThemeRules.Role.Skill ? "SkillButton_Frame" :
             (b.Role == NativeUIThemeRules.Role.ChatInput ? "InputFieldFloatingBG" : "9 Slice Main Window Background Round"));
        if (b.Original.name != expected) return;
        b.Applied = Replacement(b.Original, asset);
        // Artwork that fails to build leaves the game's original, not a previous theme's sprite.
        if (b.Applied != null) b.Image.sprite = b.Applied;
        else b.Image.sprite = b.Original;
    }

    /// <summary>
    /// Builds a sprite matching the original's pixel size, pivot, pixels per unit and 9-slice
    /// border, so it drops into the same layout. The source texture is always destroyed; the output
    /// texture is kept on success and destroyed on failure.
    /// </summary>
    private Sprite Replacement(Sprite original, string asset)
    {
        string key = Keys[selected] + "/" + asset + "/" + original.GetInstanceID();
        Sprite cached;
        if (sprites.TryGetValue(key, out cached)) return cached;
        Texture2D source = null;
        Texture2D upscaled = null;
        try
        {
            string resource = "InfinityLoader.UIThemes." + Keys[selected] + "." + asset + ".png";
            byte[] bytes;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new FileNotFoundException(resource);
                using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); bytes = copy.ToArray(); }
                // LoadImage replaces this 2x2 placeholder with the decoded PNG's real size.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!source.LoadImage(bytes, false)) throw new InvalidDataException(resource);
            }
            int width = Mathf.RoundToInt(original.rect.width);
            int height = Mathf.RoundToInt(original.rect.height);
            // Menu artwork must be 190x190 because the fixed draw rectangle below is placed in
            // that space.
            if (width < 1 || height < 1 || width > 2048 || height > 2048 || (asset == "menu" && (width != 190 || height != 190)))
                throw new InvalidDataException("Native sprite geometry changed; retaining original " + original.name);
            upscaled = new Texture2D(width, height, TextureFormat.RGBA32, false);
            upscaled.name = "InfinitySkin." + key;
            upscaled.filterMode = FilterMode.Bilinear;
            upscaled.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[width * height];
            // Menu art maps only its opaque area into a fixed rectangle; other art stretches the
            // whole image over the sprite. Pixels outside the mapping keep the default transparent
            // colour.
            Rect drawBounds = asset == "menu"
                ? new Rect(7.07443762f, 14.0733852f, 175.85194f, 161.852310f)
                : new Rect(0f, 0f, width, height);
            Rect artwork = asset == "menu" ? OpaqueBounds(source)
                : new Rect(0f, 0f, source.width, source.height);
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Samples at pixel centres. For example, with width 100 and a 200-wide source, x=0
                // gives ((0.5/100)*200)/200 = 0.005.
                float u = (artwork.x + ((x + 0.5f - drawBounds.x) / drawBounds.width) * artwork.width) / source.width;
                float v = (artwork.y + ((y + 0.5f - drawBounds.y) / drawBounds.height) * artwork.height) / source.height;
                if (u >= 0f && u <= 1f && v >= 0f && v <= 1f) pixels[y * width + x] = source.GetPixelBilinear(u, v);
            }
            upscaled.SetPixels(pixels);
            upscaled.Apply(false, false);
            Sprite result = Sprite.Create(upscaled, new Rect(0, 0, width, height), new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height), original.pixelsPerUnit, 0, SpriteMeshType.FullRect, original.border);
            result.name = "InfinitySkin." + Keys[selected] + "." + original.name;
            sprites.Add(key, result); originals.Add(result, original); textures.Add(upscaled);
            return result;
        }
        catch (Exception e)
        {
            if (upscaled != null) Destroy(upscaled);
            sprites[key] = null;
            InfinityLoaderMod.SafeLog("[ui-skins] asset failed " + key + ": " + e.Message);
            return null;
        }
        finally { if (source != null) Destroy(source); }
    }

    /// <summary>
    /// Returns the inclusive bounding box of pixels with alpha 128 or more; opaque columns 10 to 19
    /// give x 10 and width 10. It throws when no pixel qualifies.
    /// </summary>
    private static Rect OpaqueBounds(Texture2D source)
    {
        Color32[] pixels = source.GetPixels32();
        int left = source.width, right = -1, bottom = source.height, top = -1;
        for (int y = 0; y < source.height; y++)
        for (int x = 0; x < source.width; x++)
            if (pixels[y * source.width + x].a >= 128)
            {
                left = Math.Min(left, x); right = Math.Max(right, x);
                bottom = Math.Min(bottom, y); top = Math.Max(top, y);
            }
        if (right < left || top < bottom) throw new InvalidDataException("No opaque menu artwork");
        return new Rect(left, bottom, right - left + 1, top - bottom + 1);
    }

    /// <summary>
    /// Clones the FPS dropdown into a new row placed in its nearest VerticalLayoutGroup below the
    /// options root. The row name guards against adding it twice, and the row stays inactive until
    /// fully built.
    /// </summary>
    private void AddPicker(UIOptionsManager options)
    {
        if (options.transform.Find("InfinityUIThemeRow") != null) return;
        Dropdown template = options.fpsDropdown;
        if (template == null || template.captionText == null) return;
        Transform container = template.transform.parent;
        while (container != null && container != options.transform &&
               container.GetComponent<VerticalLayoutGroup>() == null)
            container = container.parent;
        if (container == null || container == options.transform)
        {
            InfinityLoaderMod.SafeLog("[ui-skins] no native options layout; picker skipped");
            return;
        }
        if (container.Find("InfinityUIThemeRow") != null) return;

        GameObject row = new GameObject("InfinityUIThemeRow", typeof(RectTransform), typeof(LayoutElement));
        row.SetActive(false);
        row.transform.SetParent(container, false);
        float baseHeight = 55f;
        float templateHeight = Mathf.Max(baseHeight, template.transform.GetComponent<RectTransform>().rect.height);
        // Height is at least 55 plus 28 for the requirement line. The label fills the top left,
        // the dropdown the top right, and the requirement text the bottom 30 percent.
        row.GetComponent<LayoutElement>().preferredHeight = templateHeight + 28f;
        row.GetComponent<LayoutElement>().minHeight = templateHeight + 28f;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(Text));
        labelObject.transform.SetParent(row.transform, false);
        Text label = labelObject.GetComponent<Text>();
        label.font = template.captionText.font; label.fontSize = template.captionText.fontSize;
        label.fontStyle = template.captionText.fontStyle; label.color = template.captionText.color;
        label.alignment = TextAnchor.MiddleLeft; label.text = "UI theme"; label.raycastTarget = false;
        SetRect(label.rectTransform, 0f, 0.53f, 6f, -6f, 0.3f, 1f);

        GameObject requirementObject = new GameObject("UnlockRequirement", typeof(RectTransform), typeof(Text));
        requirementObject.transform.SetParent(row.transform, false);
        Text requirement = requirementObject.GetComponent<Text>();
        requirement.font = label.font; requirement.fontSize = Mathf.Max(12, label.fontSize - 3);
        requirement.color = label.color; requirement.alignment = TextAnchor.MiddleLeft;
        requirement.raycastTarget = false;
        SetRect(requirement.rectTransform, 0f, 1f, 6f, -6f, 0f, 0.3f);
        requirements.Add(requirement);

        GameObject dropdownObject = UnityEngine.Object.Instantiate(template.gameObject, row.transform, false);
        dropdownObject.name = "UIThemeDropdown";
        // The clone carries the template's game scripts. Any component outside the UI,
        // EventSystems and TMPro namespaces is disabled at once and then destroyed, so the copy
        // cannot act on the FPS setting.
        foreach (MonoBehaviour component in dropdownObject.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string ns = component.GetType().Namespace ?? "";
            if (ns != "UnityEngine.UI" && ns != "UnityEngine.EventSystems" && ns != "TMPro")
            {
                component.enabled = false;
                UnityEngine.Object.Destroy(component);
            }
        }
        Dropdown dropdown = dropdownObject.GetComponent<Dropdown>();
        // A fresh event drops the listeners copied from the template.
        dropdown.onValueChanged = new Dropdown.DropdownEvent();
        dropdown.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        dropdown.ClearOptions();
        dropdown.AddOptions(PickerNames());
        dropdown.SetValueWithoutNotify(selected);
        SetRect(dropdown.transform as RectTransform, 0.55f, 1f, 0f, -6f, 0.3f, 1f);
        dropdown.onValueChanged.AddListener(index => { if (!updatingPickers) Select(index); });
        pickers.Add(dropdown);
        RefreshPickers();
        dropdownObject.SetActive(true);
        row.SetActive(true);
        LayoutRebuilder.MarkLayoutForRebuild(container as RectTransform);
    }

    /// <summary>
    /// Anchors are fractions of the parent; the paddings set horizontal offsets, with a fixed
    /// 4-unit vertical inset.
    /// </summary>
    private static void SetRect(RectTransform rect, float left, float right, float leftPadding, float rightPadding, float bottom = 0f, float top = 1f)
    {
        rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top);
        rect.offsetMin = new Vector2(leftPadding, 4f); rect.offsetMax = new Vector2(rightPadding, -4f);
        rect.localScale = Vector3.one;
    }

    private void OnDestroy()
    {
        // Setting theme 0 makes Apply restore the original sprites and colours before the
        // generated sprites and textures are destroyed.
        selected = 0;
        foreach (Binding binding in bindings.Values) if (binding.Image != null) Apply(binding);
        foreach (Sprite sprite in sprites.Values) if (sprite != null) Destroy(sprite);
        foreach (Texture2D texture in textures) if (texture != null) Destroy(texture);
        bindings.Clear(); sprites.Clear(); originals.Clear();
        if (current == this) current = null;
    }

    /// <summary>
    /// Per-Image state: Original is the game's sprite, Applied is the generated sprite or null, and
    /// AppliedColor lets later passes tell whether the game changed the colour.
    /// </summary>
    private sealed class Binding
    {
        internal Image Image;
        internal string AuditedName;
        internal NativeUIThemeRules.Role Role;
        internal Sprite Original;
        internal Sprite Applied;
        internal Color OriginalColor;
        internal Color AppliedColor;
        internal bool Tinted;
    }
}
