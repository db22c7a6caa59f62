using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using DpsMeter.Tracking;

namespace DpsMeter.Reporting
{
    /// <summary>
    /// Appends a report block for each finished stage to a per-run log file.
    /// </summary>
    public static class SessionReport
    {
        private static string _path;            // null when the file could not be prepared - retried next run
        private static ManualLogSource _log;

        public static string Path => _path;

        public static void Init(ManualLogSource log) => _log = log;

        public static void BeginRun()
        {
            try
            {
                // One timestamped file per run.
                string dir = System.IO.Path.Combine(Paths.BepInExRootPath, "DpsMeter");
                System.IO.Directory.CreateDirectory(dir);
                // Local time to the second. Two runs begun within the same second share one file,
                // and Write appends to it.
                _path = System.IO.Path.Combine(dir, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            }
            catch (Exception e)
            {
                _path = null;
                _log?.LogWarning("could not prepare report file: " + e.Message);
            }
        }

        // Appends one block for the stage that is about to be wiped. Skipped when this player neither
        // dealt nor took anything this stage.
        public static void Write(DamageTracker tracker, string title)
        {
            // A null _path skips every write until the next BeginRun manages to prepare one.
            if (_path == null || tracker == null) return;
            if (tracker.TrackedTotal <= 0 && tracker.Taken.Count == 0) return;
            try
            {
                // BeginRun does not create the file, so the header goes only into the run's first
                // block.
                bool firstBlock = !File.Exists(_path);
                StringBuilder sb = new StringBuilder();
                if (firstBlock)
                {
                    sb.AppendLine("DPS Meter session report");
                    sb.AppendLine("Started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    sb.AppendLine("Each block is written just before the numbers above it are reset.");
                }
                sb.Append(ReportBuilder.BuildFull(tracker, title));
                File.AppendAllText(_path, sb.ToString());
                if (firstBlock) _log?.LogInfo("writing stage reports to " + _path);
            }
            catch (Exception e)
            {
                _log?.LogWarning("report write failed: " + e.Message);
            }
        }
    }
}
