using System.Collections.Generic;

namespace DpsMeter.Tracking;

/// <summary>
/// Bounded newest-first log of received damage for the direction-flip list. Append-only ring,
/// newest at Head; the panel indexes backwards from the newest. Consecutive hits from the same
/// attacker and source merge into one <see cref="IncomingEvent"/>.
/// </summary>
public sealed class IncomingLog
{
    public const int Capacity = 128;

    // Seconds between two hits from the same attacker and source before they stop merging into
    // one row and start separate events.
    private const float CoalesceWindow = 4f;

    private readonly IncomingEvent[] _events = new IncomingEvent[Capacity];
    private int _count;
    private int _head; // next write index
    /// <summary>Next Id to assign. Ids survive the ring wrap and the network round-trip,
    /// so the client's popup row keeps its identity as the ring rotates.</summary>
    private uint _nextId = 1;
    public double Total;
    public int Count => _count;

    /// <summary>Id of the most recently assigned entry.</summary>
    public uint LatestId => _nextId - 1;

    /// <summary>
    /// Running totals per (attacker body, source key), keyed by <see cref="TotalKey"/>.
    /// </summary>
    public readonly Dictionary<long, SourceAgg> BySource = new(16);

    /// <summary>
    /// The attacker fills the high 32 bits and the source's raw bits the low 32; the uint cast
    /// stops a negative source from sign-extending over the attacker, so TotalKey(-1, 5) is
    /// 0xFFFFFFFF00000005.
    /// </summary>
    public static long TotalKey(int attackerBody, int sourceKey) => (long)attackerBody << 32 | (uint)sourceKey;
    public static int AttackerOf(long key) => (int)(key >> 32);
    public static int SourceOf(long key) => (int)(key & uint.MaxValue);

    /// <summary>N-th most recent entry; 0 = newest. Lets the detail view index without copying the whole ring.</summary>
    public IncomingEvent GetNewest(int offset) => _events[(_head - 1 - offset + 2 * Capacity) % Capacity];

    /// <summary>
    /// Records one damage occurrence, merging into the newest entry when it shares the
    /// same attacker and source and falls within <see cref="CoalesceWindow"/>.
    /// </summary>
    public void Add(int attackerBody, int sourceKey, float damage, float now, bool crit)
    {
        var totalKey = TotalKey(attackerBody, sourceKey);
        // A missing key starts from the default value.
        BySource.TryGetValue(totalKey, out var agg);
        agg.Damage += damage;
        agg.Hits++;
        if (crit) agg.Crits++;
        BySource[totalKey] = agg;

        Total += damage;

        if (_count > 0)
        {
            // Only the newest slot can merge, so a hit from any other source in between starts a
            // new row.
            int newest = (_head - 1 + Capacity) % Capacity;
            ref var slot = ref _events[newest];
            // The window is measured from the last merged hit, because Time moves forward on each
            // merge; hits every 3 s keep merging indefinitely.
            if (slot.AttackerBody == attackerBody && slot.SourceKey == sourceKey && now - slot.Time <= CoalesceWindow)
            {
                slot.Damage += damage;
                slot.Count += 1;
                slot.Time = now;
                slot.Crit |= crit;
                return;
            }
        }

        // Only new rows take an Id; merged hits keep the row's Id.
        _events[_head] = new IncomingEvent { Id = _nextId++, Time = now, AttackerBody = attackerBody,
            SourceKey = sourceKey, Damage = damage, Count = 1, Crit = crit };
        _head = (_head + 1) % Capacity;
        // Once full, each new row overwrites the oldest and the count stays at Capacity.
        if (_count < Capacity) _count++;
    }

    /// <summary>
    /// Copies the newest <paramref name="max"/> entries into <paramref name="into"/>,
    /// newest-first, by walking backwards — no whole-ring snapshot allocation.
    /// </summary>
    public void CopyNewest(List<IncomingEvent> into, int max)
    {
        into.Clear();
        // A max above the count is clipped; a zero or negative max leaves the list empty.
        int take = System.Math.Min(_count, max);
        for (int i = 0; i < take; i++)
            into.Add(GetNewest(i));
    }

    /// <summary>Apply one wire-received entry: overwrite the entry with the same Id, or append it
    /// as the newest.</summary>
    public void Merge(IncomingEvent e)
    {
        // Walks newest to oldest; Ids only decrease that way, so a smaller Id means no older match
        // exists.
        for (int i = 0; i < _count; i++)
        {
            int idx = (_head - 1 - i + 2 * Capacity) % Capacity;
            if (_events[idx].Id == e.Id) { _events[idx] = e; return; }
            if (_events[idx].Id < e.Id) { // walked past newer entries — stop searching
                break;
            }
        }
        // Append: overwrites the oldest entry once the ring is full.
        _events[_head] = e;
        _head = (_head + 1) % Capacity;
        if (_count < Capacity) _count++;
        // Keeps local Ids ahead of any Id received over the wire.
        if (e.Id >= _nextId) _nextId = e.Id + 1;
    }

    /// <summary>Resets the running totals only; the ring contents stay intact.</summary>
    public void ResetTotals()
    {
        Total = 0;
        BySource.Clear();
    }

    public void Clear()
    {
        // Ids restart at 1, unlike ResetTotals, which keeps the ring and its Ids.
        _count = 0;
        _head = 0;
        _nextId = 1;
        ResetTotals();
    }
}
