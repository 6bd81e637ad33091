/*
 * Collects items picked in the Navisworks document into an export list and hands that list off for
 * DWG export. When the current selection changes, OnSelectionChanged reads each selected root into
 * a context, clears the live selection, expands each root into geometry-bearing candidates, and
 * turns each candidate's path contexts into SelectedItem rows keyed so repeats are dropped. Every
 * async step compares a captured change version with _selectionChangeVersion, so a newer selection
 * change or a window close makes an older pass stop. Export raises ExportConfirmed with a copy of
 * the list and a save path, and export progress comes back through the public
 * Begin/Update/Complete methods. A close requested while a selection pass or an export is busy is
 * held until both are done, and expander open/closed state is restored on load and saved on change
 * and on close.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace DWGExporter
{
    public partial class ExportDwgWindow : IProgressReporter
    {
        /// <summary>
        /// Set by StartExportAsync to the configured standard base name just before ExportConfirmed
        /// is raised. It is null when standard naming is off or the configured name is blank.
        /// </summary>
        public string CustomName { get; private set; }
        /// <summary>
        /// Exposes the live _selected collection, which includes rows that the list does not show
        /// while item names are hidden.
        /// </summary>
        public IReadOnlyList<SelectedItem> SelectedItems => _selected;
        /// <summary>
        /// Raised at the end of StartExportAsync, only when that method gets past all of its guards
        /// and has a save path.
        /// </summary>
        public event EventHandler<ExportDwgConfirmedEventArgs> ExportConfirmed;

        /// <summary>
        /// Snapshot of one selected root, taken before the live selection is cleared. Its Paths are
        /// later used to keep only those candidate paths that lie under this root.
        /// </summary>
        private sealed class RootSelectionContext
        {
            public ModelItem RootItem { get; set; }
            public string RootIdentity { get; set; } = string.Empty;
            public string RootFullPath { get; set; } = string.Empty;
            public List<IfcPathContext> Paths { get; } = new List<IfcPathContext>();
        }

        /// <summary>
        /// One item found under a root that will be turned into export rows.
        /// RootContext.RootIdentity plus ItemIdentity form the key that drops repeats within a
        /// pass.
        /// </summary>
        private sealed class SelectionCandidate
        {
            public RootSelectionContext RootContext { get; set; }
            public ModelItem Item { get; set; }
            public string ItemIdentity { get; set; } = string.Empty;
            public string FullPath { get; set; } = string.Empty;
        }

        /// <summary>
        /// Totals from one expansion pass. OnSelectionChanged adds them into _selectionStats and
        /// logs them.
        /// </summary>
        private sealed class SelectionExpansionResult
        {
            public List<SelectionCandidate> Candidates { get; } = new List<SelectionCandidate>();
            public int ExpandedDescendants { get; set; }
            public int GeometryBearingDescendants { get; set; }
            public int ZeroGeometryRoots { get; set; }
            /// <summary>
            /// Counts items whose root|item key was already seen earlier in the same pass. Such
            /// items are not added again.
            /// </summary>
            public int DuplicateCandidates { get; set; }
        }

        /// <summary>
        /// Holds every accepted row in the order it was added. This collection, not the visible
        /// one, is what export and the count use.
        /// </summary>
        private readonly ObservableCollection<SelectedItem> _selected = new ObservableCollection<SelectedItem>();
        /// <summary>
        /// Bound to the item list. It is kept empty while hide names is checked, and
        /// OnHideNamesChanged rebuilds it from _selected.
        /// </summary>
        private readonly ObservableCollection<SelectedItem> _visibleSelected = new ObservableCollection<SelectedItem>();
        /// <summary>
        /// Holds the selection key of each row in _selected, compared case-insensitively. A failed
        /// Add marks a duplicate instance, and OnRemoveItem removes the key so the row can be added
        /// again later.
        /// </summary>
        private readonly HashSet<string> _selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accumulates over every selection pass during the window's life. StartExportAsync passes
        /// it, via Clone, with the export event.
        /// </summary>
        private readonly SelectionCaptureStats _selectionStats;
        private readonly string _selectionSessionId;
        private static readonly string UiStateLogPath = LocalDataPaths.UiStateLogFile;
        /// <summary>
        /// Selection resolution read on load and restored on close. It stays null if the window
        /// closes before OnLoaded ran.
        /// </summary>
        private int? _previousResolution;
        /// <summary>
        /// Incremented by each non-empty selection change and by OnClosed. Each pass keeps the
        /// value it got and stops as soon as the field no longer matches it.
        /// </summary>
        private int _selectionChangeVersion;
        private bool _isSelectionProcessing;
        /// <summary>
        /// Set when an automatic export starts. While it is set, both automatic and manual starts
        /// are refused. It is cleared at the start of each selection pass and when auto export is
        /// turned off.
        /// </summary>
        private bool _autoExportTriggered;
        private bool _autoExportPromptInProgress;
        private bool _isExportProcessing;
        /// <summary>
        /// Set by OnCancel while busy. TryCloseIfRequested closes the window once neither the
        /// selection pass nor the export flag is set.
        /// </summary>
        private bool _deferredCloseRequested;
        /// <summary>
        /// Keeps PumpPendingWindowMessages from nesting a second dispatcher frame inside one
        /// already running.
        /// </summary>
        private bool _isPumpingMessages;
        private bool _isWindowClosed;
        /// <summary>
        /// True while a stored expander state is being applied, so the Expanded/Collapsed handler
        /// does not save that same value back.
        /// </summary>
        private bool _isApplyingExpanderState;
        /// <summary>
        /// Save path chosen ahead of time for auto export. While it is set, manual export reuses it
        /// too instead of opening the save dialog.
        /// </summary>
        private string _pendingAutoExportPath;

        /// <summary>
        /// The diagnostics session is started before the stats object so the stats carry its id.
        /// The window is clamped here using the XAML size and clamped again in OnLoaded.
        /// </summary>
        public ExportDwgWindow()
        {
            _selectionSessionId = ExportPipelineDiagnostics.StartSession("selection");
            _selectionStats = new SelectionCaptureStats
            {
                SessionId = _selectionSessionId
            };
            InitializeComponent();
            ClampWindowToWorkArea();

            // The list shows _visibleSelected, so rows reach the screen only when names are not
            // hidden.
            itemsList.ItemsSource = _visibleSelected;
            Loaded += OnLoaded;
            Closed += OnClosed;

            // default true
            hideNamesCheckbox.IsChecked = true;
            // Both checkboxes start from the saved config. Their change handlers write the value
            // back to the config.
            autoExportCheckbox.IsChecked = AppConfigManager.Config.AutoExportAfterSave;
            addCenterPointsCheckbox.IsChecked = AppConfigManager.Config.AddPointsToPipe;
            selectionStatusText.Text = "Pick items in Navisworks to build the export list.";
            SetEmbeddedProgress("Ready to export.", "Choose items in Navisworks to begin.", 0, 100);
            RefreshList();
        }

        /// <summary>
        /// Busy means either a selection pass or an export is running. OnCancel and
        /// TryCloseIfRequested use it to hold back a close, and the selection finally block uses it
        /// to decide whether to reset the progress area.
        /// </summary>
        private bool IsBusy => _isSelectionProcessing || _isExportProcessing;

        /// <summary>
        /// Setting the export flag before RefreshList disables the OK button for the length of the
        /// export and makes Cancel defer the close.
        /// </summary>
        public void BeginExportProgress(string statusMessage, string detailMessage)
        {
            _isExportProcessing = true;
            SetEmbeddedProgress(statusMessage, detailMessage, 0, 100);
            RefreshList();
        }

        /// <summary>
        /// Clears the export flag, re-enables OK when rows exist, and then performs any close that
        /// was deferred during the export.
        /// </summary>
        public void CompleteExportProgress(string statusMessage, string detailMessage)
        {
            _isExportProcessing = false;
            // A status starting with "Finishing" leaves the bar full at 100 of 100. Any other
            // status resets the bar to 0.
            SetEmbeddedProgress(statusMessage, detailMessage, statusMessage.StartsWith("Finishing", StringComparison.OrdinalIgnoreCase) ? 100 : 0, 100);
            RefreshList();
            TryCloseIfRequested();
        }

        /// <summary>
        /// Passing no numbers resets the bar to empty. A null detail keeps the detail text already
        /// shown, and pumping messages lets the new text paint during synchronous work.
        /// </summary>
        public void UpdateStatus(string statusMessage, string detailMessage = null)
        {
            SetEmbeddedProgress(statusMessage, detailMessage ?? progressDetailText?.Text ?? string.Empty, null, null);
            PumpPendingWindowMessages();
        }

        /// <summary>
        /// Same as UpdateStatus but drives the bar from current and total. A null detail keeps the
        /// current detail line.
        /// </summary>
        public void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null)
        {
            SetEmbeddedProgress(statusMessage, detailMessage ?? progressDetailText?.Text ?? string.Empty, current, total);
            PumpPendingWindowMessages();
        }

        /// <summary>
        /// Writes the status and detail text and sets the bar. If either number is missing or total
        /// is not positive, the bar is shown empty at 0 of 100; otherwise the value is clamped into
        /// range.
        /// </summary>
        private void SetEmbeddedProgress(string statusMessage, string detailMessage, double? current, double? total)
        {
            // After close the controls are no longer updated, so late progress calls from an
            // export or a superseded pass do nothing.
            if (_isWindowClosed)
            {
                return;
            }

            var sanitizedStatus = SanitizeProgressStatus(statusMessage);
            progressStatusText.Text = string.IsNullOrWhiteSpace(sanitizedStatus) ? "Working..." : sanitizedStatus;
            progressDetailText.Text = string.IsNullOrWhiteSpace(detailMessage) ? string.Empty : detailMessage.Trim();

            if (current == null || total == null || total.Value <= 0)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Maximum = 100;
                progressBar.Value = 0;
                return;
            }

            // Example: current 150 with total 100 gives Maximum 100 and Value 100; current -5
            // gives Value 0; total 0.5 gives Maximum 1.
            var normalizedMax = Math.Max(total.Value, 1);
            var normalizedValue = Math.Max(0, Math.Min(current.Value, normalizedMax));
            progressBar.IsIndeterminate = false;
            progressBar.Maximum = normalizedMax;
            progressBar.Value = normalizedValue;
        }

        /// <summary>
        /// Replaces the wording before "..." for known status prefixes with fixed wording and keeps
        /// whatever follows. For example, "Finding selected items... 5/20" becomes "Finding
        /// selected parts... 5/20". Unknown text is returned trimmed, and blank input becomes
        /// "Working...".
        /// </summary>
        private static string SanitizeProgressStatus(string statusMessage)
        {
            if (string.IsNullOrWhiteSpace(statusMessage))
            {
                return "Working...";
            }

            var text = statusMessage.Trim();
            if (text.StartsWith("Reading selection", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Reading selection...");
            }

            if (text.StartsWith("Finding selected", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Finding selected parts...");
            }

            if (text.StartsWith("Preparing selected", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Preparing selected items...");
            }

            if (text.StartsWith("Preparing geometry", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Preparing geometry...");
            }

            if (text.StartsWith("Exporting DWG", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Exporting DWG...");
            }

            if (text.StartsWith("Finishing", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(text, "Finishing export...");
            }

            return text;
        }

        /// <summary>
        /// Takes the text after the first "..." and appends it to baseText. For example, "Exporting
        /// DWG now... 40%" becomes "Exporting DWG... 40%". A status with no "..." or with nothing
        /// after it yields baseText alone.
        /// </summary>
        private static string PreserveProgressSuffix(string status, string baseText)
        {
            var separatorIndex = status.IndexOf("...", StringComparison.Ordinal);
            if (separatorIndex < 0)
            {
                return baseText;
            }

            var suffix = status.Substring(separatorIndex + 3).Trim();
            return string.IsNullOrWhiteSpace(suffix)
                ? baseText
                : baseText + " " + suffix;
        }

        /// <summary>
        /// Runs a nested dispatcher frame until a Background-priority callback ends it, so
        /// rendering and input queued at higher priority are handled during long synchronous work
        /// on the UI thread. It does nothing off the UI thread or when already pumping.
        /// </summary>
        private void PumpPendingWindowMessages()
        {
            if (_isPumpingMessages || !Dispatcher.CheckAccess())
            {
                return;
            }

            try
            {
                _isPumpingMessages = true;
                var frame = new DispatcherFrame();
                // The callback is queued at Background priority, so every higher-priority item
                // already queued runs before it stops the frame.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            catch
            {
                // Swallow best-effort UI pump failure.
            }
            finally
            {
                _isPumpingMessages = false;
            }
        }

        /// <summary>
        /// Called after each selection pass and each export completes. A close asked for while busy
        /// happens here once both flags are clear.
        /// </summary>
        private void TryCloseIfRequested()
        {
            if (_deferredCloseRequested && !IsBusy)
            {
                Close();
            }
        }

        /// <summary>
        /// Caps the window at the work area less 80 on each side, but never below the minimum size,
        /// then centres it and clamps it to a 20 margin. Example: a 1920×1040 work area at 0,0 with
        /// an 800×600 window gives Left 560 within 20..1100 and Top 220 within 20..420.
        /// </summary>
        private void ClampWindowToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(MinWidth, workArea.Width - 80);
            MaxHeight = Math.Max(MinHeight, workArea.Height - 80);

            if (Width > MaxWidth) Width = MaxWidth;
            if (Height > MaxHeight) Height = MaxHeight;

            // Width is NaN when the window is auto-sized. The code then falls back to ActualWidth,
            // and to MinWidth if no layout has happened yet.
            var targetWidth = !double.IsNaN(Width) ? Width : (ActualWidth > 0 ? ActualWidth : MinWidth);
            var targetHeight = !double.IsNaN(Height) ? Height : (ActualHeight > 0 ? ActualHeight : MinHeight);

            var centeredLeft = workArea.Left + ((workArea.Width - targetWidth) / 2);
            var centeredTop = workArea.Top + ((workArea.Height - targetHeight) / 2);

            var minLeft = workArea.Left + 20;
            var minTop = workArea.Top + 20;
            // Max keeps maxLeft at least minLeft. A window wider than the work area less its
            // margins is therefore pinned at the left margin instead of being pushed off screen.
            var maxLeft = Math.Max(minLeft, workArea.Right - targetWidth - 20);
            var maxTop = Math.Max(minTop, workArea.Bottom - targetHeight - 20);

            Left = Math.Min(Math.Max(centeredLeft, minLeft), maxLeft);
            Top = Math.Min(Math.Max(centeredTop, minTop), maxTop);
        }

        /// <summary>
        /// Saves the current selection resolution and sets it to 5 for the window's lifetime;
        /// OnClosed restores it. If items are already selected, they are processed at
        /// ApplicationIdle so the window finishes showing first.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
            _previousResolution = SelectionResolutionHelper.GetSelectionResolution();
            SelectionResolutionHelper.SetSelectionResolution(5);

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc != null)
            {
                // This subscription is removed in OnClosed. Without that, later selection changes
                // would reach a closed window.
                doc.CurrentSelection.Changed += OnSelectionChanged;

                if (doc.CurrentSelection.SelectedItems.Count > 0)
                {
                    Dispatcher.BeginInvoke(new Action(() => OnSelectionChanged(this, EventArgs.Empty)), DispatcherPriority.ApplicationIdle);
                }
            }

            LogUiState("DWGExporter", "OPEN stateFile=" + UiStateManager.StateFilePath);
            // Expander states are applied once now and again after the first layout pass.
            // RegisterExpanderState removes its handlers before adding them, so applying twice
            // does not double-subscribe.
            RegisterAllExpanderStates();

            // Defer height adjustment until after the initial layout pass.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RegisterAllExpanderStates();
                AdjustWindowHeightToContent();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Saves expander states, then makes later progress and list calls no-ops. Bumping the
        /// version makes any running pass treat itself as superseded at its next check.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            SaveAllExpanderStates();
            _isWindowClosed = true;
            _deferredCloseRequested = false;
            Interlocked.Increment(ref _selectionChangeVersion);
            _isSelectionProcessing = false;
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc != null)
            {
                doc.CurrentSelection.Changed -= OnSelectionChanged;
            }

            // Restores the resolution saved in OnLoaded, only when OnLoaded ran and stored one.
            if (_previousResolution != null)
            {
                SelectionResolutionHelper.SetSelectionResolution(_previousResolution.Value);
            }
        }

        /// <summary>
        /// Each pass runs in stages: read roots (0–15 on the bar), clear the live selection, expand
        /// to candidates (15–75), then add rows (75–100). Every await can let another selection
        /// change start a newer pass, so the captured version is rechecked after each stage and on
        /// each loop step.
        /// </summary>
        private async void OnSelectionChanged(object sender, EventArgs e)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return;

            DocumentCurrentSelection liveSelection = doc.CurrentSelection;
            var roots = liveSelection.SelectedItems.ToList();
            // An empty selection neither bumps the version nor changes the list. Rows already
            // collected stay.
            if (roots.Count == 0)
            {
                liveSelection.Clear();
                ExportPipelineDiagnostics.Log(_selectionSessionId, "selection.change", "Selection cleared.");
                SetEmbeddedProgress("Ready to export.", "Choose items in Navisworks to begin.", 0, 100);
                return;
            }

            // Interlocked.Increment returns the new value, which becomes this pass's identity for
            // all later supersede checks.
            var changeVersion = Interlocked.Increment(ref _selectionChangeVersion);
            _isSelectionProcessing = true;
            // Clearing the flag allows this pass, once done, to trigger another automatic export.
            _autoExportTriggered = false;
            var progressDialog = ShowSelectionProgressDialog(string.Format("Reading selection... {0} item(s) selected", roots.Count));
            await UpdateSelectionProgressAsync(progressDialog, string.Format("Reading selection... 0/{0:n0}", roots.Count), string.Format("Selected roots: {0:n0}.", roots.Count), 0, 100, true);

            try
            {
                var rootContexts = await CaptureRootSelectionContextsAsync(roots, changeVersion, progressDialog);
                if (changeVersion != _selectionChangeVersion)
                {
                    return;
                }

                // The live selection is cleared only after every root has been read into a
                // context. The contexts keep the root items and paths that later stages need.
                liveSelection.Clear();
                _selectionStats.RawSelectedRoots += roots.Count;

                var expansion = await ExpandSelectionCandidatesAsync(rootContexts, changeVersion, progressDialog);
                if (changeVersion != _selectionChangeVersion)
                {
                    return;
                }

            _selectionStats.ExpandedDescendants += expansion.ExpandedDescendants;
            _selectionStats.GeometryBearingDescendants += expansion.GeometryBearingDescendants;
            _selectionStats.UniqueExportCandidates += expansion.Candidates.Count;
            _selectionStats.ZeroGeometryRoots += expansion.ZeroGeometryRoots;
            _selectionStats.DuplicateCandidatesCollapsed += expansion.DuplicateCandidates;
            // A candidate whose root has no paths is counted as without root context. For such
            // roots FilterPathContextsToRoot keeps all of the candidate's paths.
            _selectionStats.CandidatesWithRootContext += expansion.Candidates.Count(c => c.RootContext.Paths.Count > 0);
            _selectionStats.CandidatesWithoutRootContext += expansion.Candidates.Count(c => c.RootContext.Paths.Count == 0);

                // With nothing to add, the pass reports and returns. The finally block below still
                // clears the busy flag and resets the progress area.
                if (expansion.Candidates.Count == 0)
                {
                    await UpdateSelectionProgressAsync(progressDialog, "No exportable items were found.", string.Format("Checked {0:n0} items across {1:n0} selected root item(s).", expansion.ExpandedDescendants, roots.Count), 100, 100, true);
                    ExportPipelineDiagnostics.LogCounters(
                        _selectionSessionId,
                        "selection.change",
                        Pair("rawRoots", roots.Count),
                        Pair("expandedDescendants", expansion.ExpandedDescendants),
                        Pair("geometryBearingDescendants", expansion.GeometryBearingDescendants),
                        Pair("uniqueCandidates", 0),
                        Pair("zeroGeometryRoots", expansion.ZeroGeometryRoots));
                    return;
                }

                var processed = 0;
                var added = 0;
                var progressThrottle = Stopwatch.StartNew();
                await UpdateSelectionProgressAsync(progressDialog, string.Format("Preparing selected items... 0/{0:n0}", expansion.Candidates.Count), string.Format("Preparing {0:n0} selected item(s) for export.", expansion.Candidates.Count), 75, 100, true);
                foreach (var candidate in expansion.Candidates)
                {
                    if (changeVersion != _selectionChangeVersion)
                    {
                        return;
                    }

                    processed++;
                    added += TryAddSelectedItem(candidate);

                    // Progress updates on the first item, the last item, or once 100 ms have
                    // passed since the last update. Only the final update forces a yield to the
                    // dispatcher.
                    if (processed == 1 || processed == expansion.Candidates.Count || progressThrottle.ElapsedMilliseconds >= 100)
                    {
                        // Maps the row-building stage onto 75–100. For example, 40 of 200
                        // candidates gives 75 + 25×40/200 = 80.
                        var packagingProgress = 75 + (25.0 * processed / Math.Max(expansion.Candidates.Count, 1));
                        await UpdateSelectionProgressAsync(progressDialog, string.Format("Preparing selected items... {0:n0}/{1:n0}", processed, expansion.Candidates.Count), string.Format("Prepared {0:n0} of {1:n0} selected item(s).", processed, expansion.Candidates.Count), packagingProgress, 100, processed == expansion.Candidates.Count);
                        progressThrottle.Restart();
                    }
                }

                // The count is of rows newly added by this pass. When repeats were all dropped,
                // the total so far is shown instead.
                selectionStatusText.Text = added > 0
                    ? string.Format("Ready to export {0:n0} item(s).", added)
                    : string.Format("No new items added. Total selected: {0:n0}.", _selected.Count);
                ExportPipelineDiagnostics.LogCounters(
                    _selectionSessionId,
                    "selection.change",
                    Pair("rawRoots", roots.Count),
                    Pair("expandedDescendants", expansion.ExpandedDescendants),
                    Pair("geometryBearingDescendants", expansion.GeometryBearingDescendants),
                    Pair("uniqueCandidates", expansion.Candidates.Count),
                    Pair("pathsDiscovered", _selectionStats.PathsDiscovered),
                    Pair("addedInstances", _selectionStats.AddedInstances),
                    Pair("duplicateInstances", _selectionStats.DuplicateInstances),
                    Pair("missingPaths", _selectionStats.ItemsWithoutComPath),
                    Pair("totalSelected", _selected.Count));
                RefreshList();
            }
            finally
            {
                // This cleanup runs even when a pass returns early as superseded. Only the pass that
                // is still current clears the busy flag, so a newer pass stays busy. A close that
                // was put off while busy can then finish, and the progress area is reset unless a
                // newer pass or an export is running.
                if (changeVersion == _selectionChangeVersion)
                {
                    // Only the pass that is still current clears the busy flag, so a newer pass
                    // stays marked as busy.
                    _isSelectionProcessing = false;
                }
                // The dialog handle can be null, so the close is null-conditional.
                progressDialog?.Close();
                if (!IsBusy)
                {
                    SetEmbeddedProgress("Ready to export.", _selected.Count > 0 ? "Review the selection and choose Export when you are ready." : "Choose items in Navisworks to begin.", 0, 100);
                }

                TryCloseIfRequested();
            }

            // Auto export is attempted only by the current pass and only after the finally block.
            // TryStartAutoExportAsync refuses while _isSelectionProcessing is still set.
            if (changeVersion == _selectionChangeVersion)
            {
                await TryStartAutoExportAsync();
            }
        }

        /// <summary>
        /// Builds one context per non-null root, holding its identity, full tree path and path
        /// contexts. It stops early when superseded and returns the partial list, which the caller
        /// discards after its own version check. Progress covers 0–15; for example, root 5 of 10
        /// gives 15×5/10 = 7.5.
        /// </summary>
        private async Task<List<RootSelectionContext>> CaptureRootSelectionContextsAsync(IReadOnlyList<ModelItem> roots, int changeVersion, LoadingWindowHandle progressDialog)
        {
            var contexts = new List<RootSelectionContext>(roots.Count);
            var progressThrottle = Stopwatch.StartNew();

            for (var i = 0; i < roots.Count; i++)
            {
                if (changeVersion != _selectionChangeVersion)
                {
                    break;
                }

                var root = roots[i];
                if (root == null)
                {
                    continue;
                }

                var context = new RootSelectionContext
                {
                    RootItem = root,
                    RootIdentity = GetModelItemIdentity(root),
                    RootFullPath = GetFullTreePath(root)
                };
                context.Paths.AddRange(GetPathContexts(root));
                contexts.Add(context);

                if (i == 0 || i == roots.Count - 1 || progressThrottle.ElapsedMilliseconds >= 80)
                {
                    var readingProgress = 15.0 * (i + 1) / Math.Max(roots.Count, 1);
                    await UpdateSelectionProgressAsync(progressDialog, string.Format("Reading selection... {0:n0}/{1:n0}", i + 1, roots.Count), string.Format("Selected roots: {0:n0} of {1:n0}. Current item: {2}", i + 1, roots.Count, GetPreferredName(root)), readingProgress, 100, i == roots.Count - 1);
                    progressThrottle.Restart();
                }
            }

            return contexts;
        }

        /// <summary>
        /// Walks every root's DescendantsAndSelf. Items with geometry of their own become
        /// candidates, and the key root|item means an item is taken once per root but again under
        /// another root. Items that only reach geometry and have no geometry-bearing child are held
        /// as fallback leaves, used only when the root produced no owned-geometry candidate.
        /// </summary>
        private async Task<SelectionExpansionResult> ExpandSelectionCandidatesAsync(IReadOnlyCollection<RootSelectionContext> rootContexts, int changeVersion, LoadingWindowHandle progressDialog)
        {
            var result = new SelectionExpansionResult();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rootIndex = 0;
            var processedDescendants = 0;
            // Enumerates every root's descendants once up front so the counter can show a total.
            // The Max keeps the total at least 1.
            var totalDescendants = Math.Max(rootContexts.Sum(ctx => ctx.RootItem.DescendantsAndSelf.ToList().Count), 1);
            var progressThrottle = Stopwatch.StartNew();

            foreach (var rootContext in rootContexts)
            {
                rootIndex++;
                var rootAdded = false;
                var fallbackLeaves = new List<ModelItem>();
                var descendants = rootContext.RootItem.DescendantsAndSelf.ToList();
                var descendantTotal = Math.Max(descendants.Count, 1);

                for (var i = 0; i < descendants.Count; i++)
                {
                    if (changeVersion != _selectionChangeVersion)
                    {
                        // When superseded, the partial result is returned and the caller drops it
                        // after its version check.
                        return result;
                    }

                    var item = descendants[i];
                    result.ExpandedDescendants++;
                    processedDescendants++;

                    // The ownership check and the geometry lookup together decide whether an item
                    // bears geometry and whether it becomes a candidate directly.
                    var ownsGeometry = HasOwnedGeometry(item);
                    // FindFirstGeometry is asked for every item so that items without geometry of
                    // their own, but with geometry found through them, still count as
                    // geometry-bearing.
                    var returnedGeometry = item.FindFirstGeometry();
                    if (ownsGeometry || returnedGeometry != null)
                    {
                        result.GeometryBearingDescendants++;

                        if (ownsGeometry)
                        {
                            var itemIdentity = GetModelItemIdentity(item);
                            var candidateKey = rootContext.RootIdentity + "|" + itemIdentity;
                            if (!seen.Add(candidateKey))
                            {
                                result.DuplicateCandidates++;
                            }
                            else
                            {
                                result.Candidates.Add(new SelectionCandidate
                                {
                                    RootContext = rootContext,
                                    Item = item,
                                    ItemIdentity = itemIdentity,
                                    FullPath = GetFullTreePath(item)
                                });
                                rootAdded = true;
                            }
                        }
                        else if (returnedGeometry != null && !item.Children.Any(ch => ch.FindFirstGeometry() != null || HasOwnedGeometry(ch)))
                        {
                            // This item reaches geometry but has none of its own, and none of its
                            // children reaches or owns geometry, so it is the lowest such node on
                            // its branch.
                            fallbackLeaves.Add(item);
                        }

                        // This block is reached only for geometry-bearing items. The first and
                        // last checks therefore fire only when those positions bear geometry;
                        // otherwise the throttle drives updates.
                        if (i == 0 || i == descendants.Count - 1 || progressThrottle.ElapsedMilliseconds >= 90)
                        {
                            var descendantProgress = (double)(i + 1) / descendantTotal;
                            // Blends root position with position inside the root. For example,
                            // with 2 roots at item 50 of 100 in the second root: (1 + 0.5)/2 =
                            // 0.75, shown as 15 + 60×0.75 = 60.
                            var overallProgress = ((rootIndex - 1) + descendantProgress) / Math.Max(rootContexts.Count, 1);
                            var displayedProgress = 15 + (60 * overallProgress);
                            await UpdateSelectionProgressAsync(progressDialog, string.Format("Finding selected parts... {0:n0}/{1:n0}", processedDescendants, totalDescendants), string.Format("Processed {0:n0} of {1:n0} items across {2:n0} selected root(s).", processedDescendants, totalDescendants, rootContexts.Count), displayedProgress, 100, i == descendants.Count - 1);
                            progressThrottle.Restart();
                        }
                    }
                }

                // Fallback leaves are used only for a root that yielded no candidate with owned
                // geometry. They go through the same per-root duplicate check.
                if (!rootAdded)
                {
                    foreach (var fallbackLeaf in fallbackLeaves)
                    {
                        var itemIdentity = GetModelItemIdentity(fallbackLeaf);
                        var candidateKey = rootContext.RootIdentity + "|" + itemIdentity;
                        if (!seen.Add(candidateKey))
                        {
                            result.DuplicateCandidates++;
                            continue;
                        }

                        result.Candidates.Add(new SelectionCandidate
                        {
                            RootContext = rootContext,
                            Item = fallbackLeaf,
                            ItemIdentity = itemIdentity,
                            FullPath = GetFullTreePath(fallbackLeaf)
                        });
                        rootAdded = true;
                    }
                }

                // A root with neither owned-geometry items nor fallback leaves adds nothing and is
                // counted here.
                if (!rootAdded)
                {
                    result.ZeroGeometryRoots++;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the status to the status line, the embedded bar and the dialog when one exists.
        /// When forceYield is set, it yields at Background priority so the UI can render before
        /// work continues; it does not yield after close.
        /// </summary>
        private async Task UpdateSelectionProgressAsync(LoadingWindowHandle progressDialog, string status, string detail, double current, double total, bool forceYield)
        {
            if (!_isWindowClosed && selectionStatusText != null)
            {
                selectionStatusText.Text = status;
            }

            SetEmbeddedProgress(status, detail, current, total);
            progressDialog?.UpdateProgress(status, current, total, detail);
            if (forceYield && !_isWindowClosed)
            {
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }

        private static bool HasOwnedGeometry(ModelItem item)
        {
            return IfcSelectionUtilities.HasOwnedGeometry(item);
        }

        /// <summary>
        /// Returns how many rows the candidate produced. Items with no path produce none. Paths are
        /// narrowed to those under the candidate's root, and if none match, all paths are used and
        /// a miss is logged. Each path whose selection key is new becomes one row.
        /// </summary>
        private int TryAddSelectedItem(SelectionCandidate candidate)
        {
            var bb = candidate.Item.BoundingBox(true);
            // Centre of the bounding box. For example, Min (0,0,0) and Max (10,4,2) give (5,2,1).
            var center = new Point3D(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);
            var allPaths = GetPathContexts(candidate.Item);
            if (allPaths.Count == 0)
            {
                _selectionStats.ItemsWithoutComPath++;
                ExportPipelineDiagnostics.Log(_selectionSessionId, "selection.skip", string.Format("No COM path for item='{0}', root='{1}', itemHash={2}", candidate.FullPath, candidate.RootContext.RootFullPath, candidate.Item.InstanceHashCode));
                return 0;
            }

            var paths = FilterPathContextsToRoot(candidate.RootContext, allPaths);
            if (paths.Count == 0)
            {
                paths = allPaths;
                ExportPipelineDiagnostics.Log(_selectionSessionId, "selection.rootfilter.miss", string.Format("No path matched selected root context. root='{0}', item='{1}', rootPaths={2}, candidatePaths={3}", candidate.RootContext.RootFullPath, candidate.FullPath, candidate.RootContext.Paths.Count, allPaths.Count));
            }

            _selectionStats.PathsDiscovered += paths.Count;
            var visibleName = GetPreferredName(candidate.Item);
            // Distinct, case-insensitive names of the item and every descendant that owns or
            // reaches geometry. They are stored on each row made from this candidate.
            var partNames = candidate.Item.DescendantsAndSelf
                .Where(mi => mi.FindFirstGeometry() != null || HasOwnedGeometry(mi))
                .Select(GetPreferredName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Root|item identity with blank parts dropped. Every path row from this candidate
            // shares it, so GetDisplayedSelectedCount counts them as one.
            var logicalSelectionKey = string.Join("|",
                new[]
                {
                    candidate.RootContext.RootIdentity,
                    candidate.ItemIdentity
                }.Where(part => !string.IsNullOrWhiteSpace(part)));
            var addedForCandidate = 0;
            var pathOrdinal = 0;

            foreach (var pathContext in paths)
            {
                // One-based position in the filtered path list. BuildSelectionKey uses it only
                // when every text part of the key is blank.
                pathOrdinal++;
                var selectionKey = BuildSelectionKey(candidate, pathContext, pathOrdinal);
                if (!_selectedKeys.Add(selectionKey))
                {
                    _selectionStats.DuplicateInstances++;
                    continue;
                }

                var selectedItem = new SelectedItem(
                    candidate.RootContext.RootItem,
                    candidate.Item,
                    pathContext.Path,
                    pathOrdinal,
                    center,
                    candidate.RootContext.RootFullPath,
                    candidate.FullPath,
                    visibleName,
                    partNames,
                    null,
                    selectionKey,
                    logicalSelectionKey,
                    pathContext.PathIdentity,
                    pathContext.FragmentSignature,
                    pathContext.FragmentCount);

                _selected.Add(selectedItem);
                // Rows reach the visible list only while names are shown. Otherwise
                // OnHideNamesChanged copies them in when names are turned back on.
                if (hideNamesCheckbox.IsChecked != true)
                {
                    _visibleSelected.Add(selectedItem);
                }
                addedForCandidate++;
                _selectionStats.AddedInstances++;

                ExportPipelineDiagnostics.Log(
                    _selectionSessionId,
                    "selection.candidate",
                    string.Format(
                        "root='{0}', item='{1}', name='{2}', guid={3}, hash={4}, path='{5}', fragments={6}, selectionKey='{7}'",
                        candidate.RootContext.RootFullPath,
                        candidate.FullPath,
                        candidate.Item.DisplayName,
                        candidate.Item.InstanceGuid,
                        candidate.Item.InstanceHashCode,
                        pathContext.PathIdentity,
                        pathContext.FragmentCount,
                        selectionKey));
            }

            return addedForCandidate;
        }

        /// <summary>
        /// Keeps candidate paths whose node tokens begin with the tokens of any of the root's
        /// paths. When the root has no paths, every candidate path is kept.
        /// </summary>
        private List<IfcPathContext> FilterPathContextsToRoot(RootSelectionContext rootContext, List<IfcPathContext> candidatePaths)
        {
            if (rootContext.Paths.Count == 0)
            {
                return candidatePaths;
            }

            return candidatePaths
                .Where(candidatePath =>
                    rootContext.Paths.Any(rootPath => StartsWithTokens(candidatePath.NodeTokens, rootPath.NodeTokens)))
                .ToList();
        }

        private static bool StartsWithTokens(IReadOnlyList<string> candidateTokens, IReadOnlyList<string> prefixTokens)
        {
            return IfcSelectionUtilities.StartsWithTokens(candidateTokens, prefixTokens);
        }

        private List<IfcPathContext> GetPathContexts(ModelItem item)
        {
            return IfcSelectionUtilities.GetExactPathContexts(item);
        }

        /// <summary>
        /// Joins the non-blank parts. For example, root R1, item I7, path P2 and a blank fragment
        /// signature give "R1|I7|P2". Two paths of one candidate with equal path identity and
        /// fragment signature get the same key, so the second counts as a duplicate instance.
        /// </summary>
        private string BuildSelectionKey(SelectionCandidate candidate, IfcPathContext pathContext, int ordinal)
        {
            var textKey = string.Join("|",
                new[]
                {
                    candidate.RootContext.RootIdentity,
                    candidate.ItemIdentity,
                    pathContext.PathIdentity,
                    pathContext.FragmentSignature
                }.Where(part => !string.IsNullOrWhiteSpace(part)));

            if (!string.IsNullOrWhiteSpace(textKey))
            {
                return textKey;
            }

            // Reached only when all four parts are blank. The ordinal then keeps the paths of one
            // candidate apart.
            return candidate.RootContext.RootIdentity + "|" + candidate.ItemIdentity + "|pathOrdinal=" + ordinal.ToString(CultureInfo.InvariantCulture);
        }

        private LoadingWindowHandle ShowSelectionProgressDialog(string initialStatus)
        {
            return null;
        }

        private string GetModelItemIdentity(ModelItem item)
        {
            return IfcSelectionUtilities.GetModelItemIdentity(item);
        }

        /// <summary>
        /// Checked clears and collapses the list. Unchecked rebuilds the visible list from
        /// _selected in its current order, so rows added while hidden appear.
        /// </summary>
        private void OnHideNamesChanged(object sender, RoutedEventArgs e)
        {
            if (hideNamesCheckbox == null || itemsList == null)
                return;

            if (hideNamesCheckbox.IsChecked == true)
            {
                _visibleSelected.Clear();
                itemsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                itemsList.Visibility = Visibility.Visible;
                _visibleSelected.Clear();
                foreach (var item in _selected)
                {
                    _visibleSelected.Add(item);
                }
            }

            RefreshList();
        }

        /// <summary>
        /// Saves the setting. Turning it off drops the armed path and the triggered flag. Turning
        /// it on with rows present asks for a save path if none is armed, unchecks the box if that
        /// is cancelled, and otherwise tries to start the export now.
        /// </summary>
        private async void OnAutoExportChanged(object sender, RoutedEventArgs e)
        {
            var isEnabled = autoExportCheckbox?.IsChecked == true;
            AppConfigManager.Config.AutoExportAfterSave = isEnabled;
            AppConfigManager.Save();

            if (!isEnabled)
            {
                _pendingAutoExportPath = null;
                _autoExportTriggered = false;
                if (_selected.Count > 0)
                {
                    selectionStatusText.Text = string.Format("Export-after-selection disabled. Total selected: {0:n0}.", _selected.Count);
                }
                return;
            }

            if (_selected.Count == 0)
            {
                selectionStatusText.Text = "Export-after-selection enabled. Pick items to continue.";
                return;
            }

            if (string.IsNullOrWhiteSpace(_pendingAutoExportPath) && !TryChooseAutoExportPath())
            {
                autoExportCheckbox.IsChecked = false;
                return;
            }

            await TryStartAutoExportAsync();
        }

        /// <summary>
        /// Only saves the setting to config. The current list is not changed.
        /// </summary>
        private void OnAddCenterPointsChanged(object sender, RoutedEventArgs e)
        {
            var isEnabled = addCenterPointsCheckbox?.IsChecked == true;
            AppConfigManager.Config.AddPointsToPipe = isEnabled;
            AppConfigManager.Save();
        }

        /// <summary>
        /// Removes the row from both lists and drops its key, so the same path row can be added
        /// again by a later selection. The status shows the logical count.
        /// </summary>
        private void OnRemoveItem(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is SelectedItem item)
            {
                _selected.Remove(item);
                _visibleSelected.Remove(item);
                _selectedKeys.Remove(item.SelectionKey);
                selectionStatusText.Text = string.Format("Total selected: {0:n0}.", GetDisplayedSelectedCount());
                RefreshList();
            }
        }

        /// <summary>
        /// Manual start. With an armed auto-export path that path is reused; otherwise the save
        /// dialog is shown.
        /// </summary>
        private async void OnOK(object sender, RoutedEventArgs e)
        {
            await StartExportAsync(false);
        }

        /// <summary>
        /// Starts only when auto export is checked, no selection pass is running, rows exist and no
        /// automatic export has started since the last pass. A path is asked for if none is armed.
        /// </summary>
        private async Task TryStartAutoExportAsync()
        {
            if (autoExportCheckbox?.IsChecked != true ||
                _isSelectionProcessing ||
                _selected.Count == 0 ||
                _autoExportTriggered)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_pendingAutoExportPath) && !TryChooseAutoExportPath())
            {
                return;
            }

            await StartExportAsync(true);
        }

        /// <summary>
        /// Guards run in order: no rows (a warning only for manual starts), a selection pass still
        /// running, then an automatic export already started. After these a save path is required,
        /// and cancelling the dialog ends the start.
        /// </summary>
        private async Task StartExportAsync(bool autoTriggered)
        {
            if (_selected.Count == 0)
            {
                if (!autoTriggered)
                {
                    MessageBox.Show("Select at least one item.", "DWGExporter", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            if (_isSelectionProcessing)
            {
                selectionStatusText.Text = "Selection is still processing. Export will start once the current pass finishes.";
                return;
            }

            if (_autoExportTriggered)
            {
                return;
            }

            // An armed auto-export path is used as is, even for a manual start. Only without one
            // is the user asked.
            var savePath = _pendingAutoExportPath;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                savePath = GetExportFilePath(BuildSuggestedExportFileName());
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    return;
                }
            }

            CustomName = GetConfiguredDefaultExportBaseName();

            ExportPipelineDiagnostics.LogCounters(
                _selectionSessionId,
                autoTriggered ? "selection.autoexport" : "selection.confirmed",
                Pair("rawRoots", _selectionStats.RawSelectedRoots),
                Pair("expandedDescendants", _selectionStats.ExpandedDescendants),
                Pair("geometryBearingDescendants", _selectionStats.GeometryBearingDescendants),
                Pair("uniqueCandidates", _selectionStats.UniqueExportCandidates),
                Pair("pathsDiscovered", _selectionStats.PathsDiscovered),
                Pair("addedInstances", _selectionStats.AddedInstances),
                Pair("duplicateInstances", _selectionStats.DuplicateInstances),
                Pair("missingPaths", _selectionStats.ItemsWithoutComPath),
                Pair("confirmedItems", _selected.Count),
                Pair("savePath", savePath));
            // A manual export stores false here, so only an automatic start blocks later starts.
            _autoExportTriggered = autoTriggered;
            selectionStatusText.Text = autoTriggered
                ? "Starting export automatically: " + Path.GetFileName(savePath)
                : "Starting export: " + Path.GetFileName(savePath);
            SetEmbeddedProgress("Preparing geometry...", "Saving to " + Path.GetFileName(savePath), 0, 100);
            // Yields once so the new status paints before the event handlers run.
            await Dispatcher.Yield(DispatcherPriority.Background);

            // The rows are copied with ToList, so edits to the window's list after this point do
            // not change the list the event carries.
            ExportConfirmed?.Invoke(this, new ExportDwgConfirmedEventArgs(_selected.ToList(), CustomName, _selectionStats.Clone(), savePath, autoTriggered));
        }

        /// <summary>
        /// Asks for the auto-export path and arms it. While a prompt is already open, a nested call
        /// does not open a second dialog and reports whether a path is already armed. Cancelling
        /// clears any armed path.
        /// </summary>
        private bool TryChooseAutoExportPath()
        {
            if (_autoExportPromptInProgress)
            {
                return !string.IsNullOrWhiteSpace(_pendingAutoExportPath);
            }

            try
            {
                _autoExportPromptInProgress = true;
                var savePath = GetExportFilePath(BuildSuggestedExportFileName());
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    selectionStatusText.Text = "Export-after-selection save target was canceled.";
                    _pendingAutoExportPath = null;
                    return false;
                }

                _pendingAutoExportPath = savePath;
                selectionStatusText.Text = "Export-after-selection armed for " + Path.GetFileName(savePath) + ".";
                return true;
            }
            finally
            {
                _autoExportPromptInProgress = false;
            }
        }

        /// <summary>
        /// Returns the configured base name plus ".dwg". It returns null when standard naming is
        /// off or blank, which leaves the dialog's file name empty.
        /// </summary>
        private string BuildSuggestedExportFileName()
        {
            var configuredName = GetConfiguredDefaultExportBaseName();
            if (!string.IsNullOrWhiteSpace(configuredName))
            {
                return configuredName + ".dwg";
            }

            return null;
        }



        /// <summary>
        /// Double clicks are ignored. DragMove is called only while the left button is held, since
        /// it requires a pressed button.
        /// </summary>
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // A close while a selection pass or an export runs is put off until it is done.
            if (IsBusy)
            {
                _deferredCloseRequested = true;
                return;
            }

            Close();
        }

        /// <summary>
        /// Each expander has a fixed key and a default used when no stored state exists: options
        /// and summary open, item list closed.
        /// </summary>
        private void RegisterAllExpanderStates()
        {
            RegisterExpanderState(ExportOptionsExpander, "DwgExporter.ExportOptions", true);
            RegisterExpanderState(SelectionSummaryExpander, "DwgExporter.SelectionSummary", true);
            RegisterExpanderState(SelectedItemsExpander, "DwgExporter.SelectedItems", false);
        }

        /// <summary>
        /// Applies the stored state under the suppress flag so the handler does not save it back.
        /// Handlers are removed before being added so repeated calls leave one subscription, and
        /// the key is kept in Tag for the handler.
        /// </summary>
        private void RegisterExpanderState(Expander expander, string key, bool defaultExpanded)
        {
            if (expander == null)
            {
                return;
            }

            _isApplyingExpanderState = true;
            try
            {
                var isExpanded = UiStateManager.GetExpanderState(key, defaultExpanded);
                expander.IsExpanded = isExpanded;
                LogUiState("DWGExporter", string.Format("APPLY {0}={1}; stateFile={2}", key, isExpanded, UiStateManager.StateFilePath));
            }
            finally
            {
                _isApplyingExpanderState = false;
            }
            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Tag = key;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        /// <summary>
        /// Saves the new state under the key in Tag and resizes to fit. State applied by
        /// RegisterExpanderState is skipped.
        /// </summary>
        private void OnTrackedExpanderStateChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingExpanderState)
            {
                return;
            }

            if (sender is Expander expander && expander.Tag is string key)
            {
                UiStateManager.SetExpanderState(key, expander.IsExpanded);
                LogUiState("DWGExporter", string.Format("SAVE {0}={1}; stateFile={2}", key, expander.IsExpanded, UiStateManager.StateFilePath));
                
                // Only adjust the height on a user action (expanding/collapsing an expander)
                AdjustWindowHeightToContent();
            }
        }

        /// <summary>
        /// Writes every expander's current state on close, including any that changed without
        /// firing the tracked handler.
        /// </summary>
        private void SaveAllExpanderStates()
        {
            LogUiState("DWGExporter", "CLOSE SAVE ALL");
            SaveExpanderState(ExportOptionsExpander, "DwgExporter.ExportOptions");
            SaveExpanderState(SelectionSummaryExpander, "DwgExporter.SelectionSummary");
            SaveExpanderState(SelectedItemsExpander, "DwgExporter.SelectedItems");
        }

        private void SaveExpanderState(Expander expander, string key)
        {
            if (expander == null)
            {
                return;
            }

            UiStateManager.SetExpanderState(key, expander.IsExpanded);
            LogUiState("DWGExporter", string.Format("SAVE {0}={1}; stateFile={2}", key, expander.IsExpanded, UiStateManager.StateFilePath));
        }

        /// <summary>
        /// Resizes the window height to fit its content and keeps it inside the work area. It runs
        /// only when loaded, not closed and in the normal state. Example: a 1040-high work area
        /// caps the height at 960, so content wanting 1200 gets 960 and content wanting 300 gets
        /// MinHeight if that is larger.
        /// </summary>
        private void AdjustWindowHeightToContent()
        {
            if (!IsLoaded || _isWindowClosed || WindowState != WindowState.Normal)
            {
                return;
            }

            try
            {
                // Brings layout up to date so ActualWidth and the measure below reflect the
                // current expander states.
                UpdateLayout();

                var workArea = SystemParameters.WorkArea;
                var maxHeight = Math.Max(MinHeight, workArea.Height - 80);
                MaxHeight = maxHeight;

                if (Content is FrameworkElement root)
                {
                    // Measuring with unlimited height yields the height the content wants in its current state.
                    var measureWidth = Math.Max(MinWidth, ActualWidth > 0 ? ActualWidth : Width);
                    // The width is fixed to the current width so wrapped text is measured as it
                    // will be shown.
                    root.Measure(new Size(measureWidth, double.PositiveInfinity));

                    var desiredHeight = Math.Ceiling(root.DesiredSize.Height);
                    var targetHeight = Math.Max(MinHeight, Math.Min(maxHeight, desiredHeight));
                    Height = targetHeight;
                }

                if (Height > maxHeight)
                {
                    Height = maxHeight;
                }

                // Moves the window up when its bottom passes the work area. For example, Top 700
                // with Height 500 and a bottom edge of 1040 becomes Top 540.
                if (Top < workArea.Top)
                {
                    Top = workArea.Top;
                }
                else if (Top + Height > workArea.Bottom)
                {
                    Top = Math.Max(workArea.Top, workArea.Bottom - Height);
                }

                // The same fit horizontally, using the current Width.
                if (Left < workArea.Left)
                {
                    Left = workArea.Left;
                }
                else if (Left + Width > workArea.Right)
                {
                    Left = Math.Max(workArea.Left, workArea.Right - Width);
                }
            }
            catch
            {
                // Ignore layout failures during early window bootstrapping.
            }
        }

        /// <summary>
        /// Appends one timestamped line per call and creates the folder first. Any failure is
        /// ignored so logging never interrupts the window.
        /// </summary>
        private static void LogUiState(string windowName, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UiStateLogPath));
                File.AppendAllText(UiStateLogPath, string.Format("{0:yyyy-MM-ddTHH:mm:ss.fff} {1} {2}{3}", DateTime.Now, windowName, message, Environment.NewLine));
            }
            catch
            {
                // Ignore diagnostics logging failures.
            }
        }

        /// <summary>
        /// Builds the named counter pairs passed to ExportPipelineDiagnostics.LogCounters.
        /// </summary>
        private static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        private string GetFullTreePath(ModelItem mi)
        {
            return IfcSelectionUtilities.GetFullTreePath(mi);
        }


        private string GetPreferredName(ModelItem leaf)
        {
            return IfcSelectionUtilities.GetPreferredName(leaf);
        }

        /// <summary>
        /// Updates the count text with the logical count and the hint for the hidden, filled or
        /// empty state. OK is enabled only when rows exist and no export is running.
        /// </summary>
        private void RefreshList()
        {
            if (_isWindowClosed)
            {
                return;
            }

            var displayedSelectedCount = GetDisplayedSelectedCount();
            if (selectedCountText != null)
            {
                selectedCountText.Text = displayedSelectedCount == 1
                    ? "1 item selected"
                    : string.Format("{0:n0} items selected", displayedSelectedCount);
            }

            if (selectedListHintText != null)
            {
                selectedListHintText.Text = hideNamesCheckbox?.IsChecked == true
                    ? "Selected item list is hidden for faster performance while working with large selections."
                    : displayedSelectedCount > 0
                        ? "Review the selected items below and remove any row you do not want to export."
                        : "The selected items list will populate here as you pick objects in Navisworks.";
            }

            if (okButton != null)
            {
                okButton.IsEnabled = _selected.Count > 0 && !_isExportProcessing;
            }
        }

        /// <summary>
        /// Counts distinct logical keys, falling back to the selection key when a row has none. For
        /// example, one candidate with three path rows counts as 1.
        /// </summary>
        private int GetDisplayedSelectedCount()
        {
            if (_selected.Count == 0)
            {
                return 0;
            }

            return _selected
                .Select(item => string.IsNullOrWhiteSpace(item.LogicalSelectionKey) ? item.SelectionKey : item.LogicalSelectionKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Blank input becomes "Export", and each character invalid in a file name becomes '_'. For
        /// example, "Level 1: Pipes" becomes "Level 1_ Pipes".
        /// </summary>
        private string MakeSafeFileName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) raw = "Export";
            foreach (char c in Path.GetInvalidFileNameChars()) raw = raw.Replace(c, '_');
            return raw;
        }

        /// <summary>
        /// Returns the trimmed, file-safe standard name only when standard naming is enabled and
        /// the name is not blank; otherwise it returns null.
        /// </summary>
        private string GetConfiguredDefaultExportBaseName()
        {
            if (!AppConfigManager.Config.UseStandardName)
            {
                return null;
            }

            var configuredName = AppConfigManager.Config.StandardName?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(configuredName)
                ? MakeSafeFileName(configuredName)
                : null;
        }

        /// <summary>
        /// Returns the chosen path, or null when cancelled. The configured default folder is
        /// created and used as the start folder when enabled, and a failure there leaves the
        /// dialog's own start folder. Topmost is turned off for the dialog and restored in finally,
        /// even if the dialog throws.
        /// </summary>
        private string GetExportFilePath(string fileName)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "DWG Files|*.dwg",
                DefaultExt = ".dwg",
                AddExtension = true
            };

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                saveDialog.FileName = fileName;
            }

            if (AppConfigManager.Config.EnableDefaultExportPath &&
                !string.IsNullOrWhiteSpace(AppConfigManager.Config.DefaultExportPath))
            {
                try
                {
                    Directory.CreateDirectory(AppConfigManager.Config.DefaultExportPath);
                    saveDialog.InitialDirectory = AppConfigManager.Config.DefaultExportPath;
                }
                catch
                {
                    // Ignore invalid default path and keep the standard save dialog behavior.
                }
            }

            var wasTopmost = Topmost;
            try
            {
                if (wasTopmost)
                {
                    Topmost = false;
                }

                Activate();
                Focus();
                // Makes sure the window has a native handle before it is passed as the dialog
                // owner.
                _ = new WindowInteropHelper(this).EnsureHandle();

                var saveResult = saveDialog.ShowDialog(this);
                return saveResult == true
                    ? saveDialog.FileName
                    : null;
            }
            finally
            {
                if (wasTopmost)
                {
                    Topmost = true;
                }

                Activate();
            }
        }
    }
}
