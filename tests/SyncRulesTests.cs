/*
 * Server-free rules that capture and delivery rest on: endpoint and settings checks, contract metadata,
 * the durable spool, identity mapping, sanitized diagnostics, bracket detection, order
 * snapshots and saved profiles. Each test works in its own temp directory and removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;
using ObriZa.ApiSync.ExportContracts;
using Xunit;

namespace ObriZa.ApiSync.Tests
{
    /// <summary>
    /// Each instance creates its own temp directory in the constructor. Settings() places the spool
    /// under it, and Dispose removes everything.
    /// </summary>
    public sealed class SyncRulesTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SyncRulesTests() { Directory.CreateDirectory(temp); }
        public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

        /// <summary>
        /// Baseline settings that must pass Validate, since the validation test breaks exactly one
        /// field at a time from here. A loopback http origin passes only because AllowLoopbackHttp
        /// is true.
        /// </summary>
        private SyncSettings Settings()
        {
            return new SyncSettings {
                Origin = "http://127.0.0.1:5000", AllowLoopbackHttp = true,
                AccountId = Guid.NewGuid().ToString("D"), ClientInstanceId = Guid.NewGuid().ToString("D"),
                NativeAccountName = "Sim101", Email = "a@b.c", SpoolRoot = Path.Combine(temp, "spool") };
        }

        /// <summary>
        /// Every fill has the same fixed UTC time and fields, so two fills with the same id differ
        /// only in the price passed in.
        /// </summary>
        private static SyncFill Fill(string id, decimal price = 4500.25m)
        {
            return new SyncFill {
                NativeFillId = id, Symbol = "ES 03-27", AssetType = "future", NativeCurrency = "USD", Side = "buy",
                ExecutedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Quantity = 1, NativePrice = price };
        }

        /// <summary>
        /// Orders share the OCO group "oco1" and a fixed UTC time; stop or limit is passed as 0
        /// when the order type does not use it.
        /// </summary>
        private static SyncOrderSnapshot Order(string id, string type, decimal quantity, decimal stop, decimal limit)
        {
            return new SyncOrderSnapshot {
                Account = "Sim101", Symbol = "ES 03-27", OrderId = id, Oco = "oco1", Action = "Sell", OrderType = type,
                OrderState = "Working", Quantity = quantity, StopPrice = stop, LimitPrice = limit,
                ObservedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        }

        [Fact]
        public void EndpointPolicyKeepsHttpsAndOnlyOptedInLoopbackOrigins()
        {
            // A trailing slash is stripped, and https needs no opt-in.
            Assert.Equal("https://journal.example.com", SyncEndpointPolicy.NormalizeOrigin("https://journal.example.com/", false));
            Assert.Equal("http://127.0.0.1:5000", SyncEndpointPolicy.NormalizeOrigin("http://127.0.0.1:5000/", true));
            // RequestUri accepts a full URL and keeps its path.
            Assert.Equal("/api/v2/x", SyncEndpointPolicy.RequestUri("https://journal.example.com/api/v2/x", false).AbsolutePath);
            // Without the loopback opt-in, every http URL is refused, including a loopback one.
            foreach (var url in new[] { "http://127.0.0.1:5000", "http://journal.example.com" })
                Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.RequestUri(url, false));
            // Even with the opt-in, the name localhost, a missing port, port 99999 and port 0 are
            // all refused.
            foreach (var url in new[] { "http://localhost:5000", "http://127.0.0.1", "http://127.0.0.1:99999", "http://127.0.0.1:0" })
                Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.RequestUri(url, true));
            // User info, a query, a fragment or leading whitespace is refused whatever the opt-in.
            foreach (var url in new[] { "https://user:pw@journal.example.com", "https://journal.example.com/?a=1", "https://journal.example.com/#f", " https://journal.example.com" })
                Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.RequestUri(url, true));
            // An origin may not carry a path beyond the trailing slash, for https and for loopback
            // http alike.
            Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.NormalizeOrigin("https://journal.example.com/api", false));
            Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.NormalizeOrigin("http://127.0.0.1:5000/api", true));
        }

        [Fact]
        public void SettingsValidateNormalizesOriginAndRefusesOutOfRangeValues()
        {
            var settings = Settings();
            settings.Origin = "http://127.0.0.1:5000/";
            // Validate rewrites Origin in place, dropping the trailing slash.
            settings.Validate();
            Assert.Equal("http://127.0.0.1:5000", settings.Origin);
            // Each action breaks one rule. Batch size 501 and 0 are refused, as are 100001 events,
            // 3 megabytes, a relative spool root, a blank account name, an email with a line
            // break, a braced account id, Guid.Empty as client instance and loopback http without
            // the opt-in.
            var broken = new List<Action<SyncSettings>> {
                s => s.BatchSize = 501, s => s.BatchSize = 0, s => s.MaximumEvents = 100001, s => s.MaximumMegabytes = 3,
                s => s.SpoolRoot = "relative", s => s.NativeAccountName = " ", s => s.Email = "a\nb",
                s => s.AccountId = "{" + s.AccountId + "}", s => s.ClientInstanceId = Guid.Empty.ToString("D"),
                s => s.AllowLoopbackHttp = false };
            foreach (var breakIt in broken)
            {
                // A fresh baseline for each action ensures only the one broken rule can cause the
                // throw.
                var s = Settings(); breakIt(s);
                Assert.Throws<InvalidOperationException>(() => s.Validate());
            }
        }

        [Fact]
        public void ContractInfoCapturesSixFieldsAndValidatesCopies()
        {
            // A USD future held in a euro-denominated account, so the instrument and account
            // currency fields must differ.
            var master = new MasterInstrument { Name = "ES", InstrumentType = InstrumentType.Future, Currency = Currency.UsDollar, PointValue = 50, TickSize = 0.25 };
            var account = new Account { Denomination = Currency.Euro, Connection = new Connection { Options = new ConnectOptions { Name = "Sim" } } };
            // Capture yields exactly six string values. Numbers become plain strings, currencies
            // become ISO codes, and provider is the options' type name rather than their Name
            // "Sim".
            var captured = NinjaTraderContractInfo.Capture(master, account);
            Assert.Equal(new Dictionary<string, object> {
                { "instrument_type", "future" }, { "instrument_currency", "USD" }, { "account_currency", "EUR" },
                { "point_value", "50" }, { "tick_size", "0.25" }, { "provider", "ConnectOptions" } }, captured);

            // The indexer initializer overrides point_value on a copy of the captured fields.
            var received = new Dictionary<string, object>(captured) { ["point_value"] = "1.50" };
            var copy = NinjaTraderContractInfo.ValidateAndCopy(received, "future", "USD");
            // ValidateAndCopy normalizes numbers, so "1.50" becomes "1.5", and it returns a new
            // dictionary rather than the one passed in.
            Assert.Equal("1.5", copy["point_value"]);
            Assert.NotSame(received, copy);
            // An instrument type or currency that does not match the expected one is refused, as
            // are an extra key and a zero tick size.
            Assert.Throws<InvalidOperationException>(() => NinjaTraderContractInfo.ValidateAndCopy(captured, "stock", "USD"));
            Assert.Throws<InvalidOperationException>(() => NinjaTraderContractInfo.ValidateAndCopy(captured, "future", "EUR"));
            Assert.Throws<InvalidOperationException>(() => NinjaTraderContractInfo.ValidateAndCopy(new Dictionary<string, object>(captured) { ["extra"] = "x" }, "future", "USD"));
            Assert.Throws<InvalidOperationException>(() => NinjaTraderContractInfo.ValidateAndCopy(new Dictionary<string, object>(captured) { ["tick_size"] = "0" }, "future", "USD"));

            // CurrencyCode accepts both an enum-style name and an ISO code, and refuses an unknown
            // currency.
            Assert.Equal("USD", NinjaTraderContractInfo.CurrencyCode("UsDollar"));
            Assert.Equal("EUR", NinjaTraderContractInfo.CurrencyCode("EUR"));
            Assert.Throws<InvalidOperationException>(() => NinjaTraderContractInfo.CurrencyCode("Bitcoin"));
        }

        [Fact]
        public void SpoolCaptureIsIdempotentAndRefusesChangedEconomics()
        {
            using (var spool = new SyncSpool(Settings()))
            {
                // Capture returns the sequence number: a new id takes the next number, and a
                // repeated id returns its original number.
                Assert.Equal(1, spool.Capture(Fill("1")));
                Assert.Equal(2, spool.Capture(Fill("2")));
                Assert.Equal(1, spool.Capture(Fill("1")));
                // 4500.250m equals 4500.25m as a decimal, so this repeat is accepted; a different
                // price under the same id is refused.
                Assert.Equal(1, spool.Capture(Fill("1", 4500.250m)));
                Assert.Throws<InvalidOperationException>(() => spool.Capture(Fill("1", 4500.5m)));
                // The refused capture used no sequence number, so fill "3" gets 3.
                Assert.Equal(3, spool.Capture(Fill("3")));
                // Captured fills are listed in sequence order.
                Assert.Equal(new[] { "1", "2", "3" }, spool.CapturedFills().Select(f => f.NativeFillId));
            }
        }

        [Fact]
        public void SpoolFreezesBatchesAndKeepsHistoryAcrossReopen()
        {
            var settings = Settings();
            string key;
            using (var spool = new SyncSpool(settings))
            {
                spool.Capture(Fill("1")); spool.Capture(Fill("2"));
                // NextBatch freezes the unsent fills into a batch with its own key and request
                // bytes.
                var batch = spool.NextBatch();
                key = batch.Key;
                var body = spool.RequestBytes(batch);
                Assert.Equal(new long[] { 1, 2 }, batch.Sequences);
                // Fill "3" arrives after the freeze and is not added. Until a status is recorded,
                // NextBatch returns the same key, sequences and bytes.
                spool.Capture(Fill("3"));
                var again = spool.NextBatch();
                Assert.Equal(key, again.Key);
                Assert.Equal(new long[] { 1, 2 }, again.Sequences);
                Assert.Equal(body, spool.RequestBytes(again));
                Assert.False(spool.IsFillApplied("1"));
                // Recording "applied" without the fourth argument throws. With it, the batch's
                // fills are marked applied, while fill "3" stays unapplied.
                Assert.Throws<InvalidOperationException>(() => spool.RecordStatus(batch, Guid.NewGuid().ToString("D"), "applied"));
                spool.RecordStatus(batch, Guid.NewGuid().ToString("D"), "applied", 7);
                Assert.True(spool.IsFillApplied("1"));
                Assert.False(spool.IsFillApplied("3"));
            }
            // After reopening, applied state persists and numbering continues at 4. The next batch
            // has a new key and covers the unsent fills 3 and 4.
            using (var reopened = new SyncSpool(settings))
            {
                Assert.True(reopened.IsFillApplied("2"));
                Assert.Equal(4, reopened.Capture(Fill("4")));
                var next = reopened.NextBatch();
                Assert.NotEqual(key, next.Key);
                Assert.Equal(new long[] { 3, 4 }, next.Sequences);
            }
        }

        [Fact]
        public void SpoolRefusesTamperedEventsAndASecondOpenWriter()
        {
            var settings = Settings();
            string root;
            using (var spool = new SyncSpool(settings))
            {
                root = spool.Root;
                spool.Capture(Fill("1"));
                // Opening a second spool on the same settings while the first is open fails with
                // an IOException. Dispose inside the lambda closes the spool if construction ever
                // succeeded.
                Assert.ThrowsAny<IOException>(() => new SyncSpool(settings).Dispose());
                // Another client instance on the same account and root is refused as well.
                var other = Settings();
                other.SpoolRoot = settings.SpoolRoot; other.AccountId = settings.AccountId;
                Assert.ThrowsAny<IOException>(() => new SyncSpool(other).Dispose());
                // The same client instance with another native account is also refused while the
                // first spool is open.
                var sameInstance = Settings();
                sameInstance.SpoolRoot = settings.SpoolRoot; sameInstance.ClientInstanceId = settings.ClientInstanceId; sameInstance.NativeAccountName = "Sim102";
                Assert.ThrowsAny<IOException>(() => new SyncSpool(sameInstance).Dispose());
            }
            // Event files are named by the sequence number padded with zeros to 20 digits, under
            // the events folder.
            var eventFile = Path.Combine(root, "events", "00000000000000000001.json");
            // Editing the price in a stored event makes the next open throw, so stored events are
            // checked when the spool opens.
            File.WriteAllText(eventFile, File.ReadAllText(eventFile, Encoding.UTF8).Replace("4500.25", "4500.26"), Encoding.UTF8);
            Assert.Throws<InvalidOperationException>(() => new SyncSpool(settings).Dispose());
        }

        [Fact]
        public void IdentityResolveIsStableAndRefusesASecondNativeAccount()
        {
            var root = Path.Combine(temp, "identity");
            var accountId = Guid.NewGuid().ToString("D");
            // Resolve returns a canonical UUID that stays the same for the same origin, email,
            // native account and account id.
            var first = SyncIdentity.Resolve(root, "https://journal.example.com", "A@b.c", "Sim101", accountId);
            Assert.Equal(first, SyncIdentity.CanonicalUuid(first));
            Assert.Equal(first, SyncIdentity.Resolve(root, "https://journal.example.com", " a@b.c ", "Sim101", accountId));
            // A different account id gives a different identity.
            Assert.NotEqual(first, SyncIdentity.Resolve(root, "https://journal.example.com", "a@b.c", "Sim101", Guid.NewGuid().ToString("D")));
            // A second native account for an email and account already recorded under this root is
            // refused with the conflict code.
            var conflict = Assert.Throws<SyncConnectionException>(() => SyncIdentity.Resolve(root, "https://journal.example.com", "a@b.c", "Sim102", accountId));
            Assert.Equal("NINJATRADER_DESTINATION_CONFLICT", conflict.Code);
        }

        [Fact]
        public void DiagnosticsSanitizeKeepsOnlyWhitelistedFields()
        {
            // The event words are joined with an underscore, only known keys are kept, and
            // "secret" is dropped.
            Assert.Equal("event=SYNC_RETRY attempt=3 stage=submit http=503 code=RATE_LIMITED retry_ms=2000",
                SyncDiagnostics.Sanitize("SYNC RETRY attempt=3 stage=submit http=503 code=RATE_LIMITED retry_ms=2000 secret=abc"));
            // Without a recognised event, the whole line collapses to event=OMITTED.
            Assert.Equal("event=OMITTED", SyncDiagnostics.Sanitize("token=abc user@example.com failed"));
            // A code value that does not fit the expected form is replaced by OMITTED.
            Assert.Equal("event=SYNC_RETRY code=OMITTED", SyncDiagnostics.Sanitize("SYNC RETRY code=my-password"));
            // Only the first line is kept, so text after a line break cannot reach the log.
            Assert.Equal("event=SYNC_RETRY attempt=1", SyncDiagnostics.Sanitize("SYNC RETRY attempt=1\r\nSYNC STOPPED secret=abc"));
            // A URL is reduced to its last path segment as route, and its query is dropped.
            Assert.Equal("event=SYNC_RETRY stage=submit route=execution-batches",
                SyncDiagnostics.Sanitize("SYNC RETRY stage=submit https://journal.example.com/api/v2/journal/execution-batches?key=abc"));
        }

        [Fact]
        public void DiagnosticsWriteAppendsRotatesAndReportsFailure()
        {
            var folder = Path.Combine(temp, "logs");
            // After rotation exactly two files remain, which matches the last argument.
            var log = new SyncDiagnostics(folder, 100, 2);
            // Write returns true on success. A malformed session value is written as
            // session=omitted, while 32 hex characters are kept.
            Assert.True(log.Write("SYNC RETRY attempt=1 secret=abc", "not-a-session"));
            Assert.True(log.Write("SYNC RETRY attempt=2", new string('a', 32)));
            var firstFile = log.FilePath;
            var lines = File.ReadAllLines(firstFile);
            Assert.Equal(2, lines.Length);
            // Each line carries a level field, warning here, ahead of the session and event
            // fields.
            Assert.Contains("level=warning", lines[0]);
            Assert.Contains("session=omitted event=SYNC_RETRY attempt=1", lines[0]);
            Assert.DoesNotContain("secret", lines[0]);
            Assert.EndsWith("session=" + new string('a', 32) + " event=SYNC_RETRY attempt=2", lines[1]);
            // An empty FailureStatus means no write has failed.
            Assert.Equal("", log.FailureStatus);

            // 120 writes push the log past one file, so it rotates to a new path.
            for (var i = 0; i < 120; i++) Assert.True(log.Write("SYNC RETRY attempt=" + i, null));
            var files = Directory.GetFiles(folder);
            // Only two files are kept, each between 1 and 4096 bytes, yet together they exceed
            // 4096. Older files are removed while the current file ends with the last write.
            Assert.Equal(2, files.Length);
            Assert.NotEqual(firstFile, log.FilePath);
            Assert.All(files, f => Assert.InRange(new FileInfo(f).Length, 1, 4096));
            Assert.True(files.Sum(f => new FileInfo(f).Length) > 4096);
            Assert.EndsWith("attempt=119", File.ReadAllLines(log.FilePath).Last());

            // With a relative folder, Write returns false instead of throwing and FailureStatus
            // takes the WriteFailure value.
            var relative = new SyncDiagnostics("logs", 4096, 2);
            Assert.False(relative.Write("SYNC RETRY attempt=1", null));
            Assert.Equal(SyncDiagnostics.WriteFailure, relative.FailureStatus);
        }

        /// <summary>
        /// Two buy fills and a confirmed position of 2 make the tracker long 2; repeating fill "f2"
        /// is not counted again.
        /// </summary>
        private static SyncBracketTracker LongTwoWith(SyncOrderSnapshot stop, SyncOrderSnapshot target)
        {
            var tracker = new SyncBracketTracker();
            Assert.True(tracker.ObserveFill(Fill("f1")));
            Assert.True(tracker.ObserveFill(Fill("f2")));
            Assert.False(tracker.ObserveFill(Fill("f2")));
            tracker.ConfirmPosition("ES 03-27", 2);
            tracker.ObserveOrder("stop", stop);
            tracker.ObserveOrder("target", target);
            return tracker;
        }

        [Fact]
        public void BracketCandidatePublishesOnceUntilAPriceMoves()
        {
            var stop = Order("s1", "StopMarket", 2, 4490, 0);
            var tracker = LongTwoWith(stop, Order("t1", "Limit", 2, 0, 4520));
            // The candidate uses the latest fill, the OCO group, and the stop and target prices
            // from the observed orders.
            var candidate = tracker.Candidate("ES 03-27");
            Assert.NotNull(candidate);
            Assert.Equal("f2", candidate.FillId);
            Assert.Equal("oco1", candidate.Group);
            Assert.Equal(4490m, candidate.StopLoss);
            Assert.Equal(4520m, candidate.ProfitTarget);
            Assert.True(tracker.NeedsPublish(candidate));
            // Once published, an identical candidate no longer needs publishing.
            tracker.Published(candidate);
            Assert.False(tracker.NeedsPublish(tracker.Candidate("ES 03-27")));
            // Changing the snapshot alone does not count; the new price only matters after
            // ObserveOrder is called again.
            stop.StopPrice = 4495;
            Assert.False(tracker.NeedsPublish(tracker.Candidate("ES 03-27")));
            tracker.ObserveOrder("stop", stop);
            Assert.True(tracker.NeedsPublish(tracker.Candidate("ES 03-27")));
        }

        [Fact]
        public void BracketCandidateRefusesWrongSideOrUncoveredSize()
        {
            // A stop at 4530 sits above the long entry at 4500.25, so it is the wrong side and no
            // candidate is given.
            Assert.Null(LongTwoWith(Order("s1", "StopMarket", 2, 4530, 0), Order("t1", "Limit", 2, 0, 4520)).Candidate("ES 03-27"));
            // Orders for 1 do not cover the 2 filled contracts, so no candidate is given.
            Assert.Null(LongTwoWith(Order("s1", "StopMarket", 1, 4490, 0), Order("t1", "Limit", 1, 0, 4520)).Candidate("ES 03-27"));
            var unconfirmed = LongTwoWith(Order("s1", "StopMarket", 2, 4490, 0), Order("t1", "Limit", 2, 0, 4520));
            // Confirming only 1 while the fills add up to 2 also yields no candidate.
            unconfirmed.ConfirmPosition("ES 03-27", 1);
            Assert.Null(unconfirmed.Candidate("ES 03-27"));
        }

        [Fact]
        public void OrderSnapshotNoteAndFingerprintFollowTheFields()
        {
            var order = Order("s1", "StopMarket", 2, 4490.50m, 0);
            var note = order.ToNote();
            // The note shows the time in round-trip UTC format and prices without trailing zeros,
            // and writes "(not supplied)" for a missing name.
            foreach (var part in new[] { "Observed UTC: 2026-01-02T03:04:05.0000000Z", "Account: Sim101", "Instrument: ES 03-27", "Order ID: s1",
                "Action / type / state: Sell / StopMarket / Working", "Quantity / filled: 2 / 0", "Stop price: 4490.5", "OCO: oco1", "Name: (not supplied)" })
                Assert.Contains(part, note);

            // The fingerprint is 64 lowercase hex digits.
            var fingerprint = order.Fingerprint();
            Assert.Matches("^[0-9a-f]{64}$", fingerprint);
            // The fingerprint ignores observation time and trailing zeros, but changes when a
            // price changes.
            var later = Order("s1", "StopMarket", 2, 4490.5m, 0);
            later.ObservedAtUtc = later.ObservedAtUtc.AddMinutes(5);
            Assert.Equal(fingerprint, later.Fingerprint());
            Assert.NotEqual(fingerprint, Order("s1", "StopMarket", 2, 4491m, 0).Fingerprint());

            // A blank action makes ToNote throw, and a Local time makes Fingerprint throw.
            var blank = Order("s1", "StopMarket", 2, 4490m, 0); blank.Action = " ";
            Assert.Throws<InvalidOperationException>(() => blank.ToNote());
            var local = Order("s1", "StopMarket", 2, 4490m, 0); local.ObservedAtUtc = DateTime.SpecifyKind(local.ObservedAtUtc, DateTimeKind.Local);
            Assert.Throws<InvalidOperationException>(() => local.Fingerprint());
        }

        [Fact]
        public void ProfileStoreSavesProtectedPausesOnlyCurrentAndForgets()
        {
            var folder = Path.Combine(temp, "profiles");
            var id = Guid.NewGuid().ToString("D");
            var origin = "https://journal.example.com";
            // A factory, so each call yields a fresh profile with equal values.
            Func<SyncSavedProfile> profile = () => new SyncSavedProfile {
                Origin = origin, Email = "a@b.c", Secret = "s3cret-token-value", NativeAccount = "Sim101",
                DestinationId = "dest-1", DestinationLabel = "Main", AutoResume = true };
            SyncProfileStore.Save(id, profile(), folder);
            var loaded = SyncProfileStore.Load(id, origin, folder);
            Assert.Equal(new object[] { origin, "a@b.c", "s3cret-token-value", "Sim101", "dest-1", "Main", true },
                new object[] { loaded.Origin, loaded.Email, loaded.Secret, loaded.NativeAccount, loaded.DestinationId, loaded.DestinationLabel, loaded.AutoResume });
            // One file holds the profile, and the secret does not appear in it as plain UTF-8
            // text.
            var file = Directory.GetFiles(folder).Single();
            Assert.DoesNotContain("s3cret-token-value", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
            // Loading with another origin returns null.
            Assert.Null(SyncProfileStore.Load(id, "https://other.example.com", folder));

            // PauseIfCurrent turns off AutoResume only when the stored profile matches the one
            // passed in.
            Assert.True(SyncProfileStore.PauseIfCurrent(id, profile(), folder));
            Assert.False(SyncProfileStore.Load(id, origin, folder).AutoResume);

            // After a rotated secret is saved, the old profile no longer matches, so nothing is
            // paused.
            var rotated = profile(); rotated.Secret = "rotated";
            SyncProfileStore.Save(id, rotated, folder);
            Assert.False(SyncProfileStore.PauseIfCurrent(id, profile(), folder));
            Assert.True(SyncProfileStore.Load(id, origin, folder).AutoResume);

            // After Forget, Load returns null and pausing reports false.
            SyncProfileStore.Forget(id, folder);
            Assert.Null(SyncProfileStore.Load(id, origin, folder));
            Assert.False(SyncProfileStore.PauseIfCurrent(id, profile(), folder));
        }
    }
}
