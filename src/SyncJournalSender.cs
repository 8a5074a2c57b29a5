/*
 * Delivers locally journaled trade items to an HTTP journal API from a background thread. Each
 * PumpOnce pass walks the pending entries round-robin, starting after the last attempted one. It
 * skips entries or routes that are still deferred and waits until the entry's fill is applied. It
 * then resolves the target trade from a stored user choice or a lookup POST, freezes the delivery,
 * posts it and checks the receipt before marking it applied. Failures go through Defer and
 * ReportFailure, which keep keyed outages that ReportRecovered clears and UpdateAttention
 * publishes. Only attentionStatus is locked; the other state is touched without locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public sealed class SyncJournalSender : IDisposable
    {
        /// <summary>
        /// The journal supplies pending entries, frozen deliveries and trade choices; the fill
        /// spool gates delivery until a fill is applied and supplies the account id that every
        /// request and receipt must carry.
        /// </summary>
        private readonly SyncJournal journal; private readonly SyncSpool fills; private readonly ISyncTransport transport;
        private readonly Action<string> report;
        private readonly Action<string> diagnostics;
        /// <summary>
        /// Stays unset until RequestStop; Run, PumpOnce and Dispose all poll it, so a stop request
        /// is seen between network calls.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Strings longer than this limit make the serializer throw, both when building a request
        /// and when reading a response.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2100000 };
        /// <summary>
        /// Per-entry UTC retry times keyed by entry id; an entry whose time is still in the future
        /// is skipped without touching the network.
        /// </summary>
        private readonly Dictionary<string, DateTime> deferred = new Dictionary<string, DateTime>();
        /// <summary>
        /// Route-wide UTC retry times; while one is in the future, every entry that would use that
        /// route is skipped.
        /// </summary>
        private readonly Dictionary<string, DateTime> routeDeferred =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// One outage per route and signature; Shared outages cover the whole route and are dropped
        /// as a unit, while non-shared ones list the affected entry ids, and Order records creation
        /// sequence so the newest sort first.
        /// </summary>
        private sealed class Failure { internal string Route, Signature, Message; internal bool Shared; internal long Order; internal readonly HashSet<string> Entries = new HashSet<string>(StringComparer.Ordinal); }
        private readonly Dictionary<string, Failure> failures =
            new Dictionary<string, Failure>(StringComparer.Ordinal);
        private long failureOrder;
        /// <summary>
        /// Set before each attempt, so the next pass resumes after this entry and Run's catch block
        /// can attribute an exception to it.
        /// </summary>
        private string lastAttemptId;
        private string lastAttemptRoute;
        private const string LookupRoute = "/api/v2/journal/execution-targets";
        private Thread thread;
        private readonly object attentionGate = new object();
        private string attentionStatus = "";
        /// <summary>
        /// Read from other threads; it holds up to three current failure messages, or an empty
        /// string when nothing is outstanding.
        /// </summary>
        public string AttentionStatus { get { lock (attentionGate) return attentionStatus; } }
        public SyncJournalSender(
            SyncJournal journal, SyncSpool fills, ISyncTransport transport, Action<string> report)
            : this(journal, fills, transport, report, null) { }

        public SyncJournalSender(
            SyncJournal journal, SyncSpool fills, ISyncTransport transport, Action<string> report,
            Action<string> diagnostics)
        {
            this.journal = journal; this.fills = fills; this.transport = transport; this.report = report;
            this.diagnostics = diagnostics;
        }

        public void Start()
        {
            // The sender can be started only once; a second call throws rather than creating a
            // second pump thread.
            if (thread != null) throw new InvalidOperationException("JOURNAL_ALREADY_STARTED");
            thread = new Thread(Run) { IsBackground = true, Name = "ObriZa optional journal sender" };
            thread.Start();
        }

        /// <summary>
        /// Makes at most one delivery attempt per call, after an optional lookup, and returns as
        /// soon as that attempt succeeds or fails; entries skipped with continue cost nothing. The
        /// return value is always a 1000 ms wait, since deferral times decide when an entry is
        /// retried.
        /// </summary>
        public int PumpOnce()
        {
            // Cleared before the journal is read, so Run charges an exception to lastAttemptId
            // only when this pass attempted it.
            lastAttemptRoute = null;
            SyncJournalEntry[] entries = journal.PendingDeliveries();
            int start = Array.FindIndex(entries, entry => entry.Id == lastAttemptId);
            // With entries A, B, C and B last tried, start is 1 and offset is 2, giving the order
            // C, A, B. An empty array yields start -1 and offset 0, so the modulo by zero is never
            // reached and the loop does not run.
            int offset = start < 0 ? 0 : (start + 1) % entries.Length;
            for (int passes = 0; passes < entries.Length; passes++)
            {
                SyncJournalEntry entry = entries[(offset + passes) % entries.Length];
                if (stop.WaitOne(0)) return 1000;
                DateTime retry; if (deferred.TryGetValue(entry.Id, out retry) && retry > DateTime.UtcNow) continue;
                // Any kind other than screenshot or targets is routed to the annotations endpoint.
                string path = entry.Kind == "screenshot" ? "/api/v2/journal/trade-images"
                    : entry.Kind == "targets" ? "/api/v2/journal/trade-targets"
                    : "/api/v2/journal/trade-annotations";
                if (!RouteReady(path)) continue;
                // Recorded before the journal reads, so an exception thrown while handling this
                // entry is charged to it.
                lastAttemptId = entry.Id;
                lastAttemptRoute = path;
                SyncJournalDelivery stored = journal.ReadDelivery(entry.Id);
                // An entry already marked applied is passed over, even though it still counts as
                // the last attempt.
                if (stored != null && stored.Status == "applied") continue;
                if (!fills.IsFillApplied(entry.FillId)) continue;
                // With no frozen delivery, a trade the user selected freezes immediately. If more
                // than one choice is recorded but none is selected, the entry waits here until the
                // user chooses.
                if (stored == null)
                {
                    string selected = journal.SelectedTrade(entry.Id);
                    if (selected == null && journal.GetTradeChoices(entry.Id).Length > 1) continue;
                    if (selected != null) stored = journal.Freeze(entry, fills.AccountId, selected);
                }
                if (stored == null)
                {
                    if (!RouteReady(LookupRoute)) continue;
                    lastAttemptRoute = LookupRoute;
                    SyncHttpResult lookup = transport.Send(
                        "POST", LookupRoute, null,
                        Encoding.UTF8.GetBytes(json.Serialize(new {
                            schema_version = 1, account_id = fills.AccountId,
                            source_execution_ids = new[] { entry.FillId }
                        })));
                    // Any status other than 200 ends this pass; Defer decides whether the lookup
                    // route or only this entry is held back.
                    if (lookup.StatusCode != 200) return Defer(entry.Id, LookupRoute, lookup);
                    Dictionary<string, object> lookupEnvelope = json.Deserialize<Dictionary<string, object>>(lookup.Body);
                    object lookupTargetsValue;
                    // Malformed envelopes throw, so Run defers the entry for 300 s. The integer
                    // checks rely on JavaScriptSerializer producing a boxed int for a small JSON
                    // integer.
                    if (lookupEnvelope == null || !lookupEnvelope.ContainsKey("schema_version") ||
                        !Equals(lookupEnvelope["schema_version"], 1) ||
                        !lookupEnvelope.ContainsKey("account_id") ||
                        !Equals(lookupEnvelope["account_id"], fills.AccountId) ||
                        !lookupEnvelope.TryGetValue("execution_targets", out lookupTargetsValue) ||
                        !(lookupTargetsValue is System.Collections.IEnumerable) || lookupTargetsValue is string)
                        throw new InvalidOperationException("JOURNAL_TARGET_RESPONSE_INVALID");
                    object[] returnedTargets = ((System.Collections.IEnumerable)lookupTargetsValue).Cast<object>().ToArray();
                    // Exactly one target is expected because the request names a single execution
                    // id; zero or several targets count as invalid.
                    Dictionary<string, object> target = returnedTargets.Length == 1 ? returnedTargets[0] as Dictionary<string, object> : null;
                    if (target == null || !target.ContainsKey("source_execution_id") ||
                        !Equals(target["source_execution_id"], entry.FillId) ||
                        !target.ContainsKey("resolution") || !target.ContainsKey("trade_refs") ||
                        !(target["trade_refs"] is System.Collections.IEnumerable) || target["trade_refs"] is string)
                        throw new InvalidOperationException("JOURNAL_TARGET_RESPONSE_INVALID");
                    object[] refsValue = ((System.Collections.IEnumerable)target["trade_refs"]).Cast<object>().ToArray();
                    if (refsValue.Any(r => !(r is string))) throw new InvalidOperationException("JOURNAL_TARGET_RESPONSE_INVALID");
                    object latestRef = null;
                    // latest_trade_ref is used only when the entry prefers the latest trade; a
                    // missing or null value then counts as absent, while a non-string or a value
                    // not among trade_refs throws.
                    bool hasLatestRef = entry.PreferLatestTrade &&
                        target.TryGetValue("latest_trade_ref", out latestRef);
                    if (!hasLatestRef) latestRef = null;
                    if (hasLatestRef && latestRef != null &&
                        (!(latestRef is string) || !refsValue.Contains(latestRef)))
                        throw new InvalidOperationException("JOURNAL_TARGET_RESPONSE_INVALID");
                    // A resolved target with several trades uses the latest ref if there is one.
                    // Otherwise the choices are stored and reported, with no deferral; the next
                    // pass stops at the choice check until the user picks a trade.
                    if (Equals(target["resolution"], "resolved") && refsValue.Length > 1)
                    {
                        if (hasLatestRef && latestRef != null)
                        {
                            stored = journal.Freeze(entry, fills.AccountId, (string)latestRef);
                        }
                        else
                        {
                        journal.RecordTradeChoices(entry.Id, refsValue.Cast<string>().ToArray());
                        ReportFailure(entry.Id, LookupRoute, "TARGET_AMBIGUOUS", false,
                            "JOURNAL PENDING: execution target ambiguous; choose its trade in the Journal window.");
                        return 1000;
                        }
                    }
                    // An unresolved target, or a resolved one with zero refs, holds only this
                    // entry back for 60 s; its evidence stays in the journal.
                    if (stored == null && (!Equals(target["resolution"], "resolved") || refsValue.Length != 1))
                    {
                        deferred[entry.Id] = DateTime.UtcNow.AddSeconds(60);
                        ReportFailure(entry.Id, LookupRoute, "TARGET_UNAVAILABLE", false,
                            "JOURNAL PENDING: execution target unavailable or ambiguous; evidence retained locally.");
                        return 1000;
                    }
                    if (stored == null) stored = journal.Freeze(entry, fills.AccountId, (string)refsValue[0]);
                    // A usable lookup clears route-wide lookup outages and the lookup route's
                    // deferral, along with this entry's own lookup failures.
                    ReportRecovered(entry.Id, LookupRoute, true);
                }
                if (stop.WaitOne(0)) return 1000;
                // The frozen body is re-read so its account can be compared with the current one;
                // a changed account throws rather than sending data to another account.
                Dictionary<string, object> payload = json.Deserialize<Dictionary<string, object>>(stored.Body);
                if (!payload.ContainsKey("account_id") || !Equals(payload["account_id"], fills.AccountId))
                    throw new InvalidOperationException("JOURNAL_RETRY_ACCOUNT_CHANGED");
                lastAttemptRoute = stored.Path ?? "/api/v2/journal/trade-annotations";
                // The frozen path and body are sent as stored, so a retry repeats the exact
                // request that was frozen.
                SyncHttpResult result = transport.Send("POST", lastAttemptRoute, stored.Key, Encoding.UTF8.GetBytes(stored.Body));
                if (result.StatusCode != 200) return Defer(entry.Id, lastAttemptRoute, result);
                Dictionary<string, object> receipt = json.Deserialize<Dictionary<string, object>>(result.Body);
                // Kinds other than note, tags and screenshot expect the targets.set operation.
                string expectedOperation = entry.Kind == "note" ? "note.add" : entry.Kind == "tags" ? "tags.add" : entry.Kind == "screenshot" ? "image.add" : "targets.set";
                // Every receipt must echo the account, the applied status, the expected operation
                // and the frozen trade_ref, and must carry a string operation_id; any mismatch
                // throws and Run defers the entry.
                if (receipt == null || !receipt.ContainsKey("account_id") || !Equals(receipt["account_id"], fills.AccountId) ||
                    !receipt.ContainsKey("status") || !Equals(receipt["status"], "applied") ||
                    !receipt.ContainsKey("operation_id") || !(receipt["operation_id"] is string) ||
                    !receipt.ContainsKey("trade_ref") || !Equals(receipt["trade_ref"], payload["trade_ref"]) ||
                    !receipt.ContainsKey("operation") || !Equals(receipt["operation"], expectedOperation))
                    throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                string receiptKey;
                if (entry.Kind == "note")
                {
                    object changed;
                    // A note receipt must report exactly one change as an integer and a non-blank
                    // note_ref, which becomes the stored receipt key.
                    if (!receipt.TryGetValue("changed", out changed) ||
                        (!(changed is int) && !(changed is long)) ||
                        Convert.ToInt64(changed, CultureInfo.InvariantCulture) != 1L ||
                        !receipt.ContainsKey("note_ref") || !(receipt["note_ref"] is string) ||
                        string.IsNullOrWhiteSpace((string)receipt["note_ref"]))
                        throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                    receiptKey = (string)receipt["note_ref"];
                }
                else if (entry.Kind == "tags")
                {
                    object changed;
                    // changed must be an integer from 0 to the number of sent tags, and the
                    // returned tags must match the sent ones once both are sorted ordinally. For
                    // example, sent [b,a] matches returned [a,b], but changed=3 with two tags
                    // fails.
                    if (!receipt.TryGetValue("changed", out changed) ||
                        (!(changed is int) && !(changed is long)) ||
                        Convert.ToInt64(changed, CultureInfo.InvariantCulture) < 0L ||
                        Convert.ToInt64(changed, CultureInfo.InvariantCulture) > entry.Tags.Length ||
                        !receipt.ContainsKey("tags") || !SyncJournal.ReadTags(receipt["tags"]).OrderBy(t => t, StringComparer.Ordinal)
                            .SequenceEqual(entry.Tags.OrderBy(t => t, StringComparer.Ordinal)))
                        throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                    receiptKey = (string)payload["trade_ref"];
                }
                else
                {
                    // Screenshot and targets receipts must also echo schema version 1 and the
                    // entry's fill id.
                    if (!receipt.ContainsKey("schema_version") || !Equals(receipt["schema_version"], 1) ||
                        !receipt.ContainsKey("source_execution_id") ||
                        !Equals(receipt["source_execution_id"], entry.FillId))
                        throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                    if (entry.Kind == "screenshot")
                    {
                        // The file id must be exactly ten ASCII letters or digits before it is
                        // kept as the receipt key.
                        if (!receipt.ContainsKey("file_id") || !(receipt["file_id"] is string) ||
                            !System.Text.RegularExpressions.Regex.IsMatch((string)receipt["file_id"], "^[A-Za-z0-9]{10}$"))
                            throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                        receiptKey = (string)receipt["file_id"];
                    }
                    else
                    {
                        object changed;
                        // A targets receipt must echo the frozen source_revision and target_group
                        // and report changed as a boolean.
                        if (!receipt.ContainsKey("source_revision") ||
                            !Equals(receipt["source_revision"], payload["source_revision"]) ||
                            !receipt.ContainsKey("target_group") ||
                            !Equals(receipt["target_group"], payload["target_group"]) ||
                            !receipt.TryGetValue("changed", out changed) || !(changed is bool))
                            throw new InvalidOperationException("JOURNAL_RECEIPT_INVALID");
                        receiptKey = (string)payload["trade_ref"];
                    }
                }
                // The receipt's operation_id is passed through SyncIdentity.CanonicalUuid before
                // it is recorded with the receipt key.
                journal.MarkApplied(stored, SyncIdentity.CanonicalUuid((string)receipt["operation_id"]),
                    receiptKey);
                // Success clears this entry's deferral, all outages on the send route and the
                // route's deferral, but only this entry's share of lookup failures.
                deferred.Remove(entry.Id);
                ReportRecovered(entry.Id, lastAttemptRoute, true);
                ReportRecovered(entry.Id, LookupRoute, false);
                report("JOURNAL " + entry.Kind.ToUpperInvariant() + " APPLIED: server receipt retained.");
                return 1000;
            }
            // Reached when every entry was skipped, so nothing was sent in this pass.
            return 1000;
        }

        private bool RouteReady(string route)
        {
            // A route is ready when it has no recorded deferral or its deferral time has passed.
            DateTime until; return !routeDeferred.TryGetValue(route, out until) || until <= DateTime.UtcNow;
        }

        private int Defer(string id, string route, SyncHttpResult response)
        {
            // Retry-After is clamped to 5 to 300 seconds: 0 becomes 5, 120 stays 120 and 900
            // becomes 300.
            int seconds = Math.Max(5,
                Math.Min(300, response.RetryAfterSeconds));
            bool redirect = response.StatusCode >= 300 && response.StatusCode < 400;
            // Status 0, redirects, 5xx, 408, 429, 401, 403, 404 and 405 hold back the whole route.
            // Other statuses such as 400 or 422 hold back only this entry.
            bool routeLevel = redirect || response.StatusCode == 0 || response.StatusCode >= 500 ||
                response.StatusCode == 408 ||
                response.StatusCode == 429 ||
                response.StatusCode == 401 || response.StatusCode == 403 ||
                response.StatusCode == 404 || response.StatusCode == 405;
            // Redirects and 4xx responses other than 408 and 429 always wait 300 s. So 503 with
            // Retry-After 30 defers the route for 30 s, while 422 defers only the entry for 300 s.
            if (redirect || (response.StatusCode >= 400 && response.StatusCode < 500 &&
                response.StatusCode != 408 &&
                response.StatusCode != 429))
                seconds = 300;
            DateTime retryAt = DateTime.UtcNow.AddSeconds(seconds);
            if (routeLevel) routeDeferred[route] = retryAt;
            else deferred[id] = retryAt;
            string code = "";
            // An error code is taken only from bodies of at most 4096 characters whose error.code
            // matches the upper-case pattern; parse failures are ignored, so a non-JSON body just
            // adds no code.
            if (!string.IsNullOrEmpty(response.Body) && response.Body.Length <= 4096)
            {
                try
                {
                    Dictionary<string, object> error = json.Deserialize<Dictionary<string, object>>(response.Body);
                    Dictionary<string, object> detail = error != null && error.ContainsKey("error") ?
                        error["error"] as Dictionary<string, object> : null;
                    object value;
                    if (detail != null && detail.TryGetValue("code", out value) && value is string &&
                        System.Text.RegularExpressions.Regex.IsMatch((string)value, "^[A-Z][A-Z0-9_]{0,63}$"))
                        code = " code=" + (string)value;
                }
                catch { }
            }
            string reason = "HTTP_" + response.StatusCode.ToString(CultureInfo.InvariantCulture) + code;
            // A request id is shown only when it is exactly 32 lower-case hex characters.
            string request = response.RequestId != null && System.Text.RegularExpressions.Regex.IsMatch(response.RequestId, @"\A[0-9a-f]{32}\z")
                ? " request_id=" + response.RequestId : "";
            // For a redirect the text says delivery retries every 5 minutes, which matches the
            // forced 300 s above; other statuses report the actual delay both in milliseconds and
            // in seconds.
            string operatorReport = redirect
                ? "JOURNAL UPLOAD UNAVAILABLE: " + route + " http=" + response.StatusCode.ToString(CultureInfo.InvariantCulture) + request
                    + ". The API redirected this request; the server journal route must be deployed or corrected. Pending items are saved locally, not uploaded. Fill sync continues. Delivery retries automatically every 5 minutes; reinstalling or restarting the indicator will not fix the server route."
                : "JOURNAL PENDING " + route + " http=" + response.StatusCode.ToString(CultureInfo.InvariantCulture) + code + request
                    + " retry_ms=" + (seconds * 1000).ToString(CultureInfo.InvariantCulture) + ": evidence retained; retry in "
                    + seconds.ToString(CultureInfo.InvariantCulture) + " seconds. Fills continue.";
            ReportFailure(id, route, reason, routeLevel, operatorReport);
            return 1000;
        }

        /// <summary>
        /// Other signatures on the same route are dropped first if they are route-wide or include
        /// this entry, so each entry carries a single current reason per route. Only a new outage
        /// reaches report; repeats refresh the message and go to diagnostics, whose exceptions are
        /// swallowed. The Shared flag is fixed when the outage is first created.
        /// </summary>
        private void ReportFailure(string id, string route, string signature, bool shared, string message)
        {
            foreach (string key in failures.Where(pair => pair.Value.Route == route
                && pair.Value.Signature != signature
                && (pair.Value.Shared || pair.Value.Entries.Contains(id))).Select(pair => pair.Key).ToArray())
            {
                Failure old = failures[key];
                old.Entries.Remove(id);
                if (old.Shared || old.Entries.Count == 0) failures.Remove(key);
            }
            // The null character separates route from signature so that two different pairs cannot
            // join into the same key.
            string failureKey = route + "\0" + signature;
            Failure failure;
            bool startedOutage = !failures.TryGetValue(failureKey, out failure);
            if (startedOutage)
            {
                failure = new Failure { Route = route, Signature = signature, Shared = shared,
                    Message = message, Order = ++failureOrder };
                failures.Add(failureKey, failure);
            }
            else failure.Message = message;
            failure.Entries.Add(id);
            UpdateAttention();
            if (startedOutage) report(message);
            else if (diagnostics != null)
            {
                try { diagnostics(message); }
                catch { }
            }
        }

        /// <summary>
        /// With includeShared, route-wide outages and the route deferral are cleared; otherwise
        /// only this entry is removed from non-shared outages. An outage listing A and B stays
        /// after A recovers, and no recovery is reported until it empties.
        /// </summary>
        private void ReportRecovered(string id, string route, bool includeShared)
        {
            bool recovered = false;
            foreach (string key in failures.Where(pair => pair.Value.Route == route
                && (includeShared && pair.Value.Shared
                    || !pair.Value.Shared && pair.Value.Entries.Contains(id))).Select(pair => pair.Key).ToArray())
            {
                Failure failure = failures[key];
                failure.Entries.Remove(id);
                if (failure.Shared || failure.Entries.Count == 0) { failures.Remove(key); recovered = true; }
            }
            if (includeShared) routeDeferred.Remove(route);
            UpdateAttention();
            if (recovered) report("JOURNAL RECOVERED " + route + ": delivery resumed; retained evidence is being sent.");
        }

        private void UpdateAttention()
        {
            // Route-wide outages come first, then the newest ones; at most three messages are
            // joined with " | ".
            string next = string.Join(" | ", failures.Values.OrderByDescending(value => value.Shared)
                .ThenByDescending(value => value.Order).Take(3).Select(value => value.Message));
            lock (attentionGate) attentionStatus = next;
        }

        /// <summary>
        /// Exceptions from PumpOnce, including receipt and response validation failures, defer the
        /// last attempted entry for 300 s and are reported under DELIVERY_EXCEPTION; with no
        /// attempted entry they are charged to "journal".
        /// </summary>
        private void Run()
        {
            while (!stop.WaitOne(0))
            {
                int wait = 1000;
                try { wait = PumpOnce(); }
                catch
                {
                    string attempted = lastAttemptRoute != null ? lastAttemptId : null;
                    if (attempted != null)
                        deferred[attempted] = DateTime.UtcNow.AddSeconds(300);
                    ReportFailure(attempted ?? "journal", lastAttemptRoute ?? "local journal",
                        "DELIVERY_EXCEPTION", false,
                        "JOURNAL NEEDS ATTENTION: one item could not be delivered; retained for retry while other evidence and fills continue.");
                }
                // The wait doubles as the sleep between passes and wakes at once when stop is set.
                if (stop.WaitOne(wait)) return;
            }
        }

        /// <summary>
        /// Waits up to 35 s for the pump thread. If it is still running, Dispose throws before
        /// disposing the stop event, which stays set; RequestStop alone only signals without
        /// waiting.
        /// </summary>
        public void Dispose()
        {
            RequestStop();
            if (thread != null && !thread.Join(35000))
                throw new InvalidOperationException("JOURNAL_SHUTDOWN_PENDING");
            stop.Dispose();
        }
        public void RequestStop() { stop.Set(); }
    }
}
