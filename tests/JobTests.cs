// One test a job of the mod, each driving the example's scene as the game would.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
    /// <summary>
    /// World.Scene is one scene shared by the tests, so tests put back what they change, as the
    /// death, theme and statue tests do.
    /// </summary>
    readonly DemoScene scene = World.Scene;

    /// <summary>
    /// The tests feed this message to AEC: one PetAnimation event for caster 1 asking for Attack1
    /// with Duration 2 and Speed 2.
    /// </summary>
    const string Attack = "{\"Cmd\":\"event\",\"Nodes\":[{\"Type\":\"PetAnimation\",\"Caster\":1,\"ID\":5,\"Props\":{\"Animation\":\"Attack1\",\"Duration\":2,\"Speed\":2}}]}";

    /// <summary>
    /// The helper gives the player the demo pet, marks it walking and runs one frame so that the
    /// pet and its Animator are in place before a test checks or commands it.
    /// </summary>
    Animator PetAnimator()
    {
        scene.Player.SetPet(scene.Pet);
        scene.Pet.GetComponent<FollowerGameObject>().walk.isWalking = true;
        World.Frames(1);
        return scene.Pet.GetComponentInChildren<Animator>();
    }

    [Fact]
    public void BootInstallsEveryFeatureOnce()
    {
        // Each expected entry ends with the newline, so "installed X" must end a line exactly; the
        // word "failed" anywhere in the log fails the test.
        string log = File.ReadAllText(InfinityLoaderMod.LogPath);
        foreach (string feature in new[] { "rotation", "battlepet", "flash-rig colors", "flash-rig preview", "ui-skins", "packets", "flash pets", "statue" })
            Assert.Contains("[InfinityLoader] installed " + feature + Environment.NewLine, log);
        Assert.Contains("[InfinityLoader] ready", log);
        Assert.DoesNotContain("failed", log);
    }

    [Fact]
    public void RotationBindingPassesAndAForcedCheckInstallsTheRepair()
    {
        Assert.Contains("[unity-rotation] native Euler binding passed", File.ReadAllText(InfinityLoaderMod.LogPath));
        string log = "";
        UnityRotationCompatibility.Install(new Harmony("tests.rotation"), line => log += line);
        // The second install is forced, so the repair path installs and verifies itself even
        // though the native binding already passed at boot.
        UnityRotationCompatibility.Install(new Harmony("tests.rotation"), line => log += line, forceForValidation: true);
        Assert.Contains("managed Euler repair installed and verified", log);
        Quaternion turn = Quaternion.Euler(0, 0, 180);
        // Euler(0, 0, 180) is a half turn about z, giving (x, y, z, w) = (0, 0, sin 90°, cos 90°)
        // = (0, 0, 1, 0), so z must be 1 to five places.
        Assert.Equal(1f, turn.z, 5);
    }

    [Fact]
    public void PetAnimationPlaysForItsDurationThenWalksAgain()
    {
        Animator pet = PetAnimator();
        Pixelplacement.Singleton<AEC>.Instance.ProcessMessage(Attack);
        Assert.Equal("Attack1", pet.CurrentState);
        Assert.Equal(2f, pet.speed);
        // The assertions only bracket the end of the two-second animation: it is still Attack1
        // after 20 frames and back to Walk at speed 1 after 32, leaving the exact frame to the
        // frame length World.Frames uses.
        World.Frames(20);
        Assert.Equal("Attack1", pet.CurrentState);
        World.Frames(12);
        Assert.Equal("Walk", pet.CurrentState);
        Assert.Equal(1f, pet.speed);
    }

    [Fact]
    public void PetAnimationStopsOnDeathAndFrameChangeAndIgnoresTheDead()
    {
        Animator pet = PetAnimator();
        AEC aec = Pixelplacement.Singleton<AEC>.Instance;
        aec.ProcessMessage(Attack);
        // The player's frame moves to "r2" while Entity.mainPlayer is briefly another entity on
        // that frame; one frame later the attack is expected to have stopped, and mainPlayer is
        // restored before the next step.
        scene.Player.Frame = "r2"; Entity.mainPlayer = new Entity { Frame = "r2" };
        World.Frames(1);
        Entity.mainPlayer = scene.Player;
        Assert.Equal("Walk", pet.CurrentState);
        aec.ProcessMessage(Attack);
        Assert.Equal("Attack1", pet.CurrentState);
        // With the player dead, the running attack stops and speed returns to 1; the attack sent
        // while dead must be ignored, which the last check proves because no frame runs after
        // hasDied is cleared.
        scene.Player.hasDied = true;
        World.Frames(1);
        Assert.Equal(("Walk", 1f), (pet.CurrentState, pet.speed));
        aec.ProcessMessage(Attack);
        scene.Player.hasDied = false;
        Assert.Equal("Walk", pet.CurrentState);
    }

    [Fact]
    public void InitPlayerPacketSendsTheHandshake()
    {
        AEC aec = Pixelplacement.Singleton<AEC>.Instance;
        // Sent is cleared so only the two messages below count.
        aec.Sent.Clear();
        aec.ProcessMessage("{\"Cmd\":\"initPlayer\",\"Nodes\":[]}");
        aec.ProcessMessage("{\"Cmd\":\"moveToCell\",\"Note\":\"initPlayer\"}");
        // Each record prints as its command, a space and its comma-joined arguments, with records
        // split by ";", so the expected string means exactly one record: command "bphello" with
        // arguments "bphello" and "1".
        Assert.Equal("bphello bphello,1", string.Join(";", aec.Sent.Select(r => r.cmd + " " + string.Join(",", r.args))));
    }

    [Fact]
    public void FlashPetsFollowCommandsAndAttachInTheShopPreview()
    {
        Animator pet = PetAnimator();
        FlashPetPlayback playback = pet.GetComponent<FlashBattlePet>().Playback;
        Assert.Equal("Walk", playback.State);
        Pixelplacement.Singleton<AEC>.Instance.ProcessMessage(Attack);
        World.Frames(1);
        Assert.Equal("Attack1", playback.State);
        World.Frames(40);
        Assert.Equal("Walk", playback.State);
        // A second pet shown in the shop preview must get a FlashBattlePet of its own.
        GameObject shopPet = DemoScene.MakePet("ShopPet");
        scene.Preview.ShowGameObject(shopPet, true);
        Assert.NotNull(shopPet.GetComponentInChildren<FlashBattlePet>());
    }

    [Fact]
    public void FlashRigPartsGetTheCharacterPalette()
    {
        GameObject sword = scene.FlashPart("Sword");
        scene.Character.LoadWeapon(sword);
        // World.Block reads the renderer's property block, and the palette's base and skin colours
        // must appear under _CCDirectBase and _CCDirectSkin.
        MaterialPropertyBlock block = World.Block(sword.GetComponent<SpriteRenderer>());
        Assert.Equal(scene.Character.ArmorColor.Base, block.GetColor("_CCDirectBase"));
        Assert.Equal(scene.Character.ArmorColor.Skin, block.GetColor("_CCDirectSkin"));
    }

    [Fact]
    public void FlashRigArmorCompositesInThePreviewAndOtherArmorTakesTheGamePath()
    {
        SpriteRenderer chest = scene.Shop.GetComponentInChildren<SpriteRenderer>();
        // SetupCompleted counts finished setups, so each LoadArmorSlots call must finish setup
        // once whichever path it takes; flash-rig armor replaces the chest sprite and writes the
        // shop palette, while other armor leaves "ChestArmor" in place.
        int setups = scene.Shop.SetupCompleted;
        scene.Shop.LoadArmorSlots(scene.Armor(true));
        Assert.Equal(setups + 1, scene.Shop.SetupCompleted);
        Assert.NotEqual("ChestArmor", chest.sprite.name);
        Assert.Equal(scene.Shop.ArmorColor.Base, World.Block(chest).GetColor("_CCDirectBase"));
        scene.Shop.LoadArmorSlots(scene.Armor(false));
        Assert.Equal(setups + 2, scene.Shop.SetupCompleted);
        Assert.Equal("ChestArmor", chest.sprite.name);
    }

    [Fact]
    public void ClickingAMorphPlaysItToTheNextStopAndBadProgramsAreRejected()
    {
        scene.Character.RefreshColors();
        World.Frames(1);
        // BrokenCape must get no FlashRigMorph, because its program is rejected.
        Assert.Null(scene.Hero.transform.Find("BrokenCape").GetComponent<FlashRigMorph>());
        SpriteRenderer cape = scene.Cape.GetComponent<SpriteRenderer>();
        float start = World.Block(cape).GetFloat("_MorphFrame");
        // A click at (100, 100) misses the cape and must leave its morph frame alone.
        Input.SimulateClick(new Vector2(100, 100));
        World.Frames(10);
        Assert.Equal(start, World.Block(cape).GetFloat("_MorphFrame"));
        Input.SimulateClick(new Vector2(856, 360)); // the cape's centre on screen
        World.Frames(10);
        // The hit plays the morph to its next stop: frame 2 when it started at 0, and frame 0
        // otherwise.
        Assert.Equal(start == 0 ? 2 : 0, World.Block(cape).GetFloat("_MorphFrame"));
    }

    [Fact]
    public void ThemesFollowTheChoiceTheLockTheCharacterAndTheGame()
    {
        scene.Options.SetActive(true);
        World.Frames(1);
        Dropdown picker = scene.ThemePicker;
        picker.value = 1;
        World.Frames(1);
        Assert.Equal("InfinitySkin.doomknight.MiniMenuBG_0", scene.Menu.sprite.name);
        Assert.Equal("InfinitySkin.doomknight.9 Slice Main Window Background Round", scene.HeroPanel.sprite.name);
        // Character 7 has DoomKnight locked, so the menu falls back to its native sprite and
        // option 1 is labelled "(Locked)".
        scene.Player.Info = new PlayerInfo { CharID = 7 };
        World.Frames(1);
        Assert.Equal(("MiniMenuBG_0", "DoomKnight (Locked)"), (scene.Menu.sprite.name, picker.options[1].text));
        // Choosing option 2 with that character must land on 0, and character 42, who holds
        // achievement cosmetics26, must get option 1 back.
        picker.value = 2;
        World.Frames(1);
        Assert.Equal(0, picker.value);
        scene.Player.Info = new PlayerInfo { CharID = 42, achievements = { ["cosmetics26"] = 1 } };
        World.Frames(1);
        Assert.Equal(1, picker.value);
        // The native sprite and a new bar colour are put back as the game would do, and the theme
        // must override both again on the next frame.
        scene.Menu.sprite = DemoScene.MakeSprite("MiniMenuBG_0", 190, 190);
        scene.Bar.color = new Color(.2f, .4f, .6f);
        World.Frames(1);
        Assert.StartsWith("InfinitySkin.doomknight.", scene.Menu.sprite.name);
        Assert.NotEqual(new Color(.2f, .4f, .6f), scene.Bar.color);
        scene.Options.GetComponent<UIOptionsManager>().DoResetToDefaults();
        World.Frames(1);
        Assert.Equal((0, "MiniMenuBG_0"), (picker.value, scene.Menu.sprite.name));
        picker.value = 3;
        World.Frames(1);
        // Destroying the NativeUIThemes component must restore the native sprites of the menu and
        // the hero panel.
        UnityEngine.Object.Destroy(scene.Hud.GetComponent<NativeUIThemes>());
        World.Frames(1);
        Assert.Equal(("MiniMenuBG_0", "9 Slice Main Window Background Round"), (scene.Menu.sprite.name, scene.HeroPanel.sprite.name));
        // The options are hidden again so later tests start from the usual scene.
        scene.Options.SetActive(false);
    }

    static StatuePosePicker Picker() => Resources.FindObjectsOfTypeAll<StatuePosePicker>().FirstOrDefault();

    static string WaitForResult()
    {
        // LastResult is cleared first so that a result left by an earlier test is not taken; the
        // loop advances a frame every 20 ms for up to 8 seconds and returns null if nothing
        // arrives.
        StatueGenerator.LastResult = null;
        for (var clock = Stopwatch.StartNew(); StatueGenerator.LastResult == null && clock.ElapsedMilliseconds < 8000; Thread.Sleep(20)) World.Frames(1);
        return StatueGenerator.LastResult;
    }

    [Fact]
    public void StatuePickerPreviewsPosesAndUploadsTheChosenOne()
    {
        StatueGenerator.Generate();
        World.Frames(1);
        StatuePosePicker picker = Picker();
        // ">" steps to the next pose and "+ 10%" raises the pose value, after which the labels
        // must show "Sovereign" and "Pose 78 %".
        World.Press(">");
        World.Press("+ 10%");
        string[] texts = picker.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray();
        Assert.Contains("Sovereign", texts);
        Assert.Contains("Pose 78 %", texts);
        World.Press("Generate");
        Assert.Null(Picker());
        string result = WaitForResult();
        Assert.StartsWith("ok Your statue is ready.", result);
        // 0x89 is the first byte of the PNG signature, so StatueGenerator.Image must hold a PNG.
        Assert.Equal(0x89, StatueGenerator.Image[0]);
    }

    [Fact]
    public void StatuePickerClosesOnCancelEscapeAndHeroChangeAndReportsFailedUploads()
    {
        StatueGenerator.Generate(); World.Frames(1);
        World.Press("Cancel");
        Assert.Null(Picker());
        StatueGenerator.Generate(); World.Frames(1);
        Input.SimulateKey(KeyCode.Escape); World.Frames(2);
        Assert.Null(Picker());
        StatueGenerator.Generate(); World.Frames(1);
        PlayerInfo info = scene.Player.Info;
        // Switching to another character for one frame and back must close the picker.
        scene.Player.Info = new PlayerInfo { CharID = 7 }; World.Frames(1);
        scene.Player.Info = info;
        Assert.Null(Picker());
        string api = InfinityLoaderMod.StatueApi;
        // A free port with nothing listening makes the upload fail; the variable is restored
        // before the assertion so a failure does not leave later tests on the dead address.
        Environment.SetEnvironmentVariable("INFINITY_STATUE_API", "http://127.0.0.1:" + World.FreePort());
        StatueGenerator.Generate(); World.Frames(1);
        World.Press("Generate");
        string result = WaitForResult();
        Environment.SetEnvironmentVariable("INFINITY_STATUE_API", api);
        Assert.Equal("failed Could not upload your statue. 0", result);
    }

    [Fact]
    public void StatueImageAddressIsRedirectedToTheApi()
    {
        byte[] png = DemoScene.MakeSprite("Statue", 4, 4).texture.EncodeToPNG();
        // The stub server answers the upload with the new id as text, and loading the public
        // statue address for that id must return the same bytes, which shows the address was sent
        // to the API.
        string id = System.Text.Encoding.UTF8.GetString(new InfinityWebClient().UploadData(InfinityLoaderMod.StatueApi + "/statue", png));
        StatueGenerator.LoadImage("https://statue.aq.com/" + id + ".png");
        Assert.Equal(png, StatueGenerator.Image);
    }

    [Fact]
    public void ParticleDiagnosticsLogTheEffectUntilItIsDestroyed()
    {
        GameObject effect = DemoScene.Node("Sparkle", null, typeof(ParticleSystem), typeof(SpriteRenderer));
        effect.GetComponent<ParticleSystem>().Emit(12);
        // World.Log captures the log during the action; the tracked line shows frame, active flag,
        // position and the ParticleSystem's playing flag and count, which is 12 from Emit without
        // Play.
        string log = World.Log(() => { ParticleDiagRunner.Instance.Track(effect, "sparkle"); World.Frames(3); });
        Assert.Contains("[PDIAG]   sparkle frame=1 active=True pos=(0, 0, 0) ps[Sparkle playing=False count=12]", log);
        log = World.Log(() => { UnityEngine.Object.Destroy(effect); World.Frames(60); });
        Assert.Contains("sparkle destroyed by frame", log);
        // Once the destroy has been reported, tracking must log nothing more.
        Assert.Empty(World.Log(() => World.Frames(60)));
    }

    [Fact]
    public void CutsceneLockPinsThePoseToUnscaledTime()
    {
        GameObject actor = DemoScene.Node("Actor", null, typeof(CutsceneActorAnimationLock));
        Animator animator = DemoScene.Animate(actor, "ActorController", new AnimationClip("Bow", 2, false), new AnimationClip("Idle", 1, true));
        actor.GetComponent<CutsceneActorAnimationLock>().Hold(animator, "Bow", 1, .25f);
        // With time scale 0, scaled time stands still, so any progress comes from the lock: after
        // 15 frames the pose must be at half the clip, and after 60 it must stay at .999 rather
        // than pass the end, with speed held at 0.
        Time.timeScale = 0;
        World.Frames(15);
        float first = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        World.Frames(45);
        // Time scale is restored and the actor destroyed before the assertions, so a failure does
        // not leave later tests paused.
        Time.timeScale = 1;
        UnityEngine.Object.Destroy(actor);
        Assert.Equal(.5f, first, 3);
        Assert.Equal(.999f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
        Assert.Equal(0f, animator.speed);
    }

    [Fact]
    public void WebClientGivesUpAfterThreeSeconds()
    {
        // The listener takes connections, but the test never accepts or answers them, so the
        // request hangs until the client's own timeout; the range allows about three seconds plus
        // scheduling slack.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var clock = Stopwatch.StartNew();
        Assert.Throws<WebException>(() => new InfinityWebClient().DownloadData("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"));
        silent.Stop();
        Assert.InRange(clock.ElapsedMilliseconds, 2900, 6000);
    }
}
