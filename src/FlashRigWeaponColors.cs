/*
 * Harmony postfixes on character weapon, helm and armor loading, colour refresh and the native
 * preview re-apply the palette every time one of those methods runs. Install must run once and
 * throws MissingMemberException when a target is missing; the load and refresh patches are applied
 * before the helm, armor and preview targets are looked up. Apply attaches the morph rig, then
 * visits every FlashRig renderer whose direct-palette flag is set and writes its colours into that
 * renderer's property block. SourceColor turns each channel's per-material index into one of the
 * six ArmorColor values.
 */
using System;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Re-applies FlashRig direct palette colours to a character's renderers after weapon,
/// helm and armor loading and after colour refreshes. Palettes are written per renderer
/// through a property block, so shared materials are left unchanged.
/// </summary>
internal static class FlashRigWeaponColors
{
    internal static void Install(Harmony harmony)
    {
        var load = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), nameof(CustomizableCharacter.LoadWeapon));
        // Re-apply after colour refreshes too.
        var refresh = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), nameof(CustomizableCharacter.RefreshColors));
        if (load == null || refresh == null) throw new MissingMemberException("CustomizableCharacter weapon color contract changed");
        // One HarmonyMethod is shared by all four character patches; Harmony fills Apply's
        // __instance with the patched character.
        var after = new HarmonyMethod(typeof(FlashRigWeaponColors), nameof(Apply));
        harmony.Patch(load, postfix: after);
        harmony.Patch(refresh, postfix: after);

        // Helms are loaded through their own method.
        var helm = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), "setupHelm");
        if (helm == null) throw new MissingMemberException("CustomizableCharacter helm color contract changed");
        harmony.Patch(helm, postfix: after);

        // Armor uses its own slot loader.
        var armor = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), "LoadArmorSlots");
        if (armor == null) throw new MissingMemberException("CustomizableCharacter armor color contract changed");
        harmony.Patch(armor, postfix: after);

        // The native preview shows its object through ShowGameObject; attach the rig there too.
        var preview = AccessTools.DeclaredMethod(typeof(PreviewSpriteImage), nameof(PreviewSpriteImage.ShowGameObject),
            new[] { typeof(GameObject), typeof(bool) });
        if (preview == null || AccessTools.Field(typeof(PreviewSpriteImage), "GOPreview") == null)
            throw new MissingMemberException("Native weapon preview contract changed");
        harmony.Patch(preview, postfix: new HarmonyMethod(typeof(FlashRigWeaponColors), nameof(AfterShowPreview)));
    }

    /// <summary>
    /// The triple underscore makes Harmony inject the private GOPreview field, whose presence
    /// Install checks before patching.
    /// </summary>
    private static void AfterShowPreview(GameObject ___GOPreview)
    {
        FlashRigMorph.Attach(___GOPreview);
        FlashBattlePet.Attach(___GOPreview);
    }

    internal static void Apply(CustomizableCharacter __instance)
    {
        // SourceColor reads ArmorColor without a null check, so a character without colours is
        // skipped here.
        if (__instance == null || __instance.ArmorColor == null) return;
        FlashRigMorph.Attach(__instance);
        // Passing true includes inactive children, so hidden parts already have their palette when
        // they are shown.
        foreach (var renderer in __instance.GetComponentsInChildren<SpriteRenderer>(true))
        {
            var material = renderer.sharedMaterial;
            if (material == null || material.shader == null || material.shader.name != "SwordShine/FlashRig") continue;
            // The flag is stored as a float, so 0.5 splits it into off and on.
            if (!material.HasProperty("_CCDirectPalette") || material.GetFloat("_CCDirectPalette") < 0.5f) continue;
            var block = new MaterialPropertyBlock();
            // Reading the current block first keeps properties that something else already set on
            // this renderer.
            renderer.GetPropertyBlock(block);
            // Without a _CCSource property each channel falls back to its own colour.
            block.SetColor("_CCDirectBase", SourceColor(__instance, material, "Base", 0));
            block.SetColor("_CCDirectTrim", SourceColor(__instance, material, "Trim", 1));
            block.SetColor("_CCDirectAccessory", SourceColor(__instance, material, "Accessory", 2));
            // Skin, hair and eye colours only go to materials that ask for the extra palette.
            if (material.HasProperty("_CCExtraPalette") && material.GetFloat("_CCExtraPalette") > 0.5f)
            {
                block.SetColor("_CCDirectSkin", __instance.ArmorColor.Skin);
                block.SetColor("_CCDirectHair", __instance.ArmorColor.Hair);
                block.SetColor("_CCDirectEye", __instance.ArmorColor.Eyes);
            }
            renderer.SetPropertyBlock(block);
        }
    }

    // Maps a material's source index for a channel onto one of the six character colours.
    private static Color SourceColor(CustomizableCharacter character, Material material, string channel, int fallback)
    {
        var property = "_CCSource" + channel;
        // The float is rounded, so 2.6 becomes 3 and picks Skin. Any index outside 0 to 5 throws,
        // which stops Apply for the renderers still left.
        var source = material.HasProperty(property) ? Mathf.RoundToInt(material.GetFloat(property)) : fallback;
        switch (source)
        {
            case 0: return character.ArmorColor.Base;
            case 1: return character.ArmorColor.Trim;
            case 2: return character.ArmorColor.Accessory;
            case 3: return character.ArmorColor.Skin;
            case 4: return character.ArmorColor.Hair;
            case 5: return character.ArmorColor.Eyes;
            default: throw new ArgumentOutOfRangeException("source", source, "Unknown FlashRig palette location");
        }
    }
}
