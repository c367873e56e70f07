/*
 * Stand-in for the game that loads the mod: players and their pets, the server packet receiver,
 * the character customiser with its colour compositor, the item preview, HUD, chat, windows,
 * options and the statue generator. Methods that the mod patches keep a plain body and are not
 * inlined. Only members that the mod, the example and the tests call are here; see README.md.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Pixelplacement;
using UnityEngine;
using UnityEngine.UI;

public class PlayerInfo
{
    public int CharID;
    public Dictionary<string, int> achievements = new Dictionary<string, int>();
}

public class Entity
{
    public class AnimationController { public Animator animator; }

    public static Entity mainPlayer, myPlayerData;
    public static readonly Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
    public int ID;
    public PlayerInfo Info;
    public bool hasDied;
    public string Frame = "Enter";
    public GameObject go, petGO;
    public AnimationController animation;

    public GameObject getGameObject() { return go; }
    public bool inSameFrame() { return mainPlayer != null && mainPlayer.Frame == Frame; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPet(GameObject pet) { petGO = pet; }
}

// Walks a pet after its owner and plays Walk or Idle when the walking state changes.
public class FollowerGameObject : MonoBehaviour
{
    public class WalkState { public bool isWalking; }
    public WalkState walk = new WalkState();
    public bool isWalking;

    void Update() { UpdateWalkAnimation(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWalkAnimation()
    {
        if (walk.isWalking == isWalking) return;
        isWalking = walk.isWalking;
        GetComponentInChildren<Animator>()?.Play(isWalking ? "Walk" : "Idle", 0, 0);
    }
}

public static class Node
{
    public static readonly Dictionary<string, Action<Entity, int, JObject>> Execute = new Dictionary<string, Action<Entity, int, JObject>>();
}

public class RequestCmd
{
    public string cmd;
    public string[] args;
    public RequestCmd(string cmd, string[] args) { this.cmd = cmd; this.args = args; }
}

namespace Pixelplacement
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance
        {
            get
            {
                T found = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
                return found != null ? found : new GameObject(typeof(T).Name).AddComponent<T>();
            }
        }
    }
}

// Receives raw server packets: {"Cmd": ..., "Nodes": [{"Type", "Caster", "ID", "Props"}]}.
public class AEC : Singleton<AEC>
{
    public readonly List<RequestCmd> Sent = new List<RequestCmd>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessMessage(string raw)
    {
        JObject packet = JObject.Parse(raw);
        foreach (JToken node in (packet["Nodes"] as JArray) ?? new JArray())
        {
            if (!Node.Execute.TryGetValue((string)node["Type"] ?? "", out Action<Entity, int, JObject> handler)) continue;
            Entity.Entities.TryGetValue((int?)node["Caster"] ?? 0, out Entity caster);
            handler(caster, (int?)node["ID"] ?? 0, node["Props"] as JObject ?? new JObject());
        }
    }

    public void sendRequest(RequestCmd request)
    {
        Sent.Add(request);
        Debug.Log("[AEC] sent " + request.cmd + " " + string.Join(",", request.args));
    }
}

public class ArmorColor
{
    public Color Base, Trim, Accessory, Skin, Hair, Eyes;
}

public class CustomizableSlot : MonoBehaviour
{
    public CustomizableCharacter.Slot slot;
    public SpriteRenderer spriteRenderer;
}

public class SpriteSlot
{
    public Sprite sprite;
    public Texture2D CCMask;
    public CustomizableCharacter.Slot slot;
}

public class ItemSlots { public List<SpriteSlot> slots = new List<SpriteSlot>(); }

public class CustomizableCharacter : MonoBehaviour
{
    public enum Slot { Chest, Head, Arm, Leg }
    public ArmorColor ArmorColor;
    public bool SkipComposite;
    public int SetupCompleted;
    private List<Transform> loadedArmorGOs = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWeapon(GameObject weapon) { weapon.transform.SetParent(transform, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void setupHelm(GameObject helm) { helm.transform.SetParent(transform, false); }

    public void LoadHelm(GameObject helm) { setupHelm(helm); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadArmorSlots(ItemSlots a)
    {
        loadedArmorGOs = GetComponentsInChildren<CustomizableSlot>(true).Select(s => s.transform).ToList();
        setupArmor(a);
    }

    // The game's own path: each slot's renderer shows the slot's sprite.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void setupArmor(ItemSlots a)
    {
        foreach (SpriteSlot item in a.slots)
            foreach (Transform armor in loadedArmorGOs)
            {
                CustomizableSlot slot = armor.GetComponent<CustomizableSlot>();
                if (slot.slot == item.slot) slot.spriteRenderer.sprite = item.sprite;
            }
        OnSetupComplete();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshColors() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ClearTrackedMaterials() { }

    public void OnSetupComplete()
    {
        SetupCompleted++;
        Debug.Log("[character] armour setup complete (" + SetupCompleted + ")");
    }
}

public abstract class CompositorTask
{
    public Rect rect;
    internal abstract Color Pixel(int x, int y);
}

public class CompositorTaskSprite : CompositorTask
{
    readonly Texture2D source;
    public CompositorTaskSprite(Rect rect, Texture2D source) { this.rect = rect; this.source = source; }
    internal override Color Pixel(int x, int y) { return source.GetPixel(x, y); }
}

// Tints the texture by the mask: red takes the base colour, green the trim, blue the accessory.
public class CompositorTaskArmorColorMask : CompositorTask
{
    readonly Texture2D mask, texture;
    readonly ArmorColor colors;
    public CompositorTaskArmorColorMask(Rect rect, Texture2D mask, Texture2D texture, ArmorColor colors)
    {
        this.rect = rect; this.mask = mask; this.texture = texture; this.colors = colors;
    }
    internal override Color Pixel(int x, int y)
    {
        Color m = mask.GetPixel(x, y), c = texture.GetPixel(x, y);
        Color tint = Color.white * (1 - m.r - m.g - m.b) + colors.Base * m.r + colors.Trim * m.g + colors.Accessory * m.b;
        tint.a = 1;
        return c * tint;
    }
}

// The game composites on the GPU; the stand-in does it on the CPU at once.
public class CompositorRequest
{
    readonly Texture2D output;
    public readonly List<CompositorTask> tasks = new List<CompositorTask>();
    public event Action Complete;
    public CompositorRequest(Texture2D output) { this.output = output; }

    public void Composite()
    {
        Color[] pixels = Enumerable.Range(0, output.width * output.height).Select(i => output.GetPixel(i % output.width, i / output.width)).ToArray();
        foreach (CompositorTask task in tasks)
            for (int y = (int)task.rect.y; y < (int)(task.rect.y + task.rect.height); y++)
                for (int x = (int)task.rect.x; x < (int)(task.rect.x + task.rect.width); x++)
                    pixels[y * output.width + x] = task.Pixel(x, y);
        output.SetPixels(pixels);
        output.Apply();
        Complete?.Invoke();
    }
}

public class PreviewSpriteImage : MonoBehaviour
{
    private GameObject GOPreview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowGameObject(GameObject go, bool resetScale)
    {
        GOPreview = go;
        go.transform.SetParent(transform, false);
    }
}

public class HUDCanvas : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class UIChat : MonoBehaviour { }
public class UIWindow : MonoBehaviour { }
public class UIYourHero : MonoBehaviour { }

public class UIOptionsManager : MonoBehaviour
{
    public Dropdown fpsDropdown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoResetToDefaults() { if (fpsDropdown != null) fpsDropdown.value = 0; }
}

// Sets the FPS cap from the options dropdown.
public class FpsSetting : MonoBehaviour
{
    public int Cap;
    void Awake() { GetComponent<Dropdown>().onValueChanged.AddListener(i => Cap = 30 * (i + 1)); }
}

public static class StatueGenerator
{
    public static byte[] Image;
    public static string LastResult;

    // The statue button: the game asks its server to generate a statue.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Generate() { Singleton<AEC>.Instance.sendRequest(new RequestCmd("statue", new[] { "statue" })); }

    public static void OnResult(bool success, string message, int id)
    {
        LastResult = (success ? "ok " : "failed ") + message + " " + id;
        Debug.Log("[statue] " + LastResult);
        if (success) LoadImage("https://statue.aq.com/" + id + ".png");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadImage(string url)
    {
        try
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                Image = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
            Debug.Log("[statue] image " + url + " " + Image.Length + " bytes");
        }
        catch (Exception e) { Image = null; Debug.Log("[statue] image " + url + " failed: " + e.Message); }
    }
}

public static class RandomStatue
{
    public static Gradient DefaultGoldRamp()
    {
        return new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(new Color(.25f, .15f, .04f), 0), new GradientColorKey(new Color(.8f, .6f, .2f), .5f),
                new GradientColorKey(new Color(1f, .95f, .7f), 1)
            }
        };
    }
}
