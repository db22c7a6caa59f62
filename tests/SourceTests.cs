/*
 * Checks how hits are credited to sources by playing Alice's hits through the Game harness and
 * reading the result from the panel, the F11 detail screen and the dps console dump. Play sets up
 * one player in a run, optionally with a config text, and then feeds ';'-separated script lines.
 * Dump issues the console command and takes the newest dump from the log. Cases that depend on an
 * item give that item first, because several sources are credited only while it is held. The last
 * tests build game components directly to drive a delayed blast, the item log and the vanilla fix.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Items;
using UnityEngine;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>Source attribution, the inventory watcher and the opt-in vanilla fix, through hits the
/// example deals: the game raises onServerDamageDealt and the plug-in records the report.</summary>
public class SourceTests
{
    /// <summary>Alice (Commando) in a run, then the given lines, each ';'-separated.</summary>
    private static Game Play(string lines, string config = null)
    {
        var game = new Game(config);
        game.Play("player Alice CommandoBody", "run", "stage golemplains", "wait 0.3");
        // Empty pieces are dropped, so an empty string or a trailing ';' adds no lines.
        game.Play(lines.Split(';', StringSplitOptions.RemoveEmptyEntries));
        return game;
    }

    /// <summary>The `dps` dump (`dps boss` for the boss scope).</summary>
    private static string Dump(Game game, bool boss = false)
    {
        game.Play(boss ? "con dps boss" : "con dps");
        // A dump is a single multi-line log entry; the newest one is taken, so an earlier dump in
        // the same game cannot match.
        return game.Log.Last(l => l.StartsWith("--- DPS Meter ["));
    }

    /// <summary>One hit of 500 lands alone under its label: in the panel's source lines (F6 Full),
    /// on the detail screen (F11) and in the `dps` dump. The screens are redrawn from the view
    /// the plug-in rebuilds five times a second, hence the waits.</summary>
    private static void AssertOwnRow(Game game, string label)
    {
        // F6 switches the panel to Full, where source lines are drawn.
        game.Play("key F6", "wait 0.5");
        Assert.Contains($"\n{label}  100.0%  500\n", game.Screen());
        game.Play("key F11", "wait 0.5");
        Assert.Contains($"\n{label}  500  100.0%  1  0%  500", game.Screen());
        // In the dump a source row is indented four spaces, and the damage follows the label after
        // padding.
        Assert.Matches(new Regex($@"(?m)^    {Regex.Escape(label)} +500 +100\.0% "), Dump(game));
    }

    [Theory]
    [InlineData("hit Alice Beetle 500 skill=primary", "Primary (Double Tap)")]
    [InlineData("hit Alice Beetle 500 proc=Missile", "AtG Missile Mk. 1")]
    [InlineData("item Alice ExplodeOnDeath;hit Alice Beetle 500 type=AOE color=item inflictor=-", "Will-o'-the-wisp")]
    [InlineData("item Alice Behemoth;hit Alice Beetle 500 type=AOE proc_coefficient=0 in=OnHitAllProcess", "Brilliant Behemoth")]
    [InlineData("item Alice IgniteOnKill;hit Alice Beetle 500 skill=primary in=ProcIgniteOnKill", "Gasoline")]
    [InlineData("item Alice VileCenser;hit Alice Beetle 500 skill=primary in=VileCenserTendrilOrb.OnArrival", "Vile Censer")]
    [InlineData("item Alice VileCenser;hit Alice Beetle 500 skill=primary in=VileCenserDamageController.FixedUpdate", "Vile Censer")]
    [InlineData("item Alice HitOnJump;hit Alice Beetle 500 skill=primary in=CmdDoHitOnJumpDamage", "Hop-Lite")]
    [InlineData("item Alice JumpDamageStrike;hit Alice Beetle 500 skill=primary in=DischargeEffects", "Faraday Spur")]
    [InlineData("item Alice PassiveBigMan;hit Alice Beetle 500 skill=primary in=TryTriggerLandingBlast", "Passive (Big Man)")]
    [InlineData("hit Alice Beetle 500 inflictor=- in=NanoBugOrb.OnArrival", "Nano Bug")]
    [InlineData("hit Alice Beetle 500 in=OnCollisionEnter", "Impact")]
    [InlineData("hit Alice Beetle 500 inflictor=FireMeatBall", "Molten Perforator")]
    [InlineData("hit Alice Beetle 500 inflictor=LemurianBigFireball", "Lemurian Big Fireball")]
    [InlineData("equip Alice Lightning;hit Alice Beetle 500 skill=equipment", "Royal Capacitor")]
    [InlineData("hit Alice Beetle 500 dot=Bleed", "Bleed")]
    [InlineData("hit Alice Beetle 500 via=Drone1Body", "Gunner Drone")]
    [InlineData("minion Alice CommandoBody;item CommandoBody GummyCloneIdentifier;hit Alice Beetle 500 via=CommandoBody skill=primary", "Commando (Goobo Jr.)")]
    [InlineData("minion Alice WispBody;item WispBody Ghost;hit Alice Beetle 500 via=WispBody", "Ghosts (Happiest Mask)")]
    public void Hit_LandsUnderItsSourceLabel(string lines, string label)
    {
        // Each case deals a single 500 hit, and its label must be the only row in all three views.
        using var game = Play(lines);
        AssertOwnRow(game, label);
    }

    [Theory]
    [InlineData("hit Alice Beetle 500 skill=equipment", "Equipment")]
    [InlineData("hit Alice Beetle 500 dot=13", "Damage over time")]
    [InlineData("hit Alice Beetle 500 color=poison", "Poison")]
    [InlineData("hit Alice Beetle 500 ext=PrimarySkill", "Primary (Double Tap)")]
    [InlineData("hit Alice Beetle 500 type=AOE|BypassOneShotProtection inflictor=-", "Warp Gate")]
    [InlineData("hit Alice Beetle 500 inflictor=MissileProjectile", "Missile")]
    [InlineData("hit Alice Beetle 500 inflictor=MissileProjectile color=item", "Disposable Missile Launcher")]
    public void Hit_WithNothingMoreSpecific_FallsBackToItsRuleLabel(string lines, string label)
    {
        // These hits carry only a slot, type, colour or inflictor, so a general rule names them; a
        // MissileProjectile hit reads Missile unless it has the item colour.
        using var game = Play(lines);
        AssertOwnRow(game, label);
    }

    [Fact]
    public void Hit_ByABodyWithoutThatSkill_IsLabelledBySlotAlone()
    {
        using var game = new Game();
        // The primary has no skill name for this body, while the secondary gets one.
        game.Play("player Eve Enforcer2Body", "run", "hit Eve Beetle 500 skill=primary", "hit Eve Beetle 300 skill=secondary");
        string dump = Dump(game);
        Assert.Matches(@"(?m)^    Primary +500 ", dump);
        Assert.Matches(@"(?m)^    Secondary \(Riot Shock\) +300 ", dump);
    }

    [Theory]
    [InlineData("ExplodeOnDeath,BleedOnHitAndExplode", "item", "Item explosion (unidentified)")]
    [InlineData("ExplodeOnDeath,ExplodeOnDeathVoid", "item", "Will-o'-the-wisp")]
    [InlineData("ExplodeOnDeath,ExplodeOnDeathVoid", "void", "Voidsent Flame")]
    [InlineData("BleedOnHitAndExplode", "void", "Shatterspleen")]
    [InlineData("ShockNearby", "item", "Item explosion (unidentified)")]
    public void PlainBlast_IsCreditedToTheOneHeldItemOrTheOneInTheHitsColour(string items, string color, string label)
    {
        // One item line per listed item, each ended by ';'.
        string give = string.Concat(items.Split(',').Select(i => $"item Alice {i};"));
        using var game = Play(give + $"hit Alice Beetle 500 type=AOE color={color} inflictor=-");
        Assert.Matches(new Regex($@"(?m)^    {Regex.Escape(label)} +500 "), Dump(game));
    }

    [Fact]
    public void Signature_BottledChaosCountsAsHoldingTheEquipment()
    {
        // Holding RandomEquipmentTrigger counts as holding the equipment, so this equipment-like
        // hit is credited to it.
        using var game = Play("item Alice RandomEquipmentTrigger;hit Alice Beetle 500 type=AOE|Stun1s ext=Electrical color=item");
        Assert.Matches(@"(?m)^    Royal Capacitor +500 ", Dump(game));
    }

    [Fact]
    public void BossHit_KeepsTheColourItCameInWith()
    {
        // The game recolours a hit on a boss; the signature and the void proc must still see void.
        using var game = Play("item Alice ExplodeOnDeath;item Alice ExplodeOnDeathVoid;item Alice MissileVoid;"
            + "hit Alice TitanGold 500 boss type=AOE color=void inflictor=-;hit Alice TitanGold 300 boss proc=Missile color=void");
        // Boss hits go to the boss scope, so the dump is taken with dps boss.
        string dump = Dump(game, boss: true);
        Assert.Matches(@"(?m)^    Voidsent Flame +500 ", dump);
        Assert.Matches(@"(?m)^    Plasma Shrimp +300 ", dump);
    }

    [Theory]
    [InlineData("", "Missile,ChainLightning", "default", "AtG Missile Mk. 1")]
    [InlineData("", "Behemoth,Rings", "default", "Brilliant Behemoth")]
    [InlineData("", "NovaOnLowHealth", "default", "N'kuhana's Opinion")]
    [InlineData("", "5 skill=primary", "default", "Primary (Double Tap)")]
    [InlineData("item Alice ElementalRingVoid;", "Rings", "void", "Singularity Band")]
    [InlineData("item Alice ChainLightningVoid;", "Missile,ChainLightning", "void", "Polylute")]
    public void ProcChain_IsCreditedByPriorityAndVoidVariant(string setup, string procs, string color, string label)
    {
        // Missile outranks ChainLightning, and Behemoth outranks Rings; a numeric proc leaves the
        // skill label; with the void item held and a void colour, the void variant is credited.
        using var game = Play(setup + $"hit Alice Beetle 500 color={color} proc={procs}");
        Assert.Matches(new Regex($@"(?m)^    {Regex.Escape(label)} +500 "), Dump(game));
    }

    [Theory]
    [InlineData("hit Alice Beetle 500 skill=primary in=ProcIgniteOnKill", "Primary (Double Tap)")]
    [InlineData("item Alice Behemoth;hit Alice Beetle 500 type=AOE skill=primary in=OnHitAllProcess", "Primary (Double Tap)")]
    [InlineData("item Alice IgniteOnKill;hit Alice Beetle 500 inflictor=FireMeatBall in=ProcIgniteOnKill", "Molten Perforator")]
    public void ItemScope_CreditsOnlyAHeldItemsOwnHit(string lines, string label)
    {
        // Not held; a Behemoth blast needs a zero proc coefficient; a projectile keeps its owner.
        using var game = Play(lines);
        Assert.Matches(new Regex($@"(?m)^    {Regex.Escape(label)} +500 "), Dump(game));
    }

    [Fact]
    public void InflictorMap_CachesEachPrefabUnderItsOwnOwner()
    {
        // FireMeatBall, WilloWispDelay and LemurianBigFireball each hit twice, and the repeat must
        // land on the same row, for example 300 + 400 = 700.
        using var game = Play("hit Alice Beetle 100 inflictor=FireMeatBall;hit Alice Beetle 200 inflictor=BeamSphere;"
            + "hit Alice Beetle 300 inflictor=WilloWispDelay;hit Alice Beetle 400 inflictor=WilloWispDelay;"
            + "hit Alice Beetle 50 inflictor=LemurianBigFireball;hit Alice Beetle 50 inflictor=LemurianBigFireball;"
            + "hit Alice Beetle 100 inflictor=FireMeatBall");
        string dump = Dump(game);
        Assert.Matches(@"(?m)^    Molten Perforator +200 ", dump);
        Assert.Matches(@"(?m)^    Preon Accumulator +200 ", dump);
        Assert.Matches(@"(?m)^    Will-o'-the-wisp +700 ", dump);
        Assert.Matches(@"(?m)^    Lemurian Big Fireball +100 ", dump);
    }

    [Fact]
    public void DelayBlast_IsNamedByTheBlastThatDetonates()
    {
        // Two held blast items leave the signature ambiguous: only the detonating blast's prefab,
        // looked up in inflictors.txt, names it. (The example's blast line cannot name its prefab.)
        using var game = Play("item Alice ExplodeOnDeath;item Alice BleedOnHitAndExplode");
        // A monster-team victim with a health component for the blast to hit.
        var victim = new GameObject("BeetleBody(Clone)").AddComponent<CharacterBody>();
        victim.teamIndex = TeamIndex.Monster;
        victim.gameObject.AddComponent<HealthComponent>();
        // The blast's attacker is Alice's body, and its object carries the WilloWispDelay prefab
        // name.
        var blast = new GameObject("WilloWispDelay(Clone)").AddComponent<DelayBlast>();
        blast.attacker = PlayerCharacterMasterController.instances[0].master.body.gameObject;
        blast.victim = victim.healthComponent;
        blast.baseDamage = 500;
        // One short wait lets the blast go off and be recorded.
        game.Play("wait 0.1");
        Assert.Matches(@"(?m)^    Will-o'-the-wisp +500 ", Dump(game));
    }

    [Fact]
    public void Minion_ItemHitsAreSplitByCarrier()
    {
        // Split when several bodies carry it, or when a minion carries it alone (the drone's bleed).
        using var game = Play("hit Alice Beetle 500 proc=Missile;hit Alice Beetle 300 via=Drone1Body proc=Missile;"
            + "hit Alice Beetle 200 via=Drone1Body dot=Bleed");
        string dump = Dump(game);
        // Missile's 800 splits into Alice's own 500 (62.5%) and the drone's 300 (37.5%); all of
        // Bleed's 200 is the drone's.
        Assert.Matches(@"(?m)^    AtG Missile Mk\. 1 +800 .*\n        Commando +500 +62\.5% .*\n        Gunner Drone +300 +37\.5% ", dump);
        Assert.Matches(@"(?m)^    Bleed +200 .*\n        Gunner Drone +200 +100\.0% ", dump);
        game.Play("key F11", "wait 0.5");
        // The row shows 800 of the 1,000 total as 80.0% over two hits; the carrier shares of 62.5%
        // and 37.5% are drawn as 62% and 38%.
        Assert.Contains("\nAtG Missile Mk. 1  800  80.0%  2  0%  400  62%  38%\n", game.Screen());
    }

    [Fact]
    public void Hazard_OnAPlayer_ShowsInTheTakenView()
    {
        // A '-' attacker is no body; two F7 presses reach the taken view, where the hit is listed
        // under Environment.
        using var game = Play("hit - Alice 60;key F7;key F7;wait 0.5");
        Assert.Contains("\nEnvironment  60\n", game.Screen());
    }

    [Fact]
    public void UnexplainedHits_AreCountedAndListedByLabel()
    {
        using var game = Play("hit Alice Beetle 300 skill=primary;hit Alice Beetle 100;hit Alice Beetle 100 color=item inflictor=-");
        string unresolved = Dump(game);
        // 300 goes to the primary, which leaves 200 of 500, or 40.00%, unresolved; each unresolved
        // hit is listed by its attacker body and its damage fields.
        Assert.Contains("[resolver] unresolved: 40.00% of 500 damage", unresolved);
        Assert.Contains("? CommandoBody (self) [Default] dt=Generic src=NoneSpecified proc=1 mask=0 ext=Generic", unresolved);
        Assert.Contains("? <null> [Item] dt=Generic src=NoneSpecified proc=1 mask=0 ext=Generic", unresolved);
    }

    [Fact]
    public void InventoryWatcher_LogsChangesAndReportsInventories()
    {
        using var game = Play("item Alice ShockNearby;item Alice Behemoth 2;item Alice Behemoth -1;equip Alice Lightning;"
            + "hit Alice Beetle 100 skill=primary;stage blackbeach");
        Assert.Contains("[items] Alice +2 Brilliant Behemoth (Behemoth) (now 2)  stage 1", game.Log);
        Assert.Contains("[items] Alice -1 Brilliant Behemoth (Behemoth) (now 1)  stage 1", game.Log);
        Assert.Contains("[items] Alice equipped Royal Capacitor", game.Log);
        string report = File.ReadAllText(Directory.GetFiles(Path.Combine(game.Dir, "BepInEx/DpsMeter"), "report-*.log").Single());
        // The stage change writes the report. Items are listed by name rather than in the order
        // given, and a count of 1 shows no multiplier; carriage returns are stripped so the check
        // holds under either line ending.
        Assert.Contains("[items] Alice: Brilliant Behemoth (Behemoth), Unstable Tesla Coil (ShockNearby)\n[items] Alice equipment: Royal Capacitor", report.Replace("\r", ""));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VanillaFix_SkipsTheZoeaUpdateOnceItsMasterIsGone_OnlyWhenOn(bool on)
    {
        // With the fix on, startup logs that it is active.
        using var game = Play("", on ? "[Tracking]\nVanillaFixes = true\n" : null);
        Assert.Equal(on, game.Log.Contains("vanilla fix on: Newly Hatched Zoea null master"));
        // A behaviour whose body is Alice's, which has a master.
        var alive = new GameObject("Crab").AddComponent<VoidMegaCrabItemBehavior>();
        alive.body = PlayerCharacterMasterController.instances[0].master.body;
        // This body is bare, with no master behind it.
        var orphan = new GameObject("CrabBody(Clone)").AddComponent<VoidMegaCrabItemBehavior>();
        orphan.body = orphan.gameObject.AddComponent<CharacterBody>();
        // Console output is captured for one host frame and restored in finally, so later output
        // still reaches the real console.
        var console = new StringWriter();
        TextWriter stdout = System.Console.Out;
        System.Console.SetOut(console);
        try { HostLoop.Frame(); }
        finally { System.Console.SetOut(stdout); }
        // The live behaviour ticks once either way; with the fix on, only the orphan's update is
        // skipped, and with it off that update logs a NullReferenceException to the console.
        Assert.Equal(1, alive.ticks);
        Assert.Equal(!on, console.ToString().Contains("[Unity] error: NullReferenceException"));
    }
}
