/*
 * Plays a short attack or buff state on a player's pet when the server sends a "PetAnimation"
 * command, then restores the animator speed and returns the pet to Walk or Idle. Install must run
 * first. It patches the follower's walk-animation update with a prefix that skips it during
 * playback, registers the handler, and sets the flag that IngestPacket checks. IngestPacket
 * answers an initPlayer packet with a bphello request. One component per pet holds the playback
 * state, and Update or OnDisable end playback early if the owner dies, changes frame or loses the
 * pet.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Pixelplacement;
using UnityEngine;

internal sealed class BattlepetForge : MonoBehaviour
{
    /// <summary>
    /// Set only after both the patch and the registration succeed, so IngestPacket stays silent
    /// until then.
    /// </summary>
    static bool installed;
    Entity owner;
    FollowerGameObject follower;
    Animator animator;
    float oldSpeed, remaining;
    bool playing;
    /// <summary>
    /// Frame captured at Begin, and Update stops playback once the owner's frame differs.
    /// </summary>
    string ownerFrame;

    internal static void Install(Harmony harmony)
    {
        var target = AccessTools.DeclaredMethod(typeof(FollowerGameObject), "UpdateWalkAnimation");
        // Both checks throw before patching or registering, so a failure leaves neither in place.
        if (target == null) throw new MissingMemberException("Native pet animation contract changed");
        if (Node.Execute.ContainsKey("PetAnimation")) throw new InvalidOperationException("PetAnimation is already registered");
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(BattlepetForge), nameof(AllowFollowAnimation)));
        Node.Execute.Add("PetAnimation", Execute);
        installed = true;
    }

    internal static void IngestPacket(string raw)
    {
        // A cheap substring test avoids parsing most packets as JSON, but the parsed Cmd must
        // still match exactly.
        if (!installed || raw == null || raw.IndexOf("\"initPlayer\"", StringComparison.Ordinal) < 0) return;
        try
        {
            if ((string)JObject.Parse(raw)["Cmd"] == "initPlayer")
                Singleton<AEC>.Instance.sendRequest(new RequestCmd("bphello", new[] { "bphello", "1" }));
        }
        catch (Exception e) { Debug.LogWarning("[battlepet] Capability handshake failed: " + e.Message); }
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the original walk update so it cannot overwrite
    /// the played state. Pets without this component are unaffected.
    /// </summary>
    static bool AllowFollowAnimation(FollowerGameObject __instance)
    {
        var active = __instance.GetComponent<BattlepetForge>();
        return active == null || !active.playing;
    }

    internal static bool ValidCommand(string state, float duration, float speed)
    {
        switch (state)
        {
            case "Attack1": case "Attack2": case "Buff": case "PowerUp":
                // Because remaining is duration divided by speed, real playback spans 0.05/4 =
                // 0.0125 s up to 10/0.1 = 100 s.
                return !float.IsNaN(duration) && !float.IsInfinity(duration) && duration >= 0.05f && duration <= 10f &&
                    !float.IsNaN(speed) && !float.IsInfinity(speed) && speed >= 0.1f && speed <= 4f;
            default:
                return false;
        }
    }

    internal static void Execute(Entity caster, int instanceID, JObject props)
    {
        if (caster == null || caster.hasDied || !caster.inSameFrame() || caster.petGO == null || !caster.petGO.activeInHierarchy) return;
        var state = (string)props["Animation"];
        // A missing Duration becomes 0 and fails the 0.05 minimum, while a missing Speed defaults
        // to 1.
        float duration = ((float?)props["Duration"]).GetValueOrDefault(), speed = ((float?)props["Speed"]).GetValueOrDefault(1);
        if (!ValidCommand(state, duration, speed)) return;
        var follow = caster.petGO.GetComponent<FollowerGameObject>();
        var anim = caster.petGO.GetComponentInChildren<Animator>();
        // A controller without the requested state on layer 0 silently ignores the command, and an
        // existing component on the pet is reused.
        if (follow == null || anim == null || anim.runtimeAnimatorController == null || !anim.HasState(0, Animator.StringToHash(state))) return;
        (caster.petGO.GetComponent<BattlepetForge>() ?? caster.petGO.AddComponent<BattlepetForge>()).Begin(
            caster, follow, anim, state, duration, speed);
    }

    void Begin(Entity caster, FollowerGameObject follow, Animator anim, string state, float duration, float speed)
    {
        // Finishing first restores the earlier command's saved speed, so oldSpeed below captures
        // the original speed.
        Finish();
        owner = caster; ownerFrame = caster.Frame; follower = follow; animator = anim;
        // For example, Duration 2 at Speed 4 leaves 0.5 real seconds.
        oldSpeed = anim.speed; remaining = duration / speed; playing = true;
        anim.speed = speed; anim.Play(state, 0, 0);
        anim.gameObject.GetComponent<FlashBattlePet>()?.Command(state, speed);
    }
    void Update()
    {
        if (!playing) return;
        if (owner == null || owner.hasDied || owner.petGO != gameObject || owner.Frame != ownerFrame || !owner.inSameFrame()) { Finish(); return; }
        remaining -= Time.deltaTime;
        if (remaining <= 0) Finish();
    }
    void Finish()
    {
        // This guard makes repeat calls from Begin, Update and OnDisable harmless.
        if (!playing) return;
        playing = false;
        if (animator != null)
        {
            animator.speed = oldSpeed;
            var walking = follower != null && follower.walk != null && follower.walk.isWalking;
            var next = walking ? "Walk" : "Idle";
            // The Walk or Idle state plays only if it exists, and the follower's isWalking is then
            // set to match.
            if (animator.HasState(0, Animator.StringToHash(next))) animator.Play(next, 0, 0);
            animator.gameObject.GetComponent<FlashBattlePet>()?.Follow();
            if (follower != null) follower.isWalking = walking;
        }
        owner = null;
    }
    void OnDisable() { Finish(); }
}
