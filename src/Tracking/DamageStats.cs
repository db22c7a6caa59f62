/*
 * Keeps running damage totals for one player, split into two scopes that are reached through
 * PlayerStats by DamageScope. Each ScopeStats.Add call updates the total, a per-source aggregate
 * and, for sources from the owner's build that name a carrier, a per-carrier aggregate. It then
 * feeds a rolling window and moves the first and last hit times. SamplePeak reads that window to
 * raise Peak, and AverageDps divides Total by the first-to-last span. Reset clears everything in
 * place.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// A value type, so callers read a copy out of the dictionary, change it and must store it
    /// back; a missing key reads as all zeros.
    /// </summary>
    public struct SourceAgg
    {
        public double Damage;
        public int Hits;
        public int Crits;
        public double BiggestHit;
        public string BiggestFrom;

        /// <summary>
        /// Zero hits give 0 instead of dividing by zero; 300 damage over 4 hits gives 75.
        /// </summary>
        public double AverageHit => Hits > 0 ? Damage / Hits : 0;
        /// <summary>
        /// A percentage from 0 to 100; 3 crits in 12 hits gives 25.
        /// </summary>
        public double CritRate => Hits > 0 ? (Crits / (double)Hits) * 100.0 : 0;
    }

    public sealed class ScopeStats
    {
        /// <summary>
        /// Read only by the Window field initializer, so a change affects only ScopeStats created
        /// afterwards.
        /// </summary>
        public static float WindowSeconds = 5f;

        public double Total;
        public double Peak;

        public int StageIndex;
        /// Identity of the scene these totals belong to.
        public RoR2.Stage Scene;

        /// <summary>
        /// -1 means no hit since construction or Reset; Add, ActiveDuration and AverageDps all test
        /// for it.
        /// </summary>
        public float FirstHitTime = -1f;

        /// When damage last landed. Ends the active window for DPS.
        public float LastHitTime;

        /// Time between the first and the last hit.
        public double ActiveDuration => FirstHitTime < 0 ? 0 : LastHitTime - FirstHitTime;

        public readonly Dictionary<int, SourceAgg> BySource = new Dictionary<int, SourceAgg>(32);

        /// Damage per source and carrier body, for sources from the owner's build.
        public readonly Dictionary<long, CarrierAgg> ByCarrier = new Dictionary<long, CarrierAgg>(32);

        /// <summary>
        /// Source goes in the high 32 bits and body in the low 32; the uint cast stops a negative
        /// body from sign-extending over the source bits. Source 3 and body 7 give
        /// 0x0000000300000007.
        /// </summary>
        public static long CarrierKey(int sourceKey, int body) => ((long)sourceKey << 32) | (uint)body;
        public static int CarrierSource(long k) => (int)(k >> 32);
        /// <summary>
        /// Masking and then casting to int restores a negative body value.
        /// </summary>
        public static int CarrierBody(long k) => (int)(k & 0xffffffff);

        public readonly RollingWindow Window = new RollingWindow(WindowSeconds, 50);

        public void Add(int key, float amount, float now, int stage, bool crit,
            UnityEngine.GameObject inflictor = null, int carrier = -1, bool minion = false)
        {
            // Stage and scene are captured only on the first hit, before FirstHitTime is set at
            // the end of this method.
            if (FirstHitTime < 0) { StageIndex = stage; Scene = RoR2.Stage.instance; }
            Total += amount;

            BySource.TryGetValue(key, out var agg);
            agg.Damage += amount;
            agg.Hits++;
            if (crit) agg.Crits++;
            // A strictly larger hit is required, so a tie keeps the earlier hit's inflictor name.
            if (amount > agg.BiggestHit)
            {
                agg.BiggestHit = amount;
                agg.BiggestFrom = DamageTracker.InflictorName(inflictor);
            }
            // Writes the modified copy back; without this the update is lost.
            BySource[key] = agg;

            // The default carrier of -1 skips the carrier breakdown.
            if (carrier >= 0 && DamageTracker.FromOwnersBuild(key))
            {
                long ck = CarrierKey(key, carrier);
                ByCarrier.TryGetValue(ck, out var ca);
                ca.Damage += amount;
                ca.Hits++;
                if (crit) ca.Crits++;
                // Once any hit is flagged as a minion hit, the flag stays set until Reset.
                ca.Minion |= minion;
                ByCarrier[ck] = ca;
            }

            Window.Add(now, amount);

            // On the first hit both times are equal, so ActiveDuration is 0.
            if (FirstHitTime < 0) FirstHitTime = now;
            LastHitTime = now;
        }

        /// <summary>
        /// Peak only rises between resets, so it holds the highest windowed rate seen at the times
        /// this is called.
        /// </summary>
        public void SamplePeak(float now)
        {
            double current = Window.PerSecond(now);
            if (current > Peak) Peak = current;
        }

        /// Throws the totals away but keeps the object, so columns holding a
        /// reference stay valid across a run reset.
        public void Reset()
        {
            Total = 0;
            Peak = 0;
            StageIndex = 0;
            Scene = null;
            FirstHitTime = -1f;
            LastHitTime = 0f;
            BySource.Clear();
            ByCarrier.Clear();
            Window.Reset();
        }

        public double AverageDps
        {
            get
            {
                if (FirstHitTime < 0) return 0;
                double elapsed = LastHitTime - FirstHitTime;
                // Spans of 0.25 s or less report 0, because 1000 damage over 0.1 s would otherwise
                // read as 10000 DPS.
                return elapsed > 0.25 ? Total / elapsed : 0;
            }
        }
    }

    public sealed class PlayerStats
    {
        public string DisplayName;
        public uint NetId;

        /// Indexed by DamageScope: Mobs, then Boss.
        public readonly ScopeStats[] Scopes =
        {
            new ScopeStats(),
            new ScopeStats(),
        };

        /// <summary>
        /// Casts the enum straight to an array index, so a value past the two slots throws.
        /// </summary>
        public ScopeStats this[DamageScope s] => Scopes[(int)s];

        public void ResetAll()
        {
            foreach (var s in Scopes) s.Reset();
        }
    }
}
