/*
 * Checks the engine's Euler-to-quaternion wrapper by calling it through reflection. If its native
 * call throws a missing-method error, or a check is forced, a Harmony prefix routes the wrapper to
 * a managed conversion. The patched call is then checked against that conversion.
 */
using System;
using HarmonyLib;
using UnityEngine;

internal static class UnityRotationCompatibility
{
    internal static void Install(Harmony harmony, Action<string> log, bool forceForValidation = false)
    {
        var from = AccessTools.DeclaredMethod(
            typeof(Quaternion), "Internal_FromEulerRad", [typeof(Vector3).MakeByRefType()]);
        // A null body means the wrapper is no longer an IL method with a body that the prefix can
        // front.
        if (from == null || from.GetMethodBody() == null)
        {
            throw new MissingMethodException("Quaternion Euler managed wrapper changed");
        }

        bool needsRepair = forceForValidation;
        try
        {
            // Only an inner MissingMethodException marks the binding broken; other failures
            // propagate.
            from.Invoke(null, [new Vector3(0.1F, 0.2F, 0.3F)]);
        }
        catch (System.Reflection.TargetInvocationException failure) when (
            failure.InnerException is MissingMethodException violation)
        {
            needsRepair = true;
            log("[unity-rotation] native Euler binding failed: " + violation.Message +
                "; core=" + typeof(Quaternion).Assembly.Location +
                "; mvid=" + typeof(Quaternion).Module.ModuleVersionId);
        }

        if (!needsRepair)
        {
            log("[unity-rotation] native Euler binding passed");
            return;
        }

        // The prefix returns false, so the original body and its native call are skipped from now
        // on.
        harmony.Patch(from, prefix: new HarmonyMethod(typeof(UnityRotationCompatibility), nameof(FromEulerPrefix)));
        var repaired = (Quaternion)from.Invoke(null, [new Vector3(0.1F, 0.2F, 0.3F)]);
        var expected = FromRadians(new Vector3(0.1F, 0.2F, 0.3F));
        // Both sides use FromRadians, so this tolerance fails only if the patch did not reroute
        // the call.
        if (Math.Abs(repaired.x - expected.x) + Math.Abs(repaired.y - expected.y) +
            Math.Abs(repaired.z - expected.z) + Math.Abs(repaired.w - expected.w) > 0.000001D)
        {
            throw new InvalidOperationException("Euler binding repair did not take effect");
        }

        log("[unity-rotation] managed Euler repair installed and verified");
    }

    static bool FromEulerPrefix(ref Vector3 __0, ref Quaternion __result)
    {
        __result = FromRadians(__0);
        return false;
    }

    /// <summary>
    /// Half-angle product formula computed in double and narrowed to float; (0, 0, π) gives (0, 0,
    /// 1, 0).
    /// </summary>
    internal static Quaternion FromRadians(Vector3 radians)
    {
        double rollSin = Math.Sin(radians.x * .5D);
        double rollCos = Math.Cos(radians.x * .5D);
        double pitchSin = Math.Sin(radians.y * .5D);
        double pitchCos = Math.Cos(radians.y * .5D);
        double yawSin = Math.Sin(radians.z * .5D);
        double yawCos = Math.Cos(radians.z * .5D);
        return new Quaternion(
            (float)(pitchCos * rollSin * yawCos + pitchSin * rollCos * yawSin),
            (float)(pitchSin * rollCos * yawCos - pitchCos * rollSin * yawSin),
            (float)(pitchCos * rollCos * yawSin - pitchSin * rollSin * yawCos),
            (float)(pitchCos * rollCos * yawCos + pitchSin * rollSin * yawSin));
    }
}
