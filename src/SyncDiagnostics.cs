/*
 * Records sync status messages as single log lines with sensitive text removed. The only text kept
 * is a whitelisted event name and a few validated key=value fields. Write holds an in-process lock
 * and a named mutex derived from the log folder. It picks or rotates the current file, then
 * appends one UTF-8 line built by Line from Sanitize. MakeRoom deletes the oldest matching log
 * files until the file count and total size fit the limits. The last failure is kept in a volatile
 * field, and the next successful write adds a recovery line before its own line.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
#endregion

namespace ObriZa.ApiSync
{
    public sealed class SyncDiagnostics
    {
        public const string Build = "3.0.2";
        /// <summary>
        /// Stored in failureStatus whenever Write fails, and cleared to empty after the next
        /// successful append.
        /// </summary>
        public const string WriteFailure = "DIAGNOSTICS UNAVAILABLE: local log could not be written. Check folder access and free disk space; sync evidence is separate. NinjaScript Output remains available.";
        private static SyncDiagnostics shared; private static readonly object SharedGate = new object();
        /// <summary>
        /// Created lazily under SharedGate, so every caller gets one instance. If the folder lookup
        /// throws, root stays empty and every Write then fails with WriteFailure.
        /// </summary>
        public static SyncDiagnostics Shared { get { lock (SharedGate) { if (shared == null) { string root = ""; try { root = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ObriZa", "logs", "NinjaTrader"); } catch { } shared = new SyncDiagnostics(root, 1048576, 10); } return shared; } } }
        /// <summary>
        /// failureStatus is volatile so FailureStatus can be read without taking gate. filePath is
        /// read and written only under gate.
        /// </summary>
        private readonly object gate = new object(); private readonly string directory; private readonly int maxBytes; private readonly int maxFiles; private string filePath; private volatile string failureStatus = "";
        /// <summary>
        /// Matches exactly the names Write generates, for example sync-20240101T000000Z- plus 32
        /// hex digits and .log. MakeRoom never deletes other files in the folder.
        /// </summary>
        private static readonly Regex OwnedFile = new Regex(@"\Async-[0-9]{8}T[0-9]{6}Z-[0-9a-f]{32}\.log\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A field starts at the beginning or after a space, has a lowercase or underscore key, and
        /// a value that stops at a space, colon, semicolon or the end. A trailing period stays
        /// inside the value.
        /// </summary>
        private static readonly Regex Field = new Regex(@"(?:\A| )([a-z_]+)=([^ :;]+)(?= |:|;|\z)", RegexOptions.CultureInvariant);
        private static readonly HashSet<string> Codes = new HashSet<string>(new[] { "BUSY","UNAVAILABLE","UNSPECIFIED","JOURNAL_OBSERVATION_SCHEMA_MISMATCH","RATE_LIMITED","RESPONSE_BUDGET_LIMIT","BACKLOG_LIMIT","PRO_REQUIRED","NINJATRADER_DESTINATION_CONFLICT","SPOOL_IN_USE","SPOOL_ACCESS_DENIED","CONNECTION_UNAVAILABLE","NOT_AUTHORIZED","HTTP_400_INVALID_REQUEST","HTTP_404_SYNC_ENDPOINT_DISABLED","HTTP_429_RETRY_LATER","HTTP_503_SYNC_SETUP_UNAVAILABLE","ACCOUNT_DISCOVERY_HTTP_FAILED","ORIGIN_AND_CREDENTIALS_FAILED","ACCOUNT_DISCOVERY_FAILED","RESOLVE_MAPPING_FAILED","MAPPING_BUSY","SELECT_OBRIZA_ACCOUNT_FAILED","SELECT_NINJATRADER_ACCOUNT_FAILED","NINJATRADER_ACCOUNT_CURRENCY_FAILED","APPLICATION_TIMEZONE_FAILED","DURABLE_MAPPING_AND_SPOOL_FAILED","SENDER_START_FAILED","AVAILABLE_HISTORY_RECOVERY_FAILED","IMAGE_STORAGE_UNAVAILABLE","INVALID_IMAGE","IMAGE_TOO_LARGE","TARGET_AMBIGUOUS","TARGET_UNAVAILABLE","JOURNAL_TARGET_RESPONSE_INVALID","JOURNAL_RECEIPT_INVALID","JOURNAL_RETRY_ACCOUNT_CHANGED","DELIVERY_EXCEPTION","NATIVE_TARGET_UNAVAILABLE","NATIVE_TARGET_HISTORY_BOUND","NATIVE_STATE_CHANGED","LATE_NATIVE_APPEND_REQUIRES_RECONCILIATION","TARGET_PRICE_MODE_REQUIRED","JOURNAL_BOOK_REVOKED","SOURCE_REVOKED","CURRENCY_RATE_UNAVAILABLE","TARGET_CHANGED","SOURCE_FRONTIER_CHANGED","INVALID_NATIVE_DELTA" }, StringComparer.Ordinal);
        /// <summary>
        /// Order matters because the first matching prefix wins. Longer names such as SYNC ACCOUNT
        /// LIST READY and SYNC SETUP CHANGED come before their shorter prefixes, so they are not
        /// cut short.
        /// </summary>
        private static readonly string[] Events = new[] { "SYNC ACCOUNT LIST READY", "SYNC ACCOUNT LIST", "SYNC SETUP CHANGED", "SYNC SETUP", "SYNC NOT ARMED", "SYNC CONNECTING", "SYNC LOGS OPENED", "SYNC LOGS UNAVAILABLE", "SYNC DIAGNOSTICS COPY FAILED", "SYNC CAPTURE HALTED", "SYNC CAPTURE INTERRUPTED", "SYNC CAPTURED", "SYNC APPLICATION_PENDING", "SYNC HTTP REJECTED", "SYNC SHUTDOWN INCOMPLETE", "SYNC ARMED", "SYNC RECOVERING", "SYNC RECOVERY", "SYNC RECEIPT", "SYNC RETRY", "SYNC STOPPED", "SYNC PAUSED", "SYNC SETTINGS", "JOURNAL SCREENSHOT NOT SCHEDULED", "JOURNAL SCREENSHOT NOT CAPTURED", "JOURNAL SCREENSHOT GAP", "JOURNAL SCREENSHOT SKIPPED", "JOURNAL SCREENSHOT QUEUED", "JOURNAL SCREENSHOT APPLIED", "JOURNAL BRACKET SNAPSHOT UNAVAILABLE", "JOURNAL TARGETS NOT QUEUED", "JOURNAL TARGETS QUEUED", "JOURNAL TARGETS APPLIED", "JOURNAL NOTE QUEUED", "JOURNAL NOTE APPLIED", "JOURNAL TAGS QUEUED", "JOURNAL TAGS APPLIED", "JOURNAL CAMERA", "JOURNAL UPLOAD UNAVAILABLE", "JOURNAL ROUTE NEEDS ATTENTION", "JOURNAL NEEDS ATTENTION", "JOURNAL RECOVERED", "JOURNAL PENDING", "DIAGNOSTICS STARTED", "DIAGNOSTICS RECOVERED" };
        /// <summary>
        /// Limits are clamped. A maxBytes of 100 becomes 4096, and 5000000 becomes 1048576.
        /// maxFiles is kept between 1 and 10, so the total budget is at most 10 MiB.
        /// </summary>
        public SyncDiagnostics(string directory, int maxBytes = 1024 * 1024, int maxFiles = 10) { this.directory = directory ?? ""; this.maxBytes = Math.Max(4096, Math.Min(1024*1024, maxBytes)); this.maxFiles = Math.Max(1, Math.Min(10, maxFiles)); }
        public string FolderPath { get { return directory; } }
        public string FilePath { get { lock (gate) return filePath ?? ""; } }
        public string FailureStatus { get { return failureStatus; } }
        public bool Write(string status, string indicatorSession)
        {
            lock (gate)
            {
                try
                {
                    // An empty or relative folder fails at once through the catch below, with no
                    // mutex created.
                    if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) throw new IOException();
                    // The session is kept only as exactly 32 lowercase hex digits. Any other value
                    // is logged as omitted.
                    string sessionField = Regex.IsMatch(indicatorSession ?? "", @"\A[0-9a-f]{32}\z") ? indicatorSession : "omitted";
                    string line = Line(status, sessionField);
                    // After a failure, the recovery line and the current line are joined and
                    // appended together in one write.
                    if (failureStatus != "") line = Line("DIAGNOSTICS RECOVERED", sessionField) + line;
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    string mutexName;
                    // The mutex name is the SHA-256 hex of the full path with trailing separators
                    // removed, in upper case. C:\Logs\ and c:\logs therefore share one mutex.
                    using (SHA256 sha = SHA256.Create()) mutexName = "Local\\ObriZaSyncLog-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()))).Replace("-", "");
                    // The wait gives up after 50 ms, and the write counts as failed. An abandoned
                    // mutex is still owned by this thread after the exception, so the write goes
                    // ahead.
                    using (var mutex = new Mutex(false, mutexName)) { bool locked = false; try { try { locked = mutex.WaitOne(50); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new IOException();
                    Directory.CreateDirectory(directory);
                    // A new file is started when none has been chosen yet, when it was deleted, or
                    // when this line would push it past maxBytes. MakeRoom runs first and may
                    // delete the old current file if it is the oldest.
                    if (filePath == null || !File.Exists(filePath) || new FileInfo(filePath).Length + bytes.Length > maxBytes) { MakeRoom(bytes.Length); filePath = Path.Combine(directory, "sync-" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".log"); }
                    // FileShare.Read lets readers open the log while it is being appended to.
                    using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length);
                    failureStatus = ""; return true; } finally { if (locked) mutex.ReleaseMutex(); } }
                }
                catch { failureStatus = WriteFailure; return false; }
            }
        }
        private void MakeRoom(int incomingBytes)
        {
            // Oldest files come first by last write time, so rotation removes the oldest history.
            var files = Directory.GetFiles(directory, "sync-*.log").Where(path => OwnedFile.IsMatch(Path.GetFileName(path))).Select(path => new FileInfo(path)).OrderBy(info => info.LastWriteTimeUtc).ToList();
            long retainedBytes = files.Sum(info => info.Length); int remainingFiles = files.Count;
            foreach (var file in files)
            {
                // Deletion stops once there is a free slot for the new file and the incoming bytes
                // fit the total budget of maxBytes times maxFiles.
                if (remainingFiles < maxFiles && retainedBytes + incomingBytes <= (long)maxBytes * maxFiles) break;
                long bytes = file.Length;
                // A file that cannot be deleted is skipped, and it still counts toward the limits.
                try { File.Delete(file.FullName); remainingFiles--; retainedBytes -= bytes; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // If locked files keep the folder over its limits, the IOException makes Write report
            // failure and skip the append.
            if (remainingFiles >= maxFiles || retainedBytes + incomingBytes > (long)maxBytes * maxFiles) throw new IOException();
        }
        private static string Line(string status, string session)
        {
            string sanitized = Sanitize(status);
            // Error checks run before warning checks, and both are case-sensitive on the sanitized
            // text. SYNC_HTTP_REJECTED alone is a warning, but with status=rejected it becomes an
            // error. Because spaces become underscores, NOT_ARMED matches the event name.
            string level = sanitized.Contains("HALTED") || sanitized.Contains("STOPPED") || sanitized.Contains("NOT_ARMED") || sanitized.Contains("INCOMPLETE") || sanitized.Contains("status=blocked") || sanitized.Contains("status=rejected") || sanitized.Contains("status=revoked") ? "error"
                : sanitized.Contains("RETRY") || sanitized.Contains("UNAVAILABLE") || sanitized.Contains("PENDING") || sanitized.Contains("GAP") || sanitized.Contains("ATTENTION") || sanitized.Contains("REJECTED") || sanitized.Contains("NOT_CAPTURED") || sanitized.Contains("NOT_QUEUED") || sanitized.Contains("NOT_SCHEDULED") || sanitized.Contains("COPY_FAILED") ? "warning" : "info";
            // Each line holds a UTC millisecond timestamp, the level, the build, the session and
            // the sanitized fields, and ends with a newline.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " level=" + level + " build=" + Build + " session=" + session + " " + sanitized + Environment.NewLine;
        }
        public static string Sanitize(string status)
        {
            if (status == null) status = "";
            // The text is capped at 4096 characters, then cut at the first CR or LF, so one status
            // can never produce more than one log line.
            if (status.Length > 4096) status = status.Substring(0, 4096);
            int control = status.IndexOfAny(new [] { '\r', '\n' });
            if (control >= 0) status = status.Substring(0, control);
            string eventName = Events.FirstOrDefault(prefix => status == prefix || status.StartsWith(prefix + " ", StringComparison.Ordinal) || status.StartsWith(prefix + ":", StringComparison.Ordinal));
            if (eventName == null)
            {
                // Only these three fixed messages without an event prefix are mapped to codes.
                // Every other text becomes event=OMITTED, and none of its content is kept.
                if (status.StartsWith("ObriZa Sync requires an active PRO subscription", StringComparison.Ordinal)) return "event=SYNC_NOT_ARMED code=PRO_REQUIRED";
                if (status.StartsWith("This ObriZa account is already mapped to another NinjaTrader source.", StringComparison.Ordinal)) return "event=SYNC_NOT_ARMED code=NINJATRADER_DESTINATION_CONFLICT";
                if (status.StartsWith("This NinjaTrader account already has a sync sender running.", StringComparison.Ordinal)) return "event=SYNC_NOT_ARMED code=SPOOL_IN_USE";
                return "event=OMITTED";
            }

            // As an example, "SYNC RETRY attempt=3 code=RATE_LIMITED." gives "event=SYNC_RETRY
            // attempt=3 code=RATE_LIMITED", which Line marks as a warning.
            StringBuilder builder = new StringBuilder("event=" + eventName.Replace(' ', '_'));
            HashSet<string> seenFields = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match match in Field.Matches(status))
            {
                string key = match.Groups[1].Value, value = match.Groups[2].Value;
                // Only the first occurrence of a key is considered, even when that value is
                // rejected and a later one would be valid.
                if (!seenFields.Add(key)) continue;
                bool valid = false;
                switch (key)
                {
                    case "http": case "records": case "attempt": case "source_sequence": case "retry_ms":
                        long number;
                        // NumberStyles.None accepts digits only, with no sign or spaces. Values
                        // longer than 19 digits, or above long's range, are dropped.
                        valid = value.Length <= 19 && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= 0;
                        break;
                    case "stage": valid = value == "submit" || value == "poll" || value == "lookup" || value == "journal"; break;
                    // An unknown code is still recorded, as code=OMITTED, so the line shows that a
                    // code was present without its text.
                    case "code": valid = Codes.Contains(value.TrimEnd('.')); if (valid) value = value.TrimEnd('.'); else { value = "OMITTED"; valid = true; } break;
                    case "request_id": valid = Regex.IsMatch(value, @"\A[0-9a-f]{32}\z"); break;
                    // The value must already be in lowercase hyphenated form and not all zeros.
                    // Upper-case or braced GUIDs are dropped.
                    case "operation_id": Guid operation; valid = Guid.TryParse(value, out operation) && operation != Guid.Empty && operation.ToString("D") == value; break;
                    // Besides the listed words, any three-digit value from 100 to 599 is accepted
                    // as an HTTP status.
                    case "status": valid = new[] { "accepted", "processing", "waiting_for_sequence", "applied", "applied_analytics_pending", "blocked", "rejected", "revoked", "frozen" }.Contains(value) || Regex.IsMatch(value, @"\A[1-5][0-9]{2}\z"); break;
                    case "durable": case "retained_batch": valid = value == "true" || value == "false"; break;
                    // Keys not listed here leave valid false and are dropped.
                    case "error_type": valid = new [] { "IOException", "UnauthorizedAccessException", "InvalidOperationException", "WebException", "TimeoutException", "ArgumentException", "FormatException", "SyncConnectionException", "SerializationException", "ObjectDisposedException" }.Contains(value); break;
                }
                if (valid) builder.Append(' ').Append(key).Append('=').Append(value);
            }
            // Only the first matching journal path is recorded, as a short route name. The full
            // URL is never copied.
            if (status.Contains("/api/v2/journal/execution-targets")) builder.Append(" route=execution-targets"); else if (status.Contains("/api/v2/journal/trade-annotations")) builder.Append(" route=trade-annotations"); else if (status.Contains("/api/v2/journal/trade-targets")) builder.Append(" route=trade-targets"); else if (status.Contains("/api/v2/journal/trade-images")) builder.Append(" route=trade-images"); else if (status.Contains("/api/v2/journal/execution-batches")) builder.Append(" route=execution-batches");
            if (eventName == "SYNC CAPTURE HALTED")
            {
                // The halt reason is chosen from fixed phrases in this order. Text matching none
                // of them is reported as RECONCILIATION_REQUIRED.
                string reason = status.Contains("native execution removed;") ? "EXECUTION_REMOVED" : status.Contains("unsupported instrument/currency") ? "UNSUPPORTED_INSTRUMENT" : status.Contains("buffer full;") ? "RECOVERY_BUFFER_FULL" : status.Contains("available-history recovery failed") ? "RECOVERY_FAILED" : status.Contains("identity, timestamp, metadata or disk") ? "DURABLE_CAPTURE_FAILED" : "RECONCILIATION_REQUIRED";
                builder.Append(" reason=").Append(reason);
            }
            return builder.ToString();
        }
    }
}
