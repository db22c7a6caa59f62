/*
 * Holds the shared colours and the helpers that build the panels' UI pieces. Text and Fill create
 * named children under a parent, and Stretch anchors them by edge offsets. Chrome and Frame lay
 * out a header strip, its rule line and a one-pixel border, and KeyCap nests a face and a label
 * inside an edge-coloured cap. Magnitude picks a tier colour from the config switch, and KeyName
 * shortens key names for hints.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace DpsMeter.Ui
{
    /// <summary>Colours and primitives for the in-game panels.</summary>
    internal static class PanelStyle
    {
        public static readonly Color Panel = new Color(0.055f, 0.055f, 0.063f, 0.82f);
        public static readonly Color FrameLine = new Color(1f, 1f, 1f, 0.06f);
        public static readonly Color Strip  = new Color(0f, 0f, 0f, 0.18f);
        public static readonly Color StripLine = new Color(1f, 1f, 1f, 0.05f);

        /// <summary>
        /// Name and Detail are also the plain colours Magnitude returns when tier colouring is off.
        /// </summary>
        public static readonly Color Name   = new Color32(0xF2, 0xF2, 0xF2, 0xFF);
        public static readonly Color Detail = new Color32(0xA6, 0xA6, 0xA6, 0xFF);
        public static readonly Color Hint   = new Color32(0x8C, 0x8C, 0x8C, 0xFF);
        public static readonly Color Controls = new Color32(0x4A, 0x4A, 0x4A, 0xFF);

        public static readonly Color CapEdge = new Color(1f, 1f, 1f, 0.07f);
        public static readonly Color CapFace = new Color(0.090f, 0.090f, 0.100f, 1f);
        public static readonly Color CapText = new Color32(0x5E, 0x5E, 0x5E, 0xFF);
        public static readonly Color TrackOff = new Color(1f, 1f, 1f, 0.05f);

        public static readonly Color Screen = new Color(0.055f, 0.055f, 0.063f, 0.96f);

        // Contribution tiers, low to high. PluginConfig.ColorByMagnitude.
        private static readonly Color[] Tiers =
        {
            new Color32(0xC8, 0xC8, 0xC8, 0xFF),
            new Color32(0xFF, 0xFF, 0xFF, 0xFF),
            new Color32(0x77, 0xFF, 0x17, 0xFF),
            new Color32(0xE7, 0x54, 0x3A, 0xFF),
            new Color32(0xFF, 0xEB, 0x04, 0xFF),
            new Color32(0xFF, 0xEB, 0x04, 0xFF),
            new Color32(0xFF, 0xEB, 0x04, 0xFF),
        };

        /// <summary>Title/background tint for the active view.</summary>
        public static Color Title(Tracking.ViewMode m) => m switch
        {
            Tracking.ViewMode.Boss  => new Color32(0xE7, 0x54, 0x3A, 0xFF),
            Tracking.ViewMode.Taken => new Color(1f, 0.78f, 0.32f),
            _ => new Color32(0xED, 0xED, 0xED, 0xFF),
        };

        /// Mobs uses the plain strip; the other views get a faint tint of their title colour.
        public static Color StripFor(Tracking.ViewMode m) => m == Tracking.ViewMode.Mobs
            ? Strip
            : new Color(Title(m).r, Title(m).g, Title(m).b, m == Tracking.ViewMode.Boss ? 0.05f : 0.04f);

        /// <summary>
        /// With the option off the tier is ignored. Otherwise the tier is clamped, so negatives use
        /// the first entry and large tiers the last. Detail text blends the tier colour 45% toward
        /// the Detail grey.
        /// </summary>
        public static Color Magnitude(int tier, bool detail)
        {
            if (!PluginConfig.ColorByMagnitude.Value) return detail ? Detail : Name;
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            var c = Tiers[tier];
            return detail ? Color.Lerp(c, Detail, 0.45f) : c;
        }

        /// <summary>
        /// Arrow keys and the middle mouse button get short names. Six-character names starting
        /// with "Alpha", such as Alpha5, reduce to their final digit, "5". Any other key uses its
        /// enum name.
        /// </summary>
        public static string KeyName(KeyCode k) => k switch
        {
            KeyCode.LeftArrow => "Left",
            KeyCode.RightArrow => "Right",
            KeyCode.UpArrow => "Up",
            KeyCode.DownArrow => "Down",
            KeyCode.Mouse2 => "Wheel",
            _ => k.ToString().StartsWith("Alpha") && k.ToString().Length == 6 ? k.ToString().Substring(5) : k.ToString(),
        };

        /// <summary>TMP child of a new RectTransform, parented but not yet anchored.</summary>
        public static HGTextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            // Creating the object with a RectTransform is what makes the cast in Fill valid.
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local position and scale instead of preserving the world
            // position.
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<HGTextMeshProUGUI>();
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Text stays on one line and is cut with an ellipsis when it overflows.
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // The label does not catch pointer events, so it never blocks clicks beneath it.
            t.raycastTarget = false;
            // The font is replaced only when a default language font exists; otherwise the
            // component's own font stays.
            if (HGTextMeshProUGUI.defaultLanguageFont != null) t.font = HGTextMeshProUGUI.defaultLanguageFont;
            return t;
        }

        /// A child RectTransform, with a plain Image when the colour isn't fully transparent.
        public static RectTransform Fill(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // A fully transparent colour yields a bare RectTransform that can serve as a layout
            // container.
            if (color.a > 0f)
            {
                var img = go.AddComponent<UnityEngine.UI.Image>();
                img.color = color;
                img.raycastTarget = false;
            }
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Offsets are relative to the anchors: left and bottom go into offsetMin, right and top
        /// into offsetMax.
        /// </summary>
        public static void Stretch(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, float left, float bottom, float right, float top)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(right, top);
        }

        /// The header tint: full width, above the rule line, plus the frame. Returns the image so it can be retinted.
        public static UnityEngine.UI.Image Chrome(RectTransform panel, float headerHeight)
        {
            var top = new Vector2(0f, 1f);
            var topRight = new Vector2(1f, 1f);

            var header = Fill(panel, "Strip", Strip);
            // The strip spans the full width and runs from the top edge down headerHeight pixels.
            Stretch(header, top, topRight, 0f, -headerHeight, 0f, 0f);
            // A one-pixel line at the strip's bottom: from -headerHeight up to -headerHeight + 1.
            Stretch(Fill(panel, "StripLine", StripLine), top, topRight, 0f, -headerHeight, 0f, -headerHeight + 1f);
            // Added after the strip, so the border draws over it, since later siblings render on
            // top.
            Frame(panel);

            // Strip has nonzero alpha, so Fill always added an Image here.
            return header.GetComponent<UnityEngine.UI.Image>();
        }

        public static void Frame(RectTransform panel)
        {
            var top = new Vector2(0f, 1f);
            var topRight = new Vector2(1f, 1f);
            var bottom = new Vector2(0f, 0f);
            var br = new Vector2(1f, 0f);

            // The top and bottom lines span the full width, while the side lines are inset one
            // pixel at each end so no corner is drawn twice.
            Stretch(Fill(panel, "FrameTop", FrameLine), top, topRight, 0, -1, 0, 0);
            Stretch(Fill(panel, "FrameBottom", FrameLine), bottom, br, 0, 0, 0, 1);
            Stretch(Fill(panel, "FrameLeft", FrameLine), bottom, top, 0, 1, 1, -1);
            Stretch(Fill(panel, "FrameRight", FrameLine), br, topRight, -1, 1, 0, -1);
        }

        /// A two-tone keycap. The face leaves one pixel of edge showing at the top and sides; the letter sits on it, not in it.
        public static RectTransform KeyCap(Transform parent, string key, float size, out HGTextMeshProUGUI text)
        {
            var cap = Fill(parent, "Cap", CapEdge);
            // Face insets are 1 at the left, right and top but 2 at the bottom, so two pixels of
            // edge show underneath.
            Stretch(Fill(cap, "Face", CapFace), Vector2.zero, Vector2.one, 1f, 2f, -1f, -1f);

            text = Text(cap, "Key", size, CapText, TextAlignmentOptions.Center);
            text.text = key;
            // The label is raised one pixel from the cap's bottom and otherwise fills it.
            Stretch(text.rectTransform, Vector2.zero, Vector2.one, 0f, 1f, 0f, 0f);
            return cap;
        }

        /// <summary>
        /// Preferred text width plus 8 pixels of padding; KeyCap sets no width, so the caller sizes
        /// the cap with this.
        /// </summary>
        public static float CapWidth(HGTextMeshProUGUI keyText) => keyText.GetPreferredValues(keyText.text).x + 8f;
    }
}
