/*
 * Builds and runs a full-screen Unity overlay that shows damage figures read from
 * MeterNetwork.View. Update polls the keys every frame, handles opening, tab changes and wheel
 * scrolling, and limits Refresh to once every quarter second. On first open, Build creates the
 * canvas, panel, header texts and a fixed pool of rows; later opens reuse them. Each Refresh
 * rewrites the title, tabs and column headers, then RefreshDealt or RefreshTaken fills rows from
 * the top through SetRow. Refresh then hides rows left over from the previous pass and resizes the
 * panel to fit.
 */
using System.Collections.Generic;
using DpsMeter.Net;
using DpsMeter.Tracking;
using PlayerView = DpsMeter.Net.MeterView.PlayerView;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DpsMeter.Ui;

/// <summary>
/// Full-screen breakdown, toggled by the screen key. The scope key cycles three tabs:
/// mobs, the boss fight, and damage taken. Dealt damage breaks down per player, then by
/// source; taken damage lists the individual hits, scrollable with the mouse wheel.
/// </summary>
public sealed class DetailScreen : MonoBehaviour
{
    /// <summary>
    /// Size of the row pool; both fill paths stop at this many rows, so any further players,
    /// sources or hits are not shown.
    /// </summary>
    private const int MaxRows = 34;
    private const float RowHeight = 24f;
    private const float HeaderHeight = 40f;
    private const float TabHeight = 26f;
    private const float ColHeadHeight = 22f;
    private const float FooterHeight = 26f;
    private const float ContentWidth = 1120f;
    private const float Pad = 18f;

    /// <summary>
    /// Static, so other code can ask whether the overlay is up; only Toggle and Close change it.
    /// </summary>
    public static bool IsOpen { get; private set; }

    private bool _built;
    private ViewMode _mode;
    /// <summary>
    /// Index of the first taken-damage event shown; the wheel only keeps it non-negative, and
    /// RefreshTaken clamps the upper end.
    /// </summary>
    private int _scroll;

    private Canvas _canvas;
    private RectTransform _content;
    private Image _contentImg;
    private HGTextMeshProUGUI _title;
    private HGTextMeshProUGUI _tabs;
    private HGTextMeshProUGUI _footer;
    private HGTextMeshProUGUI[] _colHeads;
    private Row[] _rows;
    /// <summary>
    /// Rows shown by the previous Refresh, so the next pass can hide any it no longer fills.
    /// </summary>
    private int _activeRows;
    /// <summary>
    /// Unscaled time of the next allowed Refresh; setting it to 0 forces a Refresh on the next
    /// Update.
    /// </summary>
    private float _nextRefresh;

    private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.74f);
    private static readonly Color Dim = new Color(0.48f, 0.53f, 0.60f);
    private static readonly Color Head = new Color(0.72f, 0.78f, 0.86f);

    // Column edges as fractions of the padded inner width.
    private static readonly float[] ColFrac = { 0.000f, 0.420f, 0.550f, 0.660f, 0.770f, 0.890f };

    /// <summary>
    /// One pooled line of six cells; CacheStyle remembers the layout style last applied, and -1
    /// means none yet.
    /// </summary>
    private struct Row
    {
        public RectTransform Root;
        public HGTextMeshProUGUI[] Cells;
        public int CacheStyle;
    }

    private void Update()
    {
        if (Input.GetKeyDown(PluginConfig.ScreenKey.Value)) Toggle();
        if (!IsOpen) return;
        // Closes the overlay when no run exists, because the row data comes from the current run.
        if (Run.instance == null) { Close(); return; }

        if (Input.GetKeyDown(PluginConfig.ScopeKey.Value))
        {
            _mode = DamageScopeNames.Next(_mode);
            _scroll = 0;
            _nextRefresh = 0f;
        }

        float wheel = Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) > 0.01f)
        {
            // Wheel up lowers the index and shows earlier events, three rows per notch: _scroll 5
            // with wheel 1 gives 2, and wheel -1 gives 8.
            _scroll = Mathf.Max(0, _scroll - Mathf.RoundToInt(wheel) * 3);
            _nextRefresh = 0f;
        }

        // Unscaled time keeps the refresh going while the game's time scale is slowed or zero.
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    private void Toggle()
    {
        if (IsOpen) { Close(); return; }
        if (Run.instance == null) return;
        // Build runs only once; later opens only re-enable the existing canvas.
        if (!_built) Build();
        IsOpen = true;
        _canvas.enabled = true;
        _nextRefresh = 0f;
        Refresh();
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
        _canvas.sortingOrder = 55;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales the whole UI by screen height against the 1080 reference, so layout values below
        // are in 1920x1080 units.
        scaler.matchWidthOrHeight = 1f;

        // Full-screen dim behind everything.
        var backdrop = new GameObject("Backdrop", typeof(RectTransform));
        backdrop.transform.SetParent(go.transform, false);
        var back = (RectTransform)backdrop.transform;
        back.anchorMin = Vector2.zero;
        back.anchorMax = Vector2.one;
        back.offsetMin = back.offsetMax = Vector2.zero;
        var backImg = backdrop.AddComponent<Image>();
        backImg.color = Backdrop;
        backImg.raycastTarget = false;

        var panel = new GameObject("Content", typeof(RectTransform));
        panel.transform.SetParent(go.transform, false);
        _content = (RectTransform)panel.transform;
        _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
        _content.pivot = new Vector2(0.5f, 0.5f);
        // Starting height only; each Refresh sets the height from the number of rows.
        _content.sizeDelta = new Vector2(ContentWidth, 400f);
        _contentImg = panel.AddComponent<Image>();
        _contentImg.color = ModePalette.ScreenBackground(ViewMode.Mobs);
        _contentImg.raycastTarget = false;

        _title = Text(_content, "Title", 26f, ModePalette.Accent(ViewMode.Mobs), TextAlignmentOptions.Left);
        Place(_title.rectTransform, Pad, -6f, ContentWidth - Pad * 2f, HeaderHeight);

        _tabs = Text(_content, "Tabs", 15f, Dim, TextAlignmentOptions.Left);
        Place(_tabs.rectTransform, Pad, -40f, ContentWidth - Pad * 2f, TabHeight);

        var heads = new[] { "SOURCE", "DAMAGE", "SHARE", "HITS", "CRIT", "AVG HIT" };
        _colHeads = new HGTextMeshProUGUI[heads.Length];
        for (int c = 0; c < heads.Length; c++)
        {
            _colHeads[c] = Text(_content, "H" + c, 12f, Dim, c == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
            _colHeads[c].text = heads[c];
            // Column headers sit just above the first row, which SetRow places at HeaderHeight +
            // TabHeight + ColHeadHeight below the top.
            PlaceCell(_colHeads[c].rectTransform, c, -66f, ColHeadHeight, 0f);
        }

        _rows = new Row[MaxRows];
        for (int i = 0; i < MaxRows; i++) _rows[i] = MakeRow(i);

        _footer = Text(_content, "Footer", 13f, Dim, TextAlignmentOptions.Right);
        var ft = _footer.rectTransform;
        ft.anchorMin = ft.anchorMax = new Vector2(1f, 0f);
        ft.pivot = new Vector2(1f, 0f);
        ft.anchoredPosition = new Vector2(-Pad, 4f);
        ft.sizeDelta = new Vector2(ContentWidth - Pad * 2f, FooterHeight);

        // The canvas starts hidden until Toggle enables it.
        _canvas.enabled = false;
    }

    private Row MakeRow(int index)
    {
        var go = new GameObject("R" + index, typeof(RectTransform));
        go.transform.SetParent(_content, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(ContentWidth, RowHeight);
        // Rows start inactive; SetRow activates a row when it first fills it.
        go.SetActive(false);

        var cells = new HGTextMeshProUGUI[6];
        for (int c = 0; c < 6; c++)
        {
            cells[c] = Text(rt, "C" + c, 15f, Head, c == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
            PlaceCell(cells[c].rectTransform, c, 0f, RowHeight, 0f);
        }
        // CacheStyle -1 never equals a real style, so the first SetRow always lays out the cells.
        return new Row { Root = rt, Cells = cells, CacheStyle = -1 };
    }

    private static void PlaceCell(RectTransform rt, int col, float y, float h, float indent)
    {
        // Column 0 is always the indented name; every other column fills to the next edge.
        float inner = ContentWidth - Pad * 2f;
        // With inner = 1084, column 1 starts at 18 + 0.42 × 1084 = 473.28 and is 0.13 × 1084 − 10
        // = 130.92 wide. Column 0 indented by 22 starts at 40 and is 455.28 − 22 − 12 = 421.28
        // wide. The last column runs to the fraction 1. Widths below 30 are raised to 30.
        float left = Pad + indent + ColFrac[col] * inner;
        float right = col == 0
            ? (ColFrac[1] * inner - indent) - 12f
            : ((col == ColFrac.Length - 1 ? 1f : ColFrac[col + 1]) - ColFrac[col]) * inner - 10f;
        Place(rt, left, y, Mathf.Max(30f, right), h);
    }

    private static HGTextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<HGTextMeshProUGUI>();
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        // Uses the game's default language font when one is set, otherwise keeps the component's
        // own font.
        if (HGTextMeshProUGUI.defaultLanguageFont != null) t.font = HGTextMeshProUGUI.defaultLanguageFont;
        return t;
    }

    /// <summary>
    /// Anchors and pivot both sit at the parent's top-left, so x grows rightwards and a negative y
    /// moves the element down.
    /// </summary>
    private static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    // ------------------------------------------------------------------ data

    private void Refresh()
    {
        bool taken = _mode == ViewMode.Taken;
        var accent = ModePalette.Accent(_mode);

        // The title and panel take the colour of the current tab.
        _title.color = accent;
        _contentImg.color = ModePalette.ScreenBackground(_mode);

        _tabs.text = Tabs(_mode);
        _footer.text = $"F7 mobs / boss / taken  ·  wheel scrolls  ·  {PluginConfig.ScreenKey.Value} close";
        SetHeads(taken);

        // Each fill method returns how many rows it filled from index 0 upward.
        int count = taken ? RefreshTaken(accent) : RefreshDealt(accent);

        for (int i = count; i < _activeRows; i++) _rows[i].Root.gameObject.SetActive(false);
        _activeRows = count;

        // For 10 rows: 40 + 26 + 22 + 240 + 34 = 362; the height is capped at 960.
        float height = HeaderHeight + TabHeight + ColHeadHeight + count * RowHeight + 26f + 8f;
        _content.sizeDelta = new Vector2(ContentWidth, Mathf.Min(height, 960f));
    }

    private static string Tabs(ViewMode m)
    {
        string a = m == ViewMode.Mobs ? "<b>[ Mobs ]</b>" : "Mobs";
        string b = m == ViewMode.Boss ? "<b>[ Boss ]</b>" : "Boss";
        string c = m == ViewMode.Taken ? "<b>[ Taken ]</b>" : "Taken";
        return a + "   " + b + "   " + c;
    }

    private void SetHeads(bool taken)
    {
        var dealt = new[] { "SOURCE", "DAMAGE", "SHARE", "HITS", "CRIT", "AVG HIT" };
        var got = new[] { "SOURCE", "DAMAGE", "", "COUNT", "CRIT", "WHEN" };
        var set = taken ? got : dealt;
        for (int c = 0; c < _colHeads.Length; c++) _colHeads[c].text = set[c];
    }

    private int RefreshDealt(Color accent)
    {
        // Converts the tab into the index used for each player's Scopes array.
        int idx = (int)DamageScopeNames.ToScope(_mode);
        var players = MeterNetwork.View.Players;

        // Highest stage index among players with damage in this scope; the title adds the "[S n]"
        // tag only when this is above 0.
        int maxStage = 0;
        float total = 0f;
        foreach (var pv in players)
        {
            total += pv.Scopes[idx].Total;
            if (pv.Scopes[idx].Total > 0f && pv.Scopes[idx].StageIndex > maxStage) maxStage = pv.Scopes[idx].StageIndex;
        }

        _title.text = "DAMAGE DEALT  ·  " + DamageScopeNames.Display(_mode).ToUpperInvariant()
                      + (maxStage > 0 ? "  [S" + maxStage + "]" : "");

        var sorted = new List<PlayerView>(players.Count);
        foreach (var pv in players) if (pv.Scopes[idx].Total > 0f) sorted.Add(pv);
        // Players with no damage in this scope are left out, and the rest are sorted by total,
        // highest first.
        sorted.Sort((a, b) => b.Scopes[idx].Total.CompareTo(a.Scopes[idx].Total));

        int n = 0;
        foreach (var pv in sorted)
        {
            if (n >= MaxRows) break;
            var s = pv.Scopes[idx];

            int hits = 0, crits = 0;
            foreach (var r in s.Sources) { hits += r.Hits; crits += r.Crits; }
            // Share of all players' combined total: 300 out of 1200 gives 25.
            double share = total > 0f ? s.Total / total * 100.0 : 0.0;

            // Headline row (style 0) for the player, with hits and crits summed over that player's
            // sources; the average hit is total divided by hits.
            SetRow(ref _rows[n], n, 0, accent,
                PlayerName(pv), Fmt.Compact(s.Total), Fmt.Percent(share), Fmt.Num(hits),
                hits > 0 ? Fmt.Percent((double)crits / hits * 100.0) : "-",
                hits > 0 ? Fmt.Compact(s.Total / hits) : "-");
            n++;

            // The player's body is passed to SourceNames.Label when labelling each source.
            var body = PlayerLookup.FindBodyByNetId(pv.NetId);
            foreach (var r in s.Sources)
            {
                if (n >= MaxRows) break;
                // Source share is measured against this player's own total, not the combined
                // total.
                double rShare = s.Total > 0f ? r.Damage / s.Total * 100.0 : 0.0;
                SetRow(ref _rows[n], n, 1, Head,
                    SourceNames.Label(r.Key, body), Fmt.Compact(r.Damage), Fmt.Percent(rShare, 1),
                    Fmt.Num(r.Hits), r.Hits > 0 ? Fmt.Percent(r.CritRate) : "-",
                    r.Hits > 0 ? Fmt.Compact(r.AverageHit) : "-");
                n++;
            }

            // A blank spacer row (style 2) follows each player's sources when a row is still free.
            if (n < MaxRows) { SetRow(ref _rows[n], n, 2, Dim, "", "", "", "", "", ""); n++; }
        }

        // Reached only when no player dealt damage in this scope.
        if (n == 0)
        {
            SetRow(ref _rows[n], n, 1, Dim, "no damage recorded yet", "", "", "", "", "");
            n++;
        }
        return n;
    }

    // Shows the local player's hits when there are any, otherwise the first player who was hit.
    private int RefreshTaken(Color accent)
    {
        var players = MeterNetwork.View.Players;
        // Takes the first player with recorded hits, replaced by the local player if one with hits
        // is found later in the loop.
        PlayerView chosen = null;
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].Taken.Count == 0) continue;
            if (chosen == null) chosen = players[i];
            if (IsLocal(players[i].NetId)) { chosen = players[i]; break; }
        }

        if (chosen == null)
        {
            _title.text = "DAMAGE TAKEN";
            SetRow(ref _rows[0], 0, 1, Dim, "nothing has hit you yet", "", "", "", "", "");
            return 1;
        }

        _title.text = "DAMAGE TAKEN  ·  " + PlayerName(chosen).ToUpperInvariant();

        var events = chosen.Taken;
        // With 50 events, avail is 16, so _scroll is clamped to 16 and rows show events 16 through
        // 49.
        int avail = Mathf.Max(0, events.Count - MaxRows);
        if (_scroll > avail) _scroll = avail;

        // Uses the run stopwatch for "now" when a run exists, and falls back to Time.time
        // otherwise.
        float now = Run.instance != null ? Run.instance.GetRunStopwatch() : Time.time;

        int n = 0;
        for (int i = _scroll; i < events.Count && n < MaxRows; i++, n++)
        {
            var e = events[i];
            string who = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, e.AttackerBody));
            string what = SourceNames.Label(e.SourceKey);
            // When the attacker and source labels match, the attacker's name is shown once.
            string src = what == who ? who : who + "  ·  " + what;
            // Only the first event of the list is drawn in the tab's accent colour, and only when
            // the view is scrolled to the top.
            SetRow(ref _rows[n], n, 1, n == 0 && _scroll == 0 ? accent : Head, src,
                Fmt.Compact(e.Damage), "",
                e.Count > 1 ? "×" + e.Count : "",
                e.Crit ? "crit" : "",
                Ago(now - e.Time));
        }

        if (n == 0)
        {
            SetRow(ref _rows[0], 0, 1, Dim, "nothing has hit you yet", "", "", "", "", "");
            n = 1;
        }
        return n;
    }

    private static bool IsLocal(uint netId)
    {
        var u = PlayerLookup.FindNetworkUser(netId);
        return u != null && u.isLocalPlayer;
    }

    private static string PlayerName(PlayerView pv)
    {
        var u = PlayerLookup.FindNetworkUser(pv.NetId);
        // Prefers the live network user name, then the name stored in the view, then "Player".
        string n = u != null && !string.IsNullOrEmpty(u.userName) ? u.userName : pv.Name;
        return string.IsNullOrEmpty(n) ? "Player" : n;
    }

    /// <summary>
    /// Clamps negative values to 0; 42 gives "42s", and 125 gives m = 2 and "2m05s".
    /// </summary>
    private static string Ago(float seconds)
    {
        if (seconds < 0f) seconds = 0f;
        if (seconds < 60f) return Mathf.FloorToInt(seconds) + "s";
        int m = Mathf.FloorToInt(seconds / 60f);
        return m + "m" + Mathf.FloorToInt(seconds - m * 60f).ToString("00") + "s";
    }

    private void SetRow(ref Row row, int index, int style, Color color, string c0, string c1, string c2, string c3, string c4, string c5)
    {
        if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
        // Rows stack down from below the column headers: index 3 sits at −(88 + 72) = −160.
        row.Root.anchoredPosition = new Vector2(0f, -(HeaderHeight + TabHeight + ColHeadHeight + index * RowHeight));

        // style: 0 headline, 1 detail, 2 spacer
        if (row.CacheStyle != style)
        {
            row.CacheStyle = style;
            // Detail rows use 14pt text and indent the name column by 22; headline and spacer rows
            // use 16pt with no indent. Relayout happens only when the style changes.
            float size = style == 1 ? 14f : 16f;
            float indent = style == 1 ? ColHeadHeight : 0f;
            for (int c = 0; c < 6; c++)
            {
                row.Cells[c].fontSize = size;
                PlaceCell(row.Cells[c].rectTransform, c, 0f, RowHeight, c == 0 ? indent : 0f);
            }
        }

        var values = new[] { c0, c1, c2, c3, c4, c5 };
        for (int c = 0; c < 6; c++)
        {
            // In detail rows only the name column uses the given colour and the numbers use Head;
            // other styles colour every cell.
            var cellColor = c == 0 ? color : (style == 1 ? Head : color);
            // Colour and text are assigned only when they differ, so unchanged cells are not
            // re-set on each refresh.
            if (row.Cells[c].color != cellColor) row.Cells[c].color = cellColor;
            if (row.Cells[c].text != values[c]) row.Cells[c].text = values[c];
        }
    }
}
