/*
 * Drives whole games through the Game harness and checks what a finished run leaves behind: the
 * session report log, the JSON run export and the run log on the results screen. Game.Play feeds
 * script lines and returns the same game, so calls chain. Screen returns the drawn canvases as
 * text, with each section headed by its canvas name in brackets. ExportFolder owns the export
 * folder under local application data for one test. RunHistory is reached through static members,
 * so the test that fills it directly clears it before and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using DpsMeter.Net;
using DpsMeter.Reporting;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>A run written or shown after the fact: the session reports, the run export and the
/// run log on the results screen.</summary>
public class ReportTests
{
    /// <summary>Two players on stage 1 with mobs, a hit taken and a boss fight, then stage 2, as a
    /// game plays them (the waits let RunExport.Tick's 5 s adoption window pass).</summary>
    private static readonly string[] TwoStages =
    {
        "player Alice CommandoBody", "player Bob HuntressBody", "run", "stage golemplains", "wait 1",
        "hit Alice Beetle 1200 skill=primary", "hit Beetle Alice 40",
        "boss start", "wait 1", "hit Alice TitanGold 5000 boss skill=special", "boss end", "wait 6",
        "stage blackbeach", "wait 6", "hit Bob Lemurian 400 skill=secondary", "wait 1",
    };

    /// <summary>The export folder in the user's local application data, emptied before and removed
    /// after a test, with or without the marker.</summary>
    private sealed class ExportFolder : IDisposable
    {
        /// <summary>
        /// Static, so tests can list Runs through Files without holding the instance that cleared
        /// the folder.
        /// </summary>
        public static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoR2DpsMeter");
        public static readonly string Runs = Path.Combine(Root, "runs");

        /// <summary>
        /// Deletes the whole folder first, so files from an earlier test or a real run never count;
        /// the marker is written as an empty file.
        /// </summary>
        public ExportFolder(bool marker)
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            if (marker) File.WriteAllText(Path.Combine(Root, "export-enabled"), "");
        }

        /// <summary>
        /// Ordinal order of the timestamp names puts the oldest first; with no runs folder yet the
        /// result is an empty array, not an exception.
        /// </summary>
        public static string[] Files => Directory.Exists(Runs) ? Directory.GetFiles(Runs).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];

        /// <summary>
        /// Removes Root with everything in it, marker and runs included, so the next test starts
        /// from nothing.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>
    /// Parses a written run file and returns its stages array; GetProperty throws if the root has
    /// no stages key.
    /// </summary>
    private static JsonElement Stages(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("stages");

    /// <summary>One canvas's part of the screen.</summary>
    private static string Canvas(string screen, string name)
    {
        // A section starts at the bracketed name and ends just before the next line that opens
        // with '[', or at the end of the screen; null means that canvas is not drawn.
        int at = screen.IndexOf("[" + name + "]", StringComparison.Ordinal);
        if (at < 0) return null;
        int next = screen.IndexOf("\n[", at + 1, StringComparison.Ordinal);
        return next < 0 ? screen[at..] : screen[at..next];
    }

    // ---- the jobs

    [Fact]
    public void SessionReport_AppendsABlockAtABossAStageAndTheRunsEndBeforeTheReset()
    {
        using var game = new Game();
        // The item is given after stage 2 starts and still shows in the run-end block, so the
        // inventory is read when that block is written.
        game.Play(TwoStages).Play("item Alice ShockNearby 2", "end");
        string[] files = Directory.GetFiles(Path.Combine(game.Dir, "BepInEx/DpsMeter"));
        // Assert.Single returns the only file, so a second report file fails here; the name
        // carries an eight-digit and a six-digit stamp.
        Assert.Matches(@"report-\d{8}-\d{6}\.log$", Assert.Single(files));
        string text = File.ReadAllText(files[0]);
        // Splitting on the header leaves one piece after each occurrence, so exactly one piece
        // means the header is written once and later blocks are appended under it.
        Assert.Single(text.Split("DPS Meter session report").Skip(1));
        int boss = text.IndexOf("Boss defeated on stage 1 (golemplains)"), stage = text.IndexOf(" - entering next stage"),
            end = text.IndexOf("Run ended on stage 2 (blackbeach)");
        // The three markers must appear in this order after the file's start; the whole text is
        // the failure message.
        Assert.True(boss > 0 && stage > boss && end > stage, text);
        // The stage block still holds stage 1's mobs and the hit taken; the last one only stage 2's.
        Assert.Contains("Alice            total        1,200", text[stage..end]);
        Assert.Contains("Beetle                                 40  100.0%", text[stage..end]);
        // Stage 1's 1,200 is absent after the run-end marker, so stage 1's numbers were reset once
        // the stage block was written.
        Assert.DoesNotContain("1,200", text[end..]);
        Assert.Contains("Bob              total          400", text[end..]);
        Assert.Contains("[items] Alice: Unstable Tesla Coil (ShockNearby) x2", text[end..]);
    }

    [Fact]
    public void SessionReport_WritesNothingWithAutoReportOff()
    {
        using var game = new Game("[Tracking]\nAutoReport = false\n");
        game.Play(TwoStages).Play("end");
        // Searches every subfolder of BepInEx, so a report written anywhere there would fail the
        // test.
        Assert.Empty(Directory.GetFiles(Path.Combine(game.Dir, "BepInEx"), "report-*", SearchOption.AllDirectories));
    }

    [Fact]
    public void RunExport_WithTheMarkerEachFinishedStageRewritesTheRunsFile()
    {
        using var export = new ExportFolder(marker: true);
        using var game = new Game();
        game.Play(TwoStages);
        // Stage 1 is written when the game leaves it: the clear count goes up and its Stage goes.
        string file = Assert.Single(ExportFolder.Files);
        // Only stage 1 so far: stage 2 is still being played when TwoStages ends.
        Assert.Equal(1, Stages(file).GetArrayLength());
        // Game over finishes stage 2, and the same file is rewritten in place with both stages.
        game.Play("gameover");
        JsonElement root = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal(1, root.GetProperty("format").GetInt32());
        // The file name is the run start in UTC: startedUtc parsed back and formatted as
        // yyyyMMdd-HHmmss must give it.
        DateTime started = DateTime.Parse(root.GetProperty("startedUtc").GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        Assert.Equal(started.ToString("yyyyMMdd-HHmmss") + ".json", Path.GetFileName(file));

        JsonElement[] stages = root.GetProperty("stages").EnumerateArray().ToArray();
        Assert.Equal(2, stages.Length);
        Assert.Equal(1, stages[0].GetProperty("stage").GetInt32());
        Assert.Equal("Titanic Plains", stages[0].GetProperty("sceneName").GetString());
        JsonElement alice = stages[0].GetProperty("players")[0];
        Assert.Equal("Alice", alice.GetProperty("name").GetString());
        Assert.Equal("Commando", alice.GetProperty("survivor").GetString());
        // The label joins the skill slot and the survivor's skill name.
        Assert.Equal("Primary (Double Tap)", alice.GetProperty("mobs").GetProperty("sources")[0].GetProperty("label").GetString());
        Assert.Equal(1200, alice.GetProperty("mobs").GetProperty("total").GetDouble());
        Assert.Equal(5000, alice.GetProperty("boss").GetProperty("total").GetDouble());
        Assert.Equal("Beetle", alice.GetProperty("taken").GetProperty("sources")[0].GetProperty("label").GetString());
        // Stage 2: only Bob; Alice's boss fight of stage 1 is not exported again.
        Assert.Equal(2, stages[1].GetProperty("stage").GetInt32());
        JsonElement bob = Assert.Single(stages[1].GetProperty("players").EnumerateArray());
        Assert.Equal("Bob", bob.GetProperty("name").GetString());
        // A player without a boss fight on a stage exports boss as JSON null, not as an empty
        // object.
        Assert.Equal(JsonValueKind.Null, bob.GetProperty("boss").ValueKind);
    }

    [Fact]
    public void RunExport_WithoutTheMarkerWritesNoFileButKeepsTheRunLog()
    {
        using var export = new ExportFolder(marker: false);
        using var game = new Game();
        game.Play(TwoStages).Play("gameover");
        // Without the marker, not even the runs folder is created.
        Assert.False(Directory.Exists(ExportFolder.Runs));
        // RunHistory is filled anyway, one place per stage that had damage.
        Assert.Equal(new[] { "S1", "S2" }, RunHistory.Places.Select(p => p.Short));
    }

    [Fact]
    public void RunExport_KeepsOnlyTheNewest100RunFiles()
    {
        using var export = new ExportFolder(marker: true);
        Directory.CreateDirectory(ExportFolder.Runs);
        // 101 old files, 20000101-000000 through 20000101-000100, all of which sort before this
        // run's own name.
        for (int i = 0; i <= 100; i++) File.WriteAllText(Path.Combine(ExportFolder.Runs, $"20000101-{i:D6}.json"), "{}");
        using var game = new Game();
        game.Play(TwoStages);
        string[] files = ExportFolder.Files.Select(Path.GetFileName).ToArray();
        // 101 old files plus this run's file make 102, so the two oldest are deleted.
        Assert.Equal(100, files.Length);
        // The first remaining name is therefore the third old file.
        Assert.Equal("20000101-000002.json", files[0]);
        Assert.False(files[^1].StartsWith("2000"), files[^1]);   // this run's file
    }

    [Fact]
    public void RunLog_OnTheResultsScreenF11OpensItAndF7AndTheArrowsTurnModeAndPlace()
    {
        using var game = new Game();
        game.Play("player Alice CommandoBody", "player Bob HuntressBody", "run", "stage golemplains", "wait 1",
            "hit Alice Beetle 1200 skill=primary", "hit Bob Lemurian 900 skill=primary",
            "boss start", "wait 1", "hit Alice TitanGold 5000 boss skill=special", "boss end", "wait 6",
            "stage bazaar", "wait 6", "hit Alice Beetle 100 skill=primary", "wait 1",
            "stage blackbeach", "wait 6", "hit Alice Lemurian 700 skill=primary", "wait 1", "gameover", "wait 1");
        // After game over the results screen shows only the hint canvas offering F11.
        string screen = game.Screen();
        Assert.Contains("[DpsHintCanvas]\nRun log\nF11\n", screen);
        Assert.Null(Canvas(screen, "DpsDetailCanvas"));

        screen = game.Play("key F11").Screen();
        Assert.Null(Canvas(screen, "DpsHintCanvas"));
        string log = Canvas(screen, "DpsDetailCanvas");
        Assert.Contains("Run log  Both, all stages\n", log);
        // One column per place after All: the bazaar is headed by its initials, HR-BB, and
        // blackbeach after it still counts as stage 3.
        Assert.Contains("All     S1     HR-BB     S3\n", log);
        // Alice dealt 1200 + 5000 + 100 + 700 = 7,000 of the 7,900 in all (Bob 900): 88.6%, shown
        // as 89%.
        Assert.Contains("Alice  7.00k  89%", log);
        Assert.Contains("Primary (Double Tap)  2.00k", log);   // 1200 + 100 + 700 over the three places

        // F7 turns Both into Mobs, which drops her 5,000 boss hit.
        log = Canvas(game.Play("key F7").Screen(), "DpsDetailCanvas");
        Assert.Contains("Run log  Mobs, all stages\n", log);
        Assert.Contains("Alice  2.00k", log);

        log = Canvas(game.Play("key F7").Screen(), "DpsDetailCanvas");
        Assert.Contains("Run log  Boss, all stages\n", log);
        Assert.Contains("Special (Suppressive Fire)  5.00k", log);
        // Bob dealt nothing to the boss, so he has no row in Boss mode.
        Assert.DoesNotContain("Bob", log);

        // Two more F7 presses go Boss, Both, Mobs, so the modes cycle; RightArrow moves from all
        // stages to the first place, and the mode stays Mobs.
        log = Canvas(game.Play("key F7", "key F7", "key RightArrow").Screen(), "DpsDetailCanvas");
        Assert.Contains("Run log  Mobs, S1: Titanic Plains\n", log);
        Assert.Contains("Primary (Double Tap)  1.20k", log);
        Assert.Contains("Bob  900", log);

        log = Canvas(game.Play("key RightArrow").Screen(), "DpsDetailCanvas");
        Assert.Contains("Run log  Mobs, Hidden Realm: Bazaar Between\n", log);
        Assert.Contains("Primary (Double Tap)  100", log);

        // Three LeftArrows go from the bazaar to S1, then to all stages, then wrap round to the
        // last place, S3.
        log = Canvas(game.Play("key LeftArrow", "key LeftArrow", "key LeftArrow").Screen(), "DpsDetailCanvas");
        Assert.Contains("Run log  Mobs, S3: Distant Roost\n", log);
        Assert.Contains("Primary (Double Tap)  700", log);
    }

    // ---- the rules they rest on

    [Fact]
    public void RunExport_AStageWithNothingInItAddsNoEntryAndNoPlace()
    {
        using var export = new ExportFolder(marker: true);
        using var game = new Game();
        game.Play("player Alice CommandoBody", "run", "stage golemplains", "wait 1", "hit Alice Beetle 100 skill=primary", "wait 6",
            "stage blackbeach", "wait 6", "stage goolake", "wait 6", "hit Alice Beetle 300 skill=primary", "wait 1", "gameover");
        // Blackbeach had no damage, so it gets no entry, yet goolake after it still counts as
        // stage 3.
        Assert.Equal(new[] { 1, 3 }, Stages(Assert.Single(ExportFolder.Files)).EnumerateArray().Select(s => s.GetProperty("stage").GetInt32()));
        Assert.Equal(new[] { "S1", "S3" }, RunHistory.Places.Select(p => p.Short));
    }

    [Fact]
    public void RunExport_EscapesQuotesBackslashesAndControlCharactersInTheJson()
    {
        using var export = new ExportFolder(marker: true);
        using var game = new Game();
        // A double quote, a backslash and a tab, each of which JSON must escape.
        const string name = "A\"B\\C\tD";
        game.Play("player " + name + " CommandoBody", "run", "stage golemplains", "wait 1", "hit " + name + " Beetle 100", "wait 1", "gameover");
        string json = File.ReadAllText(Assert.Single(ExportFolder.Files));
        Assert.Contains("\"name\":\"A\\\"B\\\\C\\u0009D\"", json);
        // Parsing gives back the exact name, so the escaping round-trips.
        Assert.Equal(name, JsonDocument.Parse(json).RootElement.GetProperty("stages")[0].GetProperty("players")[0].GetProperty("name").GetString());
    }

    /// <summary>
    /// Each word gives its first character; the first colon splits the name, with a hyphen between
    /// the halves' initials, and a later colon is dropped (A B: C: D gives AB-CD); an apostrophe
    /// does not start a word; a number keeps its digit; outer spaces are ignored, ?! stays whole,
    /// and an empty name gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Gilded Coliseum", "GC")]
    [InlineData("Hidden Realm: Bazaar Between", "HR-BB")]
    [InlineData("A B: C: D", "AB-CD")]
    [InlineData("N'kuhana's Opinion", "NO")]
    [InlineData("Void Locus 2", "VL2")]
    [InlineData("  ?! ", "?!")]
    [InlineData("", "")]
    public void RunExport_Initials_TakesEachWordsFirstLetterAndSplitsAtTheFirstColon(string name, string initials)
        => Assert.Equal(initials, RunExport.Initials(name));

    /// <summary>Alice: stage 1 mobs 1000 over 10 s (source A 600 with a carrier, B 400) and a boss
    /// fight of 3000 over 30 s (A); stage 2 mobs 2000 over 10 s (A, same carrier), her old boss
    /// numbers still live but not this place's. Bob: stage 1 mobs 500 over 5 s (B).</summary>
    [Theory]
    [InlineData(RunHistory.Mode.Mobs, 3000f, 2600f, 150f, 300f, 2600f, 2)]
    [InlineData(RunHistory.Mode.Boss, 3000f, 3000f, 100f, 200f, 0f, 1)]
    [InlineData(RunHistory.Mode.Both, 6000f, 5600f, 120f, 300f, 2600f, 2)]
    public void RunHistory_AddKeepsEachPlacesFightsAndCombineSumsThePickedScopesPerSource(
        RunHistory.Mode mode, float total, float sourceA, float avg, float peak, float carrier, int players)
    {
        // Games in other tests fill RunHistory, so it is cleared first and again in finally, even
        // when an assertion fails.
        RunHistory.Clear();
        try
        {
            const int a = 11, b = 12;
            var alice = Player(1, "Alice", 1000f, 10f, 150f, (a, 600f), (b, 400f));
            // Stage 2 adds a carrier with the same key and body, so Combine must merge them into
            // one row of 600 + 2000 = 2600.
            alice.Scopes[0].Carriers.Add(new CarrierRow { SourceKey = a, Body = 7, Damage = 600f, Hits = 2 });
            Fill(alice.Scopes[1], 3000f, 30f, 200f, (a, 3000f));
            var bob = Player(2, "Bob", 500f, 5f, 50f, (b, 500f));
            // The set holds Alice's net id 1, marking her boss scope as this place's fight; Bob's
            // id is not in it.
            RunHistory.Add("S1", "S1: Titanic Plains", new[] { alice, bob }, new HashSet<uint> { 1 });

            var alice2 = Player(1, "Alice", 2000f, 10f, 300f, (a, 2000f));
            alice2.Scopes[0].Carriers.Add(new CarrierRow { SourceKey = a, Body = 7, Damage = 2000f, Hits = 1 });
            Fill(alice2.Scopes[1], 3000f, 30f, 200f, (a, 3000f));
            var bobTookOnly = new MeterView.PlayerView { NetId = 2, Name = "Bob", TakenTotal = 80f };
            // An empty set: alice2's boss scope still holds stage 1's fight and must not be
            // counted again.
            RunHistory.Add("S2", "S2: Distant Roost", new[] { alice2, bobTookOnly }, new HashSet<uint>());
            // S3 has only Bob's damage taken, so Add adds no place for it.
            RunHistory.Add("S3", "S3: Abandoned Aqueduct", new[] { bobTookOnly }, new HashSet<uint>());
            Assert.Equal(new[] { "S1", "S2" }, RunHistory.Places.Select(p => p.Short));

            // Combine puts the picked mode's sums in Scopes[0]. Mobs: 3000 over 20 s, avg 150,
            // peak 300. Boss: only S1's 3000 over 30 s, avg 100, peak 200, no carriers, and Bob
            // drops out. Both: 6000 over 50 s, avg 120, with source a at 600 + 3000 + 2000 = 5600.
            List<MeterView.PlayerView> combined = RunHistory.Combine(RunHistory.Places, mode);
            Assert.Equal(players, combined.Count);
            MeterView.ScopeView sv = combined[0].Scopes[0];
            Assert.Equal("Alice", combined[0].Name);
            Assert.Equal(total, sv.Total);
            Assert.Equal(sourceA, sv.Sources[0].Damage);
            Assert.Equal(a, sv.Sources[0].Key);
            // The average is the summed total over the summed duration, compared to three
            // decimals; the peak is the highest of the places' peaks.
            Assert.Equal(avg, sv.AvgDps, 3);
            Assert.Equal(peak, sv.PeakDps);
            Assert.Equal(carrier, sv.Carriers.Sum(c => c.Damage));
            // Matching carrier rows are merged, so at most one row remains.
            Assert.True(sv.Carriers.Count <= 1);
        }
        finally
        {
            RunHistory.Clear();
        }

        // Fills only the mobs scope, Scopes[0]; the boss scope is filled with Fill where a case
        // needs it.
        static MeterView.PlayerView Player(uint netId, string name, float total, float duration, float peak, params (int Key, float Damage)[] rows)
        {
            var pv = new MeterView.PlayerView { NetId = netId, Name = name };
            Fill(pv.Scopes[0], total, duration, peak, rows);
            return pv;
        }

        // Sets the scope's totals and adds one source row per pair, each counted as a single hit.
        static void Fill(MeterView.ScopeView sv, float total, float duration, float peak, params (int Key, float Damage)[] rows)
        {
            sv.Total = total;
            sv.Duration = duration;
            sv.PeakDps = peak;
            foreach (var (key, damage) in rows) sv.Sources.Add(new SourceRow { Key = key, Damage = damage, Hits = 1 });
        }
    }
}
