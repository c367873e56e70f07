/*
 * The mod's start. Boot creates one Harmony instance and installs every feature, each on its own,
 * so a failure is logged and the others still install. It also joins the game to the parts that
 * nothing else starts: server packets reach BattlepetForge, spawned pets get FlashBattlePet, the
 * statue button opens the pose picker (or hands the confirmed image on), and the statue image
 * address is redirected to the statue API named by INFINITY_STATUE_API. SafeLog appends to
 * InfinityLoader.log beside the mod and never throws.
 */
using System;
using System.IO;
using HarmonyLib;

public static class InfinityLoaderMod
{
    internal static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "InfinityLoader.log");

    internal static string StatueApi => Environment.GetEnvironmentVariable("INFINITY_STATUE_API");

    public static void Boot()
    {
        var harmony = new Harmony("infinityloader");
        SafeLog("[InfinityLoader] booting");
        Install("rotation", () => UnityRotationCompatibility.Install(harmony, SafeLog));
        Install("battlepet", () => BattlepetForge.Install(harmony));
        Install("flash-rig colors", () => FlashRigWeaponColors.Install(harmony));
        Install("flash-rig preview", () => FlashRigPreviewColors.Install(harmony));
        Install("ui-skins", () => NativeUIThemes.Install(harmony));
        Install("packets", () => Hook(harmony, typeof(AEC), "ProcessMessage", nameof(AfterPacket), false));
        Install("flash pets", () => Hook(harmony, typeof(Entity), "SetPet", nameof(AfterSetPet), false));
        Install("statue", () =>
        {
            Hook(harmony, typeof(StatueGenerator), "Generate", nameof(BeforeGenerate), true);
            Hook(harmony, typeof(StatueGenerator), "LoadImage", nameof(BeforeLoadImage), true);
        });
        SafeLog("[InfinityLoader] ready");
    }

    static void Install(string feature, Action install)
    {
        try
        {
            install();
            SafeLog("[InfinityLoader] installed " + feature);
        }
        catch (Exception e) { SafeLog("[InfinityLoader] " + feature + " failed: " + e); }
    }

    static void Hook(Harmony harmony, Type type, string name, string patch, bool prefix)
    {
        var target = AccessTools.DeclaredMethod(type, name);
        if (target == null) throw new MissingMemberException(type.Name, name);
        var method = new HarmonyMethod(typeof(InfinityLoaderMod), patch);
        if (prefix) harmony.Patch(target, prefix: method);
        else harmony.Patch(target, postfix: method);
    }

    static void AfterPacket(string raw) { BattlepetForge.IngestPacket(raw); }

    static void AfterSetPet(Entity __instance) { FlashBattlePet.Attach(__instance.petGO); }

    /// <summary>
    /// The game's statue button opens the picker; the picker's own Generate call, made while it is
    /// confirming, uploads the chosen image instead.
    /// </summary>
    static bool BeforeGenerate()
    {
        if (StatuePosePicker.Confirming) StatuePosePicker.Resolve(StatueApi);
        else StatuePosePicker.Open();
        return false;
    }

    static void BeforeLoadImage(ref string url) { url = NativeStatueBridge.ImageUrl(StatueApi, url) ?? url; }

    public static void SafeLog(string line)
    {
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine); }
        catch (Exception) { }
    }
}
