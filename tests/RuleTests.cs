/*
 * Checks the tracking building blocks directly, with no game: source key packing, compact number
 * formatting, the rolling per-second window, and the incoming hit log with its merging and totals.
 */
using System.Collections.Generic;
using DpsMeter.Tracking;
using RoR2;
using Xunit;

namespace DpsMeter.Tests;

public class RuleTests
{
    [Fact]
    public void SourceKey_PacksKindAndSignedIdAndSkillSlots()
    {
        // A negative id must survive packing next to its kind.
        int key = SourceKey.Pack(SourceKind.Projectile, -5);
        Assert.Equal(SourceKind.Projectile, SourceKey.KindOf(key));
        Assert.Equal(-5, SourceKey.IdOf(key));
        int skill = SourceKey.SkillId(DamageSource.Special, (BodyIndex)7);
        Assert.Equal(DamageSource.Special, SourceKey.SkillSlot(skill));
        Assert.Equal((BodyIndex)7, SourceKey.SkillBody(skill));
        Assert.Equal(BodyIndex.None, SourceKey.SkillBody(SourceKey.SkillId(DamageSource.Primary, BodyIndex.None)));
        // MinionBody strips the GummyClone flag and returns the body index.
        Assert.Equal(37, SourceKey.MinionBody(37 | SourceKey.GummyClone));
    }

    [Theory]
    [InlineData(999.6, "1,000", 0)]
    [InlineData(56700, "56.7k", 1)]
    [InlineData(-56700, "-56.7k", 1)]
    [InlineData(8_904_000, "8.90M", 2)]
    [InlineData(999_995, "1.00M", 2)]
    [InlineData(double.NaN, "-", 0)]
    public void Fmt_Compact_KeepsThreeSignificantDigitsAndCarriesOverABoundary(double value, string text, int tier)
    {
        // Three significant digits: 8,904,000 keeps its trailing zero as 8.90M; 999,995 rounds to
        // 1000k and carries into 1.00M at tier 2; NaN gives a dash.
        Assert.Equal(text, Fmt.Compact(value, out int t));
        Assert.Equal(tier, t);
    }

    [Fact]
    public void RollingWindow_DropsWhatLeftTheWindowAndEverythingAfterALongGap()
    {
        var w = new RollingWindow(5f, 50);
        w.Add(0f, 100f);
        // Divides by the full 5 s window, not by the elapsed time: 100 / 5 = 20.
        Assert.Equal(20.0, w.PerSecond(1f), 3);
        w.Add(3f, 50f);
        // At 5.5 the hit at 0 has left the window, leaving 50 / 5 = 10.
        Assert.Equal(10.0, w.PerSecond(5.5f), 3);
        Assert.Equal(0.0, w.PerSecond(20f), 3);
        w.Reset();
        w.Add(100f, 5f);
        Assert.Equal(1.0, w.PerSecond(100f), 3);
    }

    [Fact]
    public void IncomingLog_MergesOnlyTheNewestRowWithinFourSeconds()
    {
        var log = new IncomingLog();
        log.Add(3, 10, 5f, 0f, false);
        // 3.5 s after the first hit, so it merges into that row and marks the row crit.
        log.Add(3, 10, 5f, 3.5f, true);
        // Merges too: the four seconds count from the row's last hit at 3.5, not from 0.
        log.Add(3, 10, 5f, 7f, false);
        log.Add(4, 10, 1f, 7.5f, false);
        // Within four seconds of the source-3 row, but that row is no longer the newest, so a new
        // row starts.
        log.Add(3, 10, 2f, 8f, false);
        Assert.Equal(3, log.Count);
        // Index 0 is the newest row, so index 2 is the merged one: 3 hits, 5 × 3 = 15.
        IncomingEvent merged = log.GetNewest(2);
        Assert.Equal(3, merged.Count);
        Assert.True(merged.Crit);
        Assert.Equal(15f, merged.Damage);
        Assert.Equal(18.0, log.Total);
        // Totals count every hit, merged or not: 3 + 1 = 4 for source 3.
        Assert.Equal(4, log.BySource[IncomingLog.TotalKey(3, 10)].Hits);

        var list = new List<IncomingEvent>();
        log.CopyNewest(list, 2);
        Assert.Equal(new[] { 2f, 1f }, new[] { list[0].Damage, list[1].Damage });

        // Clears the totals but keeps the rows.
        log.ResetTotals();
        Assert.Equal(0.0, log.Total);
        Assert.Equal(3, log.Count);
    }

    [Fact]
    public void IncomingLog_MergeOverwritesAKnownIdAndAppendsANewOne()
    {
        var log = new IncomingLog();
        log.Merge(new IncomingEvent { Id = 5, Damage = 1f, Count = 1 });
        // Same id: the row is overwritten where it stands, so it stays behind id 6.
        log.Merge(new IncomingEvent { Id = 5, Damage = 9f, Count = 3 });
        log.Merge(new IncomingEvent { Id = 6, Damage = 2f, Count = 1 });
        Assert.Equal(2, log.Count);
        Assert.Equal(9f, log.GetNewest(1).Damage);
        log.Add(1, 1, 1f, 0f, false);
        // A new row's id continues after the merged ids.
        Assert.Equal(7u, log.LatestId);
    }
}
