using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.Vendor;
using ObriZa.ApiSync;

namespace NinjaTrader.NinjaScript.Indicators {
/// <summary>
/// All sync state lives in this instance and is guarded by lifecycle, except activeSources, which
/// every instance in the process shares under sendersGate.
/// </summary>
public class ObriZaApiSync : Indicator {
	/// <summary>
	/// Callbacks arrive on NinjaTrader, thread-pool and dispatcher threads, so fields and settings
	/// properties go through this lock. Status and the *Locked helpers take it again from inside;
	/// C# locks are reentrant on the same thread, so that works.
	/// </summary>
	private readonly object lifecycle = new object();
	/// <summary>
	/// Static lock for activeSources; it is taken alone or inside lifecycle, never around it.
	/// </summary>
	private static readonly object sendersGate = new object();
	/// <summary>
	/// One entry per chart that has opened a spool. Added when a connection arms and removed only
	/// after the background stop has disposed the spool; other charts read it to avoid arming the
	/// same native account, origin and email twice.
	/// </summary>
	private static readonly Dictionary<ObriZaApiSync, RunningSource> activeSources =
		new Dictionary<ObriZaApiSync, RunningSource>();
	/// <summary>
	/// A running sender as other charts see it; Draining is set when its chart begins stopping, so
	/// others wait rather than detach while it shuts down.
	/// </summary>
	private sealed class RunningSource {
		public string Native; public string Origin; public string Email; public bool Draining;
	}
	private string diagnosticSession = Guid.NewGuid().ToString("N");
	private string lastDiagnosticFailure = "";
	/// <summary>
	/// Pairs order observations, fills and confirmed positions per symbol to find a
	/// stop-loss/take-profit bracket to publish; rebuilt on each arm from the fills already in the
	/// spool.
	/// </summary>
	private SyncBracketTracker brackets = new SyncBracketTracker();
	/// <summary>
	/// Random key per live native order object, fed to the bracket tracker; removed when the order
	/// is Filled, Cancelled or Rejected, and capped at 10000 entries.
	/// </summary>
	private readonly Dictionary<NinjaTrader.Cbi.Order, string> orderKeys = new Dictionary<NinjaTrader.Cbi.Order, string>();
	/// <summary>
	/// Symbols that have had a live position callback; seeding from the account snapshot skips them
	/// so an older snapshot cannot overwrite a newer live position.
	/// </summary>
	private readonly HashSet<string> observedPositions = new HashSet<string>(StringComparer.Ordinal);
	/// <summary>
	/// Last recorded fingerprint per order, used to skip callbacks that changed nothing and to stop
	/// the startup seed from re-recording orders a live callback already saw.
	/// </summary>
	private readonly Dictionary<NinjaTrader.Cbi.Order, string> orderFingerprints = new Dictionary<NinjaTrader.Cbi.Order, string>();
	private string journalStatus = "Use Notes, SL/TP or the camera button after starting sync.";
	/// <summary>
	/// One journal write waiting for the evidence worker: the journal open at enqueue time, the
	/// write, a kind label for status text and a byte estimate counted against the buffer limit.
	/// </summary>
	private sealed class PendingEvidence {
		public SyncJournal Journal; public Action<SyncJournal> Save; public string Kind;
		public int Bytes; public int Generation;
	}
	private readonly Queue<PendingEvidence> evidenceQueue = new Queue<PendingEvidence>();
	/// <summary>
	/// Signalled whenever the evidence queue is empty; StopSync waits on it before disposing the
	/// spool.
	/// </summary>
	private readonly ManualResetEvent evidenceIdle = new ManualResetEvent(true);
	/// <summary>
	/// A parsed fill plus account name and order action; both are checked, and the action turned
	/// into Side, only when the fill is captured.
	/// </summary>
	private sealed class NativeSnapshot {
		public string Account;
		public string Action;
		public SyncFill Fill;
	}
	private Account nativeAccount;
	private EventHandler<ExecutionEventArgs> executionHandler;
	private ObriZa.ApiSync.SyncSpool spool;
	private ObriZa.ApiSync.SyncSender sender;
	private ObriZa.ApiSync.SyncJournal journal;
	private ObriZa.ApiSync.SyncJournalSender journalSender;
	private EventHandler<OrderEventArgs> orderHandler;
	private EventHandler<PositionEventArgs> positionHandler;
	private Button cameraButton;
	private Button targetsButton;
	private string accountLabel = "";
	private string selectedId = "";
	/// <summary>
	/// Automatic screenshots posted to the dispatcher but not finished; capped at 64 and
	/// decremented in the posted delegate's finally block.
	/// </summary>
	private int pendingScreenshots;
	private Button journalButton;
	private ObriZa.ApiSync.SyncJournalWindow journalWindow;
	private DateTime journalRefreshAt;
	private bool evidenceWorkerRunning;
	/// <summary>
	/// Once any optional evidence is dropped or fails to save, this stays set for the instance and
	/// the journal window keeps showing the gap notice.
	/// </summary>
	private bool evidenceCaptureGap;
	private int evidenceBytes;
	private ObriZa.ApiSync.SyncAccountDirectory directory;
	/// <summary>
	/// Binding hash of the credentials that fetched directory; the cache is used only while this
	/// equals CurrentBinding(), so edited credentials invalidate it.
	/// </summary>
	private string directoryBinding;
	/// <summary>
	/// Native account name sync was armed for; fills and order snapshots carrying any other name
	/// are rejected.
	/// </summary>
	private string armedAccount;
	/// <summary>
	/// Asset types the fetched directory reports as supported; CaptureSnapshot refuses fills of any
	/// other type.
	/// </summary>
	private string[] supportedAssets = new string[0];
	/// <summary>
	/// Zone used to turn native execution times into UTC: the override if set, else the NinjaTrader
	/// application zone. Set during arming before any execution callback is subscribed.
	/// </summary>
	private TimeZoneInfo executionZone;
	private bool enabled;
	private bool stopping;
	/// <summary>
	/// While set, fills are not captured, journal actions refuse and the button shows Needs
	/// attention; only a new load or start clears it.
	/// </summary>
	private bool captureFault;
	private bool discoveryPending;
	/// <summary>
	/// Live fills that arrive while recovery is replaying history; CompleteRecovery merges and
	/// drains them, and OnSyncExecution caps them at 10000.
	/// </summary>
	private readonly List<NativeSnapshot> recoveryBuffer = new List<NativeSnapshot>();
	private bool recovering;
	private string connectionStatus = "Not syncing. Click TV on the chart to open ObriZa Sync setup.";
	private string deliveryStatus = "";
	private string attemptedBinding;
	private readonly string profileDirectory = SyncProfileStore.DefaultDirectory;
	private readonly string spoolDirectory = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"ObriZa", "ApiSync");
	private Button setupButton;
	private StackPanel chartButtons;
	private ObriZa.ApiSync.SyncSetupWindow setupWindow;
	private DispatcherTimer setupTimer;
	private Dispatcher setupDispatcher;
	private bool terminated;
	/// <summary>
	/// Incremented by every connection attempt and every stop. Callbacks and background jobs
	/// capture the value as a ticket and return quietly when it no longer matches, which is how a
	/// pause cancels in-flight work.
	/// </summary>
	private int generation;
	private string profileNotice = "";
	private SyncSavedProfile savedProfile;
	/// <summary>
	/// Makes the saved profile load once per instance.
	/// </summary>
	private bool profileRead;
	/// <summary>
	/// True while this chart should start by itself from the saved profile; TryResumeSavedChart
	/// polls it and manual actions clear it.
	/// </summary>
	private bool resumePending;
	private bool rememberSignIn = true;
	/// <summary>
	/// Set only by a manual Start with Remember sign-in on, so FinishStart writes the profile once;
	/// automatic resume leaves it false because the profile already exists.
	/// </summary>
	private bool saveOnArm;
	/// <summary>
	/// Earliest next resume attempt: two seconds after the last, or 2, 4, 8 up to 64 seconds after
	/// transient failures counted in resumeRetries.
	/// </summary>
	private DateTime nextResumeCheck;
	private int resumeRetries;
	private const string OtherChartMessage = "This NinjaTrader account already has a sync sender running. Use the original chart's TV button. You can trade this account from other charts without logging in again.";

	/// <summary>
	/// SetDefaults fills property defaults, DataLoaded adds the chart buttons once a chart exists,
	/// and Terminated marks the instance dead, stops sync and removes the controls.
	/// </summary>
	protected override void OnStateChange() {
		if (State == State.SetDefaults) {
			Name = "ObriZaApiSync";
			Description = "Click OK to add this indicator, then click TV on the chart to open ObriZa Sync. Set up and start there; no further Apply step. No orders submitted.";
			IsOverlay = true;
			IsSuspendedWhileInactive = false;
			enabled = false;
			Email = "";
			SyncSecret = "";
			AccountName = "";
			ApiOrigin = "https://api.journal-sync.example";
			AllowLoopbackHttp = false;
			ExecutionTimezoneOverride = "";
			BatchSize = 100;
			MaximumRetainedEvents = 10000;
			MaximumSpoolMegabytes = 128;
			CaptureOrderHistory = true;
			MaximumJournalMegabytes = 256;
			AutoScreenshots = false;
			AutoSyncTargets = false;
			RecoverAvailableExecutions = false;
			RecoveryLookbackHours = 24;
		} else if (State == State.DataLoaded) {
			InitializeSetupControls();
		} else if (State == State.Terminated) {
			// Set before StopSync so dispatcher work already posted by InitializeSetupControls,
			// and every entry point that checks terminated, refuses to start anything during
			// teardown.
			lock (lifecycle) terminated = true;
			StopSync();
			DisposeSetupControls();
		}
	}

	/// <summary>
	/// Returns labels of the cached destination list only if it was fetched with the current email,
	/// secret and origin; a stale cache is discarded here as a side effect, leaving the result
	/// empty until Load accounts runs again.
	/// </summary>
	public string[] AccountChoices() {
		lock (lifecycle) {
			string binding = CurrentBinding();
			if (directoryBinding != binding) {
				directory = null;
				directoryBinding = null;
			}
			return directory == null ? new string[0] : directory.Accounts.Select(a => a.Label).ToArray();
		}
	}

	/// <summary>
	/// Copies settings into the new instance by reflection but gives it a fresh diagnostic session,
	/// disabled sync and a reset status line, so a clone never inherits running state.
	/// </summary>
	public override object Clone() {
		lock (lifecycle) {
			object clone = base.Clone();
			Type type = clone.GetType();
			CopyCloneField(type, clone, "diagnosticSession", typeof(string), Guid.NewGuid().ToString("N"));
			CopyCloneField(type, clone, "lastDiagnosticFailure", typeof(string), "");
			CopyCloneField(type, clone, "enabled", typeof(bool), false);
			CopyCloneProperty(type, clone, "Email", typeof(string), Email);
			CopyCloneProperty(type, clone, "AccountName", typeof(string), AccountName);
			// With a saved profile id the clone gets an empty secret and reloads it from the
			// profile store in ReadSavedProfile; only unsaved credentials are carried over
			// directly.
			CopyCloneProperty(type, clone, "SyncSecret", typeof(string),
				string.IsNullOrEmpty(SavedProfileId) ? SyncSecret : "");
			CopyCloneProperty(type, clone, "SavedProfileId", typeof(string), SavedProfileId);
			CopyCloneProperty(type, clone, "RememberSignIn", typeof(bool), RememberSignIn);
			CopyCloneProperty(type, clone, "ApiOrigin", typeof(string), ApiOrigin);
			CopyCloneProperty(type, clone, "AllowLoopbackHttp", typeof(bool), AllowLoopbackHttp);
			CopyCloneProperty(type, clone, "ExecutionTimezoneOverride", typeof(string), ExecutionTimezoneOverride);
			CopyCloneProperty(type, clone, "BatchSize", typeof(int), BatchSize);
			CopyCloneProperty(type, clone, "MaximumRetainedEvents", typeof(int), MaximumRetainedEvents);
			CopyCloneProperty(type, clone, "MaximumSpoolMegabytes", typeof(int), MaximumSpoolMegabytes);
			CopyCloneProperty(type, clone, "CaptureOrderHistory", typeof(bool), CaptureOrderHistory);
			CopyCloneProperty(type, clone, "MaximumJournalMegabytes", typeof(int), MaximumJournalMegabytes);
			CopyCloneProperty(type, clone, "RecoverAvailableExecutions", typeof(bool), RecoverAvailableExecutions);
			CopyCloneProperty(type, clone, "RecoveryLookbackHours", typeof(int), RecoveryLookbackHours);
			CopyCloneProperty(type, clone, "AutoScreenshots", typeof(bool), AutoScreenshots);
			CopyCloneProperty(type, clone, "AutoSyncTargets", typeof(bool), AutoSyncTargets);
			CopyCloneField(type, clone, "selectedId", typeof(string), selectedId);
			CopyCloneField(type, clone, "accountLabel", typeof(string), accountLabel);
			CopyCloneField(type, clone, "connectionStatus", typeof(string),
				"Not syncing. Click TV on the chart, then Load accounts and Start sync.");
			return clone;
		}
	}

	/// <summary>
	/// Sets a public property only if it exists, is writable, not indexed and of exactly the
	/// expected type; otherwise the value is skipped without an error.
	/// </summary>
	private static void CopyCloneProperty(Type target, object clone, string name,
		Type expectedType, object value) {
		PropertyInfo property = target.GetProperty(name,
			BindingFlags.Instance | BindingFlags.Public);
		if (property != null && property.CanWrite && property.PropertyType == expectedType &&
			property.GetIndexParameters().Length == 0)
			property.SetValue(clone, value, null);
	}

	/// <summary>
	/// Field counterpart of CopyCloneProperty; readonly fields and type mismatches are skipped
	/// without an error.
	/// </summary>
	private static void CopyCloneField(Type target, object clone, string name,
		Type expectedType, object value) {
		FieldInfo field = target.GetField(name,
			BindingFlags.Instance | BindingFlags.NonPublic);
		if (field != null && !field.IsInitOnly && field.FieldType == expectedType)
			field.SetValue(clone, value);
	}

	/// <summary>
	/// Posts control creation to the chart dispatcher because WPF elements belong to the UI thread;
	/// without a chart no buttons exist, so setup cannot be opened.
	/// </summary>
	private void InitializeSetupControls() {
		if (ChartControl == null) return;
		setupDispatcher = ChartControl.Dispatcher;
		setupDispatcher.InvokeAsync(delegate {
			lock (lifecycle) if (terminated) return;
			// Prevents a second button row if the delegate runs twice.
			if (setupButton != null) return;
			chartButtons = new StackPanel {
				Orientation = Orientation.Horizontal, Margin = new Thickness(0, 32, 8, 0),
				HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
			};
			setupButton = ChartButton("TV",
				"ObriZa Sync: open setup, load accounts, then Start sync.", 28);
			setupButton.Click += OpenSetup;
			chartButtons.Children.Add(setupButton);
			journalButton = ChartButton("Notes",
				"ObriZa Notes and Tags: attach to the latest trade automatically.", 40);
			journalButton.Click += OpenJournal;
			chartButtons.Children.Add(journalButton);
			targetsButton = ChartButton("SL/TP",
				"ObriZa Stop-loss / Take-profit: edit targets for the latest trade.", 40);
			targetsButton.Click += OpenTargets;
			chartButtons.Children.Add(targetsButton);
			cameraButton = ChartButton(
				new TextBlock { Text = "\uE722", FontSize = 13, FontFamily = new FontFamily("Segoe MDL2 Assets") },
				"ObriZa Camera: send this visible chart to the latest trade. Older trades are optional in Notes.", 28);
			cameraButton.Click += ManualCamera;
			chartButtons.Children.Add(cameraButton);
			UserControlCollection.Add(chartButtons);
			// Background-priority 250 ms tick drives RefreshSetup, which also attempts automatic
			// resume, so status and resume keep working while the windows are closed.
			setupTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250),
				DispatcherPriority.Background, RefreshSetup, setupDispatcher);
			setupTimer.Start();
			// Loads the saved sign-in under the lock; when none was loaded, first-run guidance is
			// printed instead.
			lock (lifecycle) ReadSavedProfile();
			if (savedProfile == null) Status("SYNC SETUP: open TV on one chart per NinjaTrader account. An armed chart captures fills across instruments.");
		});
	}
	
	/// <summary>
	/// The description doubles as tooltip and automation name, so assistive tools announce the same
	/// text users see on hover.
	/// </summary>
	private static Button ChartButton(object content, string description, double width) {
		Button button = new Button {
			Content = content, ToolTip = description, Width = width, MinWidth = width,
			Height = 24, MinHeight = 24, Padding = new Thickness(3, 0, 3, 0),
			Margin = new Thickness(2, 0, 0, 0), FontSize = 11,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center, IsTabStop = true,
			SnapsToDevicePixels = true
		};
		AutomationProperties.SetName(button, description);
		return button;
	}

	private void OpenSetup(object source, RoutedEventArgs args) {
		if (setupWindow != null) {
			setupWindow.Activate();
			return;
		}
		string email, secret, nativeName, origin;
		string[] nativeNames;
		lock (lifecycle) {
			if (terminated) return;
			email = Email; secret = SyncSecret; nativeName = AccountName; origin = ApiOrigin;
		}
		// Account.All is locked while enumerated because NinjaTrader can change it from other
		// threads; names are de-duplicated since one name can appear on several connections.
		lock (Account.All) {
			nativeNames = Account.All.Select(a => a.Name).Distinct().OrderBy(n => n)
				.ToArray();
		}
		setupWindow = new ObriZa.ApiSync.SyncSetupWindow(email, secret, nativeName, nativeNames,
			origin, LoadSetupAccounts, StartFromSetup, PauseFromSetup, AutoScreenshots, SetAutoScreenshots, AutoSyncTargets, SetAutoTargets);
		setupWindow.ConfigureRememberSignIn(RememberSignIn, SetRememberSignIn, ForgetFromSetup, CancelPendingResume);
		setupWindow.ConfigureDiagnostics(SyncDiagnostics.Shared.FolderPath, SyncDiagnostics.Build,
			OpenLogs, CopyDiagnostics);
		if (ChartControl != null) setupWindow.Owner = Window.GetWindow(ChartControl);
		// Clearing the field makes the next click build a new window instead of activating a
		// closed one.
		setupWindow.Closed += (_, __) => setupWindow = null;
		setupWindow.Show();
		RefreshSetup(null, EventArgs.Empty);
	}
	/// <summary>
	/// Opens or refocuses the journal window; its callbacks are the Save* methods,
	/// SelectJournalTrade and AttachOrderObservation below.
	/// </summary>
	private void OpenJournal(object source, RoutedEventArgs args) {
		if (journalWindow != null) { journalWindow.ShowSection("notes"); journalWindow.Activate(); return; }
		journalWindow = new ObriZa.ApiSync.SyncJournalWindow(SaveJournalNote, SaveChartScreenshot,
			AttachOrderObservation, SaveJournalTargets, SelectJournalTrade, SaveJournalTags);
		if (ChartControl != null) journalWindow.Owner = Window.GetWindow(ChartControl);
		journalWindow.Closed += delegate { journalWindow = null; };
		// MinValue makes the next RefreshSetup render journal data at once instead of waiting for
		// the two-second throttle.
		journalRefreshAt = DateTime.MinValue;
		journalWindow.Show();
		RefreshSetup(null, EventArgs.Empty);
	}
	private void OpenTargets(object source, RoutedEventArgs args) {
		OpenJournal(source, args);
		if (journalWindow != null) journalWindow.ShowSection("targets");
	}
	private void SetAutoScreenshots(bool value) {
		lock (lifecycle) AutoScreenshots = value;
	}
	/// <summary>
	/// Turning automatic targets on re-checks every symbol with a live position, then seeds from
	/// the account's current positions and orders; SeedNativePositions is called outside the lock
	/// because it takes the lock itself.
	/// </summary>
	private void SetAutoTargets(bool value) {
		lock (lifecycle) {
			AutoSyncTargets = value;
			if (value) foreach (string symbol in observedPositions.ToArray()) TryQueueBracketLocked(symbol);
		}
		if (value) SeedNativePositions();
	}
	/// <summary>
	/// Sends the visible chart to the newest captured fill; any failure (sync not armed, no fill,
	/// chart not the selected tab) falls back to opening the screenshot section with guidance.
	/// </summary>
	private void ManualCamera(object source, RoutedEventArgs args) {
		try {
			SyncFill latest;
			lock (lifecycle) latest = RecentJournalFills(1).FirstOrDefault();
			if (latest == null) throw new InvalidOperationException("JOURNAL_NO_RECENT_TRADE");
			SaveChartScreenshot(latest.NativeFillId);
		} catch {
			Status("JOURNAL CAMERA: start sync and keep this chart visible. The latest captured trade is attached automatically when available.");
			OpenJournal(source, args);
			if (journalWindow != null) journalWindow.ShowSection("screenshot");
		}
	}
	/// <summary>
	/// Newest first: by execution time, then numeric native id, then id string. Example: two fills
	/// at the same time with ids 9 and 10 put 10 first, where a plain string order would put 9
	/// first. Callers hold the lifecycle lock.
	/// </summary>
	private SyncFill[] RecentJournalFills(int maximum) {
		return spool == null ? new SyncFill[0] : spool.CapturedFills(100000)
			.OrderByDescending(f => f.ExecutedAtUtc)
			.ThenByDescending(f => NativeFillNumber(f.NativeFillId))
			.ThenByDescending(f => f.NativeFillId, StringComparer.Ordinal)
			.Take(maximum).ToArray();
	}
	/// <summary>
	/// NumberStyles.None rejects signs, spaces and separators, so such ids and non-numeric ids give
	/// -1 and sort after numeric ids at the same time.
	/// </summary>
	private static long NativeFillNumber(string id) {
		long value;
		return long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : -1;
	}
	/// <summary>
	/// Callers hold the lifecycle lock. Requires running, fault-free sync with spool and journal
	/// open; an empty id means the newest fill, otherwise the id must match exactly one captured
	/// fill, and SingleOrDefault throws on duplicates.
	/// </summary>
	private SyncFill RequireJournalFill(string fillId) {
		if (terminated || !enabled || stopping || captureFault || spool == null || journal == null)
			throw new InvalidOperationException("JOURNAL_NOT_ARMED");
		SyncFill fill = string.IsNullOrEmpty(fillId)
			? RecentJournalFills(1).FirstOrDefault()
			: spool.CapturedFills(100000).SingleOrDefault(e => e.NativeFillId == fillId);
		if (fill == null) throw new InvalidOperationException("JOURNAL_NO_RECENT_TRADE");
		return fill;
	}
	/// <summary>
	/// Notes, tags and targets are written to the journal under the lock, keyed by native fill id
	/// and symbol; the status text reports them as queued, not delivered.
	/// </summary>
	private void SaveJournalNote(string fillId, string title, string text) {
		lock (lifecycle) {
			SyncFill fill = RequireJournalFill(fillId);
			journal.CaptureNote(fill.NativeFillId, fill.Symbol, title, text);
			journalStatus = "JOURNAL NOTE QUEUED: saved to disk; waiting for the execution's exact trade and API acknowledgement.";
		}
	}
	private void SaveJournalTags(string fillId, string[] tags) {
		lock (lifecycle) {
			SyncFill fill = RequireJournalFill(fillId);
			journal.CaptureTags(fill.NativeFillId, fill.Symbol, tags);
			journalStatus = "JOURNAL TAGS QUEUED: saved for this trade; existing tags are preserved.";
		}
	}
	/// <summary>
	/// Manual targets carry the source tag "manual", apart from the "oco-" tags of automatic
	/// brackets.
	/// </summary>
	private void SaveJournalTargets(string fillId, decimal? stopLoss, decimal? profitTarget) {
		lock (lifecycle) {
			SyncFill fill = RequireJournalFill(fillId);
			journal.CaptureTargets(fill.NativeFillId, fill.Symbol, stopLoss, profitTarget, "manual");
			journalStatus = "JOURNAL TARGETS QUEUED: stop-loss/take-profit saved for delivery to the selected trade.";
		}
	}
	/// <summary>
	/// Needs only an open journal and running sync, not a captured fill, because the entry id names
	/// a journal record.
	/// </summary>
	private void SelectJournalTrade(string entryId, string tradeRef) {
		lock (lifecycle) {
			if (journal == null || stopping || !enabled) throw new InvalidOperationException("JOURNAL_NOT_ARMED");
			journal.SelectTrade(entryId, tradeRef);
			journalStatus = "JOURNAL TARGET SELECTED: retained request will continue delivery.";
		}
	}
	/// <summary>
	/// Copies a recorded order observation's title and text onto a fill as a note; the entry must
	/// be among the latest 500, of kind order and on the fill's symbol, or the selection is
	/// refused.
	/// </summary>
	private void AttachOrderObservation(string entryId, string fillId) {
		SyncFill fill;
		lock (lifecycle) {
			fill = RequireJournalFill(fillId);
			SyncJournalEntry entry = journal.Entries(500).SingleOrDefault(e =>
				e.Id == entryId && e.Kind == "order" && e.Symbol == fill.Symbol);
			if (entry == null) throw new InvalidOperationException("JOURNAL_ORDER_SELECTION_INVALID");
			journal.CaptureNote(fill.NativeFillId, fill.Symbol, entry.Title, entry.Text);
			journalStatus = "JOURNAL ORDER NOTE QUEUED: selected observation retained for this execution. Trade targets are unchanged.";
		}
	}
	private void SaveChartScreenshot(string fillId) { CaptureChartScreenshot(fillId, false); }
	/// <summary>
	/// Resolves the fill and takes the generation ticket under the lock, renders the PNG on the
	/// chart thread without the lock, then re-checks the ticket before queuing, so a capture that
	/// straddles a pause is discarded.
	/// </summary>
	private void CaptureChartScreenshot(string fillId, bool requireMatchingInstrument) {
	        string symbol; int ticket;
		lock (lifecycle) {
			SyncFill fill = RequireJournalFill(fillId);
			fillId = fill.NativeFillId; symbol = fill.Symbol; ticket = generation;
		}
		// Rendering needs the chart's dispatcher thread; calls from any other thread are refused,
		// not marshalled.
		if (ChartControl == null || !ChartControl.Dispatcher.CheckAccess()) throw new InvalidOperationException("JOURNAL_CHART_UNAVAILABLE");
		Chart chart = Window.GetWindow(ChartControl) as Chart;
		TabItem tab = chart == null ? null : chart.MainTabControl.SelectedItem as TabItem;
		ChartTab chartTab = tab == null ? null : tab.Content as ChartTab;
		// The chart must be its window's selected tab, otherwise the image would show another
		// chart; automatic captures also need this chart's instrument to match the fill's symbol.
		if (chartTab == null || chartTab.ChartControl != ChartControl ||
			(requireMatchingInstrument && (Instrument == null || CanonicalSymbol(Instrument) != symbol)))
			throw new InvalidOperationException("JOURNAL_SELECT_MATCHING_VISIBLE_CHART");
		byte[] png = SyncChartCapture.Capture(chart, true);
		lock (lifecycle) journalStatus = "JOURNAL SCREENSHOT: saving PNG and queuing upload...";
		lock (lifecycle) {
			if (ticket != generation || journal == null || stopping || !enabled)
				throw new InvalidOperationException("JOURNAL_CAPTURE_CANCELLED");
			// The PNG length is the byte estimate counted against the evidence buffer; the save
			// itself runs later on the evidence worker.
			QueueEvidenceLocked(j => j.CaptureScreenshot(fillId, symbol, png, true), "SCREENSHOT", png.Length, ticket);
		}
	}
	/// <summary>
	/// Called under the lifecycle lock from CaptureSnapshot for live fills. Returns silently unless
	/// auto screenshots are on and this chart shows the fill's instrument, so each chart
	/// photographs only its own symbol.
	/// </summary>
	private void ScheduleAutomaticScreenshot(string fillId, string symbol) {
		if (!AutoScreenshots || ChartControl == null || Instrument == null ||
			CanonicalSymbol(Instrument) != symbol) return;
		// Beyond 64 waiting captures the screenshot is dropped and the gap flag set; fill capture
		// goes on.
		if (pendingScreenshots >= 64) {
			evidenceCaptureGap = true;
			Status("JOURNAL SCREENSHOT GAP: chart capture queue is full; fills continue.");
			return;
		}
		int ticket = generation;
		DateTime requested = DateTime.UtcNow;
		++pendingScreenshots;
		ChartControl.Dispatcher.InvokeAsync(delegate {
			try {
				// The posted work re-checks under the lock: a new generation, paused sync,
				// disabled option or more than 15 seconds since the fill cancels the capture.
				lock (lifecycle) if (ticket != generation || !enabled || stopping ||
					!AutoScreenshots || DateTime.UtcNow - requested > TimeSpan.FromSeconds(15)) {
					Status("JOURNAL SCREENSHOT SKIPPED: capture expired or sync paused; fills continue."); return;
				}
				CaptureChartScreenshot(fillId, true);
			} catch { Status("JOURNAL SCREENSHOT NOT CAPTURED: the matching chart must be visible; fill sync continues."); }
			finally { lock (lifecycle) --pendingScreenshots; }
		});
	}
	private static string CanonicalSymbol(NinjaTrader.Cbi.Instrument instrument) {
		if (instrument == null || instrument.MasterInstrument == null) throw new InvalidOperationException("SYNC_INSTRUMENT_MISSING");
		string symbol = instrument.MasterInstrument.Name;
		if (instrument.MasterInstrument.InstrumentType.ToString() == "Cfd")
			symbol = symbol.TrimStart('@').ToUpperInvariant();
		if (instrument.MasterInstrument.InstrumentType == NinjaTrader.Cbi.InstrumentType.Future)
			symbol += " " + instrument.Expiry.ToString("MM-yy", CultureInfo.InvariantCulture);
		return symbol;
	}
	/// <summary>
	/// Order callbacks are turned into snapshots outside the lock; a missing field or unsupported
	/// instrument only sets journal status, so order problems never touch fill capture.
	/// </summary>
	private void OnSyncOrder(object source, OrderEventArgs args, int ticket) {
		SyncOrderSnapshot snapshot; NinjaTrader.Cbi.Order order;
		try {
			if (args == null || args.Order == null) return;
			order = args.Order;
			snapshot = new SyncOrderSnapshot {
				Account = order.Account.Name, Symbol = CanonicalSymbol(order.Instrument),
				OrderId = args.OrderId, Oco = order.Oco,
				FromEntrySignal = order.FromEntrySignal, Name = order.Name, Action = order.OrderAction.ToString(),
				OrderType = order.OrderType.ToString(), OrderState = args.OrderState.ToString(),
				Quantity = Convert.ToDecimal(args.Quantity), Filled = Convert.ToDecimal(args.Filled),
				StopPrice = Convert.ToDecimal(args.StopPrice),
				LimitPrice = Convert.ToDecimal(args.LimitPrice),
				AverageFillPrice = Convert.ToDecimal(args.AverageFillPrice), ObservedAtUtc = DateTime.UtcNow
			};
		} catch {
			lock (lifecycle) if (ticket == generation) journalStatus = "JOURNAL ORDER NOT RECORDED: unsupported/missing callback metadata; fills continue.";
			return;
		}
		RecordOrderSnapshot(order, snapshot, ticket, false);
	}
	/// <summary>
	/// Shared by live order callbacks and startup seeding; returns without effect if the generation
	/// changed, sync is off, the journal is missing or the order belongs to another account.
	/// </summary>
	private void RecordOrderSnapshot(NinjaTrader.Cbi.Order order, SyncOrderSnapshot snapshot, int ticket, bool seed) {
		lock (lifecycle) {
			if (ticket != generation || !enabled || stopping || journal == null || snapshot.Account != armedAccount) return;
			// A seeded snapshot never replaces one already recorded for the order, since a live
			// callback may have arrived first with newer state.
			if (seed && orderFingerprints.ContainsKey(order)) return;
			try {
				string fingerprint = snapshot.Fingerprint(), previous;
				// An unchanged fingerprint means nothing new, so repeated identical callbacks
				// queue no duplicate evidence.
				if (orderFingerprints.TryGetValue(order, out previous) && previous == fingerprint) return;
				string key;
				if (!orderKeys.TryGetValue(order, out key)) {
					// The throw at 10000 keyed orders is caught below and only reported.
					if (orderKeys.Count >= 10000) throw new InvalidOperationException("JOURNAL_ORDER_LIMIT");
					key = Guid.NewGuid().ToString("D");
					orderKeys.Add(order, key);
				}
				brackets.ObserveOrder(key, snapshot);
				// Each order item counts as 20000 bytes against the evidence buffer; a full buffer
				// throws into the catch before the fingerprint is stored.
				if (CaptureOrderHistory) QueueEvidenceLocked(
					j => j.CaptureOrder(snapshot), "ORDER", 20000, ticket);
				orderFingerprints[order] = fingerprint; TryQueueBracketLocked(snapshot.Symbol);
				// Terminal states release the order's key and fingerprint so both maps shrink as
				// orders finish.
				if (snapshot.OrderState == "Filled" || snapshot.OrderState == "Cancelled" || snapshot.OrderState == "Rejected") {
					orderKeys.Remove(order); orderFingerprints.Remove(order);
				}
			} catch { journalStatus = "JOURNAL ORDER NOT RECORDED: local evidence capacity/integrity needs attention; fill sync continues."; }
		}
	}
	/// <summary>
	/// Signed quantity: long positive, short negative, flat or removed zero; Short with quantity 2
	/// gives -2.
	/// </summary>
	private void OnSyncPosition(object source, PositionEventArgs args, int ticket) {
		string symbol; decimal signed;
		try { symbol = CanonicalSymbol(args.Position.Instrument);
			signed = args.Operation == Operation.Remove ? 0m :
				args.MarketPosition == MarketPosition.Long ? Convert.ToDecimal(args.Quantity) :
				args.MarketPosition == MarketPosition.Short ? -Convert.ToDecimal(args.Quantity) : 0m;
		} catch { return; }
		lock (lifecycle) {
			// Comparing the source with nativeAccount also rejects late events once StopSync has
			// cleared or replaced it.
			if (ticket != generation || stopping || !enabled || source != nativeAccount) return;
			observedPositions.Add(symbol); brackets.ConfirmPosition(symbol, signed); TryQueueBracketLocked(symbol);
		}
	}
	/// <summary>
	/// Caller holds the lifecycle lock. Publishes the tracker's bracket for a symbol as journal
	/// targets only with automatic targets on, an open journal, sync running without fault or
	/// recovery, and only when the tracker says that candidate is not yet published.
	/// </summary>
	private void TryQueueBracketLocked(string symbol) {
		if (!AutoSyncTargets || journal == null || recovering || stopping || captureFault || !enabled) return;
		SyncBracketTarget target = brackets.Candidate(symbol);
		if (!brackets.NeedsPublish(target)) return;
		try {
			// The tag is "oco-" plus the first 32 characters of the hash of the bracket group, so
			// one group always gets the same tag; Published is recorded only after the journal
			// write succeeds.
			journal.CaptureTargets(target.FillId, target.Symbol, target.StopLoss, target.ProfitTarget,
				"oco-" + SyncSpool.Hash(Encoding.UTF8.GetBytes(target.Group)).Substring(0, 32));
			brackets.Published(target);
			journalStatus = "JOURNAL BRACKET QUEUED: matched stop-loss and take-profit will update this execution's ObriZa trade.";
		} catch { Status("JOURNAL TARGETS NOT QUEUED: preserve evidence and inspect disk capacity; fills continue."); }
	}
	/// <summary>
	/// Takes a one-time snapshot of the armed account's positions and orders on a pool thread; each
	/// NinjaTrader collection lock is released before the lifecycle lock is taken, so they are
	/// never held together.
	/// </summary>
	private void SeedNativePositions() {
		Account account; int ticket;
		lock (lifecycle) { account = nativeAccount; ticket = generation; if (account == null || !enabled || stopping) return; }
		ThreadPool.QueueUserWorkItem(_ => {
			try {
				Tuple<string, decimal>[] positions; Tuple<NinjaTrader.Cbi.Order, SyncOrderSnapshot>[] snapshots;
				lock (account.Positions) positions = account.Positions.Select(p => Tuple.Create(CanonicalSymbol(p.Instrument),
					p.MarketPosition == MarketPosition.Long ? Convert.ToDecimal(p.Quantity) :
					p.MarketPosition == MarketPosition.Short ? -Convert.ToDecimal(p.Quantity) : 0m)).ToArray();
				// Snapshot positions apply only to symbols with no live position callback yet,
				// then may publish a bracket.
				lock (lifecycle) { if (ticket != generation || stopping || !enabled) return; foreach (Tuple<string, decimal> p in positions) if (!observedPositions.Contains(p.Item1)) { brackets.ConfirmPosition(p.Item1, p.Item2); TryQueueBracketLocked(p.Item1); } }
				lock (account.Orders) snapshots = account.Orders.Select(o => Tuple.Create(o, new SyncOrderSnapshot {
					Account = account.Name, Symbol = CanonicalSymbol(o.Instrument), OrderId = o.OrderId,
					Oco = o.Oco, FromEntrySignal = o.FromEntrySignal, Name = o.Name,
					Action = o.OrderAction.ToString(), OrderType = o.OrderType.ToString(),
					OrderState = o.OrderState.ToString(), Quantity = Convert.ToDecimal(o.Quantity),
					Filled = Convert.ToDecimal(o.Filled), StopPrice = Convert.ToDecimal(o.StopPrice),
					LimitPrice = Convert.ToDecimal(o.LimitPrice), AverageFillPrice = Convert.ToDecimal(o.AverageFillPrice),
					ObservedAtUtc = DateTime.UtcNow })).ToArray();
				// Orders go through RecordOrderSnapshot with seed set, which skips any order a
				// live callback already recorded.
				foreach (var snapshot in snapshots) RecordOrderSnapshot(snapshot.Item1, snapshot.Item2, ticket, true);
			} catch {
				// Read failures are reported only while the same sync is still running; live
				// updates keep feeding the tracker.
				lock (lifecycle) if (ticket == generation && enabled && !stopping) Status("JOURNAL BRACKET SNAPSHOT UNAVAILABLE: use SL/TP to enter targets, or wait for current account updates.");
			}
		});
	}
	/// <summary>
	/// Caller holds the lifecycle lock. Adds one journal write to a bounded queue drained by a
	/// single pool-thread worker, so disk writes run outside the lock in arrival order.
	/// </summary>
	private void QueueEvidenceLocked(Action<SyncJournal> save, string kind, int bytes, int ticket) {
		// Limits are 256 items or 32 << 20 = 33,554,432 bytes; 31 MiB queued plus a 2 MiB
		// screenshot is refused. A refusal sets the gap flag and throws so the caller's own catch
		// reports it.
		if (evidenceQueue.Count >= 256 || evidenceBytes + bytes > 32 << 20) {
			evidenceCaptureGap = true;
			journalStatus = "JOURNAL CAPTURE GAP: optional evidence buffer full; this observation was not acknowledged. Fill sync continues.";
			Status(journalStatus);
			throw new InvalidOperationException("JOURNAL_CAPTURE_BUFFER_FULL");
		}
		// The journal is stored with the item, so the write targets the journal open when it was
		// queued.
		evidenceQueue.Enqueue(new PendingEvidence { Journal = journal, Save = save, Kind = kind, Bytes = bytes, Generation = ticket });
		// Resetting evidenceIdle makes StopSync wait until this item is processed.
		evidenceBytes += bytes; evidenceIdle.Reset();
		// The flag is cleared under the same lock that sees the queue empty, so a concurrently
		// added item is either dequeued by the running worker or starts a new one.
		if (evidenceWorkerRunning) return;
		evidenceWorkerRunning = true;
		ThreadPool.QueueUserWorkItem(_ => {
			while (true) {
				PendingEvidence item;
				lock (lifecycle) {
					if (evidenceQueue.Count == 0) { evidenceWorkerRunning = false; evidenceIdle.Set(); break; }
					item = evidenceQueue.Dequeue();
				}
				bool saved = false;
				// Failures are swallowed and reported below as a capture gap; the worker keeps
				// draining.
				try { item.Save(item.Journal); saved = true; } catch { }
				lock (lifecycle) {
					// Bytes are released whether or not the save succeeded, freeing room for later
					// items.
					evidenceBytes -= item.Bytes;
					if (!saved) {
						evidenceCaptureGap = true;
						journalStatus = "JOURNAL CAPTURE GAP: " + item.Kind + " could not be saved; inspect disk capacity/permissions. Fill sync continues.";
						Status(journalStatus);
					} else if (item.Kind == "SCREENSHOT") {
						journalStatus = "JOURNAL SCREENSHOT QUEUED: PNG saved durably; waiting for trade resolution and confirmed image upload.";
					}
				}
			}
		});
	}

	/// <summary>
	/// Runs every 250 ms from the timer and after windows open. State is copied under the lock,
	/// then WPF controls are updated outside it; journal data refreshes at most every two seconds.
	/// </summary>
	private void RefreshSetup(object source, EventArgs args) {
		// Resume is attempted only once the timer exists, that is after chart controls were built.
		if (setupTimer != null) TryResumeSavedChart();
		ObriZa.ApiSync.SyncAccountChoice[] accounts;
		string currentAccountId;
		string status;
		string buttonState;
		bool discovering, sending, canStart, isTerminated;
		lock (lifecycle) {
			isTerminated = terminated;
			// Stopping counts as discovering, so Start stays disabled while a previous sender
			// drains.
			sending = sender != null && enabled; discovering = discoveryPending || stopping;
			canStart = !discovering && !sending && !isTerminated &&
				State == State.Realtime;
			bool directoryCurrent = directory != null && directoryBinding == CurrentBinding();
			// Without a current directory, a saved profile whose mapping still matches is offered
			// as the only destination, so a restored chart can start without Load accounts.
			ObriZa.ApiSync.SyncAccountChoice saved = directoryCurrent || !SavedMappingMatches() ? null :
				new ObriZa.ApiSync.SyncAccountChoice {
					AccountId = savedProfile.DestinationId,
					Label = savedProfile.DestinationLabel
				};
			accounts = directoryCurrent ? directory.Accounts :
				saved == null ? new ObriZa.ApiSync.SyncAccountChoice[0] :
				new[] { saved };
			currentAccountId = selectedId;
			status = connectionStatus;
			if (canStart && directoryCurrent && accounts.Length != 0 &&
				string.IsNullOrEmpty(SyncSecret)) canStart = false;
			if (!isTerminated && !discovering && !sending && State != State.Realtime)
				status += "\nWaiting for the chart to reach real-time. Connect NinjaTrader before starting sync.";
			if (sending && !string.IsNullOrEmpty(deliveryStatus))
				status += "\n" + deliveryStatus;
			string retry = sender == null ? "" : sender.RetryStatus;
			if (sending && !string.IsNullOrEmpty(retry)) {
				// Sender retry text replaces the headline: APPLICATION_PENDING means the server
				// holds the batch but has not applied it, anything else means uploads are
				// unconfirmed; deliveryStatus is appended only when it is not itself a retry or
				// pending line.
				status = (retry.StartsWith("SYNC APPLICATION_PENDING", StringComparison.Ordinal)
					? "DELIVERY PENDING: the server accepted the batch but has not applied the trades. Local capture continues.\n"
					: "DELIVERY RETRYING: uploads are not confirmed. Local capture continues.\n") + connectionStatus;
				if (!string.IsNullOrEmpty(deliveryStatus) &&
					!deliveryStatus.StartsWith("SYNC RETRY", StringComparison.Ordinal) &&
					!deliveryStatus.StartsWith("SYNC APPLICATION_PENDING", StringComparison.Ordinal))
					status += "\n" + deliveryStatus;
				status += "\n" + retry;
			}
			buttonState = "ObriZa Sync - " + (isTerminated ? "Removed" :
				captureFault ? "Needs attention" : stopping ? "Pausing..." :
				discoveryPending ? "Connecting..." :
				sending && !string.IsNullOrEmpty(retry) ? "Delivery retrying" :
				sending ? "Capture active" : "Setup / Paused");
		}
		if (setupButton != null) {
			setupButton.Content = "TV"; setupButton.ToolTip = buttonState + ". Click to view status and open logs.";
			AutomationProperties.SetName(setupButton, buttonState);
		}
		// Reads up to 200 fills and entries, hence the throttle; any read failure renders the
		// window as not armed.
		if (journalWindow != null && DateTime.UtcNow >= journalRefreshAt) {
			journalRefreshAt = DateTime.UtcNow.AddSeconds(2);
			bool armed;
			SyncFill[] orderedFills;
			SyncJournalEntry[] entries;
			SyncJournalPending[] unresolved;
			string detail;
			lock (lifecycle) {
				armed = !terminated && !stopping && enabled && !captureFault && journal != null && spool != null;
				try {
					orderedFills = armed ? RecentJournalFills(200) : new SyncFill[0];
					entries = armed ? journal.Entries(200) : new SyncJournalEntry[0];
					unresolved = armed ? journal.PendingSelections() : new SyncJournalPending[0];
				} catch { orderedFills = new SyncFill[0]; entries = new SyncJournalEntry[0]; unresolved = new SyncJournalPending[0]; armed = false; }
				detail = journalStatus;
				// The journal sender's attention text is appended unless it equals the current
				// status, so the line is not doubled.
				string updateGap = journalSender == null ? "" : journalSender.AttentionStatus;
				if (!string.IsNullOrEmpty(updateGap) && detail != updateGap) detail += "\n" + updateGap;
				if (!armed) detail = captureFault
					? "Sync needs attention. Resolve the sync error to resume journal actions. " + connectionStatus
					: "Start sync from ObriZa Sync to attach notes, tags, screenshots and targets to your latest trade automatically.";
				if (evidenceCaptureGap) detail += "\nSome optional evidence was not captured. Use TV > Open logs; retained records and fills are preserved.";
			}
			journalWindow.Render(orderedFills, entries, detail, armed, unresolved);
			journalWindow.RenderAutomaticTargets(AutoSyncTargets);
		}
		if (setupWindow != null) {
			setupWindow.Render(accounts, currentAccountId, status,
				discovering, sending, canStart, isTerminated);
			RunningSource[] otherSources;
			string occupiedAccounts;
			// Native accounts other charts are actively sending for; draining senders are left
			// out.
			lock (sendersGate) otherSources = activeSources.Where(pair => pair.Key != this && !pair.Value.Draining).Select(pair => pair.Value).ToArray();
			occupiedAccounts = string.Join(", ", otherSources.Select(running => running.Native).Distinct().OrderBy(name => name));
			lock (lifecycle) setupWindow.RenderSavedSignIn(!string.IsNullOrEmpty(SavedProfileId),
				resumePending, profileNotice, occupiedAccounts);
			setupWindow.RenderDiagnostics(SyncDiagnostics.Shared.FailureStatus);
			string[] nativeNames;
			lock (Account.All) nativeNames = Account.All.Select(a => a.Name)
				.Distinct().OrderBy(n => n).ToArray();
			setupWindow.RefreshNativeAccounts(nativeNames);
		}
	}
	/// <summary>
	/// Posted to the chart dispatcher unless it is already shutting down; click handlers and the
	/// timer tick are detached before references are dropped.
	/// </summary>
	private void DisposeSetupControls() {
		Dispatcher dispatcher = setupDispatcher;
		if (dispatcher == null || dispatcher.HasShutdownStarted) return;
		dispatcher.InvokeAsync(delegate {
			if (setupTimer != null) {
				setupTimer.Stop(); setupTimer.Tick -= RefreshSetup; setupTimer = null;
			}
			if (setupWindow != null) { setupWindow.Close(); setupWindow = null; }
			if (journalWindow != null) { journalWindow.Close(); journalWindow = null; }
			if (cameraButton != null) { cameraButton.Click -= ManualCamera; cameraButton = null; }
			if (targetsButton != null) { targetsButton.Click -= OpenTargets; targetsButton = null; }
			if (journalButton != null) { journalButton.Click -= OpenJournal; journalButton = null; }
			if (setupButton != null) { setupButton.Click -= OpenSetup; setupButton = null; }
			if (chartButtons != null) { UserControlCollection.Remove(chartButtons); chartButtons.Children.Clear(); chartButtons = null; }
		});
	}
	/// <summary>
	/// Accepted only when nothing is running or pending. Stores the typed credentials and native
	/// account, drops a directory and selection fetched with other credentials, clears a prior
	/// fault and starts a list-only connection.
	/// </summary>
	private void LoadSetupAccounts(string email, string secret, string ntAccount) {
		lock (lifecycle) {
			if (terminated || enabled || discoveryPending || stopping ||
				spool != null || sender != null) return;
			resumePending = false;
			Email = email; SyncSecret = secret; AccountName = ntAccount;
			if (directoryBinding != CurrentBinding()) { directory = null; directoryBinding = null;
				selectedId = ""; accountLabel = ""; }
			captureFault = false;
			deliveryStatus = "";
			QueueConnection(false);
		}
	}
	/// <summary>
	/// Needs real time and a destination from the current directory or, with no directory loaded,
	/// from a saved profile whose mapping still matches; the native account must resolve to one
	/// match and its currency be accepted before enabled is set and arming is queued.
	/// </summary>
	private void StartFromSetup(string accountId) {
		lock (lifecycle) {
			if (terminated || enabled || discoveryPending || stopping ||
				spool != null || sender != null) return;
			if (State != State.Realtime) {
				connectionStatus = "Not syncing. Connect NinjaTrader and wait for the chart to reach real-time, then click Start sync.";
				return;
			}
			ObriZa.ApiSync.SyncAccountChoice selected = directory != null &&
				directoryBinding == CurrentBinding() ?
				directory.Accounts.SingleOrDefault(a => a.AccountId == accountId) : null;
			ObriZa.ApiSync.SyncAccountChoice restored = selected != null ? null :
				directory == null && SavedMappingMatches() &&
				savedProfile.DestinationId == accountId ? selected = new ObriZa.ApiSync.SyncAccountChoice {
					AccountId = accountId, Label = savedProfile.DestinationLabel
				} : null;
			if (restored != null) selected = restored;
			if (selected == null) {
				connectionStatus = "Not syncing. Click Load accounts, then select the ObriZa destination before Start sync.";
				return;
			}
			string resolutionProblem;
			NinjaTrader.Cbi.Account[] natives = NativeAccountMatches(AccountName, out resolutionProblem);
			if (resolutionProblem != null) {
				connectionStatus = resolutionProblem;
				Status("SYNC SETUP: " + resolutionProblem);
				return;
			}
			// CurrencyCode throws for a denomination it does not accept; only that throw matters
			// here, the result is unused.
			try {
				ObriZa.ApiSync.ExportContracts.NinjaTraderContractInfo.CurrencyCode(natives[0].Denomination);
			} catch {
				connectionStatus = "Not syncing. Unsupported account currency.";
				return;
			}
			selectedId = selected.AccountId; accountLabel = selected.Label; enabled = true;
			// saveOnArm follows Remember sign-in, so FinishStart writes the profile only after a
			// manual start.
			resumePending = false; saveOnArm = RememberSignIn; deliveryStatus = "";
			QueueConnection(true);
		}
	}
	/// <summary>
	/// One match is returned as is; several are narrowed to connected ones. Example: two accounts
	/// share a name and one is connected, so that one is returned; if both are connected the
	/// problem text lists each connection name and status.
	/// </summary>
	private static NinjaTrader.Cbi.Account[] NativeAccountMatches(string name, out string problem) {
		NinjaTrader.Cbi.Account[] matches;
		lock (NinjaTrader.Cbi.Account.All)
			matches = NinjaTrader.Cbi.Account.All.Where(a => a.Name == name).ToArray();
		NinjaTrader.Cbi.Account[] connected = matches.Length > 1 ?
			matches.Where(a => a.ConnectionStatus == NinjaTrader.Cbi.ConnectionStatus.Connected).ToArray() : matches;
		problem = null;
		if (string.IsNullOrWhiteSpace(name) || matches.Length == 0)
			problem = "Not syncing. Select an available NinjaTrader account and click Load accounts again.";
		else if (connected.Length != 1) problem = "Not syncing. NinjaTrader lists " +
			matches.Length.ToString(CultureInfo.InvariantCulture) + " accounts named " + name + " (" +
			string.Join(", ", matches.Select(a => (a.Connection != null && a.Connection.Options != null ? a.Connection.Options.Name : "no connection") +
				": " + a.ConnectionStatus.ToString())) +
			"). Keep only one of these connections connected, then click Start sync.";
		return connected;
	}
	/// <summary>
	/// True only when the saved profile agrees with the current native account, destination id,
	/// email ignoring case, secret and normalized origin.
	/// </summary>
	private bool SavedMappingMatches() {
		return savedProfile != null && savedProfile.NativeAccount == AccountName &&
			savedProfile.DestinationId == selectedId &&
			string.Equals(savedProfile.Email, Email, StringComparison.OrdinalIgnoreCase) &&
			savedProfile.Secret == SyncSecret && MatchesSavedOrigin(savedProfile);
	}
	/// <summary>
	/// An origin that cannot be normalized counts as a mismatch.
	/// </summary>
	private bool MatchesSavedOrigin(SyncSavedProfile profile) {
		try { return profile.Origin == SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp); }
		catch { return false; }
	}
	/// <summary>
	/// Caller holds the lifecycle lock. Finds another chart running the same native account, origin
	/// and email (case ignored) and reports whether it is draining.
	/// </summary>
	private bool AnotherChartOwns(SyncSavedProfile profile, out bool draining) {
		lock (sendersGate) {
			RunningSource value = activeSources.Where(pair => !ReferenceEquals(pair.Key, this)).Select(pair => pair.Value)
				.FirstOrDefault(candidate => candidate.Native == profile.NativeAccount &&
					candidate.Origin == profile.Origin && string.Equals(candidate.Email,
						profile.Email, StringComparison.OrdinalIgnoreCase));
			draining = value != null && value.Draining;
			return value != null;
		}
	}
	/// <summary>
	/// Gives up this chart's saved sign-in and credentials when another chart already sends for the
	/// account; the profile on disk is left for that chart.
	/// </summary>
	private void DetachFromOtherSender() {
		savedProfile = null; SavedProfileId = ""; SyncSecret = ""; directory = null;
		directoryBinding = null; resumePending = false; saveOnArm = false;
		profileNotice = connectionStatus = OtherChartMessage;
	}
	/// <summary>
	/// Runs once, under the lifecycle lock. The profile is rejected if any non-empty chart field
	/// (native account, destination id, email) disagrees; otherwise its values fill the chart,
	/// including the secret, which is not XML-serialized.
	/// </summary>
	private void ReadSavedProfile() {
		if (profileRead || terminated) return;
		profileRead = true;
		if (!RememberSignIn || string.IsNullOrEmpty(SavedProfileId)) return;
		try {
			SyncSavedProfile profile = SyncProfileStore.Load(SavedProfileId,
				SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp), profileDirectory);
			if (profile == null || (!string.IsNullOrEmpty(AccountName) && AccountName != profile.NativeAccount) ||
				(!string.IsNullOrEmpty(selectedId) && selectedId != profile.DestinationId) ||
				(!string.IsNullOrEmpty(Email) && !string.Equals(Email, profile.Email, StringComparison.OrdinalIgnoreCase))) {
				profileNotice = "This chart's saved sign-in is unavailable for this account or Windows user. Open TV to connect.";
				SavedProfileId = ""; SyncSecret = ""; return;
			}
			savedProfile = profile; Email = profile.Email; SyncSecret = profile.Secret;
			AccountName = profile.NativeAccount; selectedId = profile.DestinationId;
			// AutoResume decides whether the timer starts sync by itself.
			accountLabel = profile.DestinationLabel; resumePending = profile.AutoResume;
			connectionStatus = resumePending
				? "Waiting for the saved chart and source account to resume sync."
				: "Sync is paused. Click Start sync to use your saved connection.";
		} catch { profileNotice = "Could not read the saved sign-in. Use Forget saved sign-in or enter your credentials again."; }
	}
	/// <summary>
	/// Timer-driven automatic start, at most every two seconds or later under backoff. Needs real
	/// time, an unchanged mapping and a native account of that name; if another chart owns the
	/// profile, this chart waits while it drains and detaches otherwise.
	/// </summary>
	private void TryResumeSavedChart() {
		lock (lifecycle) {
			if (terminated || stopping || enabled || discoveryPending ||
				!resumePending || State != State.Realtime || DateTime.UtcNow < nextResumeCheck) return;
			nextResumeCheck = DateTime.UtcNow.AddSeconds(2);
			if (!SavedMappingMatches()) { resumePending = false; return; }
			lock (NinjaTrader.Cbi.Account.All)
				if (!NinjaTrader.Cbi.Account.All.Any(a => a.Name == AccountName)) return;
			bool draining;
			if (AnotherChartOwns(savedProfile, out draining)) { if (!draining) DetachFromOtherSender(); return; }
			// The profile is re-read from disk so a pause or change written since loading stops
			// this resume.
			if (!StillWantsResume()) { resumePending = false; return; }
			// automatic=true lets transient failures schedule another attempt instead of ending
			// resume.
			resumePending = false; enabled = true; saveOnArm = false; QueueConnection(true, true);
		}
	}
	/// <summary>
	/// Caller holds the lifecycle lock. True only when the stored profile still auto-resumes and
	/// matches the chart; a changed or deleted profile clears the saved sign-in and cached
	/// directory, while one that merely stopped auto-resuming becomes the new savedProfile.
	/// </summary>
	private bool StillWantsResume() {
		try {
			SyncSavedProfile current = SyncProfileStore.Load(SavedProfileId, savedProfile.Origin, profileDirectory);
			if (current != null && current.AutoResume && SavedMappingMatches() &&
				current.NativeAccount == AccountName && current.DestinationId == selectedId &&
				current.Email == savedProfile.Email && current.Secret == SyncSecret) return true;
			if (current == null || current.NativeAccount != AccountName ||
				current.DestinationId != selectedId || current.Secret != SyncSecret ||
				current.Email != savedProfile.Email) {
				SyncSecret = ""; savedProfile = null; directory = null; directoryBinding = null; SavedProfileId = "";
			} else savedProfile = current;
			connectionStatus = "The saved connection changed or was paused. Open TV to review it.";
		} catch { connectionStatus = "Could not read the saved sign-in. Open TV to reconnect."; }
		return false;
	}
	private void CancelPendingResume() { lock (lifecycle) resumePending = false; }
	/// <summary>
	/// Refused while sync is running, stopping or connecting; the throw tells the caller nothing
	/// changed. Turning the option off also removes the saved profile.
	/// </summary>
	private void SetRememberSignIn(bool value) {
		lock (lifecycle) {
			if (enabled || stopping || discoveryPending) throw new InvalidOperationException();
			if (!value) RemoveSavedProfile();
			RememberSignIn = value;
		}
	}
	/// <summary>
	/// Deletes the stored profile only when no other chart is running it, then always clears this
	/// chart's link to it.
	/// </summary>
	private void RemoveSavedProfile() {
		if (!string.IsNullOrEmpty(SavedProfileId)) {
			bool draining;
			if (savedProfile == null || !AnotherChartOwns(savedProfile, out draining))
				SyncProfileStore.Forget(SavedProfileId, profileDirectory);
		}
		SavedProfileId = ""; savedProfile = null; resumePending = false; saveOnArm = false; profileNotice = "";
	}
	/// <summary>
	/// Same restrictions as SetRememberSignIn; also clears the secret and cached directory so the
	/// next connection needs fresh credentials.
	/// </summary>
	private void ForgetFromSetup() {
		lock (lifecycle) {
			if (enabled || stopping || discoveryPending) throw new InvalidOperationException();
			RemoveSavedProfile(); RememberSignIn = false; SyncSecret = ""; directory = null;
			directoryBinding = null; connectionStatus = "Saved sign-in removed. Enter your credentials to connect again.";
		}
	}
	/// <summary>
	/// Stops automatic resume for this chart. An auto-resuming profile is either detached (another
	/// chart owns it) or marked paused on disk; PauseIfCurrent returning false means the stored
	/// profile changed, so the chart forgets it.
	/// </summary>
	private void PauseFromSetup() {
		lock (lifecycle) {
			resumePending = false; saveOnArm = false;
			if (savedProfile != null && savedProfile.AutoResume) {
				bool draining;
				if (AnotherChartOwns(savedProfile, out draining)) {
					DetachFromOtherSender(); StopSync(); return;
				}
				try {
					if (SyncProfileStore.PauseIfCurrent(SavedProfileId, savedProfile, profileDirectory))
						savedProfile.AutoResume = false;
					else { savedProfile = null; SavedProfileId = ""; SyncSecret = ""; directory = null; directoryBinding = null; }
				}
				catch { profileNotice = "Sync is paused for this session. Windows could not update the saved sign-in. Use Forget saved sign-in before restarting."; }
			}
			StopSync();
			// StopSync either finishes at once or leaves stopping set while a pool thread drains;
			// the paused text is set here only in the first case.
			if (!stopping) connectionStatus = "Paused. Open TV and click Start sync to resume.";
		}
	}
	/// <summary>
	/// Shared by Load accounts (start false) and arming (start true). Settings are snapshotted with
	/// a new generation ticket; the network fetch runs on a pool thread, and its result applies
	/// only if the ticket and every snapshotted setting still match.
	/// </summary>
	private void QueueConnection(bool start, bool automatic = false) {
		string origin; bool allowHttp; string email;
		string secret; int ticket; string oldId; string label; string nt; string zone;
		int batch; int retained; int megabytes; bool orders; int journalMegabytes; bool recover; int lookback;
		lock (lifecycle) {
			// A spool or sender means a previous sync is still present, so binding changes are
			// refused.
			if (terminated || stopping || spool != null || sender != null) {
				Status("SYNC SETTINGS: pause before refreshing or changing account bindings.");
				return;
			}
			// A list request during a pending connection is dropped; a start proceeds and
			// supersedes it with a new ticket.
			if (discoveryPending && !start) return;
			ticket = ++generation; email = Email; secret = SyncSecret; origin = ApiOrigin;
			nt = AccountName; oldId = selectedId; label = accountLabel;
			zone = ExecutionTimezoneOverride; allowHttp = AllowLoopbackHttp;
			batch = BatchSize; retained = MaximumRetainedEvents;
			megabytes = MaximumSpoolMegabytes; orders = CaptureOrderHistory; journalMegabytes = MaximumJournalMegabytes;
			recover = RecoverAvailableExecutions; lookback = RecoveryLookbackHours;
			// A directory fetched with other credentials is dropped before the fetch so stale
			// labels are not shown meanwhile.
			discoveryPending = true; attemptedBinding = CurrentBinding();
			if (directoryBinding != attemptedBinding) { directory = null; directoryBinding = null; }
			connectionStatus = "Loading accounts using your Account Secret...";
		}
		Status(start
			? "SYNC CONNECTING: wait for SYNC ARMED before generating test fills."
			: "SYNC ACCOUNT LIST: connecting with email and Account Secret.");
		ThreadPool.QueueUserWorkItem(_ => {
			string stage = "ORIGIN_AND_CREDENTIALS"; string normalized;
			try {
				normalized = SyncEndpointPolicy.NormalizeOrigin(origin, allowHttp);
				SyncBasicTransport transport = new SyncBasicTransport(normalized, allowHttp,
					email, secret, null, null);
				stage = "ACCOUNT_DISCOVERY";
				SyncAccountDirectory directory = SyncAccountDirectory.Fetch(transport);
				lock (lifecycle) {
					// A newer request, a stop, or a start cancelled meanwhile makes this result
					// irrelevant.
					if (ticket != generation || stopping || (start && !enabled)) return;
					// Arming outside real time is postponed; an automatic resume is set pending to
					// try again from the timer.
					if (start && State != State.Realtime) {
						enabled = false; resumePending = automatic;
						connectionStatus = automatic
							? "Waiting for the chart to return to real-time before resuming sync."
							: "Wait for the chart to reach real-time, then click Start sync.";
						return;
					}
					// Credentials and origin must be unchanged for any request; a start also needs
					// the selection, native account, time zone and all size and recovery settings
					// it snapshotted.
					if (Email != email || SyncSecret != secret || ApiOrigin != origin ||
						AllowLoopbackHttp != allowHttp ||
						(start && (selectedId != oldId || accountLabel != label || AccountName != nt ||
						ExecutionTimezoneOverride != zone || BatchSize != batch ||
						MaximumRetainedEvents != retained || MaximumSpoolMegabytes != megabytes ||
						CaptureOrderHistory != orders || MaximumJournalMegabytes != journalMegabytes ||
						RecoverAvailableExecutions != recover || RecoveryLookbackHours != lookback))) {
						if (start) enabled = false; attemptedBinding = null;
						connectionStatus = "Setup changed. Click Load accounts again.";
						Status("SYNC SETUP CHANGED: click Load accounts, select your destination, then Start sync.");
						return;
					}
					// For automatic resume the stored profile is checked once more after the
					// network round trip.
					if (automatic && !StillWantsResume()) { enabled = false; return; }
					this.directory = directory; directoryBinding = Binding(normalized, email, secret);
					// Reselects by id, or by label when no id is set. SingleOrDefault throws on
					// duplicates, which lands in the catch as ACCOUNT_DISCOVERY_FAILED because the
					// stage has not moved on yet.
					string requestedId = start ? oldId : selectedId;
					string requestedLabel = start ? label : accountLabel;
					var selected = directory.Accounts.SingleOrDefault(n =>
						requestedId != "" ? n.AccountId == requestedId : n.Label == requestedLabel);
					selectedId = selected == null ? "" : selected.AccountId;
					accountLabel = selected == null ? "" : selected.Label;
					connectionStatus = directory.Accounts.Length == 0
						? "No authorized trading accounts returned."
						: "Loaded " + directory.Accounts.Length.ToString(CultureInfo.InvariantCulture) +
							" account(s). Select the destination below, then click Start sync. No Apply needed.";
					if (!start) {
						Status("SYNC ACCOUNT LIST READY: " + connectionStatus);
						return;
					}
					stage = "SELECT_OBRIZA_ACCOUNT";
					if (selected == null) {
						enabled = false;
						connectionStatus = "The saved or selected destination is no longer available. Select an authorized destination in TV and click Start sync.";
						Status("SYNC SETUP: " + connectionStatus);
						return;
					}
					// The rest of arming runs while this pool thread holds the lifecycle lock, so
					// callbacks subscribed below wait until the state is complete; stage tracks
					// progress for the error code.
					captureFault = false;
					stage = "SELECT_NINJATRADER_ACCOUNT";
					string resolutionProblem;
					NinjaTrader.Cbi.Account[] natives = NativeAccountMatches(nt, out resolutionProblem);
					if (resolutionProblem != null) {
						Status("SYNC SETUP: " + resolutionProblem);
						throw new InvalidOperationException("SYNC_SELECT_NINJATRADER_ACCOUNT");
					}
					stage = "NINJATRADER_ACCOUNT_CURRENCY";
					ObriZa.ApiSync.ExportContracts.NinjaTraderContractInfo.CurrencyCode(natives[0].Denomination);
					stage = "APPLICATION_TIMEZONE";
					// A blank override uses the NinjaTrader application zone;
					// FindSystemTimeZoneById throws for an unknown id, failing the
					// APPLICATION_TIMEZONE stage.
					executionZone = string.IsNullOrWhiteSpace(zone)
						? NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo
						: TimeZoneInfo.FindSystemTimeZoneById(zone);
					if (executionZone == null) throw new InvalidOperationException("SYNC_TIMEZONE_UNAVAILABLE");
					stage = "RESOLVE_MAPPING";
					string root = spoolDirectory;
					// Client identity comes from SyncIdentity.Resolve for this spool root, origin,
					// email, native account and destination; busy-file errors in this stage become
					// MAPPING_BUSY.
					string identity = SyncIdentity.Resolve(root, normalized, email, nt, selected.AccountId);
					stage = "DURABLE_MAPPING_AND_SPOOL";
					SyncSettings settings = new SyncSettings {
						Origin = normalized, AllowLoopbackHttp = allowHttp, Email = email,
						AccountId = selected.AccountId,
						ClientInstanceId = identity, NativeAccountName = nt,
						SpoolRoot = root, BatchSize = batch, MaximumEvents = retained,
						MaximumMegabytes = megabytes
					};
					// The spool opens before registration in activeSources; a busy-file
					// IOException here becomes SPOOL_IN_USE, meaning another chart already sends.
					spool = new SyncSpool(settings);
					lock (sendersGate) activeSources[this] = new RunningSource { Native = nt, Origin = normalized, Email = email.Trim() };
					// Order and position tracking restarts for the new session, and the bracket
					// tracker is rebuilt from fills already in the spool.
					journal = null; journalSender = null; orderFingerprints.Clear();
					orderKeys.Clear(); observedPositions.Clear(); brackets = new SyncBracketTracker();
					foreach (var captured in spool.CapturedFills(100000)) brackets.ObserveFill(captured);
					// Journal failure is not fatal: journal and journalSender stay null, order and
					// position callbacks are not subscribed, and fills are still captured.
					try {
						journal = new SyncJournal(spool.Root, journalMegabytes);
						journalSender = new SyncJournalSender(journal, spool, new SyncBasicTransport(
							normalized, allowHttp, email, secret, identity, selected.AccountId),
							Status, WriteDiagnostic);
						journalStatus = "Journal ready. Use Notes, SL/TP or the camera button to send to ObriZa.";
					} catch { Status("JOURNAL NEEDS ATTENTION: cannot open evidence storage; fill sync continues. Preserve the journal directory."); }
					stage = "SENDER_START";
					sender = new SyncSender(spool, new SyncBasicTransport(normalized, allowHttp, email,
						secret, identity, selected.AccountId), Status,
						WriteDiagnostic);
					nativeAccount = natives[0]; armedAccount = nt;
					// recovering is set before the execution handler is subscribed, so live fills
					// during recovery go to the buffer.
					supportedAssets = directory.SupportedAssetTypes; captureFault = false; recovering = recover; recoveryBuffer.Clear();
					// Handlers close over the ticket, so after StopSync bumps the generation any
					// late event returns without effect.
					executionHandler = (source, args) => OnSyncExecution(source, args, ticket);
					nativeAccount.ExecutionUpdate += executionHandler;
					if (journal != null) {
						orderHandler = (source, args) => OnSyncOrder(source, args, ticket);
						nativeAccount.OrderUpdate += orderHandler;
						positionHandler = (source, args) => OnSyncPosition(source, args, ticket);
						nativeAccount.PositionUpdate += positionHandler;
					}
					// Recovery runs on another pool thread and calls FinishStart when done;
					// without it the senders start immediately.
					if (recover) {
						stage = "AVAILABLE_HISTORY_RECOVERY";
						// The 1 to 168 hour range is checked again here; a value outside it fails
						// the start.
						if (lookback < 1 || lookback > 168) throw new InvalidOperationException("SYNC_RECOVERY_RANGE_INVALID");
						Account recoveryAccount = nativeAccount;
						connectionStatus = "SYNC RECOVERING: available history is being reconciled; live callbacks are buffered until recovery completes.";
						ThreadPool.QueueUserWorkItem(__ => CompleteRecovery(recoveryAccount, ticket, lookback));
					} else FinishStart(nt, selected.Label);
				}
			} catch (Exception exception) {
				// Ignored if a newer request exists; treated as a settings change if credentials
				// or origin changed meanwhile; otherwise mapped to an error code with captureFault
				// set.
				lock (lifecycle) {
					if (ticket != generation) return;
					if (Email != email || SyncSecret != secret || ApiOrigin != origin ||
						AllowLoopbackHttp != allowHttp) {
						if (start) enabled = false; attemptedBinding = null;
						connectionStatus = "Setup changed. Click Load accounts again.";
						return;
					}
					captureFault = true;
					// Only credential or discovery failures discard the directory; later failures
					// keep the list so Start can be retried.
					if (stage == "ORIGIN_AND_CREDENTIALS" || stage == "ACCOUNT_DISCOVERY") {
						directory = null; directoryBinding = null;
					}
					SyncConnectionException connection = exception as SyncConnectionException;
					string code = connection == null ? stage + "_FAILED" : connection.Code;
					IOException io = exception as IOException;
					// IOExceptions whose HResult low 16 bits are 32 or 33 are classed as a busy
					// file: MAPPING_BUSY during RESOLVE_MAPPING, SPOOL_IN_USE otherwise.
					if (io != null && ((io.HResult & 0xFFFF) == 32 || (io.HResult & 0xFFFF) == 33))
						code = stage == "RESOLVE_MAPPING" ? "MAPPING_BUSY" : "SPOOL_IN_USE";
					if (exception is UnauthorizedAccessException) code = "SPOOL_ACCESS_DENIED";
					connectionStatus = code == "PRO_REQUIRED"
						? "ObriZa Sync requires an active PRO subscription or higher. Please upgrade at https://journal-sync.example/accounts/subscription/ then click Load accounts again."
						: code == "NINJATRADER_DESTINATION_CONFLICT"
						? "This ObriZa account is already mapped to another NinjaTrader source. Use a separate ObriZa account for each copy-trading account. Keep the existing sender and delivery history; do not reset IDs to bypass this check."
						: code == "SPOOL_IN_USE" ? OtherChartMessage
						: code + ". Correct setup and click Load accounts to retry. No fills are being captured.";
					// For automatic resume these transient codes back off: retries count up to 6
					// and the wait is 1 << count seconds, so 2, 4, 8, 16, 32, then 64 seconds for
					// every later attempt.
					if (automatic && (code == "MAPPING_BUSY" || code == "CONNECTION_UNAVAILABLE" ||
						code == "HTTP_429_RETRY_LATER" || code == "HTTP_503_SYNC_SETUP_UNAVAILABLE")) {
						resumeRetries = Math.Min(6, resumeRetries + 1);
						nextResumeCheck = DateTime.UtcNow.AddSeconds(1 << resumeRetries);
						resumePending = true;
						connectionStatus = "Waiting to resume saved sync (" + code + "). Retrying automatically.";
					}
					// Another chart holding the spool is not a fault here; a saved sign-in is
					// released to that chart.
					if (code == "SPOOL_IN_USE") {
						captureFault = false;
						if (savedProfile != null) DetachFromOtherSender();
					}
					Status(code == "PRO_REQUIRED"
						? "ObriZa Sync requires an active PRO subscription or higher. Please upgrade at https://journal-sync.example/accounts/subscription/ then click Load accounts again."
						: code == "NINJATRADER_DESTINATION_CONFLICT"
						? "This ObriZa account is already mapped to another NinjaTrader source. Use a separate ObriZa account for each copy-trading account. Keep the existing sender and delivery history; do not reset IDs to bypass this check."
						: code == "SPOOL_IN_USE" ? connectionStatus
						: "SYNC NOT ARMED code=" + code + ". Correct this setup problem and retry; delivery history retained.");
				}
				// Tears down whatever was partly built; the ticket makes this a no-op if a newer
				// request has taken over.
				StopSync(ticket);
			} finally {
				secret = null;
				// Only the request that set discoveryPending clears it.
				lock (lifecycle) if (ticket == generation) discoveryPending = false;
			}
		});
	}
	/// <summary>
	/// Credential cache key: hash of origin, trimmed lower-case email and secret,
	/// newline-separated; an email typed with extra spaces or capitals gives the same binding.
	/// </summary>
	private static string Binding(string origin, string email, string secret) {
		return SyncSpool.Hash(Encoding.UTF8.GetBytes(origin + "\n" + (email ?? "").Trim().ToLowerInvariant() + "\n" + secret));
	}
	/// <summary>
	/// Null when email or secret is missing or the origin cannot be normalized, so no cached
	/// directory is used then.
	/// </summary>
	private string CurrentBinding() {
		if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(SyncSecret)) return null;
		try { return Binding(SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp), Email, SyncSecret); }
		catch { return null; }
	}

	/// <summary>
	/// Live path: builds the snapshot, then sets the execution time from the event; CaptureSnapshot
	/// converts it with ToUtc.
	/// </summary>
	private static NativeSnapshot Snapshot(ExecutionEventArgs args) {
		if (args == null || args.Execution == null) throw new InvalidOperationException("SYNC_EXECUTION_MISSING");
		NativeSnapshot snapshot = SnapshotCore(args.Execution, args.Quantity, args.Price,
			DateTime.MinValue);
		snapshot.Fill.ExecutedAtUtc = args.Time;
		return snapshot;
	}

	/// <summary>
	/// Shared by live callbacks and recovery. Rejects executions missing account, master instrument
	/// or order, maps future, stock and CFD to asset types and refuses anything else, plus non-CFD
	/// instruments not in US dollars; every failure throws and callers turn it into a capture halt.
	/// </summary>
	private static NativeSnapshot SnapshotCore(Execution native, int quantity, double price,
		DateTime executedAt) {
		Instrument instrument = native.Instrument;
		MasterInstrument master = instrument == null ? null : instrument.MasterInstrument;
		if (native.Account == null || master == null || native.Order == null)
			throw new InvalidOperationException("SYNC_METADATA_MISSING");
		string currency = ObriZa.ApiSync.ExportContracts.NinjaTraderContractInfo
			.CurrencyCode(native.Account.Denomination);
		string assetType = master.InstrumentType == NinjaTrader.Cbi.InstrumentType.Future ? "future" :
			master.InstrumentType == NinjaTrader.Cbi.InstrumentType.Stock ? "stock" :
			master.InstrumentType.ToString() == "Cfd" ? "cfd" : null;
		if (assetType == null || (assetType != "cfd" && master.Currency != Currency.UsDollar))
			throw new InvalidOperationException("SYNC_INSTRUMENT_UNSUPPORTED");
		string symbol = assetType == "cfd" ? master.Name.TrimStart('@').ToUpperInvariant() : master.Name;
		// Broker contract metadata is attached only for CFDs or when the account currency is not
		// USD.
		Dictionary<string, object> brokerMetadata = assetType == "cfd" || currency != "USD"
			? ObriZa.ApiSync.ExportContracts.NinjaTraderContractInfo.Capture(master, native.Account) : null;
		if (assetType == "future") {
			DateTime expiry = instrument.Expiry;
			// Futures need an expiry year from 2000 to 2099, since the symbol carries only a
			// two-digit year.
			if (expiry.Year < 2000 || expiry.Year > 2099)
				throw new InvalidOperationException("SYNC_EXACT_FUTURE_REQUIRED");
			// Same suffix as CanonicalSymbol, so chart and position symbols compare equal to fill
			// symbols.
			symbol += " " + expiry.ToString("MM-yy", CultureInfo.InvariantCulture);
		}
		return new NativeSnapshot {
			Account = native.Account.Name,
			Action = native.Order.OrderAction.ToString(),
			Fill = new SyncFill {
				NativeFillId = native.Id.ToString(CultureInfo.InvariantCulture),
				Symbol = symbol,
				AssetType = assetType,
				NativeCurrency = ObriZa.ApiSync.ExportContracts.NinjaTraderContractInfo.CurrencyCode(master.Currency),
				BrokerMetadata = brokerMetadata,
				Quantity = Convert.ToDecimal(quantity),
				NativePrice = Convert.ToDecimal(price),
				BaseCommission = Convert.ToDecimal(native.Commission),
				BaseFees = Convert.ToDecimal(native.Fee),
				ExecutedAtUtc = executedAt
			}
		};
	}

	/// <summary>
	/// Bound to the generation at subscription. Removing an execution halts capture, since the
	/// append-only spool cannot take it back; other events are parsed outside the lock, then
	/// captured, buffered or refused under it.
	/// </summary>
	private void OnSyncExecution(object source, ExecutionEventArgs args, int subscriptionGeneration) {
		if (args != null && args.Operation == Operation.Remove) {
			lock (lifecycle) {
				if (subscriptionGeneration != generation || !enabled || stopping || spool == null) return;
				captureFault = true;
				Status("SYNC CAPTURE HALTED: native execution removed; append-only sync requires reconciliation. Delivery history retained.");
			}
			return;
		}

		NativeSnapshot snapshot;
		try { snapshot = Snapshot(args); }
		catch {
			lock (lifecycle) {
				if (subscriptionGeneration != generation || !enabled || stopping || spool == null) return;
				captureFault = true;
				Status("SYNC CAPTURE HALTED: unsupported instrument/currency or missing metadata. Fill not acknowledged; reconcile before continuing.");
			}
			return;
		}

		lock (lifecycle) {
			// An event overlapping a pause, shutdown or loss of real time is reported and not
			// captured.
			if (subscriptionGeneration != generation || !enabled || stopping || spool == null ||
				State != State.Realtime) {
				Status("SYNC CAPTURE INTERRUPTED: callback overlapped pause/shutdown; reconcile native fills.");
				return;
			}
			// After a fault nothing is captured until a restart, so no fill is written past a gap.
			if (captureFault) {
				Status("SYNC CAPTURE HALTED: reconcile unacknowledged fills before resuming.");
				return;
			}
			// Past 10000 buffered fills capture halts rather than dropping one.
			if (recovering) {
				if (recoveryBuffer.Count >= 10000) {
					captureFault = true;
					Status("SYNC CAPTURE HALTED: recovery callback buffer full; reconcile native history.");
					return;
				}
				recoveryBuffer.Add(snapshot);
				if (AutoScreenshots) Status("JOURNAL SCREENSHOT SKIPPED: fill arrived during history recovery; execution retained for sync.");
				return;
			}
			try {
				// The spool's sequence is reported; a failure halts capture so nothing after an
				// unsaved fill is acknowledged.
				long sequence = CaptureSnapshot(snapshot, true);
				Status("SYNC CAPTURED source_sequence=" + sequence.ToString(CultureInfo.InvariantCulture) + " durable=true");
			} catch {
				captureFault = true;
				Status("SYNC CAPTURE HALTED: identity, timestamp, metadata or disk prevented durable acknowledgement. Preserve spool; never reset IDs to retry.");
			}
		}
	}

	/// <summary>
	/// UTC times pass through. Others are read as wall-clock times in executionZone, ignoring any
	/// Local kind; a time in a daylight-saving overlap or gap throws rather than guessing, e.g. a
	/// time inside the repeated hour when clocks go back.
	/// </summary>
	private DateTime ToUtc(DateTime time) {
		if (time.Kind == DateTimeKind.Utc) return time;
		time = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
		if (executionZone.IsAmbiguousTime(time) || executionZone.IsInvalidTime(time))
			throw new InvalidOperationException("SYNC_TIME_AMBIGUOUS");
		return TimeZoneInfo.ConvertTimeToUtc(time, executionZone);
	}

	/// <summary>
	/// Caller holds the lifecycle lock. Checks account and asset type, sets Side, converts the
	/// time, writes the fill to the spool and feeds the bracket tracker.
	/// </summary>
	private long CaptureSnapshot(NativeSnapshot snapshot, bool live = false) {
		if (snapshot.Account != armedAccount || !supportedAssets.Contains(snapshot.Fill.AssetType))
			throw new InvalidOperationException("SYNC_BINDING_CHANGED");
		// Buy and BuyToCover become buy, Sell and SellShort become sell; any other action leaves
		// Side null.
		snapshot.Fill.Side = snapshot.Action == "Buy" || snapshot.Action == "BuyToCover" ? "buy" :
			snapshot.Action == "Sell" || snapshot.Action == "SellShort" ? "sell" : null;
		snapshot.Fill.ExecutedAtUtc = ToUtc(snapshot.Fill.ExecutedAtUtc);
		long id = spool.Capture(snapshot.Fill);
		bool changed = brackets.ObserveFill(snapshot.Fill);
		// Only live fills that changed the tracker schedule a screenshot or publish a bracket;
		// recovery replays skip both.
		if (live && changed) {
			try { ScheduleAutomaticScreenshot(snapshot.Fill.NativeFillId, snapshot.Fill.Symbol); }
			catch { Status("JOURNAL SCREENSHOT NOT SCHEDULED: chart unavailable; fill safely retained."); }
			TryQueueBracketLocked(snapshot.Fill.Symbol);
		}
		return id;
	}

	/// <summary>
	/// Caller holds the lifecycle lock. Starts delivery, resets resume backoff, writes the saved
	/// profile once when a manual start asked for it, and seeds positions and orders for brackets.
	/// </summary>
	private void FinishStart(string nativeName, string destination) {
		sender.Start();
		if (journalSender != null) journalSender.Start();
		resumeRetries = 0;
		if (saveOnArm && RememberSignIn) {
			saveOnArm = false;
			try {
				SyncSavedProfile profile = new SyncSavedProfile { Origin = SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp), Email = Email.Trim(), Secret = SyncSecret, NativeAccount = nativeName, DestinationId = selectedId, DestinationLabel = destination, AutoResume = true };
				// Keeps the existing profile id when origin, native account, destination and email
				// (case ignored) are unchanged; otherwise a new id is made.
				string id = savedProfile != null && savedProfile.Origin == profile.Origin && savedProfile.NativeAccount == nativeName && savedProfile.DestinationId == selectedId && string.Equals(savedProfile.Email, profile.Email, StringComparison.OrdinalIgnoreCase) ? SavedProfileId : Guid.NewGuid().ToString("D");
				SyncProfileStore.Save(id, profile, profileDirectory); SavedProfileId = id; savedProfile = profile;
				profileNotice = "Sign-in saved for this Windows user. Save the NinjaTrader workspace with this chart open to resume after a restart.";
			} catch { profileNotice = "Sync is running, but Windows could not save this sign-in. Check profile folder access and start again to enable automatic resume."; }
		}
		connectionStatus = "SYNC ARMED: " + nativeName + " -> " + destination + ". New fills are being captured. Closing this window keeps sync running.";
		Status("SYNC ARMED: selected account fills are durably queued. USD stocks/futures and index CFDs; unsupported fills halt visibly. No orders are submitted.");
		SeedNativePositions();
	}

	/// <summary>
	/// Replays native executions inside the lookback, merged with live fills buffered meanwhile.
	/// Each round sorts by UTC time and numeric id and captures one fill per lock hold so callbacks
	/// can keep buffering; when a round finds nothing, clearing recovering and FinishStart share
	/// that lock hold, so no buffered fill is missed.
	/// </summary>
	private void CompleteRecovery(Account account, int ticket, int lookback) {
		NativeSnapshot[] snapshots;
		try {
			DateTime now = DateTime.UtcNow; DateTime since = now.AddHours(-lookback);
			lock (account.Executions) snapshots = account.Executions
				.Where(e => ToUtc(e.Time) >= since)
				.Select(e => SnapshotCore(e, e.Quantity, e.Price, e.Time)).ToArray();
			while (true) {
				lock (lifecycle) {
					if (ticket != generation || stopping || !enabled || spool == null) return;
					if (captureFault) throw new InvalidOperationException("SYNC_RECOVERY_CAPTURE_FAULT");
					// long.Parse throws for a non-numeric native id, ending recovery as a halt.
					snapshots = snapshots.Concat(recoveryBuffer).OrderBy(e => ToUtc(e.Fill.ExecutedAtUtc))
						.ThenBy(e => long.Parse(e.Fill.NativeFillId, CultureInfo.InvariantCulture)).ToArray();
					recoveryBuffer.Clear();
					if (snapshots.Length == 0) {
						recovering = false;
						Status("SYNC RECOVERY: available history replayed using permanent IDs. Provider-unavailable or older history still requires reconciliation.");
						FinishStart(armedAccount, accountLabel);
						return;
					}
				}
				foreach (NativeSnapshot candidate in snapshots) {
					lock (lifecycle) {
						if (ticket != generation || stopping || !enabled || spool == null) return;
						if (captureFault) throw new InvalidOperationException("SYNC_RECOVERY_CAPTURE_FAULT");
						CaptureSnapshot(candidate);
					}
				}
				// The next round holds only fills buffered during this one.
				snapshots = new NativeSnapshot[0];
			}
		} catch {
			lock (lifecycle) {
				if (ticket != generation) return;
				captureFault = true;
				Status("SYNC CAPTURE HALTED: available-history recovery failed or conflicted. Preserve spool and reconcile before resuming.");
			}
			StopSync(ticket);
		}
	}

	/// <summary>
	/// With a generation it stops only that attempt; without one it is a user pause or teardown.
	/// Generation bump, enabled cleared, draining mark and unsubscription happen together under the
	/// lock; disposal runs on a pool thread.
	/// </summary>
	private void StopSync(int? expectedGeneration = null) {
		ObriZa.ApiSync.SyncSender current;
		ObriZa.ApiSync.SyncJournalSender currentJournal;
		lock (lifecycle) {
			if (expectedGeneration.HasValue && expectedGeneration.Value != generation) return;
			// A stop already in progress is not started again.
			if (stopping) return;
			bool wasActive = enabled || discoveryPending || spool != null || sender != null;
			enabled = false; ++generation; discoveryPending = false;
			recovering = false; recoveryBuffer.Clear();
			if (!expectedGeneration.HasValue && wasActive) connectionStatus = "Pausing. New capture stopped; waiting for any in-flight request. Delivery history retained.";
			stopping = true;
			lock (sendersGate) { RunningSource source; if (activeSources.TryGetValue(this, out source)) source.Draining = true; }
			if (nativeAccount != null && executionHandler != null)
				nativeAccount.ExecutionUpdate -= executionHandler;
			if (nativeAccount != null && orderHandler != null)
				nativeAccount.OrderUpdate -= orderHandler;
			if (nativeAccount != null && positionHandler != null)
				nativeAccount.PositionUpdate -= positionHandler;
			positionHandler = null; orderHandler = null; orderFingerprints.Clear(); executionHandler = null;
			nativeAccount = null;
			current = sender;
			currentJournal = journalSender;
			if (current != null) current.RequestStop();
			if (currentJournal != null) currentJournal.RequestStop();
			// Nothing to dispose, so the stop completes here and stopping is cleared.
			if (current == null && spool == null) {
				stopping = false;
				if (!expectedGeneration.HasValue && wasActive)
					connectionStatus = "Paused. Click Load accounts or Start sync to continue. No fills are being captured.";
				return;
			}
		}
		ThreadPool.QueueUserWorkItem(_ => {
			try {
				if (current != null) current.Dispose();
				if (currentJournal != null) currentJournal.Dispose();
				// Waits up to 35 seconds for queued journal writes; on timeout the catch leaves
				// stopping set and the spool open, so every start path keeps refusing.
				if (!evidenceIdle.WaitOne(35000)) throw new InvalidOperationException("JOURNAL_CAPTURE_SHUTDOWN_PENDING");
				lock (lifecycle) {
					// Only now does the chart leave activeSources; until then other charts see it
					// as draining.
					sender = null; journalSender = null; journal = null;
					if (spool != null) spool.Dispose();
					spool = null; stopping = false;
					lock (sendersGate) activeSources.Remove(this);
					if (!expectedGeneration.HasValue) connectionStatus = "Paused. Delivery history retained. Click Start sync to resume; no Apply needed.";
				}
				Status("SYNC PAUSED: delivery history retained; an in-flight request may already have committed.");
			} catch {
				lock (lifecycle) {
					connectionStatus = "SHUTDOWN INCOMPLETE: do not start another sender or delete history. Check NinjaScript Output.";
				}
				Status("SYNC SHUTDOWN INCOMPLETE: spool lock retained. Do not start another sender or delete history.");
			}
		});
	}

	/// <summary>
	/// Central status sink, also handed to the senders. JOURNAL lines become journal status, SYNC
	/// STOPPED sets a fault, SYNC CAPTURE HALTED becomes connection status, and delivery prefixes
	/// become delivery status; a halt or stop also asks both senders to stop. Every line is logged
	/// and printed.
	/// </summary>
	private void Status(string text) {
		lock (lifecycle) {
			if (text.StartsWith("JOURNAL ", StringComparison.Ordinal)) journalStatus = text;
			else if (text.StartsWith("SYNC STOPPED", StringComparison.Ordinal)) {
				captureFault = true;
				connectionStatus = "Delivery stopped; new capture halted. " + text;
			} else if (text.StartsWith("SYNC CAPTURE HALTED", StringComparison.Ordinal)) {
				connectionStatus = text;
			} else if (text.StartsWith("SYNC CAPTURED", StringComparison.Ordinal) ||
				text.StartsWith("SYNC RECEIPT", StringComparison.Ordinal) ||
				text.StartsWith("SYNC RETRY", StringComparison.Ordinal) ||
				text.StartsWith("SYNC HTTP REJECTED", StringComparison.Ordinal) ||
				text.StartsWith("SYNC APPLICATION_PENDING", StringComparison.Ordinal)) {
				deliveryStatus = text;
			}
			if (text.StartsWith("SYNC CAPTURE HALTED", StringComparison.Ordinal) ||
				text.StartsWith("SYNC STOPPED", StringComparison.Ordinal)) {
				if (sender != null) sender.RequestStop();
				if (journalSender != null) journalSender.RequestStop();
			}
		}
		WriteDiagnostic(text);
		try { Print(text); } catch { }
	}

	/// <summary>
	/// Prints the shared failure status only when it differs from the last one this instance saw,
	/// so repeats do not flood the output; all errors are swallowed.
	/// </summary>
	private void WriteDiagnostic(string text) {
		try {
			SyncDiagnostics.Shared.Write(text, diagnosticSession);
			string failure = SyncDiagnostics.Shared.FailureStatus;
			bool changed;
			lock (lifecycle) { changed = failure != lastDiagnosticFailure; lastDiagnosticFailure = failure; }
			if (changed && !string.IsNullOrEmpty(failure)) {
				try { Print(failure); } catch { }
			}
		} catch { }
	}
	/// <summary>
	/// Creates the log folder if missing and opens it through the shell; failure is reported as
	/// status.
	/// </summary>
	private void OpenLogs() {
		try {
			WriteDiagnostic("SYNC LOGS OPENED");
			Directory.CreateDirectory(SyncDiagnostics.Shared.FolderPath);
			Process.Start(new ProcessStartInfo(SyncDiagnostics.Shared.FolderPath) { UseShellExecute = true });
		} catch {
			Status("SYNC LOGS UNAVAILABLE: cannot open the log folder. Check disk access and use the path shown in setup.");
		}
	}
	/// <summary>
	/// Combines log location, failure status and the delivery, retry and journal lines, each
	/// through SyncDiagnostics.Sanitize, and copies the text to the clipboard.
	/// </summary>
	private void CopyDiagnostics() {
		try {
			string text;
			lock (lifecycle) text =
				"ObriZa NinjaTrader build=" + SyncDiagnostics.Build + "\nUTC=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
				"\nsession=" + diagnosticSession + "\nLog folder=" + SyncDiagnostics.Shared.FolderPath +
				"\nLog file=" + SyncDiagnostics.Shared.FilePath + "\n" + SyncDiagnostics.Shared.FailureStatus +
				"\n" + SyncDiagnostics.Sanitize(deliveryStatus) +
				"\n" + SyncDiagnostics.Sanitize(sender == null ? "" : sender.RetryStatus) +
				"\n" + SyncDiagnostics.Sanitize(journalSender == null ? journalStatus : journalSender.AttentionStatus);
			Clipboard.SetText(text);
		} catch { Status("SYNC DIAGNOSTICS COPY FAILED: clipboard unavailable. Use Open logs instead."); }
	}
	/// <summary>
	/// Nothing happens per bar; account events, the dispatcher timer and the windows drive all
	/// work.
	/// </summary>
	protected override void OnBarUpdate() {}

	#region NinjaScript properties
	[XmlIgnore][ReadOnly(true)][Display(Name="Setup instructions", Order=0, GroupName="1. Start here")]
	public string SetupInstructions { get { return "Click OK below, then TV on the chart. Use Load accounts and Start sync there; no further Apply needed."; } }
	/// <summary>
	/// Serialized with the indicator's settings, unlike SyncSecret, and hidden from the property
	/// grid; the setup window edits it.
	/// </summary>
	[Browsable(false)] public string Email { get; set; }
	/// <summary>
	/// XmlIgnore keeps the secret out of serialized settings; after a restart it returns only
	/// through the saved profile.
	/// </summary>
	[XmlIgnore][Browsable(false)][PasswordPropertyText(true)] public string SyncSecret { get; set; }
	/// <summary>
	/// Discards any assigned value and always reads false.
	/// </summary>
	[XmlIgnore][Browsable(false)] public bool RefreshAccounts { get { return false; } set { } }
	[XmlIgnore][ReadOnly(true)][Browsable(false)] public string ConnectionStatus { get { lock(lifecycle) return connectionStatus; } }
	[Browsable(false)] public string AccountName { get; set; }
	[Browsable(false)] public string SavedProfileId { get; set; }
	[Browsable(false)] public bool RememberSignIn { get { return rememberSignIn; } set { rememberSignIn = value; } }
	/// <summary>
	/// Ignored while a sync is present. With a cached directory the id is resolved by label only if
	/// the directory matches current credentials, and cleared otherwise; with no directory the
	/// stored id stays.
	/// </summary>
	[Browsable(false)] public string ObriZaAccount {
		get { lock (lifecycle) return accountLabel; }
		set {
			lock (lifecycle) {
				if (spool != null || sender != null || stopping) return;
				accountLabel = value ?? "";
				if (directory == null) return;
				string normalized;
				try { normalized = SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp); }
				catch { selectedId = ""; return; }
				var selected = directoryBinding == Binding(normalized, Email, SyncSecret) ?
					directory.Accounts.SingleOrDefault(a => a.Label == accountLabel) : null;
				selectedId = selected == null ? "" : selected.AccountId;
			}
		}
	}
	/// <summary>
	/// Persisted destination id; ReadSavedProfile rejects a saved profile whose destination differs
	/// from a non-empty value here.
	/// </summary>
	[Browsable(false)] public string SavedObriZaAccountId {
		get { lock (lifecycle) return selectedId; }
		set { lock (lifecycle) selectedId = value ?? ""; }
	}
	/// <summary>
	/// Read-only mirror of the running state; assignments are ignored.
	/// </summary>
	[XmlIgnore][Browsable(false)] public bool EnableSync { get { lock(lifecycle) return enabled; } set { } }
	[Display(Name="API origin", Order=10, GroupName="Advanced")]
	public string ApiOrigin { get; set; }
	[Display(Name="Allow local HTTP (127.0.0.1 only)", Order=11, GroupName="Advanced")]
	public bool AllowLoopbackHttp { get; set; }
	[Display(Name="Timezone override (blank uses NT application timezone)", Order=12, GroupName="Advanced")]
	public string ExecutionTimezoneOverride { get; set; }
	[Range(1,500)][Display(Name="Fills per batch", Order=13, GroupName="Advanced")]
	public int BatchSize { get; set; }
	[Range(1,100000)][Display(Name="Maximum retained fills", Order=14, GroupName="Advanced")]
	public int MaximumRetainedEvents { get; set; }
	[Range(4,1024)][Display(Name="Spool size MiB", Order=15, GroupName="Advanced")]
	public int MaximumSpoolMegabytes { get; set; }
	[Display(Name="Record order observations locally", Order=20, GroupName="Journal")]
	public bool CaptureOrderHistory { get; set; }
	[Range(16,2048)][Display(Name="Journal evidence size MiB", Order=21, GroupName="Journal")]
	public int MaximumJournalMegabytes { get; set; }
	[Display(Name="Automatically send screenshot on each order fill", Order=24, GroupName="Journal")]
	public bool AutoScreenshots { get; set; }
	[Display(Name="Sync linked bracket stop-loss and take-profit", Order=25, GroupName="Journal")]
	public bool AutoSyncTargets { get; set; }
	[Display(Name="Recover available executions on Start (opt in)", Description="Can import existing native history. Enable only after checking it is not already imported through another sync source.", Order=22, GroupName="Recovery")]
	public bool RecoverAvailableExecutions { get; set; }
	/// <summary>
	/// The same 1 to 168 range is checked again when recovery starts.
	/// </summary>
	[Range(1,168)][Display(Name="Recovery lookback hours", Order=23, GroupName="Recovery")]
	public int RecoveryLookbackHours { get; set; }
	#endregion
	}
}
