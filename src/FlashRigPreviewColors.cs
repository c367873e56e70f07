/*
 * Replaces the preview's colour compositing for characters wearing FlashRig armour. A Harmony
 * prefix on setupArmor checks the loaded armour for the FlashRig shader. If it finds it, the
 * prefix skips the original, records slots and renderers on an added component and starts its own
 * GPU composite. If not, it drops any earlier composite and lets the original run. A RefreshColors
 * postfix asks for a new composite. Each finished composite puts sprites cut from one new atlas
 * onto the renderers, then frees the previous atlas and sprites.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal sealed class FlashRigPreviewColors : MonoBehaviour
{
    private static MethodInfo clearNativeMaterials;

    internal static void Install(Harmony harmony)
    {
        MethodInfo setup = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), "setupArmor");
        MethodInfo refresh = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), "RefreshColors");
        clearNativeMaterials = AccessTools.DeclaredMethod(typeof(CustomizableCharacter), "ClearTrackedMaterials");
        // Throws before patching anything if a member the patches use is missing.
        if (setup == null || refresh == null || clearNativeMaterials == null || AccessTools.Field(typeof(CustomizableCharacter), "loadedArmorGOs") == null)
            throw new MissingMemberException("CustomizableCharacter preview compositor contract changed");
        harmony.Patch(setup, prefix: new HarmonyMethod(typeof(FlashRigPreviewColors), "BeforeSetup"));
        harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(FlashRigPreviewColors), "AfterRefresh"));
    }

    internal static bool BeforeSetup(CustomizableCharacter __instance, ItemSlots a, List<Transform> ___loadedArmorGOs)
    {
        FlashRigPreviewColors compositor = __instance.GetComponent<FlashRigPreviewColors>();
        bool composite = false;
        // This path is taken only when SkipComposite is set and at least one loaded armour piece
        // renders with the FlashRig shader.
        if (__instance.SkipComposite && a != null && ___loadedArmorGOs != null)
            foreach (Transform item in ___loadedArmorGOs)
                if (item != null && IsRig(item.GetComponent<SpriteRenderer>())) { composite = true; break; }
        if (!composite)
        {
            if (compositor != null) compositor.ResetArmor();
            return true;
        }
        if (compositor == null) compositor = __instance.gameObject.AddComponent<FlashRigPreviewColors>();
        // Returning false below skips the original setupArmor, so its running coroutines and
        // tracked materials are cleared first.
        __instance.StopAllCoroutines();
        clearNativeMaterials?.Invoke(__instance, null);
        compositor.character = __instance;
        compositor.slots = a;
        compositor.renderers = new Dictionary<CustomizableCharacter.Slot, SpriteRenderer>();
        foreach (Transform item in ___loadedArmorGOs)
        {
            if (item == null) continue;
            CustomizableSlot slot = item.GetComponent<CustomizableSlot>();
            if (slot != null && slot.spriteRenderer != null) compositor.renderers[slot.slot] = slot.spriteRenderer;
        }
        // Invoked once, after the first composite that succeeds, and then cleared.
        compositor.ready = __instance.OnSetupComplete;
        compositor.RequestRefresh();
        return false;
    }

    internal static void AfterRefresh(CustomizableCharacter __instance)
    {
        FlashRigPreviewColors compositor = __instance.GetComponent<FlashRigPreviewColors>();
        if (compositor != null && __instance.SkipComposite && compositor.slots != null)
            compositor.RequestRefresh();
    }

    private static bool IsRig(SpriteRenderer sr)
    {
        return sr != null && sr.sharedMaterial != null && sr.sharedMaterial.shader != null &&
            sr.sharedMaterial.shader.name == "SwordShine/FlashRig";
    }

    private readonly List<Sprite> generated = new List<Sprite>();
    private CustomizableCharacter character;
    private ItemSlots slots;
    private Dictionary<CustomizableCharacter.Slot, SpriteRenderer> renderers;
    private Texture2D atlas;
    private Action ready;
    private bool busy, dirty, disposed;
    private int revision;

    /// <summary>
    /// Bumping revision makes a job that is already running discard its result. If a job is
    /// running, the dirty flag lets its completion start this request.
    /// </summary>
    private void RequestRefresh() { revision++; dirty = true; Update(); }
    private void Update()
    {
        if (!dirty || busy || disposed || character == null || slots == null) return;
        dirty = false;
        if (slots.slots.Count == 0 || slots.slots[0].sprite == null) return;
        int jobRevision = revision;
        Texture2D source = slots.slots[0].sprite.texture;
        Texture2D output = new Texture2D(source.width, source.height, TextureFormat.ARGB32, true, false);
        CompositorRequest request = new CompositorRequest(output);
        HashSet<Texture2D> masks = new HashSet<Texture2D>();
        source.filterMode = FilterMode.Point;
        foreach (SpriteSlot item in slots.slots)
        {
            if (item.sprite == null) continue;
            if (item.CCMask != null)
            {
                item.CCMask.filterMode = FilterMode.Point;
                masks.Add(item.CCMask);
                request.tasks.Add(new CompositorTaskArmorColorMask(item.sprite.textureRect, item.CCMask,
                    item.sprite.texture, character.ArmorColor));
            }
            else request.tasks.Add(new CompositorTaskSprite(item.sprite.textureRect, source));
        }
        busy = true;
        request.Complete += () =>
        {
            if (source != null) source.filterMode = FilterMode.Bilinear;
            foreach (Texture2D mask in masks) if (mask != null) mask.filterMode = FilterMode.Bilinear;
            busy = false;
            // A stale, reset or destroyed result is thrown away. Update then runs again so a
            // request made in the meantime can start.
            if (this == null || disposed || character == null || slots == null || jobRevision != revision)
            { UnityEngine.Object.Destroy(output); if (this != null && !disposed) Update(); return; }
            List<Sprite> replacements = new List<Sprite>();
            try
            {
                Dictionary<SpriteRenderer, Sprite> assigned = new Dictionary<SpriteRenderer, Sprite>();
                foreach (SpriteSlot item in slots.slots)
                {
                    if (item.sprite != null && renderers.TryGetValue(item.slot, out SpriteRenderer renderer) && renderer != null)
                    {
                        Sprite original = item.sprite;
                        // The pivot is normalised to the 0 to 1 range: (32,16) on a 64x64 rect
                        // becomes (0.5,0.25). FlashRig renderers get full-rect meshes.
                        Sprite sprite = Sprite.Create(output, original.rect, original.pivot / original.rect.size,
                            original.pixelsPerUnit, 0, IsRig(renderer) ? SpriteMeshType.FullRect : SpriteMeshType.Tight);
                        replacements.Add(sprite); assigned[renderer] = sprite;
                    }
                }
                // Sprites are assigned only after all of them are created, so a failure partway
                // through leaves the renderers on their old sprites. The old atlas is freed only
                // after the swap.
                foreach (KeyValuePair<SpriteRenderer, Sprite> item in assigned) item.Key.sprite = item.Value;
                ReleaseOutput();
                atlas = output;
                generated.AddRange(replacements);
                Action callback = ready; ready = null; callback?.Invoke();
            }
            catch (Exception ex)
            {
                // If the failure came after output became the atlas, the sprites are already
                // tracked, and ReleaseOutput frees them later.
                if (atlas != output)
                {
                    foreach (Sprite sprite in replacements) if (sprite != null) UnityEngine.Object.Destroy(sprite);
                    UnityEngine.Object.Destroy(output);
                }
                InfinityLoaderMod.SafeLog("[flash-rig] preview composite failed: " + ex);
            }
        };
        request.Composite();
    }
    private void ReleaseOutput()
    {
        foreach (Sprite sprite in generated) if (sprite != null) UnityEngine.Object.Destroy(sprite);
        generated.Clear();
        if (atlas != null) UnityEngine.Object.Destroy(atlas);
        atlas = null;
    }
    private void ResetArmor()
    {
        revision++; dirty = false; slots = null; renderers = null; ready = null;
        ReleaseOutput();
    }
    private void OnDestroy() { disposed = true; ResetArmor(); }
}
