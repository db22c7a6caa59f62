/*
 * Harmony patches wrap game methods in a Prefix and Finalizer pair that set shared static state
 * while the wrapped method runs. Code running inside that call can then read ItemScope.Current or
 * one of the bool flags. Each Prefix saves the outgoing value in Harmony's __state and installs
 * its own. The matching Finalizer restores that saved value, and it runs even when the wrapped
 * method throws. Nested calls therefore unwind to the outer scope instead of resetting it to null
 * or false.
 */
using System;
using HarmonyLib;
using RoR2;

namespace DpsMeter.Tracking;

/// <summary>
/// The item whose effect is running right now, set around the game's item-effect methods so
/// damage dealt inside them can be credited to that item. Nested scopes restore the outer one.
/// </summary>
internal static class ItemScope
{
    public static ItemDef? Current;

    /// <summary>
    /// The old value comes back through out so the Prefix can keep it as __state; every Enter needs
    /// an Exit with that same value, or Current stays set after the call.
    /// </summary>
    internal static void Enter(ItemDef? item, out ItemDef? previous)
    {
        previous = Current;
        Current = item;
    }

    internal static void Exit(ItemDef? previous) => Current = previous;

    /// <summary>
    /// Lists the eight item-scope patch classes; the two bool-flag scopes, NanoBugScope and
    /// ImpactScope, are not in it.
    /// </summary>
    internal static readonly Type[] Patches =
    [
        typeof(BehemothScope), typeof(DeathScope), typeof(GasolineScope), typeof(VileCenserOrbScope),
        typeof(VileCenserControllerScope), typeof(HitOnJumpScope), typeof(FaradaySpurScope), typeof(BigManScope),
    ];
}

/// <summary>True while a nano-bug orb is arriving.</summary>
[HarmonyPatch(typeof(NanoBugDebuffController.NanoBugOrb), "OnArrival")]
internal static class NanoBugScope
{
    public static bool Active;

    /// <summary>
    /// The outer flag is saved, not assumed false, so a nested arrival finishing does not switch
    /// Active off for the one still running.
    /// </summary>
    private static void Prefix(out bool __state)
    {
        __state = Active;
        Active = true;
    }

    private static void Finalizer(bool __state) => Active = __state;
}

[HarmonyPatch(typeof(GlobalEventManager), "OnHitAllProcess")]
internal static class BehemothScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(RoR2Content.Items.Behemoth, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

/// <summary>Clears the item scope while death effects run.</summary>
[HarmonyPatch(typeof(GlobalEventManager), "OnCharacterDeath")]
internal static class DeathScope
{
    /// <summary>
    /// Entering null stops damage from death effects being credited to an outer item, for example
    /// Behemoth when a kill happens inside OnHitAllProcess.
    /// </summary>
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(null, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

[HarmonyPatch(typeof(GlobalEventManager), "ProcIgniteOnKill")]
internal static class GasolineScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(RoR2Content.Items.IgniteOnKill, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

[HarmonyPatch(typeof(RoR2.Orbs.VileCenserTendrilOrb), "OnArrival")]
internal static class VileCenserOrbScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(DLC4Content.Items.VileCenser, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

/// <summary>
/// FixedUpdate runs every physics tick, so VileCenser is set and restored once per tick.
/// </summary>
[HarmonyPatch(typeof(RoR2.Items.VileCenserDamageController), "FixedUpdate")]
internal static class VileCenserControllerScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(DLC4Content.Items.VileCenser, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

[HarmonyPatch(typeof(CharacterBody), "CmdDoHitOnJumpDamage")]
internal static class HitOnJumpScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(DLC4Content.Items.HitOnJump, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

[HarmonyPatch(typeof(RoR2.Items.JumpDamageStrikeBodyBehavior), "DischargeEffects")]
internal static class FaradaySpurScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(DLC3Content.Items.JumpDamageStrike, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

[HarmonyPatch(typeof(RoR2.Items.BigmanController), "TryTriggerLandingBlast")]
internal static class BigManScope
{
    private static void Prefix(out ItemDef? __state) => ItemScope.Enter(DLC4Content.Items.PassiveBigMan, out __state);
    private static void Finalizer(ItemDef? __state) => ItemScope.Exit(__state);
}

/// <summary>True while a rigidbody motor handles a collision.</summary>
[HarmonyPatch(typeof(RigidbodyMotor), "OnCollisionEnter")]
internal static class ImpactScope
{
    /// <summary>
    /// This follows the same save-and-restore pattern as NanoBugScope, so a collision handled
    /// inside another collision leaves the flag set.
    /// </summary>
    public static bool Active;

    private static void Prefix(out bool __state)
    {
        __state = Active;
        Active = true;
    }

    private static void Finalizer(bool __state) => Active = __state;
}
