/*
 * Builds a WPF setup window whose controls drive the sync through delegates passed in by the host:
 * load, start and pause, plus option, remember-sign-in and diagnostics callbacks attached later
 * through the Configure methods. A user action sets local flags such as busy, dirty and canStart,
 * then invokes a callback. The host reports results back through Render, RenderSavedSignIn and
 * RefreshNativeAccounts, which change selections under a rendering guard so that code-driven
 * changes are not taken as user edits. UpdateControls alone derives every control's enabled state
 * and the mapping summary from those flags, and nearly every path ends by calling it. Once the
 * window closes, all callbacks are dropped and every public entry point returns early.
 */
#region Using declarations
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#endregion


namespace ObriZa.ApiSync {
	#region Sync setup user interface
	/// <summary>
	/// Holds no sync logic of its own: it keeps the host's delegates and shows whatever state the
	/// host renders into it. Its public methods touch WPF controls directly, so they must run on
	/// the window's UI thread.
	/// </summary>
	public sealed class SyncSetupWindow : Window {
		private readonly TextBox emailBox;
		private readonly PasswordBox secretBox;
		private readonly ComboBox nativeBox;
		private readonly ComboBox destinationBox;
		private readonly Button loadButton;
		private readonly Button startButton;
		private readonly Button pauseButton;
		private readonly Button upgradeButton;
		private readonly TextBlock statusText;
		private readonly TextBlock mappingText;
		private readonly TextBlock optionsText;
		private readonly TextBlock diagnosticsText;
		private readonly Button openLogsButton;
		private readonly Button copyDiagnosticsButton;
		private readonly CheckBox rememberBox;
		private readonly Button forgetButton;
		private readonly TextBlock savedSignInText;
		private readonly TextBlock activeSourcesText;
		/// <summary>
		/// Remember, forget and edit callbacks stay null until ConfigureRememberSignIn is called,
		/// and a null callback keeps its control disabled.
		/// </summary>
		private Action<bool> changeRemember;
		private Action forgetSignIn;
		private Action editSavedSetup;
		/// <summary>
		/// The last remember value the host accepted, used to put the checkbox back when a change
		/// is refused.
		/// </summary>
		private bool rememberSignIn;
		/// <summary>
		/// A message from a failed remember or forget call; while it is non-empty,
		/// RenderSavedSignIn shows it instead of the host's notice.
		/// </summary>
		private string savedActionError = "";
		private bool hasSavedProfile;
		private bool waitingToResume;
		/// <summary>
		/// The source account the user asked for, kept apart from the combo's selection so it can
		/// be selected again when a refreshed list brings it back.
		/// </summary>
		private string desiredNativeAccount;
		private string diagnosticsLocation = "";
		private Action openLogs;
		private Action copyDiagnostics;
		private readonly CheckBox autoScreenshotsBox;
		private readonly CheckBox autoTargetsBox;
		private readonly string origin;
		private Action<string,string,string> load;
		private Action<string> start;
		private Action pause;
		private Action<bool> setAutoScreenshots;
		private Action<bool> setAutoTargets;
		private bool autoScreenshots;
		private bool autoTargets;
		/// <summary>
		/// Guards ChangeOption against re-entry, because putting a checkbox back raises Checked or
		/// Unchecked again.
		/// </summary>
		private bool changingOptions;
		/// <summary>
		/// True while code replaces ItemsSource or a selection, so the selection and password
		/// handlers ignore those changes.
		/// </summary>
		private bool rendering;
		/// <summary>
		/// Set when credentials or the source changed after the last load; the destination list
		/// stays cleared and Start stays disabled until accounts are loaded again.
		/// </summary>
		private bool dirty;
		private bool busy;
		private bool active;
		private bool canStart;
		private bool terminated;
		private bool closed;
		/// <summary>
		/// True only until the first load or edit, so an early Render can restore the host's
		/// selectedId when nothing is selected yet.
		/// </summary>
		private bool restoreSelection = true;
		/// <summary>
		/// Bound through DisplayMemberPath Label and SelectedValuePath AccountId, so SelectedValue
		/// yields the id passed to start.
		/// </summary>
		public sealed class AccountItem {
			public string AccountId { get; set; }
			public string Label { get; set; }
		}
		/// <summary>
		/// Both option setters are null here, so UpdateControls keeps both option checkboxes
		/// disabled.
		/// </summary>
		public SyncSetupWindow(string email, string secret, string nativeAccountName,
				string[] nativeAccounts, string origin,
				Action<string,string,string> load, Action<string> start, Action pause) :
			this(email, secret, nativeAccountName, nativeAccounts, origin, load, start, pause, false, null, false, null) {}
		public SyncSetupWindow(string email, string secret, string nativeAccountName,
				string[] nativeAccounts, string origin,
				Action<string,string,string> load, Action<string> start, Action pause,
				bool autoScreenshots, Action<bool> setAutoScreenshots) :
			this(email, secret, nativeAccountName, nativeAccounts, origin, load, start, pause, autoScreenshots, setAutoScreenshots, false, null) {}
		public SyncSetupWindow(string email, string secret, string nativeAccountName,
				string[] nativeAccounts, string origin,
				Action<string,string,string> load, Action<string> start, Action pause,
				bool autoScreenshots, Action<bool> setAutoScreenshots,
				bool autoTargets, Action<bool> setAutoTargets) {
			// Origin is cleaned once because it is shown both here and in every mapping summary.
			this.origin = Plain(origin);
			this.load = load; this.start = start; this.pause = pause;
			this.desiredNativeAccount = nativeAccountName;
			this.autoScreenshots = autoScreenshots; this.setAutoScreenshots = setAutoScreenshots;
			this.autoTargets = autoTargets; this.setAutoTargets = setAutoTargets;
			Title = "ObriZa Sync"; Width = 620; Height = 850; MinWidth = 500; MinHeight = 500;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			Background = Brushes.White; Foreground = Brushes.Black;
			StackPanel panel = new StackPanel { Margin = new System.Windows.Thickness(18) };
			ScrollViewer scrolling = new ScrollViewer { Content = panel,
				Background = Brushes.White,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			Content = scrolling;
			AddText(panel, "Set up this chart's execution sync", true);
			AddText(panel, "Use the buttons here. Start sync applies immediately; no NinjaTrader Apply or OK is needed in this window.");
			AddText(panel, "API: " + this.origin);
			// Hidden until RenderSavedSignIn passes a non-blank list of active sources.
			activeSourcesText = AddText(panel, "");
			activeSourcesText.Visibility = Visibility.Collapsed;
			StackPanel diagnosticsButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			openLogsButton = NewButton("Open logs");
			copyDiagnosticsButton = NewButton("Copy diagnostics");
			// Both diagnostics buttons stay disabled until ConfigureDiagnostics supplies their
			// delegates.
			openLogsButton.IsEnabled = copyDiagnosticsButton.IsEnabled = false;
			diagnosticsButtons.Children.Add(openLogsButton);
			diagnosticsButtons.Children.Add(copyDiagnosticsButton);
			panel.Children.Add(diagnosticsButtons);
			diagnosticsText = AddText(panel, "");
			// The lambdas read the fields at click time, so delegates configured later, or cleared
			// on close, are the ones used.
			openLogsButton.Click += (a, b) => RunDiagnosticAction(openLogs);
			copyDiagnosticsButton.Click += (a, b) => RunDiagnosticAction(copyDiagnostics);
			AddText(panel, "Requires an active ObriZa PRO subscription or higher. Your subscription is checked before sync starts.");
			upgradeButton = NewButton("Upgrade to PRO / view plans");
			upgradeButton.ToolTip = "https://journal-service.example/accounts/subscription/";
			// If the shell cannot open the address, it is shown in a message box so the user can
			// still copy it.
			upgradeButton.Click += delegate {
				try {
					Process.Start(new ProcessStartInfo { FileName = "https://journal-service.example/accounts/subscription/", UseShellExecute = true });
				} catch {
					System.Windows.MessageBox.Show("https://journal-service.example/accounts/subscription/", "ObriZa subscription");
				}
			};
			panel.Children.Add(upgradeButton);
			AddText(panel, "1. Credentials and NinjaTrader source", true);
			AddText(panel, "ObriZa email");
			emailBox = new TextBox { Text = email ?? "", MaxLength = 254 };
			AddInput(panel, emailBox);
			AddText(panel, "ObriZa Account Secret");
			secretBox = new PasswordBox { Password = secret ?? "", MaxLength = 512 };
			AddInput(panel, secretBox);
			rememberBox = new CheckBox { Content = new TextBlock { Text = "Remember sign-in and resume sync", TextWrapping = TextWrapping.Wrap }, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
			panel.Children.Add(rememberBox);
			AddText(panel, "Windows encrypts the verified sign-in for this Windows user after Start. Save this chart in your workspace to resume automatically when you reopen it.");
			forgetButton = NewButton("Forget saved sign-in");
			forgetButton.ToolTip = "Pause sync first to remove the saved credentials for this connection.";
			panel.Children.Add(forgetButton);
			savedSignInText = AddText(panel, "");
			savedSignInText.Visibility = Visibility.Collapsed;
			AddText(panel, "NinjaTrader account to capture");
			// Blank names are dropped and duplicates removed with ordinal comparison, so
			// {"Sim101", "", "Sim101"} becomes {"Sim101"}.
			nativeBox = new ComboBox {
				ItemsSource = (nativeAccounts ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToArray() };
			// A name missing from the list leaves SelectedItem null, which keeps Load and Start
			// disabled.
			nativeBox.SelectedItem = nativeAccountName;
			AddInput(panel, nativeBox);
			AddText(panel, "2. Load your ObriZa accounts", true);
			loadButton = NewButton("Load accounts");
			panel.Children.Add(loadButton);
			AddText(panel, "Loading verifies your credentials and PRO subscription. It does not start syncing.");
			AddText(panel, "3. Select the ObriZa destination", true);
			// With IsSynchronizedWithCurrentItem off, the combo does not select the first item of
			// a new list, so the destination always has to be picked.
			destinationBox = new ComboBox { DisplayMemberPath = "Label", SelectedValuePath = "AccountId", IsSynchronizedWithCurrentItem = false };
			AddInput(panel, destinationBox);
			AddText(panel, "Select an account explicitly, even when only one is listed.");
			AddText(panel, "Copy-trading accounts: choose a separate ObriZa destination for each NinjaTrader account. Add this indicator only once per source account; it captures that account across instruments.");
			mappingText = AddText(panel, "");
			AddText(panel, "4. Screenshots and trade targets", true);
			autoScreenshotsBox = new CheckBox { Content = new TextBlock {
					Text = "Automatically send a chart screenshot on each order fill",
					TextWrapping = TextWrapping.Wrap },
				IsChecked = autoScreenshots, Margin = new System.Windows.Thickness(0, 6, 0, 6),
				ToolTip = "Captures each partial execution on this chart's matching visible instrument. Uncheck to capture manually with the Camera button." };
			panel.Children.Add(autoScreenshotsBox);
			AddText(panel, "Unchecked: use the Camera button to capture and send manually. Automatic captures need this chart tab to be visible and the instrument to match the fill; partial fills are separate captures.");
			autoTargetsBox = new CheckBox { Content = new TextBlock {
					Text = "Automatically record linked stop-loss / take-profit",
					TextWrapping = TextWrapping.Wrap },
				IsChecked = autoTargets, Margin = new System.Windows.Thickness(0, 6, 0, 6),
				ToolTip = "Syncs identifiable matching OCO stop and take-profit pairs to ObriZa journal fields. It does not place or change NinjaTrader orders." };
			panel.Children.Add(autoTargetsBox);
			AddText(panel, "A matched OCO stop and limit pair covering the current position is recorded automatically when enabled. Use SL / TP on the chart to check this setting or enter prices manually. Recording targets never changes your NinjaTrader orders.");
			optionsText = AddText(panel, "These options apply immediately and do not change your account mapping.");
			AddText(panel, "5. Start or pause sync", true);
			StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			startButton = NewButton("Start sync");
			pauseButton = NewButton("Pause sync");
			actions.Children.Add(startButton); actions.Children.Add(pauseButton);
			panel.Children.Add(actions);
			statusText = AddText(panel, "Enter credentials, select a source, then click Load accounts.");
			statusText.FontWeight = FontWeights.SemiBold;
			AddText(panel, "Closing this window leaves sync running. Use Pause sync before changing the account mapping. Pausing retains delivery history.");
			// Handlers are attached only after every initial value is set, so the constructor's
			// own assignments never count as edits.
			emailBox.TextChanged += (a,b) => DraftChanged();
			secretBox.PasswordChanged += (a,b) => DraftChanged();
			nativeBox.SelectionChanged += delegate {
				if (rendering || closed) return;
				desiredNativeAccount = nativeBox.SelectedItem as string;
				DraftChanged();
			};
			destinationBox.SelectionChanged += delegate {
				if (rendering || closed) return;
				// If a saved setup is waiting to resume and the window is idle and clean, picking
				// a destination first asks the host to cancel the resume; if that callback throws,
				// the controls are not refreshed.
				if (waitingToResume && !busy && !active && !dirty && !CancelResumeForEdit()) return;
				UpdateControls();
			};
			rememberBox.Checked += (a,b) => ChangeRememberSignIn();
			rememberBox.Unchecked += (a,b) => ChangeRememberSignIn();
			forgetButton.Click += (a,b) => ForgetSignIn();
			loadButton.Click += (a,b) => LoadAccounts();
			startButton.Click += (a,b) => StartSync();
			pauseButton.Click += (a,b) => PauseSync();
			// One handler serves both Checked and Unchecked, and the argument selects which option
			// is changed.
			autoScreenshotsBox.Checked += (a,b) => ChangeOption(true);
			autoScreenshotsBox.Unchecked += (a,b) => ChangeOption(true);
			autoTargetsBox.Checked += (a,b) => ChangeOption(false);
			autoTargetsBox.Unchecked += (a,b) => ChangeOption(false);
			// Closing clears the secret and drops every callback, so late host calls and clicks do
			// nothing; UpdateControls then disables the inputs because closed is now true.
			Closed += delegate { closed = true; secretBox.Clear(); load = null; start = null; pause = null; openLogs = null; copyDiagnostics = null; changeRemember = null; forgetSignIn = null; editSavedSetup = null; openLogsButton.IsEnabled = copyDiagnosticsButton.IsEnabled = false;
				this.setAutoScreenshots = null;
				this.setAutoTargets = null; UpdateControls(); };
			UpdateControls();
		}
		/// <summary>
		/// rememberSignIn is assigned before IsChecked, so the Checked or Unchecked event this
		/// raises finds no change and does not call the host back.
		/// </summary>
		public void ConfigureRememberSignIn(bool remember, Action<bool> changed, Action forget, Action edit) {
			if (closed) return;
			rememberSignIn = remember; rememberBox.IsChecked = remember;
			changeRemember = changed; forgetSignIn = forget; editSavedSetup = edit; UpdateControls();
		}
		/// <summary>
		/// The notice is replaced by a pending local error, and an empty notice hides the text.
		/// </summary>
		public void RenderSavedSignIn(bool hasProfile, bool waitingToResume, string notice, string activeSources) {
			if (closed) return;
			hasSavedProfile = hasProfile; this.waitingToResume = waitingToResume;
			SetOptionalText(savedSignInText, string.IsNullOrEmpty(savedActionError) ? Plain(notice) : savedActionError);
			SetOptionalText(activeSourcesText, string.IsNullOrWhiteSpace(activeSources) ? "" : "Already syncing in NinjaTrader: " + Plain(activeSources) + ". Fills from these accounts are captured across charts.");
			UpdateControls();
		}
		private static void SetOptionalText(TextBlock block, string value) {
			block.Text = value;
			block.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
		}
		/// <summary>
		/// Putting IsChecked back re-enters this method, but the value then equals rememberSignIn,
		/// so that inner call returns at once.
		/// </summary>
		private void ChangeRememberSignIn() {
			bool value = rememberBox.IsChecked == true;
			if (value == rememberSignIn) return;
			if (!rememberBox.IsEnabled || changeRemember == null) { rememberBox.IsChecked = rememberSignIn; return; }
			try { changeRemember(value); rememberSignIn = value; savedActionError = ""; }
			catch { rememberBox.IsChecked = rememberSignIn; savedActionError = "Could not change the saved sign-in. Check this connection's status and try again."; SetOptionalText(savedSignInText, savedActionError); }
			UpdateControls();
		}
		/// <summary>
		/// Works only when the button is enabled, that is, the window is idle, a profile is saved
		/// and no resume is pending.
		/// </summary>
		private void ForgetSignIn() {
			if (!forgetButton.IsEnabled || forgetSignIn == null) return;
			try { forgetSignIn(); hasSavedProfile = waitingToResume = rememberSignIn = false; rememberBox.IsChecked = false; savedActionError = "";
				// The secret is cleared under rendering so the PasswordChanged handler ignores it;
				// DraftChanged(false) then clears the draft without asking the host to cancel a
				// resume.
				rendering = true; try { secretBox.Clear(); } finally { rendering = false; }
				DraftChanged(false); statusText.Text = "Saved sign-in removed. Enter your Account Secret and load accounts to connect again."; }
			catch { savedActionError = "Could not remove the saved sign-in. Pause sync and try again."; SetOptionalText(savedSignInText, savedActionError); }
			UpdateControls();
		}
		/// <summary>
		/// Returns false only when the host's edit callback throws; with no callback it just clears
		/// the waiting flag.
		/// </summary>
		private bool CancelResumeForEdit() {
			if (editSavedSetup != null) { try { editSavedSetup(); } catch { CallbackFailed(); return false; } }
			waitingToResume = false; return true;
		}
		public void ConfigureDiagnostics(string path, string build, Action open, Action copy) {
			if (closed) return;
			// An empty build or path still gives both labels, with blank values.
			diagnosticsLocation = "Indicator build: " + Plain(build) + "\nLog folder: " + Plain(path);
			openLogs = open; copyDiagnostics = copy;
			openLogsButton.IsEnabled = open != null;
			copyDiagnosticsButton.IsEnabled = copy != null;
			RenderDiagnostics("");
		}
		/// <summary>
		/// An empty failure shows only the location text, which removes an earlier failure message.
		/// </summary>
		public void RenderDiagnostics(string failure) {
			if (closed) return;
			diagnosticsText.Text = diagnosticsLocation + (string.IsNullOrEmpty(failure) ? "" : "\n" + Plain(failure));
		}
		private void RunDiagnosticAction(Action action) {
			if (closed || action == null) return;
			try { action(); }
			catch { RenderDiagnostics("Could not open or copy diagnostics. Use the log folder shown above."); }
		}
		/// <summary>
		/// While busy or active, the list is left alone unless the selection is lost and a desired
		/// account exists. For example, active with "Sim101" selected returns at once, while active
		/// with nothing selected and "Sim101" desired rebinds the list so it can be selected again.
		/// </summary>
		public void RefreshNativeAccounts(string[] accounts) {
			if (closed || terminated) return;
			if ((busy || active) && (nativeBox.SelectedItem != null || string.IsNullOrEmpty(desiredNativeAccount))) return;
			string[] values = (accounts ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToArray();
			string[] current = nativeBox.ItemsSource as string[];
			// The same names in the same order skip rebinding, which keeps the current selection.
			if (current != null && current.SequenceEqual(values)) return;
			string originalSelection = nativeBox.SelectedItem as string;
			rendering = true;
			try { nativeBox.ItemsSource = values;
				nativeBox.SelectedItem = values.Contains(desiredNativeAccount, StringComparer.Ordinal) ? desiredNativeAccount : null; }
			finally { rendering = false; }
			// A source that was selected but vanished from the list clears the draft, unless a
			// saved setup is waiting to resume.
			if (originalSelection != null && nativeBox.SelectedItem == null && !waitingToResume) DraftChanged(false);
			else UpdateControls();
		}
		/// <summary>
		/// The host pushes its state here. While dirty is set, the destination list and status text
		/// are kept, so host updates do not overwrite the user's unsaved edits.
		/// </summary>
		public void Render(SyncAccountChoice[] accounts, string selectedId, string status,
				bool busy, bool active, bool canStart, bool terminated) {
			if (closed) return;
			this.busy = busy; this.active = active; this.canStart = canStart; this.terminated = terminated;
			if (!dirty) {
				// The user's current pick is kept. The host's selectedId is used on an early
				// render with nothing selected, and always while active, so a running sync shows
				// its real destination.
				string selected = destinationBox.SelectedValue as string; if ((restoreSelection && string.IsNullOrEmpty(selected)) || active) selected = selectedId;
				AccountItem[] list = (accounts ?? new SyncAccountChoice[0]).Select(
					a => new AccountItem { AccountId = a.AccountId, Label = Plain(a.Label) }).ToArray();
				AccountItem[] current = destinationBox.ItemsSource as AccountItem[];
				// Lists are compared by id and label, and the combo is rebound only when they
				// differ, so a repeated render does not reset the user's choice.
				if (current == null || !current.Select(a => a.AccountId + "\n" + a.Label)
						.SequenceEqual(list.Select(a => a.AccountId + "\n" + a.Label))) {
					rendering = true;
					try { destinationBox.ItemsSource = list; destinationBox.SelectedValue = selected; }
					finally { rendering = false; }
				} else if (active && !string.Equals(destinationBox.SelectedValue as string, selected, StringComparison.Ordinal)) {
					rendering = true;
					try { destinationBox.SelectedValue = selected; }
					finally { rendering = false; }
				}
			}
			// The terminated message replaces the status even when the draft is dirty.
			if (terminated) statusText.Text = "This indicator has stopped. Close this window and use the active chart's ObriZa Sync button.";
			else if (!dirty) statusText.Text = Plain(status);
			UpdateControls();
		}
		/// <summary>
		/// Only the first user edit of a clean draft asks the host to cancel a pending resume; if
		/// that callback throws, the edit is not marked dirty.
		/// </summary>
		private void DraftChanged(bool userEdit = true) {
			if (rendering || closed) return;
			if (userEdit && !dirty && !CancelResumeForEdit()) return;
			// Clearing ItemsSource empties the destination combo, which disables it and Start
			// until a fresh load.
			dirty = true; restoreSelection = false; canStart = false; destinationBox.ItemsSource = null;
			statusText.Text = "Settings changed. Click Load accounts, then select the destination again.";
			UpdateControls();
		}
		private void LoadAccounts() {
			if (!loadButton.IsEnabled || load == null) return;
			// busy stays true until the host's Render or CallbackFailed resets it. The email is
			// trimmed, but the secret is passed exactly as typed.
			dirty = false; restoreSelection = false; canStart = false; busy = true; destinationBox.ItemsSource = null;
			statusText.Text = "Loading accounts..."; UpdateControls();
			try { load(emailBox.Text.Trim(), secretBox.Password, nativeBox.SelectedItem as string); }
			catch { CallbackFailed(); }
		}
		private void StartSync() {
			string selected = destinationBox.SelectedValue as string;
			// Checks the enabled state and the selected id again, since either could be out of
			// date by the time the click arrives.
			if (!startButton.IsEnabled || string.IsNullOrEmpty(selected) || start == null) return;
			busy = true; statusText.Text = "Starting sync..."; UpdateControls();
			try { start(selected); } catch { CallbackFailed(); }
		}
		private void PauseSync() {
			if (!pauseButton.IsEnabled || pause == null) return;
			busy = true; statusText.Text = "Pausing / cancelling setup..."; UpdateControls();
			try { pause(); } catch { CallbackFailed(); }
		}
		/// <summary>
		/// Marks the draft dirty so later Render calls keep this status and the destination list,
		/// which forces a new load before Start.
		/// </summary>
		private void CallbackFailed() {
			busy = false; canStart = false; dirty = true; restoreSelection = false; destinationBox.ItemsSource = null; statusText.Text = "The action could not complete. Review the indicator's sanitized connection status before retrying."; UpdateControls();
		}
		/// <summary>
		/// The stored flag changes only after the host setter succeeds. A disabled box, a null
		/// setter or a throwing setter puts the checkbox back, and changingOptions stops the
		/// resulting event from re-entering.
		/// </summary>
		private void ChangeOption(bool screenshots) {
			if (changingOptions) return;
			CheckBox box = screenshots ? autoScreenshotsBox : autoTargetsBox;
			Action<bool> set = screenshots ? setAutoScreenshots : setAutoTargets;
			bool previous = screenshots ? autoScreenshots : autoTargets;
			bool requested = box.IsChecked == true;
			changingOptions = true;
			try {
				if (!box.IsEnabled || set == null) { box.IsChecked = previous; return; }
				set(requested);
				if (screenshots) autoScreenshots = requested; else autoTargets = requested;
				optionsText.Text = screenshots
					? (requested ? "Automatic screenshots enabled. Each matching visible chart fill will be captured and queued." :
						"Manual screenshots selected. Use the Camera button to capture and send.")
					: (requested ? "Automatic linked bracket targets enabled." :
						"Automatic linked bracket targets disabled. Set targets in SL / TP.");
			} catch {
				box.IsChecked = previous;
				optionsText.Text = "The option could not be changed. Its previous setting is preserved; check sync status and retry.";
			} finally { changingOptions = false; UpdateControls(); }
		}
		/// <summary>
		/// Editable means open, not terminated, idle and not active. The option checkboxes stay
		/// usable during an active sync because only busy blocks them, and Pause stays enabled
		/// while busy so a pending setup can be cancelled.
		/// </summary>
		private void UpdateControls() {
			bool editable = !closed && !terminated && !busy && !active;
			emailBox.IsEnabled = secretBox.IsEnabled = nativeBox.IsEnabled = editable;
			loadButton.IsEnabled = editable && !string.IsNullOrWhiteSpace(emailBox.Text)
				&& !string.IsNullOrEmpty(secretBox.Password) && nativeBox.SelectedItem != null;
			destinationBox.IsEnabled = editable && !dirty && destinationBox.Items.Count > 0;
			// Start requires every input: a clean draft, a host-approved canStart, a source, an
			// email, a secret and a selected destination id.
			startButton.IsEnabled = editable && !dirty && canStart && nativeBox.SelectedItem != null
				&& !string.IsNullOrWhiteSpace(emailBox.Text) && !string.IsNullOrEmpty(secretBox.Password)
				&& !string.IsNullOrEmpty(destinationBox.SelectedValue as string);
			pauseButton.IsEnabled = !closed && !terminated && (busy || active || waitingToResume);
			rememberBox.IsEnabled = editable && !waitingToResume && changeRemember != null;
			forgetButton.IsEnabled = editable && hasSavedProfile && !waitingToResume && forgetSignIn != null;
			autoScreenshotsBox.IsEnabled = !closed && !terminated && !busy && setAutoScreenshots != null;
			autoTargetsBox.IsEnabled = !closed && !terminated && !busy && setAutoTargets != null;
			AccountItem target = destinationBox.SelectedItem as AccountItem;
			// The summary is rebuilt on every update, so it always matches the current source and
			// destination selections.
			mappingText.Text = "Confirm before starting:\nAPI: " + origin +
				"\nSource: " + Plain(nativeBox.SelectedItem as string ?? "(select NinjaTrader account)") +
				"\nDestination: " + (target == null ? "(load and select ObriZa account)" : target.Label);
		}
		/// <summary>
		/// A heading gets a 12-unit top margin and semibold text; other text gets 5 units and
		/// normal weight.
		/// </summary>
		private static TextBlock AddText(Panel panel, string text, bool heading = false) {
			TextBlock block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
				Margin = new System.Windows.Thickness(0, heading ? 12 : 5, 0, 4), Foreground = Brushes.Black,
				FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal };
			panel.Children.Add(block);
			return block;
		}
		private static void AddInput(Panel panel, System.Windows.Controls.Control input) {
			input.Background = Brushes.White; input.Foreground = Brushes.Black;
			input.Padding = new System.Windows.Thickness(5); input.MinHeight = 28;
			input.Margin = new System.Windows.Thickness(0, 0, 0, 3);
			panel.Children.Add(input);
		}
		private static Button NewButton(string label) {
			return new Button { Content = label, Padding = new System.Windows.Thickness(12, 6, 12, 6),
				Margin = new System.Windows.Thickness(0, 3, 10, 3), HorizontalAlignment =
				System.Windows.HorizontalAlignment.Left, Background = Brushes.Gainsboro,
				Foreground = Brushes.Black };
		}
		/// <summary>
		/// Removes control characters except newline, so "A\tB\r\nC" becomes "AB\nC", and null
		/// becomes an empty string.
		/// </summary>
		private static string Plain(string value) {
			return new string((value ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray());
		}
	}
	#endregion
}
