/*
 * Finds the local user's HUD by scanning HUD.readOnlyInstanceList for the first entry with a
 * localUserViewer and caching it. IsVisible then requires the HUD to be active and enabled, its
 * main canvas enabled and its main container active. A missing canvas or container does not count
 * as hidden.
 */
using RoR2.UI;

namespace DpsMeter.Ui
{
    /// <summary>Whether the gameplay HUD is showing. The local user's HUD is cached
    /// and looked up again once it has been destroyed.</summary>
    internal static class HudVisibility
    {
        private static HUD _cached;

        public static bool IsVisible()
        {
            var hud = Resolve();
            if (hud == null) return false;
            if (!hud.isActiveAndEnabled) return false;

            var canvas = hud.mainContainerCanvas;
            if (canvas != null && !canvas.enabled) return false;

            var content = hud.mainContainer;
            if (content != null && !content.activeInHierarchy) return false;

            return true;
        }

        public static HUD Current => Resolve();

        private static HUD Resolve()
        {
            // A destroyed Unity object compares equal to null, so the cache falls through to a
            // fresh scan.
            if (_cached != null) return _cached;
            var all = HUD.readOnlyInstanceList;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var hud = all[i];
                if (hud == null) continue;
                if (hud.localUserViewer != null)
                {
                    _cached = hud;
                    return hud;
                }
            }
            // No HUD yet has a local viewer, and nothing is cached, so the next call scans again.
            return null;
        }
    }
}
