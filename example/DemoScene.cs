/*
 * Plays the game's part: builds a scene on the stand-ins with a camera, event system, HUD, chat,
 * window, hero panel, closed options screen, the logged-in hero (a character with FlashRig parts,
 * a clickable morph and a broken one), a Flash pet, a shop preview character and an actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Constructing the scene builds every object at once. The public fields keep handles to them, so
/// Program's commands can reach the hero, pet, shop character, HUD images and options screen later.
/// </summary>
public sealed class DemoScene
{
    public Entity Player;
    /// <summary>
    /// Effect stays null until Program's "effect" command creates a sparkle object. Options is
    /// built inactive.
    /// </summary>
    public GameObject Hero, Pet, Cape, Options, Hud, Effect;
    public CustomizableCharacter Character, Shop;
    public PreviewSpriteImage Preview;
    public Animator HeroAnimator;
    public Image Menu, Skill, Bar, ChatInput, WindowBackground, Corner, HeroPanel;

    /// <summary>
    /// Each call makes a new material, so every renderer given one has its own instance. Both
    /// palette floats start at 1 and the morph frame at 0.
    /// </summary>
    public static Material FlashRig()
    {
        var material = new Material(Shader.Find("SwordShine/FlashRig"));
        material.SetFloat("_CCDirectPalette", 1);
        material.SetFloat("_CCExtraPalette", 1);
        material.SetFloat("_MorphFrame", 0);
        return material;
    }

    // A vertical grey ramp, so the statue finish has a spread of brightness.
    public static Sprite MakeSprite(string name, int width, int height, float pixelsPerUnit = 16)
    {
        var texture = new Texture2D(width, height);
        var pixels = new Color32[width * height];
        // Because integers are used, 200 times the row index is computed before the division by
        // height. For a 4x4 texture, pixel 5 is in row 1 and gets 40 + 200 * 1 / 4 = 90. The top
        // row of any height stays below 240, so values run from 40 up to at most 239.
        for (int i = 0; i < pixels.Length; i++) { byte v = (byte)(40 + 200 * (i / width) / height); pixels[i] = new Color32(v, v, v, 255); }
        texture.SetPixels32(pixels);
        // The pivot is the centre. At the default 16 pixels per unit, the 32x48 body sprite spans
        // 2 by 3 world units.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), pixelsPerUnit);
        sprite.name = name;
        return sprite;
    }

    public static GameObject Node(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, components);
        // Passing false keeps the new object's local position at zero under its parent. A null
        // parent leaves it at the scene root.
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Walks the slash-separated path under root, reusing a child found by name or else creating a
    /// RectTransform node. The Image goes on the last segment. "MiniMenu/Graphics/BG" thus nests
    /// three objects under the HUD, and "InputField (TMP)" is a single segment.
    /// </summary>
    static Image UiImage(string path, Transform root, string sprite, int size = 32)
    {
        Transform parent = root;
        foreach (string part in path.Split('/'))
            parent = parent.Find(part) ?? Node(part, parent, typeof(RectTransform)).transform;
        Image image = parent.gameObject.AddComponent<Image>();
        image.sprite = MakeSprite(sprite, size, size);
        return image;
    }

    /// <summary>
    /// Produces the prefix followed by Base64 of the UTF-8 JSON, which is the form
    /// FlashBattlePet.Attach decodes after cutting its Prefix off the controller name.
    /// </summary>
    static string Encode(string prefix, object data)
    {
        return prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
    }

    /// <summary>
    /// The controller name carries the data. The hero's is plain text, while the pet and morph
    /// controllers get an encoded string from Encode, and FlashBattlePet.Attach only accepts names
    /// that start with its Prefix.
    /// </summary>
    public static Animator Animate(GameObject go, string name, params AnimationClip[] clips)
    {
        Animator animator = go.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController(name, clips);
        return animator;
    }

    // Idle for 4 frames, Walk and Attack1 for 4 and 6, a head on every combat frame.
    public static string PetController()
    {
        // Every frame gets head character 1. Head tokens count up once per three frames, so a
        // 6-frame state gives 0,0,0,1,1,1. The fifth matrix entry equals the frame index.
        FlashPetState State(string name, int frames) => new FlashPetState
        {
            name = name, frames = frames, headChars = Enumerable.Repeat(1, frames).ToArray(),
            headTokens = Enumerable.Range(0, frames).Select(i => i / 3).ToArray(),
            headMatrices = Enumerable.Range(0, frames).Select(i => new FlashPetMatrix { v = new float[] { 1, 0, 0, 1, i, 0 } }).ToArray()
        };
        // Indices are consecutive: Group("Walk_back", 10, 4) covers 10, 11, 12 and 13.
        FlashPetGroup Group(string name, int first, int count) => new FlashPetGroup { name = name, indices = Enumerable.Range(first, count).ToArray() };
        // The sprite table holds two entries of x, y, width and height: (0,0,16,16) and
        // (16,0,16,16).
        return Encode(FlashBattlePet.Prefix, new FlashPetData
        {
            fps = 24, idlePeriod = 4, headPeriod = 2, sprites = new float[] { 0, 0, 16, 16, 16, 0, 16, 16 },
            groups = new[] { Group("Idle", 0, 4), Group("Head33", 30, 2), Group("Walk_back", 10, 4), Group("Walk_front", 14, 4), Group("Attack1_back", 20, 6), Group("Attack1_front", 26, 6) },
            states = new[] { State("Walk", 4), State("Attack1", 6) }
        });
    }

    public static GameObject MakePet(string name)
    {
        // The follower sits on the root and the animator on the child Art. FlashBattlePet.Walking
        // looks the follower up with GetComponentInParent, and Attach needs the animator and
        // SpriteRenderer on the same object.
        GameObject pet = Node(name, null, typeof(FollowerGameObject));
        GameObject art = Node("Art", pet.transform, typeof(SpriteRenderer));
        art.GetComponent<SpriteRenderer>().sprite = MakeSprite("PetSprite", 16, 16);
        Animate(art, PetController(), new AnimationClip("Idle", 1, true), new AnimationClip("Walk", 1, true),
            new AnimationClip("Attack1", .5f, false), new AnimationClip("Buff", .5f, false));
        return pet;
    }

    public static object MorphProgram(bool valid)
    {
        float[] square = { -1, -1, 1, -1, 1, 1, -1, 1 };
        // The valid program and the broken one differ only in stops, which is empty when valid is
        // false. Each of the 4 hit frames holds one square polygon from -1 to 1.
        return new
        {
            frame_count = 4, fps = 12f, initial_playing = false, random_initial = false, stops = valid ? new[] { 0, 2 } : new int[0],
            hit_frames = Enumerable.Range(0, 4).Select(i => new { polygons = new[] { new { xy = square } } }).ToArray()
        };
    }

    public DemoScene()
    {
        // The camera is tagged MainCamera and set 10 units back from the origin.
        GameObject camera = Node("Main Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0, 0, -10);
        Node("EventSystem", null, typeof(EventSystem));

        // The hero: a rig with an animator and a body, the morphing cape on the right.
        Hero = Node("Hero", null, typeof(CustomizableCharacter));
        Hero.transform.position = new Vector3(-3, 0, 0);
        GameObject rig = Node("Rig", Hero.transform);
        HeroAnimator = Animate(rig, "HeroController", new AnimationClip("Idle", 1, true), new AnimationClip("Em_Stern", 2, false),
            new AnimationClip("2H_Fight", 1, true), new AnimationClip("Em_Salute", 2, false));
        Node("Body", rig.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = MakeSprite("Body", 32, 48);
        Character = Hero.GetComponent<CustomizableCharacter>();
        Character.ArmorColor = new ArmorColor { Base = new Color(.8f, .1f, .1f), Trim = new Color(.1f, .8f, .1f), Accessory = new Color(.1f, .1f, .8f), Skin = new Color(1, .8f, .6f), Hair = new Color(.3f, .2f, .1f), Eyes = new Color(0, .5f, 1) };
        Cape = Node("Cape", null, typeof(SpriteRenderer));
        Cape.transform.position = new Vector3(3, 0, 0);
        // The cape is placed first and then parented with world position kept. It stays at world
        // x=3, which is local x=6 under the hero at x=-3.
        Cape.transform.SetParent(Hero.transform, true);
        Cape.GetComponent<SpriteRenderer>().sprite = MakeSprite("Cape", 32, 32);
        Cape.GetComponent<SpriteRenderer>().sharedMaterial = FlashRig();
        // The cape's controller name is the encoded valid morph program, with a single Idle clip.
        Animate(Cape, Encode(FlashRigMorph.Prefix, MorphProgram(true)), new AnimationClip("Idle", 1, true));
        // The broken cape gets the rig material and the broken program, but no sprite and no
        // clips. It sits at the hero's position.
        GameObject broken = Node("BrokenCape", Hero.transform, typeof(SpriteRenderer));
        broken.GetComponent<SpriteRenderer>().sharedMaterial = FlashRig();
        Animate(broken, Encode(FlashRigMorph.Prefix, MorphProgram(false)));

        // The achievements initializer adds to the dictionary PlayerInfo already holds; it does
        // not assign a new one. The "login" command later replaces Info completely.
        Player = new Entity { ID = 1, Info = new PlayerInfo { CharID = 42, achievements = { ["cosmetics26"] = 1 } }, go = Hero, animation = new Entity.AnimationController { animator = HeroAnimator } };
        // The chained assignment makes Player the main player, the player data and entity 1 in one
        // step.
        Entity.mainPlayer = Entity.myPlayerData = Entity.Entities[1] = Player;
        // The pet is only built here. Program's "pet" command calls SetPet, which is where the mod
        // attaches its Flash playback.
        Pet = MakePet("Pet");

        // The shop preview, whose character skips the game's composite.
        Preview = Node("ItemPreview", null, typeof(PreviewSpriteImage)).GetComponent<PreviewSpriteImage>();
        Shop = Node("ShopCharacter", null, typeof(CustomizableCharacter)).GetComponent<CustomizableCharacter>();
        Shop.SkipComposite = true;
        // Skin, hair and eyes are left at their default colours; only base, trim and accessory are
        // set.
        Shop.ArmorColor = new ArmorColor { Base = new Color(1, 0, 0), Trim = Color.white, Accessory = Color.white };
        GameObject chest = Node("Chest", Shop.transform, typeof(SpriteRenderer), typeof(CustomizableSlot));
        // The chest is the shop character's only SpriteRenderer, which is why Armor can find it
        // with GetComponentInChildren.
        chest.GetComponent<CustomizableSlot>().spriteRenderer = chest.GetComponent<SpriteRenderer>();

        // The interface: HUD with menu, skill, bar and chat, a window and the hero panel.
        Hud = Node("HUD", null, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(HUDCanvas));
        // Program's "gamesprite" command swaps in a fresh sprite with this same name and size.
        Menu = UiImage("MiniMenu/Graphics/BG", Hud.transform, "MiniMenuBG_0", 190);
        Skill = UiImage("SlotsContainer/Slot1/ButtonGraphic/Frame", Hud.transform, "SkillButton_Frame");
        Bar = UiImage("XPBars/Background", Hud.transform, "BarFillBackgroundSmall");
        GameObject chat = Node("Chat", Hud.transform, typeof(RectTransform), typeof(UIChat));
        ChatInput = UiImage("UIChatBody/InputField (TMP)", chat.transform, "InputFieldFloatingBG");
        GameObject window = Node("Bank", Hud.transform, typeof(RectTransform), typeof(UIWindow));
        WindowBackground = UiImage("WindowBG", window.transform, "9 Slice Main Window Background Round");
        Corner = UiImage("Dragon Corner", window.transform, "Dragon Corner");
        // The hero panel hangs under its own root object, not under the HUD.
        HeroPanel = UiImage("Image", Node("YourHero", null, typeof(RectTransform), typeof(UIYourHero)).transform, "9 Slice Main Window Background Round");

        Options = Node("Options", Hud.transform, typeof(RectTransform));
        // The options screen starts closed; Program's "options" command activates it.
        Options.SetActive(false);
        UIOptionsManager manager = Options.AddComponent<UIOptionsManager>();
        GameObject row = Node("FpsRow", Node("Content", Options.transform, typeof(RectTransform), typeof(VerticalLayoutGroup)).transform, typeof(RectTransform));
        GameObject fps = Node("FpsDropdown", row.transform, typeof(RectTransform), typeof(Image), typeof(Dropdown), typeof(FpsSetting));
        manager.fpsDropdown = fps.GetComponent<Dropdown>();
        manager.fpsDropdown.captionText = Node("Label", fps.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        // The dropdown offers two options, with Label as its caption.
        manager.fpsDropdown.AddOptions(new List<string> { "30 FPS", "60 FPS" });
    }

    /// <summary>
    /// The search includes inactive children. The constructor adds no dropdown with this name, so
    /// the result is null until another component adds one, and Program's Interface checks for
    /// that.
    /// </summary>
    public Dropdown ThemePicker => Options.GetComponentsInChildren<Dropdown>(true).FirstOrDefault(d => d.name == "UIThemeDropdown");

    /// <summary>
    /// Each call replaces the chest material, using the rig shader when rig is true and the default
    /// sprite shader otherwise. It returns one chest slot with a fresh 32x32 ramp sprite and an
    /// all-red opaque mask, but does not load it.
    /// </summary>
    public ItemSlots Armor(bool rig)
    {
        SpriteRenderer chest = Shop.GetComponentInChildren<SpriteRenderer>();
        chest.sharedMaterial = rig ? FlashRig() : new Material(Shader.Find("Sprites/Default"));
        Sprite sprite = MakeSprite("ChestArmor", 32, 32);
        var mask = new Texture2D(32, 32);
        mask.SetPixels32(Enumerable.Repeat(new Color32(255, 0, 0, 255), 32 * 32).ToArray());
        return new ItemSlots { slots = { new SpriteSlot { sprite = sprite, CCMask = mask, slot = CustomizableCharacter.Slot.Chest } } };
    }

    public GameObject FlashPart(string name)
    {
        // The part is a root object with its own rig material. Program passes it to LoadWeapon or
        // LoadHelm.
        GameObject part = Node(name, null, typeof(SpriteRenderer));
        part.GetComponent<SpriteRenderer>().sharedMaterial = FlashRig();
        part.GetComponent<SpriteRenderer>().sprite = MakeSprite(name, 16, 16);
        return part;
    }

    // Centre of a button whose label reads the text, in screen points.
    public static Vector2? ButtonAt(string label)
    {
        // FindObjectsOfTypeAll also returns inactive objects, so isActiveAndEnabled filters them
        // out. Only active labels are searched, and the first matching button wins.
        foreach (Button button in Resources.FindObjectsOfTypeAll<Button>())
            if (button.isActiveAndEnabled && button.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(t => t.text == label))
            {
                var corners = new Vector3[4];
                button.GetComponent<RectTransform>().GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left first and top-right third, so the midpoint of
                // those two is the centre. Corners (10,20) and (110,60) give (60,40).
                return new Vector2((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
            }
        return null;
    }
}
