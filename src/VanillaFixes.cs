using System;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace DpsMeter
{
    // Deliberately small and opt-in. Every patch here changes how the game behaves rather than
    // how the meter measures it, so a user has to ask for that.
    internal static class VanillaFixes
    {
        public static void Apply(Harmony harmony, ManualLogSource log)
        {
            try
            {
                // A failure is only logged, and the game then runs its own FixedUpdate unchanged.
                harmony.PatchAll(typeof(VoidMegaCrab));
                log?.LogInfo("vanilla fix on: Newly Hatched Zoea null master");
            }
            catch (Exception ex)
            {
                log?.LogWarning("vanilla fix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips VoidMegaCrabItemBehavior.FixedUpdate once the body or its master is gone,
        /// since from then on the game's update throws every physics tick.
        /// </summary>
        [HarmonyPatch(typeof(VoidMegaCrabItemBehavior), "FixedUpdate")]
        private static class VoidMegaCrab
        {
            /// <summary>
            /// Returning false makes Harmony skip the original FixedUpdate, and body is tested
            /// first so master is never read from a null body.
            /// </summary>
            private static bool Prefix(VoidMegaCrabItemBehavior __instance)
                => __instance.body != null && __instance.body.master != null;
        }
    }
}
