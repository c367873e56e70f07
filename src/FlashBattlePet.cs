/*
 * Plays pets exported from Flash. The pet's data is carried in its animator controller's name, as
 * Base64 UTF-8 JSON after a fixed prefix, like the morph programs. Attach finds such controllers on
 * sprites, checks the data into a FlashPetPlayback and adds a component. Each Update advances the
 * playback, walking while the pet's follower walks, and writes the back, front and head sprite
 * indices, the head matrix and the sprite table into the renderer's property block. Command plays
 * a combat state at a speed; Follow returns to walking or idle.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

[Serializable] public sealed class FlashPetGroup { public string name; public int[] indices; }
[Serializable] public sealed class FlashPetMatrix { public float[] v; }
[Serializable] public sealed class FlashPetState
{
    public string name; public int frames;
    public int[] headChars; public int[] headTokens; public FlashPetMatrix[] headMatrices;
}
/// <summary>
/// sprites holds x, y, width and height in the atlas for each sprite index that the groups use.
/// </summary>
[Serializable] public sealed class FlashPetData
{
    public int fps; public int idlePeriod; public int headPeriod;
    public float[] sprites; public FlashPetGroup[] groups; public FlashPetState[] states;
}

internal sealed class FlashBattlePet : MonoBehaviour
{
    internal const string Prefix = "FlashPet:v1:";
    private FlashPetPlayback playback;
    private SpriteRenderer artwork;
    private MaterialPropertyBlock block;

    internal FlashPetPlayback Playback { get { return playback; } }

    internal static void Attach(GameObject root)
    {
        if (root == null) return;
        foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
        {
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null || !controller.name.StartsWith(Prefix, StringComparison.Ordinal) ||
                animator.GetComponent<FlashBattlePet>() != null) continue;
            SpriteRenderer sr = animator.GetComponent<SpriteRenderer>();
            if (sr == null) continue;
            try
            {
                FlashPetData data = JsonConvert.DeserializeObject<FlashPetData>(
                    Encoding.UTF8.GetString(Convert.FromBase64String(controller.name.Substring(Prefix.Length))));
                FlashPetPlayback playback = new FlashPetPlayback(data);
                FlashBattlePet pet = animator.gameObject.AddComponent<FlashBattlePet>();
                pet.playback = playback; pet.artwork = sr;
                pet.ApplyFrame();
                Debug.Log("[InfinityLoader] Flash pet attached: " + animator.gameObject.name);
            }
            catch (Exception ex) { Debug.LogError("[InfinityLoader] Invalid Flash pet: " + ex.Message); }
        }
    }

    internal void Command(string state, float speed)
    {
        try { playback.Speed = speed; playback.Enter(state); ApplyFrame(); }
        catch (ArgumentException ex) { InfinityLoaderMod.SafeLog("[battlepet] Flash pet state " + state + " skipped: " + ex.Message); }
    }

    internal void Follow()
    {
        playback.Speed = 1f;
        playback.Enter(Walking() ? "Walk" : "Idle");
        ApplyFrame();
    }

    private bool Walking()
    {
        FollowerGameObject follower = GetComponentInParent<FollowerGameObject>();
        return follower != null && follower.walk != null && follower.walk.isWalking;
    }

    private void Update()
    {
        if (playback == null || artwork == null) return;
        playback.Advance(Time.deltaTime, Walking());
        ApplyFrame();
    }

    private void ApplyFrame()
    {
        if (block == null) block = new MaterialPropertyBlock();
        artwork.GetPropertyBlock(block);
        block.SetFloat("_PetBack", playback.Back);
        block.SetFloat("_PetFront", playback.Front);
        block.SetFloat("_PetHead", playback.Head);
        if (playback.HeadMatrix != null) block.SetFloatArray("_PetHeadMatrix", playback.HeadMatrix);
        block.SetFloatArray("_PetSprites", playback.Data.sprites);
        artwork.SetPropertyBlock(block);
    }
}
