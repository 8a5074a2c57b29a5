/*
 * Tests SyncJournal against its callers' contract: capture and listing of every kind, what waits
 * for delivery, frozen bodies that never change (also after reopen), trade choices, the disk budget
 * and tag parsing. Each test works in its own temporary root, deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ObriZa.ApiSync.Tests
{
    /// <summary>
    /// Each test gets a fresh instance and so its own root; a second SyncJournal opened on the same
    /// root within one test must see what the first one wrote.
    /// </summary>
    public sealed class SyncJournalTests : IDisposable
    {
        /// <summary>
        /// Fixed account id in canonical hyphenated form, passed to every Freeze call, so only the
        /// trade argument varies between freezes.
        /// </summary>
        private const string Account = "6f1c2a9e-3b4d-4e5f-8a7b-9c0d1e2f3a4b";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test's folder name is
        /// unique.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "journal-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// MaxJsonLength is raised just above the serializer's default so that frozen bodies
        /// carrying base64 image data can be deserialized in assertions.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2100000 };

        /// <summary>
        /// xUnit disposes the instance after each test, failed or not, and the recursive delete
        /// removes the journal folders and image files with the root.
        /// </summary>
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        /// <summary>
        /// Seeding Random with the size makes the bytes deterministic, so Png(64) returns identical
        /// bytes on every call; tests rely on this when they compare a later Png(64) with hashes or
        /// decoded bodies.
        /// </summary>
        private static byte[] Png(int size)
        {
            byte[] png = new byte[size];
            new Random(size).NextBytes(png);
            // Overwrites the first eight bytes with a fixed header, so size must be at least 8. A
            // nine-byte array without this header is refused by CaptureScreenshot.
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(png, 0);
            return png;
        }

        private static SyncOrderSnapshot Order()
        {
            // ObservedAtUtc has DateTimeKind.Utc; the rules tests show that Fingerprint refuses a
            // snapshot whose time is marked Local.
            return new SyncOrderSnapshot { Account = "Sim101", Symbol = "ES 03-27", Action = "Buy", OrderType = "Limit",
                OrderState = "Working", Quantity = 1m, LimitPrice = 4500.25m, ObservedAtUtc = DateTime.UtcNow };
        }

        /// <summary>
        /// Captures one of each deliverable kind in order: note, tags, manual targets, bracket
        /// targets, uploaded screenshot.
        /// </summary>
        private SyncJournal CaptureAll()
        {
            // The second argument is the disk budget. The budget test shows that with 1 a second
            // 600000-byte screenshot is refused, so 16 leaves ample room for these small captures.
            var journal = new SyncJournal(root, 16);
            journal.CaptureNote("F1", "ES 03-27", "Entry", "Pulled back to VWAP");
            journal.CaptureTags("F1", "ES 03-27", new[] { "a-plus", "vwap" });
            journal.CaptureTargets("F1", "ES 03-27", 4490.50m, 4510.00m, "manual");
            // Bracket targets: no stop loss and a group named with an "oco-" prefix. The tests
            // expect PreferLatestTrade to be true for this entry and false for the "manual" group.
            journal.CaptureTargets("F1", "ES 03-27", null, 4512m, "oco-0123456789abcdef0123456789abcdef");
            // The final true makes the screenshot deliverable; one captured with false is listed
            // but never becomes pending.
            journal.CaptureScreenshot("F1", "ES 03-27", Png(64), true);
            return journal;
        }

        [Fact]
        public void CapturesEveryKindNewestFirstAndQueuesOnlyDeliverableEntries()
        {
            SyncJournal journal = CaptureAll();
            journal.CaptureScreenshot("F1", "ES 03-27", Png(32), false);
            journal.CaptureOrder(Order());
            // Both bad captures must throw without leaving anything behind, because the listing
            // afterwards holds exactly the seven good entries.
            Assert.Throws<InvalidOperationException>(() => journal.CaptureScreenshot("F1", "ES 03-27", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, true));
            Assert.Throws<InvalidOperationException>(() => journal.CaptureOrder(new SyncOrderSnapshot()));

            // Entries(n) lists newest first and returns at most n entries, as the check with 2
            // shows.
            SyncJournalEntry[] listed = journal.Entries(10);
            Assert.Equal(new[] { "order", "screenshot", "screenshot", "targets", "targets", "tags", "note" }, listed.Select(e => e.Kind));
            // Ids must already be in canonical "D" form, so parsing and reformatting leaves each
            // one unchanged.
            Assert.All(listed, e => Assert.Equal(Guid.Parse(e.Id).ToString("D"), e.Id));
            Assert.Equal(2, journal.Entries(2).Length);
            SyncJournalEntry order = listed[0];
            // An order observation belongs to no fill, so FillId stays null and the order is never
            // queued for delivery.
            Assert.Null(order.FillId);
            Assert.Equal("Order Buy Limit Working", order.Title);
            Assert.StartsWith("NinjaTrader order observation", order.Text);

            SyncJournalEntry[] pending = journal.PendingDeliveries();
            // Pending entries come oldest first: the listing reversed, without the order and
            // without the screenshot captured with false.
            Assert.Equal(new[] { "note", "tags", "targets", "targets", "screenshot" }, pending.Select(e => e.Kind));
            // ImageHash uses the same SyncSpool.Hash as the spool, computed over the raw image
            // bytes.
            Assert.Equal(SyncSpool.Hash(Png(64)), pending[4].ImageHash);
            SyncJournalEntry manual = pending[2], bracket = pending[3];
            Assert.False(manual.PreferLatestTrade);
            Assert.True(bracket.PreferLatestTrade);
            // Revisions are fixed-width 20-character strings, so ordinal comparison orders them by
            // capture: the later bracket entry compares greater.
            Assert.Equal(20, manual.SourceRevision.Length);
            Assert.True(string.CompareOrdinal(bracket.SourceRevision, manual.SourceRevision) > 0);

            // A reopened journal keeps every entry and keeps revisions increasing.
            var reopened = new SyncJournal(root, 16);
            Assert.Equal(listed.Select(e => e.Id), reopened.Entries(10).Select(e => e.Id));
            reopened.CaptureTargets("F1", "ES 03-27", 4491m, null, "manual");
            // A capture after reopening must still get a revision above every earlier one, so
            // reopening cannot restart the sequence.
            Assert.True(string.CompareOrdinal(reopened.Entries(1)[0].SourceRevision, bracket.SourceRevision) > 0);
        }

        [Fact]
        public void FreezeBuildsWireBodiesOnceAndKeepsThemAcrossReopen()
        {
            SyncJournal journal = CaptureAll();
            SyncJournalEntry[] pending = journal.PendingDeliveries();
            // Every pending entry is frozen against the same account and trade "trd_1".
            SyncJournalDelivery[] frozen = pending.Select(e => journal.Freeze(e, Account, "trd_1")).ToArray();
            // Notes and tags both go to trade-annotations, both target kinds go to trade-targets,
            // and screenshots go to trade-images.
            Assert.Equal(new[] { "/api/v2/journal/trade-annotations", "/api/v2/journal/trade-annotations", "/api/v2/journal/trade-targets",
                "/api/v2/journal/trade-targets", "/api/v2/journal/trade-images" }, frozen.Select(d => d.Path));
            Assert.All(frozen, d => Assert.Equal("frozen", d.Status));
            // BodyHash is the spool hash of the body's UTF-8 bytes, so it matches exactly the
            // bytes that will be sent.
            Assert.All(frozen, d => Assert.Equal(SyncSpool.Hash(System.Text.Encoding.UTF8.GetBytes(d.Body)), d.BodyHash));

            Dictionary<string, object> note = json.Deserialize<Dictionary<string, object>>(frozen[0].Body);
            // Assert.Equal compares the key sequence, so both the set of fields and their order
            // are checked.
            Assert.Equal(new[] { "schema_version", "account_id", "trade_ref", "source_execution_id", "operation", "title", "text" }, note.Keys);
            Assert.Equal(1, note["schema_version"]);
            Assert.Equal("note.add", note["operation"]);
            Dictionary<string, object> tags = json.Deserialize<Dictionary<string, object>>(frozen[1].Body);
            Assert.Equal(new[] { "a-plus", "vwap" }, SyncJournal.ReadTags(tags["tags"]));
            Dictionary<string, object> manual = json.Deserialize<Dictionary<string, object>>(frozen[2].Body);
            // Decimals travel as strings with trailing zeros dropped: 4490.50 becomes "4490.5" and
            // 4510.00 becomes "4510".
            Assert.Equal("4490.5", manual["stop_loss"]);
            Assert.Equal("4510", manual["take_profit"]);
            Assert.Equal(pending[2].SourceRevision, manual["source_revision"]);
            Assert.Equal("manual", manual["target_group"]);
            // Indexing would throw if the key were missing, so the bracket body must contain
            // stop_loss with a null value.
            Assert.Null(json.Deserialize<Dictionary<string, object>>(frozen[3].Body)["stop_loss"]);
            Dictionary<string, object> image = json.Deserialize<Dictionary<string, object>>(frozen[4].Body);
            Assert.Equal(Png(64), Convert.FromBase64String((string)image["image_base64"]));
            Assert.Equal(SyncSpool.Hash(Png(64)), image["image_sha256"]);

            // A second freeze, even with another trade, returns the stored key and body.
            SyncJournalDelivery again = journal.Freeze(pending[0], Account, "trd_2");
            // Freezing again, even with "trd_2", returns the stored key and body, so a repeated
            // freeze never changes what is sent.
            Assert.Equal(frozen[0].Key, again.Key);
            Assert.Equal(frozen[0].Body, again.Body);
            // MarkApplied stores a result id and the note reference. After reopening, the status
            // reads "applied" and the entry is no longer pending.
            journal.MarkApplied(frozen[0], Guid.NewGuid().ToString("D"), "note_9");

            var reopened = new SyncJournal(root, 16);
            // Keys and bodies are kept on disk, so a reopened journal returns the same frozen
            // delivery.
            Assert.Equal(frozen[1].Key, reopened.Freeze(pending[1], Account, "trd_2").Key);
            Assert.Equal(frozen[4].Body, reopened.ReadDelivery(pending[4].Id).Body);
            Assert.Equal("applied", reopened.ReadDelivery(pending[0].Id).Status);
            Assert.Equal("note_9", reopened.ReadDelivery(pending[0].Id).NoteRef);
            Assert.DoesNotContain(reopened.PendingDeliveries(), e => e.Id == pending[0].Id);
            // An id that was never captured cannot be frozen.
            Assert.Throws<InvalidOperationException>(() => reopened.Freeze(new SyncJournalEntry { Id = Guid.NewGuid().ToString("D") }, Account, "trd_1"));
        }

        [Fact]
        public void TradeSelectionMustBeARecordedChoiceAndClearsThePendingSelection()
        {
            var journal = new SyncJournal(root, 16);
            journal.CaptureNote("F7", "NQ 03-27", "Reversal", "Flipped short");
            string id = journal.Entries(1)[0].Id;
            // No choices are recorded yet, so the list is empty and SelectTrade throws: a
            // selection must be one of the recorded choices.
            Assert.Empty(journal.GetTradeChoices(id));
            Assert.Throws<InvalidOperationException>(() => journal.SelectTrade(id, "trd_a"));
            journal.RecordTradeChoices(id, new[] { "trd_a", "trd_b" });
            // An entry already frozen no longer waits for a choice.
            journal.CaptureTags("F7", "NQ 03-27", new[] { "late" });
            SyncJournalEntry frozen = journal.Entries(1)[0];
            journal.RecordTradeChoices(frozen.Id, new[] { "trd_a", "trd_b" });
            journal.Freeze(frozen, Account, "trd_a");

            // Assert.Single also fails if the frozen tags entry were still listed as waiting.
            SyncJournalPending waiting = Assert.Single(journal.PendingSelections());
            Assert.Equal(id, waiting.EntryId);
            Assert.Equal(new[] { "trd_a", "trd_b" }, waiting.Choices);
            // The description includes the fill id given at capture.
            Assert.Contains("F7", waiting.Description);
            // "trd_c" is not a recorded choice, so it is refused and nothing is selected.
            Assert.Throws<InvalidOperationException>(() => journal.SelectTrade(id, "trd_c"));
            Assert.Null(journal.SelectedTrade(id));

            journal.SelectTrade(id, "trd_b");
            Assert.Empty(journal.PendingSelections());
            // Both the selection and the recorded choices survive a reopen.
            var reopened = new SyncJournal(root, 16);
            Assert.Equal("trd_b", reopened.SelectedTrade(id));
            Assert.Equal(new[] { "trd_a", "trd_b" }, reopened.GetTradeChoices(id));
        }

        [Fact]
        public void CaptureBeyondTheBudgetIsRefusedAndNothingIsKept()
        {
            // With a budget of 1 the first 600000-byte screenshot fits, but a second one would
            // exceed it.
            var journal = new SyncJournal(root, 1);
            journal.CaptureScreenshot("F1", "ES 03-27", Png(600000), true);
            var refused = Assert.Throws<InvalidOperationException>(() => journal.CaptureScreenshot("F1", "ES 03-27", Png(600000), true));
            // The refusal carries a fixed code as its message.
            Assert.Equal("JOURNAL_BUDGET_EXCEEDED", refused.Message);
            // A fresh journal on the same root finds one entry, so the refused capture left no
            // entry on disk.
            Assert.Single(new SyncJournal(root, 1).Entries(10));
            // The refused capture also left no image file behind; images are stored under
            // journal/images.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "journal", "images")));
        }

        [Fact]
        public void ReadTagsAcceptsOnlyAnArrayOfStrings()
        {
            // DeserializeObject turns a JSON array into an object array; ReadTags returns its
            // strings in order.
            Assert.Equal(new[] { "x", "y" }, SyncJournal.ReadTags(json.DeserializeObject("[\"x\",\"y\"]")));
            // Null, a bare string, an array with a number and a JSON object are all refused.
            Assert.Throws<InvalidOperationException>(() => SyncJournal.ReadTags(null));
            Assert.Throws<InvalidOperationException>(() => SyncJournal.ReadTags("x"));
            Assert.Throws<InvalidOperationException>(() => SyncJournal.ReadTags(json.DeserializeObject("[\"x\",1]")));
            Assert.Throws<InvalidOperationException>(() => SyncJournal.ReadTags(json.DeserializeObject("{\"x\":\"y\"}")));
        }
    }
}
