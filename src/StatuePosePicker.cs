/*
 * Shows a full-screen gallery of the logged-in hero's poses, renders a preview for the selected
 * one, and hands the chosen image to the statue flow. Setup keeps only the poses whose states
 * exist on the hero's animator, builds the overlay, and previews the first choice. Posed previews
 * come from an off-screen mannequin that copies the hero's sprites, gets its own Animator, is
 * frozen at a normalised time, captured and then destroyed. Confirm stores the PNG and owner in
 * static fields, closes the picker, and starts generation. Resolve later consumes that image once
 * and passes it on only if the same character is still logged in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Pose gallery for the statue: previews the logged-in hero's poses and captures the chosen one.</summary>
public sealed class StatuePosePicker : MonoBehaviour {
    /// <summary>
    /// Set while a picker exists, so Open makes at most one. OnDestroy clears it only when it still
    /// points at the destroyed instance.
    /// </summary>
    static StatuePosePicker current;
    /// <summary>
    /// These are static so the confirmed image outlives the picker, which Confirm destroys before
    /// generation starts.
    /// </summary>
    static byte[] pendingImage;
    static int pendingOwner;
    static readonly Color Gold = new Color(.98f, .82f, .49f);
    /// <summary>
    /// A null State means the hero is captured in its current stance. Time is the normalised start
    /// position within the state.
    /// </summary>
    static readonly (string Label, string State, float Time)[] Poses = {
        ("Classic", null, 0), ("Sovereign", "Em_Stern", .68f), ("Guardian", "2H_Fight", .35f), ("Conqueror", "Em_Cheer", .45f),
        ("Oath", "em_kneel", .75f), ("Salute", "Em_Salute", .55f), ("Swordplay", "em_swordplay", .4f),
        ("Awakened", "em_powerup", .6f), ("Vanguard", "em_unsheath", .65f)
    };

    /// <summary>
    /// True from storing the image until Confirm finishes, which covers the Close and Generate
    /// calls.
    /// </summary>
    internal static bool Confirming { get; private set; }
    readonly List<int> choices = new List<int>();
    int owner; GameObject hero; int index; float time;
    RawImage image; TextMeshProUGUI title, frame; Button generate, earlier, later;

    /// <summary>
    /// A failed Setup destroys the half-built object. OnDestroy then clears current, so a later
    /// Open can try again.
    /// </summary>
    internal static void Open() {
        if (current != null) return;
        GameObject go = new GameObject("Tortavo Statue Preview", typeof(RectTransform));
        try { current = go.AddComponent<StatuePosePicker>(); current.Setup(); }
        catch (Exception e) { UnityEngine.Object.Destroy(go); InfinityLoaderMod.SafeLog("[statue] picker failed " + e); StatueGenerator.OnResult(false, "Could not open the statue preview. Try again once your hero loads.", 0); }
    }
    internal static void Resolve(string api) {
        // The image is read and cleared in one step, so it is used at most once. It is dropped
        // when api is empty or another character is logged in.
        byte[] image = pendingImage; pendingImage = null;
        if (image != null && !string.IsNullOrEmpty(api) && Entity.myPlayerData?.Info?.CharID == pendingOwner)
            InfinityStatueCapture.Begin(api, image);
    }

    void Setup() {
        // Throws if player data is not loaded yet. Open catches this and tells the player to retry
        // once the hero loads.
        owner = Entity.myPlayerData.Info.CharID; hero = Entity.mainPlayer.getGameObject();
        Animator animator = Entity.mainPlayer.animation?.animator;
        // Classic (index 0) is always offered, so choices is never empty and the modulo in Select
        // is defined.
        choices.Add(0);
        if (animator != null && animator.runtimeAnimatorController != null && animator.layerCount > 0)
            for (int i = 1; i < Poses.Length; i++) if (animator.HasState(0, StateHash(animator, Poses[i].State))) choices.Add(i);

        Canvas canvas = gameObject.AddComponent<Canvas>();
        // Sorting order 32760 draws the picker above overlays with a lower order.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = short.MaxValue - 7;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(500, 720);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        gameObject.AddComponent<GraphicRaycaster>();
        // The root image is a translucent full-screen backdrop. It is also a raycast target, so it
        // catches clicks meant for UI behind it.
        gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .74f);

        RectTransform panel = Box(transform, 0, 0, 448, 676); panel.gameObject.AddComponent<Image>().color = new Color(.055f, .085f, .13f);
        Label(panel, "HERO STATUE", 296, 28);
        // The preview stays transparent until a render succeeds.
        image = Box(panel, 0, 83, 248, 372).gameObject.AddComponent<RawImage>(); image.color = Color.clear;
        title = Label(panel, "", -135, 23);
        // Both arrows are disabled when Classic is the only choice.
        MakeButton(panel, "<", -173, -135, 54, () => Select(-1)).interactable = choices.Count > 1;
        MakeButton(panel, ">", 173, -135, 54, () => Select(1)).interactable = choices.Count > 1;
        frame = Label(panel, "", -192, 16);
        // Steps of 0.1 normalised time. Preview clamps the result.
        earlier = MakeButton(panel, "- 10%", -148, -192, 96, () => Preview(time - .1f));
        later = MakeButton(panel, "+ 10%", 148, -192, 96, () => Preview(time + .1f));
        Label(panel, "Generating replaces your current statue image.", -244, 16);
        MakeButton(panel, "Cancel", -104, -292, 184, Close);
        generate = MakeButton(panel, "Generate", 104, -292, 184, Confirm);
        Select(0);
    }

    static RectTransform Box(Transform parent, float x, float y, float w, float h) {
        RectTransform t = (RectTransform)new GameObject("Statue UI", typeof(RectTransform)).transform;
        t.SetParent(parent, false); t.sizeDelta = new Vector2(w, h); t.anchoredPosition = new Vector2(x, y);
        return t;
    }

    static TextMeshProUGUI Label(Transform parent, string text, float y, int size, float width = 436) {
        TextMeshProUGUI l = Box(parent, 0, y, width, 42).gameObject.AddComponent<TextMeshProUGUI>();
        l.text = text; l.fontSize = size; l.alignment = TextAlignmentOptions.Center; l.color = Gold;
        l.raycastTarget = false; return l;
    }

    static Button MakeButton(Transform parent, string text, float x, float y, float width, Action click) {
        RectTransform box = Box(parent, x, y, width, 44);
        Image img = box.gameObject.AddComponent<Image>(); img.color = new Color(.17f, .25f, .35f);
        Button b = box.gameObject.AddComponent<Button>(); b.targetGraphic = img;
        b.onClick.AddListener(() => click());
        Label(box, text, 0, 19, width);
        return b;
    }

    /// <summary>
    /// The index wraps around. With 3 choices, index 0 and delta -1 give (0 - 1 + 3) % 3 = 2.
    /// Switching resets the time to that pose's default.
    /// </summary>
    void Select(int delta) { index = (index + delta + choices.Count) % choices.Count; Preview(Poses[choices[index]].Time); }
    void Preview(float position) {
        var pose = Poses[choices[index]];
        time = Mathf.Clamp(position, 0, .99f);
        // The step buttons are disabled at the clamp ends, and for Classic, which has no animation
        // time.
        title.text = pose.Label; earlier.interactable = pose.State != null && time > 0; later.interactable = pose.State != null && time < .99f;
        frame.text = pose.State == null ? "Current stance" : $"Pose {time:P0}"; generate.interactable = false;
        // The picker owns the shown texture and destroys it before replacing it. Generate stays
        // disabled until a new render succeeds.
        if (image.texture != null) UnityEngine.Object.Destroy(image.texture); image.texture = null; image.color = Color.clear;
        try {
            image.texture = pose.State == null ? InfinityStatueCapture.CaptureAvatar(hero) : RenderPose(hero, Entity.mainPlayer.animation.animator, pose.State, time);
            image.color = Color.white; generate.interactable = true;
        } catch (Exception e) { frame.text = "Unavailable"; InfinityLoaderMod.SafeLog("[statue] preview " + pose.Label + " failed " + e); }
    }
    /// <summary>
    /// Fails if the hero object is replaced, a different character logs in or the player is gone;
    /// Update then closes the picker.
    /// </summary>
    bool Valid => hero != null && Entity.myPlayerData?.Info?.CharID == owner && Entity.mainPlayer != null && Entity.mainPlayer.getGameObject() == hero;
    void Update() { if (!Valid || Input.GetKeyDown(KeyCode.Escape)) Close(); }

    void Confirm() {
        if (!Valid || image.texture == null) { Close(); return; }
        try {
            byte[] png = UnityEngine.ImageConversion.EncodeToPNG((Texture2D)image.texture);
            // Output shorter than 64 bytes counts as an encoding failure.
            if (png == null || png.Length < 64) throw new InvalidOperationException("PNG encoding failed");
            // Close runs before Generate. The image survives in the static fields for Resolve.
            pendingImage = png; pendingOwner = owner; Confirming = true;
            Close();
            StatueGenerator.Generate();
        } catch (Exception e) {
            pendingImage = null;
            InfinityLoaderMod.SafeLog("[statue] generation failed " + e); StatueGenerator.OnResult(false, "Could not generate your statue.", 0);
        } finally {
            Confirming = false;
        }
    }

    /// <summary>
    /// Destroy only takes effect at the end of the frame, so deactivating hides the picker at once.
    /// </summary>
    void Close() { gameObject.SetActive(false); UnityEngine.Object.Destroy(gameObject); }
    void OnDestroy() {
        if (image != null && image.texture != null) UnityEngine.Object.Destroy(image.texture);
        if (current == this) current = null;
    }

    static int StateHash(Animator animator, string state) { return Animator.StringToHash(animator.GetLayerName(0) + "." + state); }
    /// <summary>
    /// The clone is built while inactive and activated only after its Animator has a controller.
    /// The finally block always destroys it, whether or not the capture succeeds.
    /// </summary>
    static Texture2D RenderPose(GameObject hero, Animator source, string state, float position) {
        GameObject clone = new GameObject("Statue mannequin");
        clone.SetActive(false);
        try {
            Transform rig = null; CopyVisuals(hero.transform, clone.transform, source.transform, ref rig);
            if (rig == null) throw new InvalidOperationException("Missing hero rig");
            // The clone is parked far from the scene. Because it is a root object, the hero's
            // world scale is applied as its local scale.
            clone.transform.position = new Vector3(10000, 10000, 0); clone.transform.rotation = hero.transform.rotation;
            clone.transform.localScale = hero.transform.lossyScale;
            Animator mannequin = rig.gameObject.AddComponent<Animator>();
            // Animation events are not fired on the mannequin.
            mannequin.runtimeAnimatorController = source.runtimeAnimatorController; mannequin.fireEvents = false;
            mannequin.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            clone.SetActive(true);
            // Update(0) applies the pose at the requested normalised time without advancing it.
            // The state check catches a Play call that did not take.
            int hash = StateHash(source, state); mannequin.Play(hash, 0, position); mannequin.Update(0);
            if (mannequin.GetCurrentAnimatorStateInfo(0).fullPathHash != hash) throw new InvalidOperationException("Pose state did not activate");
            return InfinityStatueCapture.CaptureAvatar(clone);
        } finally { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
    }

    /// <summary>
    /// Recursively rebuilds the hierarchy under dst, copying only transforms, SortingGroups and
    /// SpriteRenderers. Child names and active flags are kept, so the Animator placed on the copy
    /// of the animator's root (returned in rig) sees the same relative paths as the original.
    /// </summary>
    static void CopyVisuals(Transform src, Transform dst, Transform animatorRoot, ref Transform rig) {
        if (src == animatorRoot) rig = dst;
        dst.localPosition = src.localPosition; dst.localRotation = src.localRotation; dst.localScale = src.localScale;
        UnityEngine.Rendering.SortingGroup group = src.GetComponent<UnityEngine.Rendering.SortingGroup>();
        if (group != null) {
            UnityEngine.Rendering.SortingGroup copied = dst.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>();
            copied.sortingLayerID = group.sortingLayerID; copied.sortingOrder = group.sortingOrder; copied.enabled = group.enabled;
        }
        SpriteRenderer renderer = src.GetComponent<SpriteRenderer>();
        if (renderer != null) {
            SpriteRenderer copied = dst.gameObject.AddComponent<SpriteRenderer>();
            copied.sprite = renderer.sprite; copied.sharedMaterials = renderer.sharedMaterials; copied.color = renderer.color;
            copied.flipX = renderer.flipX; copied.flipY = renderer.flipY; copied.sortingLayerID = renderer.sortingLayerID;
            copied.sortingOrder = renderer.sortingOrder; copied.enabled = renderer.enabled;
            // A property block is copied only when the source sets one.
            if (renderer.HasPropertyBlock()) { MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block); copied.SetPropertyBlock(block); }
        }
        foreach (Transform child in src) {
            GameObject copy = new GameObject(child.name); copy.transform.SetParent(dst, false); copy.SetActive(child.gameObject.activeSelf);
            CopyVisuals(child, copy.transform, animatorRoot, ref rig);
        }
    }
}
