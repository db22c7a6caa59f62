// Stand-in only, not part of Unity's API: HostLoop is this stand-in's frame loop. Tests drive
// the engine with it (Frame, Run), reset it between cases (Reset) and read what the canvases
// show as plain text (DescribeScreen).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;

namespace UnityEngine;

public static class HostLoop
{
    /// <summary>Raised at the start of every frame, before Time moves and the behaviours run.</summary>
    public static event Action BeforeUpdate;

    /// <summary>
    /// One frame: BeforeUpdate, Time advances by deltaTime, then Start (once, for behaviours not yet
    /// started), FixedUpdate and Update on every enabled MonoBehaviour whose GameObject is active in
    /// the hierarchy and not a prefab. Input fed before the frame is visible during it only.
    /// </summary>
    public static void Frame(float deltaTime = 1f / 60f)
    {
        BeforeUpdate?.Invoke();
        Time.Advance(deltaTime);
        Input.BeginFrame();
        try
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Live.ToArray())
                foreach (Component c in go.Components)
                    if (c is MonoBehaviour mb)
                        behaviours.Add(mb);

            // Objects created or destroyed during the frame: new ones wait for the next frame,
            // destroyed or disabled ones are skipped.
            foreach (MonoBehaviour mb in behaviours)
                if (!mb.Started && Runs(mb))
                {
                    mb.Started = true;
                    Messages.Invoke(mb, Messages.For(mb.GetType()).Start);
                }
            foreach (MonoBehaviour mb in behaviours)
                if (Runs(mb))
                    Messages.Invoke(mb, Messages.For(mb.GetType()).FixedUpdate);
            foreach (MonoBehaviour mb in behaviours)
                if (Runs(mb))
                    Messages.Invoke(mb, Messages.For(mb.GetType()).Update);
        }
        finally
        {
            Input.EndFrame();
        }
    }

    private static bool Runs(MonoBehaviour mb) =>
        !mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy && !mb.gameObject.InPrefab;

    /// <summary>Runs frames until the given time has passed; at least one frame.</summary>
    public static void Run(float seconds, float deltaTime = 1f / 60f)
    {
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / (double)deltaTime - 1e-4));
        for (int i = 0; i < frames; i++)
            Frame(deltaTime);
    }

    /// <summary>
    /// Destroys every live GameObject but the prefab assets, sets Time back to zero and drops
    /// pending input. BeforeUpdate subscribers stay.
    /// </summary>
    public static void Reset()
    {
        foreach (GameObject go in GameObject.Live.ToArray())
            if (!go.InPrefab)
                Object.Destroy(go);
        Time.Reset();
        Input.Reset();
    }

    /// <summary>
    /// What the screen shows, as text. For each enabled canvas on an active GameObject, by
    /// sortingOrder then creation order: a line "[canvas name]", then its visible texts placed
    /// by their rects, top to bottom. Texts whose tops lie within 2 units of each other share a
    /// line, left to right, joined by two spaces. Rich-text tags are removed. A text with several
    /// lines adds them as the following lines of its row (its second lines side by side with the
    /// second lines of the others in the row, and so on).
    /// </summary>
    public static string DescribeScreen()
    {
        var canvases = new List<Canvas>();
        foreach (GameObject go in GameObject.Live)
            foreach (Component c in go.Components)
                if (c is Canvas canvas && !canvas.Destroyed && canvas.enabled && go.activeInHierarchy && !go.InPrefab)
                    canvases.Add(canvas);

        var sb = new StringBuilder();
        // OrderBy is stable, so creation order breaks ties.
        foreach (Canvas canvas in canvases.OrderBy(c => c.sortingOrder))
        {
            sb.Append('[').Append(canvas.gameObject.name).Append("]\n");
            var texts = new List<TMP_Text>();
            CollectTexts(canvas.transform, texts);
            foreach (string line in LayOut(texts))
                sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }

    // Texts under a canvas, depth first; a nested canvas is described on its own.
    private static void CollectTexts(Transform t, List<TMP_Text> texts)
    {
        foreach (Component c in t.gameObject.Components)
            if (c is TMP_Text text && !text.Destroyed)
                texts.Add(text);
        foreach (Transform child in t)
            if (child.gameObject.GetComponent<Canvas>() is null)
                CollectTexts(child, texts);
    }

    private sealed class Placed
    {
        public float Top;
        public float Left;
        public string[] Lines;
    }

    private static IEnumerable<string> LayOut(List<TMP_Text> texts)
    {
        var placed = new List<Placed>();
        var corners = new Vector3[4];
        foreach (TMP_Text text in texts)
        {
            if (!text.enabled || !text.gameObject.activeInHierarchy)
                continue;
            string visible = TMP_Text.StripTags(text.text ?? "");
            if (visible.Trim().Length == 0)
                continue;
            text.rectTransform.GetWorldCorners(corners);
            placed.Add(new Placed
            {
                Top = corners[1].y,
                Left = corners[0].x,
                Lines = visible.Split('\n').Select(l => l.Trim()).ToArray(),
            });
        }

        var rows = new List<List<Placed>>();
        foreach (Placed p in placed.OrderByDescending(p => p.Top))
        {
            if (rows.Count > 0 && rows[rows.Count - 1][0].Top - p.Top <= 2f)
                rows[rows.Count - 1].Add(p);
            else
                rows.Add(new List<Placed> { p });
        }

        foreach (List<Placed> row in rows)
        {
            List<Placed> ordered = row.OrderBy(p => p.Left).ToList();
            int depth = ordered.Max(p => p.Lines.Length);
            for (int k = 0; k < depth; k++)
            {
                var parts = new List<string>();
                foreach (Placed p in ordered)
                    if (k < p.Lines.Length && p.Lines[k].Length > 0)
                        parts.Add(p.Lines[k]);
                if (parts.Count > 0)
                    yield return string.Join("  ", parts);
            }
        }
    }
}
