using System.Text;
using BepInEx;
using DpsMeter.Net;
using DpsMeter.Reporting;
using DpsMeter.Tracking;
using DpsMeter.Ui;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DpsMeter
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class DpsMeterPlugin : BaseUnityPlugin
    {
        public const string Guid = "ixnonia.dpsmeter";
        public const string Name = "DPS Meter";
        public const string Version = "0.7.0";

        /// <summary>
        /// Assigned in Awake; the static handlers use Log?. so a call before Awake logs nothing
        /// instead of throwing.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Static and created once, so tracked damage survives scene loads; OnRunStart clears it at
        /// the start of each run.
        /// </summary>
        internal static readonly DamageTracker Tracker = new DamageTracker();
        private readonly Harmony _harmony = new Harmony(Guid);

        private void Awake()
        {
            Log = Logger;
            PluginConfig.Init(Config);
            // Copied once at startup, so changing WindowSeconds in the config mid-session has no
            // effect until the next launch.
            ScopeStats.WindowSeconds = PluginConfig.WindowSeconds.Value;

            // Mark the game as modded.
            RoR2Application.isModded = true;

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            Run.onRunStartGlobal += OnRunStart;
            BossGroup.onBossGroupStartServer += OnBossGroupStart;
            BossGroup.onBossGroupDefeatedServer += OnBossGroupEnd;
            Stage.onServerStageBegin += OnStageBegin;
            Run.onRunDestroyGlobal += OnRunEnd;
            Run.onClientGameOverGlobal += OnGameOver;

            SessionReport.Init(Log);
            RunExport.Init(Log);
            InventoryWatcher.Subscribe();
            InflictorMap.Load();

            // A failed patch is logged and skipped, so the meter still loads with the rest of
            // attribution working.
            try { _harmony.PatchAll(typeof(DelayBlastScope)); }
            catch (System.Exception ex)
            {
                Log.LogWarning("DelayBlast patch failed, wisp/Shatterspleen stay unattributed: " + ex.Message);
            }

            // Lives on the plugin object, which persists across scenes and runs.
            gameObject.AddComponent<MeterNetwork>();
            // The panel and detail screen share the persistent plugin object, so they survive
            // scene changes too.
            gameObject.AddComponent<DpsPanel>();
            gameObject.AddComponent<DetailScreen>();

            Log.LogInfo(string.Format("inflictor map: {0} prefabs", InflictorMap.Count));
            Log.LogInfo("hooked onServerDamageDealt | F8 show/hide, F7 scope, F6 detail, F11 full screen, F9/F10 log dump");
        }

        private void OnDestroy()
        {
            // Each handler subscribed in Awake is removed here; a handler left attached would keep
            // firing on static events after the plugin is gone.
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            Run.onRunStartGlobal -= OnRunStart;
            BossGroup.onBossGroupStartServer -= OnBossGroupStart;
            BossGroup.onBossGroupDefeatedServer -= OnBossGroupEnd;
            Stage.onServerStageBegin -= OnStageBegin;
            Run.onRunDestroyGlobal -= OnRunEnd;
            Run.onClientGameOverGlobal -= OnGameOver;
            InventoryWatcher.Unsubscribe();
            _harmony.UnpatchSelf();
        }

        private void Update()
        {
            RunExport.Tick();
            // Only one dump per frame: if both keys go down together, the mob dump wins.
            if (Input.GetKeyDown(PluginConfig.DumpMobsKey.Value)) { Dump(DamageScope.Mobs); return; }
            if (Input.GetKeyDown(PluginConfig.DumpBossKey.Value)) { Dump(DamageScope.TeleporterBoss); return; }
        }

        // -----------------------------------------------------------------
        // lifecycle
        // -----------------------------------------------------------------

        private static void OnBossGroupStart(BossGroup group)
        {
            // Asked before RegisterBossGroup, so the new group does not count toward its own
            // continuation check.
            var continuing = Tracker.IsEncounterContinuation();
            Tracker.RegisterBossGroup(group);

            // A continuing encounter keeps its boss totals even when ResetBossOnEncounter is on.
            if (PluginConfig.ResetBossOnEncounter.Value && !continuing)
                Tracker.ResetScope(DamageScope.TeleporterBoss);
            else if (continuing)
                Log?.LogDebug("boss group started as a continuation; keeping the numbers");
        }

        private static void OnBossGroupEnd(BossGroup group)
        {
            Tracker.UnregisterBossGroup(group);
            // Written after the group is unregistered, so the report reflects the tracker once
            // this group is gone.
            if (PluginConfig.AutoReport.Value) SessionReport.Write(Tracker, "Boss defeated on stage " + StageLabel());
        }

        private static void OnRunEnd(Run run)
        {
            if (PluginConfig.AutoReport.Value) SessionReport.Write(Tracker, "Run ended on stage " + StageLabel());
            RunExport.RunDestroyed();
        }

        private static void OnGameOver(Run run, RunReport report)
        {
            // RunDestroyed also fires for the very common game-over -> main
            // menu path, and Unity overloads == so it reads null either way.
            // This is the only signal that a run was genuinely lost.
            RunExport.RunOver();
        }

        private static void OnStageBegin(Stage stage)
        {
            // onServerStageBegin fires when the new stage starts, not when the
            // old one ends. Flush first so the breakdown shows the numbers that
            // produced the wisp/Shatterspleen findings rather than an empty page.
            if (PluginConfig.AutoReport.Value) SessionReport.Write(Tracker, "Stage " + StageLabel() + " - entering next stage");
            if (PluginConfig.ResetMobsOnStage.Value)
            {
                // Taken totals are cleared with the mob scope, so both mean "this stage" under the
                // same setting.
                Tracker.ResetScope(DamageScope.Mobs);
                Tracker.ResetTakenTotals();
            }
        }

        private static string StageLabel()
        {
            var run = Run.instance;
            // stageClearCount counts finished stages, so the first stage shows 1; with no run the
            // label is "?".
            var stage = run != null ? (run.stageClearCount + 1).ToString() : "?";
            var scene = Stage.instance != null && Stage.instance.sceneDef != null ? Stage.instance.sceneDef.cachedName : null;
            // With a scene name the label reads e.g. "3 (golemplains)"; without one it is just
            // "3".
            return string.IsNullOrEmpty(scene) ? stage : stage + " (" + scene + ")";
        }

        private static void OnRunStart(Run run)
        {
            // The tracker is cleared before the other subsystems begin their run, so nothing
            // carries over from the last run.
            Tracker.Clear();
            MeterNetwork.ResetForNewRun();
            InventoryWatcher.Clear();
            SessionReport.BeginRun();
            RunExport.BeginRun();
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Also checked here so only the server records damage; clients get their figures
            // through MeterNetwork.
            if (!NetworkServer.active) return;
            Tracker.Record(report);
        }

        // -----------------------------------------------------------------
        // console commands
        // -----------------------------------------------------------------

        [ConCommand(commandName = "dps", flags = ConVarFlags.None, helpText = "Print the current damage breakdown. Usage: dps [mobs|boss]")]
        private static void CcDps(ConCommandArgs args)
        {
            // Any argument starting with "boss", in any case, selects the boss scope; no argument
            // or anything else selects mobs.
            var scope = args.Count > 0 && args[0].StartsWith("boss", System.StringComparison.OrdinalIgnoreCase)
                ? DamageScope.TeleporterBoss
                : DamageScope.Mobs;
            Dump(scope);
        }

        [ConCommand(commandName = "dps_reset", flags = ConVarFlags.None, helpText = "Reset all tracked damage.")]
        private static void CcDpsReset(ConCommandArgs args)
        {
            Tracker.ResetAll();
            Log?.LogInfo("reset");
        }

        /// <summary>
        /// Unresolved attributions are appended to every dump, whichever scope was asked for.
        /// </summary>
        internal static void Dump(DamageScope scope)
        {
            var sb = new StringBuilder();
            ReportBuilder.AppendScope(sb, Tracker, scope);
            ReportBuilder.AppendUnresolved(sb, Tracker);
            Log?.LogInfo(sb.ToString());
        }
    }
}
