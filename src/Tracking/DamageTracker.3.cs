using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// A per-(player, source) accumulator. Per-hit detail deliberately does not exist:
    /// an epidemic overlay runs 15+ DoTs ticking at several hundred Hz, and nobody reads
    /// individual hits at that rate. Aggregates cover every boss.
    /// </summary>
    public struct SourceAgg
    {
        public double Damage;
        public int Hits;
        public int Crits;

        /// <summary>0-100.</summary>
        public double CritRate => Hits <= 0 ? 0 : Crits / (double)Hits * 100.0;

        public double AverageHit => Hits <= 0 ? 0 : Damage / Hits;
    }

    public sealed class ScopeStats
    {
        /// <summary>
        /// A deliberately short window bounds rolling-DPS cost to a handful of entries per scope and
        /// keeps the meter responsive. Bosses that go <c>WindowSeconds</c> without being hit
        /// visually decay to 0 even though <see cref="Total"/> is unchanged; <see cref="Peak"/>
        /// covers that gap.
        /// </summary>
        public static float WindowSeconds = 5f;

        public readonly Dictionary<int, SourceAgg> BySource = new(32);
        /// <summary>
        /// Reads WindowSeconds only at construction; later changes to the static affect new
        /// ScopeStats only.
        /// </summary>
        public readonly RollingWindow Window = new(WindowSeconds, 50);

        public float FirstHitTime = -1f;
        public double Total;

        /// <summary>
        /// Highest rolling per-second rate sampled for this scope. The live rolling window
        /// resets to zero when a boss pauses for more than <c>WindowSeconds</c>; this figure does not.
        /// </summary>
        public double Peak;

        /// <summary>Game stage at which the first hit landed.</summary>
        public int StageIndex;

        public RoR2.Stage Scene;

        /// <summary>
        /// Run-timer timestamp of the most recent hit (seconds). With FirstHitTime this bounds
        /// the span damage actually landed over, in run time.
        /// </summary>
        public float LastHitTime;

        public void Add(int key, float amount, float now, int stage, bool crit)
        {
            // Stage and scene are captured on the first hit only. FirstHitTime itself is set after
            // the window update, at the end of Add.
            if (FirstHitTime < 0f)
            {
                StageIndex = stage;
                Scene = Stage.instance;
            }

            Total += amount;
            // SourceAgg is a struct, so the modified copy must be written back to the dictionary.
            var agg = BySource.TryGetValue(key, out var existing) ? existing : default;
            agg.Damage += amount;
            agg.Hits++;
            if (crit) agg.Crits++;
            BySource[key] = agg;

            Window.Add(now, amount);

            if (FirstHitTime < 0f) FirstHitTime = now;
            LastHitTime = now;
        }

        /// <summary>
        /// Samples the live rolling rate into <see cref="Peak"/>.
        /// </summary>
        public void SamplePeak(float now)
        {
            var current = Window.PerSecond(now);
            if (current > Peak) Peak = current;
        }

        /// <summary>
        /// Run time between this scope's first and last hit, 0 until it has been active.
        /// </summary>
        public double ActiveDuration => FirstHitTime < 0f ? 0 : LastHitTime - FirstHitTime;

        public void Reset()
        {
            Total = 0; Peak = 0; StageIndex = 0; Scene = null; FirstHitTime = -1f; LastHitTime = 0;
            BySource.Clear();
            Window.Reset();
        }

        /// <summary>
        /// Straight average DPS over damaging time only: <see cref="Total"/> over the span between
        /// the first and last hit. Spans of a quarter second or less report 0.
        /// </summary>
        public double AverageDps
        {
            get
            {
                if (FirstHitTime < 0f) return 0;
                var span = LastHitTime - FirstHitTime;
                // Example: 1200 damage over 4 s of first-to-last hit gives 300; a single hit has
                // span 0 and reports 0.
                return span > 0.25 ? Total / span : 0;
            }
        }
    }

    public sealed class PlayerStats
    {
        public string DisplayName;
        public uint NetId;
        /// <summary>
        /// Indexed by the DamageScope integer value, so the enum must map Mobs and TeleporterBoss
        /// to 0 and 1.
        /// </summary>
        public readonly ScopeStats[] Scopes = [new ScopeStats(), new ScopeStats()];

        public ScopeStats this[DamageScope s] => Scopes[(int)s];

        public void ResetAll()
        {
            foreach (var s in Scopes) s.Reset();
        }
    }

    public sealed class DamageTracker
    {
        readonly Dictionary<int, PlayerStats> _players = new(8);
        readonly Dictionary<int, IncomingLog> _taken = new(8);

        public IReadOnlyDictionary<int, PlayerStats> Players => _players;
        public IReadOnlyDictionary<int, IncomingLog> Taken => _taken;

        public readonly Dictionary<string, double> UnresolvedByInflictor = new(16);

        // Labels for distinct unresolved sources, built on first sight only.
        readonly Dictionary<(int, int, ulong, ulong, int, float, uint), string> _labels = new(16);

        /// <summary>
        /// Damage recorded as dealt by a participant, attributed or not.
        /// </summary>
        public double TrackedTotal { get; private set; }

        /// <summary>
        /// Damage that reached a participant recorded as <c>SourceKind.Unresolved</c> or
        /// <c>SourceKind.GenericItem</c>.
        /// </summary>
        public double UnattributedTotal { get; private set; }

        readonly List<BossGroup> _activeBossGroups = new(4);

        static readonly Predicate<BossGroup> IsGone = g => g == null;

        /// <summary>
        /// Prunes destroyed boss groups, then reports whether a live one remains.
        /// </summary>
        public bool HasActiveBossGroups
        {
            get
            {
                // Destroyed Unity objects compare equal to null, so this drops groups destroyed
                // without an unregister call.
                _activeBossGroups.RemoveAll(IsGone);
                return _activeBossGroups.Count > 0;
            }
        }

        public void RegisterBossGroup(BossGroup group)
        {
            if (group == null || _activeBossGroups.Contains(group)) return;
            _activeBossGroups.Add(group);
        }

        public void UnregisterBossGroup(BossGroup group)
        {
            if (group != null) _activeBossGroups.Remove(group);
        }

        /// <summary>
        /// Whether the current silence continues a boss encounter rather than ending one: a boss
        /// group is still alive, or some player already dealt boss damage on the current stage.
        /// </summary>
        public bool IsEncounterContinuation()
        {
            if (HasActiveBossGroups)
            {
                return true;
            }

            Stage stage = RoR2.Stage.instance;
            if (stage == null)
            {
                return false;
            }

            foreach (var pair in _players)
            {
                ScopeStats scope = pair.Value[DamageScope.TeleporterBoss];
                // Scene must be the current Stage instance, so boss damage from an earlier stage
                // does not extend an encounter.
                if (scope.Total > 0 && scope.Scene == stage)
                {
                    return true;
                }
            }

            return false;
        }

        public void Record(DamageReport report)
        {
            if (report == null) return;

            // Dealt runs before taken. The two paths are independent, so one report can feed both.
            RecordDealt(report);
            RecordTaken(report);
        }

        void RecordTaken(DamageReport report)
        {
            var victim = report.victimMaster;
            if (victim == null) return;

            // Only players: the incoming view exists to find the hit that ruined a survivor.
            if (victim.playerCharacterMasterController == null) return;

            // Friendly fire and self-damage are skipped for the incoming log.
            if (report.victimTeamIndex == report.attackerTeamIndex) return;

            var amount = report.damageDealt;
            if (amount <= 0f) return;

            var info = report.damageInfo;
            var attackerBody = (int)report.attackerBodyIndex;
            int sourceKey;

            // DoT ticks are keyed by DoT type ahead of any projectile inflictor.
            if (report.dotType != DotController.DotIndex.None && (int)report.dotType >= 0)
            {
                sourceKey = SourceKey.Pack(SourceKind.Dot, (int)report.dotType);
            }
            else
            {
                int catalog = -1;
                if (info != null && info.inflictor != null)
                {
                    var proj = info.inflictor.GetComponent<ProjectileController>();
                    if (proj != null) catalog = proj.catalogIndex;
                }

                sourceKey = catalog >= 0
                    ? SourceKey.Pack(SourceKind.Projectile, catalog)
                    : SourceKey.Pack(SourceKind.Attacker, attackerBody);
            }

            var victimId = victim.GetInstanceID();
            if (!_taken.TryGetValue(victimId, out var log))
            {
                log = new IncomingLog();
                _taken[victimId] = log;
            }

            log.Add(attackerBody, sourceKey, amount, Now(), info != null && info.crit);
        }

        void RecordDealt(DamageReport report)
        {
            // The owner master comes first, so a minion's hits credit its player.
            var master = report.attackerOwnerMaster ?? report.attackerMaster;
            var pcmc = master != null ? master.playerCharacterMasterController : null;

            var amount = report.damageDealt;
            if (amount <= 0f) return;

            int key;

            // No player attacker: credit the participant whose brander marker sits on the victim,
            // as Caustic Pheromones damage. Anything else without a player attacker is dropped.
            if (pcmc == null)
            {
                // With no player attacker, the hit is credited to the player who branded the
                // victim.
                master = BranderOf(report);
                pcmc = master != null ? master.playerCharacterMasterController : null;
                if (pcmc == null)
                    return;
                // Brander credit always uses the Caustic Pheromones item key, whatever actually
                // dealt the hit.
                key = SourceKey.Pack(SourceKind.Item, (int)DLC4Content.Items.CausticPheromones.itemIndex);
            }
            else
            {
                if (report.victimTeamIndex == report.attackerTeamIndex)
                {
                    return;
                }

                key = SourceResolver.Resolve(report);

                // Minion damage (turrets, drones, ally sentries) is routed to the owner's player and
                // keyed by the minion's body. The inequality against attackerMaster separates a
                // minion from its owner, whose own hits keep their resolved source.
                if (report.attackerOwnerMaster != null && report.attackerOwnerMaster != report.attackerMaster)
                {
                    key = SourceKey.Pack(SourceKind.Minion, (int)report.attackerBodyIndex);
                }
            }

            var scope = ClassifyScope(report);
            var now = Now();

            // The player is looked up by the master's instance id, so a new master object gets a
            // new entry.
            GetOrCreateIn(_players, master, pcmc)[scope].Add(key, amount, now, CurrentStage(), report.damageInfo != null && report.damageInfo.crit);

            TrackedTotal += amount;

            var kind = SourceKey.KindOf(key);
            if (kind == SourceKind.Unresolved || kind == SourceKind.GenericItem)
            {
                UnattributedTotal += amount;
                RecordUnresolved(report, amount);
            }
        }

        /// <summary>
        /// The master holding the brander marker on the victim, or null unless the attacker is not
        /// the victim, the victim carries the Malignant Attraction buff, and the marker belongs to
        /// a different team than the report's attacker.
        /// </summary>
        static CharacterMaster BranderOf(DamageReport report)
        {
            var victim = report.victimBody;
            if (victim == null || report.attackerMaster == report.victimMaster)
            {
                return null;
            }

            if (!victim.HasBuff(DLC4Content.Buffs.MalignantAttractionActive))
            {
                return null;
            }

            var marker = victim.GetComponent<MalignantAttractionMarker>();
            // A marker whose team matches the attacker's is ignored, so the branding team is not
            // credited twice.
            if (marker == null || marker.attackerTeamIndex == report.attackerTeamIndex)
            {
                return null;
            }

            return marker.attackerMaster;
        }

        /// <summary>
        /// Up to two callers outside the damage plumbing, or "" when the walk finds none.
        /// Namespace-based rather than type-list-based, so an unrecognized modded class still
        /// names itself.
        /// </summary>
        static string Origin()
        {
            // Skips this frame and its caller. Reflection stack walks are costly, so Origin runs
            // once per distinct label key, not per hit.
            var frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
            if (frames == null) return string.Empty;

            var sb = new System.Text.StringBuilder(64);
            int shown = 0;
            foreach (var frame in frames)
            {
                var type = frame.GetMethod()?.DeclaringType;
                if (type == null || IsDamagePlumbing(type)) continue;

                sb.Append(shown == 0 ? "  via " : " < ");
                sb.Append(type.Name);
                sb.Append('.');
                sb.Append(frame.GetMethod().Name);

                if (++shown == 2) break;
            }

            return sb.ToString();
        }

        static bool IsDamagePlumbing(Type t)
        {
            var ns = t.Namespace ?? string.Empty;
            // Namespace prefixes are ordinal, so names such as "SystemX" also count as plumbing.
            return ns.StartsWith("DpsMeter", StringComparison.Ordinal)
                || ns.StartsWith("MonoMod", StringComparison.Ordinal)
                || ns.StartsWith("System", StringComparison.Ordinal)
                || t == typeof(HealthComponent)
                || t == typeof(GlobalEventManager) || t == typeof(BlastAttack)
                || t == typeof(OverlapAttack) || t == typeof(BulletAttack);
        }

        /// <summary>
        /// Sums damage the attribution path cannot place under a label for its source. The label
        /// is built once per distinct key, at record time, because the inflictor is gone by the
        /// time anyone reads the report.
        /// </summary>
        void RecordUnresolved(DamageReport report, float amount)
        {
            var di = report.damageInfo;
            if (di == null) return;

            var go = di.inflictor;
            // Zeroed tuple slots pad the inflictor shape out to the same seven-field key type.
            var key = go != null
                ? (go.GetInstanceID(), (int)di.damageColorIndex, 0UL, 0UL, 0, 0f, 0u)
                : ((int.MinValue | (int)di.damageColorIndex | (di.crit ? 0x1_0000 : 0)),
                   unchecked((int)di.damageType.damageType), (ulong)di.damageType.damageTypeExtended,
                   0UL, (int)di.damageType.damageSource, di.procCoefficient, di.procChainMask.mask);

            if (!_labels.TryGetValue(key, out var label))
            {
                // The first hit's call stack names the label for every later hit with the same
                // key.
                label = BuildUnresolvedLabel(di) + Origin();
                _labels[key] = label;
            }

            UnresolvedByInflictor.TryGetValue(label, out var seen);
            UnresolvedByInflictor[label] = seen + amount;
        }

        static string BuildUnresolvedLabel(DamageInfo di)
        {
            var go = di.inflictor;
            if (go == null)
            {
                return "<null> [" + di.damageColorIndex + "]" +
                       " dt=" + di.damageType.damageType +
                       " src=" + di.damageType.damageSource +
                       " proc=" + di.procCoefficient.ToString("0.##", CultureInfo.InvariantCulture) +
                       " mask=" + di.procChainMask.mask.ToString(CultureInfo.InvariantCulture) +
                       " ext=" + di.damageType.damageTypeExtended +
                       (di.crit ? " crit" : "");
            }

            var name = go.name;
            // Only a "(Clone)" suffix after the first character is cut; a name made of just
            // "(Clone)" stays whole.
            var cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut > 0) name = name.Substring(0, cut);
            return name + "  [" + di.damageColorIndex + "]";
        }

        static PlayerStats GetOrCreateIn(
            Dictionary<int, PlayerStats> map,
            CharacterMaster owner,
            PlayerCharacterMasterController pcmc)
        {
            // Assumes owner and pcmc are non-null; both callers check them first.
            var id = owner.GetInstanceID();
            if (!map.TryGetValue(id, out var stats))
            {
                // Named straight off the reporter, which is already in hand.
                stats = new PlayerStats { DisplayName = ResolveName(pcmc) };
                map[id] = stats;
            }
            else if (string.IsNullOrEmpty(stats.DisplayName))
            {
                stats.DisplayName = ResolveName(pcmc);
            }

            // 0 means not yet known, so it is retried on each hit until a network user appears.
            if (stats.NetId == 0)
            {
                var net = pcmc.networkUser;
                if (net != null) stats.NetId = net.netId.Value;
            }

            return stats;
        }

        static string ResolveName(PlayerCharacterMasterController pcmc)
        {
            var net = pcmc != null ? pcmc.networkUser : null;
            return net != null && !string.IsNullOrEmpty(net.userName) ? net.userName : "Player";
        }

        /// <summary>
        /// Mobs vs Boss. Uses the game's own boss flag on the damage report rather than
        /// maintaining a boss list ourselves. Any boss counts, not only inside a teleporter event.
        /// </summary>
        static DamageScope ClassifyScope(DamageReport report)
        {
            // Written as == true so that a null nullable flag counts as Mobs.
            if (!(report.victimIsBoss == true)) return DamageScope.Mobs;

            return DamageScope.TeleporterBoss;
        }

        public static int CurrentStage()
        {
            var run = RoR2.Run.instance;
            // A run on its first stage, with no stages cleared, reports stage 1; 0 means no run.
            return run != null ? run.stageClearCount + 1 : 0;
        }

        static float Now()
        {
            var run = RoR2.Run.instance;
            // Run time stops while the game is paused, so paused time never spreads DPS out.
            // Without a run it falls back to Unity's time.
            return run != null ? run.GetRunStopwatch() : UnityEngine.Time.time;
        }

        public void ResetScope(DamageScope scope)
        {
            foreach (var pair in _players)
            {
                pair.Value[scope].Reset();
            }
        }

        /// <summary>
        /// Clears the incoming totals only; the incoming event rings are kept.
        /// </summary>
        public void ResetTakenTotals()
        {
            foreach (var pair in _taken)
            {
                pair.Value.ResetTotals();
            }
        }

        /// <summary>
        /// Clears damage totals and records without forgetting participants. Used at encounter
        /// boundaries so the names survive but the numbers do not.
        /// </summary>
        public void ResetAll()
        {
            foreach (var pair in _players)
            {
                pair.Value.ResetAll();
            }

            foreach (var pair in _taken)
            {
                pair.Value.Clear();
            }

            ResetDiagnostics();
        }

        public void Clear()
        {
            _players.Clear();
            _taken.Clear();
            // Clear also forgets participants and boss groups, unlike ResetAll.
            _activeBossGroups.Clear();
            ResetDiagnostics();
        }

        void ResetDiagnostics()
        {
            TrackedTotal = 0;
            UnattributedTotal = 0;
            UnresolvedByInflictor.Clear();
            _labels.Clear();
        }
    }

    /// <summary>
    /// The delay-blast object whose <c>Detonate</c> is currently running, or null.
    /// </summary>
    [HarmonyPatch(typeof(DelayBlast), "Detonate")]
    static class DelayBlastScope
    {
        public static GameObject Current;

        /// <summary>The previous value, so nested detonations unwind correctly.</summary>
        static void Prefix(DelayBlast __instance, out GameObject __state)
        {
            __state = Current;
            // State is saved per call, and the Finalizer restores it even if Detonate throws.
            Current = __instance.gameObject;
        }

        static void Finalizer(GameObject __state) => Current = __state;
    }
}
