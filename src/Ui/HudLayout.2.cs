using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using DpsMeter.Tracking;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DpsMeter.Ui
{
    /// <summary>
    /// Measures the HUD's objective panel and run-timer corners so windows never start underneath them.
    /// Resolved once per HUD and cached; measurement is two world-corner reads per frame while visible.
    /// </summary>
    internal static class HudLayout
    {
        /// <summary>
        /// Cached across HUDs and only re-resolved once Unity reports the component destroyed, so a
        /// new HUD reuses a still-alive panel found earlier.
        /// </summary>
        static ObjectivePanelController _objectives;
        static RunTimerUIController _timer;
        const float MaxOffsetFraction = 0.4f;

        public static float TopOffset(HUD hud, Canvas canvas, float fallback, float gap)
        {
            if (hud == null || canvas == null) return fallback;

            Resolve(hud);

            float top = float.MaxValue;
            bool found = false;

            if (Measure(_objectives != null ? _objectives.transform as RectTransform : null, out var y)) { top = Mathf.Min(top, y); found = true; }
            if (Measure(_timer != null ? _timer.transform as RectTransform : null, out y)) { top = Mathf.Min(top, y); found = true; }

            if (!found) return fallback;

            float scale = canvas.scaleFactor;
            if (scale <= 0f) return fallback;

            // Screen pixels from the top down to the lowest panel bottom, converted to canvas
            // units. Example: Screen.height 1080, top 900, scale 1.5, gap 8 gives 120 + 8 = 128.
            float offset = (Screen.height - top) / scale + gap;
            // Caps the offset at 40% of the screen in canvas units, so a mismeasured panel cannot
            // push windows off screen. At 1080 and scale 1.5 the cap is 288.
            float cap = Screen.height * MaxOffsetFraction / scale;

            // NaN fails every comparison, so it is checked on its own. A result smaller than the
            // fallback also yields the fallback.
            if (float.IsNaN(offset) || offset < fallback) return fallback;
            return Mathf.Min(offset, cap);
        }

        static bool Measure(RectTransform rt, out float bottomScreenY)
        {
            bottomScreenY = 0f;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;

            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            bottomScreenY = corners[0].y;
            // Corner 0 is the bottom-left corner. A bottom at or below 0, or above the screen,
            // counts as not measured rather than clamped.
            return bottomScreenY > 0f && bottomScreenY <= Screen.height;
        }

        static void Resolve(HUD hud)
        {
            // Passing true includes inactive children, so a panel hidden at lookup time is still
            // found.
            if (_objectives == null) _objectives = hud.GetComponentInChildren<ObjectivePanelController>(true);
            if (_timer == null) _timer = hud.GetComponentInChildren<RunTimerUIController>(true);
        }
    }
}
