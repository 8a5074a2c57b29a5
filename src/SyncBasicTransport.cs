/*
 * Sends authenticated JSON requests to a fixed set of journal endpoints and turns every outcome
 * into a status code, body, retry delay and request id. The constructor validates and freezes the
 * origin, the Basic credentials and the optional client instance and account pair. Send checks the
 * endpoint and body against per-endpoint rules, adds identity headers, and enforces per-phase
 * timeouts plus an overall deadline. Read bounds and filters response bodies, and transport
 * failures come back as status 0 with an empty body.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObriZa.ApiSync
{
    public sealed class SyncBasicTransport : ISyncTransport
    {
        public const int MaximumImageRequestBytes = 2100000;
        readonly string origin;
        readonly string authorization;
        readonly string instance;
        readonly string account;
        readonly bool allowLoopbackHttp;
        readonly int requestTimeoutMilliseconds;

        public SyncBasicTransport(string apiOrigin, bool allowHttp, string email, string secret, string clientInstance = null, string accountId = null)
            : this(apiOrigin, allowHttp, email, secret, clientInstance, accountId, 30000) { }

        internal SyncBasicTransport(string apiOrigin, bool allowHttp, string email, string secret, string clientInstance, string accountId, int timeoutMilliseconds)
        {
            // The public constructor always passes the 30000 ms maximum.
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 30000) throw new InvalidOperationException("SYNC_TIMEOUT_INVALID");
            requestTimeoutMilliseconds = timeoutMilliseconds;
            origin = SyncEndpointPolicy.NormalizeOrigin(apiOrigin, allowHttp);
            allowLoopbackHttp = allowHttp;
            // The email may not contain a colon, because Basic credentials join email and secret
            // with one.
            if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Contains(":") || email.Any(char.IsControl) || email != email.Trim() || string.IsNullOrEmpty(secret) || secret.Length > 512 || secret.Any(char.IsControl)) throw new InvalidOperationException("SYNC_CREDENTIALS_REQUIRED");
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + secret));
            instance = clientInstance == null ? null : SyncIdentity.CanonicalUuid(clientInstance);
            account = accountId == null ? null : SyncIdentity.CanonicalUuid(accountId);
            // Client instance and account come together or not at all; without them only account
            // discovery passes Send.
            if ((instance == null) != (account == null)) throw new InvalidOperationException("SYNC_REQUEST_BINDING_INVALID");
        }

        public SyncHttpResult Send(string method, string path, string idempotencyKey, byte[] body)
        {
            var accountDiscovery = path == "/api/v2/journal/accounts" && method == "POST";
            var imports = path == "/api/v2/journal/execution-batches" && method == "POST";
            var executionTargets = path == "/api/v2/journal/execution-targets" && method == "POST";
            var trades = path == "/api/v2/journal/trade-annotations" && method == "POST";
            var images = path == "/api/v2/journal/trade-images" && method == "POST";
            var targets = path == "/api/v2/journal/trade-targets" && method == "POST";
            var mutations = imports || trades || images || targets;
            var status = method == "GET" && Regex.IsMatch(path ?? "", "^/api/v2/journal/execution-imports/[0-9a-f-]{36}\\z");
            // Since && binds tighter than ||, this rejects: an unknown method and path, and any
            // call but discovery without the instance binding. It also rejects a mutation without
            // an idempotency key, a status query with a body, and a discovery, execution-target or
            // mutation call without a body. A body over 1,048,576 bytes, or over the image limit
            // for images, is rejected too.
            if (!accountDiscovery && !mutations && !status && !executionTargets || !accountDiscovery && (instance == null || account == null) ||
                mutations && string.IsNullOrEmpty(idempotencyKey) || status && body != null ||
                (mutations || accountDiscovery || executionTargets) && body == null || body != null && body.Length > (images ? MaximumImageRequestBytes : SyncSpool.MaximumRequestBytes))
                throw new InvalidOperationException("SYNC_REQUEST_INVALID");
            if (mutations) SyncIdentity.CanonicalUuid(idempotencyKey);
            // The import id in a status path must be a canonical lowercase GUID, not just any 36
            // hex or hyphen characters.
            if (status) SyncIdentity.CanonicalUuid(path.Substring(path.LastIndexOf('/') + 1));
            var requestUri = SyncEndpointPolicy.RequestUri(origin + path, allowLoopbackHttp);
            var request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            // Connecting and each read or write wait at most 15 seconds, while the timer below
            // aborts the whole request once the full timeout has passed.
            request.Timeout = Math.Min(15000, requestTimeoutMilliseconds);
            request.ReadWriteTimeout = Math.Min(15000, requestTimeoutMilliseconds);
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = authorization;
            // Discovery carries credentials only; other calls name the client instance, and only
            // status queries also name the account.
            if (!accountDiscovery)
            {
                request.Headers["X-ObriZa-Client-Instance"] = instance;
                if (status) request.Headers["X-ObriZa-Account"] = account;
                request.Headers["X-ObriZa-Connector"] = "ninjatrader";
            }
            using (var deadline = new Timer(_ => { try { request.Abort(); } catch { } }, null, requestTimeoutMilliseconds, Timeout.Infinite))
            try
            {
                try
                {
                    if (body != null)
                    {
                        if (mutations) request.Headers["Idempotency-Key"] = idempotencyKey;
                        request.ContentType = "application/json";
                        request.ContentLength = body.Length;
                        using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Journal write endpoints and execution targets keep their error bodies as
                        // sent; other endpoints get them rewritten in Read.
                        var result = Read(response, trades || images || targets || executionTargets);
                        if (result.StatusCode != 200 && result.StatusCode != 202) request.Abort();
                        return result;
                    }
                }
                catch (WebException exception)
                {
                    var failed = exception.Response as HttpWebResponse;
                    if (failed == null) return new SyncHttpResult { StatusCode = 0, Body = "" };
                    using (failed)
                    {
                        var result = Read(failed, trades || images || targets || executionTargets);
                        if (result.StatusCode != 200 && result.StatusCode != 202) request.Abort();
                        return result;
                    }
                }
            }
            catch (IOException)
            {
                // IO errors while writing, or rethrown by Read on a successful response, also
                // become status 0; an oversized successful body still throws to the caller.
                return new SyncHttpResult { StatusCode = 0, Body = "" };
            }
            catch (WebException)
            {
                return new SyncHttpResult { StatusCode = 0, Body = "" };
            }
        }

        static SyncHttpResult Read(HttpWebResponse response, bool journalErrors)
        {
            var retryAfter = RetryAfterSeconds(response.Headers["Retry-After"], DateTimeOffset.UtcNow);
            var statusCode = (int)response.StatusCode;
            var requestId = response.Headers["X-ObriZa-Request-Id"];
            if (requestId == null || !Regex.IsMatch(requestId, "\\A[0-9a-f]{32}\\z")) requestId = null;
            var success = statusCode == 200 || statusCode == 202;
            var retryable = statusCode == 408 || statusCode == 429 || statusCode >= 500;
            // A failure body is read only for journal-error endpoints, 403, 409, 408, 429 or 5xx,
            // and only when it is declared JSON and not declared over 4096 bytes. An unknown
            // length of -1 passes and is caught by the read limit.
            if (!success && (!((journalErrors && statusCode >= 400) || statusCode == 403 || statusCode == 409 || retryable) || response.ContentLength > 4096 || !(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)))
                return new SyncHttpResult { StatusCode = statusCode, Body = "", RetryAfterSeconds = retryAfter, RequestId = requestId };
            try
            {
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    var limit = success ? 65536 : 4096;
                    var buffer = new byte[4096];
                    int read;
                    // Each read asks for at most one byte past the limit: with a 4096 limit and
                    // 4096 bytes held, the next read requests 1 byte, and any arrival makes 4097,
                    // which ends the read.
                    while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length, limit + 1 - (int)memory.Length))) > 0)
                    {
                        if (memory.Length + read > limit)
                        {
                            // An oversized success body throws, while an oversized error body is
                            // simply dropped.
                            if (success) throw new InvalidOperationException("SYNC_RESPONSE_TOO_LARGE");
                            return new SyncHttpResult { StatusCode = statusCode, Body = "", RetryAfterSeconds = retryAfter, RequestId = requestId };
                        }
                        memory.Write(buffer, 0, read);
                    }
                    var bytes = memory.ToArray();
                    var body = Encoding.UTF8.GetString(bytes);
                    // For discovery, imports and status queries an error body becomes one fixed
                    // error code, or empty when it is neither Pro-required, a destination conflict
                    // nor retryable.
                    if (!success && !journalErrors)
                        body = SyncConnectionException.IsProRequired(statusCode, body) ? "{\"error\":{\"code\":\"PRO_REQUIRED\"}}"
                            : SyncConnectionException.IsDestinationConflict(statusCode, body) ? "{\"error\":{\"code\":\"NINJATRADER_DESTINATION_CONFLICT\"}}"
                            : (retryable ? "{\"error\":{\"code\":\"" + SyncConnectionException.RetryCode(body) + "\"}}" : "");
                    return new SyncHttpResult { StatusCode = statusCode, Body = body, RetryAfterSeconds = retryAfter, RequestId = requestId };
                }
            }
            catch (IOException)
            {
                // Read failures rethrow on success but leave a failure response with an empty
                // body.
                if (success) throw;
            }
            catch (WebException)
            {
                if (success) throw;
            }
            return new SyncHttpResult { StatusCode = statusCode, Body = "", RetryAfterSeconds = retryAfter, RequestId = requestId };
        }

        /// <summary>
        /// Accepts whole seconds without sign or spaces, or an HTTP date in the "r" format, and
        /// clamps to 0 to 300. "600" gives 300 and a date 90 seconds ahead gives 90. A past date,
        /// "-5", null or a number too big for long gives 0.
        /// </summary>
        internal static int RetryAfterSeconds(string value, DateTimeOffset now)
        {
            long seconds;
            if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
                return (int)Math.Min(300L, Math.Max(0L, seconds));
            DateTimeOffset retryAt;
            if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out retryAt))
                return (int)Math.Min(300d, Math.Max(0d, Math.Ceiling((retryAt - now).TotalSeconds)));
            return 0;
        }
    }
}
