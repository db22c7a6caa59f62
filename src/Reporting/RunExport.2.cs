using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;

namespace DpsMeter.Reporting
{
    /// <summary>
    /// Writes every stage's numbers into a file the moment the stage changes.
    /// One JSON object per stage, one file per run. Only active while a marker file exists.
    /// </summary>
    public static class RunExport
    {
        /// <summary>Folder holding the marker file and the exported runs.</summary>
        private static readonly string Root =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "RoR2DpsMeter");
        private static readonly string Marker = Path.Combine(Root, "export-enabled");
        private static readonly string RunsDir = Path.Combine(Root, "runs");

        /// <summary>Version of the file layout.</summary>
        private const int Format = 1;
        private const int KeepRuns = 100;

        private static ManualLogSource _log;

        private static DateTime _runStartUtc;
        /// <summary>
        /// The first stage of a run is 1, because it is derived from clear count + 1.
        /// </summary>
        private static int _stage;                 // >= 1 counting, 0 = no run
        /// <summary>
        /// Starts true so nothing is written before a stage is seen. WriteStage checks this flag,
        /// which makes its repeated calls idempotent.
        /// </summary>
        private static bool _written = true;       // is the current stage already on disk
        private static bool _hidden;               // the stage is not a regular stage
        private static Stage _sceneOf;
        private static string _scene = "", _sceneName = "";

        // Boss total last written per player, so the same fight isn't written twice.
        private static readonly Dictionary<uint, float> _bossWritten =
            new Dictionary<uint, float>();

        private static readonly List<string> _stages = new List<string>();

        public static void Init(ManualLogSource log) { _log = log; }

        public static void BeginRun()
        {
            _runStartUtc = DateTime.UtcNow;
            _stage = 0;
            _written = true;
            _sceneOf = null;
            _scene = _sceneName = "";
            _stages.Clear();
            _bossWritten.Clear();
        }

        public static void Tick()
        {
            var run = Run.instance;
            if (run == null) return;
            var stage = Stage.instance;

            // A new stage object is a new stage.
            if (stage != _sceneOf)
            {
                // Writes the stage that just ended before the fields are overwritten with the new
                // stage.
                if (_sceneOf != null) WriteStage();      // the scene that just ended
                _sceneOf = stage;
                if (stage == null) return;

                var def = stage.sceneDef;
                _scene = def != null ? def.cachedName ?? "" : "";
                _sceneName = def != null ? Language.GetString(def.nameToken) ?? "" : "";
                // Only Stage and SceneType 5 count as regular. Every other scene is numbered after
                // the stage before it.
                _hidden = def != null && def.sceneType != SceneType.Stage && def.sceneType != (SceneType)5;
                _stage = run.stageClearCount + 1;        // the stage about to be played
                _written = false;
            }

            // If the stage object outlives the stage, the clear count still shows when it changed.
            if (stage != null && !_written && run.stageClearCount + 1 != _stage)
                WriteStage();
        }

        /// <summary>Writes the current stage when the run ends.</summary>
        public static void RunOver()
        {
            WriteStage();
        }

        /// <summary>Writes the current stage when the run object goes away.</summary>
        public static void RunDestroyed()
        {
            WriteStage();
        }

        private static void WriteStage()
        {
            // The flag is set before any I/O. A failed or disabled export is never retried for
            // that stage.
            if (_written || _stage == 0) return;
            _written = true;
            try
            {
                // Without the marker file the stage is dropped, not kept for later, so it will be
                // missing from any file written afterwards.
                if (!File.Exists(Marker)) return;

                var stage = StageJson();
                // A null result means no player had anything worth recording, so no file is
                // created or rewritten.
                if (stage == null) return;
                _stages.Add(stage);

                Directory.CreateDirectory(RunsDir);
                // The file name is the run start time to the second. Two runs started in the same
                // second share one file.
                var path = Path.Combine(RunsDir,
                    _runStartUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                // Rewritten whole every stage: the file is always valid, so a
                // crash mid-run still leaves the numbers behind.
                bool created = !File.Exists(path);
                WriteAtomic(path, RunJson());
                if (created)
                {
                    _log?.LogInfo($"exporting stage numbers to {path}");
                    // Pruning happens only when a new run file is created, not on every stage
                    // rewrite.
                    Prune();
                }
            }
            catch (Exception e) { _log?.LogWarning("stage export failed: " + e.Message); }
        }

        private static string RunJson()
        {
            var sb = new StringBuilder(4096);
            sb.Append("{\"format\":").Append(Format)
              .Append(",\"mod\":").Append(Str("0.7.0"))
              .Append(",\"startedUtc\":").Append(Str(_runStartUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
              .Append(",\"stages\":[");
            for (int i = 0; i < _stages.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_stages[i]);
            }
            return sb.Append("]}").ToString();
        }

        private static string StageJson()
        {
            var sb = new StringBuilder(2048);
            // A stage that is not a regular one is numbered after the stage before it and marked hidden.
            sb.Append("{\"stage\":").Append(_hidden ? _stage - 1 : _stage);
            if (_hidden) sb.Append(",\"hidden\":true");
            sb.Append(",\"scene\":").Append(Str(_scene))
              .Append(",\"sceneName\":").Append(Str(_sceneName))
              .Append(",\"endedUtc\":").Append(Str(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
              .Append(",\"players\":[");

            bool any = false;
            foreach (var pv in MeterNetwork.View.Players)
            {
                var mobs = pv.Scopes[(int)DamageScope.Mobs];
                var boss = pv.Scopes[(int)DamageScope.TeleporterBoss];
                // Boss numbers count only for the stage they were fought in, and only once per total.
                bool bossHere = boss.Total > 0 && boss.StageIndex == _stage
                    && (!_bossWritten.TryGetValue(pv.NetId, out var prev) || prev != boss.Total);
                if (bossHere) _bossWritten[pv.NetId] = boss.Total;
                // A player who only took damage still belongs in the file.
                bool taken = pv.TakenTotal > 0;
                if (mobs.Total <= 0 && !bossHere && !taken) continue;
                if (any) sb.Append(',');
                any = true;

                AppendPlayer(sb, pv.NetId, pv.Name);
                sb.Append(",\"mobs\":"); AppendScope(sb, mobs, pv.NetId);
                sb.Append(",\"boss\":"); if (bossHere) AppendScope(sb, boss, pv.NetId); else sb.Append("null");
                sb.Append(",\"taken\":"); AppendTaken(sb, pv);
                sb.Append('}');
            }
            // Returns null rather than a stage with an empty players list.
            if (!any) return null;
            return sb.Append("]}").ToString();
        }

        /// <summary>Player identity. Survivor from the recorded survivor first, then the live body.</summary>
        private static void AppendPlayer(StringBuilder sb, uint netId, string fallbackName)
        {
            var nu = PlayerLookup.FindNetworkUser(netId);
            string name = nu != null && !string.IsNullOrEmpty(nu.userName) ? nu.userName : fallbackName;
            // The recorded survivor comes first, so a dead player, who has no live body, still
            // gets a name.
            var body = PlayerLookup.Survivor(netId) ?? PlayerLookup.FindBodyByNetId(netId);
            sb.Append("{\"name\":").Append(Str(string.IsNullOrEmpty(name) ? "Player" : name))
              .Append(",\"survivor\":").Append(Str(body != null ? body.GetDisplayName() : ""))
              .Append(",\"local\":").Append(nu != null && nu.isLocalPlayer ? "true" : "false");
        }

        /// <summary>One scope's totals and source breakdown. Null when the scope has nothing.</summary>
        private static void AppendScope(StringBuilder sb, MeterView.ScopeView sv, uint netId)
        {
            if (sv.Total <= 0) { sb.Append("null"); return; }
            var body = PlayerLookup.FindBodyByNetId(netId);
            sb.Append("{\"total\":").Append(Num(sv.Total))
              .Append(",\"avgDps\":").Append(Num(sv.AvgDps))
              .Append(",\"peakDps\":").Append(Num(sv.PeakDps))
              .Append(",\"duration\":").Append(Num(sv.Duration))
              .Append(",\"sources\":[");
            for (int i = 0; i < sv.Sources.Count; i++)
            {
                var r = sv.Sources[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"label\":").Append(Str(SourceNames.Label(r.Key, body)))
                  .Append(",\"damage\":").Append(Num(r.Damage))
                  .Append(",\"hits\":").Append(r.Hits)
                  .Append(",\"crits\":").Append(r.Crits)
                  .Append('}');
            }
            sb.Append("]}");
        }

        /// <summary>Damage this player took, by attacker and source.</summary>
        private static void AppendTaken(StringBuilder sb, MeterView.PlayerView pv)
        {
            if (pv.TakenTotal <= 0) { sb.Append("null"); return; }
            sb.Append("{\"total\":").Append(Num(pv.TakenTotal)).Append(",\"sources\":[");
            for (int i = 0; i < pv.TakenSources.Count; i++)
            {
                var r = pv.TakenSources[i];
                // Labels are built without a body, so skill sources show only slot names.
                var attacker = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, r.AttackerBody), null);
                var source = SourceNames.Label(r.SourceKey, null);
                if (i > 0) sb.Append(',');
                // When the source label equals the attacker label, it is shown once instead of as
                // "X · X".
                sb.Append("{\"label\":").Append(Str(source == attacker ? attacker : attacker + " · " + source))
                  .Append(",\"damage\":").Append(Num(r.Damage))
                  .Append(",\"hits\":").Append(r.Hits)
                  .Append('}');
            }
            sb.Append("]}");
        }

        private static void WriteAtomic(string path, string content)
        {
            var tmp = path + ".tmp";
            // The content is written to a temporary file first and then swapped in, so a reader
            // never sees a half-written file. The encoding has no BOM.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            // File.Replace needs the target to exist, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static void Prune()
        {
            var files = Directory.GetFiles(RunsDir, "*.json");
            if (files.Length <= KeepRuns) return;
            // File names sort in run-start order.
            Array.Sort(files, StringComparer.Ordinal);
            for (int i = 0; i < files.Length - KeepRuns; i++)
            {
                // A file that can't be deleted, for example because it is locked, is skipped.
                // Failures here are ignored.
                try { File.Delete(files[i]); } catch { }
            }
        }

        private static string Num(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.###", CultureInfo.InvariantCulture);

        private static string Str(string s)
        {
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
