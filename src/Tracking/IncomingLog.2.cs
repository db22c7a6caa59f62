using System.Collections.Generic;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// A ring of 128 events per victim. Repeated hits from the same attacker and source within
    /// a few seconds of each other are folded into one event, so a full log spans minutes
    /// rather than milliseconds.
    /// </summary>
    public sealed class IncomingLog
    {
        const float CoalesceWindow = 4f;

        /// <summary>Size of the ring.</summary>
        public const int Capacity = 128;

        // 32 bits each, so the pair packs into a long key. Distinct pairs are bounded by
        // attackers × sources, which is bounded by content, not by how fast anything fires.
        public static long TotalKey(int attackerBody, int sourceKey) => ((long)attackerBody << 32) | (uint)sourceKey;
        public static int AttackerOf(long key) => (int)(key >> 32);
        /// <summary>
        /// Cast back to int, so negative source keys round-trip.
        /// </summary>
        public static int SourceOf(long key) => (int)(key & 0xFFFFFFFFL);

        readonly IncomingEvent[] _events = new IncomingEvent[Capacity];
        int _count, _head;
        uint _nextId = 1;

        public int Count => _count;
        public uint LatestId => _nextId - 1;

        /// <summary>
        /// Totals per attacker and source, kept apart from the ring so they cover more than the
        /// ring's span.
        /// </summary>
        public readonly Dictionary<long, SourceAgg> BySource = new(16);
        public double Total;

        /// <summary>0 is the newest event.</summary>
        public IncomingEvent GetNewest(int offset)
        {
            // Adding 2*Capacity keeps the modulus non-negative for offsets up to Capacity. Offsets
            // past _count return stale or default slots.
            var slot = (_head - 1 - offset + 2 * Capacity) % Capacity;
            return _events[slot];
        }

        public void Add(int attackerBody, int sourceKey, float damage, float now, bool crit)
        {
            var key = TotalKey(attackerBody, sourceKey);
            BySource.TryGetValue(key, out var agg);
            agg.Damage += damage;
            agg.Hits++;
            if (crit) agg.Crits++;
            BySource[key] = agg;
            Total += damage;

            if (_count > 0)
            {
                // Only the newest event is folded into, so hits from two alternating attackers
                // each start new events.
                var last = (_head - 1 + Capacity) % Capacity;
                ref var e = ref _events[last];
                if (e.AttackerBody == attackerBody && e.SourceKey == sourceKey &&
                    now - e.Time <= CoalesceWindow)
                {
                    e.Damage += damage;
                    e.Count++;
                    // The time slides forward with each folded hit, so steady fire every 3 s keeps
                    // extending one event indefinitely.
                    e.Time = now;
                    e.Crit |= crit;
                    return;
                }
            }

            _events[_head] = new IncomingEvent
            {
                Id = _nextId++,
                Time = now,
                AttackerBody = attackerBody,
                SourceKey = sourceKey,
                Damage = damage,
                Count = 1,
                Crit = crit
            };
            _head = (_head + 1) % Capacity;
            // When full, the write at _head overwrites the oldest event.
            if (_count < Capacity) _count++;
        }

        /// <summary>
        /// Newest-first copy of up to <paramref name="max"/> events.
        /// </summary>
        public void CopyNewest(List<IncomingEvent> into, int max)
        {
            into.Clear();
            var take = _count < max ? _count : max;
            for (var i = 0; i < take; i++) into.Add(GetNewest(i));
        }

        /// <summary>
        /// Replaces the event with the same id if it is still in the ring, otherwise appends it.
        /// </summary>
        public void Merge(IncomingEvent e)
        {
            for (var i = 0; i < _count; i++)
            {
                var slot = (_head - 1 - i + Capacity) % Capacity;
                if (_events[slot].Id == e.Id)
                {
                    _events[slot] = e;
                    return;
                }
                // The scan assumes ids fall from newest to oldest, and stops at the first older
                // id.
                if (_events[slot].Id < e.Id)
                {
                    break;
                }
            }

            // An appended event becomes the newest even if its id is older, which can break the
            // descending order the scan above relies on.
            _events[_head] = e;
            _head = (_head + 1) % Capacity;
            if (_count < Capacity) _count++;
            // Keeps the next local id above any merged id, so ids stay unique.
            if (e.Id >= _nextId) _nextId = e.Id + 1;
        }

        public void ResetTotals()
        {
            Total = 0;
            BySource.Clear();
        }

        public void Clear()
        {
            _count = 0;
            _head = 0;
            _nextId = 1;
            ResetTotals();
        }
    }
}
