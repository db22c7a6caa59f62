/*
 * Renders a DamageTracker as a plain-text report by appending lines to a caller-supplied
 * StringBuilder. BuildFull writes a banner and title, the inventories, the Mobs and TeleporterBoss
 * scopes, per-player damage taken, and the unresolved-damage summary, in that order. Each Append
 * method only adds lines, so it can also be used alone on any builder. Columns are aligned with
 * fixed PadLeft widths and format field widths, and numbers are formatted through Fmt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;

namespace DpsMeter.Reporting
{
  public static class ReportBuilder
  {
    public static void AppendScope(StringBuilder sb, DamageTracker tracker, DamageScope scope)
    {
      // The run stopwatch is the clock for the windowed "now" rate. Outside a run, Time.time is
      // used instead.
      float elapsed = Run.instance != null ? Run.instance.GetRunStopwatch() : Time.time;
      sb.AppendLine("--- DPS Meter [" + DamageScopeNames.Display(scope) + "] ---");
      bool any = false;
      // Players are sorted by their total in this scope, highest first. Players with no damage are
      // skipped. any records whether a line was written.
      foreach (KeyValuePair<int, PlayerStats> player in tracker.Players.OrderByDescending(k => k.Value[scope].Total))
      {
        PlayerStats playerStats = player.Value;
        ScopeStats stats = playerStats[scope];
        if (stats.Total > 0.0)
        {
          any = true;
          CharacterBody characterBody = PlayerLookup.FindBody(player.Key);
          // The summary row holds the name padded to 16 characters, the scope total, the rate over
          // the recent window at the elapsed time, and the scope's average DPS.
          sb.AppendLine(string.Format("{0,-16} total {1}   ", playerStats.DisplayName, Fmt.Num(stats.Total, 0).PadLeft(12)) + "now " + Fmt.Num(stats.Window.PerSecond(elapsed), 0).PadLeft(9) + "/s   avg " + Fmt.Num(stats.AverageDps, 0).PadLeft(9) + "/s");
          // Players with NetId AlliesNetId get only their summary line, with no per-source
          // breakdown.
          if (playerStats.NetId == DamageTracker.AlliesNetId)
            continue;
          foreach (KeyValuePair<int, SourceAgg> row in stats.BySource.OrderByDescending(r => r.Value.Damage))
          {
            SourceAgg sourceAgg = row.Value;
            // The share is of the player's scope total. For example, 250 from this source out of
            // 1000 gives 25.0%.
            double pct = stats.Total > 0.0 ? sourceAgg.Damage / stats.Total * 100.0 : 0.0;
            sb.AppendLine(string.Format("    {0,-28} ", SourceNames.Label(row.Key, characterBody)) + Fmt.Num(sourceAgg.Damage, 0).PadLeft(12) + "  " + Fmt.Percent(pct, 1).PadLeft(6) + string.Format("  {0,6} hits  {1} crit", sourceAgg.Hits, Fmt.Percent(sourceAgg.CritRate, 0).PadLeft(5)) + "  avg " + Fmt.Num(sourceAgg.AverageHit, 0).PadLeft(9) + "  max " + Fmt.Num(sourceAgg.BiggestHit, 0).PadLeft(9) + (string.IsNullOrEmpty(sourceAgg.BiggestFrom) ? "" : " via " + sourceAgg.BiggestFrom));
            // Carriers belong to this source row when ScopeStats.CarrierSource maps their key back
            // to it.
            List<KeyValuePair<long, CarrierAgg>> carriers = stats.ByCarrier.Where(c => ScopeStats.CarrierSource(c.Key) == row.Key).ToList();
            // Sub-rows appear only when a source has several carriers or any minion carrier. A
            // single non-minion carrier adds nothing beyond the source line, so it is not
            // repeated.
            if (carriers.Count > 1 || carriers.Any(c => c.Value.Minion))
            {
              foreach (KeyValuePair<long, CarrierAgg> carrier in carriers.OrderByDescending(c => c.Value.Damage))
              {
                double share = sourceAgg.Damage > 0.0 ? carrier.Value.Damage / sourceAgg.Damage * 100.0 : 0.0;
                // Each carrier is labelled as a Minion source key built from its carrier body,
                // with no body passed for context.
                string text = SourceNames.Label(SourceKey.Pack(SourceKind.Minion, ScopeStats.CarrierBody(carrier.Key)), null);
                sb.AppendLine(string.Format("        {0,-24} {1}  {2}", text, Fmt.Num(carrier.Value.Damage, 0).PadLeft(12), Fmt.Percent(share, 1).PadLeft(6)) + string.Format("  {0,6} hits", carrier.Value.Hits));
              }
            }
          }
        }
      }
      // When no player had a positive total in this scope, a placeholder line is written instead
      // of an empty section.
      if (any)
        return;
      sb.AppendLine("(no damage recorded in this scope yet)");
    }

    public static void AppendUnresolved(StringBuilder sb, DamageTracker tracker)
    {
      // Returning here when nothing was tracked also keeps the percentage below from dividing by
      // zero.
      if (tracker.TrackedTotal <= 0.0)
        return;
      // For example, 50 unattributed out of 2000 tracked gives 2.50%.
      double pct = tracker.UnattributedTotal / tracker.TrackedTotal * 100.0;
      sb.AppendLine("[resolver] unresolved: " + Fmt.Percent(pct, 2) + " of " + Fmt.Num(tracker.TrackedTotal, 0) + " damage dealt to enemies");
      // Only the 20 largest unresolved inflictors are listed, largest first.
      foreach (KeyValuePair<string, double> inflictor in tracker.UnresolvedByInflictor.OrderByDescending(r => r.Value).Take(20))
        sb.AppendLine(string.Format("    ? {0,-64} {1}", inflictor.Key, Fmt.Num(inflictor.Value, 0).PadLeft(12)));
    }

    public static void AppendTaken(StringBuilder sb, DamageTracker tracker)
    {
      // Only players present in tracker.Players are reported, even when Taken holds other keys.
      foreach (KeyValuePair<int, PlayerStats> player in tracker.Players)
      {
        IncomingLog incomingLog;
        // A player is skipped when it has no log, a null log, or a log with zero total and zero
        // events.
        if (tracker.Taken.TryGetValue(player.Key, out incomingLog) && incomingLog != null && (incomingLog.Total > 0.0 || incomingLog.Count != 0))
        {
          sb.AppendLine("--- Damage taken [" + player.Value.DisplayName + "] ---");
          sb.AppendLine(string.Format("{0,-16} total {1}", player.Value.DisplayName, Fmt.Num(incomingLog.Total, 0).PadLeft(12)));
          foreach (KeyValuePair<long, SourceAgg> row in incomingLog.BySource.OrderByDescending(r => r.Value.Damage))
          {
            SourceAgg sourceAgg = row.Value;
            double pct = incomingLog.Total > 0.0 ? sourceAgg.Damage / incomingLog.Total * 100.0 : 0.0;
            string text = TakenLabel(row.Key);
            sb.AppendLine(string.Format("    {0,-28} ", text) + Fmt.Num(sourceAgg.Damage, 0).PadLeft(12) + "  " + Fmt.Percent(pct, 1).PadLeft(6) + string.Format("  {0,6} hits  {1} crit", sourceAgg.Hits, Fmt.Percent(sourceAgg.CritRate, 0).PadLeft(5)) + "  avg " + Fmt.Num(sourceAgg.AverageHit, 0).PadLeft(9));
          }
          // At most 15 recent events are listed. GetNewest(0) is the newest, so the first line is
          // the latest hit.
          int shown = incomingLog.Count < 15 ? incomingLog.Count : 15;
          if (shown > 0)
            sb.AppendLine(string.Format("  last {0} hits, newest first - the top line is what killed you:", shown));
          for (int index = 0; index < shown; ++index)
          {
            IncomingEvent newest = incomingLog.GetNewest(index);
            string line = TakenLabel(IncomingLog.TotalKey(newest.AttackerBody, newest.SourceKey));
            // Merged events show a count such as "x3", and crits get a suffix. The five-wide field
            // keeps the crit column aligned when there is no count.
            sb.AppendLine(string.Format("    {0,-28} {1}", line, Fmt.Num(newest.Damage, 0).PadLeft(12)) + string.Format("  {0,-5}{1}", newest.Count > 1 ? "x" + newest.Count : "", newest.Crit ? " crit" : ""));
          }
          sb.AppendLine();
        }
      }
    }

    /// <summary>
    /// Builds the attacker label and the ability label from the two halves of a taken key. When
    /// both resolve to the same text it is printed once; otherwise it is shown as "attacker -
    /// ability".
    /// </summary>
    private static string TakenLabel(long key)
    {
      string attacker = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, IncomingLog.AttackerOf(key)), null);
      string ability = SourceNames.Label(IncomingLog.SourceOf(key), null);
      return ability == attacker ? attacker : attacker + " - " + ability;
    }

    public static string BuildFull(DamageTracker tracker, string title)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine();
      sb.AppendLine("================================================================");
      sb.AppendLine(title);
      sb.AppendLine("================================================================");
      // Inventories are written before any damage section, so the report shows the build that
      // produced the numbers.
      InventoryWatcher.AppendInventories(sb);
      sb.AppendLine();
      AppendScope(sb, tracker, DamageScope.Mobs);
      sb.AppendLine();
      AppendScope(sb, tracker, DamageScope.TeleporterBoss);
      sb.AppendLine();
      AppendTaken(sb, tracker);
      AppendUnresolved(sb, tracker);
      return sb.ToString();
    }
  }
}
