using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;

namespace DpsMeter.Reporting
{
    // Opt-in export of the data outside the game, active only while the "export-enabled" marker file
    // exists. Writes per-STAGE numbers of the whole party to
    // <LocalApplicationData>\RoR2DpsMeter\runs\<run start>.json. One file per run with a growing
    // stages[] array, rewritten whole each time a stage is finished. A stage is written when the
    // stage count moves past it or a new scene begins, plus at run end (GameOver / RunDestroyed) so
    // the last stage is not lost.
    public static class RunExport
    {
        // Bump when the stage JSON changes shape.
        private const int Format = 1;
        // Per-run files kept (oldest pruned) so the folder cannot grow without bound.
        private const int KeepRuns = 100;

        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoR2DpsMeter");
        private static readonly string Marker = Path.Combine(Root, "export-enabled");
        private static readonly string RunsDir = Path.Combine(Root, "runs");

        private static ManualLogSource _log;
        private static DateTime _runStartUtc;
        /// <summary>
        /// Set back to true by WriteStage and BeginRun, so any later RunOver, RunDestroyed or Tick
        /// write is a no-op until Tick adopts a new Stage instance.
        /// </summary>
        private static bool _written = true;   // true until the in-progress stage is owed a file
        private static bool _hidden;           // this scene is not a regular stage
        private static int _stage;
        private static float _adoptedAt;       // when the stage we are waiting for was adopted (Tick)
        private static string _scene = "";     // sceneDef name, e.g. "golemplains"
        private static string _sceneName = "";
        private static Stage _sceneOf;         // the Stage instance the fields of the above belong to
        private static readonly List<string> _stages = new List<string>();
        // Boss totals already exported, per player: one boss fight must not be exported twice —
        // a player is only written again when the boss total differs from the last one saved.
        private static readonly Dictionary<uint, float> _bossWritten = new Dictionary<uint, float>();

        public static void Init(ManualLogSource log) => _log = log;

        // OnRunStart: a brand-new run, whatever Stage.stagesCompleted says.
        public static void BeginRun()
        {
            _runStartUtc = DateTime.UtcNow;
            _stage = 0;             // adopted on the first Tick of the stage
            _written = true;        // nothing adopted yet, nothing owed
            _sceneOf = null;
            _scene = _sceneName = "";
            _stages.Clear();
            _bossWritten.Clear();
            RunHistory.Clear();     // a new run's 'Whole run' starts empty
        }

        public static void Tick()
        {
            Run run = Run.instance;
            if (run == null) return;
            Stage st = Stage.instance;
            // Compared by instance, not by scene, so entering a new Stage object always ends the
            // previous one, even when the scene is the same.
            if (!ReferenceEquals(st, _sceneOf))
            {
                // A new Stage instance: the previous scene ended. Write it first (on the OLD
                // numbers), then adopt the new scene's number. By reference: the old Stage is
                // destroyed by now, and Unity's == would call it null.
                if (!ReferenceEquals(_sceneOf, null)) WriteStage();
                _sceneOf = st;
                // With no Stage, _sceneOf stays null, so the next Stage to appear is adopted
                // without writing anything again.
                if (st == null) return;
                _scene = _sceneName = "";
                _hidden = false;
                // For example, after two cleared stages the scene being played is stage 3.
                _stage = run.stageClearCount + 1;   // the scene being played now
                _adoptedAt = Time.unscaledTime;
                _written = false;
            }
            if (st == null || _written) return;
            // Retried on every Tick until the scene resolves. If it never does, the names stay
            // empty and the place counts as a regular stage.
            if (_scene.Length == 0) ReadScene(st);
            // Adoption window: stageClearCount may still be settling at scene start, so the number
            // is corrected as it settles.
            if (Time.unscaledTime - _adoptedAt < 5f) _stage = run.stageClearCount + 1;
            else if (run.stageClearCount + 1 != _stage) WriteStage();
        }

        // The scene, read once the instance is in place; SceneCatalog is the fallback when the
        // Stage instance has no sceneDef yet. Anything but a regular or untimed stage is hidden.
        private static void ReadScene(Stage st)
        {
            SceneDef sd = st.sceneDef;
            if (sd == null) sd = SceneCatalog.GetSceneDefForCurrentScene();
            if (sd == null) return;
            _scene = sd.cachedName ?? "";
            _sceneName = Language.GetString(sd.nameToken) ?? "";
            _hidden = sd.sceneType != SceneType.Stage && sd.sceneType != SceneType.UntimedStage;
        }

        // The run ended (GameOver) or is being destroyed: whatever Tick never caught becomes one
        // last file.
        public static void RunOver() => WriteStage();
        public static void RunDestroyed() => WriteStage();

        private static void WriteStage()
        {
            // _stage is 0 only between BeginRun and the first adopted Stage, so a run with no
            // stage writes nothing.
            if (_written || _stage == 0) return;
            // Set before the try, so a stage whose write throws is given up on and not retried on
            // every Tick.
            _written = true;
            try
            {
                // Players whose boss fight belongs to this stage.
                HashSet<uint> bossHere = BossPlayers();
                // A hidden place is labelled by its initials and name. A regular one is "S3" on
                // the axis and "S3: <scene name>" in the tooltip.
                RunHistory.Add(_hidden ? Initials(_sceneName) : "S" + _stage, _hidden ? _sceneName : "S" + _stage + ": " + _sceneName,
                    MeterNetwork.View.Players, bossHere);
                // The history above is kept in every case. Only the file needs the marker.
                if (!File.Exists(Marker)) return;   // export is off
                string json = StageJson(bossHere);
                // A stage where nothing happened adds no entry and does not rewrite the file.
                if (json == null) return;
                _stages.Add(json);
                Directory.CreateDirectory(RunsDir);
                // Named after the run start, so every stage of one run rewrites the same file. The
                // fixed-width stamp is also what Prune sorts by.
                string path = Path.Combine(RunsDir, _runStartUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                // Checked before writing, so the log line and the pruning happen once per run,
                // when its file is created.
                bool first = !File.Exists(path);
                WriteAtomic(path, RunJson());
                if (first)
                {
                    _log?.LogInfo("exporting stage numbers to " + path);
                    Prune();
                }
            }
            catch (Exception e) { _log?.LogWarning("stage export failed: " + e.Message); }
        }

        // Short initials for a place name ("Gilded Coliseum" -> "GC"); a name with a colon gives
        // both halves joined by a dash.
        internal static string Initials(string name)
        {
            // Only the first colon splits. For example, "A B: C D" gives "AB-CD".
            int i = name.IndexOf(':');
            if (i < 0) return FirstLetters(name);
            return FirstLetters(name.Substring(0, i)) + "-" + FirstLetters(name.Substring(i + 1));
        }

        private static string FirstLetters(string words)
        {
            StringBuilder sb = new StringBuilder(6);
            bool wordStart = true;
            foreach (char c in words)
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (wordStart) sb.Append(char.ToUpperInvariant(c));
                    wordStart = false;
                }
                else if (c != '\'' && c != '\u2019') wordStart = true;
            }
            // A name with no letters or digits is returned trimmed, so an empty name stays empty.
            return sb.Length > 0 ? sb.ToString() : words.Trim();
        }

        private static string RunJson()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("{\"format\":").Append(Format)
                .Append(",\"mod\":").Append(Str(DpsMeterPlugin.Version))
                .Append(",\"startedUtc\":").Append(Str(_runStartUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
                .Append(",\"stages\":[");
            // Each entry in _stages is already a complete JSON object. Here they are only joined
            // with commas.
            for (int i = 0; i < _stages.Count; i++) { if (i > 0) sb.Append(','); sb.Append(_stages[i]); }
            return sb.Append("]}").ToString();
        }

        // Who gets a boss entry in THIS stage: a boss total of this stage that was not exported
        // before for that player.
        private static HashSet<uint> BossPlayers()
        {
            HashSet<uint> here = new HashSet<uint>();
            foreach (MeterView.PlayerView pv in MeterNetwork.View.Players)
            {
                MeterView.ScopeView bo = pv.Scopes[(int)DamageScope.TeleporterBoss];
                // A boss total recorded on another stage is not this stage's fight.
                if (bo.Total <= 0f || bo.StageIndex != _stage) continue;
                // Exact equality on purpose: an unchanged total is the same fight, and any change
                // is exported again.
                if (_bossWritten.TryGetValue(pv.NetId, out float done) && done == bo.Total) continue;   // already exported
                // Recorded before the JSON is built, so the fight counts as exported even when
                // export is off or the stage writes nothing.
                _bossWritten[pv.NetId] = bo.Total; here.Add(pv.NetId);
            }
            return here;
        }

        // One stage object; null when nobody dealt OR took damage this stage (all-zero players are not
        // written, and a stage nothing happened in writes nothing at all). The party is read from the
        // mod's own network view.
        private static string StageJson(HashSet<uint> bossHere)
        {
            StringBuilder sb = new StringBuilder(2048);
            // For example, a hidden place entered after two clears has _stage 3 and is written as
            // stage 2.
            sb.Append("{\"stage\":").Append(_hidden ? _stage - 1 : _stage);   // hidden places share the previous stage's number
            if (_hidden) sb.Append(",\"hidden\":true");
            sb.Append(",\"scene\":").Append(Str(_scene))
                .Append(",\"sceneName\":").Append(Str(_sceneName))
                .Append(",\"endedUtc\":").Append(Str(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
                .Append(",\"players\":[");
            bool any = false;
            foreach (MeterView.PlayerView pv in MeterNetwork.View.Players)
            {
                MeterView.ScopeView mobs = pv.Scopes[(int)DamageScope.Mobs];
                MeterView.ScopeView bosses = pv.Scopes[(int)DamageScope.TeleporterBoss];
                bool boss = bossHere.Contains(pv.NetId);
                // A player is left out only when mobs, boss and taken are all empty.
                if (mobs.Total <= 0f && !boss && pv.TakenTotal <= 0f) continue;
                if (any) sb.Append(',');
                any = true;
                AppendPlayer(sb, pv.NetId, pv.Name);
                // mobs = the stage's damage; boss = the boss fight. Either half may be null.
                sb.Append(",\"mobs\":"); AppendScope(sb, mobs, pv.NetId);
                // bosses may hold a total here and still be written as null when it was already
                // exported.
                sb.Append(",\"boss\":"); if (boss) AppendScope(sb, bosses, pv.NetId); else sb.Append("null");
                sb.Append(",\"taken\":"); AppendTaken(sb, pv);
                sb.Append('}');
            }
            return any ? sb.Append("]}").ToString() : null;
        }

        // The network user's name when known, the view's name otherwise; the survivor is the body's
        // display name.
        private static void AppendPlayer(StringBuilder sb, uint netId, string fallbackName)
        {
            NetworkUser user = PlayerLookup.FindNetworkUser(netId);
            string name = user != null && !string.IsNullOrEmpty(user.userName) ? user.userName : fallbackName;
            // If neither lookup finds a body, the survivor is written as an empty string.
            CharacterBody survivor = PlayerLookup.Survivor(netId) ?? PlayerLookup.FindBodyByNetId(netId);
            sb.Append("{\"name\":").Append(Str(string.IsNullOrEmpty(name) ? "Player" : name))
                .Append(",\"survivor\":").Append(Str(survivor != null ? survivor.GetDisplayName() : ""))
                .Append(",\"local\":").Append(user != null && user.isLocalPlayer ? "true" : "false");
        }

        // One scope object: totals plus its damage rows, labelled the way SourceNames labels them.
        private static void AppendScope(StringBuilder sb, MeterView.ScopeView sv, uint netId)
        {
            // A zero scope is written as null, so a listed player can still have null mobs.
            if (sv.Total <= 0f) { sb.Append("null"); return; }
            // Looked up once per scope and passed to every row's label.
            CharacterBody body = PlayerLookup.FindBodyByNetId(netId);
            sb.Append("{\"total\":").Append(Num(sv.Total))
                .Append(",\"avgDps\":").Append(Num(sv.AvgDps))
                .Append(",\"peakDps\":").Append(Num(sv.PeakDps))
                .Append(",\"duration\":").Append(Num(sv.Duration))
                .Append(",\"sources\":[");
            for (int i = 0; i < sv.Sources.Count; i++)
            {
                SourceRow r = sv.Sources[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"label\":").Append(Str(SourceNames.Label(r.Key, body)))
                    .Append(",\"damage\":").Append(Num(r.Damage))
                    .Append(",\"hits\":").Append(r.Hits)
                    .Append(",\"crits\":").Append(r.Crits).Append('}');
            }
            sb.Append("]}");
        }

        // The damage-taken object: total plus the rows behind it, each labelled "attacker · source"
        // (just the attacker when both labels are the same).
        private static void AppendTaken(StringBuilder sb, MeterView.PlayerView pv)
        {
            if (pv.TakenTotal <= 0f) { sb.Append("null"); return; }
            sb.Append("{\"total\":").Append(Num(pv.TakenTotal))
                .Append(",\"sources\":[");
            for (int i = 0; i < pv.TakenSources.Count; i++)
            {
                TakenRow r = pv.TakenSources[i];
                // The attacker label is built from an Attacker-kind key with no body context.
                string mob = SourceNames.Label(SourceKey.Pack(SourceKind.Attacker, r.AttackerBody), null);
                string source = SourceNames.Label(r.SourceKey, null);
                // For example, an attacker whose source labels the same is written once, not as "X
                // · X".
                string label = source == mob ? mob : mob + " · " + source;
                if (i > 0) sb.Append(',');
                sb.Append("{\"label\":").Append(Str(label))
                    .Append(",\"damage\":").Append(Num(r.Damage))
                    .Append(",\"hits\":").Append(r.Hits).Append('}');
            }
            sb.Append("]}");
        }

        // Whole file per run: write to .tmp then replace, so a reader never reads a half-written file.
        private static void WriteAtomic(string path, string content)
        {
            string tmp = path + ".tmp";
            // A leftover .tmp from an earlier failed write is simply overwritten here.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));   // no BOM
            // File.Replace needs an existing destination, so the very first write of a run moves
            // the file into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static void Prune()
        {
            string[] files = Directory.GetFiles(RunsDir, "*.json");
            if (files.Length <= KeepRuns) return;
            // The names are fixed-width "yyyyMMdd-HHmmss", so ordinal order is oldest first.
            Array.Sort(files, StringComparer.Ordinal);      // timestamped names: ordinal is date order
            // For example, 103 files lose the 3 oldest. A failed delete is ignored and tried again
            // when the next run's file is created.
            for (int i = 0; i < files.Length - KeepRuns; i++)
                try { File.Delete(files[i]); } catch { }
        }

        // 3 decimals is far more than a damage number needs and keeps the files small and stable.
        private static string Num(double v) => double.IsNaN(v) || double.IsInfinity(v)
            ? "0" : v.ToString("0.###", CultureInfo.InvariantCulture);

        private static string Str(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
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
