using HarmonyLib;
using RoR2;

namespace DpsMeter.Tracking;

/// <summary>
/// Remembers the damage color a hit carried when it entered TakeDamageProcess, so later
/// readers see the original color even if the hit changed it on the way.
/// </summary>
[HarmonyPatch(typeof(HealthComponent), "TakeDamageProcess")]
internal static class HitColorScope
{
    private static DamageInfo? _info;
    private static DamageColorIndex _color;

    /// <summary>
    /// Only the DamageInfo currently inside TakeDamageProcess gets the saved color; any other
    /// instance reports its current field.
    /// </summary>
    public static DamageColorIndex Of(DamageInfo di) => ReferenceEquals(di, _info) ? _color : di.damageColorIndex;

    private static void Prefix(DamageInfo damageInfo, out (DamageInfo?, DamageColorIndex) __state)
    {
        // The outer pair is saved so nested TakeDamageProcess calls restore it; the finalizer runs
        // even when the method throws.
        __state = (_info, _color);
        _info = damageInfo;
        _color = damageInfo != null ? damageInfo.damageColorIndex : DamageColorIndex.Default;
    }

    private static void Finalizer((DamageInfo?, DamageColorIndex) __state)
    {
        (_info, _color) = __state;
    }
}
