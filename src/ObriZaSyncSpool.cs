/*
 * Keeps an append-only, crash-recoverable journal of executed fills on disk and freezes them into
 * upload batches whose bodies never change once written. The constructor takes two exclusive file
 * locks, checks the stored enrollment against the current settings, and reloads and re-verifies
 * every event and batch file before any call is served. Capture assigns contiguous sequences and
 * writes one event file per fill. NextBatch then freezes the lowest unassigned events into a
 * batch, RequestBytes returns that batch's stored body, and RecordStatus saves the server's reply.
 * All public work runs under one lock, and any failed write stops further use until the spool is
 * reopened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ObriZa.ApiSync.ExportContracts;

namespace ObriZa.ApiSync
{
    /// <summary>
    /// After construction, records holds sequences 1..Count with no gaps, identities maps each fill
    /// ID to its one record, and appliedSequences holds the events of batches whose status is
    /// applied.
    /// </summary>
    public sealed class SyncSpool : IDisposable
    {
        public const int MaximumRequestBytes = 1048576;
        private readonly object gate = new object();
        private readonly SyncSettings settings;
        /// <summary>
        /// The serializer's length limit is set above MaximumRequestBytes, so a request body at the
        /// limit can still be serialized and then rejected by the size checks.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        private readonly string root, eventsPath, batchesPath, highWaterPath;
        private readonly FileStream exclusiveLock, sourceLock;
        private readonly SortedDictionary<long, SyncEventRecord> records = new SortedDictionary<long, SyncEventRecord>();
        private readonly Dictionary<string, SyncEventRecord> identities = new Dictionary<string, SyncEventRecord>(StringComparer.Ordinal);
        private readonly HashSet<long> appliedSequences = new HashSet<long>();
        private bool writeFault, disposed;
        public string Origin { get { return settings.Origin; } }
        public string AccountId { get { return settings.AccountId; } }
        public string Root { get { return root; } }
        public string ClientInstanceId { get { return settings.ClientInstanceId; } }

        public SyncSpool(SyncSettings configuration)
        {
            configuration.Validate();
            // The settings are copied, so later changes to the caller's object cannot alter paths,
            // limits or the enrollment this spool was opened with.
            settings = new SyncSettings {
                Origin = configuration.Origin, AccountId = configuration.AccountId,
                ClientInstanceId = configuration.ClientInstanceId, NativeAccountName = configuration.NativeAccountName,
                Email = configuration.Email, SpoolRoot = configuration.SpoolRoot,
                AllowLoopbackHttp = configuration.AllowLoopbackHttp, MaximumEvents = configuration.MaximumEvents,
                MaximumMegabytes = configuration.MaximumMegabytes, BatchSize = configuration.BatchSize };
            root = Path.Combine(settings.SpoolRoot, settings.ClientInstanceId);
            eventsPath = Path.Combine(root, "events");
            batchesPath = Path.Combine(root, "batches");
            highWaterPath = Path.Combine(root, "committed-high-water.txt");
            Directory.CreateDirectory(root);
            // FileShare.None makes a second open of the same instance directory fail while this
            // spool holds the lock.
            exclusiveLock = new FileStream(Path.Combine(root, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                string sourceDirectory = Path.Combine(settings.SpoolRoot, "source-locks");
                Directory.CreateDirectory(sourceDirectory);
                // The source key hashes origin, trimmed lower-cased email and native account name,
                // so two spools with different instance IDs but the same source cannot run at
                // once.
                string sourceKey = Hash(Encoding.UTF8.GetBytes(json.Serialize(new {
                    origin = settings.Origin, owner = settings.Email.Trim().ToLowerInvariant(),
                    native_account = settings.NativeAccountName })));
                sourceLock = new FileStream(Path.Combine(sourceDirectory, sourceKey + ".lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Enrollment is fixed before accepting empty evidence directories.
                Directory.CreateDirectory(eventsPath); Directory.CreateDirectory(batchesPath);
                string enrollment = json.Serialize(new {
                    schema = 3,
                    origin = settings.Origin, account_id = settings.AccountId,
                    client_instance_id = settings.ClientInstanceId,
                    native_account = settings.NativeAccountName,
                    owner = settings.Email.Trim().ToLowerInvariant(), connector = "ninjatrader" });
                string enrollmentPath = Path.Combine(root, "enrollment.json");
                if (File.Exists(enrollmentPath))
                {
                    // The manifest is compared as exact serialized text, so any change to the
                    // bound settings, including email case only after normalization, blocks
                    // opening.
                    if (File.ReadAllText(enrollmentPath, Encoding.UTF8) != enrollment)
                        throw new InvalidOperationException("Stored account binding differs from the retained spool; preserve delivery history and reconcile before changing configuration.");
                }
                else
                {
                    // A missing manifest is accepted only when both evidence directories are
                    // empty; otherwise existing history would be bound to new settings.
                    if (Directory.GetFiles(eventsPath).Length != 0 || Directory.GetFiles(batchesPath).Length != 0)
                        throw new InvalidOperationException("Missing enrollment manifest with retained evidence.");
                    AtomicWrite(enrollmentPath, Encoding.UTF8.GetBytes(enrollment));
                }
                long expected = 1;
                // Event names are zero-padded to twenty digits, so ordinal filename order equals
                // sequence order and each file must carry the next expected number.
                foreach (string path in Directory.GetFiles(eventsPath, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    SyncEventRecord record = json.Deserialize<SyncEventRecord>(File.ReadAllText(path, Encoding.UTF8));
                    // Each event must match its file name, its stored hash of the re-serialized
                    // payload, and the sequence and fill ID inside the payload, and fill IDs must
                    // be unique.
                    if (record == null || record.Sequence != expected || Path.GetFileName(path) != EventName(expected)
                        || record.Event == null || record.PayloadHash != Hash(Encoding.UTF8.GetBytes(json.Serialize(record.Event)))
                        || Convert.ToString(record.Event["source_sequence"], CultureInfo.InvariantCulture) != expected.ToString(CultureInfo.InvariantCulture)
                        || Convert.ToString(record.Event["source_execution_id"], CultureInfo.InvariantCulture) != record.NativeFillId
                        || identities.ContainsKey(record.NativeFillId))
                        throw new InvalidOperationException("Spool journal failed integrity/contiguous-sequence validation; preserve it for reconciliation.");
                    records.Add(record.Sequence, record); identities.Add(record.NativeFillId, record); expected++;
                }
                if (!File.Exists(highWaterPath))
                {
                    // The high-water file may be created fresh only for a spool that has no events
                    // and no batch metadata.
                    if (records.Count != 0 || Directory.GetFiles(batchesPath, "*.meta.json").Length != 0)
                        throw new InvalidOperationException("Missing committed high-water evidence; do not recreate source state.");
                    AtomicWrite(highWaterPath, Encoding.ASCII.GetBytes("0"));
                }
                long committed;
                // A high-water above the number of events means event files have gone missing, so
                // opening fails.
                if (!long.TryParse(File.ReadAllText(highWaterPath), NumberStyles.None, CultureInfo.InvariantCulture, out committed) || committed < 0 || committed > records.Count)
                    throw new InvalidOperationException("Retained event journal is truncated or high-water evidence invalid.");
                // A high-water below the count is the crash window in Capture between writing the
                // event and writing the mark; for example, events 1..5 with a mark of 4 rewrite
                // the mark to 5.
                if (committed < records.Count) AtomicWrite(highWaterPath, Encoding.ASCII.GetBytes(records.Count.ToString(CultureInfo.InvariantCulture)));
                // ReadBatches also validates every batch file, so a damaged batch makes
                // construction fail and both locks are released.
                foreach (SyncBatchRecord batch in ReadBatches().Where(batch => IsApplied(batch.Status)))
                    foreach (long sequence in batch.Sequences) appliedSequences.Add(sequence);
            }
            catch { if (sourceLock != null) sourceLock.Dispose(); exclusiveLock.Dispose(); throw; }
        }

        public long Capture(SyncFill fill)
        {
            lock (gate)
            {
                RequireHealthy();
                // The fill ID must start with a letter or digit and be at most 128 characters.
                // Only USD is accepted outside cfd, and cfd requires broker metadata. Amounts must
                // have at most eight decimal places, so 0.123456789 is rejected, and must stay
                // below the fixed bound.
                if (fill == null || !System.Text.RegularExpressions.Regex.IsMatch(fill.NativeFillId ?? "", "^[A-Za-z0-9][A-Za-z0-9._:@/-]{0,127}\\z") || (fill.AssetType != "stock" && fill.AssetType != "future" && fill.AssetType != "cfd") || !System.Text.RegularExpressions.Regex.IsMatch(fill.Symbol ?? "", "^[A-Za-z0-9][A-Za-z0-9. _/-]{0,95}\\z") || (fill.NativeCurrency != "USD" && fill.AssetType != "cfd") || (fill.AssetType == "cfd" && fill.BrokerMetadata == null) || (fill.Side != "buy" && fill.Side != "sell") || fill.ExecutedAtUtc.Kind != DateTimeKind.Utc || fill.Quantity <= 0 || fill.NativePrice <= 0 || fill.BaseCommission < 0 || fill.BaseFees < 0 || decimal.Round(fill.Quantity, 8) != fill.Quantity || decimal.Round(fill.NativePrice, 8) != fill.NativePrice || decimal.Round(fill.BaseCommission, 8) != fill.BaseCommission || decimal.Round(fill.BaseFees, 8) != fill.BaseFees || fill.Quantity >= 10000000000000000000000M || fill.NativePrice >= 10000000000000000000000M || fill.BaseCommission >= 10000000000000000000000M || fill.BaseFees >= 10000000000000000000000M)
                    throw new InvalidOperationException("Invalid native fill: requires stable fill ID, enrolled contract, UTC time, side and positive economics.");
                SyncEventRecord existingIdentity;
                // A known fill ID reuses its old sequence, so the rebuilt payload, hash included,
                // is directly comparable; a new ID gets Count+1, which keeps sequences contiguous.
                long sequence = identities.TryGetValue(fill.NativeFillId, out existingIdentity) ? existingIdentity.Sequence : records.Count + 1L;
                var payload = EventPayload(fill, sequence);
                string hash = Hash(Encoding.UTF8.GetBytes(json.Serialize(payload)));
                if (existingIdentity != null)
                {
                    // A repeat with identical content returns the original sequence and writes
                    // nothing, which keeps Capture idempotent.
                    if (existingIdentity.PayloadHash != hash) throw new InvalidOperationException("Native fill ID was repeated with changed economics; explicit correction/reconciliation required.");
                    return existingIdentity.Sequence;
                }
                SyncEventRecord record = new SyncEventRecord { Sequence = sequence, NativeFillId = fill.NativeFillId, PayloadHash = hash, Event = payload };
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(record));
                // The event-count and disk limits are checked only after duplicate handling, so
                // known fills are still answered when the spool is full.
                if (records.Count >= settings.MaximumEvents)
                    throw new InvalidOperationException("Sync event retention limit reached; capture halted visibly, reconcile before more trading.");
                RequireCapacity(bytes.Length);
                try
                {
                    // The event file is written without replacing and before the high-water mark;
                    // the constructor's recovery relies on this order.
                    AtomicWriteNew(Path.Combine(eventsPath, EventName(sequence)), bytes);
                    AtomicWrite(highWaterPath, Encoding.ASCII.GetBytes(sequence.ToString(CultureInfo.InvariantCulture)));
                }
                catch { writeFault = true; throw; }
                // Memory is updated only after both writes succeed, so a failed capture never
                // leaves a sequence in memory that is not on disk.
                records.Add(sequence, record); identities.Add(record.NativeFillId, record);
                return sequence;
            }
        }

        public SyncFill[] CapturedFills(int maximum = 100000)
        {
            if (maximum < 1 || maximum > 100000)
                throw new InvalidOperationException("SYNC_FILL_VIEW_LIMIT_INVALID");
            lock (gate)
            {
                RequireHealthy();
                // Returns the newest `maximum` fills in ascending sequence order by reversing,
                // taking and reversing again.
                return records.Values.Reverse().Take(maximum).Reverse().Select(record =>
                {
                    var payload = record.Event;
                    var instrument = (Dictionary<string, object>)payload["instrument"];
                    return new SyncFill
                    {
                        NativeFillId = record.NativeFillId,
                        Symbol = (string)instrument["symbol"],
                        AssetType = (string)instrument["asset_type"],
                        NativeCurrency = (string)payload["native_currency"],
                        Side = (string)payload["side"],
                        BrokerMetadata = payload.ContainsKey("broker_metadata")
                            ? new Dictionary<string, object>((Dictionary<string, object>)payload["broker_metadata"])
                            : null,
                        ExecutedAtUtc = DateTime.ParseExact(
                            (string)payload["executed_at"],
                            "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                        Quantity = decimal.Parse((string)payload["quantity"], CultureInfo.InvariantCulture),
                        NativePrice = decimal.Parse((string)payload["native_price"], CultureInfo.InvariantCulture),
                        BaseCommission = decimal.Parse((string)payload["base_commission"], CultureInfo.InvariantCulture),
                        BaseFees = decimal.Parse((string)payload["base_fees"], CultureInfo.InvariantCulture)
                    };
                }).ToArray();
            }
        }

        public bool IsFillApplied(string nativeFillId)
        {
            lock (gate)
            {
                RequireHealthy();
                SyncEventRecord record;
                if (nativeFillId == null || !identities.TryGetValue(nativeFillId, out record)) return false;
                // Unknown or null IDs report false rather than throwing.
                return appliedSequences.Contains(record.Sequence);
            }
        }
        private Dictionary<string, object> EventPayload(SyncFill fill, long sequence)
        {
            // Amounts are stored as invariant strings from DecimalString, so the payload hash does
            // not depend on culture or trailing zeros.
            var payload = new Dictionary<string, object> {
                { "source_execution_id", fill.NativeFillId },
                { "source_sequence", sequence.ToString(CultureInfo.InvariantCulture) },
                { "executed_at", fill.ExecutedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture) },
                { "instrument", new Dictionary<string, object> { { "asset_type", fill.AssetType }, { "symbol", fill.Symbol } } },
                { "side", fill.Side },
                { "quantity", DecimalString(fill.Quantity) },
                { "native_price", DecimalString(fill.NativePrice) },
                { "base_commission", DecimalString(fill.BaseCommission) },
                { "base_fees", DecimalString(fill.BaseFees) },
                { "native_currency", fill.NativeCurrency } };
            // Broker metadata is stored as the validated copy, never the caller's dictionary.
            if (fill.BrokerMetadata != null) payload["broker_metadata"] = NinjaTraderContractInfo.ValidateAndCopy(fill.BrokerMetadata, fill.AssetType, fill.NativeCurrency);
            return payload;
        }
        public SyncBatchRecord NextBatch()
        {
            lock (gate)
            {
                // When every captured event is applied there is nothing to send.
                RequireHealthy(); if (appliedSequences.Count == records.Count) return null;
                var existing = ReadBatches();
                // An existing unapplied batch with the lowest first sequence is returned before a
                // new one is made, so delivery stays ordered and retries resend the same frozen
                // body.
                var nextUnapplied = existing.Where(b => !IsApplied(b.Status)).OrderBy(b => b.Sequences[0]).FirstOrDefault();
                if (nextUnapplied != null) return nextUnapplied;
                var assigned = new HashSet<long>(existing.SelectMany(b => b.Sequences));
                // ReadBatches guarantees assigned sequences form a prefix 1..n, so the unassigned
                // records taken here are the next contiguous run.
                var events = records.Values.Where(r => !assigned.Contains(r.Sequence)).Take(settings.BatchSize).ToList();
                if (events.Count == 0) return null;
                // Events are dropped from the end until the envelope fits; for example, 200 events
                // that serialize too large are cut one at a time from the tail, and only a single
                // oversized event throws.
                byte[] request; while (true) { request = EnvelopeBytes(events); if (request.Length <= MaximumRequestBytes) break; if (events.Count == 1) throw new InvalidOperationException("One event exceeds request limit."); events.RemoveAt(events.Count - 1); }
                var batch = new SyncBatchRecord { Key = Guid.NewGuid().ToString("D"), RequestHash = Hash(request), OperationId = null, Status = "frozen", Sequences = events.Select(r => r.Sequence).ToArray() };
                byte[] metadata = Encoding.UTF8.GetBytes(json.Serialize(batch));
                RequireCapacity(request.Length + metadata.Length);
                // The body is written before the metadata; ReadBatches lists only metadata files,
                // so a crash between the two leaves no batch that points at a missing body.
                try { AtomicWriteNew(RequestPath(batch.Key), request); AtomicWriteNew(MetadataPath(batch.Key), metadata); }
                catch { writeFault = true; throw; }
                return batch;
            }
        }
        /// <summary>
        /// The body is re-read and re-hashed on every call, so only the bytes that were frozen are
        /// ever returned for sending.
        /// </summary>
        public byte[] RequestBytes(SyncBatchRecord batch) { lock (gate) { RequireHealthy(); byte[] bytes = File.ReadAllBytes(RequestPath(batch.Key)); if (Hash(bytes) != batch.RequestHash || bytes.Length > MaximumRequestBytes) throw new InvalidOperationException("Frozen batch body integrity failure."); return bytes; } }
        public void RecordStatus(SyncBatchRecord batch, string operationId, string status, long? dataVersion = null)
        {
            // The operation ID must be a non-empty GUID in lower-case D form and cannot change
            // once set. Applied needs a data version of at least 1, and an applied batch cannot
            // move back to a non-applied status. Frozen is not a valid status, so a batch never
            // returns to frozen.
            lock (gate) { RequireHealthy(); Guid guid; if (!Guid.TryParse(operationId, out guid) || guid == Guid.Empty || guid.ToString("D") != operationId || !ValidStatus(status) || (batch.OperationId != null && batch.OperationId != operationId) || (dataVersion.HasValue && dataVersion.Value < 1) || (IsApplied(status) && !dataVersion.HasValue) || (!IsApplied(status) && batch.Sequences.Any(appliedSequences.Contains))) throw new InvalidOperationException("Unexpected operation identity or status; retained request must not be resubmitted under another key.");
                // A copy is persisted first, and the caller's batch object is updated only after
                // the write succeeds, so memory never runs ahead of disk.
                var copy = new SyncBatchRecord { Key = batch.Key, RequestHash = batch.RequestHash, Sequences = batch.Sequences, OperationId = operationId, Status = status, DataVersion = dataVersion };
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(copy)); RequireCapacity(bytes.Length);
                try { AtomicWrite(MetadataPath(batch.Key), bytes); } catch { writeFault = true; throw; }
                batch.OperationId = operationId; batch.Status = status; batch.DataVersion = dataVersion; if (IsApplied(status)) foreach (long sequence in batch.Sequences) appliedSequences.Add(sequence); }
        }
        private List<SyncBatchRecord> ReadBatches()
        {
            var result = new List<SyncBatchRecord>(); var assigned = new HashSet<long>();
            // GetFiles order is not relied on; contiguity is checked later after sorting.
            foreach (string path in Directory.GetFiles(batchesPath, "*.meta.json")) {
                SyncBatchRecord batch = json.Deserialize<SyncBatchRecord>(File.ReadAllText(path, Encoding.UTF8));
                Guid parsedKey, parsedOperation;
                // Frozen batches may have no operation ID or data version. Other statuses need a
                // canonical operation ID, and applied ones also need a data version. Keys must be
                // canonical GUIDs that match the file name, with 1 to 500 sequences.
                if (batch == null || !Guid.TryParse(batch.Key, out parsedKey) || parsedKey == Guid.Empty || parsedKey.ToString("D") != batch.Key || Path.GetFileName(path) != batch.Key + ".meta.json" || batch.Sequences == null || batch.Sequences.Length == 0 || batch.Sequences.Length > 500 || (batch.Status != "frozen" && !ValidStatus(batch.Status)) || (batch.Status == "frozen" ? batch.OperationId != null || batch.DataVersion.HasValue : (!Guid.TryParse(batch.OperationId, out parsedOperation) || parsedOperation == Guid.Empty || parsedOperation.ToString("D") != batch.OperationId) || (batch.DataVersion.HasValue && batch.DataVersion.Value < 1) || (IsApplied(batch.Status) && !batch.DataVersion.HasValue))) throw new InvalidOperationException("Frozen batch metadata integrity failure.");
                foreach (long sequence in batch.Sequences) if (!records.ContainsKey(sequence) || !assigned.Add(sequence)) throw new InvalidOperationException("Batch has missing or multiply-assigned events.");
                // The stored body must equal a fresh envelope of the current events byte for byte,
                // so any edit to an event or body is detected.
                byte[] request = File.ReadAllBytes(RequestPath(batch.Key)); if (Hash(request) != batch.RequestHash || request.Length > MaximumRequestBytes || !request.SequenceEqual(EnvelopeBytes(batch.Sequences.Select(s => records[s])))) throw new InvalidOperationException("Frozen batch body integrity failure."); result.Add(batch);
            }
            // Batches sorted by first sequence must cover 1, 2, 3... without gaps; for example,
            // batches [1,2,3] and [5,6] fail because 4 was expected.
            long expected = 1; foreach (SyncBatchRecord batch in result.OrderBy(b => b.Sequences[0])) foreach (long sequence in batch.Sequences) { if (sequence != expected++) throw new InvalidOperationException("Frozen batches must cover a contiguous event prefix."); }
            return result;
        }
        /// <summary>
        /// The body depends only on account ID and stored events, so the same batch always
        /// serializes to the same bytes; ReadBatches needs this for its check.
        /// </summary>
        private byte[] EnvelopeBytes(IEnumerable<SyncEventRecord> events) { return Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "schema_version", 3 }, { "account_id", settings.AccountId }, { "mode", "append" }, { "executions", events.Select(r => r.Event).ToArray() } })); }
        public static bool ValidStatus(string status) { return new[] { "accepted", "processing", "waiting_for_sequence", "applied", "applied_analytics_pending", "blocked", "rejected", "revoked" }.Contains(status); }
        public static bool IsApplied(string status) { return status == "applied" || status == "applied_analytics_pending"; }
        public static bool IsBlocked(string status) { return status == "blocked" || status == "rejected" || status == "revoked"; }
        private string RequestPath(string key) { return Path.Combine(batchesPath, key + ".request.json"); }
        private string MetadataPath(string key) { return Path.Combine(batchesPath, key + ".meta.json"); }
        /// <summary>
        /// For example, sequence 7 becomes 00000000000000000007.json.
        /// </summary>
        private static string EventName(long sequence) { return sequence.ToString("D20", CultureInfo.InvariantCulture) + ".json"; }
        /// <summary>
        /// Drops trailing zeros, so 1.50000 becomes 1.5 and 100 stays 100.
        /// </summary>
        private static string DecimalString(decimal value) { return value.ToString("0.############################", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns lower-case hexadecimal SHA-256, 64 characters long.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Sums the files in all three directories and keeps fixed headroom; with a 10 MB budget
        /// (10,485,760 bytes), 8,000,000 used plus 500 new plus 2,097,152 headroom is 10,097,652,
        /// so the write is allowed.
        /// </summary>
        private void RequireCapacity(long additional) { var files = Directory.GetFiles(root).Concat(Directory.GetFiles(eventsPath)).Concat(Directory.GetFiles(batchesPath)); long bytes = files.Sum(p => new FileInfo(p).Length); if (bytes + additional + 2097152L > settings.MaximumMegabytes * 1024L * 1024L) throw new InvalidOperationException("Sync disk-spool budget reached; retain evidence and reconcile before continuing."); }
        internal static void AtomicWrite(string path, byte[] bytes) { AtomicWrite(path, bytes, true); }
        private static void AtomicWriteNew(string path, byte[] bytes) { AtomicWrite(path, bytes, false); }
        /// <summary>
        /// Data is flushed to a uniquely named temp file beside the target and then swapped in, so
        /// readers see the old or the new whole file. When not replacing, File.Move throws if the
        /// target exists.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes, bool replaceExisting) { string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (replaceExisting && File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        private void RequireHealthy() { if (disposed) throw new ObjectDisposedException("SyncSpool"); if (writeFault) throw new InvalidOperationException("SYNC_SPOOL_WRITE_UNCERTAIN: reopen and validate retained evidence before further capture or delivery."); }
        /// <summary>
        /// Repeated calls do nothing; releasing both locks lets another spool open the same
        /// directories.
        /// </summary>
        public void Dispose() { lock (gate) { if (disposed) return; disposed = true; exclusiveLock.Dispose(); sourceLock.Dispose(); } }
    }
    /// <summary>
    /// Holds the fields of one HTTP reply.
    /// </summary>
    public sealed class SyncHttpResult { public int StatusCode, RetryAfterSeconds; public string Body, RequestId; }
}
