/*
 * Runs the launcher window for the original game files: it finds or accepts a game folder,
 * validates it on a worker thread, and only then lets the user start the game. Validation yields a
 * receipt, and that receipt is tied to the selected path. Play first runs a fast recheck of the
 * receipt, then prepares a session with progress shown, then launches the game and closes the
 * window. Four pieces of state work together here: `selectedSourcePath`, `validatedSourceReceipt`,
 * the `sourceValidation` phase object and the `busy` flag. `RefreshActions` reads all four to
 * decide whether Play is enabled. Worker-thread callbacks hand their UI updates back to the form
 * through `BeginInvoke`.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenviZa.ArenaRebuilt.Bootstrap;

internal sealed class MainForm : Form {
 private readonly TextBox source = new();
 private readonly Button browse = new();
 private readonly Button play = new();
 private readonly Label status = new();
 private readonly ProgressBar progress = new();
 private readonly TextBox details = new();
 /// <summary>
 /// Holds the validation phase and the play claim for the current path. Its `CanPlay` and
 /// `PlayInProgress` gate the Play button together with the receipt.
 /// </summary>
 private readonly LauncherSourceValidationStateV01 sourceValidation = new();
 /// <summary>
 /// Set only by a passing validation. It is cleared whenever the selection changes or a check
 /// fails, and Play requires it to match `selectedSourcePath`.
 /// </summary>
 private LauncherValidatedSourceReceiptV01? validatedSourceReceipt;
 /// <summary>
 /// The real selected path. The text box may show a status label instead, so code must read this
 /// field rather than `source.Text`.
 /// </summary>
 private string selectedSourcePath = string.Empty;
 /// <summary>
 /// Raised while the presentation methods rewrite `source.Text`. Without it, the TextChanged
 /// handler would take that text as a new path and discard the receipt.
 /// </summary>
 private bool updatingSourceDisplay;
 /// <summary>
 /// Last progress percent queued from the worker, or -1 when none has been queued yet. It is
 /// accessed through `Interlocked` because the worker thread writes it.
 /// </summary>
 private int queuedSourceProgressPercent = -1;
 /// <summary>
 /// Guards the UI thread so only one detect, validate or play operation runs at a time. It also
 /// disables Browse and Play.
 /// </summary>
 private bool busy;
 public MainForm() {
  Text = "Arena Rebuilt 0.9.8 Beta";
  // `ExtractAssociatedIcon` can return null, and in that case the form keeps its default icon.
  var appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  if (appIcon != null) {
   Icon = appIcon;
  }
  ShowIcon = true;
  StartPosition = FormStartPosition.CenterScreen; MinimumSize = new(690, 470); Size = new(760, 520);
  BackColor = Color.FromArgb(20, 24, 28); ForeColor = Color.FromArgb(238, 232, 214); Font = new Font("Georgia", 10);
  // Detection starts on Shown, so the window is already visible while the folder search runs.
  BuildLayout(); Shown += async (_, _) => await InitializeAsync();
 }
 private void BuildLayout() {
  var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new(38, 30, 38, 30), BackColor = BackColor };
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
  var title = new Label { Text = "ARENA REBUILT", Dock = DockStyle.Fill, Font = new Font("Georgia", 25, FontStyle.Bold), ForeColor = WarningColor, TextAlign = ContentAlignment.MiddleCenter };
  var copy = new Label { Text = "Select your original The Elder Scrolls: Arena files. Arena Rebuilt reads them locally and never includes Bethesda game files in this download.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(194, 198, 202), AutoEllipsis = true };
  var inputPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
  inputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); inputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
  inputPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); inputPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
  inputPanel.Controls.Add(new Label { Text = "ORIGINAL ARENA FOLDER", Dock = DockStyle.Fill, ForeColor = WarningColor, Font = new Font("Georgia", 9, FontStyle.Bold) }, 0, 0);
  // The header label was just added at cell (0,0). Spanning it across both columns puts it above
  // the text box and the Browse button.
  inputPanel.SetColumnSpan(inputPanel.GetControlFromPosition(0, 0)!, 2);
  source.Dock = DockStyle.Fill; source.BackColor = Color.FromArgb(34, 39, 44); source.ForeColor = Color.WhiteSmoke; source.BorderStyle = BorderStyle.FixedSingle;
  // Typing a path discards the receipt and resets the validation state. Play stays disabled until
  // the new path is validated.
  source.TextChanged += (_, _) => {
   if (updatingSourceDisplay) return;
   selectedSourcePath = source.Text.Trim();
   validatedSourceReceipt = null;
   sourceValidation.SelectSource(selectedSourcePath);
   source.BackColor = Color.FromArgb(34, 39, 44); source.ForeColor = Color.WhiteSmoke;
   progress.Visible = false; RefreshActions();
  };
  // Enter validates the typed path. Suppressing the key press keeps Enter from reaching the text
  // box.
  source.KeyDown += async (_, args) => {
   if (args.KeyCode != Keys.Enter || busy) return;
   args.Handled = true; args.SuppressKeyPress = true;
   await ValidateSelectedSourceAsync();
  };
  browse.Text = "BROWSE"; browse.Dock = DockStyle.Fill; browse.Click += async (_, _) => await BrowseSourceAsync(); StyleButton(browse, false);
  inputPanel.Controls.Add(source, 0, 1); inputPanel.Controls.Add(browse, 1, 1);
  status.Text = "Looking for Arena..."; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleCenter; status.ForeColor = WarningColor;
  progress.Dock = DockStyle.Fill; progress.Style = ProgressBarStyle.Continuous; progress.Visible = false;
  play.Text = "Play"; play.Dock = DockStyle.Left; play.Width = 168; play.Click += async (_, _) => await PlayAsync(); StyleButton(play, true);
  details.Dock = DockStyle.Fill; details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical;
  details.BackColor = Color.FromArgb(27, 31, 36); details.ForeColor = Color.FromArgb(164, 171, 176); details.BorderStyle = BorderStyle.None;
  layout.Controls.Add(title, 0, 0); layout.Controls.Add(copy, 0, 1); layout.Controls.Add(inputPanel, 0, 2); layout.Controls.Add(status, 0, 3); layout.Controls.Add(progress, 0, 4); layout.Controls.Add(play, 0, 5); layout.Controls.Add(details, 0, 6);
  Controls.Add(layout); RefreshActions();
 }
 /// <summary>
 /// Detection runs on the thread pool. A detected folder is then selected and validated in the same
 /// busy period.
 /// </summary>
 private async Task InitializeAsync() {
  if (busy) {
   return;
  }
  busy = true;
  status.Text = "Looking for Steam, GOG, or legacy Arena files...";
  status.ForeColor = WarningColor;
  progress.Visible = false;
  RefreshActions();
  try {
   var detected = await Task.Run(DirectSourcePreparation.AutoDetectArenaDirectory);
   if (!string.IsNullOrWhiteSpace(detected)) {
    SetSelectedSource(detected);
    // Calls the core method directly because `busy` is already set. `ValidateSelectedSourceAsync`
    // would see that flag and return at once.
    await ValidateSelectedSourceCoreAsync();
    return;
   }
   status.Text = "Arena was not auto-detected. Click Browse.";
   status.ForeColor = WarningColor;
  } catch (Exception ex) {
   Append(ex.ToString());
   status.Text = UserMessage(ex.Message);
   status.ForeColor = FailColor;
  } finally {
   busy = false;
   RefreshActions();
  }
 }
 private async Task PlayAsync() {
  // `TryBeginPlay` claims the play slot for this path. The `finally` block releases the claim
  // unless the game actually launched.
  if (busy || !sourceValidation.TryBeginPlay(selectedSourcePath)) {
   return;
  }
  var selected = selectedSourcePath;
  var receipt = validatedSourceReceipt;
  if (string.IsNullOrWhiteSpace(selected) || receipt is null ||
      !receipt.MatchesSelectedSource(selected)) {
   sourceValidation.Invalidate("CURRENT_SOURCE_VALIDATION_RECEIPT_MISSING");
   validatedSourceReceipt = null;
   RefreshActions();
   return;
  }
  busy = true;
  RefreshActions();
  var launched = false;
  try {
   var packageRoot = DirectSourcePreparation.ResolvePackageRoot(AppContext.BaseDirectory);
   // A cheap recheck runs before the heavy preparation step. On failure the receipt is dropped and
   // the path becomes editable again.
   if (!receipt.TryRecheckFast(packageRoot, selected, out var recheckFailure)) {
    validatedSourceReceipt = null;
    sourceValidation.Invalidate(recheckFailure);
    ShowEditableSourcePresentation();
    status.Text = UserMessage(recheckFailure);
    status.ForeColor = FailColor;
    MessageBox.Show(this,
      status.Text,
      "Arena Rebuilt 0.9.8", MessageBoxButtons.OK, MessageBoxIcon.Error);
    return;
   }
   status.Text = "Opening the secure on-demand game session...";
   status.ForeColor = WarningColor;
   progress.Minimum = 0;
   progress.Maximum = 100;
   progress.Style = ProgressBarStyle.Continuous;
   progress.Value = 0;
   progress.Visible = true;
   Append(status.Text);
   // Preparation runs on a worker thread. `ShowPreparationProgress` moves each progress report
   // back to the UI thread by itself.
   var report = await Task.Run(() => DirectSourcePreparation.Prepare(receipt, packageRoot, ShowPreparationProgress));
   Append(JsonSerializer.Serialize(report));
   if (report.Result != "PASS") {
    // A critical mismatch proves the original source changed after the
    // receipt was signed. Any other Prepare failure may be an ownership,
    // cache, process, or system problem; preserve a receipt only when the
    // original source remains exactly authorized by it.
    PreserveOrInvalidateSourceReceipt(receipt, packageRoot, selected, report.Error);
    status.Text = UserMessage(report.Error);
    status.ForeColor = FailColor;
    MessageBox.Show(this,
      status.Text,
      "Arena Rebuilt 0.9.8", MessageBoxButtons.OK, MessageBoxIcon.Error);
    return;
   }
   ShowValidatedSourcePresentation();
   status.Text = "Original files validated. Starting Arena Rebuilt...";
   status.ForeColor = PassColor;
   progress.Style = ProgressBarStyle.Continuous;
   progress.Value = 100;
   await Task.Run(() => DirectSourcePreparation.LaunchGame(packageRoot, receipt));
   // `launched` is set before `Close` so that the `finally` block neither releases the claim nor
   // touches controls that are being disposed.
   launched = true;
   Close();
  } catch (Exception ex) {
   // The package root is resolved again here because the variable from the `try` block is out of
   // scope in `catch`.
   var packageRoot = DirectSourcePreparation.ResolvePackageRoot(AppContext.BaseDirectory);
   PreserveOrInvalidateSourceReceipt(receipt, packageRoot, selected, ex.Message);
   Append(ex.ToString());
   status.Text = UserMessage(ex.Message);
   status.ForeColor = FailColor;
   MessageBox.Show(this,
     status.Text,
     "Arena Rebuilt 0.9.8", MessageBoxButtons.OK, MessageBoxIcon.Error);
  } finally {
   if (!launched && !IsDisposed) {
    sourceValidation.ReleasePlayClaim();
    busy = false;
    // If the receipt was preserved, the green "validated" display is restored. Otherwise the path
    // is shown for editing.
    if (sourceValidation.CanPlay(selectedSourcePath)) {
     ShowValidatedSourcePresentation();
    } else {
     ShowEditableSourcePresentation();
    }
    RefreshActions();
   }
  }
 }
 private async Task ValidateSelectedSourceAsync() {
  if (busy) {
   return;
  }
  busy = true;
  try {
   await ValidateSelectedSourceCoreAsync();
  } finally {
   busy = false;
   RefreshActions();
  }
 }
 /// <summary>
 /// Returns true only when the worker reports PASS and also returns a receipt. `attempt` is passed
 /// back to `CompleteValidation`, which ties the result to this specific run. The text box stays
 /// read-only while the run is in progress.
 /// </summary>
 private async Task<bool> ValidateSelectedSourceCoreAsync() {
  var selected = selectedSourcePath;
  if (string.IsNullOrWhiteSpace(selected)) {
   sourceValidation.SelectSource(string.Empty);
   return false;
  }
  var attempt = sourceValidation.BeginValidation();
  // Clearing the dedupe value ensures that the first progress callback of this run is always
  // posted.
  Interlocked.Exchange(ref queuedSourceProgressPercent, -1);
  status.Text = "0/? - Validating required original Arena files...";
  status.ForeColor = WarningColor;
  progress.Minimum = 0;
  // The maximum stays at 1, matching the "0/?" text, until the worker reports how many checks to
  // expect.
  progress.Maximum = 1;
  progress.Value = 0;
  progress.Style = ProgressBarStyle.Continuous;
  progress.Visible = true;
  source.ReadOnly = true;
  RefreshActions();
  try {
   var packageRoot = DirectSourcePreparation.ResolvePackageRoot(AppContext.BaseDirectory);
   var outcome = await Task.Run(() => DirectSourcePreparation.ValidateCurrentSourceSession(
    selected, packageRoot, QueueSourceValidationProgress));
   var report = outcome.Report;
   Append(JsonSerializer.Serialize(report));
   var passed = report.Result == "PASS" && outcome.Receipt != null;
   sourceValidation.CompleteValidation(attempt, passed, report.Error);
   if (!passed) {
    validatedSourceReceipt = null;
    ShowEditableSourcePresentation();
    status.Text = UserMessage(report.Error);
    status.ForeColor = FailColor;
    return false;
   }
   validatedSourceReceipt = outcome.Receipt;
   // `Math.Max` keeps the maximum at 1 or more. For example, 0 expected checks give a maximum of
   // 1, and 40 completed out of 40 give a full bar.
   progress.Maximum = Math.Max(1, report.ValidationChecksExpected);
   progress.Value = Math.Clamp(report.ValidationChecksCompleted,
    progress.Minimum, progress.Maximum);
   ShowValidatedSourcePresentation();
   status.Text = $"{report.ValidationChecksCompleted}/{report.ValidationChecksExpected} - " +
    "Original files validated. Click Play.";
   status.ForeColor = PassColor;
   return true;
  } catch (Exception ex) {
   validatedSourceReceipt = null;
   sourceValidation.CompleteValidation(attempt, false, ex.Message);
   ShowEditableSourcePresentation();
   Append(ex.ToString());
   status.Text = UserMessage(ex.Message);
   status.ForeColor = FailColor;
   return false;
  } finally {
   // The bar stays visible only after a successful validation, where it shows the final count.
   if (sourceValidation.Phase != LauncherSourceValidationPhaseV01.Validated) {
    progress.Visible = false;
   }
   RefreshActions();
  }
 }
 /// <summary>
 /// `ResolveArenaDirectory` maps the chosen folder to the game directory and throws if it finds no
 /// supported install. In that case the raw chosen path is shown, marked as invalid.
 /// </summary>
 private async Task BrowseSourceAsync() {
  using var dialog = new FolderBrowserDialog { Description = "Select the Arena folder or the folder containing it", UseDescriptionForTitle = true };
  if (dialog.ShowDialog(this) != DialogResult.OK) return;
  try {
   SetSelectedSource(DirectSourcePreparation.ResolveArenaDirectory(dialog.SelectedPath));
   status.Text = "Original Arena files detected. Validating...";
   status.ForeColor = WarningColor;
   await ValidateSelectedSourceAsync();
  } catch {
   SetSelectedSource(dialog.SelectedPath);
   sourceValidation.Invalidate("SUPPORTED_ARENA_SOURCE_NOT_FOUND");
   ShowEditableSourcePresentation();
   status.Text = "That folder does not contain a supported Arena installation.";
   status.ForeColor = FailColor;
  }
 }
 /// <summary>
 /// When called from a worker thread, the method re-posts itself to the UI thread. The percent is
 /// clamped to 0–100, and only 100 turns the status green.
 /// </summary>
 private void ShowPreparationProgress(int percent, string phase, string detail) {
  if (IsDisposed) return;
  if (InvokeRequired) { BeginInvoke(new Action<int, string, string>(ShowPreparationProgress), percent, phase, detail); return; }
  var bounded = Math.Clamp(percent, 0, 100);
  progress.Minimum = 0;
  progress.Maximum = 100;
  progress.Style = ProgressBarStyle.Continuous;
  progress.Value = bounded;
  status.Text = $"{bounded}% - {phase}";
  status.ForeColor = bounded == 100 ? PassColor : WarningColor;
  Append($"{bounded}% - {phase}: {detail}");
 }
 /// <summary>
 /// Limits UI posts to one per percent change. With 400 expected checks, completions 0 through 3
 /// all map to 0%, so only the first of them is posted. The final count is always posted, even if
 /// the percent is unchanged. An expected count of zero or less is ignored, which avoids dividing
 /// by zero.
 /// </summary>
 private void QueueSourceValidationProgress(int completed, int expected, string identity) {
  if (IsDisposed || expected <= 0) return;
  var bounded = Math.Clamp(completed, 0, expected);
  var percent = bounded * 100 / expected;
  if (Interlocked.Exchange(ref queuedSourceProgressPercent, percent) == percent &&
      bounded != expected) {
   return;
  }
  // The closure captures `bounded`, `expected` and `percent`, so each post shows the values from
  // its own callback.
  BeginInvoke(new Action(() => {
   if (IsDisposed) return;
   progress.Minimum = 0;
   progress.Maximum = Math.Max(1, expected);
   progress.Value = bounded;
   progress.Style = ProgressBarStyle.Continuous;
   progress.Visible = true;
   status.Text = $"{bounded}/{expected} ({percent}%) - " +
    "Validating required original Arena files...";
   status.ForeColor = WarningColor;
  }));
 }
 private void RefreshActions() {
  browse.Enabled = !busy;
  // Play needs all of the following: no running operation, no active play claim, a phase that
  // allows play, and a receipt bound to this exact path.
  var playEnabled = !busy && !sourceValidation.PlayInProgress &&
   sourceValidation.CanPlay(selectedSourcePath) && validatedSourceReceipt != null &&
   validatedSourceReceipt.MatchesSelectedSource(selectedSourcePath);
  play.Enabled = playEnabled; play.BackColor = playEnabled ? PlayColor : DisabledButtonColor;
  play.ForeColor = playEnabled ? Color.WhiteSmoke : Color.FromArgb(139, 145, 150);
 }
 /// <summary>
 /// Sets the selection from code, for auto-detect and Browse. Unlike the TextChanged handler, it
 /// also rewrites the text box. The flag inside `ShowEditableSourcePresentation` keeps the handler
 /// from running again on that rewrite.
 /// </summary>
 private void SetSelectedSource(string value) {
  selectedSourcePath = value.Trim();
  // A matching receipt belongs only to the source tuple it validated. When
  // Quick change exposes a different source, retaining the old receipt would
  // let a later Play classify the new selection with the previous receipt.
  validatedSourceReceipt = null;
  sourceValidation.SelectSource(selectedSourcePath);
  ShowEditableSourcePresentation();
  RefreshActions();
 }
 private void PreserveOrInvalidateSourceReceipt(
   LauncherValidatedSourceReceiptV01 receipt,
   string packageRoot,
   string selected,
   string failure) {
  // This is an ordinal, case-sensitive substring test. A null failure counts as no critical
  // mismatch.
  var criticalMismatch = failure?.Contains(
    "VALIDATED_SOURCE_CRITICAL_HASH_CHANGED", StringComparison.Ordinal) == true ||
   failure?.Contains("ORIGINAL_SOURCE_CHANGED", StringComparison.Ordinal) == true;
  // The default value is needed because the `&&` can skip `TryRecheckFast`. When the recheck does
  // run, its `out` value replaces this default.
  var recheckFailure = "VALIDATED_SOURCE_FAST_RECHECK_SKIPPED";
  var canPreserve = !criticalMismatch &&
   receipt.TryRecheckFast(packageRoot, selected, out recheckFailure);
  if (canPreserve) {
   validatedSourceReceipt = receipt;
  } else {
   validatedSourceReceipt = null;
   sourceValidation.Invalidate(criticalMismatch
    ? failure!
    : recheckFailure);
   ShowEditableSourcePresentation();
  }
 }
 /// <summary>
 /// Replaces the path with a status label and locks editing. The flag around the assignment stops
 /// the label from being taken as a new path.
 /// </summary>
 private void ShowValidatedSourcePresentation() {
  updatingSourceDisplay = true;
  source.Text = "Original files validated";
  updatingSourceDisplay = false;
  source.ReadOnly = true;
  source.BackColor = Color.FromArgb(28, 62, 43);
  source.ForeColor = PassColor;
  source.Cursor = Cursors.Default;
 }
 /// <summary>
 /// Puts the actual selected path back into the text box and unlocks it for editing.
 /// </summary>
 private void ShowEditableSourcePresentation() {
  updatingSourceDisplay = true;
  source.Text = selectedSourcePath;
  updatingSourceDisplay = false;
  source.ReadOnly = false;
  source.BackColor = Color.FromArgb(34, 39, 44);
  source.ForeColor = Color.WhiteSmoke;
  source.Cursor = Cursors.IBeam;
 }
 /// <summary>
 /// Calls from worker threads are re-posted to the UI thread. Each line is stamped with the local
 /// time.
 /// </summary>
 private void Append(string value) { if (InvokeRequired) { BeginInvoke(() => Append(value)); return; } details.AppendText($"[{DateTimeOffset.Now:HH:mm:ss}] {value}{Environment.NewLine}"); }
 /// <summary>
 /// Maps internal error codes to one of three user messages using case-insensitive substring tests.
 /// The first group is checked first, so a code containing both SOURCE_FILE and CACHE gets the
 /// "session" message. Null or unmatched text gets the generic message.
 /// </summary>
 private static string UserMessage(string? detail) {
  if (detail?.Contains("CACHE", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("PYTHON", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("AUDIO", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("STAGING", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("ON_DEMAND", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("RUNTIME", StringComparison.OrdinalIgnoreCase) == true) {
   return "Your original Arena files were accepted, but Arena Rebuilt could not open its secure on-demand session. The original files were not changed.";
  }
  if (detail?.Contains("GLOBAL.BSA", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("SOURCE_MANIFEST", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("SOURCE_FILE", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("SOURCE_ROOT", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("SOURCE_VALIDATION", StringComparison.OrdinalIgnoreCase) == true) {
   return "Arena game files were not accepted. Select the folder containing a supported GLOBAL.BSA and try again.";
  }
  return "Arena Rebuilt could not validate or connect these game files. The original files were not changed.";
 }
 /// <summary>
 /// `UseVisualStyleBackColor` must be false, otherwise the flat button ignores `BackColor`.
 /// </summary>
 private static void StyleButton(Button button, bool emphasized) { button.FlatStyle = FlatStyle.Flat; button.UseVisualStyleBackColor = false; button.BackColor = emphasized ? PlayColor : Color.FromArgb(49, 57, 64); button.ForeColor = Color.WhiteSmoke; button.FlatAppearance.BorderColor = emphasized ? Color.FromArgb(221, 174, 78) : Color.FromArgb(85, 95, 102); button.Font = new Font("Georgia", 9, FontStyle.Bold); }
 private static Color PassColor => Color.FromArgb(91, 198, 120);
 private static Color WarningColor => Color.FromArgb(221, 174, 78);
 private static Color FailColor => Color.FromArgb(233, 95, 88);
 private static Color PlayColor => Color.FromArgb(139, 31, 25);
 private static Color DisabledButtonColor => Color.FromArgb(49, 57, 64);
}
