using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DpsMeter.Net;
using static DpsMeter.Net.MeterView;
using DpsMeter.Reporting;
using DpsMeter.Tracking;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DpsMeter.Ui
{
    /// <summary>
    /// The bigger look at the meter. On a run it is a damage breakdown: every source, its damage, share, hits,
    /// crit rate and average hit, with the carriers that dealt it at the right. Built by hand.
    /// After a run the same key opens the run log: the whole run, or one stage at a time.
    /// </summary>
    public sealed class DetailScreen : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }

        private ViewMode _mode = ViewMode.Mobs;
        private RunHistory.Mode _histMode = RunHistory.Mode.Both;
        /// <summary>
        /// -1 is the whole run. Otherwise it is an index into RunHistory.Places.
        /// </summary>
        private int _place = -1;

        // Rows scrolled off the top of the list, moved by the mouse wheel.
        private int _scroll;

        /// <summary>
        /// This is both the pre-built row count and the most rows one page draws.
        /// </summary>
        private const int MaxRows = 34;
        private const float RowHeight = 24f;
        private const float HeaderHeight = 40f;
        private const float TabHeight = 26f;
        private const float ColHeadHeight = 22f;
        private const float FooterHeight = 26f;
        private const float ContentWidth = 1120f;
        private const float Pad = 18f;

        // Up to three carriers per source, each a portrait and its share.
        private const int ByMax = 3;
        private const float BySlot = 56f;
        private const float ByIcon = 15f;
        private const float ByGap = 10f;

        private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.74f);
        private static readonly Color Dim = PanelStyle.Hint;
        private static readonly Color Head = PanelStyle.Detail;
        private static readonly Color Stripe = new Color(1f, 1f, 1f, 0.02f);

        // Left edge of each column as a fraction of the base width.
        private static readonly float[] ColFrac = { 0f, 0.42f, 0.55f, 0.66f, 0.77f, 0.89f };
        /// <summary>
        /// The lane starts at zero columns, so a first ApplyByWidth(0) changes nothing.
        /// </summary>
        private int _byCols;
        private float _byWidth;
        private float BaseWidth => ContentWidth - Pad * 2f - _byWidth;

        private void ApplyByWidth(int n)
        {
            // Layout is only redone when the carrier count changes, so steady refreshes leave the
            // cells in place.
            if (n == _byCols) return;
            _byCols = n;
            // Two carriers give 10 + 2 * 56 = 122 px, which BaseWidth gives up to the lane.
            _byWidth = n == 0 ? 0f : ByGap + n * BySlot;
            for (int h = 0; h < _colHeads.Length; h++)
                PlaceCell(_colHeads[h].rectTransform, h, -(HeaderHeight + TabHeight), ColHeadHeight, 0f);
            for (int i = 0; i < _rows.Length; i++)
            {
                // Setting -1 makes the next SetRow re-place the cells against the new base width.
                _rows[i].CacheStyle = -1;      // reshape the cells on the next SetRow
                PlaceBy(_rows[i]);
            }
        }

        // The By lane sits after the last real column and is measured in pixels.
        private void PlaceBy(Row row)
        {
            float x = Pad + BaseWidth + ByGap;
            for (int i = 0; i < ByMax; i++)
            {
                // The icon is 15 px, vertically centred on the 24 px row: its top sits at -12 +
                // 7.5.
                Place(row.ByIcon[i].rectTransform, x + i * BySlot, -RowHeight / 2f + ByIcon / 2f, ByIcon, ByIcon);
                // The percentage takes the rest of the 56 px slot after the icon and a 3 px gap,
                // which is 37 px.
                Place(row.ByText[i].rectTransform, x + i * BySlot + ByIcon + 3f, 0f, BySlot - ByIcon - 4f, RowHeight);
            }
        }

        private bool _built;
        private bool _postGame;          // the mode the panel is open in, so the keys know what they are looking at
        private int _histRows;
        private Canvas _canvas;
        private RectTransform _content;
        private Image _contentImg;
        private HGTextMeshProUGUI _title;
        private HGTextMeshProUGUI _titleRight;
        private HGTextMeshProUGUI _tabs;
        private Image _strip;

        // The footer is one of two lines and they share the bottom corner, so only one of them draws.
        private RectTransform _footLive;
        private RectTransform _footLog;
        private FootItem[] _footLiveItems;
        private FootItem[] _footLogItems;
        private bool _footLaidOut;

        private HGTextMeshProUGUI[] _colHeads;
        private Row[] _rows;
        private int _activeRows;
        private float _nextRefresh;

        private readonly List<Line> _lines = new List<Line>(64);

        // ---- the hint that the run log is there, shown after a game
        private Canvas _hintCanvas;
        private HGTextMeshProUGUI _hint;
        private const float IconSize = 16f;
        private const float IconGap = 5f;

        // ---- the monospace tag for figures, so they line up down a column. The font's own digits are proportional.
        private string _mspace;

        private void Update()
        {
            if (Input.GetKeyDown(PluginConfig.ScreenKey.Value)) Toggle();
            UpdateHint();

            if (!IsOpen) return;
            // The panel closes when there is no run left to read.
            if (Run.instance == null)
            {
                Close();
                return;
            }
            // The key reads the panel, not the run: on a run it turns the damage view, on the run log it turns
            // where the numbers are summed.
            if (Input.GetKeyDown(PluginConfig.ScopeKey.Value))
            {
                // This cycles through three values by their integer order, so RunHistory.Mode must
                // number exactly 0, 1 and 2 in the same order as the boards array in
                // RefreshHistory, which is indexed with the same cast.
                if (_postGame) _histMode = (RunHistory.Mode)((int)(_histMode + 1) % 3);
                else _mode = DamageScopeNames.Next(_mode);
                _scroll = 0;
                _nextRefresh = 0f;
            }
            // On the run log one key pair pages through the stages, with the whole run before the first.
            if (_postGame)
            {
                int turn = Input.GetKeyDown(PluginConfig.NextStageKey.Value) ? 1 : Input.GetKeyDown(PluginConfig.PrevStageKey.Value) ? -1 : 0;
                if (turn != 0)
                {
                    int total = RunHistory.Places.Count + 1;            // the whole run sits before the first stage
                    // Shifting by one maps the whole run (-1) to 0, and adding total keeps the
                    // dividend non-negative, because C# % keeps the sign of the left side. With 3
                    // stages, total is 4: from -1 a step back gives (-1+1-1+4)%4-1 = 2, the last
                    // stage, and from 2 a step forward gives (2+1+1+4)%4-1 = -1, the whole run
                    // again.
                    _place = (_place + 1 + turn + total) % total - 1;
                    _scroll = 0;
                    _nextRefresh = 0f;
                }
            }
            // The wheel scrolls the rows: up toward the top of the list.
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
            {
                // A positive delta means the wheel went up, which moves toward the top. Each notch
                // moves 3 rows, and the lower clamp is 0.
                _scroll = Mathf.Max(0, _scroll - Mathf.RoundToInt(wheel) * 3);
                _nextRefresh = 0f;
            }
            // Refresh runs at most four times a second on unscaled time, so it still ticks while
            // the game is paused. Setting _nextRefresh to 0 earlier in the frame makes it redraw
            // right away.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        private void Toggle()
        {
            if (IsOpen) Close();
            else
            {
                // It opens on the run, and once a game has ended it opens on the run log instead.
                if (Run.instance == null) return;
                if (!_built) Build();
                // This is fixed for the whole opening. Update's keys read this flag, not the game
                // state.
                _postGame = GameOverController.instance != null && RunHistory.Places.Count > 0;
                // The page is kept between openings, but it falls back to the whole run when the
                // kept index is past the end of the stage list.
                if (_place >= RunHistory.Places.Count) _place = -1;        // the whole run, then every stage as its own page
                // The height is measured once per opening, so paging between stages keeps the
                // panel the same size.
                if (_postGame) _histRows = HistoryRows();   // the height is read once, page to page does not resize the panel
                IsOpen = true;
                _canvas.enabled = true;
                _nextRefresh = 0f;
                Refresh();
            }
        }

        private void Close()
        {
            IsOpen = false;
            if (_canvas != null) _canvas.enabled = false;
        }

        private void Build()
        {
            _built = true;
            var go = new GameObject("DpsDetailCanvas");
            go.transform.SetParent(transform, false);

            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The hint canvas uses the same sorting order.
            _canvas.sortingOrder = 55;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows the screen height only, against a 1080 reference.
            scaler.matchWidthOrHeight = 1f;

            var backdropGo = new GameObject("Backdrop", typeof(RectTransform));
            backdropGo.transform.SetParent(go.transform, false);
            var bd = (RectTransform)backdropGo.transform;
            bd.anchorMin = Vector2.zero;
            bd.anchorMax = Vector2.one;
            bd.offsetMin = bd.offsetMax = Vector2.zero;
            var backdrop = backdropGo.AddComponent<Image>();
            backdrop.color = Backdrop;
            backdrop.raycastTarget = false;

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(go.transform, false);
            _content = (RectTransform)contentGo.transform;
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = new Vector2(ContentWidth, 400f); // height re-sized per refresh
            // The body fill; clicks pass through it.
            _contentImg = contentGo.AddComponent<Image>();
            _contentImg.color = PanelStyle.Screen;
            _contentImg.raycastTarget = false;

            _strip = PanelStyle.Chrome(_content, HeaderHeight);

            _title = Text(_content, "Title", 20f, PanelStyle.Title(ViewMode.Mobs), TextAlignmentOptions.Left);
            _title.fontStyle = FontStyles.Bold;
            // The title ends at 690 px and the right-hand title starts at 448. The right-hand text
            // is right-aligned, so it keeps to the right edge.
            Place(_title.rectTransform, Pad, 0f, ContentWidth - Pad * 2f - 412f, HeaderHeight);

            // The right side of the header: the stage, the player, or the page of the run log.
            _titleRight = Text(_content, "TitleRight", 15f, Dim, TextAlignmentOptions.Right);
            Place(_titleRight.rectTransform, 448f, 0f, ContentWidth - Pad - 448f, HeaderHeight);

            _tabs = Text(_content, "Tabs", 15f, Dim, TextAlignmentOptions.Left);
            Place(_tabs.rectTransform, Pad, -HeaderHeight, ContentWidth - Pad * 2f, TabHeight);

            // The last head is the By lane's.
            string[] titles = { "Source", "Damage", "Share", "Hits", "Crit", "Avg hit", "By" };
            _colHeads = new HGTextMeshProUGUI[titles.Length];
            for (int h = 0; h < titles.Length; h++)
            {
                // Head 0 (Source) and head 6 (By) are left-aligned. The figure heads are
                // right-aligned to match their cells.
                _colHeads[h] = Text(_content, "H" + h, 12f, Dim, h == 0 || h == 6 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                _colHeads[h].text = titles[h];
                PlaceCell(_colHeads[h].rectTransform, h, -(HeaderHeight + TabHeight), ColHeadHeight, 0f);
            }

            _rows = new Row[MaxRows];
            for (int i = 0; i < MaxRows; i++) _rows[i] = MakeRow(i);

            _footLive = Footer("FootLive", out _footLiveItems,
                new object[]
                {
                    new[] { PanelStyle.KeyName(PluginConfig.ScopeKey.Value) }, "View",
                    new[] { "Wheel" }, "Scroll",
                    new[] { PanelStyle.KeyName(PluginConfig.ScreenKey.Value) }, "Close",
                });
            _footLog = Footer("FootLog", out _footLogItems,
                new object[]
                {
                    new[] { PanelStyle.KeyName(PluginConfig.ScopeKey.Value) }, "Mobs, boss or both",
                    new[] { PanelStyle.KeyName(PluginConfig.PrevStageKey.Value), PanelStyle.KeyName(PluginConfig.NextStageKey.Value) }, "Stage",
                    new[] { "Wheel" }, "Scroll",
                    new[] { PanelStyle.KeyName(PluginConfig.ScreenKey.Value) }, "Close",
                });
            _canvas.enabled = false;
        }

        private Row MakeRow(int index)
        {
            var rowGo = new GameObject("R" + index, typeof(RectTransform));
            rowGo.transform.SetParent(_content, false);
            var root = (RectTransform)rowGo.transform;
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(ContentWidth, RowHeight);
            // Rows start hidden. SetRow shows a row and FinishRows hides it again.
            rowGo.SetActive(false);

            var backGo = new GameObject("Back", typeof(RectTransform));
            backGo.transform.SetParent(root, false);
            var back = backGo.AddComponent<Image>();
            // Clear until refresh picks Stripe or clear, so reused rows never flash a wrong tint.
            back.raycastTarget = false;
            back.color = Color.clear;
            var backRt = (RectTransform)backGo.transform;
            backRt.anchorMin = Vector2.zero;
            backRt.anchorMax = Vector2.one;
            backRt.offsetMin = backRt.offsetMax = Vector2.zero;

            // There are six cells, one per entry in ColFrac.
            var cells = new HGTextMeshProUGUI[ColFrac.Length];
            for (int c = 0; c < ColFrac.Length; c++)
            {
                cells[c] = Text(root, "C" + c, 15f, Head, c == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                PlaceCell(cells[c].rectTransform, c, 0f, RowHeight, 0f);
            }

            // The row's portrait or source icon, where there is one. Only the first cell indents for it.
            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(root, false);
            var icon = iconGo.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.enabled = false;

            // Who did it, portrait then percentage. Pre-built and only enabled on a source row that has any.
            var byIcon = new Image[ByMax];
            var byText = new HGTextMeshProUGUI[ByMax];
            for (int i = 0; i < ByMax; i++)
            {
                byIcon[i] = PanelStyle.Fill(root, "ByIcon" + i, Color.white).GetComponent<Image>();
                byIcon[i].preserveAspect = true;
                byIcon[i].enabled = false;
                byText[i] = Text(root, "ByText" + i, 13f, Dim, TextAlignmentOptions.Left);
            }

            // CacheStyle -1 makes the first SetRow place the cells.
            var row = new Row { Root = root, Back = back, Icon = icon, Cells = cells, CacheStyle = -1, ByIcon = byIcon, ByText = byText };
            PlaceBy(row);
            return row;
        }

        // Runs of digits get a fixed monospaced advance so figures line up down a column; the k/m letter stays
        // proportional. The advance is measured once off the first cell's font and shared by every cell.
        private string Figure(HGTextMeshProUGUI cell, string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (_mspace == null)
            {
                // The advance is in em: the width of "0" divided by the font size, with 0.55 em
                // when the size is zero. Because the unit is em, the one cached tag still fits the
                // 14 and 16 point cells that share the font. For example, an 8.25 px "0" at 15 pt
                // gives 0.55.
                float advance = cell.fontSize > 0f ? cell.GetPreferredValues("0").x / cell.fontSize : 0.55f;
                // Invariant culture keeps a dot as the decimal separator inside the tag whatever
                // the system locale is.
                _mspace = "<mspace=" + advance.ToString("0.###", CultureInfo.InvariantCulture) + "em>";
            }
            var sb = new StringBuilder(text.Length + 24);
            for (int i = 0; i < text.Length;)
            {
                if (char.IsDigit(text[i]))
                {
                    int start = i;
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                    // Each digit run is wrapped on its own, so "12.5k" becomes the 12 wrapped,
                    // then ".", then the 5 wrapped, then "k".
                    sb.Append(_mspace).Append(text, start, i - start).Append("</mspace>");
                }
                else
                {
                    sb.Append(text[i]);
                    i++;
                }
            }
            return sb.ToString();
        }

        // The places around the current one that fit on the line, with an arrow where the list was cut.
        private void AppendPlaces(StringBuilder sb, List<RunHistory.Place> places)
        {
            if (places.Count == 0) return;
            // The space left is the line width minus whatever is already on the tab line and minus
            // room for both arrows. The arrow spacing matches the strings appended below.
            float left = ContentWidth - Pad * 2f - _tabs.GetPreferredValues(sb.ToString()).x - _tabs.GetPreferredValues("  <<     >>").x;
            int pos = _place < 0 ? 0 : _place;
            // Grow outward from the current place, one to the right and one to the left each round, while they fit.
            float[] width = new float[places.Count];
            for (int i = 0; i < places.Count; i++) width[i] = _tabs.GetPreferredValues(Tab(places, i)).x;
            int first = pos, last = pos;
            // The current place is always shown, even when it alone is wider than the space left.
            float used = width[pos];
            for (bool any = true; any;)
            {
                any = false;
                // Each round adds at most one tab on each side, so the window stays centred on the
                // current place until one side runs out.
                if (last + 1 < places.Count && used + width[last + 1] <= left) { used += width[++last]; any = true; }
                if (first - 1 >= 0 && used + width[first - 1] <= left) { used += width[--first]; any = true; }
            }
            if (first > 0) sb.Append("  <<");
            for (int i = first; i <= last; i++) sb.Append(Tab(places, i));
            if (last < places.Count - 1) sb.Append("   >>");
        }

        private string Tab(List<RunHistory.Place> places, int i)
            => "     " + TabWord(places[i].Short, PanelStyle.Name, i == _place);

        /// Row cell: the column, pushed right by the icon on the source column.
        private void PlaceCell(RectTransform rt, int col, float y, float h, float indent)
        {
            float width = BaseWidth;
            // The By lane is not a column: it sits after the last one, by its own pixel width.
            if (col >= ColFrac.Length)
            {
                // Head 6, the By head, has no fraction in ColFrac and so lands here.
                Place(rt, Pad + width + ByGap, y, Mathf.Max(0f, _byWidth - ByGap), h);
                return;
            }
            // With no By lane, the base width is 1120 - 36 = 1084, so column 1 starts at 18 + 0.42
            // * 1084 = 473.3 and is 0.13 * 1084 - 10 = 130.9 wide. The last column is 0.11 * 1084
            // - 10 = 109.2 wide. No cell is narrower than 30.
            float x = Pad + indent + ColFrac[col] * width;
            // Each column runs to its neighbour's left edge less a gap; the first leaves room for its icon,
            // the last runs to the end of the base width.
            float w = col == 0
                ? ColFrac[1] * width - indent - 12f
                : (col == ColFrac.Length - 1 ? 1f - ColFrac[col] : ColFrac[col + 1] - ColFrac[col]) * width - ByGap;
            Place(rt, x, y, Mathf.Max(30f, w), h);
        }

        private static HGTextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
            => PanelStyle.Text(parent, name, size, color, align);

        private RectTransform Footer(string name, out FootItem[] items, params object[] pairs)
        {
            var root = PanelStyle.Fill(_content, name, Color.clear);
            root.anchorMin = root.anchorMax = new Vector2(1f, 0f);
            root.pivot = new Vector2(1f, 0f);
            root.anchoredPosition = new Vector2(-Pad, 5f);
            root.sizeDelta = new Vector2(ContentWidth - Pad * 2f, FooterHeight - 8f);

            // Entries alternate: a string array of key names, then a label. An odd trailing entry
            // is dropped.
            items = new FootItem[pairs.Length / 2];
            for (int p = 0; p < items.Length; p++)
            {
                var keys = (string[])pairs[p * 2];
                var item = new FootItem
                {
                    Caps = new RectTransform[keys.Length],
                    Keys = new HGTextMeshProUGUI[keys.Length],
                };
                for (int i = 0; i < keys.Length; i++)
                    item.Caps[i] = PanelStyle.KeyCap(root, keys[i], 11f, out item.Keys[i]);
                item.Label = Text(root, "Label", 13f, PanelStyle.Controls, TextAlignmentOptions.Left);
                item.Label.text = (string)pairs[p * 2 + 1];
                items[p] = item;
            }
            root.gameObject.SetActive(false);
            return root;
        }

        // Items laid out left to right at their own widths, the footer sized to fit them.
        private static void LayoutFooter(RectTransform root, FootItem[] items)
        {
            const float gap = 3f, group = FooterHeight - 8f;
            float x = 0f;
            for (int p = 0; p < items.Length; p++)
            {
                var item = items[p];
                for (int i = 0; i < item.Caps.Length; i++)
                {
                    float w = PanelStyle.CapWidth(item.Keys[i]);
                    Place(item.Caps[i], x, -1f, w, 17f);
                    x += w + gap;
                }
                float lw = item.Label.GetPreferredValues(item.Label.text).x + 2f;
                Place(item.Label.rectTransform, x + gap, 0f, lw, group);
                // The space between items equals the 18 px group height. None is added after the
                // last item.
                x += gap + lw + (p < items.Length - 1 ? group : 0f);
            }
            // The root is pivoted at its bottom-right, so the sized footer grows leftward from the
            // right padding.
            root.sizeDelta = new Vector2(x, group);
        }

        private void ShowFooter(bool log)
        {
            // Both footers are laid out once, the first time either is shown.
            if (!_footLaidOut)
            {
                _footLaidOut = true;
                LayoutFooter(_footLive, _footLiveItems);
                LayoutFooter(_footLog, _footLogItems);
            }
            // Exactly one footer stays active. Each is only switched when it is in the wrong
            // state.
            if (_footLive.gameObject.activeSelf == log) _footLive.gameObject.SetActive(!log);
            if (_footLog.gameObject.activeSelf != log) _footLog.gameObject.SetActive(log);
        }

        /// Top-left anchored placement.
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // ------------------------------------------------------------ refresh ------------------------------------------------------------

        private void Refresh()
        {
            // The run log renders its own page, the run's views are for the live breakdown.
            if (_postGame)
            {
                RefreshHistory();
                return;
            }
            bool taken = _mode == ViewMode.Taken;
            var accent = PanelStyle.Name;
            _title.color = PanelStyle.Title(_mode);
            _strip.color = PanelStyle.StripFor(_mode);
            _tabs.text = Tabs(_mode);
            ShowFooter(false);
            SetHeads(taken);

            FinishRows(taken ? RefreshTaken(accent) : RefreshDealt(accent));
        }

        private void FinishRows(int r)
        {
            // This hides rows left over from a longer page drawn earlier.
            for (int i = r; i < _activeRows; i++) _rows[i].Root.gameObject.SetActive(false);
            _activeRows = r;

            // After a game the panel keeps the height measured on open, so paging through stages does not resize it.
            int height = _postGame ? Mathf.Max(r, _histRows) : r;
            // Ten rows give 40 + 26 + 22 + 240 + 26 + 8 = 362. At the full 34 rows it reaches 938,
            // under the 960 cap.
            float h = HeaderHeight + TabHeight + ColHeadHeight + height * RowHeight + FooterHeight + 8f;
            _content.sizeDelta = new Vector2(ContentWidth, Mathf.Min(h, 960f));
        }

        /// Rows for the whole run's log: every source under every player, plus a header and a spacer per player.
        /// The result is held for the whole visit.
        private int HistoryRows()
        {
            int rows = 0;
            var combined = RunHistory.Combine(RunHistory.Places, RunHistory.Mode.Both);
            // Each player counts its sources plus a header and a spacer. The total is clamped to
            // 1..MaxRows.
            foreach (var p in combined) rows += p.Scopes[0].Sources.Count + 2;
            return Mathf.Clamp(rows, 1, MaxRows);
        }

        private void RefreshHistory()
        {
            // The Boss board colours the page as Boss, everything else as Mobs.
            var mode = _histMode == RunHistory.Mode.Boss ? ViewMode.Boss : ViewMode.Mobs;
            var accent = PanelStyle.Name;
            _title.color = PanelStyle.Title(mode);
            _strip.color = PanelStyle.StripFor(mode);

            var places = RunHistory.Places;
            var tabs = new StringBuilder(128);
            // What the keys summed: mobs, the boss, or both, taken together.
            string[] boards = { "Mobs", "Boss", "Both" };
            for (int m = 0; m < boards.Length; m++)
            {
                var view = m == 1 ? ViewMode.Boss : ViewMode.Mobs;
                tabs.Append(TabWord(boards[m], PanelStyle.Title(view), m == (int)_histMode)).Append("     ");
            }
            tabs.Append("          ").Append(TabWord("All", PanelStyle.Name, _place < 0));
            AppendPlaces(tabs, places);
            _tabs.text = tabs.ToString();
            ShowFooter(true);
            SetHeads(false);

            // A single stage page still goes through Combine, so both page kinds read their sums
            // from scope 0.
            var shown = _place >= 0 ? new[] { places[_place] } : (IEnumerable<RunHistory.Place>)places;
            var players = RunHistory.Combine(shown, _histMode);
            _title.text = "Run log";
            // The boards index relies on the same enum order as the key cycle in Update.
            _titleRight.text = boards[(int)_histMode] + ", " + (_place < 0 ? "all stages" : places[_place].Long);

            FinishRows(RenderPlayers(players, 0, accent));
        }

        // ------------------------------------------------------------ the screen key hint ------------------------------------------------------------

        /// Shown after a game, while the panel is closed and there is a run log to open.
        private void UpdateHint()
        {
            // This is the same test Toggle uses for the run log, so the hint shows exactly when
            // the key would open it.
            bool show = !IsOpen && GameOverController.instance != null && RunHistory.Places.Count > 0;
            if (!show)
            {
                // The canvas is only touched when its state changes. It is built the first time it
                // is needed.
                if (_hintCanvas != null && _hintCanvas.enabled) _hintCanvas.enabled = false;
                return;
            }
            if (_hintCanvas == null) BuildHint();
            if (!_hintCanvas.enabled) _hintCanvas.enabled = true;
        }

        private void BuildHint()
        {
            var go = new GameObject("DpsHintCanvas");
            go.transform.SetParent(transform, false);
            _hintCanvas = go.AddComponent<Canvas>();
            _hintCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _hintCanvas.sortingOrder = 55;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            var boxGo = new GameObject("Box", typeof(RectTransform));
            boxGo.transform.SetParent(go.transform, false);
            var box = (RectTransform)boxGo.transform;
            box.anchorMin = box.anchorMax = new Vector2(1f, 1f);
            box.pivot = new Vector2(1f, 1f);
            box.anchoredPosition = new Vector2(-24f, -24f);

            var fill = boxGo.AddComponent<Image>();
            fill.color = PanelStyle.Screen;
            fill.raycastTarget = false;
            PanelStyle.Frame(box);

            // The screen key in a cap, then what it opens.
            var cap = PanelStyle.KeyCap(box, PanelStyle.KeyName(PluginConfig.ScreenKey.Value), 13f, out var key);
            float capWidth = PanelStyle.CapWidth(key);
            Place(cap, 12f, -9f, capWidth, 20f);

            _hint = Text(box, "Hint", IconSize, PanelStyle.Name, TextAlignmentOptions.Left);
            _hint.text = "Run log";
            float textWidth = _hint.GetPreferredValues(_hint.text).x + 2f;
            Place(_hint.rectTransform, 12f + capWidth + IconGap + 3f, -6f, textWidth, 26f);

            // The box width is the 12 px lead, the cap, a 5 + 3 px gap, the text and a 14 px
            // margin.
            box.sizeDelta = new Vector2(12f + capWidth + IconGap + 3f + textWidth + 14f, 38f);
        }

        // The three views with the active one underlined, the rest dimmed.
        private static string Tabs(ViewMode m)
        {
            var mobs = TabWord("Mobs", PanelStyle.Title(ViewMode.Mobs), m == ViewMode.Mobs);
            var boss = TabWord("Boss", PanelStyle.Title(ViewMode.Boss), m == ViewMode.Boss);
            var taken = TabWord("Taken", PanelStyle.Title(ViewMode.Taken), m == ViewMode.Taken);
            return mobs + "     " + boss + "     " + taken;
        }

        private static string TabWord(string word, Color color, bool on)
            => on
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(color) + "><u>" + word + "</u></color>"
                : "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(color, Dim, 0.55f)) + ">" + word + "</color>";

        private void SetHeads(bool taken)
        {
            // Both arrays hold seven entries, one per column head. The By head is blank when no
            // row has carriers.
            string[] dealt = { "Source", "Damage", "Share", "Hits", "Crit", "Avg hit", _byCols > 0 ? "By" : "" };
            // On the taken view the share column is blank, and the Avg hit column shows how long
            // ago.
            string[] took = { "Source", "Damage", "", "Count", "Crit", "When", "" };
            var src = taken ? took : dealt;
            for (int h = 0; h < _colHeads.Length; h++) _colHeads[h].text = src[h];
        }

        /// Players sorted by total for the mode's scope, with one header line per player.
        /// The columns line up on all of them so reading down a number means the right thing.
        private int RefreshDealt(Color accent)
        {
            int scopeIdx = (int)DamageScopeNames.ToScope(_mode);
            var players = MeterNetwork.View.Players;

            // The latest stage any player dealt damage on in this view.
            int stage = 0;
            for (int i = 0; i < players.Count; i++)
            {
                var sv = players[i].Scopes[scopeIdx];
                // The stage shown is the highest stage index among players with damage in this
                // view. 0 leaves the right side of the header blank.
                if (sv.Total > 0f && sv.StageIndex > stage) stage = sv.StageIndex;
            }
            _title.text = DamageScopeNames.Display(_mode);
            _titleRight.text = stage > 0 ? "Stage " + stage : "";

            // Only players who dealt something in this view get a block.
            var ordered = new List<PlayerView>(players.Count);
            for (int i = 0; i < players.Count; i++)
                if (players[i].Scopes[scopeIdx].Total > 0f) ordered.Add(players[i]);

            // The sort is descending by total. List.Sort is not stable, so equal totals may swap
            // order between refreshes.
            ordered.Sort((a, b) => b.Scopes[scopeIdx].Total.CompareTo(a.Scopes[scopeIdx].Total));
            return RenderPlayers(ordered, scopeIdx, accent);
        }

        /// The carriers behind one source, strongest first, cut to what the lane holds.
        private static readonly Comparison<CarrierRow> ByCarrierDamage = (a, b) => b.Damage.CompareTo(a.Damage);
        private readonly List<CarrierRow> _parts = new List<CarrierRow>(4);

        private void FillBy(ScopeView sv, SourceRow src, ref Line line)
        {
            line.ByCount = 0;
            if (sv.Carriers.Count == 0) return;
            _parts.Clear();
            // Only carriers of this source with positive damage count. _parts is shared and
            // cleared on every call.
            foreach (var c in sv.Carriers)
                if (c.SourceKey == src.Key && c.Damage > 0f) _parts.Add(c);
            if (_parts.Count == 0) return;

            _parts.Sort(ByCarrierDamage);

            // The list is sorted strongest first and cut to the three slots the lane has.
            int n = _parts.Count < ByMax ? _parts.Count : ByMax;
            for (int i = 0; i < n; i++)
            {
                var c = _parts[i];
                Sprite portrait = SourceNames.Portrait(c.Body);
                // A carrier's share is of that source's damage: 300 of 1200 reads 25%.
                string pct = Fmt.Percent(src.Damage > 0f ? c.Damage / src.Damage * 100d : 0d, 0);
                if (i == 0) { line.B0 = portrait; line.P0 = pct; }
                else if (i == 1) { line.B1 = portrait; line.P1 = pct; }
                else { line.B2 = portrait; line.P2 = pct; }
            }
            line.ByCount = n;
        }

        private void SetBy(ref Row row, Line l)
        {
            int n = l.ByCount;
            // Rows that show no carriers and never did skip the loop entirely.
            if (n == 0 && row.ByShown == 0) return;     // a header or spacer row that never carried this lane
            for (int i = 0; i < ByMax; i++)
            {
                bool on = i < n;
                Sprite sp = on ? (i == 0 ? l.B0 : i == 1 ? l.B1 : l.B2) : null;
                string txt = on ? (i == 0 ? l.P0 : i == 1 ? l.P1 : l.P2) : "";

                // Each write happens only on a change, so an unchanged row costs no re-layout.
                if (row.ByIcon[i].sprite != sp) row.ByIcon[i].sprite = sp;
                bool showIcon = sp != null;
                if (row.ByIcon[i].enabled != showIcon) row.ByIcon[i].enabled = showIcon;
                if (row.ByText[i].text != txt) row.ByText[i].text = txt;
            }
            row.ByShown = n;
        }

        /// A player's block and its spacer: header, then sources, then one blank row. Shared so the live breakdown and the run log page build alike.
        private int RenderPlayers(List<PlayerView> ordered, int scopeIdx, Color accent)
        {
            // The sum includes the unscoped slot, so player shares are taken against everything in
            // this scope.
            float scopeTotal = 0f;
            // The whole list, not MaxRows: a page is built off every source there is, and draws the ones that fit.
            foreach (var pv in ordered) scopeTotal += pv.Scopes[scopeIdx].Total;

            _lines.Clear();
            foreach (var pv in ordered)
            {
                var sv = pv.Scopes[scopeIdx];
                // The unscoped slot only gets a block when it dealt something.
                if (pv.NetId == DamageTracker.AlliesNetId && sv.Total <= 0f) continue;

                int hits = 0, crits = 0;
                foreach (var s in sv.Sources)
                {
                    hits += s.Hits;
                    crits += s.Crits;
                }
                // For example, 3000 out of a scope total of 12000 reads 25%.
                double share = scopeTotal > 0f ? sv.Total / scopeTotal * 100d : 0d;
                var pb = PlayerLookup.FindBodyByNetId(pv.NetId);

                _lines.Add(new Line
                {
                    Style = 0,
                    Color = accent,
                    C0 = PlayerName(pv),
                    Icon = pb != null ? SourceNames.Portrait((int)pb.bodyIndex) : null,
                    C1 = Fmt.Compact(sv.Total, out int playerTier),
                    C1Color = PanelStyle.Magnitude(playerTier, false),
                    C2 = Fmt.Percent(share, 0),
                    C3 = Fmt.Num(hits, 0),
                    C4 = hits > 0 ? Fmt.Percent(crits / (double)hits * 100d, 0) : "-",
                    C5 = hits > 0 ? Fmt.Compact(sv.Total / hits) : "-",
                });

                if (pv.NetId == DamageTracker.AlliesNetId)
                {
                    // Unscoped slot: no per-source rows. Spacer row after.
                    _lines.Add(new Line { Style = 2, Color = Dim, C0 = "", C1 = "", C2 = "", C3 = "", C4 = "", C5 = "" });
                    continue;
                }

                foreach (var src in sv.Sources)
                {
                    // Source shares are of the player's own total and keep one decimal, so 450 of
                    // 1200 reads 37.5%.
                    double pct = sv.Total > 0f ? src.Damage / sv.Total * 100d : 0d;
                    _lines.Add(new Line
                    {
                        Style = 1,
                        Color = Head,
                        C0 = SourceNames.Label(src.Key, pb),
                        Icon = SourceNames.Icon(src.Key, pb),
                        C1 = Fmt.Compact(src.Damage, out int sourceTier),
                        C1Color = PanelStyle.Magnitude(sourceTier, true),
                        C2 = Fmt.Percent(pct, 1),
                        C3 = Fmt.Num(src.Hits, 0),
                        C4 = src.Hits > 0 ? Fmt.Percent(src.CritRate, 0) : "-",
                        C5 = src.Hits > 0 ? Fmt.Compact(src.AverageHit) : "-",
                    });
                    // Line is a struct, so indexing the list returns a copy. FillBy fills that
                    // copy, and the next line writes it back; without the write-back the By lane
                    // would be lost.
                    var added = _lines[_lines.Count - 1];
                    FillBy(sv, src, ref added);
                    _lines[_lines.Count - 1] = added;
                }

                _lines.Add(new Line { Style = 2, Color = Dim, C0 = "", C1 = "", C2 = "", C3 = "", C4 = "", C5 = "" }); // spacer
            }

            // The By lane is as wide as the most carriers any row shows.
            int by = 0;
            foreach (var l in _lines) by = Mathf.Max(by, l.ByCount);
            ApplyByWidth(by);
            _colHeads[6].text = by > 0 ? "By" : "";

            if (_lines.Count == 0)
            {
                SetRow(ref _rows[0], 0, 1, Dim, "no damage recorded yet", "", "", "", "", "");
                return 1;
            }
            int overflow = Mathf.Max(0, _lines.Count - MaxRows);
            if (_scroll > overflow) _scroll = overflow;
            int r = 0;
            for (int i = _scroll; i < _lines.Count && r < MaxRows; i++, r++)
            {
                var l = _lines[i];
                SetRow(ref _rows[r], r, l.Style, l.Color, l.C0, l.C1, l.C2, l.C3, l.C4, l.C5, l.Icon,
                    l.Style == 2 ? null : l.C1Color);
                SetBy(ref _rows[r], l);
            }

            return r;
        }

        /// Whatever hit you, the latest on top.
        private int RefreshTaken(Color accent)
        {
            ApplyByWidth(0);
            var players = MeterNetwork.View.Players;
            PlayerView who = null;
            // The local player if they have been hit, otherwise the first player who has.
            for (int i = 0; i < players.Count; i++)
            {
                // Players who have never been hit are skipped.
                if (players[i].Taken.Count == 0) continue;
                if (who == null) who = players[i];
                // The local player wins as soon as they are found. Otherwise the first hit player
                // found stays.
                if (IsLocal(players[i].NetId)) { who = players[i]; break; }
            }

            if (who == null)
            {
                _title.text = "Damage taken";
                _titleRight.text = "";
                SetRow(ref _rows[0], 0, 1, Dim, "nothing has hit you yet", "", "", "", "", "");
                return 1;
            }

            _title.text = "Damage taken";
            _titleRight.text = PlayerName(who);

            var shown = who.Taken;
            // This is the same clamp as the breakdown, against the number of hits taken.
            int overflow = Mathf.Max(0, shown.Count - MaxRows);
            if (_scroll > overflow) _scroll = overflow;

            // Ages are measured on the run stopwatch, with Time.time only when there is no run.
            float now = (Run.instance != null ? Run.instance.GetRunStopwatch() : Time.time);
            int r = 0;
            for (int i = _scroll; i < shown.Count && r < MaxRows; i++, r++)
            {
                var ev = shown[i];
                string attacker = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, ev.AttackerBody), null);
                string what = SourceNames.Label(ev.SourceKey, null);
                // When the attacker is the source itself or unknown, the source alone says it.
                string c0 = what == attacker || attacker == "Unknown" ? what : attacker + "  ·  " + what;
                // Only the top row, and only when not scrolled, counts as the latest hit.
                bool recent = r == 0 && _scroll == 0;
                string amount = Fmt.Compact(ev.Damage, out int hitTier);
                SetRow(ref _rows[r], r, 1, recent ? accent : Head,
                    c0,
                    amount,
                    "",
                    ev.Count > 1 ? "×" + ev.Count : "",
                    ev.Crit ? "crit" : "",
                    Ago(now - ev.Time),
                    SourceNames.Portrait(ev.AttackerBody) ?? SourceNames.Icon(ev.SourceKey, null),
                    PanelStyle.Magnitude(hitTier, !recent));
            }

            if (r == 0)
            {
                SetRow(ref _rows[0], 0, 1, Dim, "nothing has hit you yet", "", "", "", "", "");
                r = 1;
            }
            return r;
        }

        private static bool IsLocal(uint netId)
        {
            var nu = PlayerLookup.FindNetworkUser(netId);
            return nu != null && nu.isLocalPlayer;
        }

        private static string PlayerName(PlayerView pv)
        {
            var nu = PlayerLookup.FindNetworkUser(pv.NetId);
            // The live user name is preferred over the stored one, and "Player" is used when both
            // are empty.
            string name = nu != null && !string.IsNullOrEmpty(nu.userName) ? nu.userName : pv.Name;
            return string.IsNullOrEmpty(name) ? "Player" : name;
        }

        private static string Ago(float seconds)
        {
            // Negative ages read 0s. For example, 59.9 reads "59s" and 125.7 reads "2m05s".
            if (seconds < 0f) seconds = 0f;
            if (seconds < 60f) return Mathf.FloorToInt(seconds) + "s";
            int m = Mathf.FloorToInt(seconds / 60f);
            return m + "m" + Mathf.FloorToInt(seconds - m * 60f).ToString("00") + "s";
        }

        private void SetRow(ref Row row, int index, int style, Color color,
            string c0, string c1, string c2, string c3, string c4, string c5, Sprite icon = null, Color? c1Color = null)
        {
            if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
            // Reused rows can still carry a By lane from an earlier page.
            if (row.ByShown > 0) SetBy(ref row, default);
            // Row 3 sits at -(40 + 26 + 22 + 72) = -160.
            row.Root.anchoredPosition = new Vector2(0f, -(HeaderHeight + TabHeight + ColHeadHeight + index * RowHeight));

            // Rows change style when the page is reused: source rows indent under their player and read a step smaller.
            if (row.CacheStyle != style)
            {
                row.CacheStyle = style;
                bool source = style == 1;
                float fontSize = source ? 14f : IconSize;
                // Source rows indent their icon by 22 px so it sits below the player's portrait.
                float iconOffset = source ? ColHeadHeight : 0f;   // below the player's portrait
                // The 16 px icon is centred on the 24 px row: its top sits 4 px down.
                Place(row.Icon.rectTransform, Pad + iconOffset, -(RowHeight - IconSize) / 2f, IconSize, IconSize);
                // The text starts 21 px in on header rows and 43 px in on source rows.
                float textOffset = iconOffset + IconSize + IconGap;   // the text column stays clear of the face

                for (int c = 0; c < ColFrac.Length; c++)
                {
                    row.Cells[c].fontSize = fontSize;
                    PlaceCell(row.Cells[c].rectTransform, c, 0f, RowHeight, c == 0 ? textOffset : 0f);
                }
            }

            // Odd rows get the stripe. Spacers stay clear whatever their index.
            Color band = style == 2 ? Color.clear : (index % 2 == 1 ? Stripe : Color.clear);
            if (row.CacheBack != band)
            {
                row.CacheBack = band;
                row.Back.color = band;
            }

            if (row.CacheIcon != icon)
            {
                row.CacheIcon = icon;
                row.Icon.sprite = icon;
                row.Icon.enabled = icon != null;
            }

            string[] cells = { c0, c1, c2, c3, c4, c5 };
            for (int c = 0; c < ColFrac.Length; c++)
            {
                // The first cell takes the row's colour; on source rows the rest take Head.
                Color cellColor = c == 0 ? color : (style == 1 ? Head : color);
                if (c == 1 && c1Color.HasValue) cellColor = c1Color.Value;   // the magnitude carries its own colour
                if (row.Cells[c].color != cellColor) row.Cells[c].color = cellColor;

                // Every cell but the label gets monospaced digits.
                string txt = c == 0 ? cells[c] : Figure(row.Cells[c], cells[c]);
                if (row.Cells[c].text != txt) row.Cells[c].text = txt;
            }
        }

        private sealed class FootItem
        {
            public RectTransform[] Caps;
            public HGTextMeshProUGUI[] Keys;
            public HGTextMeshProUGUI Label;
        }

        /// <summary>
        /// Style 0 is a player header, 1 a source row and 2 a spacer.
        /// </summary>
        private struct Line
        {
            public int Style;
            public Color Color;
            public Color C1Color;
            public int ByCount;
            public Sprite B0;
            public Sprite B1;
            public Sprite B2;
            public string P0;
            public string P1;
            public string P2;
            public Sprite Icon;
            public string C0;
            public string C1;
            public string C2;
            public string C3;
            public string C4;
            public string C5;
        }

        /// <summary>
        /// Rows live in _rows and are always passed by ref. A copy would drop the Cache* and
        /// ByShown fields that SetRow and SetBy compare against, and every later call would redo
        /// the work.
        /// </summary>
        private struct Row
        {
            public RectTransform Root;
            public Image Back;
            public Image Icon;
            public Color CacheBack;
            public HGTextMeshProUGUI[] Cells;
            public Sprite CacheIcon;
            public int CacheStyle;
            public Image[] ByIcon;
            public HGTextMeshProUGUI[] ByText;
            public int ByShown;
        }
    }
}
