/*
 * Turns one observed order into a readable note and a SHA-256 fingerprint, and turns a visible
 * chart into PNG bytes under a byte cap. ToNote and Fingerprint both call Validate first, so a bad
 * snapshot makes either one throw the same way. Capture must run on the chart's dispatcher thread.
 * It takes a window screenshot and passes it to Encode, which refuses oversized images, or to
 * EncodeForUpload, which shrinks the image until the PNG fits. The remaining classes are plain
 * field records for journal entries, pending choices, selections and deliveries, with no
 * behaviour.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;

namespace ObriZa.ApiSync {
public sealed class SyncOrderSnapshot {
    public string Account;
    public string Symbol;
    public string OrderId;
    public string Oco;
    public string FromEntrySignal;
    public string Name;
    public string Action;
    public string OrderType;
    public string OrderState;
    public decimal Quantity;
    public decimal Filled;
    public decimal StopPrice;
    public decimal LimitPrice;
    public decimal AverageFillPrice;
    public DateTime ObservedAtUtc;

    /// <summary>
    /// Only Account, Symbol, Action, OrderType and OrderState must be non-blank, and a null
    /// optional field counts as empty. A correct time whose Kind is Local or Unspecified still
    /// throws. Negative prices are not rejected here, only negative quantities.
    /// </summary>
    private void Validate() {
        if (string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Symbol) || string.IsNullOrWhiteSpace(Action)
            || string.IsNullOrWhiteSpace(OrderType) || string.IsNullOrWhiteSpace(OrderState)
            || Quantity < 0m || Filled < 0m || ObservedAtUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("ORDER_SNAPSHOT_INVALID");
        foreach (string value in TextFields())
            if ((value ?? "").Length > 512) throw new InvalidOperationException("ORDER_SNAPSHOT_TEXT_TOO_LONG");
    }

    /// <summary>
    /// The order of these arrays sets the byte order hashed by Fingerprint, so reordering or adding
    /// a field changes every fingerprint.
    /// </summary>
    private string[] TextFields() { return new string[] { Account, Symbol, OrderId, Oco, FromEntrySignal, Name, Action, OrderType, OrderState }; }
    private decimal[] NumberFields() { return new decimal[] { Quantity, Filled, StopPrice, LimitPrice, AverageFillPrice }; }
    /// <summary>
    /// Writes up to 28 decimal places and drops trailing zeros, so 4500.250m and 4500.25m both
    /// become "4500.25" and 0m becomes "0". The invariant culture keeps "." as the separator on
    /// every machine.
    /// </summary>
    private static string Number(decimal value) { return value.ToString("0.############################", CultureInfo.InvariantCulture); }
    private static string Display(string value) {
        if (string.IsNullOrEmpty(value)) return "(not supplied)";
        StringBuilder sb = new StringBuilder();
        foreach (char c in value) {
            if (c == '\\') sb.Append("\\\\");
            else if (char.IsControl(c)) sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    public string ToNote() {
        Validate();
        StringBuilder s = new StringBuilder("NinjaTrader order observation (role not inferred)\n");
        // Seven fraction digits and a literal Z are valid only because Validate has already
        // required Kind Utc.
        s.Append("Observed UTC: ").Append(ObservedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)).Append('\n');
        s.Append("Account: ").Append(Display(Account)).Append('\n');
        s.Append("Instrument: ").Append(Display(Symbol)).Append('\n');
        s.Append("Order ID: ").Append(Display(OrderId)).Append('\n');
        s.Append("Action / type / state: ").Append(Display(Action)).Append(" / ").Append(Display(OrderType)).Append(" / ").Append(Display(OrderState)).Append('\n');
        s.Append("Quantity / filled: ").Append(Number(Quantity)).Append(" / ").Append(Number(Filled)).Append('\n');
        s.Append("Stop price: ").Append(Number(StopPrice)).Append('\n');
        s.Append("Limit price: ").Append(Number(LimitPrice)).Append('\n');
        s.Append("Average fill price: ").Append(Number(AverageFillPrice)).Append('\n');
        s.Append("OCO: ").Append(Display(Oco)).Append('\n');
        s.Append("From entry signal: ").Append(Display(FromEntrySignal)).Append('\n');
        s.Append("Name: ").Append(Display(Name)).Append('\n');
        // This closing caveat has no trailing newline, unlike the lines before it.
        s.Append("Stop/limit values are order evidence, not confirmed trade stop-loss/take-profit settings. Zero may mean no price was supplied.");
        return s.ToString();
    }

    /// <summary>
    /// BinaryWriter puts a length prefix before each string, so ("ab","c") and ("a","bc") hash
    /// differently. Null and empty text hash the same. Numbers are hashed as their Number text, so
    /// 1.50m matches 1.5m. ObservedAtUtc is left out, so the same order state seen at two different
    /// times gets the same fingerprint.
    /// </summary>
    public string Fingerprint() {
        Validate();
        using (MemoryStream ms = new MemoryStream()) {
            // leaveOpen is true so that disposing the writer flushes it without closing ms, which
            // ToArray reads next.
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true)) {
                w.Write("obriza-order-snapshot-v1");
                foreach (string value in TextFields()) w.Write(value ?? "");
                foreach (decimal value in NumberFields()) w.Write(Number(value));
            }
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(ms.ToArray());
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Gives 64 lowercase hex characters.
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}

public static class SyncChartCapture {
    public const int MaximumPngBytes = 8 * 1024 * 1024;
    public const int MaximumDimension = 4096;
    public const int MaximumUploadBytes = 1500000;
    public static byte[] Capture(Chart chart, bool upload = false) {
        if (chart == null) throw new InvalidOperationException("SCREENSHOT_CHART_UNAVAILABLE");
        // Throws rather than marshalling the call, so callers must already be on the chart's
        // dispatcher.
        if (!chart.Dispatcher.CheckAccess()) throw new InvalidOperationException("SCREENSHOT_REQUIRES_CHART_DISPATCHER");
        if (!chart.IsVisible || chart.WindowState == WindowState.Minimized || chart.ActualWidth <= 0 || chart.ActualHeight <= 0
            || chart.ActualWidth > MaximumDimension || chart.ActualHeight > MaximumDimension)
            throw new InvalidOperationException("SCREENSHOT_CHART_NOT_VISIBLE_OR_TOO_LARGE");
        RenderTargetBitmap bitmap = chart.GetScreenshot(ShareScreenshotType.Window, null);
        if (!upload) return Encode(bitmap);
        return EncodeForUpload(bitmap);
    }

    public static byte[] EncodeForUpload(BitmapSource bitmap) {
        if (bitmap == null || bitmap.PixelWidth < 1 || bitmap.PixelHeight < 1) throw new InvalidOperationException("SCREENSHOT_DIMENSIONS_INVALID");
        // Scale is the smallest of 1, 4096 divided by the longer side, and a factor that caps the
        // image near 8,000,000 pixels. Example: 5000x4000 has 20M pixels; 4096/5000 = 0.819 and
        // sqrt(0.4) = 0.632, so it starts near 3162x2529. A 1000x800 image keeps scale 1 and is
        // not resampled.
        double scale = Math.Min(1.0, Math.Min(MaximumDimension / (double)Math.Max(bitmap.PixelWidth, bitmap.PixelHeight), Math.Sqrt(8000000.0 / ((long)bitmap.PixelWidth * bitmap.PixelHeight))));
        // Makes at most ten attempts, each at 0.75 of the previous scale, so the last attempt uses
        // about 0.075 of the starting scale.
        for (int i = 0; i < 10; i++, scale *= 0.75) {
            BitmapSource image = scale >= 1 ? bitmap : new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));
            // Once scaling rounds a side down to zero, no smaller attempt can work, so this leads
            // to the final throw.
            if (image.PixelWidth < 1 || image.PixelHeight < 1) break;
            using (BoundedMemoryStream ms = new BoundedMemoryStream(MaximumUploadBytes)) {
                // Only an overflow of the 1,500,000-byte cap is swallowed, and the next, smaller
                // scale is then tried. Any other encoder failure is rethrown.
                try {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(ms);
                    return ms.ToArray();
                } catch { if (!ms.LimitExceeded) throw; }
            }
        }
        throw new InvalidOperationException("SCREENSHOT_UPLOAD_SIZE_LIMIT");
    }
    public static byte[] Encode(BitmapSource bitmap) {
        // Never shrinks the image. Anything over 4096 is refused, and output over 8 MiB throws
        // SCREENSHOT_SIZE_LIMIT from the stream.
        if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0 || bitmap.PixelWidth > MaximumDimension || bitmap.PixelHeight > MaximumDimension)
            throw new InvalidOperationException("SCREENSHOT_DIMENSIONS_INVALID");
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (BoundedMemoryStream ms = new BoundedMemoryStream(MaximumPngBytes)) {
            encoder.Save(ms);
            if (ms.Length <= 0) throw new InvalidOperationException("SCREENSHOT_EMPTY");
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Rejects a write before it happens. The test Position &gt; maximum - count avoids overflowing
    /// Position + count. Example: with maximum 1500000 and Position 1499990, a 20-byte write fails
    /// because 1499990 &gt; 1499980. LimitExceeded lets EncodeForUpload tell a cap overflow apart
    /// from other failures.
    /// </summary>
    private sealed class BoundedMemoryStream : MemoryStream {
        private readonly long maximum;
        public bool LimitExceeded { get; private set; }
        public BoundedMemoryStream(long maximum) { this.maximum = maximum; }
        public override void Write(byte[] buffer, int offset, int count) { if (count < 0 || Position > maximum - count) { LimitExceeded = true; throw new InvalidOperationException("SCREENSHOT_SIZE_LIMIT"); } base.Write(buffer, offset, count); }
        public override void WriteByte(byte value) { if (Position >= maximum) { LimitExceeded = true; throw new InvalidOperationException("SCREENSHOT_SIZE_LIMIT"); } base.WriteByte(value); }
        public override void SetLength(long value) { if (value > maximum) { LimitExceeded = true; throw new InvalidOperationException("SCREENSHOT_SIZE_LIMIT"); } base.SetLength(value); }
    }
}

/// <summary>
/// No validation is done on these fields. The nullable StopLoss and ProfitTarget can hold "absent"
/// separately from zero, which the snapshot's plain decimals cannot.
/// </summary>
public sealed class SyncJournalEntry {
    public string Id;
    public string Kind;
    public string Symbol;
    public string FillId;
    public string Title;
    public string Text;
    public string CapturedAtUtc;
    public string ImageHash;
    public bool UploadImage;
    public decimal? StopLoss;
    public decimal? ProfitTarget;
    public string SourceRevision;
    public string TargetGroup;
    public string[] Tags;
    public bool PreferLatestTrade;
}

public sealed class SyncJournalPending {
    public string EntryId;
    public string Kind;
    public string Description;
    public string[] Choices;
}

sealed class SyncJournalSelection {
    public string EntryId;
    public string Selected;
    public string[] Choices;
}

public sealed class SyncJournalDelivery {
    public string EntryId;
    public string Key;
    public string Body;
    public string BodyHash;
    public string Status;
    public string OperationId;
    public string NoteRef;
    public string Path;
}
}
