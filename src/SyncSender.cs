/*
 * Delivers frozen fill batches from the spool to the journal API from a background thread. Each
 * pass takes the spool's next unapplied batch: one without an operation id is posted to
 * execution-batches under its key, and one with an id is polled at execution-imports until the
 * server applies it. Every reply status is recorded in the spool before it is reported. Retryable
 * failures keep the batch and back off exponentially, other HTTP errors keep it and wait a minute,
 * and a blocked batch, a spool exception or an invalid reply ends delivery with SYNC STOPPED.
 * Only retryStatus is locked; the other state belongs to the sender thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public sealed class SyncSender : IDisposable
    {
        private const string SubmitPath = "/api/v2/journal/execution-batches";
        private const string PollPath = "/api/v2/journal/execution-imports/";
        /// <summary>
        /// Waits in milliseconds: an empty spool and a pending import are checked again after one
        /// second, retry backoff starts at one second and doubles up to a minute, and a rejected
        /// request is retried after a minute.
        /// </summary>
        private const int IdleMilliseconds = 1000, PendingMilliseconds = 1000, FirstRetryMilliseconds = 1000,
            MaximumRetryMilliseconds = 60000, RejectedMilliseconds = 60000;
        private readonly SyncSpool spool; private readonly ISyncTransport transport;
        private readonly Action<string> report;
        private readonly Action<string> diagnostics;
        /// <summary>
        /// Stays unset until RequestStop; Run polls it between passes and every wait wakes on it.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2100000 };
        private readonly object retryGate = new object();
        private string retryStatus = "";
        /// <summary>
        /// Consecutive retryable failures, and the last reported line so that repeats go to
        /// diagnostics; both are touched only by the sender thread.
        /// </summary>
        private int attempt;
        private string lastLine;
        private Thread thread;
        /// <summary>
        /// Read from other threads; the current SYNC RETRY or SYNC APPLICATION_PENDING line, or an
        /// empty string while delivery is healthy.
        /// </summary>
        public string RetryStatus { get { lock (retryGate) return retryStatus; } }

        public SyncSender(SyncSpool spool, ISyncTransport transport, Action<string> report, Action<string> diagnostics)
        {
            this.spool = spool; this.transport = transport; this.report = report; this.diagnostics = diagnostics;
        }

        public void Start()
        {
            // The sender can be started only once; a second call throws rather than creating a
            // second delivery thread.
            if (thread != null) throw new InvalidOperationException("SYNC_ALREADY_STARTED");
            thread = new Thread(Run) { IsBackground = true, Name = "ObriZa sync sender" };
            thread.Start();
        }

        /// <summary>
        /// Makes at most one request and returns the wait before the next pass: 0 continues at
        /// once after a success, and -1 ends delivery.
        /// </summary>
        private int PumpOnce()
        {
            SyncBatchRecord batch = spool.NextBatch();
            if (batch == null) return IdleMilliseconds;
            // A batch stored as blocked after an earlier run is final, so nothing is sent again.
            if (SyncSpool.IsBlocked(batch.Status)) return Stopped(batch.Status, batch.OperationId);
            bool submit = batch.OperationId == null;
            string stage = submit ? "submit" : "poll";
            SyncHttpResult reply = submit
                ? transport.Send("POST", SubmitPath, batch.Key, spool.RequestBytes(batch))
                : transport.Send("GET", PollPath + batch.OperationId, null, null);
            if (reply == null) throw new InvalidOperationException("SYNC_RECEIPT_INVALID");
            int http = reply.StatusCode;
            string httpText = http.ToString(CultureInfo.InvariantCulture);
            int retryAfter = Math.Max(0, Math.Min(300, reply.RetryAfterSeconds)) * 1000;
            if (http == 0 || http == 408 || http == 429 || http >= 500)
            {
                // Attempts 1, 2, 3... wait 1, 2, 4... seconds up to 60, but never less than
                // Retry-After; the same batch is sent or polled again.
                attempt++;
                int delay = Math.Max(retryAfter, Math.Min(MaximumRetryMilliseconds,
                    FirstRetryMilliseconds << Math.Min(attempt - 1, 6)));
                string line = "SYNC RETRY attempt=" + attempt.ToString(CultureInfo.InvariantCulture) +
                    " stage=" + stage + " http=" + httpText + " code=" + SyncConnectionException.RetryCode(reply.Body) +
                    " retry_ms=" + delay.ToString(CultureInfo.InvariantCulture);
                SetRetry(line); Report(line);
                return delay;
            }
            if (http != 200 && http != 202)
            {
                // The transport has already reduced an error body to one of its fixed codes.
                string code = SyncConnectionException.ErrorCode(reply.Body);
                SetRetry("");
                Report("SYNC HTTP REJECTED stage=" + stage + " http=" + httpText + (code == null ? "" : " code=" + code) + " retained_batch=true");
                return RejectedMilliseconds;
            }
            // A poll must echo the batch's operation id; RecordStatus checks the id form, the
            // status and the data version before anything is reported.
            Dictionary<string, object> receipt = json.Deserialize<Dictionary<string, object>>(reply.Body ?? "");
            object operation, status, version;
            if (receipt == null || !receipt.TryGetValue("operation_id", out operation) || !(operation is string) ||
                !receipt.TryGetValue("status", out status) || !(status is string) ||
                (!submit && (string)operation != batch.OperationId))
                throw new InvalidOperationException("SYNC_RECEIPT_INVALID");
            // JavaScriptSerializer gives a small JSON integer as int and a larger one as long.
            long? dataVersion = !receipt.TryGetValue("data_version", out version) || version == null ? (long?)null
                : version is int ? (int)version : version is long ? (long)version
                : throw new InvalidOperationException("SYNC_RECEIPT_INVALID");
            string operationId = (string)operation, state = (string)status;
            spool.RecordStatus(batch, operationId, state, dataVersion);
            if (SyncSpool.IsBlocked(state)) return Stopped(state, operationId);
            attempt = 0;
            if (SyncSpool.IsApplied(state))
            {
                SetRetry("");
                Report("SYNC RECEIPT records=" + batch.Sequences.Length.ToString(CultureInfo.InvariantCulture) +
                    " operation_id=" + operationId + " status=" + state);
                return 0;
            }
            string pending = "SYNC APPLICATION_PENDING status=" + state + " operation_id=" + operationId;
            SetRetry(pending); Report(pending);
            return Math.Max(PendingMilliseconds, retryAfter);
        }

        private int Stopped(string status, string operationId)
        {
            SetRetry("");
            Report("SYNC STOPPED status=" + status + " operation_id=" + operationId);
            return -1;
        }

        private void SetRetry(string line) { lock (retryGate) retryStatus = line; }

        /// <summary>
        /// A new line goes to report and a repeat of the last one to diagnostics. No lock is held
        /// and callback exceptions are swallowed, since report may call RequestStop or throw.
        /// </summary>
        private void Report(string line)
        {
            bool repeat = line == lastLine;
            lastLine = line;
            try
            {
                if (!repeat) report(line);
                else if (diagnostics != null) diagnostics(line);
            }
            catch { }
        }

        /// <summary>
        /// Any exception, from the spool, the transport or a malformed reply, ends delivery; the
        /// batch stays in the spool for the next start.
        /// </summary>
        private void Run()
        {
            while (!stop.WaitOne(0))
            {
                int wait;
                try { wait = PumpOnce(); }
                catch (Exception exception)
                {
                    SetRetry("");
                    Report("SYNC STOPPED error_type=" + exception.GetType().Name);
                    return;
                }
                // The wait doubles as the sleep between passes and wakes at once when stop is set.
                if (wait < 0 || stop.WaitOne(wait)) return;
            }
        }

        /// <summary>
        /// Waits up to 35 s for the sender thread. If it is still running, Dispose throws before
        /// disposing the stop event, which stays set; RequestStop alone only signals.
        /// </summary>
        public void Dispose()
        {
            RequestStop();
            if (thread != null && !thread.Join(35000))
                throw new InvalidOperationException("SYNC_SHUTDOWN_PENDING");
            stop.Dispose();
        }
        public void RequestStop() { stop.Set(); }
    }
}
