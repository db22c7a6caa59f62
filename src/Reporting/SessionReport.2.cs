using System;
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
        private static string _path;
        private static ManualLogSource _log;

        /// <summary>
        /// Null until BeginRun succeeds, and reset to null if preparing the file fails.
        /// </summary>
        public static string Path => _path;

        public static void Init(ManualLogSource log) => _log = log;

        /// <summary>
        /// Called when a run starts. A new file per run keeps the session report
        /// readable on its own.
        /// </summary>
        public static void BeginRun()
        {
            try
            {
                string dir = System.IO.Path.Combine(Paths.BepInExRootPath, "DpsMeter");
                System.IO.Directory.CreateDirectory(dir);
                // Second-resolution timestamp, so two runs started within the same second share
                // one file and append to it.
                _path = System.IO.Path.Combine(dir, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            }
            catch (Exception ex)
            {
                // A null path turns every later Write into a no-op for this run instead of
                // throwing.
                _path = null;
                _log?.LogWarning($"could not prepare report file: {ex.Message}");
            }
        }

        public static void Write(DamageTracker tracker, string title)
        {
            if (_path == null || tracker == null) return;
            // Stages with no tracked damage add no block, so an empty run never creates the file.
            if (tracker.TrackedTotal <= 0) return;

            try
            {
                // The header is written only with the first block of a file; its existence is the
                // only marker used.
                bool newFile = !System.IO.File.Exists(_path);
                var builder = new System.Text.StringBuilder();
                if (newFile)
                {
                    builder.AppendLine("DPS Meter session report");
                    builder.AppendLine("Started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    builder.AppendLine("Each block is written just before the numbers above it are reset.");
                }

                builder.Append(ReportBuilder.BuildFull(tracker, title));
                System.IO.File.AppendAllText(_path, builder.ToString());
                // Logged once per file, on the write that created it.
                if (newFile) _log?.LogInfo($"writing stage reports to {_path}");
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"report write failed: {ex.Message}");
            }
        }
    }
}
