/*
 * Declares the mod's settings as static BepInEx config entries, and one Init call binds each of
 * them with a default, a description and, for numbers, an allowed range. Every field stays null
 * until Init runs, so Init must get the plugin's ConfigFile before any other code reads a setting.
 * The entries are grouped under the Keys, Display, Tracking and Networking sections.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DpsMeter
{
    public static class PluginConfig
    {
        /// <summary>
        /// Key bindings are read by value, so a user can remap any of them in the config file
        /// without code changes.
        /// </summary>
        public static ConfigEntry<KeyCode> ToggleKey, ScopeKey, DetailKey, ScreenKey, DumpMobsKey, DumpBossKey;
        public static ConfigEntry<bool> VisibleByDefault, HideWithHud, AutoScope, ColorByMagnitude, AvoidHudElements;
        public static ConfigEntry<int> NetMessageId;
        public static ConfigEntry<float> NetSendRate;
        public static ConfigEntry<bool> AutoReport, ResetMobsOnStage, ResetBossOnEncounter;
        public static ConfigEntry<float> WindowSeconds;
        public static ConfigEntry<float> PanelWidth, PanelMargin;
        public static ConfigEntry<int> MaxDetailRows;
        public static ConfigEntry<bool> AnchorRight;

        /// <summary>
        /// Bind looks an entry up by its section and key. A value already saved under that pair
        /// wins over the default, so renaming either string leaves the old value behind and falls
        /// back to the default.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            ToggleKey = cfg.Bind("Keys", "Toggle", KeyCode.F8, "Show or hide the meter.");
            ScopeKey = cfg.Bind("Keys", "Scope", KeyCode.F7, "Switch between mobs and boss damage.");
            DetailKey = cfg.Bind("Keys", "Detail", KeyCode.F6, "Expand or collapse the per-source breakdown.");
            // While the screen is open, this binding depends on ScopeKey and DetailKey meaning
            // something else, so remapping those also changes the screen's controls.
            ScreenKey = cfg.Bind("Keys", "DetailScreen", KeyCode.F11, "Open the full-screen breakdown. While it is open the scope and detail keys switch mobs/boss and dealt/taken.");
            DumpMobsKey = cfg.Bind("Keys", "DumpMobs", KeyCode.F9, "Write the mob breakdown to the log.");
            DumpBossKey = cfg.Bind("Keys", "DumpBoss", KeyCode.F10, "Write the boss breakdown to the log.");

            VisibleByDefault = cfg.Bind("Display", "VisibleByDefault", true, "Show the meter as soon as a run starts.");
            AutoScope = cfg.Bind("Display", "AutoScope", true, "Switch to boss damage when a boss encounter starts, and back to mobs on a new stage. You can still switch manually at any time; the next transition takes over again.");
            ColorByMagnitude = cfg.Bind("Display", "ColorByMagnitude", true, "Tint numbers by magnitude - k green, M blue, B purple, T and beyond pink - so the scale registers before the text is read. Percentages are never tinted, since they are not magnitudes.");
            HideWithHud = cfg.Bind("Display", "HideWithHud", true, "Hide the meter whenever the game hides its own HUD - cutscenes, cinematics and stage transitions. Turn off to keep it on screen at all times.");
            AvoidHudElements = cfg.Bind("Display", "AvoidHudElements", true, "Sit below the run timer and objective strip instead of overlapping them. Measured each refresh, so it follows the objective panel as it grows and shrinks. Turn off to use PanelMargin as a fixed offset.");
            // BepInEx clamps values outside an AcceptableValueRange. A saved width of 1000 reads
            // as 900, and 100 reads as 220.
            PanelWidth = cfg.Bind("Display", "PanelWidth", 440f, new ConfigDescription("Panel width in pixels.", new AcceptableValueRange<float>(220f, 900f)));
            PanelMargin = cfg.Bind("Display", "PanelMargin", 12f, new ConfigDescription("Gap from the screen edge in pixels.", new AcceptableValueRange<float>(0f, 400f)));
            AnchorRight = cfg.Bind("Display", "AnchorRight", true, "Anchor to the right edge of the screen. False anchors left.");
            // With the 1 to 30 range, an expanded player always shows at least one source row,
            // even when the file asks for zero.
            MaxDetailRows = cfg.Bind("Display", "MaxDetailRows", 8, new ConfigDescription("Sources shown per player when expanded.", new AcceptableValueRange<int>(1, 30)));

            // At the default of 5, the live figure is roughly the damage from the last five
            // seconds divided by five, so a 10,000 hit reads as 2,000 DPS until it ages out.
            WindowSeconds = cfg.Bind("Tracking", "WindowSeconds", 5f, new ConfigDescription("Length of the trailing window for the live DPS figure. Shorter reacts faster and reads spikier; longer is steadier but lags burst damage.", new AcceptableValueRange<float>(1f, 60f)));

            // UNet has no dynamic message types: ids are a flat shared space,
            // so the config lets anyone change the id rather than clash.
            NetMessageId = cfg.Bind("Networking", "MessageId", 1495,
                new ConfigDescription(
                    "UNet message id used to broadcast the meter to clients. Ids are a flat shared space, so change this if it ever clashes with the game or another mod. Every player must use the same value.",
                    new AcceptableValueRange<int>(200, 32000)));
            // The default of 3 means a snapshot about every 0.33 seconds, and the cap of 10 bounds
            // it to one every 0.1 seconds.
            NetSendRate = cfg.Bind("Networking", "SendRate", 3f, new ConfigDescription("Snapshots per second sent to clients. Higher is smoother and costs more bandwidth; the meter only refreshes a few times a second anyway.", new AcceptableValueRange<float>(1f, 10f)));

            AutoReport = cfg.Bind("Tracking", "AutoReport", true, "Write a breakdown to BepInEx/DpsMeter/report-*.log before each stage and boss reset, so attribution problems can be reviewed after the fact.");
            // These reset flags decide what a total covers. With both true, mob and boss numbers
            // restart independently at their own transitions.
            ResetMobsOnStage = cfg.Bind("Tracking", "ResetMobsOnStage", true, "Clear mob damage when a new stage begins, so totals mean 'this stage'. False accumulates across the whole run.");
            ResetBossOnEncounter = cfg.Bind("Tracking", "ResetBossOnEncounter", true, "Clear boss damage when a boss encounter starts, so totals mean 'this fight'. False accumulates across every boss in the run.");
        }
    }
}
