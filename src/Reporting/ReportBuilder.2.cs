/*
 * Renders a damage tracker as fixed-width plain text. BuildFull frames a title, adds inventories,
 * then one table for mobs and one for the teleporter boss, then the share of damage nobody could
 * be credited with. Each table sorts players by that scope's total and, under each player, sources
 * by damage, so the largest contributors come first.
 */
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
            // Uses the run stopwatch while a run exists and Unity's Time.time otherwise, so the
            // "now" rate can still be computed with no run.
            float now = RoR2.Run.instance != null ? RoR2.Run.instance.GetRunStopwatch() : Time.time;
            sb.AppendLine($"--- DPS Meter [{DamageScopeNames.Display(scope)}] ---");

            bool any = false;
            // Players at zero for this scope are skipped below; any stays false only when every
            // player was skipped.
            foreach (var pair in tracker.Players.OrderByDescending(k => k.Value[scope].Total))
            {
                var stats = pair.Value;
                var ss = stats[scope];
                if (ss.Total <= 0) continue;
                any = true;

                // The live body is looked up once per player and handed to SourceNames.Label so
                // skill slots can carry that body's skill names.
                var body = PlayerLookup.FindBody(pair.Key);

                sb.AppendLine($"{stats.DisplayName,-16} total {Fmt.Num(ss.Total, 0).PadLeft(12)}   "
                    + $"now {Fmt.Num(ss.Window.PerSecond(now), 0).PadLeft(9)}/s   "
                    + $"avg {Fmt.Num(ss.AverageDps, 0).PadLeft(9)}/s");

                foreach (var att in ss.BySource.OrderByDescending(k => k.Value.Damage))
                {
                    var agg = att.Value;
                    // Percentage of the player's scope total, e.g. 250 of 1000 gives 25.0.
                    double pct = ss.Total > 0 ? agg.Damage / ss.Total * 100.0 : 0;
                    sb.AppendLine($"    {SourceNames.Label(att.Key, body),-28} "
                        + $"{Fmt.Num(agg.Damage, 0).PadLeft(12)}  {Fmt.Percent(pct, 1).PadLeft(6)}"
                        + $"  {agg.Hits,6} hits  {Fmt.Percent(agg.CritRate, 0).PadLeft(5)} crit"
                        + $"  avg {Fmt.Num(agg.AverageHit, 0).PadLeft(9)}");
                }
            }

            if (!any)
                sb.AppendLine("(no damage recorded in this scope yet)");
        }

        public static void AppendUnresolved(StringBuilder sb, DamageTracker tracker)
        {
            // No tracked enemy damage means nothing to report, and it also keeps the division
            // below from running on zero.
            if (tracker.TrackedTotal <= 0) return;
            double pct = tracker.UnattributedTotal / tracker.TrackedTotal * 100.0;
            sb.AppendLine($"[resolver] unresolved: {Fmt.Percent(pct, 2)} of {Fmt.Num(tracker.TrackedTotal, 0)} damage dealt to enemies");
            // Lists at most 20 inflictors, largest unresolved damage first, each key padded to 64
            // columns.
            foreach (var kv in tracker.UnresolvedByInflictor.OrderByDescending(r => r.Value).Take(20))
                sb.AppendLine($"    ? {kv.Key,-64} {Fmt.Num(kv.Value, 0).PadLeft(12)}");
        }

        /// <summary>Full breakdown text: inventories, both scopes and unresolved damage.</summary>
        public static string BuildFull(DamageTracker tracker, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("================================================================");
            sb.AppendLine(title);
            sb.AppendLine("================================================================");

            // Inventories are written before either scope table.
            InventoryWatcher.AppendInventories(sb);

            sb.AppendLine();
            AppendScope(sb, tracker, DamageScope.Mobs);
            sb.AppendLine();
            AppendScope(sb, tracker, DamageScope.TeleporterBoss);
            sb.AppendLine();
            AppendUnresolved(sb, tracker);

            return sb.ToString();
        }
    }
}
