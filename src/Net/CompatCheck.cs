using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DpsMeter.Net
{
    // Warns in the pre-run lobby when a party member cannot see the meter (no mod, or an
    // incompatible version). Sits on its own canvas (sortingOrder 60) as a box at the top edge,
    // built lazily on first use.
    public sealed class CompatCheck : MonoBehaviour
    {
        /// <summary>
        /// Steam lobby member-data key. The value is "&lt;protocol&gt;|&lt;version&gt;".
        /// </summary>
        private const string LobbyKey = "dpsmeter";
        // Grace before blaming anyone: a mod detail that arrives a little late must not shout.
        private const float Grace = 8f;

        private readonly List<string> _issues = new List<string>(4);
        private readonly Dictionary<uint, float> _firstSeen = new Dictionary<uint, float>();
        private readonly Dictionary<ulong, float> _memberSeen = new Dictionary<ulong, float>();
        private ulong _publishedLobby;
        private float _next;
        /// <summary>
        /// Below zero means not connected as a client. It is reset whenever Update reaches
        /// CheckParty.
        /// </summary>
        private float _connectedSince = -1f;

        private Canvas _canvas;
        private RectTransform _box;
        private HGTextMeshProUGUI _text;
        private static readonly Color Warn = new Color(1f, 0.78f, 0.35f);
        private static readonly Color BoxColor = new Color(0.08f, 0.06f, 0.03f, 0.88f);

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;   // a second is plenty for a warning

            _issues.Clear();
            try
            {
                // A host also runs a connected local client, so the server test must come first or
                // a host would be checked as a joiner.
                if (NetworkServer.active)
                    CheckClients();                       // host: is anyone here WITHOUT it?
                else if (ClientConnected())
                    CheckHost();                          // joined: does the host have it?
                else
                {
                    _connectedSince = -1f;
                    CheckParty();                         // not connected: read mod versions off the Steam lobby
                }
            }
            catch (Exception e)
            {
                DpsMeterPlugin.Log?.LogDebug("compat check skipped: " + e.Message);
            }

            // Only in the pre-run lobby.
            Show(Run.instance == null && _issues.Count > 0);
        }

        private static bool ClientConnected()
        {
            List<NetworkClient> all = NetworkClient.allClients;
            return all != null && all.Count > 0 && all[0] != null && all[0].isConnected;
        }

        private void CheckClients()
        {
            float now = Time.unscaledTime;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                // The local player and users with no client connection are not checked.
                if (user == null || user.isLocalPlayer || user.connectionToClient == null) continue;
                uint id = user.netId.Value;
                // Grace counts from the first time this netId was seen.
                if (!_firstSeen.TryGetValue(id, out float since)) _firstSeen[id] = since = now;
                string name = Name(user.userName);
                if (MeterNetwork.ClientHellos.TryGetValue(user.connectionToClient.connectionId, out MeterNetwork.ClientHello hello))
                {
                    // Only the protocol decides compatibility. A different version with the same
                    // protocol raises no issue.
                    if (hello.Protocol != MeterSnapshotMessage.Protocol)
                        _issues.Add(name + " has " + VersionText(hello.Version, "an older or newer DPS Meter") + ", which cannot talk to your " + DpsMeterPlugin.Version + ": they will not see the meter.");
                    continue;
                }
                if (now - since > Grace)
                    _issues.Add(name + " does not have DPS Meter: they will not see the meter.");
            }
        }

        private void CheckHost()
        {
            // The first pass while connected starts the Grace timer for the host's data.
            if (_connectedSince < 0f) _connectedSince = Time.unscaledTime;
            if (MeterNetwork.VersionMismatch)
                _issues.Add("The host runs a different DPS Meter version than your " + DpsMeterPlugin.Version + ": you will not see the meter.");
            else if (!MeterNetwork.HasRemoteData && Time.unscaledTime - _connectedSince > Grace)
                _issues.Add("The host does not have DPS Meter: nobody will see the meter.");
        }

        // Without a game connection the Steam lobby's member data carries each member's protocol and
        // version: ours is published once per lobby, the host checks everyone, a joiner only the host.
        private void CheckParty()
        {
            Facepunch.Steamworks.Client steam = Facepunch.Steamworks.Client.Instance;
            Facepunch.Steamworks.Lobby lobby = steam?.Lobby;
            // Leaving the lobby clears the marker, so the next lobby gets our data published
            // again.
            if (lobby == null || !lobby.IsValid) { _publishedLobby = 0; return; }
            if (_publishedLobby != lobby.CurrentLobby)
            {
                lobby.SetMemberData(LobbyKey, ((int)MeterSnapshotMessage.Protocol) + "|" + DpsMeterPlugin.Version);
                _publishedLobby = lobby.CurrentLobby;
                _memberSeen.Clear();
            }
            ulong mine = steam.SteamId;
            bool iAmHost = lobby.Owner == mine;
            foreach (ulong id in lobby.GetMemberIDs())
            {
                if (id == mine) continue;
                // A joiner can only be seen by the host's meter, so the other members do not
                // matter to it.
                if (!iAmHost && id != lobby.Owner) continue;   // a joiner only checks the host
                string name = Name(steam.Friends.GetName(id));
                string who = iAmHost ? name : "The host (" + name + ")";
                string data = lobby.GetMemberData(id, LobbyKey);
                string[] parts = string.IsNullOrEmpty(data) ? null : data.Split('|');
                // Grace counts from the first time this member was seen in this lobby.
                if (!_memberSeen.TryGetValue(id, out float since)) _memberSeen[id] = since = Time.unscaledTime;
                // Missing or malformed data, with fewer than two parts, is reported as no
                // compatible mod once the grace has run out.
                if (parts == null || parts.Length < 2)
                {
                    if (Time.unscaledTime - since > Grace)
                        _issues.Add(who + ": no DPS Meter 0.8 or newer found." + (iAmHost ? " With an older version or none they will not see the meter." : " With an older version or none you will not see the meter."));
                }
                else if (parts[0] != ((int)MeterSnapshotMessage.Protocol).ToString())
                    _issues.Add(who + " has DPS Meter " + parts[1] + ", which cannot talk to your " + DpsMeterPlugin.Version + (iAmHost ? ": they" : ": you") + " will not see the meter.");
            }
        }

        private static string Name(string n) => string.IsNullOrEmpty(n) ? "A player" : n;

        // The other side's version when it sent one, the fallback text otherwise.
        private static string VersionText(string version, string fallback)
        {
            return string.IsNullOrEmpty(version) ? fallback : "DPS Meter " + version;
        }

        // The canvas sorts above the meter's, and the box has its own size, anchored at the top edge.
        private void Show(bool visible)
        {
            if (!visible)
            {
                if (_canvas != null && _canvas.enabled) _canvas.enabled = false;
                return;
            }
            if (_canvas == null) Build();
            StringBuilder sb = new StringBuilder(256).Append("<b>DPS Meter</b>");
            foreach (string issue in _issues) sb.Append('\n').Append(issue);
            _text.text = sb.ToString();
            // For example, two issues give 20 + 24 × 3 = 92 units of height.
            _box.sizeDelta = new Vector2(_box.sizeDelta.x, 20f + 24f * (_issues.Count + 1));   // one row per issue plus the title row
            if (!_canvas.enabled) _canvas.enabled = true;
        }

        private void Build()
        {
            GameObject c = new GameObject("DpsCompatCanvas");
            c.transform.SetParent(transform, false);
            _canvas = c.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 60;
            CanvasScaler scaler = c.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 1 scales by screen height only, so the box keeps its height at any aspect ratio.
            scaler.matchWidthOrHeight = 1f;

            GameObject box = new GameObject("Box", typeof(RectTransform));
            box.transform.SetParent(c.transform, false);
            _box = (RectTransform)box.transform;
            // Anchored and pivoted at the top centre, so the box hangs 16 units below the top edge
            // and grows downward as rows are added.
            _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0.5f, 1f);
            _box.anchoredPosition = new Vector2(0f, -16f);
            _box.sizeDelta = new Vector2(900f, 68f);
            Image bg = box.AddComponent<Image>();
            bg.color = BoxColor;
            // The box must not catch clicks meant for the lobby UI beneath it.
            bg.raycastTarget = false;

            GameObject tg = new GameObject("Text", typeof(RectTransform));
            tg.transform.SetParent(_box, false);
            _text = tg.AddComponent<HGTextMeshProUGUI>();
            _text.fontSize = 17f;
            _text.color = Warn;
            _text.alignment = TextAlignmentOptions.Center;
            // No wrapping keeps each issue on one row, which the height formula in Show relies on.
            // Overlong lines end in an ellipsis.
            _text.enableWordWrapping = false;
            _text.overflowMode = TextOverflowModes.Ellipsis;
            _text.raycastTarget = false;
            if (HGTextMeshProUGUI.defaultLanguageFont != null) _text.font = HGTextMeshProUGUI.defaultLanguageFont;
            RectTransform tr = _text.rectTransform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(14f, 8f);
            tr.offsetMax = new Vector2(-14f, -8f);
        }
    }
}
