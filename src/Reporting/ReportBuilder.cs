using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;

namespace DpsMeter.Reporting
{
  /// <summary>
  /// Formats tracker totals as fixed-width text. Every percentage is guarded so that a zero total
  /// prints 0 instead of dividing by zero.
  /// </summary>
  public static class ReportBuilder
  {
    public static void AppendScope(StringBuilder sb, DamageTracker tracker, DamageScope scope)
    {
      // Uses the run stopwatch when a run exists and Time.time otherwise, so the "now" rate is
      // still defined outside a run.
      float elapsed = Run.instance != null ? Run.instance.GetRunStopwatch() : Time.time;
      sb.AppendLine("--- DPS Meter [" + DamageScopeNames.Display(scope) + "] ---");
      bool flag = false;
      // Players are sorted by their total in this scope, highest first. Players with no damage are
      // skipped. The flag records whether any line was written.
      foreach (KeyValuePair<int, PlayerStats> keyValuePair in (IEnumerable<KeyValuePair<int, PlayerStats>>) tracker.Players.OrderByDescending<KeyValuePair<int, PlayerStats>, double>((Func<KeyValuePair<int, PlayerStats>, double>) (k => k.Value[scope].Total)))
      {
        PlayerStats playerStats = keyValuePair.Value;
        ScopeStats stats = playerStats[scope];
        if (stats.Total <= 0.0)
        {
        }
        else
        {
          flag = true;
          CharacterBody characterBody = PlayerLookup.FindBody(keyValuePair.Key);
          sb.AppendLine(string.Format("{0,-16} total {1}   ", (object) playerStats.DisplayName, (object) Fmt.Num(stats.Total, 0).PadLeft(12)) + "now " + Fmt.Num(stats.Window.PerSecond(elapsed), 0).PadLeft(9) + "/s   avg " + Fmt.Num(stats.AverageDps, 0).PadLeft(9) + "/s");
          // Players with NetId uint.MaxValue get only their summary line, with no per-source
          // breakdown.
          if (playerStats.NetId == uint.MaxValue)
            continue;
          foreach (KeyValuePair<int, SourceAgg> row in (IEnumerable<KeyValuePair<int, SourceAgg>>) stats.BySource.OrderByDescending<KeyValuePair<int, SourceAgg>, double>((Func<KeyValuePair<int, SourceAgg>, double>) (r => r.Value.Damage)))
          {
            SourceAgg sourceAgg = row.Value;
            double num = stats.Total > 0.0 ? sourceAgg.Damage / stats.Total * 100.0 : 0.0;
            sb.AppendLine(string.Format("    {0,-28} ", (object) SourceNames.Label(row.Key, characterBody)) + Fmt.Num(sourceAgg.Damage, 0).PadLeft(12) + "  " + Fmt.Percent(num, 1).PadLeft(6) + string.Format("  {0,6} hits  {1} crit", (object) sourceAgg.Hits, (object) Fmt.Percent(sourceAgg.CritRate, 0).PadLeft(5)) + "  avg " + Fmt.Num(sourceAgg.AverageHit, 0).PadLeft(9) + "  max " + Fmt.Num(sourceAgg.BiggestHit, 0).PadLeft(9) + (string.IsNullOrEmpty(sourceAgg.BiggestFrom) ? "" : " via " + sourceAgg.BiggestFrom));
            // Carriers are matched to the current source row by their packed key, which means the
            // whole carrier list is scanned once for every row.
            List<KeyValuePair<long, CarrierAgg>> list = stats.ByCarrier.Where<KeyValuePair<long, CarrierAgg>>((Func<KeyValuePair<long, CarrierAgg>, bool>) (c => ScopeStats.CarrierSource(c.Key) == row.Key)).ToList<KeyValuePair<long, CarrierAgg>>();
            // The split is printed only for several carriers or for any minion carrier. A single
            // non-minion carrier would only repeat the row above it.
            if (list.Count > 1 || list.Any<KeyValuePair<long, CarrierAgg>>((Func<KeyValuePair<long, CarrierAgg>, bool>) (c => c.Value.Minion)))
            {
              foreach (KeyValuePair<long, CarrierAgg> keyValuePair2 in list.OrderByDescending<KeyValuePair<long, CarrierAgg>, double>((Func<KeyValuePair<long, CarrierAgg>, double>) (c => c.Value.Damage)))
              {
                double num2 = sourceAgg.Damage > 0.0 ? keyValuePair2.Value.Damage / sourceAgg.Damage * 100.0 : 0.0;
                string text = SourceNames.Label(SourceKey.Pack(SourceKind.Minion, ScopeStats.CarrierBody(keyValuePair2.Key)), null);
                sb.AppendLine(string.Format("        {0,-24} {1}  {2}", (object) text, (object) Fmt.Num(keyValuePair2.Value.Damage, 0).PadLeft(12), (object) Fmt.Percent(num2, 1).PadLeft(6)) + string.Format("  {0,6} hits", (object) keyValuePair2.Value.Hits));
              }
            }
          }
        }
      }
      if (flag)
        return;
      sb.AppendLine("(no damage recorded in this scope yet)");
    }

    public static void AppendUnresolved(StringBuilder sb, DamageTracker tracker)
    {
      // Skipped when nothing was tracked, which also avoids dividing by zero. At most the 20
      // largest unresolved inflictors are listed.
      if (tracker.TrackedTotal <= 0.0)
        return;
      double num = tracker.UnattributedTotal / tracker.TrackedTotal * 100.0;
      sb.AppendLine("[resolver] unresolved: " + Fmt.Percent(num, 2) + " of " + Fmt.Num(tracker.TrackedTotal, 0) + " damage dealt to enemies");
      foreach (KeyValuePair<string, double> keyValuePair in tracker.UnresolvedByInflictor.OrderByDescending<KeyValuePair<string, double>, double>((Func<KeyValuePair<string, double>, double>) (r => r.Value)).Take<KeyValuePair<string, double>>(20))
        sb.AppendLine(string.Format("    ? {0,-64} {1}", (object) keyValuePair.Key, (object) Fmt.Num(keyValuePair.Value, 0).PadLeft(12)));
    }

    public static void AppendTaken(StringBuilder sb, DamageTracker tracker)
    {
      foreach (KeyValuePair<int, PlayerStats> keyValuePair in tracker.Players)
      {
        IncomingLog incomingLog;
        // A player needs a log with either damage or recorded events. A log with a zero total but
        // some events is still printed.
        if (tracker.Taken.TryGetValue(keyValuePair.Key, out incomingLog) && incomingLog != null && (incomingLog.Total > 0.0 || incomingLog.Count != 0))
        {
          sb.AppendLine("--- Damage taken [" + keyValuePair.Value.DisplayName + "] ---");
          sb.AppendLine(string.Format("{0,-16} total {1}", (object) keyValuePair.Value.DisplayName, (object) Fmt.Num(incomingLog.Total, 0).PadLeft(12)));
          foreach (KeyValuePair<long, SourceAgg> row in incomingLog.BySource.OrderByDescending<KeyValuePair<long, SourceAgg>, double>((Func<KeyValuePair<long, SourceAgg>, double>) (r => r.Value.Damage)))
          {
            SourceAgg sourceAgg = row.Value;
            double num = incomingLog.Total > 0.0 ? sourceAgg.Damage / incomingLog.Total * 100.0 : 0.0;
            string text = ReportBuilder.TakenLabel(row.Key);
            sb.AppendLine(string.Format("    {0,-28} ", (object) text) + Fmt.Num(sourceAgg.Damage, 0).PadLeft(12) + "  " + Fmt.Percent(num, 1).PadLeft(6) + string.Format("  {0,6} hits  {1} crit", (object) sourceAgg.Hits, (object) Fmt.Percent(sourceAgg.CritRate, 0).PadLeft(5)) + "  avg " + Fmt.Num(sourceAgg.AverageHit, 0).PadLeft(9));
          }
          // Shows at most 15 events. GetNewest(0) is the most recent hit, which is why the first
          // line is labelled as the killing blow.
          int num1 = incomingLog.Count < 15 ? incomingLog.Count : 15;
          if (num1 > 0)
            sb.AppendLine(string.Format("  last {0} hits, newest first - the top line is what killed you:", (object) num1));
          for (int index = 0; index < num1; ++index)
          {
            IncomingEvent newest = incomingLog.GetNewest(index);
            string line = ReportBuilder.TakenLabel(IncomingLog.TotalKey(newest.AttackerBody, newest.SourceKey));
            sb.AppendLine(string.Format("    {0,-28} {1}", (object) line, (object) Fmt.Num(newest.Damage, 0).PadLeft(12)) + string.Format("  {0,-5}{1}", newest.Count > 1 ? (object) ("x" + newest.Count.ToString()) : (object) "", newest.Crit ? (object) " crit" : (object) ""));
          }
          sb.AppendLine();
        }
      }
    }

    private static string TakenLabel(long key)
    {
      string str = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, IncomingLog.AttackerOf(key)), null);
      string ability = SourceNames.Label(IncomingLog.SourceOf(key), null);
      // When the attacker and ability labels are the same, the label is printed once instead of as
      // "X - X".
      return ability == str ? str : str + " - " + ability;
    }

    public static string BuildFull(DamageTracker tracker, string title)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine();
      sb.AppendLine("================================================================");
      sb.AppendLine(title);
      sb.AppendLine("================================================================");
      // Sections are written in a fixed order. AppendTaken ends each player block with a blank
      // line, so the unresolved section needs no separator before it.
      InventoryWatcher.AppendInventories(sb);
      sb.AppendLine();
      ReportBuilder.AppendScope(sb, tracker, DamageScope.Mobs);
      sb.AppendLine();
      ReportBuilder.AppendScope(sb, tracker, DamageScope.TeleporterBoss);
      sb.AppendLine();
      ReportBuilder.AppendTaken(sb, tracker);
      ReportBuilder.AppendUnresolved(sb, tracker);
      return sb.ToString();
    }
  }
}
