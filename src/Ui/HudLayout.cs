using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DpsMeter.Ui
{
    /// <summary>Tucks the panels just under the objective panel and run timer without
    /// covering them, and falls back to a fixed offset when neither can be measured.</summary>
    internal static class HudLayout
    {
        private static ObjectivePanelController _objectives;
        private static RunTimerUIController _timer;
        private const float MaxOffsetFraction = 0.4f;

        /// <param name="fallback">Used when the timer can't be read.</param>
        /// <param name="gap">Pixel gap between the timer and the panel.</param>
        public static float TopOffset(HUD hud, Canvas canvas, float fallback, float gap)
        {
            if (hud == null || canvas == null) return fallback;
            Resolve(hud);

            // Starts at the maximum so that whichever measured panel reaches lowest on screen
            // wins; screen Y grows upward, so the lowest bottom edge is the smallest value.
            float topScreenY = float.MaxValue;
            bool measured = false;

            if (Measure(_objectives != null ? _objectives.transform as RectTransform : null, out var objectivesY))
            {
                topScreenY = Mathf.Min(topScreenY, objectivesY);
                measured = true;
            }
            if (Measure(_timer != null ? _timer.transform as RectTransform : null, out var timerY))
            {
                topScreenY = Mathf.Min(topScreenY, timerY);
                measured = true;
            }
            if (!measured) return fallback;

            float scale = canvas.scaleFactor;
            if (scale <= 0f) return fallback;

            // Converts the distance from the top of the screen into canvas units and adds the gap.
            // With a 1080 px screen, a bottom edge at 880 and scale 2, the offset is 200 / 2 + gap
            // = 100 + gap.
            float ours = (Screen.height - topScreenY) / scale + gap;
            // Caps the offset at 40% of the screen height; at 1080 px and scale 2 that is 216.
            float maxPx = Screen.height * MaxOffsetFraction / scale;
            // The panel never sits higher than the fallback, and a NaN result also falls back.
            if (float.IsNaN(ours) || ours < fallback) return fallback;
            return Mathf.Min(ours, maxPx);
        }

        private static bool Measure(RectTransform rt, out float bottomScreenY)
        {
            bottomScreenY = 0f;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // corners[0] is the bottom-left corner.
            bottomScreenY = corners[0].y;
            // A bottom edge at or below zero, or above the screen, counts as not measured.
            return bottomScreenY > 0f && bottomScreenY <= Screen.height;
        }

        /// <summary>Looks the panels up again whenever the cached ones are missing or destroyed.</summary>
        private static void Resolve(HUD hud)
        {
            // A destroyed component compares equal to null here, so the search runs again. Passing
            // true also finds inactive panels.
            if (_objectives == null) _objectives = hud.GetComponentInChildren<ObjectivePanelController>(true);
            if (_timer == null) _timer = hud.GetComponentInChildren<RunTimerUIController>(true);
        }
    }
}
