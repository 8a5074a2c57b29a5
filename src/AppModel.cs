/*
 * Checks and normalizes the settings for sending fills before any syncing starts.
 * SyncEndpointPolicy vets URLs, and SyncSettings.Validate rewrites Origin, AccountId and
 * ClientInstanceId in place and range-checks the other fields. The remaining classes are plain
 * records for fills, queued events and batches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObriZa.ApiSync {
    public static class SyncEndpointPolicy {
        public static Uri RequestUri(string url, bool allowLoopbackHttp) {
            // These checks run on the raw string, because Uri parsing could normalize such
            // characters away before they were seen.
            if (string.IsNullOrEmpty(url) || url.Any(char.IsControl) || url != url.Trim() || url.Contains("\\") || url.Contains("?") || url.Contains("#")) throw new InvalidOperationException("Sync URL must not contain credentials, query, fragment or ambiguous syntax.");
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.UserInfo != "") throw new InvalidOperationException("Sync URL must not contain credentials, query, fragment or ambiguous syntax.");
            if (uri.Scheme == "https") return uri;
            var match = Regex.Match(url, @"^http://127\.0\.0\.1:([1-9][0-9]{0,4})(/[^?#\\]*)?\z");
            int port;
            // The pattern allows up to five digits, so "99999" matches it and is caught here by
            // the range check; the parsed scheme, host and port must also agree with the raw text.
            if (!allowLoopbackHttp || !match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535 || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.Port != port) throw new InvalidOperationException("HTTPS is required; explicit development opt-in permits only http://127.0.0.1:<port>.");
            return uri;
        }

        public static string NormalizeOrigin(string origin, bool allowLoopbackHttp) {
            var uri = RequestUri(origin, allowLoopbackHttp);
            // An origin may have no path; for loopback only an optional trailing slash is
            // accepted.
            if (uri.AbsolutePath != "/" || (uri.Scheme == "http" && !Regex.IsMatch(origin, @"^http://127\.0\.0\.1:[1-9][0-9]{0,4}/?\z"))) throw new InvalidOperationException("Configure an origin only, without an API path.");
            return uri.Scheme == "http" ? "http://127.0.0.1:" + uri.Port.ToString(CultureInfo.InvariantCulture) : uri.GetLeftPart(UriPartial.Authority);
        }
    }

    public sealed class SyncSettings {
        public string Origin;
        public string AccountId;
        public string ClientInstanceId;
        public string NativeAccountName;
        public string Email;
        public string SpoolRoot;
        public int MaximumEvents = 10000;
        public int MaximumMegabytes = 128;
        public int BatchSize = 100;
        public bool AllowLoopbackHttp;
        /// <summary>
        /// Validate overwrites fields with their normalized forms, so the fields should be read
        /// only after it succeeds; any failure throws one code that does not name the field.
        /// </summary>
        public void Validate() {
            Origin = SyncEndpointPolicy.NormalizeOrigin(Origin, AllowLoopbackHttp);
            AccountId = SyncIdentity.CanonicalUuid(AccountId);
            ClientInstanceId = SyncIdentity.CanonicalUuid(ClientInstanceId);
            // Accepted ranges are 1–100000 events, 4–1024 megabytes and batches of 1–500.
            if (string.IsNullOrWhiteSpace(NativeAccountName) || NativeAccountName.Length > 256 || NativeAccountName.Any(char.IsControl) || string.IsNullOrWhiteSpace(Email) || Email.Length > 254 || Email.Any(char.IsControl) || string.IsNullOrWhiteSpace(SpoolRoot) || !Path.IsPathRooted(SpoolRoot) || MaximumEvents < 1 || MaximumEvents > 100000 || MaximumMegabytes < 4 || MaximumMegabytes > 1024 || BatchSize < 1 || BatchSize > 500) throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        }
    }
    public sealed class SyncFill {
        public string NativeFillId, Symbol, AssetType, NativeCurrency, Side;
        public DateTime ExecutedAtUtc;
        public decimal Quantity, NativePrice, BaseCommission, BaseFees;
        public Dictionary<string, object> BrokerMetadata;
    }
    public sealed class SyncEventRecord { public long Sequence; public string NativeFillId, PayloadHash; public Dictionary<string, object> Event; }
    public sealed class SyncBatchRecord { public string Key, RequestHash, OperationId, Status; public long[] Sequences; public long? DataVersion; }
}
