/*
 * End-to-end tests: the sync classes joined as ObriZaApiSync joins them (QueueConnection, the
 * fill and journal callbacks, TryQueueBracketLocked) against the journal API stand-in on
 * 127.0.0.1, reached through the indicator's own origin setting with AllowLoopbackHttp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JournalApi.Stub;
using Xunit;

namespace ObriZa.ApiSync.Tests
{
    /// <summary>Test-only billing: the stand-in with the named users' PRO subscription active.</summary>
    sealed class PaidJournalApiServer : JournalApiServer
    {
        /// <summary>
        /// Emails whose subscription counts as active. IsPaid checks membership in this set, so any
        /// other registered user is unpaid, which is how the free user in the account-loading test
        /// gets PRO_REQUIRED.
        /// </summary>
        readonly HashSet<string> paid;
        public PaidJournalApiServer(int port, int requestsPerSecond, params string[] paidEmails) : base(port, requestsPerSecond) { paid = new HashSet<string>(paidEmails); }
        protected override bool IsPaid(string email) { return paid.Contains(email); }
    }

    /// <summary>
    /// One paid user with one journal account on a fresh stand-in, and the chart's side: spool
    /// root, spool, journal and both senders, opened the way a Start sync opens them.
    /// </summary>
    sealed class SyncHarness : IDisposable
    {
        /// <summary>
        /// Values shared by the harness and the tests: every fill uses Symbol, and Native is the
        /// chart-side account name used for identity and for order snapshots.
        /// </summary>
        public const string Email = "trader@example.test", Secret = "s3cret-value", Native = "Sim101", Symbol = "ES 03-27";
        public readonly JournalApiServer Server;
        /// <summary>
        /// Each harness gets its own temporary directory, so tests never share spool or identity
        /// state. Dispose removes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "obriza-e2e-" + Guid.NewGuid().ToString("N"));
        public readonly string AccountId;
        /// <summary>
        /// The senders report lines here from their own threads while the test reads them, so every
        /// access locks the list.
        /// </summary>
        public readonly List<string> Reports = new List<string>();
        public SyncSpool Spool; public SyncJournal Journal; public SyncSender Sender; public SyncJournalSender JournalSender;

        /// <summary>
        /// The default rate is high enough that no request is throttled. Tests that need HTTP 429
        /// pass a small rate (3 or 2).
        /// </summary>
        public SyncHarness(int requestsPerSecond = 100000)
        {
            // The server is started before the user and account are registered. The returned
            // AccountId is later used to pick the destination out of the fetched directory.
            Server = new PaidJournalApiServer(JournalApiServer.FreePort(), requestsPerSecond, Email);
            Server.Start();
            Server.AddUser(Email, Secret);
            AccountId = Server.AddAccount(Email, "Main");
        }

        public string Origin { get { return SyncEndpointPolicy.NormalizeOrigin(Server.Origin, true); } }

        /// <summary>
        /// QueueConnection(true): discovery, mapping, spool, journal and both senders; the fill
        /// sender starts as FinishStart starts it, the journal sender is pumped by the test.
        /// </summary>
        public void Start(int batchSize = 100)
        {
            // Discovery runs before any client identity exists, so this transport gets null for
            // the identity and the account id.
            var directory = SyncAccountDirectory.Fetch(new SyncBasicTransport(Origin, true, Email, Secret, null, null));
            var selected = directory.Accounts.Single(a => a.AccountId == AccountId);
            // The identity depends on Root. Deleting Root, as the destination-conflict test does,
            // makes the next Start a new client instance for the same journal account.
            string identity = SyncIdentity.Resolve(Root, Origin, Email, Native, selected.AccountId);
            // BatchSize is passed through so tests can force small batches: 2 splits three fills,
            // and 1 sends one fill per request.
            Spool = new SyncSpool(new SyncSettings { Origin = Origin, AllowLoopbackHttp = true, Email = Email, AccountId = selected.AccountId,
                ClientInstanceId = identity, NativeAccountName = Native, SpoolRoot = Root, BatchSize = batchSize });
            Journal = new SyncJournal(Spool.Root, 16);
            // The journal sender is built but not started. Tests drive it through PumpOnce or
            // Pump, so each delivery pass happens at a known point.
            JournalSender = new SyncJournalSender(Journal, Spool, new SyncBasicTransport(Origin, true, Email, Secret, identity, selected.AccountId), Report, null);
            // Only the fill sender runs in the background, so WaitFor is needed before asserting
            // on applied fills.
            Sender = new SyncSender(Spool, new SyncBasicTransport(Origin, true, Email, Secret, identity, selected.AccountId), Report, null);
            Sender.Start();
        }

        /// <summary>
        /// Fill 1 (buy 1 at 4500) is applied on the server before returning. Journal entries aimed
        /// at fill 1 can then be delivered; the journal test shows they stay pending until it is.
        /// </summary>
        public void StartWithAppliedFill()
        {
            Start();
            Fill("1", "buy", 1, 4500m);
            WaitFor(() => Spool.IsFillApplied("1"));
        }

        /// <summary>
        /// Given to both senders as their report callback, so Reported sees retry, stop, rejection
        /// and journal lines from either one.
        /// </summary>
        void Report(string line) { lock (Reports) Reports.Add(line); }
        /// <summary>
        /// Ordinal prefix match, so assertions can name the start of a line without its varying
        /// tail.
        /// </summary>
        public bool Reported(string prefix) { lock (Reports) return Reports.Any(r => r.StartsWith(prefix, StringComparison.Ordinal)); }

        public long Fill(string id, string side, decimal quantity, decimal price)
        {
            // The execution time is a fixed UTC base plus id seconds, so the id must parse as a
            // long. Recapturing the same id with the same values gives an identical fill, which
            // the restart test relies on to get its old sequence back. Capture returns the fill's
            // sequence number.
            return Spool.Capture(new SyncFill { NativeFillId = id, Symbol = Symbol, AssetType = "future", NativeCurrency = "USD", Side = side,
                ExecutedAtUtc = new DateTime(2026, 12, 1, 14, 30, 0, DateTimeKind.Utc).AddSeconds(long.Parse(id)), Quantity = quantity, NativePrice = price });
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 50 ms. If the condition is still false once the deadline has passed, it
            // throws TimeoutException; the default allows 20 seconds and the retry test passes 40.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) { if (DateTime.UtcNow > until) throw new TimeoutException(); Thread.Sleep(50); }
        }

        /// <summary>
        /// Runs the journal sender's passes until nothing is pending or the pass budget ends.
        /// </summary>
        public void Pump(int passes = 12)
        {
            // The loop stops early once nothing is pending. Entries a deferred route holds back
            // can still be pending when the 12 passes run out.
            for (int i = 0; i < passes && Journal.PendingDeliveries().Length != 0; i++) JournalSender.PumpOnce();
        }

        /// <summary>
        /// Single throws unless exactly one trade on the account lists the fill id.
        /// </summary>
        public Trade TradeOf(string fillId) { return Server.Trades(AccountId).Single(t => t.ExecutionIds.Contains(fillId)); }

        /// <summary>
        /// StopSync: both senders stopped and joined, then the spool released.
        /// </summary>
        public void Pause()
        {
            // The senders were built on the spool, so they are disposed before it. Clearing the
            // fields lets Start run again, and makes the later Pause inside Dispose do nothing.
            if (Sender != null) Sender.Dispose();
            if (JournalSender != null) JournalSender.Dispose();
            if (Spool != null) Spool.Dispose();
            Sender = null; JournalSender = null; Spool = null; Journal = null;
        }

        public void Dispose()
        {
            Pause();
            Server.Dispose();
            // DirectoryNotFoundException derives from IOException, so a root that is already gone
            // or still locked does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class EndToEndTests
    {
        /// <summary>
        /// A fixed byte array. The screenshot test expects the trade's stored image to equal it
        /// byte for byte.
        /// </summary>
        static readonly byte[] Png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 73, 72, 68, 82, 1, 2, 3 };

        /// <summary>
        /// Assert.Throws requires exactly SyncConnectionException, not a subclass, and the helper
        /// returns the error code for comparison.
        /// </summary>
        static string Code(Action action) { return Assert.Throws<SyncConnectionException>(action).Code; }

        /// <summary>
        /// Only the second user is paid. The free user, a wrong secret and a stopped server each
        /// yield a different error code.
        /// </summary>
        [Fact]
        public void LoadAccounts_ChecksProSubscriptionCredentialsAndLabelsDestinations()
        {
            using (var server = new PaidJournalApiServer(JournalApiServer.FreePort(), 100000, "pro@example.test"))
            {
                server.Start();
                server.AddUser("free@example.test", "secret-1"); server.AddAccount("free@example.test", "Main");
                server.AddUser("pro@example.test", "secret-2");
                // Two accounts share the name Main, so the expected labels number them "Main (1)"
                // and "Main (2)", while the unique "Swing" stays as it is.
                server.AddAccount("pro@example.test", "Main"); server.AddAccount("pro@example.test", "Main"); server.AddAccount("pro@example.test", "Swing");
                // The trailing slash is added so the test checks that normalizing it still gives a
                // usable origin.
                string origin = SyncEndpointPolicy.NormalizeOrigin(server.Origin + "/", true);
                Assert.Equal("PRO_REQUIRED", Code(() => SyncAccountDirectory.Fetch(new SyncBasicTransport(origin, true, "free@example.test", "secret-1", null, null))));
                Assert.Equal("NOT_AUTHORIZED", Code(() => SyncAccountDirectory.Fetch(new SyncBasicTransport(origin, true, "pro@example.test", "wrong", null, null))));
                var directory = SyncAccountDirectory.Fetch(new SyncBasicTransport(origin, true, "pro@example.test", "secret-2", null, null));
                Assert.Equal(new[] { "Main (1)", "Main (2)", "Swing" }, directory.Accounts.Select(a => a.Label));
                Assert.Equal(new[] { "stock", "future" }, directory.SupportedAssetTypes);
                server.Stop();
                Assert.Equal("CONNECTION_UNAVAILABLE", Code(() => SyncAccountDirectory.Fetch(new SyncBasicTransport(origin, true, "pro@example.test", "secret-2", null, null))));
            }
        }

        /// <summary>
        /// Sequences persist across a pause because the restart keeps the same Root, and therefore
        /// the same identity and spool.
        /// </summary>
        [Fact]
        public void StartSync_DeliversFillsAndContinuesSequencesAfterPause()
        {
            using (var sync = new SyncHarness())
            {
                // With a batch size of 2, the three fills need at least two submits.
                sync.Start(batchSize: 2);
                Assert.Equal(1, sync.Fill("1", "buy", 2, 4500.25m));
                sync.Fill("2", "sell", 1, 4501m); sync.Fill("3", "sell", 1, 4502m);
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("3"));
                Assert.True(sync.Reported("SYNC RECEIPT records="));
                // An empty RetryStatus means no retry is pending after a clean delivery.
                Assert.Equal("", sync.Sender.RetryStatus);
                sync.Pause();
                sync.Start();
                // History recovery replays a captured fill under its permanent id: same sequence.
                Assert.Equal(2, sync.Fill("2", "sell", 1, 4501m));
                // A new fill after the restart gets 4. The sequence continues from 3 rather than
                // restarting, while the replayed fill 2 kept 2.
                Assert.Equal(4, sync.Fill("4", "buy", 1, 4499m));
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("4"));
                Assert.Equal(new[] { "1", "2", "3", "4" }, sync.Server.AppliedExecutionIds(sync.AccountId));
            }
        }

        /// <summary>
        /// The server is stopped before the first fill, then restarted and flooded. Both failures
        /// are expected to end in retries rather than a stop.
        /// </summary>
        [Fact]
        public void Delivery_RetriesWhileServerUnreachableOrRateLimited_ThenRecovers()
        {
            using (var sync = new SyncHarness(requestsPerSecond: 3))
            {
                sync.Start(batchSize: 1);
                sync.Server.Stop();
                sync.Fill("1", "buy", 1, 100m);
                SyncHarness.WaitFor(() => sync.Sender.RetryStatus.StartsWith("SYNC RETRY attempt=", StringComparison.Ordinal));
                // http=0 marks a submit that got no HTTP response at all, because the server was
                // down.
                Assert.Contains("stage=submit http=0", sync.Sender.RetryStatus);
                Assert.False(sync.Spool.IsFillApplied("1"));
                sync.Server.Start();
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("1"));
                // With a batch size of 1, these seven fills mean seven submits against a limit of
                // 3 per second, which should produce at least one 429 retry.
                for (int i = 2; i <= 8; i++) sync.Fill(i.ToString(), "buy", 1, 100m);
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("8"), 40);
                Assert.True(sync.Reported("SYNC RETRY attempt=1 stage=submit http=429 code=RATE_LIMITED"));
                // Once every fill is applied, the retry state is cleared.
                Assert.Equal("", sync.Sender.RetryStatus);
            }
        }

        [Fact]
        public void Delivery_StopsWhenServerRejectsImport()
        {
            using (var sync = new SyncHarness())
            {
                sync.StartWithAppliedFill();
                // The spool of this client instance is lost, and fill 1 comes back with other
                // economics under sequence 1, which the server already applied.
                string instance = sync.Spool.ClientInstanceId;
                sync.Pause();
                // Only this instance's folder is removed, so the next Start is expected to resolve
                // the same instance id and reuse sequence 1.
                Directory.Delete(Path.Combine(sync.Root, instance), true);
                sync.Start();
                // Same fill id and sequence as before, but the price is 101 instead of 4500. The
                // test expects the server to reject the import and the sender to stop rather than
                // retry.
                sync.Fill("1", "buy", 1, 101m);
                SyncHarness.WaitFor(() => sync.Reported("SYNC STOPPED"));
                Assert.True(sync.Reported("SYNC STOPPED status=rejected operation_id="));
                Assert.False(sync.Spool.IsFillApplied("1"));
            }
        }

        [Fact]
        public void Delivery_KeepsTheBatchWhenAnotherClientInstanceOwnsTheAccount()
        {
            using (var sync = new SyncHarness())
            {
                sync.StartWithAppliedFill();
                // A new spool root means a new client instance for the same journal account.
                sync.Pause();
                // The whole root is removed, so the next Start gets a new client instance for the
                // same journal account.
                Directory.Delete(sync.Root, true);
                sync.Start();
                sync.Fill("2", "sell", 1, 4501m);
                SyncHarness.WaitFor(() => sync.Reported("SYNC HTTP REJECTED"));
                // The test expects HTTP 409 with the batch kept (retained_batch=true), and fill 2
                // left unapplied.
                Assert.True(sync.Reported("SYNC HTTP REJECTED stage=submit http=409 code=NINJATRADER_DESTINATION_CONFLICT retained_batch=true"));
                Assert.False(sync.Spool.IsFillApplied("2"));
            }
        }

        [Fact]
        public void Journal_DeliversNoteTagsAndManualTargetsToTheTrade()
        {
            using (var sync = new SyncHarness())
            {
                sync.Start();
                // Server down: the fill stays unapplied, and nothing leaves before it is applied.
                sync.Server.Stop();
                sync.Fill("1", "buy", 1, 4500m);
                sync.Journal.CaptureNote("1", SyncHarness.Symbol, "Entry", "Waited for the retest.");
                sync.Journal.CaptureTags("1", SyncHarness.Symbol, new[] { "scalp", "A+" });
                sync.Journal.CaptureTargets("1", SyncHarness.Symbol, 4490.5m, 4510.00m, "manual");
                // One pass while fill 1 is unapplied sends nothing, so all three entries (note,
                // tags, targets) remain pending.
                sync.JournalSender.PumpOnce();
                Assert.Equal(3, sync.Journal.PendingDeliveries().Length);
                sync.Server.Start();
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("1"));
                sync.Pump();
                // The second tag set overlaps the first. The expected result below is the union
                // {A+, news, scalp}, so tags are added, not replaced.
                sync.Journal.CaptureTags("1", SyncHarness.Symbol, new[] { "scalp", "news" });
                sync.Pump();
                Assert.Empty(sync.Journal.PendingDeliveries());
                var trade = sync.TradeOf("1");
                Assert.Equal("Waited for the retest.", trade.Notes.Single().Text);
                // Sorted with an ordinal comparer, so the test does not depend on the order the
                // server keeps tags in.
                Assert.Equal(new[] { "A+", "news", "scalp" }, trade.Tags.OrderBy(t => t, StringComparer.Ordinal));
                // The expected strings show decimals without trailing zeros: 4510.00 becomes
                // "4510", while 4490.5 stays "4490.5".
                Assert.Equal("4490.5", trade.StopLoss); Assert.Equal("4510", trade.TakeProfit); Assert.Equal("manual", trade.TargetGroup);
                Assert.True(sync.Reported("JOURNAL NOTE APPLIED") && sync.Reported("JOURNAL TAGS APPLIED") && sync.Reported("JOURNAL TARGETS APPLIED"));
            }
        }

        [Fact]
        public void Screenshot_BytesDeliveredAndFileIdKept()
        {
            using (var sync = new SyncHarness())
            {
                sync.StartWithAppliedFill();
                sync.Journal.CaptureScreenshot("1", SyncHarness.Symbol, Png, true);
                sync.Pump();
                var delivery = sync.Journal.ReadDelivery(sync.Journal.Entries(1)[0].Id);
                Assert.Equal("applied", delivery.Status);
                // NoteRef from the delivery record keys the image on the trade, and the stored
                // bytes must match the captured array exactly.
                Assert.Equal(Png, sync.TradeOf("1").Images[delivery.NoteRef]);
            }
        }

        [Fact]
        public void OrderObservation_AttachedAsNote()
        {
            using (var sync = new SyncHarness())
            {
                sync.StartWithAppliedFill();
                var order = new SyncOrderSnapshot { Account = SyncHarness.Native, Symbol = SyncHarness.Symbol, OrderId = "42", Action = "Sell",
                    OrderType = "StopMarket", OrderState = "Working", Quantity = 1, StopPrice = 4490m, ObservedAtUtc = DateTime.UtcNow };
                sync.Journal.CaptureOrder(order);
                // Order evidence stays local until the user attaches it (AttachOrderObservation).
                Assert.Empty(sync.Journal.PendingDeliveries());
                var entry = sync.Journal.Entries(500).Single(e => e.Kind == "order" && e.Symbol == SyncHarness.Symbol);
                // Attaching is done by capturing a note with the order entry's title and text, so
                // the trade's note must equal order.ToNote().
                sync.Journal.CaptureNote("1", SyncHarness.Symbol, entry.Title, entry.Text);
                sync.Pump();
                Assert.Equal(order.ToNote(), sync.TradeOf("1").Notes.Single().Text);
            }
        }

        [Fact]
        public void ReversingFill_OffersTradeChoice_AndBracketPrefersLatestTrade()
        {
            using (var sync = new SyncHarness())
            {
                sync.Start();
                // Buy 1 then sell 2 reverses the position, so fill 2 both closes the long trade
                // and opens a short one.
                sync.Fill("1", "buy", 1, 100m);
                sync.Fill("2", "sell", 2, 101m);
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("2"));
                sync.Journal.CaptureNote("2", SyncHarness.Symbol, "", "Reversed on the news.");
                sync.Pump();
                // The note on fill 2 matches two trades, so it waits for a choice, and
                // AttentionStatus names the ambiguity.
                var pending = sync.Journal.PendingSelections().Single();
                Assert.Equal(2, pending.Choices.Length);
                Assert.Contains("target ambiguous", sync.JournalSender.AttentionStatus);
                // A trade reference that is not among the choices is refused with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => sync.Journal.SelectTrade(pending.EntryId, "trd_unknown"));
                sync.Journal.SelectTrade(pending.EntryId, pending.Choices[0]);
                sync.Pump();
                var trades = sync.Server.Trades(sync.AccountId);
                Assert.Equal("Reversed on the news.", trades.Single(t => t.Ref == pending.Choices[0]).Notes.Single().Text);
                // The targets name no selection. The test expects them to land on the latest trade
                // (Choices[1]) and to leave no selection pending.
                sync.Journal.CaptureTargets("2", SyncHarness.Symbol, 102m, 98m, "oco-" + new string('a', 32));
                sync.Pump();
                var latest = sync.Server.Trades(sync.AccountId).Single(t => t.Ref == pending.Choices[1]);
                Assert.Equal("102", latest.StopLoss);
                Assert.Empty(sync.Journal.PendingSelections());
            }
        }

        [Fact]
        public void AutomaticBracket_QueuedWithOcoTagAndDelivered()
        {
            using (var sync = new SyncHarness())
            {
                sync.Start();
                // The tracker is fed the spool's captured fills, then the confirmed position of 2,
                // then two working orders that share one OCO tag: a stop at 95 and a limit at 105.
                var brackets = new SyncBracketTracker();
                sync.Fill("1", "buy", 2, 100m);
                foreach (var fill in sync.Spool.CapturedFills()) brackets.ObserveFill(fill);
                brackets.ConfirmPosition(SyncHarness.Symbol, 2);
                foreach (var order in new[] { new { Type = "StopMarket", Stop = 95m, Limit = 0m }, new { Type = "Limit", Stop = 0m, Limit = 105m } })
                    brackets.ObserveOrder(order.Type, new SyncOrderSnapshot { Account = SyncHarness.Native, Symbol = SyncHarness.Symbol, Oco = "bracket-7",
                        Action = "Sell", OrderType = order.Type, OrderState = "Working", Quantity = 2, StopPrice = order.Stop, LimitPrice = order.Limit, ObservedAtUtc = DateTime.UtcNow });
                // TryQueueBracketLocked: publish once per changed candidate, tagged by its OCO group.
                var target = brackets.Candidate(SyncHarness.Symbol);
                Assert.True(brackets.NeedsPublish(target));
                // The group tag is "oco-" plus the first 32 characters of the hash of the
                // candidate's group. The trade's TargetGroup must later equal this string.
                string group = "oco-" + SyncSpool.Hash(Encoding.UTF8.GetBytes(target.Group)).Substring(0, 32);
                sync.Journal.CaptureTargets(target.FillId, target.Symbol, target.StopLoss, target.ProfitTarget, group);
                brackets.Published(target);
                // After Published, an unchanged candidate no longer needs publishing, so the same
                // bracket is not queued twice.
                Assert.False(brackets.NeedsPublish(brackets.Candidate(SyncHarness.Symbol)));
                SyncHarness.WaitFor(() => sync.Spool.IsFillApplied("1"));
                sync.Pump();
                var trade = sync.TradeOf("1");
                Assert.Equal(group, trade.TargetGroup);
                Assert.Equal("95", trade.StopLoss); Assert.Equal("105", trade.TakeProfit);
            }
        }

        /// <summary>
        /// With only 2 requests per second, the second note hits a 429. The route is deferred until
        /// the deferral ends, and then both notes arrive.
        /// </summary>
        [Fact]
        public void FailingRoute_DeferredWithItsCodeInAttentionStatus_ThenRecovers()
        {
            using (var sync = new SyncHarness(requestsPerSecond: 2))
            {
                sync.StartWithAppliedFill();
                sync.Journal.CaptureNote("1", SyncHarness.Symbol, "", "first");
                sync.Journal.CaptureNote("1", SyncHarness.Symbol, "", "second");
                // Waits just over a second after the start traffic before the two passes that send
                // the notes.
                Thread.Sleep(1100);
                sync.JournalSender.PumpOnce();
                sync.JournalSender.PumpOnce();
                Assert.Contains("http=429 code=RATE_LIMITED", sync.JournalSender.AttentionStatus);
                // The route waits out its deferral: another pass sends nothing.
                sync.JournalSender.PumpOnce();
                Assert.Single(sync.Journal.PendingDeliveries());
                // Sleeps past the deferral so the next pump can deliver the remaining note and
                // clear AttentionStatus.
                Thread.Sleep(5200);
                sync.Pump();
                Assert.Empty(sync.Journal.PendingDeliveries());
                Assert.Equal("", sync.JournalSender.AttentionStatus);
                Assert.Equal(2, sync.TradeOf("1").Notes.Length);
            }
        }
    }
}
