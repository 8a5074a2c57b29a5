/*
 * Stand-in for the journal API server, used by tests on 127.0.0.1. It serves the endpoints of the
 * wire contract from real in-memory state: users with Basic credentials and a PRO check that
 * answers unpaid (IsPaid; only a test's own subclass overrides it), accounts, execution batches
 * applied in source_sequence order, trades built from applied fills, and notes, tags, images and
 * targets stored on those trades.
 * Nothing is canned: every reply is derived from the requests received so far.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace JournalApi.Stub
{
    /// <summary>A note stored on a trade.</summary>
    public sealed class Note { public string Ref { get; internal set; } public string Title { get; internal set; } public string Text { get; internal set; } }

    /// <summary>A snapshot of one trade, taken under the server's lock.</summary>
    public sealed class Trade
    {
        public string Ref { get; internal set; }
        public string Symbol { get; internal set; }
        public string[] ExecutionIds { get; internal set; }
        public Note[] Notes { get; internal set; }
        public string[] Tags { get; internal set; }
        public IDictionary<string, byte[]> Images { get; internal set; }
        public string StopLoss { get; internal set; }
        public string TakeProfit { get; internal set; }
        public string TargetGroup { get; internal set; }
    }

    public class JournalApiServer : IDisposable
    {
        sealed class ApiError : Exception { public readonly int Status; public readonly string Code; public ApiError(int status, string code) : base(code) { Status = status; Code = code; } }
        sealed class Reply { public int Status; public string Json; public string RetryAfter; }
        sealed class User { public string Email, Secret; public readonly List<string> Accounts = new List<string>(); public readonly Queue<long> Hits = new Queue<long>(); }
        sealed class Exec { public string Id, Symbol, Side, ExecutedAt, Payload; public long Seq; public decimal Quantity, Price; public readonly List<TradeState> Trades = new List<TradeState>(); }
        sealed class Position { public decimal Quantity; public TradeState Open; }
        sealed class TradeState
        {
            public string Ref, Symbol, StopLoss, TakeProfit, TargetGroup;
            public readonly List<string> Executions = new List<string>(), Tags = new List<string>();
            public readonly List<Note> Notes = new List<Note>();
            public readonly Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();
            public readonly Dictionary<string, string> Revisions = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        sealed class Operation { public string Id, AccountId, Status; public long? DataVersion; public List<Exec> Executions; public long First; }
        sealed class Account
        {
            public string Id, Owner, Name, Instance;
            public long NextSequence = 1, DataVersion;
            public readonly Dictionary<long, string> SequencePayloads = new Dictionary<long, string>();
            public readonly Dictionary<string, Exec> Executions = new Dictionary<string, Exec>(StringComparer.Ordinal);
            public readonly List<string> Applied = new List<string>();
            public readonly Dictionary<string, Position> Positions = new Dictionary<string, Position>(StringComparer.Ordinal);
            public readonly Dictionary<string, TradeState> Trades = new Dictionary<string, TradeState>(StringComparer.Ordinal);
            public readonly List<Operation> Waiting = new List<Operation>();
        }
        sealed class Stored { public string Path, Hash, OperationId, Receipt; }

        const string Prefix = "/api/v2/journal/";
        static readonly string[] PostRoutes = { "accounts", "execution-batches", "execution-targets", "trade-annotations", "trade-images", "trade-targets" };
        readonly object gate = new object();
        readonly int port, requestsPerSecond;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
        readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>(StringComparer.Ordinal);
        readonly Dictionary<string, Stored> idempotency = new Dictionary<string, Stored>(StringComparer.Ordinal);
        readonly HashSet<string> fileIds = new HashSet<string>(StringComparer.Ordinal);
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        long tradeCounter, noteCounter;
        HttpListener listener;
        Thread acceptThread;

        public JournalApiServer(int port, int requestsPerSecond = 100000)
        {
            if (port < 1 || port > 65535 || requestsPerSecond < 1) throw new ArgumentOutOfRangeException();
            this.port = port; this.requestsPerSecond = requestsPerSecond;
        }

        public string Origin { get { return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture); } }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
        }

        public void Start()
        {
            lock (gate)
            {
                if (listener != null) return;
                var next = new HttpListener { IgnoreWriteExceptions = true };
                next.Prefixes.Add(Origin + "/");
                next.Start();
                listener = next;
                acceptThread = new Thread(() => Accept(next)) { IsBackground = true, Name = "JournalApi stand-in" };
                acceptThread.Start();
            }
        }

        public void Stop()
        {
            HttpListener closing; Thread thread;
            lock (gate) { closing = listener; thread = acceptThread; listener = null; acceptThread = null; }
            if (closing == null) return;
            try { closing.Stop(); } catch { }
            try { closing.Close(); } catch { }
            if (thread != null) thread.Join(5000);
        }

        public void Dispose() { Stop(); }

        // ---- test set-up and views ----

        public void AddUser(string email, string secret)
        {
            if (string.IsNullOrEmpty(email) || email.Contains(":") || string.IsNullOrEmpty(secret)) throw new ArgumentException("email and secret required");
            lock (gate) { if (users.ContainsKey(email)) throw new InvalidOperationException("USER_EXISTS"); users.Add(email, new User { Email = email, Secret = secret }); }
        }

        public string AddAccount(string email, string name)
        {
            lock (gate)
            {
                var user = users[email];
                var account = new Account { Id = Guid.NewGuid().ToString("D"), Owner = user.Email, Name = name };
                accounts.Add(account.Id, account); user.Accounts.Add(account.Id);
                return account.Id;
            }
        }

        /// <summary>Billing stand-in: no subscription is ever active here.</summary>
        protected virtual bool IsPaid(string email) { return false; }

        public Trade[] Trades(string accountId)
        {
            lock (gate)
            {
                return accounts[accountId].Trades.Values.Select(t => new Trade {
                    Ref = t.Ref, Symbol = t.Symbol, ExecutionIds = t.Executions.ToArray(),
                    Notes = t.Notes.Select(n => new Note { Ref = n.Ref, Title = n.Title, Text = n.Text }).ToArray(),
                    Tags = t.Tags.ToArray(),
                    Images = new ReadOnlyDictionary<string, byte[]>(t.Images.ToDictionary(p => p.Key, p => (byte[])p.Value.Clone())),
                    StopLoss = t.StopLoss, TakeProfit = t.TakeProfit, TargetGroup = t.TargetGroup }).ToArray();
            }
        }

        public string[] AppliedExecutionIds(string accountId) { lock (gate) return accounts[accountId].Applied.ToArray(); }

        // ---- HTTP plumbing ----

        void Accept(HttpListener source)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = source.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            Reply reply;
            try { reply = Route(context.Request); }
            catch (ApiError error) { reply = Error(error.Status, error.Code); }
            catch (Exception) { reply = Error(500, "INTERNAL_ERROR"); }
            try
            {
                var response = context.Response;
                var bytes = Encoding.UTF8.GetBytes(reply.Json);
                response.StatusCode = reply.Status;
                response.ContentType = "application/json";
                response.Headers["X-ObriZa-Request-Id"] = Guid.NewGuid().ToString("N");
                if (reply.RetryAfter != null) response.Headers["Retry-After"] = reply.RetryAfter;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch { try { context.Response.Abort(); } catch { } }
        }

        static Reply Error(int status, string code) { return new Reply { Status = status, Json = "{\"error\":{\"code\":\"" + code + "\"}}", RetryAfter = status == 429 ? "1" : null }; }
        Reply Ok(int status, object body) { return new Reply { Status = status, Json = json.Serialize(body) }; }

        Reply Route(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var route = path.StartsWith(Prefix, StringComparison.Ordinal) ? path.Substring(Prefix.Length) : null;
            var import = route == null ? null : Regex.Match(route, "^execution-imports/([^/]+)\\z");
            bool isPost = route != null && PostRoutes.Contains(route), isImport = import != null && import.Success;
            if (!isPost && !isImport) throw new ApiError(404, "NOT_FOUND");
            if (request.HttpMethod != (isPost ? "POST" : "GET")) throw new ApiError(405, "METHOD_NOT_ALLOWED");
            var body = ReadBody(request);
            lock (gate)
            {
                var user = Authenticate(request.Headers["Authorization"]);
                var now = clock.ElapsedTicks;
                while (user.Hits.Count > 0 && now - user.Hits.Peek() >= Stopwatch.Frequency) user.Hits.Dequeue();
                if (user.Hits.Count >= requestsPerSecond) throw new ApiError(429, "RATE_LIMITED");
                user.Hits.Enqueue(now);
                if (!IsPaid(user.Email)) throw new ApiError(403, "PRO_REQUIRED");
                if (route == "accounts") return Accounts(user);
                var instance = Uuid(request.Headers["X-ObriZa-Client-Instance"]);
                if (request.Headers["X-ObriZa-Connector"] != "ninjatrader") throw new ApiError(400, "CONNECTOR_INVALID");
                if (isImport) return Import(user, request.Headers["X-ObriZa-Account"], import.Groups[1].Value);
                var document = Parse(body);
                if (route == "execution-targets") return ExecutionTargets(user, document);
                var key = Uuid(request.Headers["Idempotency-Key"]);
                var stored = new Stored { Path = route, Hash = Sha256(body) };
                if (route == "execution-batches") return Batch(user, instance, user.Email.ToLowerInvariant() + "\n" + key, stored, document);
                return JournalWrite(user, user.Email.ToLowerInvariant() + "\n" + key, stored, document);
            }
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            const int limit = 2200000;
            if (request.ContentLength64 > limit) throw new ApiError(413, "REQUEST_TOO_LARGE");
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[8192]; int read;
                while ((read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, read);
                    if (memory.Length > limit) throw new ApiError(413, "REQUEST_TOO_LARGE");
                }
                return memory.ToArray();
            }
        }

        User Authenticate(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.Ordinal)) throw new ApiError(401, "NOT_AUTHORIZED");
            string pair;
            try { pair = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(header.Substring(6))); }
            catch (Exception) { throw new ApiError(401, "NOT_AUTHORIZED"); }
            var colon = pair.IndexOf(':');
            User user;
            if (colon < 1 || !users.TryGetValue(pair.Substring(0, colon), out user) || user.Secret != pair.Substring(colon + 1)) throw new ApiError(401, "NOT_AUTHORIZED");
            return user;
        }

        // ---- endpoints ----

        Reply Accounts(User user)
        {
            var rows = user.Accounts.Select(id => new Dictionary<string, object> { { "account_id", id }, { "name", accounts[id].Name } }).ToArray();
            return Ok(200, new Dictionary<string, object> { { "accounts", rows }, { "supported_asset_types", new[] { "stock", "future" } } });
        }

        Reply Import(User user, string accountHeader, string operationId)
        {
            var account = OwnAccount(user, Uuid(accountHeader));
            Operation operation;
            if (!operations.TryGetValue(operationId, out operation) || operation.AccountId != account.Id) throw new ApiError(404, "OPERATION_NOT_FOUND");
            return Ok(200, OperationBody(operation));
        }

        Reply Batch(User user, string instance, string key, Stored stored, Dictionary<string, object> document)
        {
            if (!Schema(document, 3) || Str(document, "mode") != "append") throw new ApiError(400, "INVALID_REQUEST");
            var account = OwnAccount(user, Str(document, "account_id"));
            if (account.Instance != null && account.Instance != instance) throw new ApiError(409, "NINJATRADER_DESTINATION_CONFLICT");
            var replay = Replay(key, stored);
            if (replay != null) return Ok(200, OperationBody(operations[replay.OperationId]));
            var rows = Arr(document, "executions");
            if (rows.Count == 0 || rows.Count > 500) throw new ApiError(400, "INVALID_REQUEST");
            var executions = rows.Select(ParseExecution).ToList();
            for (var i = 1; i < executions.Count; i++) if (executions[i].Seq != executions[i - 1].Seq + 1) throw new ApiError(400, "SEQUENCE_NOT_CONTIGUOUS");
            account.Instance = instance;
            var operation = new Operation { Id = Guid.NewGuid().ToString("D"), AccountId = account.Id, Executions = executions, First = executions[0].Seq };
            operations.Add(operation.Id, operation);
            stored.OperationId = operation.Id; idempotency[key] = stored;
            if (Conflicts(account, executions)) operation.Status = "rejected";
            else if (operation.First > account.NextSequence) { operation.Status = "waiting_for_sequence"; account.Waiting.Add(operation); }
            else { Apply(account, operation); Drain(account); }
            return Ok(202, OperationBody(operation));
        }

        Reply ExecutionTargets(User user, Dictionary<string, object> document)
        {
            if (!Schema(document, 1)) throw new ApiError(400, "INVALID_REQUEST");
            var account = OwnAccount(user, Str(document, "account_id"));
            var ids = Arr(document, "source_execution_ids");
            if (ids.Count == 0 || ids.Count > 500 || ids.Any(id => !(id is string))) throw new ApiError(400, "INVALID_REQUEST");
            var targets = ids.Cast<string>().Select(id =>
            {
                Exec exec;
                var applied = account.Executions.TryGetValue(id, out exec);
                return new Dictionary<string, object> { { "source_execution_id", id }, { "resolution", applied ? "resolved" : "pending" },
                    { "trade_refs", applied ? exec.Trades.Select(t => t.Ref).ToArray() : new string[0] },
                    { "latest_trade_ref", applied ? exec.Trades[exec.Trades.Count - 1].Ref : null } };
            }).ToArray();
            return Ok(200, new Dictionary<string, object> { { "schema_version", 1 }, { "account_id", account.Id }, { "execution_targets", targets } });
        }

        Reply JournalWrite(User user, string key, Stored stored, Dictionary<string, object> document)
        {
            if (!Schema(document, 1)) throw new ApiError(400, "INVALID_REQUEST");
            var account = OwnAccount(user, Str(document, "account_id"));
            var replay = Replay(key, stored);
            if (replay != null) return new Reply { Status = 200, Json = replay.Receipt };
            string tradeRef = Str(document, "trade_ref"), executionId = Str(document, "source_execution_id");
            var receipt = new Dictionary<string, object>();
            Action<TradeState> apply;
            if (stored.Path == "trade-annotations")
            {
                var operation = Str(document, "operation");
                receipt.Add("account_id", account.Id); receipt.Add("status", "applied"); receipt.Add("operation_id", Guid.NewGuid().ToString("D"));
                receipt.Add("trade_ref", tradeRef); receipt.Add("operation", operation);
                if (operation == "note.add")
                {
                    var note = new Note { Title = Str(document, "title"), Text = Str(document, "text") };
                    if (note.Text.Length == 0) throw new ApiError(400, "INVALID_REQUEST");
                    apply = trade => { note.Ref = "note_" + (++noteCounter).ToString(CultureInfo.InvariantCulture); trade.Notes.Add(note); receipt.Add("changed", 1); receipt.Add("note_ref", note.Ref); };
                }
                else if (operation == "tags.add")
                {
                    var raw = Arr(document, "tags");
                    if (raw.Count == 0 || raw.Any(t => !(t is string) || ((string)t).Trim().Length == 0)) throw new ApiError(400, "INVALID_REQUEST");
                    var tags = raw.Cast<string>().ToArray();
                    apply = trade => { var added = tags.Distinct(StringComparer.Ordinal).Where(t => !trade.Tags.Contains(t)).ToArray(); trade.Tags.AddRange(added); receipt.Add("changed", added.Length); receipt.Add("tags", tags); };
                }
                else throw new ApiError(400, "OPERATION_UNSUPPORTED");
            }
            else if (stored.Path == "trade-images")
            {
                if (Str(document, "content_type") != "image/png") throw new ApiError(422, "IMAGE_TYPE_UNSUPPORTED");
                byte[] image;
                try { image = Convert.FromBase64String(Str(document, "image_base64")); } catch (FormatException) { throw new ApiError(400, "IMAGE_BASE64_INVALID"); }
                var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                if (image.Length <= signature.Length || !image.Take(signature.Length).SequenceEqual(signature)) throw new ApiError(422, "IMAGE_NOT_PNG");
                if (Sha256(image) != Str(document, "image_sha256")) throw new ApiError(422, "IMAGE_SHA256_MISMATCH");
                Common(receipt, account, tradeRef, "image.add", executionId);
                apply = trade => { var fileId = NewFileId(); trade.Images.Add(fileId, image); receipt.Add("file_id", fileId); };
            }
            else
            {
                string stop = Price(document, "stop_loss"), take = Price(document, "take_profit"), revision = Str(document, "source_revision"), group = Str(document, "target_group");
                if (!Regex.IsMatch(revision, "^[0-9]{20}\\z") || !Regex.IsMatch(group, "^(manual|oco-[0-9a-f]{32})\\z")) throw new ApiError(400, "INVALID_REQUEST");
                Common(receipt, account, tradeRef, "targets.set", executionId);
                receipt.Add("source_revision", revision); receipt.Add("target_group", group);
                apply = trade =>
                {
                    string previous;
                    var newer = !trade.Revisions.TryGetValue(group, out previous) || string.CompareOrdinal(revision, previous) > 0;
                    if (newer) { trade.Revisions[group] = revision; trade.StopLoss = stop; trade.TakeProfit = take; trade.TargetGroup = group; }
                    receipt.Add("changed", newer);
                };
            }
            TradeState target;
            if (!account.Trades.TryGetValue(tradeRef, out target)) throw new ApiError(404, "TRADE_NOT_FOUND");
            if (!target.Executions.Contains(executionId)) throw new ApiError(422, "EXECUTION_NOT_IN_TRADE");
            apply(target);
            stored.Receipt = json.Serialize(receipt); idempotency[key] = stored;
            return new Reply { Status = 200, Json = stored.Receipt };
        }

        static void Common(Dictionary<string, object> receipt, Account account, string tradeRef, string operation, string executionId)
        {
            receipt.Add("schema_version", 1); receipt.Add("account_id", account.Id); receipt.Add("status", "applied");
            receipt.Add("operation_id", Guid.NewGuid().ToString("D")); receipt.Add("trade_ref", tradeRef);
            receipt.Add("operation", operation); receipt.Add("source_execution_id", executionId);
        }

        // ---- execution import rules ----

        Exec ParseExecution(object raw)
        {
            var row = raw as Dictionary<string, object>;
            if (row == null) throw new ApiError(400, "INVALID_REQUEST");
            var instrument = row.ContainsKey("instrument") ? row["instrument"] as Dictionary<string, object> : null;
            if (instrument == null || Str(instrument, "asset_type").Length == 0) throw new ApiError(400, "INVALID_REQUEST");
            var exec = new Exec { Id = Str(row, "source_execution_id"), Symbol = Str(instrument, "symbol"), Side = Str(row, "side"), ExecutedAt = Str(row, "executed_at"), Payload = json.Serialize(row) };
            long sequence; DateTime at;
            if (exec.Id.Length == 0 || exec.Id.Length > 128 || exec.Symbol.Length == 0 || (exec.Side != "buy" && exec.Side != "sell") || Str(row, "native_currency").Length == 0
                || !long.TryParse(Str(row, "source_sequence"), NumberStyles.None, CultureInfo.InvariantCulture, out sequence) || sequence < 1
                || !DateTime.TryParseExact(exec.ExecutedAt, "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)
                || Amount(row, "base_commission") < 0 || Amount(row, "base_fees") < 0)
                throw new ApiError(400, "INVALID_REQUEST");
            exec.Seq = sequence; exec.Quantity = Amount(row, "quantity"); exec.Price = Amount(row, "native_price");
            if (exec.Quantity <= 0 || exec.Price <= 0) throw new ApiError(400, "INVALID_REQUEST");
            return exec;
        }

        static bool SameEconomics(Exec a, Exec b) { return a.Side == b.Side && a.Quantity == b.Quantity && a.Price == b.Price && a.Symbol == b.Symbol && a.ExecutedAt == b.ExecutedAt; }

        /// <summary>True when the batch breaks a rule: an applied sequence re-sent with another
        /// payload, or an execution id already known (or repeated in the batch) with other economics.</summary>
        static bool Conflicts(Account account, List<Exec> executions)
        {
            var seen = new Dictionary<string, Exec>(StringComparer.Ordinal);
            foreach (var exec in executions)
            {
                string payload; Exec other;
                if (account.SequencePayloads.TryGetValue(exec.Seq, out payload) && payload != exec.Payload) return true;
                if (account.Executions.TryGetValue(exec.Id, out other) && !SameEconomics(other, exec)) return true;
                if (seen.TryGetValue(exec.Id, out other) && !SameEconomics(other, exec)) return true;
                seen[exec.Id] = exec;
            }
            return false;
        }

        void Apply(Account account, Operation operation)
        {
            var advanced = false;
            foreach (var exec in operation.Executions)
            {
                if (exec.Seq < account.NextSequence) continue; // already applied with this payload
                account.SequencePayloads[exec.Seq] = exec.Payload; account.NextSequence = exec.Seq + 1; advanced = true;
                if (account.Executions.ContainsKey(exec.Id)) continue; // identical re-send of a known fill
                account.Executions.Add(exec.Id, exec); account.Applied.Add(exec.Id);
                Place(account, exec);
            }
            if (advanced || account.DataVersion == 0) account.DataVersion++;
            operation.Status = "applied"; operation.DataVersion = account.DataVersion;
        }

        void Drain(Account account)
        {
            while (true)
            {
                var next = account.Waiting.Where(o => o.First <= account.NextSequence).OrderBy(o => o.First).FirstOrDefault();
                if (next == null) return;
                account.Waiting.Remove(next);
                if (Conflicts(account, next.Executions)) next.Status = "rejected"; else Apply(account, next);
            }
        }

        /// <summary>Adds a fill to its symbol's trades: opening from flat starts a trade, reaching
        /// flat closes it, and a fill crossing zero closes the open trade and starts a new one.</summary>
        void Place(Account account, Exec exec)
        {
            var signed = exec.Side == "buy" ? exec.Quantity : -exec.Quantity;
            Position position;
            if (!account.Positions.TryGetValue(exec.Symbol, out position)) account.Positions.Add(exec.Symbol, position = new Position());
            if (position.Quantity != 0) { position.Open.Executions.Add(exec.Id); exec.Trades.Add(position.Open); }
            var after = position.Quantity + signed;
            if (position.Quantity == 0 || (after != 0 && Math.Sign(after) != Math.Sign(position.Quantity)))
            {
                var trade = new TradeState { Ref = "trd_" + (++tradeCounter).ToString(CultureInfo.InvariantCulture), Symbol = exec.Symbol };
                account.Trades.Add(trade.Ref, trade); trade.Executions.Add(exec.Id); exec.Trades.Add(trade);
                position.Open = trade;
            }
            else if (after == 0) position.Open = null;
            position.Quantity = after;
        }

        // ---- helpers ----

        static Dictionary<string, object> OperationBody(Operation operation)
        {
            var body = new Dictionary<string, object> { { "operation_id", operation.Id }, { "status", operation.Status } };
            if (operation.DataVersion.HasValue) body.Add("data_version", operation.DataVersion.Value);
            return body;
        }

        Stored Replay(string key, Stored request)
        {
            Stored prior;
            if (!idempotency.TryGetValue(key, out prior)) return null;
            if (prior.Path != request.Path || prior.Hash != request.Hash) throw new ApiError(422, "IDEMPOTENCY_KEY_REUSED");
            return prior;
        }

        Account OwnAccount(User user, string accountId)
        {
            if (!user.Accounts.Contains(accountId)) throw new ApiError(404, "ACCOUNT_NOT_FOUND");
            return accounts[accountId];
        }

        Dictionary<string, object> Parse(byte[] body)
        {
            object parsed;
            try { parsed = json.DeserializeObject(new UTF8Encoding(false, true).GetString(body)); }
            catch (Exception) { throw new ApiError(400, "INVALID_JSON"); }
            var document = parsed as Dictionary<string, object>;
            if (document == null) throw new ApiError(400, "INVALID_JSON");
            return document;
        }

        static string Uuid(string value)
        {
            Guid guid;
            return value != null && Guid.TryParse(value, out guid) && guid != Guid.Empty && guid.ToString("D") == value ? value : Fail<string>(400, "INVALID_REQUEST");
        }

        static string Str(Dictionary<string, object> document, string name)
        {
            object value;
            return document.TryGetValue(name, out value) && value is string ? (string)value : Fail<string>(400, "INVALID_REQUEST");
        }

        static List<object> Arr(Dictionary<string, object> document, string name)
        {
            object value;
            return document.TryGetValue(name, out value) && !(value is string) && value is System.Collections.IEnumerable
                ? ((System.Collections.IEnumerable)value).Cast<object>().ToList() : Fail<List<object>>(400, "INVALID_REQUEST");
        }

        static decimal Amount(Dictionary<string, object> document, string name)
        {
            decimal value;
            return decimal.TryParse(Str(document, name), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) ? value : Fail<decimal>(400, "INVALID_REQUEST");
        }

        static bool Schema(Dictionary<string, object> document, int version) { object value; return document.TryGetValue("schema_version", out value) && Equals(value, version); }

        static T Fail<T>(int status, string code) { throw new ApiError(status, code); }

        /// <summary>A price that may be null; when present it must be a positive decimal string.</summary>
        static string Price(Dictionary<string, object> document, string name)
        {
            if (!document.ContainsKey(name)) throw new ApiError(400, "INVALID_REQUEST");
            if (document[name] == null) return null;
            if (Amount(document, name) <= 0) throw new ApiError(400, "INVALID_REQUEST");
            return (string)document[name];
        }

        static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        string NewFileId()
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            using (var random = RandomNumberGenerator.Create())
            {
                while (true)
                {
                    var bytes = new byte[10]; random.GetBytes(bytes);
                    var id = new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
                    if (fileIds.Add(id)) return id;
                }
            }
        }
    }
}
