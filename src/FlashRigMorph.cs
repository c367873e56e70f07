/*
 * Plays frame-stepped artwork whose program is carried in an animator controller's name, as Base64
 * UTF-8 JSON after a fixed prefix. Attach finds such controllers on sprites that use the FlashRig
 * shader, checks each program into a Clock and adds a component. That component writes the clock's
 * frame into the material's _MorphFrame property. Each LateUpdate ticks the clock. A left click
 * that is not over UI is tested against every active morph's current hit polygons, and the topmost
 * morph that is hit plays on until its next stop frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class FlashRigMorph : MonoBehaviour
{
    internal const string Prefix = "FlashMorph:v1:";
    /// <summary>
    /// Enabled morphs, kept up to date by OnEnable and OnDisable; TryClick searches all of them.
    /// </summary>
    private static readonly List<FlashRigMorph> Active = new List<FlashRigMorph>();
    private static readonly System.Random InitialRandom = new System.Random();
    /// <summary>
    /// Controller names that failed to decode or check, so Attach skips them instead of retrying.
    /// </summary>
    private static readonly HashSet<string> RejectedControllers = new HashSet<string>();
    private static readonly List<RaycastResult> PointerHits = new List<RaycastResult>();
    /// <summary>
    /// Frame of the last handled click. Every morph's LateUpdate sees the same press, so only the
    /// first one runs the UI and hit test for all morphs.
    /// </summary>
    private static int clickFrame = -1;

    [Serializable] internal sealed class Polygon { public float[] xy = Array.Empty<float>(); }
    [Serializable] internal sealed class HitFrame { public Polygon[] polygons = Array.Empty<Polygon>(); }
    [Serializable] internal sealed class Program {
        public int frame_count; public float fps; public bool initial_playing; public bool random_initial;
        public int[] stops = Array.Empty<int>(); public HitFrame[] hit_frames = Array.Empty<HitFrame>();
    }

    internal sealed class Clock
    {
        internal readonly Program Program; private double accumulated;
        internal int Frame { get; private set; }
        internal bool Playing { get; private set; }
        internal Clock(Program program)
        {
            // The program must start playing exactly when frame 0 is not a stop, and it needs one
            // hit frame per animation frame.
            if (program == null || program.frame_count < 2 || program.frame_count > 256 ||
                float.IsNaN(program.fps) || program.fps < 1f || program.fps > 120f ||
                program.stops == null || program.stops.Length == 0 ||
                program.initial_playing != (Array.IndexOf(program.stops, 0) < 0) ||
                program.hit_frames == null || program.hit_frames.Length != program.frame_count)
                throw new ArgumentException("Invalid Flash morph program: frames=" + (program == null ? (int?)null : program.frame_count) + ", fps=" + (program == null ? (float?)null : program.fps) + ", stops=" + (program == null || program.stops == null ? -1 : program.stops.Length) + ", hitFrames=" + (program == null || program.hit_frames == null ? -1 : program.hit_frames.Length));
            foreach (int stop in program.stops) if (stop < 0 || stop >= program.frame_count) throw new ArgumentException("Invalid stop frame");
            foreach (HitFrame hitFrame in program.hit_frames)
            {
                if (hitFrame == null || hitFrame.polygons == null) throw new ArgumentException("Missing hit frame");
                foreach (Polygon polygon in hitFrame.polygons)
                {
                    if (polygon == null || polygon.xy == null || polygon.xy.Length < 6 || polygon.xy.Length % 2 != 0)
                        throw new ArgumentException("Invalid hit polygon");
                    foreach (float value in polygon.xy) if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("Invalid hit point");
                }
            }
            // A random variant starts stopped on a random frame. Every frame must therefore be a
            // stop with no hit polygons, so it can never be clicked into playing.
            if (program.random_initial)
            {
                if (program.initial_playing || program.stops.Length != program.frame_count)
                    throw new ArgumentException("Random variant must remain stopped");
                for (int frame = 0; frame < program.frame_count; frame++)
                    if (Array.IndexOf(program.stops, frame) < 0 || program.hit_frames[frame].polygons.Length != 0)
                        throw new ArgumentException("Random variant cannot have click controls or moving parent frames");
                Frame = RoundedRandomFrame(program.frame_count, InitialRandom.NextDouble());
            }
            Program = program; Playing = program.initial_playing;
        }
        internal void Click() { Playing = true; }
        internal bool Advance(double seconds)
        {
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) throw new ArgumentOutOfRangeException("seconds");
            accumulated += seconds * Program.fps;
            int before = Frame;
            while (accumulated >= 1)
            {
                accumulated -= 1;
                // While stopped, whole frames are dropped and only the fraction is kept, so time
                // spent stopped does not turn into a burst of frames after a click.
                if (!Playing) { accumulated %= 1; break; }
                Frame = (Frame + 1) % Program.frame_count;
                // Example: fps 12 and 0.25 s add 3 frames. With a stop at 2, the clock moves from
                // 0 to 1 to 2 and stops, and the third frame is dropped by the branch above.
                if (Array.IndexOf(Program.stops, Frame) >= 0) Playing = false;
            }
            // Tick uses this to skip rewriting the property block when the frame is unchanged.
            return Frame != before;
        }
        internal bool Contains(Vector2 local)
        {
            foreach (Polygon polygon in Program.hit_frames[Frame].polygons)
            {
                bool inside = false; float[] p = polygon.xy;
                // Even-odd test: each edge from pair j to pair i that straddles the point's y and
                // crosses to its right toggles inside. j starts at the last pair, which closes the
                // polygon. The straddle check also rules out yi equal to yj, so the division never
                // divides by zero.
                for (int i = 0, j = p.Length - 2; i < p.Length; j = i, i += 2)
                {
                    float xi = p[i], yi = p[i + 1], xj = p[j], yj = p[j + 1];
                    if ((yi > local.y) != (yj > local.y) && local.x < (xj - xi) * (local.y - yi) / (yj - yi) + xi)
                        inside = !inside;
                }
                if (inside) return true;
            }
            return false;
        }
    }

    private SpriteRenderer artwork; private Clock clock; private MaterialPropertyBlock block;
    internal int SelectedFrame { get { return clock.Frame; } }

    internal static Program ParseProgram(string json) { return JsonConvert.DeserializeObject<Program>(json); }
    internal static int RoundedRandomFrame(int count, double sample)
    {
        if (count < 2 || count > 256 || sample < 0 || sample >= 1 || double.IsNaN(sample))
            throw new ArgumentOutOfRangeException("sample");
        // Spreads a sample in [0,1) over frames 0 to count-1 with rounding. For count 5, a sample
        // of 0.6 gives floor(2.4 + 0.5) = 2. The two end frames each get half-width ranges.
        return (int)Math.Floor(sample * (count - 1) + 0.5);
    }

    internal static void Attach(CustomizableCharacter character) { if (character != null) Attach(character.gameObject); }
    internal static void Attach(GameObject root)
    {
        if (root == null) return;
        foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
        {
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null || !controller.name.StartsWith(Prefix, StringComparison.Ordinal) ||
                RejectedControllers.Contains(controller.name) ||
                animator.GetComponent<FlashRigMorph>() != null) continue;
            SpriteRenderer sr = animator.GetComponent<SpriteRenderer>();
            if (sr == null || sr.sharedMaterial == null || sr.sharedMaterial.shader == null ||
                sr.sharedMaterial.shader.name != "SwordShine/FlashRig" || !sr.sharedMaterial.HasProperty("_MorphFrame")) continue;
            try
            {
                // A failed decode, parse or check lands in the catch block, which records the name
                // as rejected.
                Program program = ParseProgram(Encoding.UTF8.GetString(Convert.FromBase64String(controller.name.Substring(Prefix.Length))));
                Clock clock = new Clock(program);
                FlashRigMorph morph = animator.gameObject.AddComponent<FlashRigMorph>();
                morph.artwork = sr; morph.clock = clock;
                if (morph.isActiveAndEnabled && !Active.Contains(morph)) Active.Add(morph);
                morph.ApplyFrame();
                Debug.Log("[InfinityLoader] Flash morph attached: " + animator.gameObject.name +
                    ", frames=" + program.frame_count + ", stops=" + string.Join(",", program.stops));
            }
            catch (Exception ex)
            {
                // Keeps the rejected set bounded. Clearing it lets earlier names be tried again.
                if (RejectedControllers.Count >= 256) RejectedControllers.Clear();
                RejectedControllers.Add(controller.name);
                Debug.LogError("[InfinityLoader] Invalid Flash morph: " + ex.Message);
            }
        }
    }

    private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
    private void OnDisable() { Active.Remove(this); }

    private void LateUpdate()
    {
        if (clock == null || artwork == null) return;
        Tick(Time.deltaTime);
        // Ticking happens before this check, so every morph still advances on frames without a
        // click.
        if (clickFrame == Time.frameCount || !Input.GetMouseButtonDown(0)) return;
        clickFrame = Time.frameCount;
        if (IsBlockedByUI(Input.mousePosition)) return;
        Camera camera = Camera.main;
        if (camera != null) TryClick(Input.mousePosition, camera);
    }

    internal void Tick(double seconds) { if (clock.Advance(seconds)) ApplyFrame(); }

    internal static bool IsBlockedByUI(Vector2 screen)
    {
        EventSystem system = EventSystem.current; if (system == null) return false;
        PointerHits.Clear();
        system.RaycastAll(new PointerEventData(system) { position = screen }, PointerHits);
        // Only hits from a GraphicRaycaster, meaning UI canvases, block the click.
        foreach (RaycastResult result in PointerHits) if (result.module is GraphicRaycaster) return true;
        return false;
    }

    internal static bool TryClick(Vector2 screen, Camera camera)
    {
        FlashRigMorph winner = null;
        Ray ray = camera.ScreenPointToRay(screen);
        foreach (FlashRigMorph morph in Active)
        {
            SpriteRenderer sr = morph.artwork;
            if (morph.clock == null || sr == null || !sr.enabled || !sr.gameObject.activeInHierarchy ||
                (camera.cullingMask & (1 << sr.gameObject.layer)) == 0) continue;
            // The mouse ray is cast onto the sprite's own plane and the hit is moved into
            // sprite-local space, mirrored for flips, so it lines up with the hit polygons.
            Plane plane = new Plane(sr.transform.forward, sr.transform.position);
            if (!plane.Raycast(ray, out float distance)) continue;
            Vector3 local = sr.transform.InverseTransformPoint(ray.GetPoint(distance));
            if (sr.flipX) local.x = -local.x;
            if (sr.flipY) local.y = -local.y;
            if (!morph.clock.Contains(local)) continue;
            // The renderer drawn on top wins: the higher sorting layer first, then the higher
            // order in layer. On a tie the earlier entry in Active is kept.
            if (winner == null || Above(sr, winner.artwork)) winner = morph;
        }
        if (winner == null) return false;
        winner.clock.Click();
        return true;
    }

    private static bool Above(SpriteRenderer a, SpriteRenderer b)
    {
        int aLayer = SortingLayer.GetLayerValueFromID(a.sortingLayerID), bLayer = SortingLayer.GetLayerValueFromID(b.sortingLayerID);
        return aLayer == bLayer ? a.sortingOrder > b.sortingOrder : aLayer > bLayer;
    }

    private void ApplyFrame()
    {
        if (block == null) block = new MaterialPropertyBlock();
        // The block is read back first so the renderer's other per-renderer properties survive;
        // only _MorphFrame is overwritten.
        artwork.GetPropertyBlock(block);
        block.SetFloat("_MorphFrame", clock.Frame);
        artwork.SetPropertyBlock(block);
    }
}
