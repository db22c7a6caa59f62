using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DpsMeter.Ui
{
    /// <summary>
    /// Tracks whether the game's own HUD is showing.
    /// </summary>
    internal static class HudVisibility
    {
        static HUD _cached;

        public static bool IsVisible()
        {
            var hud = Resolve();
            if (hud == null) return false;

            if (!hud.isActiveAndEnabled) return false;

            var canvas = hud.mainContainerCanvas;
            // A missing canvas or container does not hide the overlay; only one that exists but is
            // off does.
            if (canvas != null && !canvas.enabled) return false;

            var container = hud.mainContainer;
            if (container != null && !container.activeInHierarchy) return false;

            return true;
        }

        public static HUD Current => Resolve();

        static HUD Resolve()
        {
            // Unity's overloaded null check makes a destroyed HUD compare equal to null, which
            // forces a fresh lookup after scene changes.
            if (_cached != null) return _cached;

            var list = HUD.readOnlyInstanceList;
            if (list == null) return null;

            for (int i = 0; i < list.Count; i++)
            {
                var candidate = list[i];
                // Only a HUD with a local viewer counts. The first such HUD in list order is
                // chosen and kept.
                if (candidate == null || candidate.localUserViewer == null) continue;

                _cached = candidate;
                return candidate;
            }

            return null;
        }
    }
}
