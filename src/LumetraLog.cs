/*
 * Appends tab-separated lines of timestamp, level, event name and details to one UTF-8 file per
 * local day under the local application data folder. Every public writer goes through Write, which
 * takes a shared lock, creates the folder, appends one line and returns false instead of throwing
 * on failure. SetActiveOperation stores an id that WriteException adds to error entries.
 * WriteStartup logs the assembly file version and runtime facts, then deletes log files older than
 * the retention period.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Lumetra_workspace
{
    internal static class LumetraLog
    {
        /// <summary>
        /// Files last written before today minus this many days are deleted at startup.
        /// </summary>
        private const int RetentionDays = 90;
        /// <summary>
        /// Guards both the active operation id and the file appends, so lines from concurrent
        /// callers do not interleave.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly string LogDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvoDex",
            "Lumetra",
            "Logs");
        /// <summary>
        /// Null means no operation is running, and error entries then show "none".
        /// </summary>
        private static Guid? activeOperationId;

        internal static string LogDirectory { get { return LogDirectoryPath; } }

        internal static void WriteStartup()
        {
            // Falls back to "unknown" when the assembly has no file version attribute.
            var version = typeof(LumetraLog).Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? "unknown";
            Write("INFO", "application.started", string.Format(CultureInfo.InvariantCulture,
                "version={0}; os={1}; process64Bit={2}; clr={3}",
                version, Environment.OSVersion.VersionString, Environment.Is64BitProcess, Environment.Version));
            // Runs after Write has created the folder, so GetFiles normally finds it; any failure
            // is swallowed inside.
            CleanupOldLogs();
        }

        internal static void WriteInfo(string eventName, string details = null)
        {
            Write("INFO", eventName, details);
        }

        internal static void SetActiveOperation(Guid? operationId)
        {
            lock (Sync) activeOperationId = operationId;
        }

        internal static void WriteFileSaved(string purpose, string path, string details = null)
        {
            string fileName;
            // Path.GetFileName can throw on invalid characters; the entry is still written, with
            // the name "unavailable".
            try { fileName = Path.GetFileName(path); }
            catch { fileName = "unavailable"; }
            Write("INFO", "file.saved", string.Format(CultureInfo.InvariantCulture,
                "purpose={0}; file={1}; details={2}", Escape(purpose), Escape(fileName), Escape(details)));
        }

        internal static void WriteFileSaveStarted(string purpose, string path, string details = null)
        {
            string fileName;
            string existing = "targetExists=unknown";
            // Any failure while probing the target leaves "targetExists=unknown", and if the name
            // was not read it is logged as "unavailable".
            try
            {
                fileName = Path.GetFileName(path);
                if (File.Exists(path)) existing = "targetExists=true; existingBytes=" + new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture);
                else existing = "targetExists=false";
            }
            catch { fileName = "unavailable"; }
            Write("INFO", "file.save.started", string.Format(CultureInfo.InvariantCulture,
                "purpose={0}; file={1}; {2}; details={3}", Escape(purpose), Escape(fileName), existing, Escape(details)));
        }

        internal static void WriteFileLoaded(string purpose, string path, string details = null)
        {
            string fileName;
            string combinedDetails = details;
            try
            {
                fileName = Path.GetFileName(path);
                // Example: details "rows=5" for a 1024-byte file become "rows=5; bytes=1024"; with
                // no details, only "bytes=1024".
                if (File.Exists(path)) combinedDetails = (string.IsNullOrEmpty(details) ? string.Empty : details + "; ") + "bytes=" + new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture);
            }
            catch { fileName = "unavailable"; }
            Write("INFO", "file.loaded", string.Format(CultureInfo.InvariantCulture,
                "purpose={0}; file={1}; details={2}", Escape(purpose), Escape(fileName), Escape(combinedDetails)));
        }

        internal static void WriteOperation(string state, Guid operationId, string operationKind,
            string documentKind, long? documentVersion, string description, TimeSpan? elapsed = null,
            string context = null)
        {
            // A missing version prints "none" and a missing elapsed time prints "n/a"; elapsed
            // time is rounded to whole milliseconds.
            string details = string.Format(CultureInfo.InvariantCulture,
                "id={0}; kind={1}; document={2}; documentVersion={3}; description={4}; elapsedMs={5}; context={6}",
                operationId, Escape(operationKind), Escape(documentKind),
                documentVersion?.ToString(CultureInfo.InvariantCulture) ?? "none",
                Escape(description),
                elapsed?.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) ?? "n/a",
                Escape(context));
            // The state is escaped because it becomes part of the event name.
            Write("INFO", "operation." + Escape(state), details);
        }

        internal static bool WriteException(string eventName, Exception exception, string context = null)
        {
            string operation;
            // Read under the lock so it pairs with the locked write in SetActiveOperation.
            lock (Sync) operation = activeOperationId.HasValue ? activeOperationId.Value.ToString() : "none";
            string details = "operationId=" + operation + "; context=" + Escape(context) + Environment.NewLine +
                (exception == null ? "<no exception object>" : exception.ToString());
            // Returns whether the error line reached the file.
            return Write("ERROR", eventName, details);
        }

        private static bool Write(string level, string eventName, string details)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectoryPath);
                    // The name uses the local date, so a new file starts at local midnight.
                    string fileName = "lumetra-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
                    string path = Path.Combine(LogDirectoryPath, fileName);
                    // The "o" format keeps the full time with its UTC offset. Escaping puts
                    // multi-line exception text on a single line without adding tab separators.
                    string line = string.Format(CultureInfo.InvariantCulture, "{0:o}\t{1}\t{2}\t{3}",
                        DateTimeOffset.Now, level, Escape(eventName), Escape(details));
                    // The file is opened for each line; FileShare.ReadWrite lets other readers and
                    // writers keep it open, and a BOM-less encoding avoids inserting byte order
                    // marks mid-file on append.
                    using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                        writer.WriteLine(line);
                }
                return true;
            }
            catch
            {
                // Any I/O or permission failure is reported through the return value instead of an
                // exception.
                return false;
            }
        }

        private static void CleanupOldLogs()
        {
            try
            {
                // The age test uses each file's last write time, not the date in its name.
                DateTime cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
                foreach (string path in Directory.GetFiles(LogDirectoryPath, "lumetra-*.log"))
                    if (File.GetLastWriteTime(path) < cutoff) File.Delete(path);
            }
            catch
            {
                // Cleanup failure must never block application startup.
            }
        }

        private static string Escape(string value)
        {
            // Null is logged as "none" rather than as an empty field.
            if (value == null) return "none";
            // Backslashes are doubled first so the escapes added afterwards are not doubled again;
            // e.g. a tab between a and b becomes "a\tb".
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
    }
}
