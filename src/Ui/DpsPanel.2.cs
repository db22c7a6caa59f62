/*
 * Draws an on-screen DPS table for each player from the shared meter view, with optional
 * damage-source rows under each player and a separate view of the hits the player took. Awake
 * builds a screen-space canvas once, with a fixed pool of rows. Update handles the toggle, scope
 * and detail keys and calls Refresh at most once every 0.2 s of unscaled time. Refresh lets the
 * auto-scope logic pick the mode, retints the panel when the mode changes, then fills pooled rows
 * through SetRow, which writes text and colors only when they differ from that row's cache. Unused
 * rows are deactivated, and the panel height and position are recomputed on every refresh.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DpsMeter.Ui
{
    /// <summary>
    /// The on-screen panel: DPS per player plus the damage-source breakdown behind it. Reads the
    /// shared meter view, so a client sees the host's numbers.
    /// </summary>
    public sealed class DpsPanel : MonoBehaviour
    {
        // Overlay sized for 1920×1080 and scaled to the actual resolution.
        private const float RefreshInterval = 0.2f;
        /// <summary>
        /// Size of the row pool built once in Build; every fill loop stops at this index, so
        /// _rows[idx] stays in range.
        /// </summary>
        private const int MaxRows = 40;
        /// <summary>
        /// Row i is placed TopHeight + i * RowHeight below the panel top; for example, row 2 sits
        /// 45 + 44 = 89 units down.
        /// </summary>
        private const float RowHeight = 22f;
        private const float HeaderHeight = 30f;
        private const float LabelRowHeight = 15f;
        // Panel height = the header strip plus the column labels.
        private const float TopHeight = HeaderHeight + LabelRowHeight;
        /// <summary>
        /// Space left at the bottom for the hint line. The panel height is TopHeight + rows *
        /// RowHeight + FooterHeight + 4, so three rows give 45 + 66 + 18 + 4 = 133.
        /// </summary>
        private const float FooterHeight = 18f;
        private const float Pad = 10f;

        /// <summary>
        /// Static, so it is shared by every panel instance; MakeRow tints the average column with
        /// it, and ApplyScopeStyle rewrites it.
        /// </summary>
        private static Color AccentColor = ModePalette.Accent(ViewMode.Mobs); // retinted on scope change
        /// <summary>
        /// Indexed by the magnitude tier from Fmt.Compact; MagnitudeColor clamps the tier into
        /// 0..Length-1, so any higher tier reuses the last entry.
        /// </summary>
        private static readonly Color[] TierColors =
        {
            new Color(0.90f, 0.92f, 0.95f),
            new Color(0.48f, 0.88f, 0.52f),
            new Color(0.42f, 0.72f, 1.00f),
            new Color(0.76f, 0.56f, 1.00f),
            new Color(1.00f, 0.48f, 0.80f),
            new Color(1.00f, 0.48f, 0.80f),
            new Color(1.00f, 0.48f, 0.80f),
        };
        private static readonly Color NameColor = new Color(0.96f, 0.96f, 0.96f);
        private static readonly Color DetailColor = new Color(0.66f, 0.71f, 0.78f);
        private static readonly Color HintColor = new Color(0.45f, 0.50f, 0.58f);

        /// <summary>
        /// One pooled line of the table. Because it is a struct, it is always updated through ref
        /// _rows[idx]; writing to a copy would lose the cache updates.
        /// </summary>
        private struct Row
        {
            public RectTransform Root;
            public HGTextMeshProUGUI Left;   // name / source label
            public HGTextMeshProUGUI C1;     // current
            public HGTextMeshProUGUI C2;     // peak
            public HGTextMeshProUGUI C3;     // average
            // Each cell keeps the text it last rendered, so unchanged writes are skipped.
            public string CacheL;
            public string Cache1;
            public string Cache2;
            public string Cache3;
            /// <summary>
            /// 0 is a player row and 1 is a detail row; any other value makes SetRow redo the
            /// layout and reset the color caches.
            /// </summary>
            public int CacheStyle;               // -1 = not yet styled
            public Color CacheNameColor;
            public Color Cache1Color;
            public Color Cache2Color;
            public Color Cache3Color;
        }

        /// <summary>
        /// Toggled by the toggle key; combined with run, detail-screen and HUD state in ShouldShow.
        /// </summary>
        private bool _visible;
        private bool _expanded;
        private ViewMode _mode;
        /// <summary>
        /// Unscaled time of the next allowed Refresh, so the refresh rate does not depend on pause
        /// or slow motion.
        /// </summary>
        private float _nextRefresh;
        private int _sortScope;
        private IComparer<MeterView.PlayerView> _byScopeTotal;
        private bool _switchedForEncounter;   // did auto-scope change the mode for THIS encounter

        // Reused for the per-frame by-scope sort; repopulated and cleared each refresh.
        private readonly List<MeterView.PlayerView> _sorted = new List<MeterView.PlayerView>(8);
        /// <summary>
        /// Starts at int.MinValue so the first auto-scope check always counts as a new stage and
        /// resets the view to Mobs.
        /// </summary>
        private int _lastStageId = int.MinValue;
        private int _lastClearCount = int.MinValue;
        /// <summary>
        /// -1 matches no mode, so the first ApplyScopeStyle always applies a palette.
        /// </summary>
        private int _styledScope = -1;

        /// <summary>
        /// Sorts by descending total in _sortScope, then by ascending NetId. For example, totals
        /// 800 and 500 put the 800 player first, and two players tied at 300 with NetIds 2 and 5
        /// are ordered 2 then 5.
        /// </summary>
        private int CompareByScopeTotal(MeterView.PlayerView a, MeterView.PlayerView b)
        {
            int cmp = b.Scopes[_sortScope].Total.CompareTo(a.Scopes[_sortScope].Total);
            return cmp == 0 ? a.NetId.CompareTo(b.NetId) : cmp;  // stable tie-break: no player jitter
        }

        private Canvas _canvas;
        private RectTransform _panel;
        private Image _bg;
        private Image _accentBar;
        private HGTextMeshProUGUI _header;
        private HGTextMeshProUGUI _hint;
        private HGTextMeshProUGUI _totalLabel;
        private HGTextMeshProUGUI _lab1, _lab2, _lab3;
        private Row[] _rows;
        private int _activeRows;

        /// <summary>
        /// Reads the default visibility and builds the whole UI before the first Update, so the
        /// canvas state is correct from the first frame.
        /// </summary>
        private void Awake()
        {
            _visible = PluginConfig.VisibleByDefault.Value;
            Build();
            ApplyVisibility();
        }

        private void Update()
        {
            if (Input.GetKeyDown(PluginConfig.ToggleKey.Value)) { _visible = !_visible; ApplyVisibility(); }
            // Cycles the mode by hand; when auto-scope is on, the next stage or boss event can
            // change it again.
            if (Input.GetKeyDown(PluginConfig.ScopeKey.Value)) { _mode = DamageScopeNames.Next(_mode); }
            if (Input.GetKeyDown(PluginConfig.DetailKey.Value)) { _expanded = !_expanded; }

            bool show = ShouldShow();
            // Runs every frame, not only on refresh frames, so hiding and showing take effect at
            // once.
            if (_canvas != null && _canvas.enabled != show) { _canvas.enabled = show; }
            if (!show) { return; }
            // Throttles the rebuild of the row contents to RefreshInterval.
            if (Time.unscaledTime < _nextRefresh) { return; }
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Refresh();
        }

        private bool ShouldShow()
        {
            // Without a running Run there is nothing to show, and Refresh relies on Run.instance
            // being non-null.
            if (!_visible || Run.instance == null) { return false; }
            // While the detail screen is open the panel steps aside so it does not overlap it.
            if (DetailScreen.IsOpen) { return false; }
            if (PluginConfig.HideWithHud.Value && !HudVisibility.IsVisible()) { return false; }
            return true;
        }

        private void ApplyVisibility()
        {
            // Used after a visibility toggle, so the canvas updates on the same frame as the key
            // press.
            if (_canvas != null) { _canvas.enabled = ShouldShow(); }
        }

        // ------------------------------------------------------------------ building

        private void Build()
        {
            // The canvas is a child of this object and is also destroyed explicitly in OnDestroy.
            var canvasGo = new GameObject("DpsMeterCanvas");
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws this overlay above overlay canvases with a lower order.
            _canvas.sortingOrder = 50;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // The scale comes from height alone; on a 1440-pixel-tall screen, one unit is 1440 /
            // 1080 ≈ 1.33 pixels.
            scaler.matchWidthOrHeight = 1f; // fixed vertical size, width adapts to the aspect ratio

            float width = PluginConfig.PanelWidth.Value;   // construction time: no rebuild after resize
            float margin = PluginConfig.PanelMargin.Value;
            bool right = PluginConfig.AnchorRight.Value;

            var panelGo = new GameObject("Panel", typeof(RectTransform));
            panelGo.transform.SetParent(canvasGo.transform, false);
            _panel = (RectTransform)panelGo.transform;
            // Anchor and pivot are the same top corner, so the anchoredPosition offsets the panel
            // inward: a negative x from the right edge, a positive x from the left edge.
            Vector2 anchor = new Vector2(right ? 1f : 0f, 1f);
            _panel.anchorMin = _panel.anchorMax = anchor;
            _panel.pivot = anchor;
            _panel.anchoredPosition = new Vector2(right ? -margin : margin, -margin);
            // Starts at header height only; Refresh sets the real height from the number of rows.
            _panel.sizeDelta = new Vector2(width, HeaderHeight);

            _bg = panelGo.AddComponent<Image>();
            _bg.color = ModePalette.Background(ViewMode.Mobs);
            // Not a raycast target, so the panel does not take clicks meant for the game UI.
            _bg.raycastTarget = false;

            // A slim accent bar along the panel's left edge.
            var accentGo = new GameObject("AccentBar", typeof(RectTransform));
            accentGo.transform.SetParent(_panel, false);
            var accentRt = (RectTransform)accentGo.transform;
            accentRt.anchorMin = new Vector2(0f, 0f);
            accentRt.anchorMax = new Vector2(0f, 1f);
            accentRt.pivot = new Vector2(0f, 0.5f);
            accentRt.offsetMin = new Vector2(0f, 0f);
            // A 4-unit-wide strip that stretches the full panel height and follows it as the panel
            // resizes.
            accentRt.offsetMax = new Vector2(4f, 0f);
            _accentBar = accentGo.AddComponent<Image>();
            _accentBar.color = ModePalette.Accent(ViewMode.Mobs);
            _accentBar.raycastTarget = false;

            _header = MakeText(_panel, "Header", 19f, AccentColor, TextAlignmentOptions.Left); // retinted on mode change
            // A top-left rect; the y of -4 nudges the title down inside the header strip.
            SetRect(_header.rectTransform, Pad, -4f, width - 2 * Pad, HeaderHeight);

            _hint = MakeText(_panel, "Hint", 12f, HintColor, TextAlignmentOptions.Right);
            // Bottom-right of the panel.
            RectTransform hintRt = _hint.rectTransform;
            hintRt.anchorMin = hintRt.anchorMax = new Vector2(1f, 0f);
            hintRt.pivot = new Vector2(1f, 0f);
            hintRt.anchoredPosition = new Vector2(-Pad, 2f);
            // Anchored to the bottom-right corner, so the hint stays at the bottom as the panel
            // grows or shrinks.
            hintRt.sizeDelta = new Vector2(width - 2 * Pad, FooterHeight);

            _totalLabel = MakeText(_panel, "Total", 12f, HintColor, TextAlignmentOptions.Left);
            // Sits in the label row under the header, using the left 40% of the width; the column
            // labels take the right side.
            SetRect(_totalLabel.rectTransform, Pad + 4f, -HeaderHeight, width * 0.4f, LabelRowHeight);

            // The rate/peak/avg labels share the row below the header with the total and line up
            // with the value columns below.
            _lab1 = MakeText(_panel, "Lab1", 11f, HintColor, TextAlignmentOptions.Right);
            _lab2 = MakeText(_panel, "Lab2", 11f, HintColor, TextAlignmentOptions.Right);
            _lab3 = MakeText(_panel, "Lab3", 11f, HintColor, TextAlignmentOptions.Right);
            _lab1.text = "CUR"; _lab2.text = "PEAK"; _lab3.text = "AVG";
            LayoutColumns(_lab1.rectTransform, _lab2.rectTransform, _lab3.rectTransform, width, -HeaderHeight, LabelRowHeight);

            // All rows are created now and start inactive; SetRow activates and positions them as
            // needed.
            _rows = new Row[MaxRows];
            for (int i = 0; i < MaxRows; i++)
            {
                _rows[i] = MakeRow(i);
            }
        }

        /// <summary>
        /// Builds an inactive row with its four texts. The name and value cells get their real
        /// rects on the first SetRow, because CacheStyle -1 forces a restyle.
        /// </summary>
        private Row MakeRow(int index)
        {
            var go = new GameObject("Row" + index, typeof(RectTransform));
            go.transform.SetParent(_panel, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(PluginConfig.PanelWidth.Value, RowHeight);
            go.SetActive(false);

            return new Row
            {
                Root = rt,
                Left = MakeText(rt, "L", 16f, NameColor, TextAlignmentOptions.Left),
                C1 = MakeText(rt, "C1", 16f, NameColor, TextAlignmentOptions.Right),
                C2 = MakeText(rt, "C2", 16f, NameColor, TextAlignmentOptions.Right),
                C3 = MakeText(rt, "C3", 16f, AccentColor, TextAlignmentOptions.Right),
                CacheStyle = -1
            };
        }

        /// <summary>
        /// Creates a non-wrapping, overflowing text, so a long label draws past its rect instead of
        /// wrapping onto a second line.
        /// </summary>
        private static HGTextMeshProUGUI MakeText(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<HGTextMeshProUGUI>();
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            // Use the game's own font when one is loaded.
            if (HGTextMeshProUGUI.defaultLanguageFont != null)
            {
                t.font = HGTextMeshProUGUI.defaultLanguageFont;
            }
            return t;
        }

        /// <summary>
        /// Each column is 20% of the inner width, packed leftward from the right padding with
        /// 4-unit gaps. With width 300: inner 280, colW 56, right 290, so c3 starts at x 234, c2 at
        /// 174 and c1 at 114.
        /// </summary>
        private static void LayoutColumns(RectTransform c1, RectTransform c2, RectTransform c3, float width, float y, float h)
        {
            float colW = (width - 2 * Pad) * 0.2f;
            float right = width - Pad;
            SetRect(c3, right - colW, y, colW, h);
            SetRect(c2, right - colW * 2f - 4f, y, colW, h);
            SetRect(c1, right - colW * 3f - 8f, y, colW, h);
        }

        // The name/source column must not overlap the numbers or run off a narrower panel.
        private static float NameColumnWidth(float width, float indent)
        {
            // With width 300 and indent 10: colW 56, so 300 - 168 - 12 - 10 - 10 = 100; the result
            // never goes below 40.
            float colW = (width - 2 * Pad) * 0.2f;
            return Mathf.Max(40f, width - colW * 3f - 12f - indent - Pad);
        }

        /// <summary>
        /// Uses a top-left anchor and pivot, so y is measured downward from the parent's top as a
        /// negative offset.
        /// </summary>
        private static void SetRect(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // ------------------------------------------------------------------ filling

        private void Refresh()
        {
            // Read on each refresh; it is used for the detail layout passed to SetRow and for the
            // panel size.
            float width = PluginConfig.PanelWidth.Value;
            Run.instance.GetRunStopwatch();
            // Runs before ApplyScopeStyle, so a mode change made here is retinted before any row
            // is filled this refresh.
            UpdateAutoScope();
            ApplyScopeStyle();

            // One pipeline for every scope: everything reads the shared meter view.
            IReadOnlyList<MeterView.PlayerView> players = MeterNetwork.View.Players;

            if (_mode == ViewMode.Taken)
            {
                // The Taken view has its own fill path and returns the number of rows it used.
                int takenRows = RefreshTaken(width);
                // Hides the rows still active from the previous refresh beyond the new count.
                for (int i = takenRows; i < _activeRows; i++) { _rows[i].Root.gameObject.SetActive(false); }
                _activeRows = takenRows;
                _panel.sizeDelta = new Vector2(width, TopHeight + takenRows * RowHeight + FooterHeight + 4f);
                UpdateVerticalPosition();
                return;
            }

            // The mode mapped to an index into each player's Scopes array.
            int scope = (int)DamageScopeNames.ToScope(_mode);
            float scopeTotal = 0f;
            float scopeDur = 0f;   // for the boss header clock
            // Sums all players' totals for the share percentages and the Σ label, and keeps the
            // longest duration for the boss clock.
            for (int i = 0; i < players.Count; i++)
            {
                scopeTotal += players[i].Scopes[scope].Total;
                if (players[i].Scopes[scope].Duration > scopeDur) { scopeDur = players[i].Scopes[scope].Duration; }
            }

            // Takes the highest stage index among players with damage in this scope; 0 leaves the
            // stage tag out of the title.
            int header = 0;
            for (int i = 0; i < players.Count; i++)
            {
                MeterView.ScopeView s = players[i].Scopes[scope];
                if (s.Total > 0f && s.StageIndex > header) { header = s.StageIndex; }
            }
            string title = "DPS · " + DamageScopeNames.Display(_mode).ToUpperInvariant();
            if (header > 0) { title += "  [S" + header.ToString() + "]"; }
            if (_mode == ViewMode.Boss && scopeDur > 0f) { title += "   " + FormatClock(scopeDur); }
            _header.text = title;
            _hint.text = (_expanded ? "F6 collapse" : "F6 expand") + " · F7 view · F8 hide · " + PluginConfig.ScreenKey.Value + " detail";

            // The Σ label shows only when some damage exists in this scope.
            if (scopeTotal > 0f)
            {
                Color totalColor;
                _totalLabel.text = "Σ " + CompactTinted(scopeTotal, false, out totalColor);
                _totalLabel.color = totalColor;
            }
            else { _totalLabel.text = ""; }

            // Restores the column labels, which RefreshTaken blanks.
            _lab1.text = "CUR"; _lab2.text = "PEAK"; _lab3.text = "AVG";

            int idx = 0;
            // Only players with a positive total in the scope get a row.
            _sorted.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].Scopes[scope].Total > 0f) { _sorted.Add(players[i]); }
            }
            _sortScope = scope;  // comparer reads the scope through this field; no per-frame closure
            // Created once and reused on every refresh.
            _byScopeTotal ??= Comparer<MeterView.PlayerView>.Create(CompareByScopeTotal);
            _sorted.Sort(_byScopeTotal);
            foreach (MeterView.PlayerView p in _sorted)
            {
                if (idx >= MaxRows) { break; }
                MeterView.ScopeView s = p.Scopes[scope];

                RoR2.NetworkUser user = PlayerLookup.FindNetworkUser(p.NetId);
                // Prefers the live network user name, then the name from the view, then "Player".
                string name = user != null && !string.IsNullOrEmpty(user.userName) ? user.userName : p.Name;
                if (string.IsNullOrEmpty(name)) { name = "Player"; }
                // Share of the scope, shown only when there is more than one player.
                if (scopeTotal > 0f && players.Count > 1)
                { name += "  " + Fmt.Percent(s.Total / scopeTotal * 100.0, 0); }

                string c1, c2, c3;
                Color col1, col2, col3;
                c1 = CompactTinted(s.Dps, false, out col1);
                c2 = CompactTinted(s.PeakDps, false, out col2);
                c3 = CompactTinted(s.AvgDps, false, out col3);

                SetRow(ref _rows[idx], idx, 0, width, PlayerColor(p.NetId), name, c1, c2, c3, col1, col2, col3);
                idx++;

                // Each player's source rows follow the player row directly and are limited by both
                // the pool size and MaxDetailRows.
                if (_expanded)
                {
                    CharacterBody body = PlayerLookup.FindBodyByNetId(p.NetId);
                    int rows = 0;
                    foreach (SourceRow src in s.Sources)
                    {
                        if (idx >= MaxRows) { break; }
                        if (rows >= PluginConfig.MaxDetailRows.Value) { break; }
                        // The share is relative to this player's total, not to the scope total;
                        // for example, 150 of 600 gives 25.0%.
                        double share = s.Total > 0f ? src.Damage / s.Total * 100.0 : 0.0;
                        Color srcColor;
                        string srcDamage = CompactTinted(src.Damage, true, out srcColor);
                        // Detail rows leave the current column empty, put the share in the peak
                        // column and put the damage in the average column.
                        SetRow(ref _rows[idx], idx, 1, width, DetailColor, SourceNames.Label(src.Key, body),
                            "", Fmt.Percent(share, 1), srcDamage, DetailColor, DetailColor, srcColor);
                        idx++;
                        rows++;
                    }
                }
            }

            if (idx == 0)
            {
                // The placeholder message is chosen in order: version mismatch first, then a
                // remote client with no host data yet, then simply no damage.
                string msg = MeterNetwork.VersionMismatch ? "host has a different mod version"
                           : MeterNetwork.IsRemote && !MeterNetwork.HasRemoteData ? "waiting for host (needs the mod)"
                           : "no damage recorded yet";
                SetRow(ref _rows[0], 0, 1, width, DetailColor, msg, "", "", "", DetailColor, DetailColor, DetailColor);
                idx = 1;
            }

            // Deactivates leftover rows only up to the previous count, because rows beyond it are
            // already inactive.
            for (int i = idx; i < _activeRows; i++) { _rows[i].Root.gameObject.SetActive(false); }
            _activeRows = idx;

            // Sets the height from the rows used; the placeholder counts as one row.
            _panel.sizeDelta = new Vector2(width, TopHeight + idx * RowHeight + FooterHeight + 4f);
            UpdateVerticalPosition();
        }

        // Automatic scope: normal DPS during mobs, boss DPS once a boss fight is in progress.
        //   new stage      -> revert to normal DPS
        //   boss encounter starts -> switch to boss DPS
        //   boss encounter ends   -> the view stays; the next stage reverts it
        //   F7 overrides at any time; the next event switches automatically again.
        private void UpdateAutoScope()
        {
            // When auto-scope is off, only the scope key changes the mode.
            if (!PluginConfig.AutoScope.Value) { return; }

            // New stage (or a fresh run): Stage's own instance id, checked together with the run's
            // stage clear count, which also changes when a stage is revisited.
            int stageId = Stage.instance != null ? Stage.instance.GetInstanceID() : 0;
            // -1 when there is no run, so starting a run also counts as a change.
            int clearCount = Run.instance != null ? Run.instance.stageClearCount : -1;
            // Any change resets the view to Mobs and returns, so the boss check waits for the next
            // refresh.
            if (stageId != _lastStageId || clearCount != _lastClearCount)
            {
                _lastStageId = stageId;
                _lastClearCount = clearCount;
                _mode = ViewMode.Mobs;
                _switchedForEncounter = false;
                DpsMeterPlugin.Log?.LogDebug("auto-scope: new stage, showing Mobs");
                return;
            }

            // Don't auto-switch away from the Taken view; only F7 leaves it.
            if (_mode == ViewMode.Taken) { return; }

            // Edge-detect per encounter so a manual F7 override is not fought every frame.
            bool bossNow = IsBossEncounterActive();
            // Switches to Boss once per encounter; if the user leaves Boss during the fight, the
            // flag stops it from switching back.
            if (bossNow && !_switchedForEncounter)
            {
                _mode = ViewMode.Boss;
                _switchedForEncounter = true;
                DpsMeterPlugin.Log?.LogDebug("auto-scope: boss encounter, showing Boss "
                    + $"(hostFlag={MeterNetwork.View.BossEncounterActive}, charging={TeleporterCharging()})");
            }
            else if (!bossNow && _switchedForEncounter)
            {
                // Clears the flag when the fight ends, so a later encounter on the same stage can
                // switch again; the mode itself is left as it is.
                _switchedForEncounter = false;
                DpsMeterPlugin.Log?.LogDebug("auto-scope: boss encounter ended");
            }
        }

        /// <summary>
        /// Treated as active when the meter view's flag is set or the local teleporter is charging.
        /// </summary>
        private static bool IsBossEncounterActive()
        {
            return MeterNetwork.View.BossEncounterActive || TeleporterCharging();
        }

        private static bool TeleporterCharging()
        {
            TeleporterInteraction tele = TeleporterInteraction.instance;
            return tele != null && tele.isCharging;
        }

        // Retints the panel with the scope's palette from ModePalette, only on an actual scope
        // transition (auto or F7).
        private void ApplyScopeStyle()
        {
            // Restyles only when the mode differs from the last styled one, so this check is the
            // whole cost on most refreshes.
            if (_styledScope == (int)_mode) { return; }
            _styledScope = (int)_mode;

            // Also changes the tint that new rows would get from MakeRow, because the field is
            // static.
            AccentColor = ModePalette.Accent(_mode);

            _header.color = AccentColor;
            _accentBar.color = AccentColor;
            _bg.color = ModePalette.Background(_mode);

            // Colors are cached per row, so invalidate the per-cell caches to let this frame's
            // normal updates re-apply them.
            for (int i = 0; i < _rows.Length; i++) { _rows[i].CacheStyle = -1; }
        }

        /// <summary>
        /// Recomputes both coordinates from the current config on every refresh and assigns the
        /// position only when it has changed.
        /// </summary>
        private void UpdateVerticalPosition()
        {
            float margin = PluginConfig.PanelMargin.Value;
            float y = margin;

            // Dodge HUD elements only when the dodge is enabled; otherwise stay where the user placed it.
            if (PluginConfig.AvoidHudElements.Value)
            {
                // The top offset comes from HudLayout, based on the current HUD state, this
                // canvas, the margin and a gap of 8.
                y = HudLayout.TopOffset(HudVisibility.Current, _canvas, margin, 8f);
            }

            bool right = PluginConfig.AnchorRight.Value;
            Vector2 pos = new Vector2(right ? -margin : margin, -y);
            if (_panel.anchoredPosition != pos) { _panel.anchoredPosition = pos; }
        }

        /// <summary>
        /// Fills the Taken view from one player's incoming-hit list and returns the number of rows
        /// used, which is at least 1.
        /// </summary>
        private int RefreshTaken(float width)
        {
            _header.text = "DPS · TAKEN";
            _hint.text = "F7 view · F8 hide · " + PluginConfig.ScreenKey.Value + " detail";
            _totalLabel.text = "";
            _lab1.text = ""; _lab2.text = ""; _lab3.text = "";
            // Any player's taken feed will do, but the local player's wins once it has entries.
            IReadOnlyList<MeterView.PlayerView> players = MeterNetwork.View.Players;
            // Starts with the first non-empty feed and replaces it with the local player's feed
            // when that one is non-empty.
            List<IncomingEvent> events = null;
            for (int p = 0; p < players.Count; p++)
            {
                if (players[p].Taken.Count == 0) { continue; }
                if (events == null) { events = players[p].Taken; }
                RoR2.NetworkUser u = PlayerLookup.FindNetworkUser(players[p].NetId);
                if (u != null && u.isLocalPlayer) { events = players[p].Taken; break; }
            }

            if (events == null || events.Count == 0)
            {
                SetRow(ref _rows[0], 0, 1, width, DetailColor, "nothing has hit you yet", "", "", "", DetailColor, DetailColor, DetailColor);
                return 1;
            }

            // For example, MaxDetailRows 5 allows 7 rows; the limit never goes above the pool
            // size.
            int cap = Mathf.Min(PluginConfig.MaxDetailRows.Value + 2, MaxRows);
            int idx = 0;
            for (int i = 0; i < events.Count && idx < cap; i++, idx++)
            {
                IncomingEvent e = events[i];
                // The attacker's body is turned into a label through the same naming as damage
                // sources, with no body context.
                string first = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, e.AttackerBody), null);
                string line = first;
                string kind = SourceNames.Label(e.SourceKey, null);
                if (kind != first) { line += " · " + kind; } // a body, or an environment damage type
                Color damageColor;
                // The first event is drawn as a main row with full tier colors; later events use
                // dimmed detail colors.
                string damage = CompactTinted(e.Damage, idx != 0, out damageColor);
                SetRow(ref _rows[idx], idx, idx == 0 ? 0 : 1, width,
                    idx == 0 ? NameColor : DetailColor,
                    line, "",
                    e.Count > 1 ? "×" + e.Count : "",
                    damage,
                    DetailColor, DetailColor, damageColor);
            }
            return idx;
        }

        /// <summary>
        /// Writes one pooled row: it activates and positions the row, restyles it when the style
        /// changes, then updates only the colors and texts that differ from the cache.
        /// </summary>
        private void SetRow(ref Row row, int index, int style, float width, Color nameColor,
                            string left, string c1, string c2, string c3, Color col1, Color col2, Color col3)
        {
            if (!row.Root.gameObject.activeSelf) { row.Root.gameObject.SetActive(true); }
            // Set on every call, because a pooled row can move to a different index between
            // refreshes.
            row.Root.anchoredPosition = new Vector2(0f, -(TopHeight + index * RowHeight));

            if (row.CacheStyle != style)
            {
                row.CacheStyle = style;
                bool detail = style == 1;
                // Detail rows use a smaller font and a 24-unit indent; player rows use 16 and the
                // standard padding.
                float size = detail ? 14f : 16f;
                float indent = detail ? 24f : Pad;
                row.C1.fontSize = size; row.C2.fontSize = size; row.C3.fontSize = size;
                row.Left.fontSize = size;
                SetRect(row.Left.rectTransform, indent, 0f, NameColumnWidth(width, indent), RowHeight);
                LayoutColumns(row.C1.rectTransform, row.C2.rectTransform, row.C3.rectTransform, width, 0f, RowHeight);
                // The per-cell color caches must not outlive the style, so every color is
                // re-applied after a restyle.
                row.CacheNameColor = new Color(-1, -1, -1, -1);
                row.Cache1Color = new Color(-1, -1, -1, -1);
                row.Cache2Color = new Color(-1, -1, -1, -1);
                row.Cache3Color = new Color(-1, -1, -1, -1);
            }

            if (row.CacheNameColor != nameColor) { row.CacheNameColor = nameColor; row.Left.color = nameColor; }
            if (row.Cache1Color != col1) { row.Cache1Color = col1; row.C1.color = col1; }
            if (row.Cache2Color != col2) { row.Cache2Color = col2; row.C2.color = col2; }
            if (row.Cache3Color != col3) { row.Cache3Color = col3; row.C3.color = col3; }
            // String comparison by value, so unchanged text is not reassigned to TextMeshPro.
            if (row.CacheL != left) { row.CacheL = left; row.Left.text = left; }
            if (row.Cache1 != c1) { row.Cache1 = c1; row.C1.text = c1; }
            if (row.Cache2 != c2) { row.Cache2 = c2; row.C2.text = c2; }
            if (row.Cache3 != c3) { row.Cache3 = c3; row.C3.text = c3; }
        }

        /// <summary>
        /// Relative luminance below which a player's body color is lightened.
        /// </summary>
        private const float ColorBrightnessFloor = 0.45f;

        // The player's body tint, brightened if it is too dark to read on the dark panel.
        private static Color PlayerColor(uint netId)
        {
            CharacterBody body = PlayerLookup.FindBodyByNetId(netId);
            // When the body cannot be found, the name is drawn in the default name color.
            if (body == null) { return NameColor; }

            Color c = body.bodyColor;
            // Uses the Rec. 709 luminance weights. Pure blue gives lum 0.0722 and boost (0.45 -
            // 0.0722) / 0.45 ≈ 0.84, so it moves about 67% toward white.
            float lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            if (lum < ColorBrightnessFloor)
            {
                // Lerp toward white, proportionally to how dark it was.
                float boost = (ColorBrightnessFloor - lum) / ColorBrightnessFloor;
                c = Color.Lerp(c, Color.white, boost * 0.8f);
            }
            // Forces full opacity, so a translucent body color does not fade the name.
            c.a = 1f;
            return c;
        }

        // The palette to use for a magnitude tier, honoring ColorByMagnitude and detail-row
        // dimming; shared by every value column so they stay in sync about what a given
        // magnitude means.
        private static Color MagnitudeColor(int tier, bool detail = false)
        {
            // When magnitude coloring is off, every value uses the plain name or detail color.
            if (!PluginConfig.ColorByMagnitude.Value) { return detail ? DetailColor : NameColor; }
            if (tier < 0) { tier = 0; }
            if (tier >= TierColors.Length) { tier = TierColors.Length - 1; }
            Color c = TierColors[tier];
            // Detail rows blend 45% toward the detail gray, so they stay tier-tinted but quieter
            // than the player rows.
            return detail ? Color.Lerp(c, DetailColor, 0.45f) : c;
        }

        // Compact text for a value plus the color of its magnitude tier.
        private static string CompactTinted(double value, bool detail, out Color color)
        {
            int tier;
            // Fmt.Compact returns both the shortened text and the tier that picks the color.
            string text = Fmt.Compact(value, out tier);
            color = MagnitudeColor(tier, detail);
            return text;
        }

        // "MM:SS" for a boss encounter's on-screen duration header.
        private static string FormatClock(float seconds)
        {
            // Negative input is shown as 0:00. For example, 125.7 seconds floors to 125 and shows
            // as "2:05"; minutes are not capped at 59.
            if (seconds < 0f) { seconds = 0f; }
            int total = Mathf.FloorToInt(seconds);
            return $"{total / 60}:{(total % 60):00}";
        }

        private void OnDestroy()
        {
            // Removes the canvas and every row under it.
            if (_canvas != null) { UnityEngine.Object.Destroy(_canvas.gameObject); }
        }
    }
}
