/*
 * Keeps meter data in sync across the network, with the host as the authority. Each frame, Update
 * checks whether this process is the server, binds the message handlers, and on a client sends a
 * single hello until it disconnects or a new run resets it. The host records each hello by
 * connection id. It rebuilds the shared View from the damage tracker at most every 0.2 seconds and
 * sends that View to every recorded connection at the configured rate through
 * MeterSnapshotMessage. Clients read each snapshot into the same static View. A protocol byte
 * mismatch sets VersionMismatch and the snapshot is not parsed.
 */
using System;
using System.Collections.Generic;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DpsMeter.Net
{
    /// <summary>Host-authoritative sync. The server builds a <see cref="MeterView"/> from DamageTracker and sends it
    /// to every client that announced itself; clients deserialize into the same MeterView.</summary>
    public sealed class MeterNetwork : MonoBehaviour
    {
        /// <summary>
        /// The host fills this one instance from its tracker, and clients fill it from received
        /// snapshots. MeterView.Clear pools its players, so the instance is reused for the life of
        /// the process.
        /// </summary>
        public static readonly MeterView View = new MeterView();

        /// <summary>
        /// The id is read from config on every access. Handlers are bound with whatever value it
        /// had when registration ran.
        /// </summary>
        public static short MsgType => (short)PluginConfig.NetMessageId.Value;

        /// <summary>
        /// Recomputed every Update as the opposite of NetworkServer.active, so a host is never
        /// remote.
        /// </summary>
        public static bool IsRemote { get; private set; }
        /// <summary>
        /// Becomes true after a snapshot parses on a client. Disconnected and ResetForNewRun clear
        /// it, but they leave View's contents in place.
        /// </summary>
        public static bool HasRemoteData { get; private set; }
        public static bool VersionMismatch { get; private set; }

        /// <summary>
        /// A single message object is reused for every send, so a send tick does not allocate.
        /// </summary>
        static MeterSnapshotMessage _sendBuffer = new MeterSnapshotMessage();
        /// <summary>
        /// Per instance, unlike the static server state. Entries are removed once
        /// NetworkClient.allClients no longer contains them.
        /// </summary>
        readonly List<NetworkClient> _registered = new List<NetworkClient>(2);

        // Server-side hello tracking. ModCapable is indexed by connectionId so the send loop can call
        // NetworkServer.SendToClient directly; ClientHellos keeps the matching protocol/version.
        static readonly HashSet<int> ModCapable = new HashSet<int>();
        /// <summary>
        /// Keyed by connectionId and overwritten when the same connection sends another hello.
        /// PruneDeadConnections removes ids that have left NetworkServer.connections.
        /// </summary>
        public static readonly Dictionary<int, ClientHello> ClientHellos = new Dictionary<int, ClientHello>();
        /// <summary>
        /// A scratch list for ids to remove, kept as a field so pruning does not allocate.
        /// </summary>
        static readonly List<int> _gone = new List<int>(2);

        static bool _helloSent;
        float _nextSend;
        float _nextRebuild;

        /// <summary>
        /// The order matters. EnsureServerHandler clears server state when this process is not the
        /// server, and AnnounceIfClient relies on the same server flag so that a host never sends
        /// itself a hello.
        /// </summary>
        void Update()
        {
            bool server = NetworkServer.active;
            IsRemote = !server;

            EnsureServerHandler(server);
            EnsureClientHandler();
            AnnounceIfClient(server);

            if (server)
                ServerTick();
        }

        /// <summary>
        /// On a non-server frame, the flag and all hello state are reset. If this process later
        /// hosts again, it registers once and starts with an empty capable set.
        /// </summary>
        static void EnsureServerHandler(bool server)
        {
            if (!server)
            {
                // Reconnecting on the same process re-runs RegisterHandler, which logs an error per duplicate
                // registration; pay for one registration per server lifetime, not per frame.
                _serverHandlerRegistered = false;
                ModCapable.Clear();
                ClientHellos.Clear();
                return;
            }

            // The flag is set only after RegisterHandler returns. A throwing registration is
            // swallowed and retried on the next frame.
            if (_serverHandlerRegistered) return;
            try
            {
                NetworkServer.RegisterHandler(MsgType, OnServerMessage);
                _serverHandlerRegistered = true;
            }
            catch { }
        }

        /// <summary>
        /// Only the first entry of NetworkClient.allClients is used. A missing, null or unconnected
        /// client counts as disconnected, which rearms the hello.
        /// </summary>
        static void AnnounceIfClient(bool server)
        {
            if (server) { _helloSent = false; return; }

            var clients = NetworkClient.allClients;
            if (clients == null || clients.Count == 0)
            {
                Disconnected();
                return;
            }

            var client = clients[0];
            if (client == null || !client.isConnected)
            {
                Disconnected();
                return;
            }

            if (_helloSent) return;
            try
            {
                // Serialize writes a hello as a kind byte, the protocol byte and a version string,
                // with no snapshot body.
                var hello = new MeterSnapshotMessage { Kind = MeterSnapshotMessage.KindHello };
                client.Send(MsgType, hello);
                _helloSent = true;
            }
            catch { }
        }

        static void Disconnected()
        {
            _helloSent = false;
            HasRemoteData = false;
            VersionMismatch = false;
        }

        /// <summary>
        /// Only hellos are accepted. Any other kind, or a message without a connection, is ignored.
        /// The hello's protocol is stored without being compared, so a client on another protocol
        /// still gets snapshots and marks its own mismatch when it reads them.
        /// </summary>
        static void OnServerMessage(NetworkMessage netMsg)
        {
            try
            {
                var m = new MeterSnapshotMessage();
                netMsg.ReadMessage(m);
                if (m.Kind != MeterSnapshotMessage.KindHello) return;
                if (netMsg.conn == null) return;
                ModCapable.Add(netMsg.conn.connectionId);
                ClientHellos[netMsg.conn.connectionId] = new ClientHello { Protocol = m.RemoteProtocol, Version = m.RemoteVersion };
            }
            catch { }
        }

        // Building the boss and mob views is a sort and a copy per player per scope, so the host
        // rebuilds a few times a second while still filling every snapshot from the latest build.
        const float RebuildInterval = 0.2f;

        /// <summary>
        /// Rebuilding and sending run on separate clocks. When the send rate is faster than the
        /// rebuild interval, the same View is sent more than once.
        /// </summary>
        void ServerTick()
        {
            // Unscaled time keeps both timers running while the game's time scale is paused or
            // slowed.
            float now = Time.unscaledTime;
            if (now >= _nextRebuild)
            {
                _nextRebuild = now + RebuildInterval;
                BuildFromTracker(View);
            }

            // For example, a rate of 4 gives max(0.1, 0.25), a 0.25 s interval. A rate of 0 gives
            // 1 s. A rate of 50 is clamped to 0.1 s.
            if (now < _nextSend) return;
            // The inner and outer Max keep a stray cfg value of zero or a negative rate from stalling
            // or flooding the send loop.
            _nextSend = now + Mathf.Max(0.1f, 1f / Mathf.Max(1f, PluginConfig.NetSendRate.Value));

            // With no hello on record, the snapshot is built but not serialized.
            if (ModCapable.Count == 0) return;

            // One shared buffer per send tick goes to every mod-capable connection.
            _sendBuffer.Source = View;
            // The kind is set on every tick because the shared buffer's field has no other writer
            // here. Serialize only writes a body for KindSnapshot.
            _sendBuffer.Kind = MeterSnapshotMessage.KindSnapshot;
            foreach (int connectionId in ModCapable)
            {
                // A failed send to one connection is swallowed, so the remaining connections are
                // still served.
                try { NetworkServer.SendToClient(connectionId, MsgType, _sendBuffer); }
                catch { }
            }
            // Runs only on ticks where a send happened. Ids that have left stay in the sets until
            // the next send tick.
            PruneDeadConnections();
        }

        /// <summary>
        /// Removes hello state for connections that NetworkServer.connections no longer lists.
        /// </summary>
        static void PruneDeadConnections()
        {
            var conns = NetworkServer.connections;
            if (conns == null) return;

            // Drop hello state for every connection that is no longer in the live list.
            ModCapable.RemoveWhere(id => !IsConnected(conns, id));

            if (ClientHellos.Count == 0) return;
            _gone.Clear();
            foreach (int id in ClientHellos.Keys)
                if (!IsConnected(conns, id)) _gone.Add(id);
            // Removal happens in a second pass. Removing from a Dictionary while enumerating its
            // Keys throws InvalidOperationException.
            foreach (int id in _gone) ClientHellos.Remove(id);
        }

        /// <summary>
        /// A linear scan of the live list that skips null slots. The list is checked once for each
        /// tracked id.
        /// </summary>
        static bool IsConnected(System.Collections.ObjectModel.ReadOnlyCollection<NetworkConnection> conns, int id)
        {
            for (int i = 0; i < conns.Count; i++)
                if (conns[i] != null && conns[i].connectionId == id) return true;
            return false;
        }

        /// <summary>
        /// Clears the view and fills one PlayerView per tracked player that has outgoing damage in
        /// either scope or any incoming event. Players with neither are skipped.
        /// </summary>
        static void BuildFromTracker(MeterView view)
        {
            view.Clear();
            var tracker = DpsMeterPlugin.Tracker;
            // DPS windows and peaks are sampled on the run stopwatch. Outside a run, Time.time is
            // used instead.
            float now = Run.instance != null ? Run.instance.GetRunStopwatch() : Time.time;
            view.BossEncounterActive = tracker.HasActiveBossGroups;
            foreach (var kvp in tracker.Players)
            {
                var stats = kvp.Value;
                tracker.Taken.TryGetValue(kvp.Key, out var log);

                bool hasDamage = stats[DamageScope.Mobs].Total > 0 || stats[DamageScope.TeleporterBoss].Total > 0;
                bool hasIncoming = log != null && log.Count > 0;
                if (!hasDamage && !hasIncoming) continue;

                // The cap is checked after the skip test, so idle players do not use up any of the
                // 16 slots.
                if (view.Players.Count >= MeterSnapshotMessage.MaxPlayers) break;
                // Add may hand back a pooled PlayerView, which it clears first. No fields from an
                // earlier build carry over.
                var pv = view.Add();
                pv.NetId = stats.NetId;
                pv.Name = stats.DisplayName;

                // Indexes 0 and 1 cast to DamageScope.Mobs and DamageScope.TeleporterBoss, which
                // match the two entries in PlayerView.Scopes.
                for (int s = 0; s < 2; s++)
                    FillScope(stats[(DamageScope)s], pv.Scopes[s], now);

                if (log != null)
                {
                    // The newest incoming events are copied into Taken, up to MaxTaken of them.
                    log.CopyNewest(pv.Taken, MeterSnapshotMessage.MaxTaken);
                    FillTaken(log, pv);
                }
            }
        }

        /// <summary>
        /// Converts one scope's tracker stats to floats, sorts the source rows by damage and trims
        /// them to the top MaxSources. Carriers are added only after the trim, because FillCarriers
        /// keys off the rows that remain.
        /// </summary>
        static void FillScope(ScopeStats st, MeterView.ScopeView sv, float now)
        {
            // Peak is sampled at the same time as the window rate, so PeakDps is up to date when
            // it is copied below.
            st.SamplePeak(now);
            sv.Total = (float)st.Total;
            sv.Dps = (float)st.Window.PerSecond(now);
            sv.PeakDps = (float)st.Peak;
            sv.AvgDps = (float)st.AverageDps;
            sv.Duration = (float)st.ActiveDuration;
            sv.StageIndex = st.StageIndex;
            foreach (var kv in st.BySource)
            {
                sv.Sources.Add(new SourceRow
                {
                    Key = kv.Key,
                    Damage = (float)kv.Value.Damage,
                    Hits = kv.Value.Hits,
                    Crits = kv.Value.Crits
                });
            }
            // Sort so the capped list keeps the top rows.
            sv.Sources.Sort(ByDamageDescending);
            // For example, 30 sources gives over = 6, so rows 24 to 29 are dropped and the 24
            // highest remain.
            int over = sv.Sources.Count - MeterSnapshotMessage.MaxSources;
            if (over > 0) sv.Sources.RemoveRange(MeterSnapshotMessage.MaxSources, over);
            FillCarriers(st, sv);
        }

        // Only when something would render them: minion groups are always forwarded, solo rows skip
        // their single carrier. Cap counts post-filter rows, not enumeration stops.
        static readonly Dictionary<int, int> CarrierCount = new Dictionary<int, int>();
        static readonly HashSet<int> HasMinionCarrier = new HashSet<int>();
        static readonly HashSet<int> Shown = new HashSet<int>();

        // Comparers are static fields so the per-player, per-frame sorts do not allocate a fresh
        // delegate each call (a captured lambda at the call site would).
        static readonly IComparer<SourceRow> ByDamageDescending = Comparer<SourceRow>.Create(
            (a, b) => a.Damage != b.Damage ? b.Damage.CompareTo(a.Damage) : a.Key.CompareTo(b.Key));
        /// <summary>
        /// Ties are broken by AttackerBody and then SourceKey, so rows with equal damage keep a
        /// stable order between builds and the trim cuts the same rows each time.
        /// </summary>
        static readonly IComparer<TakenRow> TakenByDamageDescending = Comparer<TakenRow>.Create(
            (a, b) => a.Damage != b.Damage ? b.Damage.CompareTo(a.Damage)
                : a.AttackerBody != b.AttackerBody ? a.AttackerBody.CompareTo(b.AttackerBody) : a.SourceKey.CompareTo(b.SourceKey));

        /// <summary>
        /// The first pass counts the carriers for each source and notes any that have minion hits.
        /// The second pass keeps a carrier only if its source survived the trim and it either
        /// shares that source with another carrier or is one of a group with a minion carrier. For
        /// example, a source with a single non-minion carrier is skipped, while a source with two
        /// carriers, or with one minion carrier, is forwarded.
        /// </summary>
        static void FillCarriers(ScopeStats st, MeterView.ScopeView sv)
        {
            if (st.ByCarrier.Count == 0) return;
            Shown.Clear();
            foreach (var row in sv.Sources) Shown.Add(row.Key);
            CarrierCount.Clear();
            HasMinionCarrier.Clear();
            foreach (var ck in st.ByCarrier)
            {
                int src = ScopeStats.CarrierSource(ck.Key);
                CarrierCount.TryGetValue(src, out int n);
                CarrierCount[src] = n + 1;
                if (ck.Value.Minion) HasMinionCarrier.Add(src);
            }
            foreach (var kv in st.ByCarrier)
            {
                int src = ScopeStats.CarrierSource(kv.Key);
                if (!Shown.Contains(src)) continue;
                if (CarrierCount[src] < 2 && !HasMinionCarrier.Contains(src)) continue;
                // Stops at MaxCarriers rows for the whole scope, not for each source.
                if (sv.Carriers.Count >= MeterSnapshotMessage.MaxCarriers) break;
                sv.Carriers.Add(new CarrierRow
                {
                    SourceKey = src,
                    Body = ScopeStats.CarrierBody(kv.Key),
                    Damage = (float)kv.Value.Damage,
                    Hits = kv.Value.Hits,
                    Crits = kv.Value.Crits
                });
            }
        }

        /// <summary>
        /// Totals and per-pair rows come from the log's BySource. Each key splits into attacker
        /// body and source through IncomingLog's helpers. Rows are sorted by damage and trimmed to
        /// MaxSources.
        /// </summary>
        static void FillTaken(IncomingLog log, MeterView.PlayerView pv)
        {
            pv.TakenTotal = (float)log.Total;
            foreach (var kv in log.BySource)
            {
                pv.TakenSources.Add(new TakenRow
                {
                    AttackerBody = IncomingLog.AttackerOf(kv.Key),
                    SourceKey = IncomingLog.SourceOf(kv.Key),
                    Damage = (float)kv.Value.Damage,
                    Hits = kv.Value.Hits
                });
            }
            pv.TakenSources.Sort(TakenByDamageDescending);
            int over = pv.TakenSources.Count - MeterSnapshotMessage.MaxSources;
            if (over > 0) pv.TakenSources.RemoveRange(MeterSnapshotMessage.MaxSources, over);
        }

        // ---- client side ----

        void EnsureClientHandler()
        {
            // When allClients is null, neither the handler binding nor the stale-entry cleanup
            // runs this frame.
            var clients = NetworkClient.allClients;
            if (clients == null) return;

            // Track which clients have the handler bound so it survives a join->leave->join cycle.
            foreach (var client in clients)
            {
                if (client == null) continue;
                if (_registered.Contains(client)) continue;
                try
                {
                    client.RegisterHandlerSafe(MsgType, OnSnapshot);
                    _registered.Add(client);
                }
                catch { }
            }
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet. A client that leaves and later reappears is bound again.
            for (int i = _registered.Count - 1; i >= 0; i--)
                if (_registered[i] == null || !clients.Contains(_registered[i])) _registered.RemoveAt(i);
        }

        /// <summary>
        /// All parsing goes through ReceiveBuffer. Its View is pointed at the static View, so
        /// Deserialize writes straight into it.
        /// </summary>
        static void OnSnapshot(NetworkMessage netMsg)
        {
            if (NetworkServer.active) return; // host reads its own tracker
            // A malformed message is dropped; the next snapshot retries.
            try
            {
                var buf = ReceiveBuffer;
                buf.View = View;
                netMsg.ReadMessage(buf);
                if (buf.ProtocolMismatch)
                {
                    // The warning is logged only on the first mismatch, because VersionMismatch
                    // stays set until Disconnected or ResetForNewRun clears it.
                    if (!VersionMismatch) DpsMeterPlugin.Log?.LogWarning("host is running a different DPS Meter version; meter disabled");
                    VersionMismatch = true;
                    return;
                }
                HasRemoteData = true;
            }
            catch { }
        }

        /// <summary>
        /// Clearing _helloSent makes a still-connected client announce itself again on the next
        /// Update.
        /// </summary>
        public static void ResetForNewRun()
        {
            View.Clear();
            HasRemoteData = false;
            VersionMismatch = false;
            _helloSent = false;
        }

        /// <summary>
        /// The protocol byte and version string taken from a client's hello.
        /// </summary>
        public struct ClientHello
        {
            public byte Protocol;
            public string Version;
        }

        static MeterSnapshotMessage ReceiveBuffer = new MeterSnapshotMessage();
        static bool _serverHandlerRegistered;
    }

    /// <summary>
    /// The wire format for both hellos and snapshots: a kind byte, then the protocol byte, then a
    /// body that depends on the kind. Deserialize reads the fields in exactly the order Serialize
    /// writes them. Player names are not written, so a received PlayerView has an empty Name and
    /// only NetId identifies the player.
    /// </summary>
    public sealed class MeterSnapshotMessage : MessageBase
    {
        /// <summary>
        /// The row caps are at most 255 so that each count fits in the single byte written before
        /// its rows.
        /// </summary>
        public const int MaxPlayers = 16;
        public const int MaxSources = 24;
        public const int MaxCarriers = 48; // hard cap on serialized carrier rows (v4)
        public const int MaxTaken = 16;
        // Breakdown scopes on the wire: Mobs, TeleporterBoss.
        const int ScopeCount = (int)DamageScope.TeleporterBoss + 1;

        public const byte KindHello = 0;
        public const byte KindSnapshot = 1;
        /// <summary>
        /// A reader that sees a different value skips the snapshot body. Any change to the field
        /// order below needs a new value.
        /// </summary>
        public const byte Protocol = 4;

        /// <summary>
        /// These are separate fields, so one instance can be used only to send or only to receive.
        /// </summary>
        public MeterView View; // deserialize target only
        public MeterView Source; // serialize source only

        /// <summary>
        /// Defaults to a snapshot. Hello senders set KindHello explicitly.
        /// </summary>
        public byte Kind = KindSnapshot;

        /// <summary>
        /// Set by Deserialize for every kind of message. Only snapshots are left unparsed when it
        /// is true.
        /// </summary>
        public bool ProtocolMismatch;
        public byte RemoteProtocol;
        public string RemoteVersion = "";

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Kind);
            writer.Write(Protocol);
            if (Kind == KindHello) writer.Write("0.11.0");
            // A hello stops after the version string. Kinds other than hello and snapshot stop
            // after the protocol byte.
            if (Kind != KindSnapshot) return;

            var view = Source;
            // A null Source writes a body with zero players and no tail rows.
            int players = view == null ? 0 : view.Players.Count;
            if (players > MaxPlayers) players = MaxPlayers;

            // The boss flag comes before the player count, and Deserialize reads them in the same
            // order.
            writer.Write((byte)(view != null && view.BossEncounterActive ? 1 : 0));
            writer.Write((byte)players);
            for (int i = 0; i < players; i++)
            {
                var p = view.Players[i];
                writer.Write(p.NetId);
                for (int s = 0; s < ScopeCount; s++)
                {
                    var sv = p.Scopes[s];
                    writer.Write(sv.Total);
                    writer.Write(sv.Dps);
                    writer.Write(sv.PeakDps);
                    writer.Write(sv.AvgDps);
                    writer.Write(sv.Duration);
                    writer.Write(sv.StageIndex);
                    int n = sv.Sources.Count;
                    if (n > MaxSources) n = MaxSources;
                    writer.Write((byte)n);
                    for (int j = 0; j < n; j++)
                    {
                        var row = sv.Sources[j];
                        writer.Write(row.Key);
                        writer.Write(row.Damage);
                        writer.Write(row.Hits);
                        writer.Write(row.Crits);
                    }
                }
                int tk = p.Taken.Count;
                if (tk > MaxTaken) tk = MaxTaken;
                writer.Write((byte)tk);
                for (int j = 0; j < tk; j++)
                {
                    var ev = p.Taken[j];
                    writer.Write(ev.Id);
                    writer.Write(ev.Time);
                    writer.Write(ev.AttackerBody);
                    writer.Write(ev.SourceKey);
                    writer.Write(ev.Damage);
                    writer.Write(ev.Count);
                    writer.Write(ev.Crit ? (byte)1 : (byte)0);
                }
                writer.Write(p.TakenTotal);
                int ts = p.TakenSources.Count;
                if (ts > MaxSources) ts = MaxSources;
                writer.Write((byte)ts);
                for (int j = 0; j < ts; j++)
                {
                    var row = p.TakenSources[j];
                    writer.Write(row.AttackerBody);
                    writer.Write(row.SourceKey);
                    writer.Write(row.Damage);
                    writer.Write(row.Hits);
                }
            }

            // v4 tail: per-scope item carrier rows, written after every player block so a reader that
            // stops early still has the full player data.
            for (int i = 0; i < players; i++)
            {
                for (int s = 0; s < ScopeCount; s++)
                {
                    var list = view.Players[i].Scopes[s].Carriers;
                    // Capped at MaxCarriers so the count fits the single byte written next.
                    int c = list.Count < MaxCarriers ? list.Count : MaxCarriers;
                    writer.Write((byte)c);
                    for (int j = 0; j < c; j++)
                    {
                        writer.Write(list[j].SourceKey);
                        writer.Write(list[j].Body);
                        writer.Write(list[j].Damage);
                        writer.Write(list[j].Hits);
                        writer.Write(list[j].Crits);
                    }
                }
            }
        }

        /// <summary>
        /// Reading stops early on a hello, a protocol mismatch or an unknown kind. Only snapshots
        /// that match the protocol clear and refill View.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            Kind = reader.ReadByte();
            byte proto = reader.ReadByte();
            RemoteProtocol = proto;
            ProtocolMismatch = proto != Protocol;
            RemoteVersion = "";
            if (Kind == KindHello)
            {
                // A failed string read leaves RemoteVersion empty, and the hello is still
                // accepted.
                try { RemoteVersion = reader.ReadString() ?? ""; }
                catch { }
                return;
            }
            if (ProtocolMismatch) return; // unknown layout: don't parse
            if (Kind != KindSnapshot) return;

            // A receiver with no target gets a fresh view, so parsing always has a destination.
            if (View == null) View = new MeterView();
            var view = View;
            view.Clear();

            view.BossEncounterActive = reader.ReadByte() != 0;
            int players = reader.ReadByte();
            // Caps the count at 16. Each player block still reads the full set of fields for both
            // scopes.
            if (players > MaxPlayers) players = MaxPlayers;
            for (int i = 0; i < players; i++)
            {
                var pv = view.Add();
                pv.NetId = reader.ReadUInt32();
                for (int s = 0; s < ScopeCount; s++)
                {
                    var sv = pv.Scopes[s];
                    sv.Total = reader.ReadSingle();
                    sv.Dps = reader.ReadSingle();
                    sv.PeakDps = reader.ReadSingle();
                    sv.AvgDps = reader.ReadSingle();
                    sv.Duration = reader.ReadSingle();
                    sv.StageIndex = reader.ReadInt32();
                    int n = reader.ReadByte();
                    if (n > MaxSources) n = MaxSources;
                    for (int j = 0; j < n; j++)
                    {
                        sv.Sources.Add(new SourceRow
                        {
                            Key = reader.ReadInt32(),
                            Damage = reader.ReadSingle(),
                            Hits = reader.ReadInt32(),
                            Crits = reader.ReadInt32()
                        });
                    }
                }
                int tk = reader.ReadByte();
                if (tk > MaxTaken) tk = MaxTaken;
                for (int j = 0; j < tk; j++)
                {
                    pv.Taken.Add(new IncomingEvent
                    {
                        Id = reader.ReadUInt32(),
                        Time = reader.ReadSingle(),
                        AttackerBody = reader.ReadInt32(),
                        SourceKey = reader.ReadInt32(),
                        Damage = reader.ReadSingle(),
                        Count = reader.ReadInt32(),
                        Crit = reader.ReadByte() != 0
                    });
                }
                pv.TakenTotal = reader.ReadSingle();
                int ts = reader.ReadByte();
                if (ts > MaxSources) ts = MaxSources;
                for (int j = 0; j < ts; j++)
                {
                    pv.TakenSources.Add(new TakenRow
                    {
                        AttackerBody = reader.ReadInt32(),
                        SourceKey = reader.ReadInt32(),
                        Damage = reader.ReadSingle(),
                        Hits = reader.ReadInt32()
                    });
                }
            }

            // v4 tail, group-wise after every player block. A message without the tail leaves the
            // carrier lists empty.
            if (reader.Position >= (uint)reader.Length) return;
            // The tail is read only when bytes remain after the player blocks. Carrier groups are
            // assigned to the players already added, by index.
            for (int i = 0; i < players; i++)
            {
                for (int s = 0; s < ScopeCount; s++)
                {
                    int c = reader.ReadByte();
                    if (c > MaxCarriers) c = MaxCarriers;
                    var list = view.Players[i].Scopes[s].Carriers;
                    for (int j = 0; j < c; j++)
                    {
                        list.Add(new CarrierRow
                        {
                            SourceKey = reader.ReadInt32(),
                            Body = reader.ReadInt32(),
                            Damage = reader.ReadSingle(),
                            Hits = reader.ReadInt32(),
                            Crits = reader.ReadInt32()
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// One source row in a scope's breakdown. The derived values return 0 when there are no hits,
    /// which avoids division by zero.
    /// </summary>
    public struct SourceRow
    {
        public int Key;
        public float Damage;
        public int Hits;
        public int Crits;
        /// <summary>
        /// For example, Damage 300 over Hits 4 gives an average of 75.
        /// </summary>
        public double AverageHit => Hits > 0 ? (double)Damage / Hits : 0;
        /// <summary>
        /// A percentage. For example, 1 crit in 4 hits gives 25.
        /// </summary>
        public double CritRate => Hits > 0 ? (double)Crits / Hits * 100.0 : 0;
    }

    // One carrier sub-row: the parent source key and the body that carried it.
    public struct CarrierRow
    {
        /// <summary>
        /// Holds the parent source key and the carrier body as separate ints, the same split
        /// FillCarriers makes.
        /// </summary>
        public int SourceKey;
        public int Body;
        public float Damage;
        public int Hits;
        public int Crits;
        /// <summary>
        /// Same arithmetic as SourceRow, so both row types report the same units.
        /// </summary>
        public double AverageHit => Hits > 0 ? (double)Damage / Hits : 0;
        public double CritRate => Hits > 0 ? (double)Crits / Hits * 100.0 : 0;
    }

    // Plain-old-data snapshot filled either from the local tracker or from the host. Lists are reused across
    // frames (Clear keeps capacity) so the client does not allocate per snapshot.
    public sealed class MeterView
    {
        /// <summary>
        /// Reset to false by Clear. It is set on every build and every parsed snapshot.
        /// </summary>
        public bool BossEncounterActive;

        public IReadOnlyList<PlayerView> Players => _players;

        /// <summary>
        /// Takes the most recently pooled view and clears it, or allocates a new one when the pool
        /// is empty.
        /// </summary>
        public PlayerView Add()
        {
            PlayerView pv;
            if (_pool.Count > 0) { pv = _pool[_pool.Count - 1]; _pool.RemoveAt(_pool.Count - 1); pv.Clear(); }
            else pv = new PlayerView();
            _players.Add(pv);
            return pv;
        }

        /// <summary>
        /// Moves every current player into the pool rather than dropping it, so the next build or
        /// snapshot reuses those objects and their list capacity.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _players.Count; i++) _pool.Add(_players[i]);
            _players.Clear();
            BossEncounterActive = false;
        }

        readonly List<PlayerView> _players = new List<PlayerView>(8);
        readonly List<PlayerView> _pool = new List<PlayerView>(8);

        public sealed class PlayerView
        {
            public string Name = "";
            public uint NetId;
            /// <summary>
            /// Two entries, indexed by DamageScope. Both serialization and BuildFromTracker loop
            /// over exactly this many.
            /// </summary>
            public readonly ScopeView[] Scopes = { new ScopeView(), new ScopeView() };
            /// <summary>
            /// Receives at most MaxTaken events from either CopyNewest or a snapshot.
            /// </summary>
            public readonly List<IncomingEvent> Taken = new List<IncomingEvent>(24);
            public float TakenTotal;
            public readonly List<TakenRow> TakenSources = new List<TakenRow>(16);

            public void Clear()
            {
                NetId = 0;
                Name = "";
                foreach (var s in Scopes) s.Clear();
                Taken.Clear();
                TakenTotal = 0;
                TakenSources.Clear();
            }
        }

        public sealed class ScopeView
        {
            public float Total, Dps, PeakDps, AvgDps, Duration;
            public int StageIndex;
            public readonly List<SourceRow> Sources = new List<SourceRow>(16);
            // Scope-wide item-carrier rows forwarded on the wire.
            public readonly List<CarrierRow> Carriers = new List<CarrierRow>(8);

            /// <summary>
            /// Lists are cleared rather than replaced, so their capacity survives between
            /// snapshots.
            /// </summary>
            public void Clear()
            {
                Total = Dps = PeakDps = AvgDps = Duration = 0;
                StageIndex = 0;
                Sources.Clear();
                Carriers.Clear();
            }
        }
    }

    /// <summary>
    /// Damage taken from one attacker body and source pair, with its hit count.
    /// </summary>
    public struct TakenRow { public int AttackerBody, SourceKey; public float Damage; public int Hits; }
}
