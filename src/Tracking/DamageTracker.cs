using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DpsMeter.Tracking;

/// <summary>
/// Central damage ledger: running totals per player per scope.
/// Records every server-side damage report from ANY attacker; per-player grouping and
/// attribution happen here, not at patch time.
/// </summary>
public sealed class DamageTracker
{
    /// <summary>Ally rows live in the negative key space starting here, one per minion body.</summary>
    private const int AlliesId = int.MinValue;
    /// <summary>
    /// Stamped on every ally row in RecordAlly and never set by GetOrCreateIn, which fills NetId
    /// only from a network user.
    /// </summary>
    public const uint AlliesNetId = uint.MaxValue;

    /// <summary>
    /// Player rows are keyed by the owning master's instance id; ally rows by AlliesId plus the
    /// minion's body index.
    /// </summary>
    private readonly Dictionary<int, PlayerStats> _players = new(8);
    /// <summary>
    /// Keyed by the victim master's instance id; only player masters get an entry.
    /// </summary>
    private readonly Dictionary<int, IncomingLog> _taken = new(8);
    /// <summary>
    /// Keyed by the cached label text, so every hit sharing a label cache key sums into one row.
    /// </summary>
    public readonly Dictionary<string, double> UnresolvedByInflictor = new(16);

    public IReadOnlyDictionary<int, PlayerStats> Players => _players;
    public IReadOnlyDictionary<int, IncomingLog> Taken => _taken;

    /// <summary>Total damage that entered the player ledger.</summary>
    public double TrackedTotal { get; private set; }

    /// <summary>Damage credited under an unattributed or generic-item key.</summary>
    public double UnattributedTotal { get; private set; }

    public void RegisterBossGroup(RoR2.BossGroup group)
    {
        // Unity's null check also rejects destroyed groups; the Contains test keeps each group
        // listed once.
        if (group == null || _activeBossGroups.Contains(group)) return;
        _activeBossGroups.Add(group);
    }

    public void UnregisterBossGroup(RoR2.BossGroup group)
    {
        if (group != null) _activeBossGroups.Remove(group);
    }

    private readonly List<RoR2.BossGroup> _activeBossGroups = new(4);

    /// <summary>
    /// Dead BossGroups are REMOVED, not skipped. A null-Unity entry that stays in the list keeps
    /// this true for the rest of the run.
    /// </summary>
    private static readonly System.Predicate<RoR2.BossGroup> IsGone = g => g == null;

    public bool HasActiveBossGroups
    {
        get
        {
            // Reading this property changes the list: destroyed groups compare equal to null under
            // Unity's operator and are pruned on every read.
            _activeBossGroups.RemoveAll(IsGone);
            return _activeBossGroups.Count > 0;
        }
    }

    /// <summary>
    /// True while a boss group is still alive, or while the current stage already holds
    /// teleporter-boss damage for some player.
    /// </summary>
    public bool IsEncounterContinuation()
    {
        if (HasActiveBossGroups) return true;

        var stage = RoR2.Stage.instance;
        if (stage == null) return false;

        // Compares against the live Stage object, so boss damage left over from an earlier stage
        // does not continue the encounter.
        foreach (var kv in _players)
        {
            var boss = kv.Value[DamageScope.TeleporterBoss];
            if (boss.Total > 0 && boss.Scene == stage) return true;
        }
        return false;
    }

    /// <summary>
    /// Records one completed instance of damage, on both the dealt and the taken side.
    /// </summary>
    public void Record(DamageReport report)
    {
        if (report == null) return;
        RecordDealt(report);
        RecordTaken(report);
    }

    /// <summary>
    /// Test-bench-only breadcrumb: the key the ledger assigned to the last claimed report, split by
    /// direction. Calls to <see cref="Note"/> compile to nothing unless TESTBENCH is defined.
    /// </summary>
    internal const int NotCounted = int.MinValue;

    [System.Diagnostics.Conditional("TESTBENCH")]
    private static void Note(bool taken, int key)
    {
        if (taken) LastTaken = key; else LastDealt = key;
    }

    internal static int LastDealt = NotCounted;
    internal static int LastTaken = NotCounted;

    // Received damage: the "where's this coming from" view.
    private void RecordTaken(DamageReport report)
    {
        var victim = report.victimMaster;
        if (victim == null) return;
        // Only player masters keep a taken log.
        if (victim.playerCharacterMasterController == null) return;
        float amount = report.damageDealt; // post-armour, post-block — what ACTUALLY landed
        // Fully blocked hits leave no trace: they neither count toward totals nor merge into a log
        // row.
        if (amount <= 0f) return;
        // The player's row carries the log to the view and the reports, even before it deals damage.
        GetOrCreateIn(_players, victim, victim.playerCharacterMasterController);

        var di = report.damageInfo;
        int attackerBody = (int)report.attackerBodyIndex;
        int sourceKey;
        // The second test keeps any negative dot index other than None out of the packed key.
        if (report.dotType != DotController.DotIndex.None && (int)report.dotType >= 0)
        {
            // DoT ticks are keyed by their dot index.
            sourceKey = SourceKey.Pack(SourceKind.Dot, (int)report.dotType);
        }
        else if (report.attacker == null)
        {
            // No body at all — an environment hazard.
            sourceKey = HazardKey(di);
        }
        else
        {
            // -1 means no projectile; catalog index 0 is a real projectile, hence the >= 0 test
            // below.
            int projCat = -1;
            if (di != null && di.inflictor != null)
            {
                var pc = di.inflictor.GetComponent<ProjectileController>();
                if (pc != null) projCat = pc.catalogIndex;
            }
            // Projectile hits are split from the attacker's direct hits, so one enemy can fill
            // several rows.
            sourceKey = projCat >= 0
                ? SourceKey.Pack(SourceKind.Projectile, projCat)
                : SourceKey.Pack(SourceKind.Attacker, attackerBody);
        }

        int victimId = victim.GetInstanceID();
        if (!_taken.TryGetValue(victimId, out var log))
        {
            log = new IncomingLog();
            _taken[victimId] = log;
        }
        log.Add(attackerBody, sourceKey, amount, Now(), di?.crit == true);
    }

    private const DamageType BoundsHazard = (DamageType)128;

    /// <summary>Environment keys, by the damage type's hazard bits, most specific first:
    /// void (1), bounds (2), anything else in the level (3).</summary>
    private static int HazardKey(DamageInfo? di)
    {
        var t = di != null ? di.damageType.damageType : DamageType.Generic;
        // Void is tested first, so a hit carrying both hazard bits is reported as void.
        if ((t & DamageType.VoidDeath) != 0) return SourceKey.Pack(SourceKind.Hazard, 1);
        if ((t & BoundsHazard) != 0) return SourceKey.Pack(SourceKind.Hazard, 2);
        return SourceKey.Pack(SourceKind.Hazard, 3);
    }

    /// <summary>
    /// An inflictor's name, cut at the first "(Clone)".
    /// </summary>
    internal static string? InflictorName(GameObject? g)
    {
        if (g == null) return null; // not "Unknown": the caller's fallback chain has one
        string n = g.name;
        int paren = n.IndexOf("(Clone)", StringComparison.Ordinal);
        // A name that starts with "(Clone)" is kept whole rather than cut to an empty string;
        // "Wisp(Clone)" gives "Wisp".
        return paren > 0 ? n[..paren] : n;
    }

    private void RecordDealt(DamageReport report)
    {
        // Minion hits go to the owning master; the player's own hits have no owner and fall back
        // to the attacker.
        var owner = report.attackerOwnerMaster ?? report.attackerMaster;
        var pcmc = owner != null ? owner.playerCharacterMasterController : null;

        float amount = report.damageDealt;
        if (amount <= 0f) return;

        int sourceKey;
        int attackerBody = -1;
        bool isMinion = false;
        // Brand fold: a hit with no player owner may still belong to the player whose brand marks
        // the victim; that damage is credited to the brand's item.
        if (pcmc == null)
        {
            owner = BranderOf(report);
            pcmc = owner != null ? owner.playerCharacterMasterController : null;
            // Still no player: the ally path decides whether the hit counts at all.
            if (pcmc == null) { RecordAlly(report, amount); return; }
            sourceKey = SourceKey.Pack(SourceKind.Item, (int)DLC4Content.Items.CausticPheromones.itemIndex);
        }
        else
        {
            // Same-team damage is not counted as dealt.
            if (report.victimTeamIndex == report.attackerTeamIndex) return;

            sourceKey = SourceResolver.Resolve(report);
            // True only for minion hits, whose owner master differs from the attacking master.
            isMinion = report.attackerOwnerMaster != null && report.attackerOwnerMaster != report.attackerMaster;
            attackerBody = (int)report.attackerBodyIndex;
            // The gummy flag sits in bit 16 of the fallback key: gummy body 37 packs as 37 | 65536
            // = 65573.
            if (isMinion)
            {
                // Ghosts are keyed to the item that spawns them; other minion damage that is not
                // from the owner's build gets a per-body fallback key, flagged for gummy clones.
                if (IsGhost(report.attackerMaster))
                    sourceKey = SourceKey.Pack(SourceKind.Item, (int)RoR2Content.Items.GhostOnKill.itemIndex);
                else if (!FromOwnersBuild(sourceKey))
                    sourceKey = SourceKey.Pack(SourceKind.Minion,
                        (int)report.attackerBodyIndex | (IsGummyClone(report.attackerMaster) ? SourceKey.GummyClone : 0));
            }
        }

        DamageScope scope = ClassifyScope(report);
        float now = Now();
        // owner is non-null here, because pcmc is only non-null when owner is.
        var stats = GetOrCreateIn(_players, owner!, pcmc);
        stats[scope].Add(sourceKey, amount, now, CurrentStage(),
            report.damageInfo?.crit == true,
            report.damageInfo?.inflictor,
            attackerBody, isMinion);
        // TrackedTotal covers every credited hit; UnattributedTotal below is a part of it, not an
        // addition.
        TrackedTotal += amount;

        var kind = SourceKey.KindOf(sourceKey);
        if (kind is SourceKind.Unattributed or SourceKind.GenericItem)
        {
            UnattributedTotal += amount;
            RecordUnresolved(report, amount);
        }
    }

    /// <summary>The marking player's master, or null when the victim carries no live brand, the
    /// attacker hit itself, or the brand belongs to the attacker's own team.</summary>
    private static CharacterMaster? BranderOf(DamageReport report)
    {
        var victim = report.victimBody;
        if (victim == null || report.attackerMaster == report.victimMaster) return null;
        if (!victim.HasBuff(DLC4Content.Buffs.MalignantAttractionActive)) return null;
        var marker = victim.GetComponent<MalignantAttractionMarker>();
        if (marker == null || marker.attackerTeamIndex == report.attackerTeamIndex) return null;
        return marker.attackerMaster;
    }

    /// <summary>
    /// The first two stack frames past the damage plumbing, for the unresolved diagnostic.
    /// </summary>
    internal static string Origin()
    {
        // Skipping 2 frames drops Origin and RecordUnresolved; file info is not requested.
        var fs = new StackTrace(2, false).GetFrames();
        if (fs == null) return string.Empty;
        var sb = new StringBuilder(64);
        int n = 0;
        foreach (var f in fs)
        {
            var t = f.GetMethod()?.DeclaringType;
            if (t == null || IsDamagePlumbing(t)) continue;
            sb.Append(n == 0 ? "  via " : " < ").Append(t.Name).Append('.').Append(f.GetMethod()!.Name);
            // At most two non-plumbing frames are reported.
            if (++n == 2) break;
        }
        return sb.ToString();
    }

    // An exclude-list on purpose: what it does not name identifies a damage site.
    private static bool IsDamagePlumbing(Type t)
    {
        // RoR2 types are not excluded by namespace, so the game's own damage plumbing is listed by
        // type below.
        string ns = t.Namespace ?? string.Empty;
        return ns.StartsWith("DpsMeter", StringComparison.Ordinal)
            || ns.StartsWith("MonoMod", StringComparison.Ordinal)
            || ns.StartsWith("System", StringComparison.Ordinal)
            || t == typeof(HealthComponent) || t == typeof(GlobalEventManager)
            || t == typeof(BlastAttack) || t == typeof(RoR2.OverlapAttack)
            || t == typeof(BulletAttack);
    }

    // Label cache, keyed over everything the label is built from.
    private readonly Dictionary<(int, int, ulong, ulong, int, float, uint), string> _labels = new(16);

    private void RecordUnresolved(DamageReport report, float amount)
    {
        var di = report.damageInfo;
        // Reports without a DamageInfo stay in UnattributedTotal but get no breakdown row.
        if (di == null) return;
        var inflictor = di.inflictor;
        bool described = Described(di);
        // DelayBlast.Detonate seeds a null-inflictor DamageInfo; the owning blast is recorded by name.
        var blast = inflictor == null ? DelayBlastScope.Current : null;
        // A blast is identified by its name's hash, so same-named blasts share a label; 0 when
        // there is neither inflictor nor blast.
        int id = inflictor != null ? inflictor.GetInstanceID()
            : blast != null ? StringComparer.Ordinal.GetHashCode(blast.name) : 0;
        // An inflictor that names itself keys only on id and color; otherwise the key holds every
        // field the label prints, with crit in bit 16 of the color.
        var key = !described
            ? (id, (int)di.damageColorIndex, 0UL, 0UL, 0, 0f, 0U)
            : (id, (int)di.damageColorIndex | (di.crit ? 1 << 16 : 0),
               (ulong)(uint)di.damageType.damageType, (ulong)(uint)di.damageType.damageTypeExtended,
               (int)di.damageType.damageSource, di.procCoefficient, di.procChainMask.mask);
        string detail;
        if (!_labels.TryGetValue(key, out detail))
        {
            // Origin is read once per key, so the call site of the first hit stands for all later
            // hits with that key.
            detail = BuildUnresolvedLabel(di, blast) + Origin();
            _labels[key] = detail;
        }
        // A missing label leaves acc at 0.
        UnresolvedByInflictor.TryGetValue(detail, out var acc);
        UnresolvedByInflictor[detail] = acc + amount;
    }

    /// <summary>True when the inflictor tells nothing on its own: it is missing or is the attacker itself,
    /// so the label has to describe the hit's fields instead.</summary>
    private static bool Described(DamageInfo di)
        => di.inflictor == null || ReferenceEquals(di.inflictor, di.attacker);

    private static string BuildUnresolvedLabel(DamageInfo di, GameObject? blast)
    {
        var inflictor = di.inflictor;
        if (!Described(di))
            return InflictorName(inflictor) + "  [" + di.damageColorIndex + "]";

        string head = inflictor != null ? InflictorName(inflictor) + " (self)" : "<null>";
        // Invariant culture keeps labels, and so their dictionary keys, identical across locales.
        string proc = di.procCoefficient.ToString("0.##", CultureInfo.InvariantCulture);
        string mask = di.procChainMask.mask.ToString(CultureInfo.InvariantCulture);
        string tail = (di.crit ? " crit" : "") + (blast != null ? " blast=" + InflictorName(blast) : "");
        return $"{head} [{di.damageColorIndex}] dt={di.damageType.damageType} src={di.damageType.damageSource}"
            + $" proc={proc} mask={mask} ext={di.damageType.damageTypeExtended}{tail}";
    }

    // Keys that already name something in the owner's own build.
    internal static bool FromOwnersBuild(int key)
    {
        var k = SourceKey.KindOf(key);
        // Minion damage under any other kind gets the per-body fallback key.
        return k is SourceKind.Item or SourceKind.Equipment or SourceKind.Dot;
    }

    private static bool IsGhost(CharacterMaster? master)
    {
        var inv = master != null ? master.inventory : null;
        return inv != null && RoR2Content.Items.Ghost != null
            && inv.GetItemCountEffective(RoR2Content.Items.Ghost) > 0;
    }

    private static bool IsGummyClone(CharacterMaster? master)
    {
        var inv = master != null ? master.inventory : null;
        return inv != null && DLC1Content.Items.GummyCloneIdentifier != null
            && inv.GetItemCountEffective(DLC1Content.Items.GummyCloneIdentifier) > 0;
    }

    // Player-team minions with no player owner get their own rows, one per body, in the
    // negative key space so they never collide with a real player's row.
    private void RecordAlly(DamageReport report, float amount)
    {
        if (report.attackerTeamIndex != TeamIndex.Player) return;
        if (report.victimTeamIndex == report.attackerTeamIndex) return;
        if (report.attackerBodyIndex == BodyIndex.None) return;
        int key = SourceKey.Pack(SourceKind.Minion, (int)report.attackerBodyIndex);
        // Row ids count up from int.MinValue: body 5 gets int.MinValue + 5.
        int id = AlliesId + (int)report.attackerBodyIndex;
        if (!_players.TryGetValue(id, out var stats))
        {
            stats = new PlayerStats { DisplayName = SourceNames.Label(key, null), NetId = AlliesNetId };
            _players[id] = stats;
        }
        stats[ClassifyScope(report)].Add(key, amount, Now(), CurrentStage(),
            report.damageInfo?.crit == true, report.damageInfo?.inflictor, -1, false);
        TrackedTotal += amount;
    }

    private static PlayerStats GetOrCreateIn(Dictionary<int, PlayerStats> map, CharacterMaster owner,
        PlayerCharacterMasterController pcmc)
    {
        int id = owner.GetInstanceID();
        if (!map.TryGetValue(id, out var stats))
        {
            stats = new PlayerStats { DisplayName = ResolveName(pcmc) };
            map[id] = stats;
        }
        else if (string.IsNullOrEmpty(stats.DisplayName))
        {
            stats.DisplayName = ResolveName(pcmc);
        }

        // The network user can be missing on the first hit, so NetId is retried on each hit until
        // it is nonzero.
        if (stats.NetId == 0u)
        {
            var user = pcmc.networkUser;
            if (user != null) stats.NetId = user.netId.Value;
        }
        return stats;
    }

    private static string ResolveName(PlayerCharacterMasterController? pcmc)
    {
        var user = pcmc != null ? pcmc.networkUser : null;
        return user != null && !string.IsNullOrEmpty(user.userName) ? user.userName : "Player";
    }

    private static DamageScope ClassifyScope(DamageReport report)
        => report.victimIsBoss ? DamageScope.TeleporterBoss : DamageScope.Mobs;

    public static int CurrentStage()
    {
        var run = Run.instance;
        // Stage numbers are 1-based: no clears gives 1; 0 when there is no run.
        return run != null ? run.stageClearCount + 1 : 0;
    }

    private static float Now()
    {
        var run = Run.instance;
        // The log's 4-second coalescing window compares these timestamps.
        return run != null ? run.GetRunStopwatch() : Time.time;
    }

    public void ResetScope(DamageScope scope)
    {
        // Only player and ally rows; the taken logs are left untouched.
        foreach (var kv in _players) kv.Value[scope].Reset();
    }

    public void ResetTakenTotals()
    {
        foreach (var kv in _taken) kv.Value.ResetTotals();
    }

    public void ResetAll()
    {
        // Keeps the row objects with their names and NetIds; Clear below drops the rows
        // themselves.
        foreach (var kv in _players) kv.Value.ResetAll();
        foreach (var kv in _taken) kv.Value.Clear();
        ResetDiagnostics();
    }

    public void Clear()
    {
        _players.Clear();
        _taken.Clear();
        // ResetAll leaves the boss-group list alone; only Clear empties it.
        _activeBossGroups.Clear();
        ResetDiagnostics();
    }

    private void ResetDiagnostics()
    {
        TrackedTotal = 0;
        UnattributedTotal = 0;
        UnresolvedByInflictor.Clear();
        // Cleared with UnresolvedByInflictor so cached labels cannot outlive their rows.
        _labels.Clear();
    }
}

/// <summary>The DelayBlast currently detonating, so its null-inflictor damage can be named.</summary>
[HarmonyPatch(typeof(RoR2.DelayBlast), "Detonate")]
internal static class DelayBlastScope
{
    public static GameObject? Current;

    private static void Prefix(RoR2.DelayBlast __instance, out GameObject? __state)
    {
        // The outer value is saved so a nested detonation restores it; the finalizer also runs
        // when Detonate throws.
        __state = Current;
        Current = __instance.gameObject;
    }

    private static void Finalizer(GameObject? __state) => Current = __state;
}
