/*
 * The game's part: starts the stand-in statue API at INFINITY_STATUE_API when it is set, builds
 * the scene, boots the mod through its Doorstop entry and runs one frame, then reads commands
 * from standard input (one a line; "help" lists them) and prints the mod's new log lines after each.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scene and the read position in the log are kept between commands.
/// </summary>
static class Program
{
    /// <summary>
    /// Each engine step advances 1/30 of a second, so "frames 30" is one second.
    /// </summary>
    const float Frame = 1 / 30f;
    static DemoScene scene;
    /// <summary>
    /// Bytes of the log already printed.
    /// </summary>
    static long logRead;

    static int Main()
    {
        // The old log is removed so that a read offset of 0 lines up with a fresh file.
        File.Delete(InfinityLoaderMod.LogPath);
        // Without the variable no server starts. A null in a using declaration is allowed, and
        // disposal is skipped.
        string api = InfinityLoaderMod.StatueApi;
        using StatueApiServer server = string.IsNullOrEmpty(api) ? null : new StatueApiServer(api);
        // The scene is built before the mod starts, so the first frame after Start already has the
        // hero, pet and HUD in place.
        scene = new DemoScene();
        Doorstop.Entrypoint.Start();
        EngineLoop.Step(Frame);
        PrintLog();
        string line;
        // Reading ends at end of input or at "quit". Only lines starting with # in the first
        // column count as comments.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Splitting into at most two parts keeps the rest intact: "packet {"a": 1}" passes
            // `{"a": 1}` with its spaces.
            string[] parts = line.Trim().Split(' ', 2);
            // A failing command prints its message and the loop goes on, and the new log lines are
            // printed either way.
            try { Run(parts[0], parts.Length > 1 ? parts[1] : ""); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            PrintLog();
        }
        return 0;
    }

    static void Run(string command, string rest)
    {
        // Runs of spaces give no empty arguments. A missing argument throws, and Main reports that
        // throw as an error.
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "frames": Frames(int.Parse(args[0])); break;
            // The mod's postfix on ProcessMessage passes the raw text to BattlepetForge.
            case "packet": Pixelplacement.Singleton<AEC>.Instance.ProcessMessage(rest); Frames(1); break;
            // The mod's postfix on SetPet attaches FlashBattlePet to the pet object.
            case "pet": scene.Player.SetPet(scene.Pet); Frames(1); break;
            case "walk": scene.Pet.GetComponent<FollowerGameObject>().walk.isWalking = args[0] == "1"; Frames(1); break;
            case "die": scene.Player.hasDied = true; Frames(1); break;
            // For one frame the main player is a separate entity with frame "r2"; then the scene's
            // player is restored.
            case "moveframe": scene.Player.Frame = "r2"; Entity.mainPlayer = new Entity { Frame = "r2" }; Frames(1); Entity.mainPlayer = scene.Player; break;
            case "weapon": scene.Character.LoadWeapon(scene.FlashPart("Sword")); break;
            case "helm": scene.Character.LoadHelm(scene.FlashPart("Helm")); break;
            // Any argument other than "rig" gives the plain material.
            case "armor": scene.Shop.LoadArmorSlots(scene.Armor(args[0] == "rig")); Frames(1); break;
            case "refresh": scene.Character.RefreshColors(); scene.Shop.RefreshColors(); Frames(1); break;
            case "preview": scene.Preview.ShowGameObject(DemoScene.MakePet("ShopPet"), true); Frames(1); break;
            case "click": Input.SimulateClick(new Vector2(float.Parse(args[0]), float.Parse(args[1]))); Frames(1); break;
            case "press":
                // The whole rest of the line is the label, so labels with spaces work.
                Vector2? at = DemoScene.ButtonAt(rest);
                if (at == null) { Console.WriteLine("no button " + rest); break; }
                Input.SimulateClick(at.Value); Frames(1); break;
            case "escape": Input.SimulateKey(KeyCode.Escape); Frames(2); break;
            case "options": scene.Options.SetActive(true); Frames(1); break;
            case "theme": scene.ThemePicker.value = int.Parse(args[0]); Frames(1); break;
            case "reset": scene.Options.GetComponent<UIOptionsManager>().DoResetToDefaults(); Frames(1); break;
            // Login replaces Info, which drops cosmetics26 unless a second number is given.
            case "login":
                scene.Player.Info = new PlayerInfo { CharID = int.Parse(args[0]) };
                if (args.Length > 1) scene.Player.Info.achievements["cosmetics26"] = int.Parse(args[1]);
                Frames(1); break;
            case "gamesprite": scene.Menu.sprite = DemoScene.MakeSprite("MiniMenuBG_0", 190, 190); Frames(1); break;
            case "gamecolor": scene.Bar.color = new Color(.2f, .4f, .6f); Frames(1); break;
            case "closehud": UnityEngine.Object.Destroy(scene.Hud.GetComponent<NativeUIThemes>()); Frames(1); break;
            // The mod's prefix on Generate opens the pose picker, or uploads the image if the
            // picker is confirming.
            case "statue": StatueGenerator.Generate(); Frames(1); break;
            // The real-time pause lets background work, such as the statue upload task, finish
            // before the next frame checks it.
            case "wait": System.Threading.Thread.Sleep(int.Parse(args[0])); Frames(1); break;
            // The mod's prefix may rewrite the address before the game loads it.
            case "image": StatueGenerator.LoadImage(rest); break;
            case "effect":
                scene.Effect = DemoScene.Node("Sparkle", null, typeof(ParticleSystem), typeof(SpriteRenderer));
                scene.Effect.GetComponent<ParticleSystem>().Emit(12);
                ParticleDiagRunner.Instance.Track(scene.Effect, "sparkle"); break;
            case "destroy": UnityEngine.Object.Destroy(scene.Effect); break;
            // Game time is stopped during three reports, each taken after 15 steps, which is half
            // a second at 1/30 a step. Time scale is then restored and the actor destroyed.
            case "hold":
                var actor = DemoScene.Node("Actor", null, typeof(CutsceneActorAnimationLock));
                Animator animator = DemoScene.Animate(actor, "ActorController", new AnimationClip("Bow", 2, false), new AnimationClip("Idle", 1, true));
                actor.GetComponent<CutsceneActorAnimationLock>().Hold(animator, args[0], float.Parse(args[1]), float.Parse(args[2]));
                Time.timeScale = 0;
                for (int i = 0; i < 3; i++) { Frames(15); Console.WriteLine($"actor {animator.CurrentState} t={animator.GetCurrentAnimatorStateInfo(0).normalizedTime:0.###} speed={animator.speed}"); }
                Time.timeScale = 1; UnityEngine.Object.Destroy(actor); break;
            case "fetch":
                // The elapsed time is printed whether the download succeeds or fails.
                var started = DateTime.UtcNow;
                try { Console.WriteLine("fetched " + new InfinityWebClient().DownloadData(rest).Length + " bytes"); }
                catch (Exception e) { Console.WriteLine("fetch failed: " + e.Message); }
                Console.WriteLine($"after {(DateTime.UtcNow - started).TotalMilliseconds:0} ms"); break;
            case "status": Status(); break;
            case "ui": Interface(); break;
            // Any unknown word, "help" included, prints this list.
            default: Console.WriteLine("commands: frames N, packet JSON, pet, walk 0|1, die, moveframe, weapon, helm, armor rig|plain, refresh, preview, click X Y, press LABEL, escape, options, theme N, reset, login ID [BITS], gamesprite, gamecolor, closehud, statue, wait MS, image URL, effect, destroy, hold STATE SPEED START, fetch URL, status, ui, quit"); break;
        }
    }

    static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(Frame); }

    static void Status()
    {
        // The animator lives on the pet's Art child, and FlashBattlePet is added beside it. Before
        // the "pet" command the playback is null.
        Animator pet = scene.Pet.GetComponentInChildren<Animator>();
        var playback = pet.GetComponent<FlashBattlePet>()?.Playback;
        Console.WriteLine($"pet {pet.CurrentState} speed={pet.speed} walking={scene.Pet.GetComponent<FollowerGameObject>().isWalking}" +
            (playback == null ? " (no flash pet)" : $" flash={playback.State} frame={playback.Frame} back={playback.Back} front={playback.Front} head={playback.Head}"));
        foreach (SpriteRenderer renderer in scene.Hero.GetComponentsInChildren<SpriteRenderer>(true).Concat(scene.Shop.GetComponentsInChildren<SpriteRenderer>(true)))
        {
            // Only renderers that have a property block are reported.
            if (!renderer.HasPropertyBlock()) continue;
            var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
            Console.WriteLine($"{renderer.name} sprite={renderer.sprite?.name} base={block.GetColor("_CCDirectBase")} skin={block.GetColor("_CCDirectSkin")} morph={block.GetFloat("_MorphFrame")}");
        }
        Console.WriteLine($"shop chest={scene.Shop.GetComponentInChildren<SpriteRenderer>().sprite?.name} setups={scene.Shop.SetupCompleted}");
        // Pickers are found even when inactive.
        foreach (StatuePosePicker picker in Resources.FindObjectsOfTypeAll<StatuePosePicker>())
            Console.WriteLine("picker: " + string.Join(" | ", picker.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text)) +
                $" preview={picker.GetComponentsInChildren<RawImage>().FirstOrDefault()?.texture?.width}");
        Console.WriteLine($"statue: {StatueGenerator.LastResult} image={StatueGenerator.Image?.Length}");
    }

    static void Interface()
    {
        // Each image is printed with its sprite name and colour.
        foreach (var image in new[] { scene.Menu, scene.Skill, scene.Bar, scene.ChatInput, scene.WindowBackground, scene.Corner, scene.HeroPanel })
            Console.WriteLine($"ui {image.name}: {image.sprite?.name} {image.color}");
        var picker = scene.ThemePicker;
        if (picker != null) Console.WriteLine($"theme picker: {picker.captionText?.text} [{string.Join(", ", picker.options.Select(o => o.text))}]");
    }

    static void PrintLog()
    {
        if (!File.Exists(InfinityLoaderMod.LogPath)) return;
        // Shared read-write access lets the mod keep appending while the file is read.
        using var stream = new FileStream(InfinityLoaderMod.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(logRead, SeekOrigin.Begin);
        string text = new StreamReader(stream).ReadToEnd();
        // The next call starts where this one stopped. If the first read ends at byte 200, the
        // next one seeks to 200. A missing file leaves the offset unchanged.
        logRead = stream.Length;
        // TrimEnd drops the carriage return that Environment.NewLine adds on Windows.
        foreach (string entry in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("log " + entry.TrimEnd());
    }
}
