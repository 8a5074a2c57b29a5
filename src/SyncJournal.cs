/*
 * Keeps optional trade-journal evidence on disk under root/journal: notes, tags, stop-loss and
 * take-profit targets, chart screenshots and order observations. Each capture is refused if it
 * would take the journal past its megabyte budget. Freeze turns a deliverable entry into one
 * request body, built once and never changed, and MarkApplied records the server's receipt.
 * RecordTradeChoices and SelectTrade keep the user's pick when one execution maps to several
 * trades. Every file goes through SyncSpool.AtomicWrite before memory is updated, and the
 * constructor reloads everything, so a new journal on the same root sees all earlier captures.
 * All public work runs under one lock, because the evidence worker, the journal sender and the
 * chart thread call in from different threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public sealed class SyncJournal
    {
        /// <summary>
        /// Seven fraction digits and a literal Z give a fixed width, so ordinal string order equals
        /// time order.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private readonly object gate = new object();
        /// <summary>
        /// Bodies use the sender's limit, so a body it could not read back fails here at freeze
        /// time; stored records wrap such a body and therefore get a larger limit.
        /// </summary>
        private readonly JavaScriptSerializer bodyJson = new JavaScriptSerializer { MaxJsonLength = 2100000 };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string directory, entriesPath, imagesPath, selectionsPath, deliveriesPath;
        private readonly long budgetBytes;
        private readonly Dictionary<string, SyncJournalEntry> entries = new Dictionary<string, SyncJournalEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, SyncJournalSelection> selections = new Dictionary<string, SyncJournalSelection>(StringComparer.Ordinal);
        private readonly Dictionary<string, SyncJournalDelivery> deliveries = new Dictionary<string, SyncJournalDelivery>(StringComparer.Ordinal);
        /// <summary>
        /// UTC ticks of the newest capture. Each capture takes at least one tick more, so capture
        /// times and target revisions increase strictly, also across reopen and clock steps back.
        /// </summary>
        private long lastTicks;

        public SyncJournal(string root, int megabytes)
        {
            if (string.IsNullOrWhiteSpace(root) || megabytes < 1) throw new InvalidOperationException("JOURNAL_CONFIGURATION_INVALID");
            directory = Path.Combine(root, "journal");
            entriesPath = Path.Combine(directory, "entries"); imagesPath = Path.Combine(directory, "images");
            selectionsPath = Path.Combine(directory, "selections"); deliveriesPath = Path.Combine(directory, "deliveries");
            foreach (string path in new[] { entriesPath, imagesPath, selectionsPath, deliveriesPath }) Directory.CreateDirectory(path);
            budgetBytes = megabytes * 1024L * 1024L;
            foreach (SyncJournalEntry entry in Load<SyncJournalEntry>(entriesPath, e => e.Id))
            {
                entries.Add(entry.Id, entry);
                lastTicks = Math.Max(lastTicks, DateTime.ParseExact(entry.CapturedAtUtc, TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).Ticks);
            }
            foreach (SyncJournalSelection selection in Load<SyncJournalSelection>(selectionsPath, s => s.EntryId)) selections.Add(selection.EntryId, selection);
            foreach (SyncJournalDelivery delivery in Load<SyncJournalDelivery>(deliveriesPath, d => d.EntryId)) deliveries.Add(delivery.EntryId, delivery);
        }

        public void CaptureNote(string fillId, string symbol, string title, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("JOURNAL_NOTE_INVALID");
            Capture(new SyncJournalEntry { Kind = "note", FillId = fillId, Symbol = symbol, Title = title ?? "", Text = text }, null);
        }

        public void CaptureTags(string fillId, string symbol, string[] tags)
        {
            if (tags == null || tags.Length == 0 || tags.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("JOURNAL_TAGS_INVALID");
            Capture(new SyncJournalEntry { Kind = "tags", FillId = fillId, Symbol = symbol, Tags = tags.ToArray() }, null);
        }

        /// <summary>
        /// The source becomes the target group: "manual" for the user's own prices, "oco-..." for
        /// an automatic bracket, which also prefers the execution's latest trade.
        /// </summary>
        public void CaptureTargets(string fillId, string symbol, decimal? stopLoss, decimal? profitTarget, string source)
        {
            if (string.IsNullOrWhiteSpace(source)) throw new InvalidOperationException("JOURNAL_TARGETS_INVALID");
            Capture(new SyncJournalEntry { Kind = "targets", FillId = fillId, Symbol = symbol, StopLoss = stopLoss,
                ProfitTarget = profitTarget, TargetGroup = source, PreferLatestTrade = source.StartsWith("oco-", StringComparison.Ordinal) }, null);
        }

        /// <summary>
        /// The PNG is stored beside the entry; only with upload set does it wait for delivery.
        /// </summary>
        public void CaptureScreenshot(string fillId, string symbol, byte[] png, bool upload)
        {
            if (png == null || png.Length <= PngSignature.Length || !png.Take(PngSignature.Length).SequenceEqual(PngSignature))
                throw new InvalidOperationException("JOURNAL_SCREENSHOT_NOT_PNG");
            Capture(new SyncJournalEntry { Kind = "screenshot", FillId = fillId, Symbol = symbol, ImageHash = SyncSpool.Hash(png), UploadImage = upload }, png);
        }

        /// <summary>
        /// Order observations are local evidence only: no fill id, never delivered. ToNote
        /// validates the snapshot.
        /// </summary>
        public void CaptureOrder(SyncOrderSnapshot snapshot)
        {
            if (snapshot == null) throw new InvalidOperationException("ORDER_SNAPSHOT_INVALID");
            string text = snapshot.ToNote();
            Capture(new SyncJournalEntry { Kind = "order", Symbol = snapshot.Symbol, Text = text,
                Title = "Order " + snapshot.Action + " " + snapshot.OrderType + " " + snapshot.OrderState }, null);
        }

        /// <summary>
        /// Newest first: capture time descending, then id.
        /// </summary>
        public SyncJournalEntry[] Entries(int max)
        {
            if (max < 1) throw new InvalidOperationException("JOURNAL_VIEW_LIMIT_INVALID");
            lock (gate)
                return entries.Values.OrderByDescending(e => e.CapturedAtUtc, StringComparer.Ordinal)
                    .ThenBy(e => e.Id, StringComparer.Ordinal).Take(max).ToArray();
        }

        /// <summary>
        /// Deliverable entries without an applied delivery, oldest first; a frozen but unapplied
        /// delivery stays pending so the sender retries the same body.
        /// </summary>
        public SyncJournalEntry[] PendingDeliveries()
        {
            lock (gate)
                return Oldest().Where(e => Deliverable(e) && (!deliveries.ContainsKey(e.Id) || deliveries[e.Id].Status != "applied")).ToArray();
        }

        public SyncJournalDelivery ReadDelivery(string entryId)
        {
            lock (gate) { SyncJournalDelivery delivery; return deliveries.TryGetValue(entryId ?? "", out delivery) ? delivery : null; }
        }

        /// <summary>
        /// Replaces the stored choices; an earlier selection is kept only if it is still a choice.
        /// </summary>
        public void RecordTradeChoices(string entryId, string[] refs)
        {
            if (refs == null || refs.Length == 0 || refs.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("JOURNAL_TRADE_CHOICES_INVALID");
            lock (gate)
            {
                if (!entries.ContainsKey(entryId ?? "")) throw new InvalidOperationException("JOURNAL_ENTRY_UNKNOWN");
                SyncJournalSelection old;
                string selected = selections.TryGetValue(entryId, out old) && refs.Contains(old.Selected) ? old.Selected : null;
                Save(new SyncJournalSelection { EntryId = entryId, Choices = refs.ToArray(), Selected = selected });
            }
        }

        public string[] GetTradeChoices(string entryId)
        {
            lock (gate) { SyncJournalSelection selection; return selections.TryGetValue(entryId ?? "", out selection) ? selection.Choices.ToArray() : new string[0]; }
        }

        public void SelectTrade(string entryId, string tradeRef)
        {
            lock (gate)
            {
                SyncJournalSelection selection;
                if (tradeRef == null || !selections.TryGetValue(entryId ?? "", out selection) || !selection.Choices.Contains(tradeRef))
                    throw new InvalidOperationException("JOURNAL_TRADE_CHOICE_INVALID");
                Save(new SyncJournalSelection { EntryId = selection.EntryId, Choices = selection.Choices, Selected = tradeRef });
            }
        }

        public string SelectedTrade(string entryId)
        {
            lock (gate) { SyncJournalSelection selection; return selections.TryGetValue(entryId ?? "", out selection) ? selection.Selected : null; }
        }

        /// <summary>
        /// Entries that wait for the user: several recorded choices, none selected, nothing frozen.
        /// </summary>
        public SyncJournalPending[] PendingSelections()
        {
            lock (gate)
                return Oldest().Where(e => selections.ContainsKey(e.Id) && selections[e.Id].Selected == null
                    && selections[e.Id].Choices.Length > 1 && !deliveries.ContainsKey(e.Id))
                    .Select(e => new SyncJournalPending { EntryId = e.Id, Kind = e.Kind, Choices = selections[e.Id].Choices.ToArray(),
                        Description = e.Symbol + " fill " + e.FillId + (string.IsNullOrEmpty(e.Title) ? "" : " " + e.Title) }).ToArray();
        }

        /// <summary>
        /// Returns the stored delivery unchanged if one exists, so a retry always sends the same
        /// key and bytes; otherwise builds the wire body for the entry's kind and persists it.
        /// </summary>
        public SyncJournalDelivery Freeze(SyncJournalEntry entry, string accountId, string tradeRef)
        {
            lock (gate)
            {
                SyncJournalDelivery existing; SyncJournalEntry stored;
                if (entry == null || !entries.TryGetValue(entry.Id ?? "", out stored) || !Deliverable(stored))
                    throw new InvalidOperationException("JOURNAL_ENTRY_NOT_DELIVERABLE");
                if (deliveries.TryGetValue(stored.Id, out existing)) return existing;
                if (string.IsNullOrWhiteSpace(tradeRef)) throw new InvalidOperationException("JOURNAL_TRADE_REF_INVALID");
                // Insertion order is the serialized field order, which follows the wire document.
                var body = new Dictionary<string, object> { { "schema_version", 1 }, { "account_id", SyncIdentity.CanonicalUuid(accountId) },
                    { "trade_ref", tradeRef }, { "source_execution_id", stored.FillId } };
                string path = "/api/v2/journal/trade-annotations";
                if (stored.Kind == "note") { body["operation"] = "note.add"; body["title"] = stored.Title; body["text"] = stored.Text; }
                else if (stored.Kind == "tags") { body["operation"] = "tags.add"; body["tags"] = stored.Tags; }
                else if (stored.Kind == "screenshot")
                {
                    // The stored PNG must still hash to the value recorded at capture.
                    byte[] png = File.ReadAllBytes(ImagePath(stored.Id));
                    if (SyncSpool.Hash(png) != stored.ImageHash) throw new InvalidOperationException("JOURNAL_IMAGE_CHANGED");
                    body["content_type"] = "image/png"; body["image_base64"] = Convert.ToBase64String(png); body["image_sha256"] = stored.ImageHash;
                    path = "/api/v2/journal/trade-images";
                }
                else
                {
                    body["stop_loss"] = Number(stored.StopLoss); body["take_profit"] = Number(stored.ProfitTarget);
                    body["source_revision"] = stored.SourceRevision; body["target_group"] = stored.TargetGroup;
                    path = "/api/v2/journal/trade-targets";
                }
                string text = bodyJson.Serialize(body);
                var delivery = new SyncJournalDelivery { EntryId = stored.Id, Key = Guid.NewGuid().ToString("D"), Body = text,
                    BodyHash = SyncSpool.Hash(Encoding.UTF8.GetBytes(text)), Status = "frozen", Path = path };
                Write(deliveriesPath, delivery.EntryId, delivery);
                deliveries.Add(delivery.EntryId, delivery);
                return delivery;
            }
        }

        /// <summary>
        /// Stores a new applied copy; the body and key are carried over from the stored delivery.
        /// </summary>
        public void MarkApplied(SyncJournalDelivery delivery, string operationId, string receiptKey)
        {
            lock (gate)
            {
                SyncJournalDelivery stored;
                if (delivery == null || !deliveries.TryGetValue(delivery.EntryId ?? "", out stored) || stored.Key != delivery.Key)
                    throw new InvalidOperationException("JOURNAL_DELIVERY_UNKNOWN");
                var applied = new SyncJournalDelivery { EntryId = stored.EntryId, Key = stored.Key, Body = stored.Body, BodyHash = stored.BodyHash,
                    Path = stored.Path, Status = "applied", OperationId = operationId, NoteRef = receiptKey };
                Write(deliveriesPath, applied.EntryId, applied);
                deliveries[applied.EntryId] = applied;
            }
        }

        /// <summary>
        /// Accepts only a JSON array whose elements are all strings, as JavaScriptSerializer
        /// returns it (ArrayList or object[]).
        /// </summary>
        public static string[] ReadTags(object value)
        {
            if (!(value is IEnumerable) || value is string || value is IDictionary) throw new InvalidOperationException("JOURNAL_TAGS_INVALID");
            object[] items = ((IEnumerable)value).Cast<object>().ToArray();
            if (items.Any(item => !(item is string))) throw new InvalidOperationException("JOURNAL_TAGS_INVALID");
            return items.Cast<string>().ToArray();
        }

        /// <summary>
        /// Stamps id, capture time and, for targets, the 20-digit revision, checks the budget, then
        /// writes the image before the entry so a stored screenshot entry always has its PNG.
        /// </summary>
        private void Capture(SyncJournalEntry entry, byte[] png)
        {
            if (entry.Kind != "order" && (string.IsNullOrWhiteSpace(entry.FillId) || string.IsNullOrWhiteSpace(entry.Symbol)))
                throw new InvalidOperationException("JOURNAL_ENTRY_INVALID");
            lock (gate)
            {
                long ticks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 1);
                entry.Id = Guid.NewGuid().ToString("D");
                entry.CapturedAtUtc = new DateTime(ticks, DateTimeKind.Utc).ToString(TimeFormat, CultureInfo.InvariantCulture);
                if (entry.Kind == "targets") entry.SourceRevision = ticks.ToString("D20", CultureInfo.InvariantCulture);
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(entry));
                // Everything under the journal directory counts, frozen deliveries and leftover
                // temp files included.
                long used = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length);
                if (used + bytes.Length + (png == null ? 0 : png.Length) > budgetBytes) throw new InvalidOperationException("JOURNAL_BUDGET_EXCEEDED");
                if (png != null) SyncSpool.AtomicWrite(ImagePath(entry.Id), png);
                SyncSpool.AtomicWrite(Path.Combine(entriesPath, entry.Id + ".json"), bytes);
                entries.Add(entry.Id, entry);
                lastTicks = ticks;
            }
        }

        /// <summary>
        /// A record that does not parse or whose id differs from its file name stops the journal
        /// from opening, so damaged evidence is kept rather than overwritten.
        /// </summary>
        private IEnumerable<T> Load<T>(string path, Func<T, string> id) where T : class
        {
            foreach (string file in Directory.GetFiles(path, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                T record = json.Deserialize<T>(File.ReadAllText(file, Encoding.UTF8));
                if (record == null || id(record) + ".json" != Path.GetFileName(file)) throw new InvalidOperationException("JOURNAL_EVIDENCE_INVALID");
                yield return record;
            }
        }

        private void Save(SyncJournalSelection selection) { Write(selectionsPath, selection.EntryId, selection); selections[selection.EntryId] = selection; }
        private void Write(string path, string id, object record) { SyncSpool.AtomicWrite(Path.Combine(path, id + ".json"), Encoding.UTF8.GetBytes(json.Serialize(record))); }
        private string ImagePath(string id) { return Path.Combine(imagesPath, id + ".png"); }
        private IEnumerable<SyncJournalEntry> Oldest() { return entries.Values.OrderBy(e => e.CapturedAtUtc, StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal); }
        private static bool Deliverable(SyncJournalEntry e) { return e.Kind == "note" || e.Kind == "tags" || e.Kind == "targets" || (e.Kind == "screenshot" && e.UploadImage); }
        /// <summary>
        /// Invariant text without trailing zeros, so 4510.00m becomes "4510"; absent stays null.
        /// </summary>
        private static string Number(decimal? value) { return value.HasValue ? value.Value.ToString("0.############################", CultureInfo.InvariantCulture) : null; }
    }
}
