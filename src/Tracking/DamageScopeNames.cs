/*
 * Turns view modes and damage scopes into display labels, steps to the next view mode, and maps a
 * view mode to a damage scope.
 */
namespace DpsMeter.Tracking
{
    public static class DamageScopeNames
    {
        public static string Display(DamageScope s) => s == DamageScope.Mobs ? "Mobs" : "Boss";

        public static string Display(ViewMode m) => m switch
        {
            ViewMode.Boss => "Boss",
            ViewMode.Mobs => "Mobs",
            _ => "Taken",
        };

        /// <summary>
        /// Wraps by integer value modulo 3, so value 2 returns to 0.
        /// </summary>
        public static ViewMode Next(ViewMode m) => (ViewMode)(((int)m + 1) % 3);

        /// <summary>
        /// Any mode other than Boss, Taken included, maps to the Mobs scope.
        /// </summary>
        public static DamageScope ToScope(ViewMode m) => m == ViewMode.Boss ? DamageScope.TeleporterBoss : DamageScope.Mobs;
    }
}
