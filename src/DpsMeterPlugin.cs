/*
 * The BepInEx entry point for the damage meter. Awake loads settings, subscribes static handlers
 * to the game's damage, run, stage and boss events, applies each Harmony patch class in its own
 * try, and attaches the meter's components to this plugin's GameObject. Server damage events feed
 * the one shared Tracker. Stage and boss transitions optionally write a report before resetting a
 * scope, and a new run clears everything. OnDestroy undoes the subscriptions and patches that
 * Awake made.
 */
using System;
using System.Text;
using BepInEx;
using BepInEx.Logging;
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
        /// <summary>
        /// Also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the patches
        /// applied under this id.
        /// </summary>
        public const string Guid = "ixnonia.dpsmeter";
        public const string Name = "DPS Meter";
        public const string Version = "0.11.0";

        /// <summary>
        /// Stays null until Awake runs, which is why the static handlers and commands call it
        /// through Log?.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// One tracker shared by every handler, console command and dump; it is never replaced,
        /// only cleared in OnRunStart or reset by scope.
        /// </summary>
        internal static readonly DamageTracker Tracker = new DamageTracker();
        private readonly Harmony _harmony = new Harmony(Guid);

        private void Awake()
        {
            Log = Logger;
            // Init must come first, since the next line and every handler read config entries that
            // are null until it binds them; WindowSeconds is copied into ScopeStats once here.
            PluginConfig.Init(Config);
            ScopeStats.WindowSeconds = PluginConfig.WindowSeconds.Value;

            // Marks the build as modded.
            RoR2Application.isModded = true;

            // Each subscription has a matching removal in OnDestroy, so a new hook added here
            // needs its unsubscription there too.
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

            // Each patch class gets its own try so a failure only loses that class's attribution
            // while the remaining patches still apply.
            try
            {
                _harmony.PatchAll(typeof(DelayBlastScope));
            }
            catch (Exception ex)
            {
                Log.LogWarning("DelayBlast patch failed, wisp/Shatterspleen stay unattributed: " + ex.Message);
            }

            // Optional, opt-in bug fixes. A damage meter is not the place to change game
            // behaviour, so none of these run without the user asking for them.
            if (PluginConfig.VanillaFixes.Value) VanillaFixes.Apply(_harmony, Log);

            try
            {
                _harmony.PatchAll(typeof(ImpactScope));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Impact patch failed, ragdoll impacts stay unattributed: " + ex.Message);
            }

            // Item-coloured hit effects.
            try
            {
                _harmony.PatchAll(typeof(HitColorScope));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Hit colour patch failed, boss hits lose their item colour: " + ex.Message);
            }

            try
            {
                _harmony.PatchAll(typeof(NanoBugScope));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Nano Bug patch failed, its hits stay unattributed: " + ex.Message);
            }

            // One scope class per item; a patch that fails leaves that item to shape matching.
            foreach (Type type in ItemScope.Patches)
            {
                try
                {
                    _harmony.PatchAll(type);
                }
                catch (Exception ex)
                {
                    Log.LogWarning(type.Name + " patch failed, that item falls back to shape matching: " + ex.Message);
                }
            }

            // Added to the plugin's own GameObject, so these components live and die with it.
            gameObject.AddComponent<MeterNetwork>();
            gameObject.AddComponent<CompatCheck>();
            gameObject.AddComponent<DpsPanel>();
            gameObject.AddComponent<DetailScreen>();
            Log.LogInfo($"inflictor map: {InflictorMap.Count} prefabs");
            Log.LogInfo("hooked onServerDamageDealt | F8 show/hide, F7 scope, F6 detail, F11 full screen, F9/F10 log dump");
        }

        private void OnDestroy()
        {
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

            // The else means a frame where both keys go down dumps only the mob scope.
            if (Input.GetKeyDown(PluginConfig.DumpMobsKey.Value)) Dump(DamageScope.Mobs);
            else if (Input.GetKeyDown(PluginConfig.DumpBossKey.Value)) Dump(DamageScope.TeleporterBoss);
        }

        private static void OnBossGroupStart(BossGroup group)
        {
            // A continuation carries the encounter's numbers over rather than restarting.
            bool carry = Tracker.IsEncounterContinuation();
            // The continuation check runs before the group is registered.
            Tracker.RegisterBossGroup(group);

            // With reset on, a fresh encounter clears the boss scope and a continuation keeps it
            // and logs; with reset off, nothing is cleared, but a continuation still logs.
            if (PluginConfig.ResetBossOnEncounter.Value && !carry)
                Tracker.ResetScope(DamageScope.TeleporterBoss);
            else if (carry)
                Log?.LogDebug("boss group started as a continuation; keeping the numbers");
        }

        private static void OnBossGroupEnd(BossGroup group)
        {
            // Nothing here resets the boss scope, so the report still carries the finished fight's
            // numbers.
            Tracker.UnregisterBossGroup(group);
            if (PluginConfig.AutoReport.Value)
                SessionReport.Write(Tracker, "Boss defeated on stage " + StageLabel());
        }

        private static void OnRunEnd(Run run)
        {
            if (PluginConfig.AutoReport.Value)
                SessionReport.Write(Tracker, "Run ended on stage " + StageLabel());
            // Runs whether or not AutoReport is on.
            RunExport.RunDestroyed();
        }

        private static void OnGameOver(Run run, RunReport report) => RunExport.RunOver();

        private static void OnStageBegin(Stage stage)
        {
            // Written before anything resets, so the file is the stage that just finished.
            if (PluginConfig.AutoReport.Value)
                SessionReport.Write(Tracker, "Stage " + StageLabel() + " - entering next stage");

            // Only the mob scope and taken totals follow the stage; boss numbers are reset by
            // OnBossGroupStart instead.
            if (PluginConfig.ResetMobsOnStage.Value)
            {
                Tracker.ResetScope(DamageScope.Mobs);
                // Taken totals follow the same per-stage window, so "taken" lines up with
                // the damage figures above it.
                Tracker.ResetTakenTotals();
            }
        }

        private static string StageLabel()
        {
            // RoR2 counts completed stages, and the run starts at zero, so the stage being left
            // is clearCount + 1.
            Run run = Run.instance;
            // Example: with two stages cleared, stageClearCount is 2, so the label is "3"; with no
            // run it falls back to "?".
            string number = run != null ? (run.stageClearCount + 1).ToString() : "?";

            Stage stage = Stage.instance;
            string name = stage != null && stage.sceneDef != null ? stage.sceneDef.cachedName : null;
            // Gives "3 (sceneName)", or just "3" when the stage or its scene name is missing.
            return string.IsNullOrEmpty(name) ? number : number + " (" + name + ")";
        }

        private static void OnRunStart(Run run)
        {
            // A new run wipes the tracker, network state, inventory watch and both report writers,
            // so nothing carries over from the previous run.
            Tracker.Clear();
            MeterNetwork.ResetForNewRun();
            InventoryWatcher.Clear();
            SessionReport.BeginRun();
            RunExport.BeginRun();
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // This hook is server-only. Clients receive the result over the network.
            if (!NetworkServer.active) return;
            Tracker.Record(report);
        }

        [ConCommand(commandName = "dps", flags = ConVarFlags.None, helpText = "Print the current damage breakdown. Usage: dps [mobs|boss]")]
        private static void CcDps(ConCommandArgs args)
        {
            // A prefix test, so "boss", "bosses" or "BOSS" pick the boss scope; no argument or
            // anything else, "mobs" included, gives mobs.
            DamageScope scope = args.Count > 0 && args[0].StartsWith("boss", StringComparison.OrdinalIgnoreCase)
                ? DamageScope.TeleporterBoss : DamageScope.Mobs;
            Dump(scope);
        }

        [ConCommand(commandName = "dps_reset", flags = ConVarFlags.None, helpText = "Reset all tracked damage.")]
        private static void CcDpsReset(ConCommandArgs args)
        {
            // Unlike the stage and boss handlers, this clears every scope at once.
            Tracker.ResetAll();
            Log?.LogInfo("reset");
        }

        internal static void Dump(DamageScope scope)
        {
            // The breakdown and unresolved list are built into one string so they land as a single
            // log entry, whether a key or the dps command triggers it.
            var sb = new StringBuilder();
            ReportBuilder.AppendScope(sb, Tracker, scope);
            ReportBuilder.AppendUnresolved(sb, Tracker);
            Log?.LogInfo(sb.ToString());
        }
    }
}
