using UnityEngine;
using DpsMeter.Tracking;

namespace DpsMeter.Ui
{
    /// <summary>
    /// One metric, three reads: an accent color per mode so the chrome itself carries meaning.
    /// Mobs stays on the original slate and blue; Boss and Taken recolor the header accent,
    /// panel tint, and keyword color without turning the meter into noisy RGB chrome.
    /// </summary>
    internal static class ModePalette
    {
        /// <summary>
        /// Accents are opaque. The backgrounds below stay dark and partly transparent, so the
        /// accent carries the mode.
        /// </summary>
        static readonly Color MobsAccent = new(0.42f, 0.72f, 1.00f);
        static readonly Color BossAccent = new(1.00f, 0.42f, 0.38f);
        static readonly Color TakenAccent = new(1.00f, 0.78f, 0.32f);
        static readonly Color MobsBg = new(0.04f, 0.05f, 0.07f, 0.85f);
        static readonly Color BossBg = new(0.10f, 0.04f, 0.05f, 0.88f);
        static readonly Color TakenBg = new(0.09f, 0.07f, 0.03f, 0.88f);

        /// <summary>
        /// Any value other than Boss or Mobs falls to the Taken colors, so a new mode added here
        /// would silently look like Taken.
        /// </summary>
        public static Color Accent(ViewMode m) => m switch
        {
            ViewMode.Boss => BossAccent,
            ViewMode.Mobs => MobsAccent,
            _ => TakenAccent,
        };

        public static Color Background(ViewMode m) => m switch
        {
            ViewMode.Boss => BossBg,
            ViewMode.Mobs => MobsBg,
            _ => TakenBg,
        };

        /// <summary>The full screen sits on a dedicated, more opaque plate.</summary>
        public static Color ScreenBackground(ViewMode m)
        {
            var c = Background(m);
            // Only alpha changes; the mode tint is kept, so each full-screen plate still reads as
            // its mode.
            c.a = 0.97f;
            return c;
        }
    }
}
