/*
 * Keeps one persistent runner that follows a spawned effect object for up to 240 frames, logs
 * ParticleDiagnostics.Describe output at fixed checkpoints, and stops once the object is gone.
 * Also recolours statue pixel arrays in place: a luma histogram of the opaque pixels gives 2nd and
 * 98th percentile bounds, and each pixel's luma is mapped between them onto the gold gradient.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Logs the lifecycle of a spawned particle effect at a series of frame checkpoints.
/// Everything is caught: this is observability and must never be able to break the effect spawn.
/// </summary>
public class ParticleDiagRunner : MonoBehaviour {
    private static ParticleDiagRunner _instance;
    public static ParticleDiagRunner Instance {
        get {
            try {
                // Unity's overloaded null test is also true after the runner object is destroyed,
                // so a new one is created then. Callers get null if creation throws.
                if (_instance == null) {
                    GameObject go = new GameObject("InfinityParticleDiag");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ParticleDiagRunner>();
                }
                return _instance;
            } catch { return null; }
        }
    }

    public void Track(GameObject go, string fx) {
        try { StartCoroutine(Sample(go, fx)); } catch { }
    }

    private IEnumerator Sample(GameObject go, string fx) {
        // Frame checkpoints, capped at 240 frames
        int[] marks = { 1, 2, 3, 5, 10, 20, 40, 60, 120, 180, 240 };
        int frame = 0;
        for (int i = 0; i < marks.Length; i++) {
            while (frame < marks[i]) { yield return null; frame += 1; }
            // A destroyed GameObject compares equal to null here. Describe still runs first, so
            // the frame where the object vanished is logged before sampling stops.
            bool alive = go != null;
            InfinityLoaderMod.SafeLog("[PDIAG]   " + fx + " " + ParticleDiagnostics.Describe(go, frame));
            if (!alive) {
                InfinityLoaderMod.SafeLog("[PDIAG]   " + fx + " destroyed by frame " + frame + " -- stop sampling");
                yield break;
            }
        }
    }
}

/// <summary>
/// Recolours statue pixels with the gold ramp. Luma is stretched between the 2nd and 98th
/// percentile of the opaque pixels, pedestals run a darker ramp and very dark pixels fade
/// to black.
/// </summary>
internal static class StatueFinish {
    internal static void Apply(Color32[] pixels, bool pedestal) {
        int[] histogram = new int[256];
        int total = 0;
        foreach (Color32 c in pixels) {
            // The weights sum to 256, so the shift gives a weighted luma in 0..255; white gives
            // 255.
            int sample = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;
            if (c.a >= 128 && sample > 2) { histogram[sample]++; total++; }
        }
        // If no pixel qualifies, the pixels are left untouched.
        if (total == 0) return;
        int lowPercentile = Percentile(histogram, total, 0.02f);
        int highPercentile = Percentile(histogram, total, 0.98f);

        Gradient ramp = RandomStatue.DefaultGoldRamp();
        for (int i = 0; i < pixels.Length; i++) {
            Color32 c = pixels[i];
            if (c.a < 8) { pixels[i] = new Color32(0, 0, 0, 0); continue; }
            int sample = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;
            // Example: low 40, high 200 and luma 120 give t = 80/160 = 0.5. The divisor never
            // drops below 8.
            float t = Mathf.Clamp01((sample - lowPercentile) / (float)Math.Max(8, highPercentile - lowPercentile));
            Color metal = ramp.Evaluate(t);
            if (pedestal) metal *= 0.62f;
            // Fade everything below luma 16 toward black
            metal *= Mathf.Clamp01(sample / 16f);
            Color32 result = metal;
            result.a = c.a;
            pixels[i] = result;
        }
    }

    private static int Percentile(int[] histogram, int count, float fraction) {
        // With 10 pixels, 2% gives 0.2, which rounds to 0 and is raised to 1, so the darkest
        // counted luma is returned.
        int target = Math.Max(1, (int)Math.Round(count * fraction));
        int seen = 0;
        for (int luma = 0; luma < histogram.Length; luma++) {
            if ((seen += histogram[luma]) >= target) return luma;
        }
        return 255;
    }
}

/// <summary>
/// One line about a tracked effect: whether it is still there and active, where it is, each
/// particle system's play state and particle count, and each renderer's sorting.
/// </summary>
internal static class ParticleDiagnostics {
    internal static string Describe(GameObject go, int frame) {
        if (go == null) return "frame=" + frame + " destroyed";
        StringBuilder line = new StringBuilder();
        line.Append("frame=").Append(frame).Append(" active=").Append(go.activeInHierarchy).Append(" pos=").Append(go.transform.position);
        foreach (ParticleSystem system in go.GetComponentsInChildren<ParticleSystem>(true))
            line.Append(" ps[").Append(system.name).Append(" playing=").Append(system.isPlaying).Append(" count=").Append(system.particleCount).Append(']');
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            line.Append(" r[").Append(renderer.name).Append(" enabled=").Append(renderer.enabled).Append(" layer=").Append(renderer.sortingLayerID)
                .Append(" order=").Append(renderer.sortingOrder).Append(']');
        SortingGroup group = go.GetComponentInParent<SortingGroup>(true);
        if (group != null) line.Append(" group[layer=").Append(group.sortingLayerID).Append(" order=").Append(group.sortingOrder).Append(']');
        return line.ToString();
    }
}
