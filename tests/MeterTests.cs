/*
 * Plays scripted runs through the example host and checks what the plug-in shows and records: the
 * meter panel's rows, the F11 detail screen, damage taken, console dumps and the reset rules. Most
 * tests start from two players and an ally on stage 1, feed hit lines (attacker, victim, damage,
 * then tags such as skill=, boss, crit, dot=, proc= and via=), and read either the printed screen
 * or MeterNetwork.View directly. In every panel below, a player's DPS column equals its total
 * divided by 5, and shares are of the team total with the ally included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>A run played through the example: the meter panel, the detail screen, damage taken,
/// the console commands and dumps, and the resets.</summary>
public class MeterTests
{
    private static readonly string[] Start =
        { "player Alice CommandoBody", "player Bob HuntressBody", "ally BeetleGuardAlly", "run", "stage golemplains", "wait 0.3" };

    /// <summary>Two players and an ally on stage 1, the given lines, then time for the view and
    /// the panel to refresh.</summary>
    private static string[] Run(params string[] lines) => Start.Concat(lines).Append("wait 0.5").ToArray();

    private static string[] Lines(string script) => script.Split('|');

    /// <summary>The line under a canvas's name: the panel's or the detail screen's title.</summary>
    private static string Title(string screen, string canvas = "[DpsMeterCanvas]")
    {
        var lines = screen.Split('\n').ToList();
        int at = lines.IndexOf(canvas);
        // Gives null when that canvas is not on screen, so the title of a closed screen reads as
        // null.
        return at < 0 ? null : lines[at + 1];
    }

    /// <summary>
    /// Reads the plug-in's shared view rather than the screen, and gives null when no row has that
    /// name.
    /// </summary>
    private static MeterView.PlayerView Row(string name) => MeterNetwork.View.Players.FirstOrDefault(p => p.Name == name);

    // ---- the jobs

    [Fact]
    public void Panel_ShowsTheTeamAndOneRowPerPlayerLargestFirstWithTheAllyAndTheKeyBar()
    {
        using var game = new Game();
        string screen = game.Play(Run("hit Bob Lemurian 900 skill=primary", "hit Alice Beetle 1200 skill=primary",
            "hit Alice Beetle 800 skill=secondary", "hit BeetleGuardAlly Beetle 300")).Screen();
        // Alice has 1200 + 800 = 2000, Bob 900 and the ally 300, so the team has 3200, shown as
        // 3.20k. The shares are 2000/3200 = 62.5%, 900/3200 = 28.1% and 300/3200 = 9.4%, and
        // Alice's DPS is 2000/5 = 400. Totals of 1000 or more take the k form, and the ally's body
        // name shows as Beetle Guard.
        Assert.Contains("[DpsMeterCanvas]\nMobs  Stage 1\nTeam 3.20k  DPS  Share  Total\n"
            + "Alice  400  62.5%  2.00k\nBob  180  28.1%  900\nBeetle Guard  60  9.4%  300\n"
            + "F6  Short  F7  Mobs  F8  Hide  F11  Details\n", screen);
    }

    [Fact]
    public void DetailScreen_F11ShowsEachPlayersBlockWithTheByLaneAndF7TurnsItsView()
    {
        using var game = new Game();
        game.Play(Run("minion Alice Drone1Body", "hit Alice Beetle 1200 skill=primary", "hit Alice Beetle 800 skill=secondary crit",
            "hit Alice Beetle 300 proc=Missile", "hit Alice Beetle 100 proc=Missile via=Drone1Body", "hit Bob Lemurian 900 skill=primary",
            "key F11", "wait 0.5"));
        string screen = game.Screen();
        Assert.DoesNotContain("[DpsMeterCanvas]", screen);
        // Alice's 1200 + 800 + 300 + 100 = 2400 is 73% of 3300, one crit in four hits is 25%, and
        // 2400/4 = 600 is her average hit. Source shares are of her own total: 1200/2400 = 50.0%.
        // The missile's two hits, 300 from Alice and 100 via the drone, make 400 with an average
        // of 200, and the By columns split them 75% and 25%.
        Assert.Contains("[DpsDetailCanvas]\nMobs  Stage 1\nMobs     Boss     Taken\nSource  Damage  Share  Hits  Crit  Avg hit  By\n"
            + "Alice  2.40k  73%  4  25%  600\n"
            + "Primary (Double Tap)  1.20k  50.0%  1  0%  1.20k\n"
            + "Secondary (Phase Round)  800  33.3%  1  100%  800\n"
            + "AtG Missile Mk. 1  400  16.7%  2  0%  200  75%  25%\n"
            + "Bob  900  27%  1  0%  900\n"
            + "Primary (Strafe)  900  100.0%  1  0%  900\n", screen);

        // Inside the detail screen, F7 turns the scope from Mobs to Boss, and a second F11 closes
        // the screen and brings the panel back.
        Assert.Equal("Boss", Title(game.Play("key F7", "wait 0.5").Screen(), "[DpsDetailCanvas]"));
        screen = game.Play("key F11", "wait 0.5").Screen();
        Assert.DoesNotContain("[DpsDetailCanvas]", screen);
        Assert.Contains("[DpsMeterCanvas]", screen);
    }

    [Fact]
    public void Taken_HitsOnThePlayerShowNewestFirstInThePanelAndTheDetailScreen()
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 100 skill=primary", "hit Beetle Alice 40", "hit Beetle Alice 30",
            "hit Lemurian Alice 55 inflictor=LemurianBigFireball", "key F7", "wait 0.3", "key F7", "wait 0.5"));
        // Two F7 presses go from Mobs to Boss to Damage taken. The two Beetle hits merge into one
        // row of 40 + 30 = 70 marked ×2, and the later Lemurian hit, named with its inflictor,
        // sits above them.
        Assert.Contains("[DpsMeterCanvas]\nDamage taken\nLemurian · Lemurian Big Fireball  55\nBeetle  ×2  70\n", game.Screen());

        string screen = game.Play("key F11", "wait 0.3", "key F7", "wait 0.3", "key F7", "wait 0.5").Screen();
        Assert.Contains("[DpsDetailCanvas]\nDamage taken  Alice\nMobs     Boss     Taken\nSource  Damage  Count  Crit  When\n"
            + "Lemurian  ·  Lemurian Big Fireball  55  2s\nBeetle  70  ×2  2s\n", screen);
    }

    [Theory]
    [InlineData("con dps", "Mobs", "1,000")]
    [InlineData("con dps boss", "Boss", "5,000")]
    [InlineData("key F9", "Mobs", "1,000")]
    [InlineData("key F10", "Boss", "5,000")]
    public void Console_AndDumpKeys_WriteThatScopesBreakdownToTheLog(string line, string scope, string total)
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 1000 skill=primary", "hit Alice TitanGoldBody 5000 boss skill=special", line));
        Assert.Contains(game.Log, l => l.StartsWith("--- DPS Meter [" + scope + "] ---\nAlice ") && l.Contains(total));
    }

    [Fact]
    public void Console_DpsResetClearsEveryNumber()
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 1000 skill=primary", "hit Alice TitanGoldBody 5000 boss", "hit Beetle Alice 40",
            "hit BeetleGuardAlly Beetle 300", "con dps_reset", "wait 0.5"));
        // The reset removes the player rows entirely, not only their totals, so the panel falls
        // back to its empty message.
        Assert.Contains("reset", game.Log);
        Assert.Empty(MeterNetwork.View.Players);
        Assert.Contains("no damage recorded yet", game.Screen());
    }

    [Theory]
    [InlineData(null, 0f, 0f)]
    [InlineData("[Tracking]\nResetMobsOnStage = false\n", 1000f, 40f)]
    public void Reset_ANewStageClearsMobsAndTakenTotalsButNotTheBoss(string config, float mobs, float taken)
    {
        using var game = new Game(config);
        game.Play(Run("hit Alice Beetle 1000 skill=primary", "hit Alice TitanGoldBody 5000 boss", "hit Beetle Alice 40",
            "stage blackbeach", "wait 0.5"));
        var alice = Row("Alice");
        Assert.Equal(mobs, alice.Scopes[(int)DamageScope.Mobs].Total);
        Assert.Equal(5000f, alice.Scopes[(int)DamageScope.TeleporterBoss].Total);
        Assert.Equal(taken, alice.TakenTotal);
    }

    [Theory]
    [InlineData(null, "boss end|boss start", 5000f)]                               // again on the same stage: continues
    [InlineData(null, "stage blackbeach|boss start", 5000f)]                       // a group still alive continues it, even past a stage
    [InlineData(null, "boss end|stage blackbeach|boss start", 0f)]                 // a new stage's encounter starts over
    [InlineData("[Tracking]\nResetBossOnEncounter = false\n", "boss end|stage blackbeach|boss start", 5000f)]
    public void Reset_ABossEncounterClearsTheBossUnlessItContinuesOne(string config, string then, float boss)
    {
        using var game = new Game(config);
        game.Play(Run("boss start", "hit Alice TitanGoldBody 5000 boss"));
        // The 1-damage Beetle hit lands in Mobs, so it cannot change the Boss total being checked.
        game.Play(Lines(then).Append("hit Alice Beetle 1 skill=primary").Append("wait 0.5").ToArray());
        Assert.Equal(boss, Row("Alice").Scopes[(int)DamageScope.TeleporterBoss].Total);
    }

    [Fact]
    public void Reset_ANewRunClearsEverything()
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 1000 skill=primary", "hit Alice TitanGoldBody 5000 boss", "hit Beetle Alice 40",
            "hit BeetleGuardAlly Beetle 300", "end", "run", "stage golemplains", "wait 0.5"));
        Assert.Empty(MeterNetwork.View.Players);
    }

    [Fact]
    public void Reset_ABossGroupDestroyedWithoutADefeatNoLongerContinuesTheEncounter()
    {
        // Only the first group the server starts is kept, and the handler comes off afterwards.
        // Destroying that group without a defeat makes the next stage's encounter start at 0,
        // whereas the theory above shows a live group carrying 5000 across a stage.
        BossGroup first = null;
        Action<BossGroup> started = g => first ??= g;
        BossGroup.onBossGroupStartServer += started;
        using var game = new Game();
        game.Play(Run("boss start", "wait 0.1", "hit Alice TitanGoldBody 5000 boss"));
        BossGroup.onBossGroupStartServer -= started;
        UnityEngine.Object.Destroy(first.gameObject);
        game.Play("stage blackbeach", "boss start", "hit Alice Beetle 1 skill=primary", "wait 0.5");
        Assert.Equal(0f, Row("Alice").Scopes[(int)DamageScope.TeleporterBoss].Total);
    }

    // ---- the panel's rules

    [Theory]
    [InlineData(null, "player Alice CommandoBody", false)]                        // no run
    [InlineData(null, "run", true)]
    [InlineData("[Display]\nVisibleByDefault = false\n", "run", false)]
    [InlineData(null, "run|key F8", false)]
    [InlineData(null, "run|key F8|wait 0.3|key F8", true)]
    [InlineData(null, "run|key F11", false)]                                       // the detail screen is open
    [InlineData(null, "run|key F11|wait 0.3|key F11", true)]
    [InlineData(null, "run|hud off", false)]
    [InlineData("[Display]\nHideWithHud = false\n", "run|hud off", true)]
    [InlineData(null, "run|hud off|hud on", true)]
    [InlineData(null, "run|end", false)]
    public void Panel_ShowsOnlyInARunWhenNothingHidesIt(string config, string script, bool shown)
    {
        // Alice joins before every script, so the first case has a player but no run. The panel
        // stays hidden under F8, under an open detail screen, under hud off while HideWithHud is
        // on, and after the run ends.
        using var game = new Game(config);
        game.Play("player Alice CommandoBody").Play(Lines(script)).Play("wait 0.5");
        Assert.Equal(shown, game.Screen().Contains("[DpsMeterCanvas]"));
    }

    [Fact]
    public void Panel_F7CyclesMobsBossTaken()
    {
        using var game = new Game();
        game.Play(Run("hit Alice TitanGoldBody 5000 boss"));
        // With only boss damage, the Mobs title carries no stage tag while Boss reads Boss  Stage
        // 1; the first test, which has mobs damage, shows Mobs  Stage 1. A third F7 press returns
        // to Mobs.
        Assert.Equal("Mobs", Title(game.Screen()));
        Assert.Equal("Boss  Stage 1", Title(game.Play("key F7", "wait 0.5").Screen()));
        Assert.Equal("Damage taken", Title(game.Play("key F7", "wait 0.5").Screen()));
        Assert.Equal("Mobs", Title(game.Play("key F7", "wait 0.5").Screen()));
    }

    [Theory]
    [InlineData("player Alice CommandoBody|player Bob HuntressBody", "Full|Self|Short")]
    [InlineData("player Alice CommandoBody", "Full|Short")]
    [InlineData("player Alice CommandoBody|ally BeetleGuardAlly", "Full|Short")]
    public void Panel_F6CyclesShortFullAndSelfOnlyWithMoreThanOnePlayer(string players, string states)
    {
        using var game = new Game();
        // Every F6 press is followed by a screen, so states lists the mode after each press,
        // starting from Short. The ally does not count as a second player, so Self is skipped when
        // Alice is the only player.
        game.Play(Lines(players)).Play("run", "stage golemplains", "hit Alice Beetle 100 skill=primary",
            "hit Bob Lemurian 100 skill=primary", "hit BeetleGuardAlly Beetle 100", "wait 0.5");
        foreach (string state in Lines(states))
            Assert.Contains("F6  " + state + "  F7", game.Play("key F6", "wait 0.5").Screen());
    }

    [Fact]
    public void Panel_FullAndSelfShowSourceLinesUnderThePlayersTheyBelongTo()
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 600 skill=primary", "hit Alice Beetle 400 skill=secondary", "hit Bob Lemurian 900 skill=primary",
            "key F6", "wait 0.5"));
        // The team has 1900: Alice's 1000 is 52.6% and Bob's 900 is 47.4%, while a source line
        // gives its share of its own player's total, 600/1000 = 60.0%. In Self, Bob keeps his row
        // but loses his source lines, and Alice keeps hers.
        Assert.Contains("Alice  200  52.6%  1.00k\nPrimary (Double Tap)  60.0%  600\nSecondary (Phase Round)  40.0%  400\n"
            + "Bob  180  47.4%  900\nPrimary (Strafe)  100.0%  900\nF6  Full", game.Screen());
        Assert.Contains("Secondary (Phase Round)  40.0%  400\nBob  180  47.4%  900\nF6  Self", game.Play("key F6", "wait 0.5").Screen());
    }

    [Fact]
    public void Panel_SourcesPastMaxDetailRowsEndInAMoreNote()
    {
        using var game = new Game("[Display]\nMaxDetailRows = 1\n");
        game.Play(Run("hit Alice Beetle 600 skill=primary", "hit Alice Beetle 400 skill=secondary", "hit Alice Beetle 300 skill=special",
            "key F6", "wait 0.5"));
        // Alice alone has 1300, so her DPS is 1300/5 = 260 and her largest source is 600/1300 =
        // 46.2%. The other two sources lie past MaxDetailRows = 1 and fold into 2 more.
        Assert.Contains("Alice  260  100.0%  1.30k\nPrimary (Double Tap)  46.2%  600\n2 more\nF6  Full", game.Screen());
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(19, false)]
    public void Panel_ShowsTheAllyRowFromTwoPercentOfTheTeamTotal(int ally, bool shown)
    {
        using var game = new Game();
        // The team total is always 1000, so an ally's 20 is exactly 2% and shown, while 19 is 1.9%
        // and hidden.
        string screen = game.Play(Run($"hit Alice Beetle {1000 - ally} skill=primary", $"hit BeetleGuardAlly Beetle {ally}")).Screen();
        Assert.Equal(shown, screen.Contains("\nBeetle Guard "));
    }

    [Theory]
    [InlineData(null, "boss start", "Boss")]
    [InlineData(null, "boss start|wait 0.5|boss end|stage blackbeach", "Mobs")]
    [InlineData("[Display]\nAutoScope = false\n", "boss start", "Mobs")]
    public void Panel_AutoScopeTurnsToBossForAnEncounterAndBackToMobsOnANewStage(string config, string script, string title)
    {
        // Start is used without Run's trailing wait. A boss start alone turns the panel to Boss, a
        // new stage after the boss ends turns it back, and AutoScope off keeps Mobs throughout.
        using var game = new Game(config);
        game.Play(Start).Play(Lines(script)).Play("wait 0.5");
        Assert.Equal(title, Title(game.Screen()));
    }

    // ---- the detail screen's and the tracker's rules

    [Fact]
    public void DetailScreen_WheelScrollsThreeRowsANotchWithinTheList()
    {
        // Two players with 17 sources each: 38 lines, 4 more than the screen's 34 rows.
        var hits = new List<string>();
        foreach (string who in new[] { "Alice", "Bob" })
        {
            hits.Add($"hit {who} Beetle 5000 skill=primary");
            hits.Add($"hit {who} Beetle 4000 skill=secondary");
            hits.Add($"hit {who} Beetle 3000 skill=special");
            // The dot sources fall from 1000 to 870 in steps of 10, all below the skills' 5000,
            // 4000 and 3000, so each player's rows sort in a fixed order.
            for (int dot = 0; dot < 14; dot++) hits.Add($"hit {who} Beetle {1000 - dot * 10} dot={dot}");
        }
        using var game = new Game();
        game.Play(Run(hits.Append("key F11").ToArray()));
        Assert.StartsWith("Alice ", FirstRow(game.Screen()));
        // Counting rows from 0 at Alice, one notch down moves 3 rows to Special at row 3. The next
        // notch would reach 6 but stops at 4, Alice's largest dot source, which the screen names
        // Bleed. Five notches up pass the top and stop at 0.
        Assert.StartsWith("Special ", FirstRow(game.Play("wheel -1", "wait 0.5").Screen()));
        Assert.StartsWith("Bleed ", FirstRow(game.Play("wheel -1", "wait 0.5").Screen()));  // clamped at 4
        Assert.StartsWith("Alice ", FirstRow(game.Play("wheel 5", "wait 0.5").Screen()));

        static string FirstRow(string screen)
        {
            var lines = screen.Split('\n').ToList();
            // The first visible row is the line right after the column header.
            return lines[lines.FindIndex(l => l.StartsWith("Source  Damage")) + 1];
        }
    }

    [Theory]
    [InlineData("hit Beetle Alice 40|wait 3|hit Beetle Alice 30", "Beetle  ×2  70\n")]   // within 4 s: merged
    [InlineData("hit Beetle Alice 40|wait 5|hit Beetle Alice 30", "Beetle  30\nBeetle  40\n")]
    [InlineData("hit Beetle Alice 40|hit Lemurian Alice 10|hit Beetle Alice 30", "Beetle  30\nLemurian  10\nBeetle  40\n")]
    [InlineData("hit Beetle Alice 5 dot=Burn", "Beetle · Burn  5\n")]
    [InlineData("hit - Alice 12", "Damage taken\nEnvironment  12\n")]
    public void Taken_MergesRepeatsWithin4SecondsAndNamesTheSource(string script, string rows)
    {
        using var game = new Game();
        game.Play(Run("hit Alice Beetle 100 skill=primary", "key F7", "wait 0.3", "key F7")).Play(Lines(script)).Play("wait 0.5");
        Assert.Contains(rows, game.Screen());
    }

    [Fact]
    public void Taken_ShowsAPlayerHitBeforeDealingAnyDamage()
    {
        using var game = new Game();
        game.Play(Run("hit Beetle Alice 40", "key F7", "wait 0.3", "key F7", "wait 0.5"));
        Assert.Contains("Damage taken\nBeetle  40\n", game.Screen());
    }

    [Theory]
    [InlineData("hit Alice Bob 100 skill=primary")]        // a player on its own team
    [InlineData("hit BeetleGuardAlly Alice 100")]          // the ally on its own team
    [InlineData("hit Beetle Lemurian 100")]                // a monster on a monster
    public void Tracker_CountsOnlyDamageThatLandedOnTheOtherTeam(string hit)
    {
        using var game = new Game();
        // Each of these hits lands on the attacker's own side, so no player row may end with Mobs
        // damage.
        game.Play(Run(hit));
        Assert.DoesNotContain(MeterNetwork.View.Players, p => p.Scopes[(int)DamageScope.Mobs].Total > 0f);
    }

    [Fact]
    public void Tracker_CreditsAMinionsHitOnABossToItsOwnersBossNumbers()
    {
        using var game = new Game();
        // The drone's hit tagged boss counts only toward Alice's Boss scope, and her Mobs scope
        // stays at 0.
        game.Play(Run("minion Alice Drone1Body", "hit Alice TitanGoldBody 700 boss via=Drone1Body"));
        var alice = Row("Alice");
        Assert.Equal(0f, alice.Scopes[(int)DamageScope.Mobs].Total);
        Assert.Equal(700f, alice.Scopes[(int)DamageScope.TeleporterBoss].Total);
    }

    [Theory]
    [InlineData("hit Lemurian Beetle 300", true, TeamIndex.Player, 300f)]
    [InlineData("hit - Beetle 300", true, TeamIndex.Player, 300f)]          // a hazard
    [InlineData("hit Beetle Beetle 300", true, TeamIndex.Player, 0f)]       // the victim on itself
    [InlineData("hit Lemurian Beetle 300", true, TeamIndex.Monster, 0f)]    // the brand of the attacker's own team
    [InlineData("hit Lemurian Beetle 300", false, TeamIndex.Player, 0f)]    // the brand is gone
    public void Tracker_CreditsAHitOnABrandedVictimToTheBrandingPlayer(string hit, bool buff, TeamIndex team, float credited)
    {
        using var game = new Game();
        // A one-time handler captures the first damage report, Alice's 100 on the Beetle, to get
        // that Beetle's body and Alice's master. It comes off before the brand is set up.
        CharacterBody victim = null;
        CharacterMaster alice = null;
        Action<DamageReport> first = r => { victim ??= r.victimBody; alice ??= r.attackerMaster; };
        GlobalEventManager.onServerDamageDealt += first;
        game.Play(Start).Play("hit Alice Beetle 100 skill=primary");
        GlobalEventManager.onServerDamageDealt -= first;
        // The cases vary the attacker, the buff and the team the marker names; only a branded
        // victim carrying the buff and marked with another team credits Alice.
        if (buff) victim.AddBuff(DLC4Content.Buffs.MalignantAttractionActive);
        var brand = victim.gameObject.AddComponent<MalignantAttractionMarker>();
        brand.attackerTeamIndex = team;
        brand.attackerMaster = alice;

        game.Play(hit, "wait 0.5");
        var scope = Row("Alice").Scopes[(int)DamageScope.Mobs];
        // Alice keeps her own 100, and any credited damage shows up as a Malignant Attraction
        // source in her Mobs scope.
        Assert.Equal(100f + credited, scope.Total);
        Assert.Equal(credited > 0f, scope.Sources.Any(s => SourceNames.Label(s.Key, null) == "Malignant Attraction"));
    }
}
