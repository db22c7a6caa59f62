using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DpsMeter.Ui;

// The panel: a header row over three columns. The header names the viewed pool (left), shows the
// stage and, in Boss, the fight time (right), and below it what the team adds up to in that pool.
// Each column is sized to its widest figure, and figures share one baseline and size. The detail
// key opens per-source lines under the player rows; Taken shows its own rows, each a source.
public sealed class DpsPanel : MonoBehaviour
{
    // ----- panel chrome palette -----
    private static readonly Color NameColor = PanelStyle.Name;
    private static readonly Color DetailColor = PanelStyle.Detail;
    private static readonly Color HintColor = PanelStyle.Hint;

    // What the bottom bar shows for the detail key and the scope key, in enum order.
    private static readonly string[] RowStates = { "Short", "Full", "Self" };
    /// <summary>
    /// Indexed by (int)_mode in Refresh, as RowStates is by (int)_expand. Reordering ViewMode or
    /// Expand mislabels the bar.
    /// </summary>
    private static readonly string[] ViewStates = { "Mobs", "Boss", "Taken" };

    /// <summary>One labelled switch on the bottom bar; its state is the index that's shown.</summary>
    private sealed class BarGroup
    {
        public RectTransform Root;
        public RectTransform Cap;
        public HGTextMeshProUGUI Key;
        public HGTextMeshProUGUI Label;
        public Image[] Track;
        public string[] States;
        public int Shown = -1;
    }

    // Detail lines under the player rows: none, every player's, the local player's only.
    private enum Expand { Off, Everyone, OwnOnly }

    /// <summary>
    /// A struct, so SetRow takes it as ref _rows[i]. A copy would drop the cache and width writes,
    /// and every refresh would redo layout and text.
    /// </summary>
    private struct Row
    {
        public RectTransform Root;
        public Image Icon;
        public HGTextMeshProUGUI Left;
        public HGTextMeshProUGUI C1;
        public HGTextMeshProUGUI C2;
        public HGTextMeshProUGUI C3;
        public Sprite CacheIcon;
        public float W1;
        public float W2;
        public float W3;
        public string CacheL;
        public string Cache1;
        public string Cache2;
        public string Cache3;
        public int CacheStyle;
        public Color CacheNameColor;
        public Color Cache1Color;
        public Color Cache2Color;
        public Color Cache3Color;
    }

    private Image _strip;     // recolours with the view
    private RectTransform _bar;              // footer strip holding the key bar
    private BarGroup[] _barGroups;
    /// <summary>
    /// Negative, so the first refresh always lays out the bar.
    /// </summary>
    private float _barWidth = -1f;
    private bool _visible;

    private const float RefreshInterval = 0.2f;
    private const int MaxRows = 40;          // hard ceiling; RowBudget picks the real number
    private const float RowHeight = 22f;
    private const float PlayerGap = 6f;      // breathing room before a row that opens a player's breakdown
    private const float AlliesMinShare = 0.02f; // the allies row is left out below this share of the team total
    private const float NoteHeight = 13f;    // the leftover row, quieter than a stat row
    private const float IconSize = 16f;      // icon edge, also the player rows' font size
    private const float IconGap = 5f;        // quiet space between the icon and the category label
    private const float HeaderHeight = 30f;
    private const float LabelRowHeight = 15f; // owns the column labels and the team figure under them
    /// <summary>
    /// Must stay HeaderHeight + LabelRowHeight (30 + 15). Row positions and the panel height are
    /// measured from it.
    /// </summary>
    private const float TopHeight = 45f;      // header plus the label row, measured from the panel top
    private const float BottomPad = 6f;
    private const float Pad = 10f;            // padding around the column measures
    private const float BarHeight = 26f;      // footer strip holding the key below the panel

    private Canvas _canvas;
    private RectTransform _panel;
    private Image _bg;
    private HGTextMeshProUGUI _header;      // viewed pool
    private HGTextMeshProUGUI _headerRight; // stage, and the fight time in Boss
    private HGTextMeshProUGUI _totalLabel;  // what the viewed pool alone adds up to
    private HGTextMeshProUGUI _lab1, _lab2, _lab3;
    private Row[] _rows;
    private int _activeRows;

    // The columns share the panel like a table: one measure for DPS, one for the share, one for
    // the total, each just wide enough for the widest figure in it at the fixed size.
    // A sixth of the panel is the starting width before anything has been measured.
    private const float ColumnFrac = 0.165f;

    private const float ColumnGap = 3f;
    private const float ColumnPad = 6f; // on the measured figure, so neighbouring cells never touch
    private const float ColumnMin = 26f; // no column narrower than this

    // Samples of the widest figure and percent a column carries; they set the baseline width
    // every column starts from, so they have to stay in step with the format.
    private const string WidestFigure = "1.28M";
    private const string WidestPercent = "100.0%";
    private float _w1, _w2, _w3, _baseline;

    private string _mspace; // opening mspace tag, sized from the font's own figure width

    /// <summary>Title tint for the viewed pool.</summary>
    private static Color TitleColor(ViewMode m) => PanelStyle.Title(m);
    private ViewMode _mode = ViewMode.Mobs;
    private readonly List<MeterView.PlayerView> _sorted = new(8);
    private float _nextRefresh;
    private Expand _expand = Expand.Off;
    private int _sortScope;
    private IComparer<MeterView.PlayerView> _byScopeTotal;

    // Boss mode follows the game on its own: to Boss when a boss encounter starts,
    // back to Mobs on a new stage. The inputs it watches.
    private int _lastStageId = int.MinValue;
    private int _lastClearCount = int.MinValue;
    private bool _switchedForEncounter;
    private int _styledScope = -1; // PanelStyle.StripFor index, guards the restyle

    // Ordering for the open view by that scope's own total, so the Mobs ⇄ Boss switch
    // rearranges the list rather than only the figure beside each name.
    int CompareByScopeTotal(MeterView.PlayerView a, MeterView.PlayerView b)
    {
        // Descending by the scope's total. Ties fall back to NetId so players with equal totals
        // keep one order between refreshes; List.Sort is not stable.
        int c = b.Scopes[_sortScope].Total.CompareTo(a.Scopes[_sortScope].Total);
        return c != 0 ? c : a.NetId.CompareTo(b.NetId);
    }

    void Awake()
    {
        _visible = PluginConfig.VisibleByDefault.Value;
        Build();
        ApplyVisibility();
    }

    void Update()
    {
        if (Input.GetKeyDown(PluginConfig.ToggleKey.Value))
        {
            _visible = !_visible;
            ApplyVisibility();
        }

        if (Input.GetKeyDown(PluginConfig.ScopeKey.Value))
            _mode = DamageScopeNames.Next(_mode);

        // The detail key cycles Off → Everyone → OwnOnly → Off. OwnOnly is skipped with a single
        // player (the ally row opens no lines), since it would show the same lines as Everyone.
        if (Input.GetKeyDown(PluginConfig.DetailKey.Value))
            _expand = _expand == Expand.Off
                ? Expand.Everyone
                : (_expand == Expand.Everyone && MeterNetwork.View.Players.Count(p => p.NetId != DamageTracker.AlliesNetId) > 1 ? Expand.OwnOnly : Expand.Off);

        bool show = ShouldShow();
        // Assigned only on change, to avoid toggling the canvas every frame.
        if (_canvas != null && _canvas.enabled != show)
            _canvas.enabled = show;

        if (!show)
            return;

        // unscaledTime keeps the 0.2 s refresh going when the game's time scale is slowed or
        // paused.
        if (Time.unscaledTime < _nextRefresh)
            return;
        _nextRefresh = Time.unscaledTime + RefreshInterval;

        Refresh();
    }

    private bool ShouldShow()
    {
        // Outside a run there is nothing to show. Refresh reads Run.instance without a check and
        // relies on this.
        if (!_visible || Run.instance == null)
            return false;
        // The detail screen owns the moment: dps behind it would just be a
        // second, smaller number. Closing it brings the panel back.
        if (DetailScreen.IsOpen)
            return false;

        if (PluginConfig.HideWithHud.Value && !HudVisibility.IsVisible())
            return false;

        return true;
    }

    private void ApplyVisibility()
    {
        if (_canvas != null)
            _canvas.enabled = ShouldShow();
    }

    private void Build()
    {
        var rootObj = new GameObject("DpsMeterCanvas");
        rootObj.transform.SetParent(transform, false); // child of plugin root so Destroy(Root) cleans up

        _canvas = rootObj.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 50;

        var scaler = rootObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f; // match height so the panel keeps its height at non-16:9 aspects

        float width = PluginConfig.PanelWidth.Value;
        float margin = PluginConfig.PanelMargin.Value;
        bool anchorRight = PluginConfig.AnchorRight.Value;

        var panelObj = new GameObject("Panel", typeof(RectTransform));
        panelObj.transform.SetParent(rootObj.transform, false);
        _panel = (RectTransform)panelObj.transform;

        Vector2 anchor = new(anchorRight ? 1f : 0f, 1f);
        _panel.anchorMin = _panel.anchorMax = anchor;
        _panel.pivot = anchor;
        _panel.anchoredPosition = new Vector2(anchorRight ? -margin : margin, -margin);
        // Extends down once rows exist; header height until then.
        _panel.sizeDelta = new Vector2(width, HeaderHeight);

        _bg = panelObj.AddComponent<Image>();
        _bg.color = PanelStyle.Panel;
        _bg.raycastTarget = false;

        // Coloured stripe for the view.
        _strip = PanelStyle.Chrome(_panel, HeaderHeight);

        _header = MakeText(_panel, "Header", 15f, TitleColor(ViewMode.Mobs),
            TextAlignmentOptions.Left);
        _header.fontStyle = FontStyles.Bold;
        // The title spans the left 60% and the right header starts at 40%, so the two share the
        // middle fifth. Long texts on both sides can overlap there.
        SetRect(_header.rectTransform, Pad, 0, width * 0.6f, HeaderHeight);

        _headerRight = MakeText(_panel, "HeaderRight", 12f, HintColor,
            TextAlignmentOptions.Right);
        SetRect(_headerRight.rectTransform, width * 0.4f, 0, width * 0.6f - Pad, HeaderHeight);

        // What the viewed pool alone adds up to, on its own line under the header.
        _totalLabel = MakeText(_panel, "Total", 12f, HintColor, TextAlignmentOptions.Left);
        SetRect(_totalLabel.rectTransform, Pad, -HeaderHeight, width * 0.4f, LabelRowHeight);

        _lab1 = MakeText(_panel, "Lab1", 11f, HintColor, TextAlignmentOptions.Right);
        _lab2 = MakeText(_panel, "Lab2", 11f, HintColor, TextAlignmentOptions.Right);
        _lab3 = MakeText(_panel, "Lab3", 11f, HintColor, TextAlignmentOptions.Right);
        _lab1.text = "DPS";
        _lab2.text = "Share";
        _lab3.text = "Total";

        // Column labels share the line with the team figure.
        _w3 = _w2 = _w1 = (width - 2 * Pad) * ColumnFrac;
        LayoutColumns(_lab1.rectTransform, _lab2.rectTransform, _lab3.rectTransform, width, -HeaderHeight, LabelRowHeight);

        _rows = new Row[MaxRows];
        for (int i = 0; i < MaxRows; i++)
            _rows[i] = MakeRow(i);

        SetupBar();
    }

    // The key line under the panel: four switches, laid out by LayoutBar only when
    // the panel width changes.
    /// <summary>Sets one of the bar's labels to a new state and lights its track.</summary>
    private static void ShowState(BarGroup g, int state)
    {
        // The unsigned cast rejects negative and too-large indexes in one compare. Shown starts at
        // -1, so the first call always applies.
        if (g.Shown == state || (uint)state >= g.States.Length)
            return;
        g.Shown = state;
        g.Label.text = g.States[state];
        for (int s = 0; s < g.Track.Length; s++)
            g.Track[s].color = s == state ? PanelStyle.Controls : PanelStyle.TrackOff;
    }

    /// <summary>A key-cap + label group.</summary>
    private BarGroup MakeGroup(KeyCode key, string[] states)
    {
        var g = new BarGroup { States = states };
        g.Root = PanelStyle.Fill(_bar, "Group", Color.clear);
        g.Cap = PanelStyle.KeyCap(g.Root, PanelStyle.KeyName(key), Pad, out g.Key);
        g.Label = MakeText(g.Root, "Label", 11f, PanelStyle.Controls, TextAlignmentOptions.Left);
        g.Label.text = states[0];
        // Single-state groups get no track. LayoutBar treats a null Track as a label it may drop
        // when space runs short.
        if (states.Length > 1)
        {
            g.Track = new Image[states.Length];
            for (int s = 0; s < states.Length; s++)
                g.Track[s] = PanelStyle.Fill(g.Root, "Track" + s, PanelStyle.TrackOff).GetComponent<Image>();
        }
        return g;
    }

    private void SetupBar()
    {
        // Footer strip along the panel's bottom, with a hairline on top.
        _bar = PanelStyle.Fill(_panel, "Controls", Color.clear);
        _bar.anchorMin = new Vector2(0f, 0f);
        _bar.anchorMax = new Vector2(1f, 0f);
        _bar.pivot = new Vector2(0.5f, 0f);
        _bar.offsetMin = Vector2.zero;
        _bar.offsetMax = new Vector2(0f, BarHeight);
        var line = PanelStyle.Fill(_bar, "Line", PanelStyle.StripLine);
        line.anchorMin = new Vector2(0f, 1f);
        line.anchorMax = new Vector2(1f, 1f);
        line.offsetMin = new Vector2(0f, -1); // 1px hairline
        line.offsetMax = Vector2.zero;

        _barGroups = new[]
        {
            MakeGroup(PluginConfig.DetailKey.Value, RowStates),
            MakeGroup(PluginConfig.ScopeKey.Value, ViewStates),
            MakeGroup(PluginConfig.ToggleKey.Value, new[] { "Hide" }),
            MakeGroup(PluginConfig.ScreenKey.Value, new[] { "Details" }),
        };
    }

    private void LayoutBar(float width)
    {
        _barWidth = width;
        float avail = width - 2 * Pad;
        int n = _barGroups.Length;
        var cap = new float[n];
        var text = new float[n];
        float fixedW = 0f;
        for (int i = 0; i < n; i++)
        {
            BarGroup g = _barGroups[i];
            cap[i] = PanelStyle.CapWidth(g.Key);
            foreach (string s in g.States)
                text[i] = Mathf.Max(text[i], Measure(g.Label, s));
            fixedW += cap[i] + 5f + text[i];
        }
        const float minGap = 6f;
        // The bar fits when at least 6 units remain between each pair of groups after caps, 5-unit
        // spacers and the widest label of each group.
        bool fits = avail - fixedW >= minGap * (n - 1);
        // When the bar runs short, groups without a track drop their label text.
        if (!fits)
            for (int i = 0; i < n; i++)
            {
                if (_barGroups[i].Track != null) continue;
                fixedW -= 5f + text[i];
                text[i] = 0f;
            }
        // The gap never goes below 2, even when the groups overflow.
        float gap = Mathf.Max(2f, (avail - fixedW) / (n - 1));
        float x = Pad;
        for (int i = 0; i < n; i++)
        {
            BarGroup g = _barGroups[i];
            float w = cap[i] + (text[i] > 0f ? 5f + text[i] : 0f);
            SetRect(g.Root, x, -5f, w, 17f);
            SetRect(g.Cap, 0f, -1f, cap[i], LabelRowHeight);
            g.Label.gameObject.SetActive(text[i] > 0f);
            float tx = cap[i] + 5f;
            if (g.Track == null)
                SetRect(g.Label.rectTransform, tx, 0f, text[i], 17f);
            else
            {
                SetRect(g.Label.rectTransform, tx, 1f, text[i], 12f);
                // The label width is split into one segment per state with 2-unit gaps. A 40-wide
                // label with 3 states gives (40 - 4) / 3 = 12 per segment, at tx, tx + 14 and tx +
                // 28.
                float seg = (text[i] - 2f * (g.Track.Length - 1)) / g.Track.Length;
                for (int s = 0; s < g.Track.Length; s++)
                    SetRect(g.Track[s].rectTransform, tx + s * (seg + 2f), -14f, seg, 2f);
            }
            x += w + gap;
        }
    }

    private Row MakeRow(int index)
    {
        var rowObj = new GameObject("Row" + index, typeof(RectTransform));
        rowObj.transform.SetParent(_panel, false);
        var rt = (RectTransform)rowObj.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(PluginConfig.PanelWidth.Value, RowHeight);
        rowObj.SetActive(false);

        var iconObj = new GameObject("Icon", typeof(RectTransform));
        iconObj.transform.SetParent(rt, false);
        var icon = iconObj.AddComponent<Image>();
        icon.raycastTarget = false;
        icon.preserveAspect = true;
        icon.enabled = false;

        return new Row
        {
            Root = rt,
            Icon = icon,
            Left = MakeText(rt, "L", IconSize, NameColor, TextAlignmentOptions.Left),
            C1 = MakeText(rt, "C1", IconSize, NameColor, TextAlignmentOptions.Right),
            C2 = MakeText(rt, "C2", IconSize, NameColor, TextAlignmentOptions.Right),
            C3 = MakeText(rt, "C3", IconSize, NameColor, TextAlignmentOptions.Right),
            CacheStyle = -1,
        };
    }

    private static HGTextMeshProUGUI MakeText(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        => PanelStyle.Text(parent, name, size, color, align);

    /// <summary>Wraps each run of digits in an mspace tag sized from the font's own
    /// figure width, so figures of equal length measure the same and the columns
    /// stay flush on their right edge. Falls back to 0.55em when the cell has no
    /// font size yet.</summary>
    private string Figure(HGTextMeshProUGUI cell, string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Measured once, real fonts exist now (unlike in Awake), off a cell that
        // keeps whatever size it was laid out at. The columns share one font.
        _mspace ??= "<mspace=" + (cell.fontSize > 0f
            ? cell.GetPreferredValues("0").x / cell.fontSize
            : 0.55f).ToString("0.###", CultureInfo.InvariantCulture) + "em>";
        var sb = new StringBuilder(text.Length + 24);
        int i = 0;
        while (i < text.Length)
        {
            if (char.IsDigit(text[i]))
            {
                int s = i;
                while (i < text.Length && char.IsDigit(text[i]))
                    i++;
                sb.Append(_mspace).Append(text, s, i - s).Append("</mspace>");
            }
            else
                sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    private static float Measure(HGTextMeshProUGUI t, string s)
        => string.IsNullOrEmpty(s) ? 0f : t.GetPreferredValues(s).x;

    // Sizes the three columns to fit the rows being shown: each just wide
    // enough for what it holds, never narrower than it already is.
    private void ApplyColumnWidths(int active, float width)
    {
        // Measured once, off the first row's total cell.
        if (_baseline <= 0f)
        {
            // The baseline is the wider of the widest figure and the widest percent at the
            // player-row size, plus 6. Every non-empty column starts at least this wide.
            _baseline = Mathf.Max(Measure(_rows[0].C3, WidestFigure),
                Measure(_rows[0].C3, WidestPercent)) + ColumnPad;
        }

        float want1 = 0f, want2 = 0f, want3 = 0f;
        for (int i = 0; i < active; i++)
        {
            if (_rows[i].W1 > want1) want1 = _rows[i].W1;
            if (_rows[i].W2 > want2) want2 = _rows[i].W2;
            if (_rows[i].W3 > want3) want3 = _rows[i].W3;
        }

        // Each column grows to its content and never shrinks; together they are
        // scaled down to stay within 62% of the panel's inner width.
        want1 = Fit(want1, _w1);
        want2 = Fit(want2, _w2);
        // A column whose cells are all empty measures 0, and Fit returns 0 for it, so it collapses
        // and its space goes to the name cell. With no rows at all, the total column goes back to
        // the baseline.
        want3 = active == 0 ? _baseline : Fit(want3, _w3);
        // Width cap for the three columns together. At width 300, (300 - 20) * 0.62 = 173.6. If
        // the columns want 200, each is scaled by 0.868, keeping their proportions.
        float cap = (width - 2 * Pad) * 0.62f;
        float sum = want1 + want2 + want3;
        if (sum > cap && sum > 0f)
        {
            float f = cap / sum;
            want1 *= f;
            want2 *= f;
            want3 *= f;
        }

        // Half a point off is noise: this runs per refresh at 0.2s, and a
        // relayout doesn't decide what the next measure reports, so leftover
        // float drift must not re-dirty the rows every tick.
        if (Mathf.Abs(want1 - _w1) < 0.5f && Mathf.Abs(want2 - _w2) < 0.5f
            && Mathf.Abs(want3 - _w3) < 0.5f)
            return;
        _w1 = want1;
        _w2 = want2;
        _w3 = want3;
        if (_lab1 != null)
            LayoutColumns(_lab1.rectTransform, _lab2.rectTransform, _lab3.rectTransform, width, -HeaderHeight, LabelRowHeight);
        // Column rects are only set inside SetRow's style branch. Resetting CacheStyle makes every
        // row, shown or not, take the new widths the next time it is filled.
        for (int i = 0; i < MaxRows; i++)
            _rows[i].CacheStyle = -1;
    }

    // Content wins, but never so little a figure reads as cut off.
    private float Fit(float measured, float current)
    {
        if (measured <= 0f)
            return 0f;
        // A column is at least baseline wide, its content plus 6, and 26. It never gets narrower
        // than it already is. For example, measured 30 with baseline 45 and current 50 gives 50.
        float floor = Mathf.Max(_baseline, measured + ColumnPad);
        if (floor < ColumnMin)
            floor = ColumnMin;
        return Mathf.Max(floor, current);
    }

    private void LayoutColumns(RectTransform c1, RectTransform c2, RectTransform c3, float width, float y, float h)
    {
        // Columns are placed right to left from the panel edge. At width 300 with 50 each: x3 =
        // 240, x2 = 187, x1 = 134.
        float x3 = width - Pad - _w3;
        float x2 = x3 - ColumnGap - _w2;
        float x1 = x2 - ColumnGap - _w1;
        SetRect(c3, x3, y, _w3, h);
        SetRect(c2, x2, y, _w2, h);
        SetRect(c1, x1, y, _w1, h);
    }

    /// <summary>Portrait for a row, a player's or the allies row. Players: the body's
    /// portrait. The allies row: the icon of its top source; null where there is
    /// none, which leaves the row without the mark.</summary>
    private static Sprite PortraitFor(MeterView.PlayerView pv, CharacterBody body, MeterView.ScopeView sv)
    {
        if (pv.NetId == DamageTracker.AlliesNetId)
            return sv.Sources.Count > 0 ? SourceNames.Icon(sv.Sources[0].Key, null) : null;
        return body != null ? SourceNames.Portrait((int)body.bodyIndex) : null;
    }

    // Width of the name cell from its indent up to the first column it meets.
    // Source and note rows leave the DPS column empty, so their name runs up to
    // the share column instead.
    private float NameColumnWidth(float width, float indent, bool sourceRow = false)
    {
        float x3 = width - Pad - _w3;
        float x2 = x3 - ColumnGap - _w2;
        float x1 = sourceRow ? x2 : x2 - ColumnGap - _w1;
        // Keeps 4 units before the first column. The name cell is never narrower than 40, even if
        // that means overlapping the columns.
        return Mathf.Max(40f, x1 - 4f - indent);
    }

    private static void SetRect(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    private void Refresh()
    {
        float width = PluginConfig.PanelWidth.Value;
        float elapsed = Run.instance.GetRunStopwatch();

        UpdateAutoScope();
        ApplyScopeStyle();

        if (width != _barWidth)
            LayoutBar(width);
        ShowState(_barGroups[0], (int)_expand);
        ShowState(_barGroups[1], (int)_mode);

        var players = MeterNetwork.View.Players;

        if (_mode == ViewMode.Taken)
        {
            int rows = RefreshTaken(width);
            // Only the rows used last time beyond the new count need hiding, since rows past
            // _activeRows are already inactive.
            for (int i = rows; i < _activeRows; i++)
                _rows[i].Root.gameObject.SetActive(false);
            _activeRows = rows;
            ApplyColumnWidths(rows, width);
            _panel.sizeDelta = new Vector2(width, TopHeight + rows * RowHeight + BottomPad + BarHeight);
            UpdateVerticalPosition();
            return;
        }

        int scope = (int)DamageScopeNames.ToScope(_mode);

        float grandTotal = 0f;
        float longest = 0f;
        for (int i = 0; i < players.Count; i++)
        {
            grandTotal += players[i].Scopes[scope].Total;
            if (players[i].Scopes[scope].Duration > longest)
                longest = players[i].Scopes[scope].Duration;
        }
        // Deepest stage any player of the viewed pool reached: Boss shows where
        // the boss was met, Mobs the deepest stage fought on.
        int stage = 0;
        for (int i = 0; i < players.Count; i++)
            if (players[i].Scopes[scope].Total > 0f && players[i].Scopes[scope].StageIndex > stage)
                stage = players[i].Scopes[scope].StageIndex;

        _header.text = DamageScopeNames.Display(_mode);
        string info = stage > 0 ? "Stage " + stage : "";
        // Only Boss shows the longest fight time beside the stage.
        if (_mode == ViewMode.Boss && longest > 0f)
            info += "<color=#EDEDED>   " + FormatClock(longest) + "</color>";
        _headerRight.text = info;

        // Team damage is just the sum of the rows; on its own line so the Share
        // column still reads each row as a fraction of it.
        if (grandTotal > 0f)
        {
            string team = CompactTinted(grandTotal, false, out var tc);
            // "Team 1.07M": the label colour, then the figure in its magnitude colour.
            _totalLabel.text = "Team <color=#" + ColorUtility.ToHtmlStringRGB(tc) + ">"
                + team + "</color>";
        }
        else
        {
            _totalLabel.text = "";
        }

        _lab1.text = "DPS";
        _lab2.text = "Share";
        _lab3.text = "Total";

        int active = 0;
        float y = 0f;
        _sorted.Clear();
        for (int i = 0; i < players.Count; i++)
            if (players[i].Scopes[scope].Total > 0f)
                _sorted.Add(players[i]);
        // The cached comparer reads _sortScope, so it has to be set before Sort runs.
        _sortScope = scope;
        _byScopeTotal ??= Comparer<MeterView.PlayerView>.Create((a, b) => CompareByScopeTotal(a, b));
        _sorted.Sort(_byScopeTotal);

        int budget = RowBudget();
        int opened = 0;
        if (_expand == Expand.Everyone)
            opened = _sorted.Count;
        else if (_expand == Expand.OwnOnly)
            foreach (var p in _sorted)
                if (IsLocal(p.NetId))
                    opened++;
        // Each listed player is reserved one row first, and the rest is split among the opened
        // breakdowns. With budget 40, 3 players and Everyone: (40 - 3) / 3 = 12 lines each, then
        // capped by MaxDetailRows. The allies row and "more" notes also draw from the same budget.
        int perPlayer = opened == 0 ? 0 : Mathf.Clamp((budget - _sorted.Count) / opened, 0, PluginConfig.MaxDetailRows.Value);

        foreach (var pv in _sorted)
        {
            if (active >= budget) break;
            // One bar per scope, the viewed one's own numbers.
            MeterView.ScopeView sv = pv.Scopes[scope];
            // The allies row is dropped when the team total is zero or its share is under 2%. It
            // never opens a breakdown (see below).
            if (pv.NetId == DamageTracker.AlliesNetId && (grandTotal <= 0f
                || sv.Total / grandTotal < AlliesMinShare))
                continue;
            NetworkUser user = PlayerLookup.FindNetworkUser(pv.NetId);
            // The live network name wins over the name carried in the view. "Player" is used when
            // both are empty.
            string name = user != null && !string.IsNullOrEmpty(user.userName) ? user.userName : pv.Name;
            if (string.IsNullOrEmpty(name))
                name = "Player";

            string rate = CompactTinted(sv.Dps, false, out var rateColor);
            // Only the rate cell becomes "-"; share and total still show.
            if (sv.Dps <= 0f)  // arrived with no time span yet: a number would be the lifetime total divided against almost nothing
            {
                rate = "-";
                rateColor = HintColor;
            }

            string share = grandTotal > 0f ? Fmt.Percent(sv.Total / grandTotal * 100.0, 1) : "";
            string sum = CompactTinted(sv.Total, true, out var sumColor);

            var body = PlayerLookup.FindBodyByNetId(pv.NetId);
            // The gap goes before every player row except the first, so each player's block stands
            // apart from the previous block's detail lines.
            if (active > 0)
                y += PlayerGap;
            SetRow(ref _rows[active], active, 0, width, NameColorFor(pv, sv), name, rate, share, sum, rateColor, DetailColor, sumColor, PortraitFor(pv, body, sv), y);
            active++;
            y += RowHeight;

            if (pv.NetId == DamageTracker.AlliesNetId || perPlayer == 0
                || _expand == Expand.OwnOnly && !(user != null && user.isLocalPlayer))
                continue;
            int shown = 0;
            int sourceCount = sv.Sources.Count;
            foreach (var r in sv.Sources)
            {
                if (active >= budget || shown >= perPlayer) break;
                // A source's share is of its own player's total, not the team's, so a player's
                // lines add up to 100%.
                double pct = sv.Total > 0f ? (r.Damage / sv.Total) * 100.0 : 0.0;
                string srcSum = CompactTinted(r.Damage, true, out var srcSumColor);
                SetRow(ref _rows[active], active, 1, width,
                    DetailColor,
                    SourceNames.Label(r.Key, body), "", Fmt.Percent(pct, 1), srcSum,
                    DetailColor, DetailColor, srcSumColor,
                    SourceNames.Icon(r.Key, body), y);
                active++;
                y += RowHeight;
                shown++;
            }
            // "N more" is added only when sources were cut and a row is still free. It uses the
            // shorter note height.
            if (sourceCount > shown && active < budget)
            {
                SetRow(ref _rows[active], active, 3, width,
                    HintColor, (sourceCount - shown) + " more", "", "", "",
                    HintColor, HintColor, HintColor, null, y);
                active++;
                y += NoteHeight;
            }
        }

        if (active == 0)
        {
            string msg = MeterNetwork.VersionMismatch
                ? "host has a different mod version"
                : MeterNetwork.IsRemote && !MeterNetwork.HasRemoteData
                    ? "waiting for host (needs the mod)"
                    : "no damage recorded yet";
            SetRow(ref _rows[active], active, 2, width, DetailColor, msg, "", "", "",
                DetailColor, DetailColor, DetailColor, null, y);
            active++;
            y += RowHeight;
        }

        for (int i = active; i < _activeRows; i++)
            _rows[i].Root.gameObject.SetActive(false);
        _activeRows = active;
        ApplyColumnWidths(active, width);
        // Height comes from y rather than the row count, because player gaps and the shorter note
        // rows make rows uneven.
        _panel.sizeDelta = new Vector2(width, TopHeight + y + BottomPad + BarHeight);
        UpdateVerticalPosition();
    }

    private void UpdateAutoScope()
    {
        if (!PluginConfig.AutoScope.Value)
            return;

        int sid = Stage.instance != null ? Stage.instance.GetInstanceID() : 0;
        int cc = Run.instance != null ? Run.instance.stageClearCount : -1;
        // Either a new Stage instance or a changed clear count counts as a new stage. Both start
        // at int.MinValue, so the first refresh of a run always lands here and shows Mobs. This
        // also leaves Taken.
        if (sid != _lastStageId || cc != _lastClearCount)
        {
            _lastStageId = sid;
            _lastClearCount = cc;
            // A new stage wins over whatever the last one ended in.
            _mode = ViewMode.Mobs;
            _switchedForEncounter = false;
            DpsMeterPlugin.Log?.LogDebug("auto-scope: new stage, showing Mobs");
        }
        else if (_mode != ViewMode.Taken)
        {
            // Folded into the host's broadcast, so late joiners and clients
            // inherit the flag; the local check covers the host's own panel
            // before the first payload and keeps the signals alive.
            bool encounter = IsBossEncounterActive();

            // The latch switches to Boss once per encounter. After that the player can switch away
            // and stay there until the encounter ends.
            if (encounter && !_switchedForEncounter)
            {
                _mode = ViewMode.Boss;
                _switchedForEncounter = true;
                DpsMeterPlugin.Log?.LogDebug("auto-scope: boss encounter, showing Boss " +
                    $"(hostFlag={MeterNetwork.View.BossEncounterActive}, " +
                    $"charging={TeleporterCharging()})");
            }
            else if (!encounter && _switchedForEncounter)
            {
                _switchedForEncounter = false;
                DpsMeterPlugin.Log?.LogDebug("auto-scope: boss encounter ended");
            }
        }
    }

    private static bool IsBossEncounterActive()
    {
        // Either signal is enough. A client relies on the host flag, and the teleporter check
        // covers the local side.
        return MeterNetwork.View.BossEncounterActive || TeleporterCharging();
    }

    private static bool TeleporterCharging()
    {
        var tele = TeleporterInteraction.instance;
        return tele != null && tele.isCharging;
    }

    /// <summary>Title colour and the stripe colour, once per view change.</summary>
    private void ApplyScopeStyle()
    {
        // _styledScope starts at -1, so the first refresh always applies the title and strip
        // colours.
        if (_styledScope == (int)_mode)
            return;
        _styledScope = (int)_mode;
        _header.color = TitleColor(_mode);
        _strip.color = PanelStyle.StripFor(_mode);
    }

    private void UpdateVerticalPosition()
    {
        float margin = PluginConfig.PanelMargin.Value;
        float top = TopOffset();
        bool right = PluginConfig.AnchorRight.Value;
        var target = new Vector2(right ? -margin : margin, -top);
        if (_panel.anchoredPosition != target)
            _panel.anchoredPosition = target;
    }

    /// <summary>Distance from the screen's top edge down to the panel's: the
    /// margin, pushed below the HUD's readouts when avoiding them is enabled.</summary>
    private float TopOffset()
    {
        float margin = PluginConfig.PanelMargin.Value;
        return PluginConfig.AvoidHudElements.Value
            ? HudLayout.TopOffset(HudVisibility.Current, _canvas, margin, 8f)
            : margin;
    }

    /// <summary>How many rows fit between the panel's top and the screen's bottom
    /// margin, below the header and above the key bar. Clamped 1..MaxRows.</summary>
    private int RowBudget()
    {
        // The rect is in canvas units; the scaler matches height, so it stays near 1080. With
        // margin 20 and no HUD avoidance: 1080 - 20 - 20 - 45 - 6 - 26 = 963; 963 / 22 = 43,
        // clamped to 40.
        float screenH = ((RectTransform)_canvas.transform).rect.height;
        float available = screenH - TopOffset() - PluginConfig.PanelMargin.Value - TopHeight - BottomPad - BarHeight;
        return Mathf.Clamp(Mathf.FloorToInt(available / RowHeight), 1, MaxRows);
    }

    private static bool IsLocal(uint netId)
    {
        var user = PlayerLookup.FindNetworkUser(netId);
        return user != null && user.isLocalPlayer;
    }

    // Taken shows up to MaxDetailRows + 2 rows. Instead of opening any pool's
    // rows, a row of it is its own source: full labels, damage only.
    private int RefreshTaken(float width)
    {
        _header.text = "Damage taken";
        _headerRight.text = "";
        _totalLabel.text = "";
        _lab1.text = "";
        _lab2.text = "";
        _lab3.text = "";

        var players = MeterNetwork.View.Players;
        IReadOnlyList<IncomingEvent> shown = null;

        // Lead with the local player's history, else the first player that has any.
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].Taken.Count == 0)
                continue;
            // The first non-empty history is kept as a fallback. The local player's history
            // replaces it and ends the search.
            shown ??= players[i].Taken;
            var user = PlayerLookup.FindNetworkUser(players[i].NetId);
            if (user != null && user.isLocalPlayer)
            {
                shown = players[i].Taken;
                break;
            }
        }

        if (shown == null || shown.Count == 0)
        {
            SetRow(ref _rows[0], 0, 2, width, DetailColor, "nothing has hit you yet",
                "", "", "", DetailColor, DetailColor, DetailColor, null);
            return 1;
        }

        // Taken ignores the screen budget and shows at most MaxDetailRows + 2 rows, never more
        // than the rows built.
        int budget = Mathf.Min(PluginConfig.MaxDetailRows.Value + 2, MaxRows);
        int rows = 0;
        for (int i = 0; i < shown.Count && rows < budget; i++, rows++)
        {
            var r = shown[i];
            string who = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, r.AttackerBody), null);
            string what = SourceNames.Label(r.SourceKey, null);
            // When the attacker and the source name match, or the attacker is "Unknown", only the
            // source name is shown, avoiding "X · X".
            string label = what == who || who == "Unknown" ? what : who + " · " + what;
            // The first row keeps the full-size colour tier; later rows use the detail tier.
            string dmg = CompactTinted(r.Damage, rows != 0, out var dmgColor);

            SetRow(ref _rows[rows], rows, 1, width,
                rows == 0 ? NameColor : DetailColor,
                label, "", r.Count > 1 ? "×" + r.Count : "", dmg,
                DetailColor, DetailColor, dmgColor,
                SourceNames.Portrait(r.AttackerBody) ?? SourceNames.Icon(r.SourceKey, null));
        }

        return rows;
    }

    // style: 0 = player row (full size),
    //        1 = detail row (indented, smaller),
    //        2 = empty-state message (centered),
    //        3 = leftover note (indented, smallest).
    // col1/col2/col3 are each column's own color, separate from the name's.
    private void SetRow(
        ref Row row, int index, int style, float width, Color nameColor,
        string left, string c1, string c2, string c3,
        Color col1, Color col2, Color col3, Sprite icon = null, float y = -1f)
    {
        if (!row.Root.gameObject.activeSelf)
            row.Root.gameObject.SetActive(true);

        // A negative y, the default, places the row at index * RowHeight. RefreshTaken relies on
        // this because all its rows are uniform.
        row.Root.anchoredPosition = new Vector2(0f, -(TopHeight + (y >= 0f ? y : index * RowHeight)));

        // Font size, rects and column positions are set only when the style changes. Text, colours
        // and icon are set on every call, each behind its own cache.
        if (row.CacheStyle != style)
        {
            row.CacheStyle = style;

            bool detail = style == 1;
            bool note = style == 3;
            float rowH = note ? NoteHeight : RowHeight;
            float fontSize = note ? 11f : (detail ? 14f : IconSize);
            float leftStart = detail || note ? 24f : Pad;
            row.Root.sizeDelta = new Vector2(width, rowH);

            row.C1.fontSize = fontSize;
            row.C2.fontSize = fontSize;
            row.C3.fontSize = fontSize;
            row.Left.fontSize = fontSize;

            if (style == 2)
            {
                // Message row centers in the panel width, no damage slot.
                row.Left.alignment = TextAlignmentOptions.Center;
                SetRect(row.Left.rectTransform, Pad, 0f, width - 2 * Pad, rowH);
            }
            else
            {
                row.Left.alignment = TextAlignmentOptions.Left;
                SetRect(row.Icon.rectTransform, leftStart, -(rowH - IconSize) * 0.5f,
                    IconSize, IconSize);
                float nameIndent = leftStart + IconSize + IconGap;
                SetRect(row.Left.rectTransform, nameIndent, 0f,
                    NameColumnWidth(width, nameIndent, detail || note), rowH);
            }

            LayoutColumns(row.C1.rectTransform, row.C2.rectTransform, row.C3.rectTransform, width, 0f, rowH);

            // The row was just restyled; forget every cached color so the
            // colors are reassigned this same refresh.
            var unset = new Color(-1f, -1f, -1f, -1f);
            row.CacheNameColor = unset;
            row.Cache1Color = unset;
            row.Cache2Color = unset;
            row.Cache3Color = unset;
        }

        if (row.CacheNameColor != nameColor)
        {
            row.CacheNameColor = nameColor;
            row.Left.color = nameColor;
        }

        if (row.Cache1Color != col1)
        {
            row.Cache1Color = col1;
            row.C1.color = col1;
        }
        if (row.Cache2Color != col2)
        {
            row.Cache2Color = col2;
            row.C2.color = col2;
        }
        if (row.Cache3Color != col3)
        {
            row.Cache3Color = col3;
            row.C3.color = col3;
        }

        // Icon outside the style guard, so rows that keep their style still
        // swap it. One reference compare when nothing changes.
        if (row.CacheIcon != icon)
        {
            row.CacheIcon = icon;
            row.Icon.sprite = icon;
            row.Icon.enabled = icon != null;
        }

        if (row.CacheL != left)
        {
            row.CacheL = left;
            row.Left.text = left;
        }
        if (row.Cache1 != c1)
        {
            row.Cache1 = c1;
            row.C1.text = Figure(row.C1, c1);
            // Measured on the wrapped text, so the column width includes the fixed figure spacing.
            // The cache compares the raw string, not the tagged one.
            row.W1 = Measure(row.C1, row.C1.text);
        }
        if (row.Cache2 != c2)
        {
            row.Cache2 = c2;
            row.C2.text = Figure(row.C2, c2);
            row.W2 = Measure(row.C2, row.C2.text);
        }
        if (row.Cache3 != c3)
        {
            row.Cache3 = c3;
            row.C3.text = Figure(row.C3, c3);
            row.W3 = Measure(row.C3, row.C3.text);
        }
    }

    private static Color PlayerColor(uint netId)
    {
        return Readable(PlayerLookup.FindBodyByNetId(netId));
    }

    /// <summary>Name colour: a player's class colour; the allies row takes the
    /// colour of its top source's body.</summary>
    private static Color NameColorFor(MeterView.PlayerView pv, MeterView.ScopeView sv)
    {
        if (pv.NetId != DamageTracker.AlliesNetId)
            return PlayerColor(pv.NetId);
        if (sv.Sources.Count == 0)
            return NameColor;
        int id = SourceKey.IdOf(sv.Sources[0].Key);
        return id < 0 ? NameColor : Readable(BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)id));
    }

    /// <summary>A body's class colour, lifted until it reads against the panel.
    /// Blending toward white only kicks in below a luma floor, so mid and
    /// light colours keep their hue.</summary>
    private static Color Readable(CharacterBody body)
    {
        if (body == null)
            return NameColor;
        var c = body.bodyColor;
        // Rec. 709 luma. Pure blue has luma 0.0722, so it is blended (0.45 - 0.0722) / 0.45 * 0.8
        // ≈ 0.67 toward white, giving about (0.67, 0.67, 1).
        float luma = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        const float floor = 0.45f;
        if (luma < floor)
            c = Color.Lerp(c, Color.white, (floor - luma) / floor * 0.8f);
        c.a = 1f;
        return c;
    }

    /// <summary>Magnitude colour for Fmt.Compact's tier.</summary>
    private static Color MagnitudeColor(int tier, bool detail) => PanelStyle.Magnitude(tier, detail);

    /// <summary>Compact tinted by its tier, through the one path every panel
    /// figure takes.</summary>
    private static string CompactTinted(double v, bool detail, out Color color)
    {
        string s = Fmt.Compact(v, out int tier);
        color = MagnitudeColor(tier, detail);
        return s;
    }

    /// <summary>Elapsed time as minutes and seconds: "12:48".</summary>
    private static string FormatClock(float seconds)
    {
        if (seconds < 0f) seconds = 0f;
        int total = Mathf.FloorToInt(seconds);
        // Minutes are not wrapped into hours: 3725 s reads "62:05".
        return (total / 60) + ":" + (total % 60).ToString("00");
    }

    private void OnDestroy()
    {
        // The canvas is a child of this object; destroying it explicitly removes the overlay even
        // when only this component goes away.
        if (_canvas != null)
            Destroy(_canvas.gameObject);
    }
}
