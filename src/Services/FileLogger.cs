/*
 * Writes log lines both to Android logcat and to a daily file named vpn-yyyy-MM-dd.log, appending
 * one timestamped line per call. Init picks the log directory once, preferring app-specific
 * external storage and falling back to app data, and deletes files older than seven days. One lock
 * guards the shared writer, which EnsureWriter reopens whenever the local date changes.
 */
using System;
using System.IO;
using Android.Util;

namespace VPNxMAUI01x02.Services
{
    public static class FileLogger
    {
        private static readonly object Lock = new();
        private static StreamWriter? _writer;
        private static string? _currentDate;
        private static bool _initialized;
        private static string? _baseDir = null;
        private const string Tag = "VPNxMAUI";
        private const int MaxLogAgeDays = 7;

        public static void Init()
        {
            lock (Lock)
            {
                // Repeated calls return here, so cleanup of old files runs once per process.
                if (_initialized) return;
                _baseDir = GetExternalLogDir() ?? Path.Combine(FileSystem.AppDataDirectory, "logs");
                Directory.CreateDirectory(_baseDir);
                foreach (var file in Directory.GetFiles(_baseDir, "vpn-*.log"))
                {
                    // Age is judged by last write time; with MaxLogAgeDays 7, a file last written
                    // eight days ago is deleted.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-MaxLogAgeDays))
                        File.Delete(file);
                }
                _initialized = true;
            }
        }

        private static string? GetExternalLogDir()
        {
            try
            {
                var ctx = Android.App.Application.Context;
                // A null type asks for the app's root external files directory; a null result
                // falls back to app data.
                var dir = ctx.GetExternalFilesDir(null);
                return dir != null ? Path.Combine(dir.AbsolutePath, "logs") : null;
            }
            catch
            {
                return null;
            }
        }

        public static void Write(string source, string message, LogLevel level = LogLevel.Info, bool skipLogcat = false)
        {
            if (!skipLogcat)
            {
                // Levels outside these three cases skip logcat, while the file still records them
                // as INFO.
                switch (level)
                {
                    case LogLevel.Info:
                        Android.Util.Log.Info(Tag, $"[{source}] {message}");
                        break;
                    case LogLevel.Warn:
                        Android.Util.Log.Warn(Tag, $"[{source}] {message}");
                        break;
                    case LogLevel.Error:
                        Android.Util.Log.Error(Tag, $"[{source}] {message}");
                        break;
                }
            }
            var levelStr = level switch
            {
                LogLevel.Info => "INFO",
                LogLevel.Warn => "WARN",
                LogLevel.Error => "ERROR",
                _ => "INFO"
            };
            // The logcat output above takes no lock; only the file write is serialized.
            WriteFile(levelStr, source, message);
        }

        private static void WriteFile(string level, string source, string message)
        {
            lock (Lock)
            {
                EnsureWriter();
                _writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] [{source}] {message}");
            }
        }

        private static void EnsureWriter()
        {
            // The writer is reused until the local date string changes; the first write after
            // midnight closes it and opens the next day's file in append mode.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (_currentDate == today && _writer != null) return;

            _writer?.Flush();
            _writer?.Dispose();

            _currentDate = today;
            // Only Init creates the directory, so without Init the app-data logs folder must
            // already exist.
            var baseDir = _baseDir ?? Path.Combine(FileSystem.AppDataDirectory, "logs");
            var path = Path.Combine(baseDir, $"vpn-{today}.log");
            // AutoFlush sends every line to the file without an explicit flush.
            _writer = new StreamWriter(path, append: true) { AutoFlush = true };
        }

        public static string TodayLogPath
        {
            get
            {
                // Built the same way as EnsureWriter's path, so it names the file being written
                // today, read without taking the lock.
                var baseDir = _baseDir ?? Path.Combine(FileSystem.AppDataDirectory, "logs");
                return Path.Combine(baseDir, $"vpn-{DateTime.Now:yyyy-MM-dd}.log");
            }
        }
    }
}
