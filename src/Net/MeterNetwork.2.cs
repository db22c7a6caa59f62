/*
 * Builds a compact copy of the damage tracker on the host and sends it to clients that announce
 * they run the mod. Update runs once per frame. It registers handlers, sends the client greeting,
 * and on the host calls ServerTick. ServerTick rebuilds the shared View from the tracker every 0.2
 * s and sends it at the configured rate to each connection in ModCapable. On a remote client,
 * OnSnapshot reads each incoming snapshot into the same static View, so the UI reads one object on
 * host and client alike.
 */
using System.Collections.Generic;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DpsMeter.Net
{
    /// <summary>
    /// Host-authoritative snapshot replication.
    ///
    /// The wire format carries only value types so nothing needs reference
    /// fix-up on arrival.
    /// </summary>
    public sealed class MeterNetwork : MonoBehaviour
    {
        /// <summary>
        /// Filled by BuildFromTracker on the host and by OnSnapshot on a client. OnSnapshot returns
        /// while NetworkServer.active, so on the host the tracker build is never overwritten by a
        /// received snapshot.
        /// </summary>
        public static readonly MeterView View = new MeterView();

        /// <summary>
        /// Reused message objects avoid an allocation per send or receive; ReceiveBuffer
        /// deserializes straight into View.
        /// </summary>
        private static readonly MeterSnapshotMessage ReceiveBuffer = new MeterSnapshotMessage();
        private static readonly MeterSnapshotMessage SendBuffer = new MeterSnapshotMessage();
        /// <summary>
        /// Connection ids that sent a hello. Only these receive snapshots, and ids are dropped once
        /// the server no longer lists the connection.
        /// </summary>
        private static readonly HashSet<int> ModCapable = new HashSet<int>();

        /// <summary>
        /// Ties on damage fall back to ascending Key, so rows with equal damage keep the same order
        /// from one snapshot to the next.
        /// </summary>
        private static readonly IComparer<SourceRow> ByDamageDescending = Comparer<SourceRow>.Create((a, b) =>
            a.Damage != b.Damage ? b.Damage.CompareTo(a.Damage) : a.Key.CompareTo(b.Key));

        /// <summary>
        /// Ordered by damage, then attacker body, then source key, so ties sort the same way on
        /// every rebuild.
        /// </summary>
        private static readonly IComparer<TakenRow> TakenByDamageDescending = Comparer<TakenRow>.Create((a, b) =>
            a.Damage != b.Damage ? b.Damage.CompareTo(a.Damage)
            : a.AttackerBody != b.AttackerBody ? a.AttackerBody.CompareTo(b.AttackerBody)
            : a.SourceKey.CompareTo(b.SourceKey));

        /// <summary>
        /// Cleared whenever this instance is not hosting, so hosting again registers the server
        /// handler afresh.
        /// </summary>
        private static bool _serverHandlerRegistered;
        /// <summary>
        /// One hello per connection; reset on disconnect, on hosting and by ResetForNewRun so the
        /// greeting is sent again.
        /// </summary>
        private static bool _helloSent;

        /// <summary>
        /// Read from config on every access, so host and client must configure the same id to
        /// exchange messages.
        /// </summary>
        public static short MsgType => (short)PluginConfig.NetMessageId.Value;
        public static bool IsRemote { get; private set; }
        public static bool HasRemoteData { get; private set; }

        /// <summary>Set when the host answered but with a different wire version.</summary>
        public static bool VersionMismatch { get; private set; }

        private float _nextSend;
        private float _nextRebuild;
        private readonly List<NetworkClient> _registered = new List<NetworkClient>(2);

        /// <summary>
        /// The handlers are registered before the hello and the tick run, so a reply can be
        /// received on the same frame the greeting goes out.
        /// </summary>
        private void Update()
        {
            bool server = NetworkServer.active;
            IsRemote = !server;

            EnsureServerHandler(server);
            EnsureClientHandler();
            AnnounceIfClient(server);

            if (server) ServerTick();
        }

        // ------------------------------------------------------------------
        // Registration
        // ------------------------------------------------------------------

        private static void EnsureServerHandler(bool server)
        {
            // Not hosting: forget the registration so it is redone if this instance starts hosting
            // later.
            if (!server)
            {
                _serverHandlerRegistered = false;
                // Forget opted-in clients once this instance is no longer hosting.
                ModCapable.Clear();
                return;
            }
            if (_serverHandlerRegistered) return;
            try
            {
                NetworkServer.RegisterHandler(MsgType, OnServerMessage);
                _serverHandlerRegistered = true;
            }
            catch { /* retry next frame */ }
        }

        /// <summary>
        /// Sends one greeting per connection so the host knows this client
        /// runs the mod and wants snapshots.
        /// </summary>
        private static void AnnounceIfClient(bool server)
        {
            // The host needs no greeting, and resetting here means a later switch to client mode
            // greets again.
            if (server)
            {
                _helloSent = false;
                return;
            }

            var clients = NetworkClient.allClients;
            if (clients == null || clients.Count == 0)
            {
                _helloSent = false;
                return;
            }

            // Only the first client in allClients is greeted.
            NetworkClient client = clients[0];
            if (client == null || !client.isConnected)
            {
                _helloSent = false;
                return;
            }
            // Runs only after the checks above, so a dropped connection has already reset the flag
            // and the next connection is greeted.
            if (_helloSent) return;

            try
            {
                var hello = new MeterSnapshotMessage();
                hello.Kind = MeterSnapshotMessage.KindHello;
                client.Send(MsgType, hello);
                _helloSent = true;
            }
            catch { }
        }

        /// <summary>
        /// A fresh message is used per call rather than ReceiveBuffer. Kind is read before the
        /// protocol check, so a client with a different wire version is still added; it then sees
        /// the mismatch on its side.
        /// </summary>
        private static void OnServerMessage(NetworkMessage netMsg)
        {
            try
            {
                var msg = new MeterSnapshotMessage();
                netMsg.ReadMessage(msg);
                if (msg.Kind == MeterSnapshotMessage.KindHello && netMsg.conn != null)
                    ModCapable.Add(netMsg.conn.connectionId);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Host side
        // ------------------------------------------------------------------

        private void ServerTick()
        {
            float now = Time.unscaledTime;

            // The rebuild runs on its own 0.2 s timer even with no opted-in clients, because the
            // host's own display reads View. Unscaled time keeps it going under any time scale.
            if (now >= _nextRebuild)
            {
                _nextRebuild = now + 0.2f;
                BuildFromTracker(View);
            }

            if (now < _nextSend) return;
            // Example: a rate of 5 gives 1/5 = 0.2 s. A rate of 20 gives 0.05 s, raised to 0.1 s.
            // A rate of 0 or below is treated as 1, giving 1 s.
            _nextSend = now + Mathf.Max(0.1f, 1f / Mathf.Max(1f, PluginConfig.NetSendRate.Value));

            // No payload without an opted-in client.
            if (ModCapable.Count == 0) return;

            // Serialize reads View at send time, so every client in this loop receives the same
            // rebuilt state.
            SendBuffer.Source = View;
            SendBuffer.Kind = MeterSnapshotMessage.KindSnapshot;
            foreach (int connId in ModCapable)
            {
                try { NetworkServer.SendToClient(connId, MsgType, SendBuffer); }
                catch { }
            }

            // Runs only on ticks that sent, so stale ids can stay in the set while nobody is opted
            // in.
            PruneDeadConnections();
        }

        /// <summary>Forgets connections that are no longer present on the server.</summary>
        private static void PruneDeadConnections()
        {
            var conns = NetworkServer.connections;
            if (conns == null) return;
            // Each id is checked against every live connection and null slots are skipped.
            // Example: ids {1,3} with connections {1,2} leave {1}.
            ModCapable.RemoveWhere(id =>
            {
                for (int i = 0; i < conns.Count; i++)
                    if (conns[i] != null && conns[i].connectionId == id) return false;
                return true;
            });
        }

        private static void BuildFromTracker(MeterView view)
        {
            view.Clear();
            var tracker = DpsMeterPlugin.Tracker;
            // Timestamps come from the run stopwatch during a run and from Time.time otherwise,
            // and the same value feeds the rate and peak sampling below.
            float now = RoR2.Run.instance != null ? RoR2.Run.instance.GetRunStopwatch() : Time.time;
            view.BossEncounterActive = tracker.HasActiveBossGroups;

            foreach (var kv in tracker.Players)
            {
                PlayerStats stats = kv.Value;

                IncomingLog taken;
                tracker.Taken.TryGetValue(kv.Key, out taken);

                bool hasDamage = stats[DamageScope.Mobs].Total > 0 ||
                                 stats[DamageScope.TeleporterBoss].Total > 0;
                bool hasTaken = taken != null && taken.Count > 0;
                // Players with no damage in either scope and no damage taken get no row.
                if (!hasDamage && !hasTaken) continue;

                // Returning here stops the whole build at 16 rows, which matches the wire cap, so
                // players iterated later are dropped.
                if (view.Players.Count >= MeterSnapshotMessage.MaxPlayers) return;

                MeterView.PlayerView pv = view.Add();
                pv.NetId = stats.NetId;
                pv.Name = stats.DisplayName;

                // Index 0 and 1 follow the DamageScope order, Mobs then TeleporterBoss, matching
                // the two ScopeView slots.
                for (int s = 0; s < 2; s++)
                    FillScope(stats[(DamageScope)s], pv.Scopes[s], now);

                if (taken != null)
                {
                    // Two passes: the event ring holds its newest window, then each
                    // attacker's total (the Taken breakdown).
                    taken.CopyNewest(pv.Taken, MeterSnapshotMessage.MaxTaken);
                    FillTaken(taken, pv);
                }
            }
        }

        private static void FillScope(ScopeStats st, MeterView.ScopeView sv, float now)
        {
            // The peak is sampled first so PeakDps includes the rate at this instant. Double
            // values are narrowed to float for the wire.
            st.SamplePeak(now);
            sv.Total = (float)st.Total;
            sv.Dps = (float)st.Window.PerSecond(now);
            sv.PeakDps = (float)st.Peak;
            sv.AvgDps = (float)st.AverageDps;
            sv.Duration = (float)st.ActiveDuration;
            sv.StageIndex = st.StageIndex;

            // Source rows are appended to a list that Add has just cleared, so no rows survive
            // from the previous build.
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
            // Largest first, then capped at the wire budget.
            sv.Sources.Sort(ByDamageDescending);
            int extra = sv.Sources.Count - MeterSnapshotMessage.MaxSources;
            if (extra > 0) sv.Sources.RemoveRange(MeterSnapshotMessage.MaxSources, extra);
        }

        /// <summary>Per-attacker damage under the victim, largest first, capped at the wire budget.</summary>
        private static void FillTaken(IncomingLog log, MeterView.PlayerView pv)
        {
            // Each key is split into attacker body and source key. The cap here is MaxSources
            // (24), not MaxTaken (16).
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
            int extra = pv.TakenSources.Count - MeterSnapshotMessage.MaxSources;
            if (extra > 0) pv.TakenSources.RemoveRange(MeterSnapshotMessage.MaxSources, extra);
        }

        // ------------------------------------------------------------------
        // Client side
        // ------------------------------------------------------------------

        private void EnsureClientHandler()
        {
            var clients = NetworkClient.allClients;
            if (clients == null) return;

            for (int i = 0; i < clients.Count; i++)
            {
                NetworkClient c = clients[i];
                // Each NetworkClient gets the snapshot handler at most once, and this includes the
                // host's local client; OnSnapshot ignores messages there.
                if (c == null || _registered.Contains(c)) continue;
                try
                {
                    c.RegisterHandlerSafe(MsgType, OnSnapshot);
                    _registered.Add(c);
                }
                catch { }
            }

            // Iterates backwards so RemoveAt does not shift entries still to be checked; clients
            // that have left allClients are forgotten.
            for (int i = _registered.Count - 1; i >= 0; i--)
            {
                if (_registered[i] == null || !clients.Contains(_registered[i]))
                    _registered.RemoveAt(i);
            }
        }

        private static void OnSnapshot(NetworkMessage netMsg)
        {
            if (NetworkServer.active) return;
            try
            {
                // Pointing the buffer at View makes Deserialize clear and refill the shared view
                // in place.
                ReceiveBuffer.View = View;
                netMsg.ReadMessage(ReceiveBuffer);
                // Deserialize returns before clearing View on a mismatch, so the last good data
                // stays. The warning is logged only once, on the first mismatch.
                if (ReceiveBuffer.ProtocolMismatch)
                {
                    if (!VersionMismatch)
                        DpsMeterPlugin.Log?.LogWarning("host is running a different DPS Meter version; meter disabled");
                    VersionMismatch = true;
                    return;
                }
                HasRemoteData = true;
            }
            catch { }
        }

        /// <summary>
        /// Clears the displayed data and the mismatch state. ModCapable is left as it is, and a
        /// connected client greets again on the next frame.
        /// </summary>
        public static void ResetForNewRun()
        {
            View.Clear();
            HasRemoteData = false;
            VersionMismatch = false;
            _helloSent = false;
        }
    }
}
