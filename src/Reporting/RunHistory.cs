using System;
using System.Collections.Generic;
using DpsMeter.Net;
using DpsMeter.Tracking;

namespace DpsMeter.Reporting
{
    // The 'Whole run' graph view's source: every place (stage) the player has cleared in THIS run,
    // with short labels on the graph's X axis, one bar per place. Built when a stage is finished
    // (RunExport.WriteStage) from the live per-player numbers, cleared at run start.
    public static class RunHistory
    {
        public sealed class Place
        {
            public string Short;   // X-axis label: "S<n>", or the initials of a hidden place
            public string Long;    // tooltip title: "S<n>: <scene name>", or the hidden place's name
            // The party that cleared this place: Scopes[Mobs] is the stage's damage, Scopes[Bosses]
            // the boss fight's (left empty when the player had no boss fight here).
            public readonly List<MeterView.PlayerView> Players = new List<MeterView.PlayerView>(4);
        }

        // Which scopes a combined view adds for a place ('Both' merges the two on the same key).
        public enum Mode { Mobs, Boss, Both }

        /// <summary>
        /// Cleared by RunExport.BeginRun, and appended to only by Add when a stage is finished.
        /// </summary>
        public static readonly List<Place> Places = new List<Place>();

        public static void Clear() => Places.Clear();

        // Snapshot of the party for one finished place; players with nothing here are left out.
        public static void Add(string shortName, string longName, IReadOnlyList<MeterView.PlayerView> live, HashSet<uint> bossHere)
        {
            Place place = new Place { Short = shortName, Long = longName };
            foreach (MeterView.PlayerView pv in live)
            {
                bool boss = bossHere.Contains(pv.NetId);
                // Unlike the export, damage taken alone does not put a player on the graph.
                if (pv.Scopes[(int)DamageScope.Mobs].Total <= 0f && !boss) continue;   // nothing here, not even a boss
                // A new PlayerView with its own row lists, so the place does not share lists with
                // the live view.
                MeterView.PlayerView copy = new MeterView.PlayerView { NetId = pv.NetId, Name = pv.Name };
                CopyScope(pv.Scopes[(int)DamageScope.Mobs], copy.Scopes[(int)DamageScope.Mobs]);
                if (boss) CopyScope(pv.Scopes[(int)DamageScope.TeleporterBoss], copy.Scopes[(int)DamageScope.TeleporterBoss]);   // the bosses scope view is THIS place's boss fight
                place.Players.Add(copy);
            }
            // A place where nobody dealt damage gets no bar.
            if (place.Players.Count > 0) Places.Add(place);
        }

        // One whole-run player row list for the picked mode: every place that has the player,
        // totals and rows combined per key into the first scope.
        // Keys: sources by their packed key, carrier rows by source+body.
        public static List<MeterView.PlayerView> Combine(IEnumerable<Place> places, Mode mode)
        {
            Dictionary<uint, MeterView.PlayerView> byPlayer = new Dictionary<uint, MeterView.PlayerView>();
            Dictionary<uint, Dictionary<int, SourceRow>> sources = new Dictionary<uint, Dictionary<int, SourceRow>>();
            Dictionary<uint, Dictionary<long, CarrierRow>> carriers = new Dictionary<uint, Dictionary<long, CarrierRow>>();
            foreach (Place place in places)
                foreach (MeterView.PlayerView pv in place.Players)
                {
                    if (!byPlayer.TryGetValue(pv.NetId, out MeterView.PlayerView acc))
                    {
                        acc = new MeterView.PlayerView { NetId = pv.NetId, Name = pv.Name };
                        byPlayer[pv.NetId] = acc;
                        sources[pv.NetId] = new Dictionary<int, SourceRow>();
                        carriers[pv.NetId] = new Dictionary<long, CarrierRow>();
                    }
                    // Both modes accumulate into the Mobs scope, so in Both a source used on mobs
                    // and on bosses ends up as one row.
                    if (mode != Mode.Boss) Merge(pv.Scopes[(int)DamageScope.Mobs], acc.Scopes[(int)DamageScope.Mobs], sources[pv.NetId], carriers[pv.NetId]);
                    if (mode != Mode.Mobs) Merge(pv.Scopes[(int)DamageScope.TeleporterBoss], acc.Scopes[(int)DamageScope.Mobs], sources[pv.NetId], carriers[pv.NetId]);
                }
            List<MeterView.PlayerView> list = new List<MeterView.PlayerView>(byPlayer.Count);
            foreach (KeyValuePair<uint, MeterView.PlayerView> kv in byPlayer)
            {
                MeterView.ScopeView sv = kv.Value.Scopes[(int)DamageScope.Mobs];
                // For example, in Boss mode a player with no boss fights in any place is dropped.
                if (sv.Total <= 0f) continue;   // nothing in the picked mode for this player
                sv.Sources.AddRange(sources[kv.Key].Values);
                sv.Sources.Sort((a, b) => b.Damage.CompareTo(a.Damage));   // biggest source first
                sv.Carriers.AddRange(carriers[kv.Key].Values);
                // Recomputed from the sums, not averaged per place. For example, 1000 over 10s
                // plus 3000 over 30s gives 4000/40 = 100.
                sv.AvgDps = sv.Duration > 0f ? sv.Total / sv.Duration : 0f;
                list.Add(kv.Value);
            }
            list.Sort((a, b) => b.Scopes[(int)DamageScope.Mobs].Total.CompareTo(a.Scopes[(int)DamageScope.Mobs].Total));   // biggest total first
            return list;
        }

        private static void Merge(MeterView.ScopeView from, MeterView.ScopeView into, Dictionary<int, SourceRow> rows, Dictionary<long, CarrierRow> carriers)
        {
            // A zero-total scope adds nothing, not even its duration.
            if (from.Total <= 0f) return;
            into.Total += from.Total;
            into.Duration += from.Duration;
            // The peak is the highest across places, never a sum.
            if (from.PeakDps > into.PeakDps) into.PeakDps = from.PeakDps;
            foreach (SourceRow u in from.Sources)
            {
                // On a miss r is default, so a new key starts from zero. Rows are value types and
                // are only kept by the write-back below.
                rows.TryGetValue(u.Key, out SourceRow r);
                r.Key = u.Key; r.Damage += u.Damage; r.Hits += u.Hits; r.Crits += u.Crits;
                rows[u.Key] = r;
            }
            foreach (CarrierRow c in from.Carriers)
            {
                // Keyed by source and body together, so one source carried by different bodies
                // stays as separate rows.
                long ck = ScopeStats.CarrierKey(c.SourceKey, c.Body);
                carriers.TryGetValue(ck, out CarrierRow r);
                r.SourceKey = c.SourceKey; r.Body = c.Body; r.Damage += c.Damage; r.Hits += c.Hits; r.Crits += c.Crits;
                carriers[ck] = r;
            }
        }

        private static void CopyScope(MeterView.ScopeView from, MeterView.ScopeView to)
        {
            to.Total = from.Total;
            to.PeakDps = from.PeakDps;
            to.AvgDps = from.AvgDps;
            to.Duration = from.Duration;
            to.StageIndex = from.StageIndex;
            to.Sources.AddRange(from.Sources);
            to.Carriers.AddRange(from.Carriers);
        }
    }
}
