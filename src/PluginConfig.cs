/*
 * Binds every setting to the BepInEx config file under the Keys, Display, Tracking and Networking
 * sections, and exposes each as a static ConfigEntry that other code reads through .Value. Each
 * field stays null until Init runs, so Init has to be called before any of them is read. Bind
 * keeps a value already stored in the file, so a changed default only reaches new configs;
 * ConfigVersion records which one-off migrations have rewritten old stored defaults. Numeric
 * entries carry an AcceptableValueRange that limits the values they accept.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DpsMeter
{
    public static class PluginConfig
    {
        /// <summary>
        /// Key bindings polled by the meter's components and by the plugin's Update for the two
        /// dump keys.
        /// </summary>
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<KeyCode> ScopeKey;
        public static ConfigEntry<KeyCode> DetailKey;
        public static ConfigEntry<KeyCode> ScreenKey;
        public static ConfigEntry<KeyCode> DumpMobsKey;
        public static ConfigEntry<KeyCode> DumpBossKey;
        public static ConfigEntry<KeyCode> PrevStageKey;
        public static ConfigEntry<KeyCode> NextStageKey;
        public static ConfigEntry<bool> VisibleByDefault;
        public static ConfigEntry<bool> HideWithHud;
        public static ConfigEntry<bool> AutoScope;
        public static ConfigEntry<bool> ColorByMagnitude;
        public static ConfigEntry<bool> AvoidHudElements;
        /// <summary>
        /// Must match on every player for snapshots to be recognised.
        /// </summary>
        public static ConfigEntry<int> NetMessageId;
        public static ConfigEntry<float> NetSendRate;
        public static ConfigEntry<bool> AutoReport;
        public static ConfigEntry<bool> ResetMobsOnStage;
        public static ConfigEntry<bool> ResetBossOnEncounter;
        public static ConfigEntry<bool> TestCommands;
        /// <summary>
        /// Stored migration counter; each migration block below runs while it is below that block's
        /// number and then raises it.
        /// </summary>
        public static ConfigEntry<int> ConfigVersion;

        /// <summary>
        /// Defaults to false, so the plugin applies no game-changing patch unless the user turns
        /// this on.
        /// </summary>
        public static ConfigEntry<bool> VanillaFixes;

        /// <summary>
        /// The plugin copies this into ScopeStats once at startup.
        /// </summary>
        public static ConfigEntry<float> WindowSeconds;

        public static ConfigEntry<float> PanelWidth;
        public static ConfigEntry<float> PanelMargin;
        public static ConfigEntry<int> MaxDetailRows;

        public static ConfigEntry<bool> AnchorRight;

        public static void Init(ConfigFile cfg)
        {
            ToggleKey = cfg.Bind("Keys", "Toggle", KeyCode.F8, "Show or hide the meter.");
            ScopeKey = cfg.Bind("Keys", "Scope", KeyCode.F7, "Switch between mobs and boss damage.");
            DetailKey = cfg.Bind("Keys", "Detail", KeyCode.F6, "Expand or collapse the per-source breakdown.");
            ScreenKey = cfg.Bind("Keys", "DetailScreen", KeyCode.F11, "Open the full-screen breakdown. While it is open the scope and detail keys switch mobs/boss and dealt/taken.");
            DumpMobsKey = cfg.Bind("Keys", "DumpMobs", KeyCode.F9, "Write the mob breakdown to the log.");
            DumpBossKey = cfg.Bind("Keys", "DumpBoss", KeyCode.F10, "Write the boss breakdown to the log.");
            PrevStageKey = cfg.Bind("Keys", "PreviousStage", KeyCode.LeftArrow, "On the results screen's DPS log: the previous stage (before the first: all stages).");
            NextStageKey = cfg.Bind("Keys", "NextStage", KeyCode.RightArrow, "On the results screen's DPS log: the next stage.");
            VisibleByDefault = cfg.Bind("Display", "VisibleByDefault", true, "Show the meter as soon as a run starts.");
            AutoScope = cfg.Bind("Display", "AutoScope", true, "Switch to boss damage when a boss encounter starts, and back to mobs on a new stage. You can still switch manually at any time; the next transition takes over again.");
            ColorByMagnitude = cfg.Bind("Display", "ColorByMagnitude", true, "Tint numbers by magnitude - k green, M blue, B purple, T and beyond pink - so the scale registers before the text is read. Percentages are never tinted, since they are not magnitudes.");
            HideWithHud = cfg.Bind("Display", "HideWithHud", true, "Hide the meter whenever the game hides its own HUD - cutscenes, cinematics and stage transitions. Turn off to keep it on screen at all times.");
            AvoidHudElements = cfg.Bind("Display", "AvoidHudElements", true, "Sit below the run timer and objective strip instead of overlapping them. Measured each refresh, so it follows the objective panel as it grows and shrinks. Turn off to use PanelMargin as a fixed offset.");
            // Range 220 to 900 pixels; the migration below moves the old 440 default to the new
            // 300.
            PanelWidth = cfg.Bind("Display", "PanelWidth", 300f, new ConfigDescription("Panel width in pixels.", new AcceptableValueRange<float>(220f, 900f)));
            PanelMargin = cfg.Bind("Display", "PanelMargin", 12f, new ConfigDescription("Gap from the screen edge in pixels.", new AcceptableValueRange<float>(0f, 400f)));
            AnchorRight = cfg.Bind("Display", "AnchorRight", true, "Anchor to the right edge of the screen. False anchors left.");
            MaxDetailRows = cfg.Bind("Display", "MaxDetailRows", 14, new ConfigDescription("Sources shown per player when expanded.", new AcceptableValueRange<int>(1, 30)));
            WindowSeconds = cfg.Bind("Tracking", "WindowSeconds", 5f, new ConfigDescription("Length of the trailing window for the live DPS figure. Shorter reacts faster and reads spikier; longer is steadier but lags burst damage.", new AcceptableValueRange<float>(1f, 60f)));
            // Limited to 200..32000.
            NetMessageId = cfg.Bind("Networking", "MessageId", 1495, new ConfigDescription("UNet message id used to broadcast the meter to clients. Ids are a flat shared space, so change this if it ever clashes with the game or another mod. Every player must use the same value.", new AcceptableValueRange<int>(200, 32000)));
            NetSendRate = cfg.Bind("Networking", "SendRate", 3f, new ConfigDescription("Snapshots per second sent to clients. Higher is smoother and costs more bandwidth; the meter only refreshes a few times a second anyway.", new AcceptableValueRange<float>(1f, 10f)));
            AutoReport = cfg.Bind("Tracking", "AutoReport", true, "Write a breakdown to BepInEx/DpsMeter/report-*.log before each stage and boss reset, so attribution problems can be reviewed after the fact.");
            // Bound after PanelWidth and MaxDetailRows because the migrations below read and write
            // both.
            ConfigVersion = cfg.Bind("Display", "ConfigVersion", 0, "Internal. Tracks which one-off config migrations have run.");
            // Older configs carry the original 440px default. Bind() keeps the stored value,
            // so fix it once here.
            if (ConfigVersion.Value < 1)
            {
                // Only the exact old default is replaced, so a width the user picked, such as 450,
                // stays as it is.
                if (PanelWidth.Value == 440f) PanelWidth.Value = 300f; // the pre-slimming default
                // Raising the version makes this run once, so a user who sets 440 again later
                // keeps it.
                ConfigVersion.Value = 1;
            }
            // Shown rows = MaxDetailRows + 1 (it caps sources, not lines); 8 predates that and
            // truncated the capped mode at a different count to the full screen.
            if (ConfigVersion.Value < 2)
            {
                // Same pattern: only the stored old default of 8 becomes 14, and other values stay
                // as they are.
                if (MaxDetailRows.Value == 8) MaxDetailRows.Value = 14;
                ConfigVersion.Value = 2;
            }
            // Defaults to false, so the Zoea patch is applied only when the user enables it.
            VanillaFixes = cfg.Bind("Tracking", "VanillaFixes", false, "Patch bugs in the game that cost frames. Newly Hatched Zoea throws every physics tick once its master is gone, which on Mono is expensive enough to show. Off by default - changing the game's behaviour is not what a damage meter is for.");
            // Read in OnStageBegin; when true, it clears both mob damage and taken totals at each
            // new stage.
            ResetMobsOnStage = cfg.Bind("Tracking", "ResetMobsOnStage", true, "Clear mob damage when a new stage begins, so totals mean 'this stage'. False accumulates across the whole run.");
            // Read in OnBossGroupStart, where a continuation keeps its numbers even when this is
            // true.
            ResetBossOnEncounter = cfg.Bind("Tracking", "ResetBossOnEncounter", true, "Clear boss damage when a boss encounter starts, so totals mean 'this fight'. False accumulates across every boss in the run.");
        }
    }
}
