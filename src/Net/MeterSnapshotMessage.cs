/*
 * Defines the byte layout of the meter messages and the pooled view objects they are read into.
 * Every message starts with a Kind byte and a Protocol byte. A hello stops there, while a snapshot
 * goes on with a boss flag and up to 16 player records. Each player record carries two scopes of
 * totals and source rows, recent incoming events, and the per-attacker taken breakdown, each list
 * preceded by a one-byte count. Deserialize reads fields in exactly the order Serialize writes
 * them, so any layout change must touch both and bump Protocol.
 */
using System.Collections.Generic;
using DpsMeter.Tracking;
using UnityEngine.Networking;

namespace DpsMeter.Net
{
    /// <summary>
    /// Value-only snapshot wire format. Bumping <see cref="Protocol"/> makes builds
    /// with a different wire layout ignore each other's snapshots.
    /// </summary>
    public sealed class MeterSnapshotMessage : MessageBase
    {
        /// <summary>
        /// The counts go on the wire as single bytes, so each cap must stay at or below 255.
        /// </summary>
        public const int MaxPlayers = 16;
        public const int MaxSources = 24;
        public const int MaxTaken = 16;

        /// <summary>
        /// Defaults to a snapshot, so a message built for sending only needs Kind changed for a
        /// hello.
        /// </summary>
        public byte Kind = KindSnapshot;

        /// <summary>
        /// Set by Deserialize only; true means the remaining bytes were not read.
        /// </summary>
        public bool ProtocolMismatch;

        /// <summary>Number of scopes written per player.</summary>
        private const int ScopeCount = 2;

        /// <summary>Receive target, filled by <see cref="Deserialize"/>.</summary>
        public MeterView View;

        /// <summary>View written by <see cref="Serialize"/>.</summary>
        public MeterView Source;

        public const byte KindHello = 0;
        public const byte KindSnapshot = 1;
        public const byte Protocol = 4;

        /// <summary>
        /// Fields are written in a fixed order with no tags or lengths beyond the list counts, so
        /// the reader relies on the order alone.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Kind);
            writer.Write(Protocol);
            // A hello carries just the two header bytes.
            if (Kind != KindSnapshot) return;

            MeterView src = Source;
            // A null Source is written as a valid empty snapshot: a zero boss flag and zero
            // players.
            int players = src == null ? 0 : src.Players.Count;
            if (players > MaxPlayers) players = MaxPlayers;

            // The boss flag travels as a byte, 1 or 0.
            writer.Write((byte)(src != null && src.BossEncounterActive ? 1 : 0));
            writer.Write((byte)players);
            for (int i = 0; i < players; i++)
            {
                MeterView.PlayerView pv = src.Players[i];
                writer.Write(pv.NetId);

                for (int s = 0; s < ScopeCount; s++)
                {
                    MeterView.ScopeView sv = pv.Scopes[s];
                    writer.Write(sv.Total);
                    writer.Write(sv.Dps);
                    writer.Write(sv.PeakDps);
                    writer.Write(sv.AvgDps);
                    writer.Write(sv.Duration);
                    writer.Write(sv.StageIndex);

                    // Each count is capped before it is written, so the count byte always matches
                    // the number of rows that follow. The reader applies the same caps, so on a
                    // matching build its clamps never skip bytes.
                    int n = sv.Sources.Count;
                    if (n > MaxSources) n = MaxSources;
                    writer.Write((byte)n);
                    for (int j = 0; j < n; j++)
                    {
                        SourceRow r = sv.Sources[j];
                        writer.Write(r.Key);
                        writer.Write(r.Damage);
                        writer.Write(r.Hits);
                        writer.Write(r.Crits);
                    }
                }

                // The event list is capped at MaxTaken (16), while the taken breakdown below uses
                // MaxSources (24).
                int t = pv.Taken.Count;
                if (t > MaxTaken) t = MaxTaken;
                writer.Write((byte)t);
                for (int j = 0; j < t; j++)
                {
                    IncomingEvent e = pv.Taken[j];
                    writer.Write(e.Id);
                    writer.Write(e.Time);
                    writer.Write(e.AttackerBody);
                    writer.Write(e.SourceKey);
                    writer.Write(e.Damage);
                    writer.Write(e.Count);
                    writer.Write((byte)(e.Crit ? 1 : 0));
                }

                // Player Name is not written, so received rows keep the empty Name that Add gives
                // them.
                writer.Write(pv.TakenTotal);
                int th = pv.TakenSources.Count;
                if (th > MaxSources) th = MaxSources;
                writer.Write((byte)th);
                for (int j = 0; j < th; j++)
                {
                    TakenRow r = pv.TakenSources[j];
                    writer.Write(r.AttackerBody);
                    writer.Write(r.SourceKey);
                    writer.Write(r.Damage);
                    writer.Write(r.Hits);
                }
            }
        }

        /// <summary>
        /// Reads into View, creating one if none was supplied. The receiver's list of players is
        /// rebuilt from scratch for each snapshot.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            // Kind is read before the protocol check, so it is valid even when the rest is
            // skipped.
            Kind = reader.ReadByte();

            byte protocol = reader.ReadByte();
            // On a mismatch nothing after the header is read, and View is left untouched.
            ProtocolMismatch = protocol != Protocol;
            if (ProtocolMismatch) return;
            if (Kind != KindSnapshot) return;

            // Clear returns the previous rows to the pool, and Add below reuses them.
            if (View == null) View = new MeterView();
            View.Clear();

            View.BossEncounterActive = reader.ReadByte() != 0;

            // The player count is clamped to the same cap as the writer's.
            int players = reader.ReadByte();
            if (players > MaxPlayers) players = MaxPlayers;

            for (int i = 0; i < players; i++)
            {
                MeterView.PlayerView pv = View.Add();
                pv.NetId = reader.ReadUInt32();

                for (int s = 0; s < ScopeCount; s++)
                {
                    MeterView.ScopeView sv = pv.Scopes[s];
                    sv.Total = reader.ReadSingle();
                    sv.Dps = reader.ReadSingle();
                    sv.PeakDps = reader.ReadSingle();
                    sv.AvgDps = reader.ReadSingle();
                    sv.Duration = reader.ReadSingle();
                    sv.StageIndex = reader.ReadInt32();

                    int n = reader.ReadByte();
                    // The two scopes are read into the fixed Scopes slots in the order they were
                    // written.
                    if (n > MaxSources) n = MaxSources;
                    for (int j = 0; j < n; j++)
                    {
                        sv.Sources.Add(new SourceRow
                        {
                            Key = reader.ReadInt32(),
                            Damage = reader.ReadSingle(),
                            Hits = reader.ReadInt32(),
                            Crits = reader.ReadInt32(),
                        });
                    }
                }

                // The same cap on events as on the sending side.
                int t = reader.ReadByte();
                if (t > MaxTaken) t = MaxTaken;
                for (int j = 0; j < t; j++)
                {
                    pv.Taken.Add(new IncomingEvent
                    {
                        Id = reader.ReadUInt32(),
                        Time = reader.ReadSingle(),
                        AttackerBody = reader.ReadInt32(),
                        SourceKey = reader.ReadInt32(),
                        Damage = reader.ReadSingle(),
                        Count = reader.ReadInt32(),
                        Crit = reader.ReadByte() != 0,
                    });
                }

                // TakenTotal comes after the event list, matching the write order.
                pv.TakenTotal = reader.ReadSingle();
                int th = reader.ReadByte();
                if (th > MaxSources) th = MaxSources;
                for (int j = 0; j < th; j++)
                {
                    pv.TakenSources.Add(new TakenRow
                    {
                        AttackerBody = reader.ReadInt32(),
                        SourceKey = reader.ReadInt32(),
                        Damage = reader.ReadSingle(),
                        Hits = reader.ReadInt32(),
                    });
                }
            }
        }
    }

    /// <summary>
    /// Plain replicated per-source row.
    /// </summary>
    public struct SourceRow
    {
        public int Key;
        public float Damage;
        public int Hits;
        public int Crits;

        /// <summary>
        /// Example: Damage 300 over Hits 4 gives 75. Zero hits gives 0 instead of a division by
        /// zero.
        /// </summary>
        public double AverageHit => Hits > 0 ? (double)Damage / Hits : 0;
        /// <summary>
        /// A percentage: Crits 1 of Hits 4 gives 25.0.
        /// </summary>
        public double CritRate => Hits > 0 ? (double)Crits / Hits * 100.0 : 0;
    }

    public struct TakenRow
    {
        public int AttackerBody;
        public int SourceKey;
        public float Damage;
        public int Hits;
    }

    /// <summary>
    /// Replicated display state. Player rows are pooled and reused between snapshots.
    /// </summary>
    public sealed class MeterView
    {
        public sealed class ScopeView
        {
            public float Total;
            public float Dps;
            public float PeakDps;
            public float AvgDps;
            public float Duration;
            public int StageIndex;
            public readonly List<SourceRow> Sources = new List<SourceRow>(16);

            public void Clear()
            {
                Total = 0;
                Dps = 0;
                PeakDps = 0;
                AvgDps = 0;
                Duration = 0;
                StageIndex = 0;
                Sources.Clear();
            }
        }

        public sealed class PlayerView
        {
            public uint NetId;
            public string Name = "";
            /// <summary>
            /// Two slots, one per DamageScope, matching ScopeCount in the message.
            /// </summary>
            public readonly ScopeView[] Scopes = { new ScopeView(), new ScopeView() };
            public readonly List<IncomingEvent> Taken = new List<IncomingEvent>(MeterSnapshotMessage.MaxTaken);
            public float TakenTotal;
            public readonly List<TakenRow> TakenSources = new List<TakenRow>(MeterSnapshotMessage.MaxSources);

            public void Clear()
            {
                NetId = 0;
                Name = "";
                for (int i = 0; i < Scopes.Length; i++) Scopes[i].Clear();
                Taken.Clear();
                TakenTotal = 0;
                TakenSources.Clear();
            }
        }

        private readonly List<PlayerView> _players = new List<PlayerView>(8);
        private readonly List<PlayerView> _pool = new List<PlayerView>(8);
        public bool BossEncounterActive;

        public IReadOnlyList<PlayerView> Players => _players;

        /// <summary>
        /// Returns a cleared row, taking the most recently pooled one first and allocating only
        /// when the pool is empty.
        /// </summary>
        public PlayerView Add()
        {
            PlayerView pv;
            if (_pool.Count > 0)
            {
                pv = _pool[_pool.Count - 1];
                _pool.RemoveAt(_pool.Count - 1);
                // Reused rows are reset here rather than in MeterView.Clear, so pooled rows keep
                // stale data until they are handed out again.
                pv.Clear();
            }
            else pv = new PlayerView();
            _players.Add(pv);
            return pv;
        }

        public void Clear()
        {
            // Rows are moved to the pool, not discarded, so a rebuild with the same player count
            // allocates nothing.
            for (int i = 0; i < _players.Count; i++) _pool.Add(_players[i]);
            _players.Clear();
            BossEncounterActive = false;
        }
    }
}
