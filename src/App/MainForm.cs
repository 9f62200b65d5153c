/*
 * Drives a Windows Forms installer screen that turns the state of a connected watch into a live
 * checklist of status rows with a headline, a caption and a mode. Device-change messages restart a
 * heartbeat timer, and ResetView then refreshes status and starts a one-time licence check.
 * UpdateBootState runs EvaluateBoot, which reads the shared fields watch, currentStatus,
 * hasLicence and licenceState. From them, and from how long a device has been seen, it picks each
 * row's mark and the screen's mode. SwitchMode tears the scan view down and hands over to the
 * step-based wizard. ApplyMode and AddLayerGroups build preview states and map layer groups from
 * the same shared fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App;

public sealed partial class MainForm : global::System.Windows.Forms.Form
{
    internal bool isFormReady;

    /// <summary>
    /// The scan view currently on screen. It is null once SwitchMode has handed over to the wizard,
    /// and most methods check for null before touching it.
    /// </summary>
    private ScanView scanView;
    /// <summary>
    /// Restarted by every device-change message, so a burst of messages gives a single tick once
    /// the interval has passed after the last one.
    /// </summary>
    private readonly System.Windows.Forms.Timer heartbeatTimer;
    private System.Windows.Forms.Timer bootTimer;
    /// <summary>
    /// Latest probe result; null until a scan has reported anything, and EvaluateBoot then shows
    /// the USB row as busy.
    /// </summary>
    private SecurityProbe.ScanResult currentStatus;
    /// <summary>
    /// Names removed from the probe's other-product list; while this is null the list is treated as
    /// empty.
    /// </summary>
    private HashSet<string> excludedNames;
    /// <summary>
    /// UTC time a device was first seen by either the probe or the watch field; DateTime.MinValue
    /// means nothing is present, and EvaluateBoot resets it to that whenever both disappear.
    /// </summary>
    private DateTime firstDeviceSeenUtc;
    /// <summary>
    /// UTC time the watch object first became non-null; it feeds the grace periods for the unit,
    /// app and licence rows.
    /// </summary>
    private DateTime lastCheckTime;
    /// <summary>
    /// Null while the server answer is pending (busy row), true for an ok mark, false for a warning
    /// mark.
    /// </summary>
    private bool? hasLicence;
    /// <summary>
    /// Licence state for the unit in lastUnitId; it is reset to Unknown whenever a different unit
    /// appears.
    /// </summary>
    private BootLic licenceState;
    private string lastUnitId;
    /// <summary>
    /// Set by SwitchMode so that later UpdateBootState calls return at once instead of touching a
    /// disposed view.
    /// </summary>
    private bool isClosing;
    /// <summary>
    /// Ensures only one ProLicenseCheck timer is ever created, even though EvaluateBoot reaches the
    /// granted case on every pass.
    /// </summary>
    private bool grantTimerStarted;
    private bool bootStopped;
    private bool licenceCheckStarted;
    private bool exitRequested;
    private bool restartRequested;
    private const string ProductCode = "60134160187";
    /// <summary>
    /// Reset at the start of each UpdateBootState pass and set only on the other-process branch;
    /// the finally block copies it to the view's fault state.
    /// </summary>
    private bool offerRecovery;
    private const uint AmberArgb = 4294946816u;
    private const uint PinkArgb = 4289956095u;
    private const uint CyanArgb = 4278248959u;
    private const uint OrangeArgb = 4294472704u;
    private const uint GreenArgb = 4281979498u;
    private global::TrackControls.RouteListBox pageList;
    private Label statusLabel;
    private global::App.MapControl storageView;
    private global::MapUi.MapControl routesMap;
    private string downloadPath;
    private bool activitiesShown;
    private global::MapUi.MapControl activityMap;
    private List<Point2> pointsOfInterest;
    private global::MapUi.MapControl pointsMap;
    /// <summary>
    /// Wizard step order is kept in stepHistory; SwitchMode clears it and pushes Welcome as the
    /// bottom entry before the install flow begins.
    /// </summary>
    private WizardState State;
    private const int MaxRetries = 5;
    private global::MapUi.MapControl PlannerMap;
    private global::MapUi.ScrollPanel MapControl;
    private CueTextBox StartField;
    private CueTextBox EndField;
    private CueTextBox ViaField;
    private CueTextBox NameField;
    private TextBox StartBox;
    private TextBox EndBox;
    private TextBox ViaBox;
    private TextBox NameBox;
    private Label StartStatus;
    private Label EndStatus;
    private Label ViaStatus;
    private Label StartCaption;
    private Label StatusLine;
    private SegmentBar StartModeGroup;
    private SegmentBar KindGroup;
    private SegmentBar LoopGroup;
    private CardListControl WaypointList;
    private CardListControl SegmentList;
    private CardListControl StopList;
    private RoundButton AddButton;
    private ButtonBar Builder;
    private ButtonBar.ButtonItem AddCommand;
    private ButtonBar.ButtonItem SolveCommand;
    private ButtonBar.ButtonItem UndoCommand;
    private ButtonBar.ButtonItem ResetCommand;
    private Label CoordsCaption;
    private Label SegmentsCaption;
    private Label EndCaption;
    private Label TypeCaption;
    private Label ModeCaption;
    private Label NameCaption;
    private Label SegmentsHeader;
    private Label WaypointsHeader;
    private WatchSelection PendingLoad;
    private string previewUnitId;
    private bool mapSupported;
    private bool beaconArmed;
    private string deviceId;
    private global::MapUi.MapControl beaconMap;
    private InfoCard tileStatus;
    private InfoCard tileDistance;
    private InfoCard tileElevation;
    private InfoCard tileCount;
    private System.Windows.Forms.Timer refreshTimer;
    private bool isFirstRun;
    private bool isBusy;
    private long freeSpaceBytes;
    private Dictionary<string, object> settingsCache;
    private Section currentSection;
    private readonly Panel headerPanel;
    private readonly TabStrip stepTabs;
    private readonly SegmentBar sectionBar;
    private readonly RoundButton homeButton;
    private Step[] steps;
    private readonly List<InfoCard> footerTiles;
    private readonly List<Control> actionControls;
    private SectionHeader banner;
    private Control activeBody;
    private Rectangle savedBounds;
    private AnchorStyles savedAnchor;
    private const int RowHeight = 32;
    internal const string ReferenceCode = "K7M2QX";
    private Flow flow;
    private Step currentStep;
    private readonly Stack<Step> stepHistory;
    private readonly Panel brandPanel;
    private readonly Panel contentPanel;
    private readonly Panel pagePanel;
    private readonly Panel footerPanel;
    private readonly Label titleLabel;
    private readonly Label subtitleLabel;
    private readonly RoundButton backButton;
    private readonly RoundButton primaryButton;
    private readonly Label copyrightLabel;
    private PathRangerInstaller.Watch watch;
    private List<PackageManifest> mapList;
    private PackageManifest selectedMap;
    private string installPath;
    private string lastLoadError;
    private string footerText;
    private string footerHeading;
    private GpxTrack2 routeFile;
    private System.Threading.CancellationTokenSource cancelSource;
    private System.Windows.Forms.Timer pollTimer;
    private bool installReady;
    private Task<PathRangerInstaller.Watch> detectTask;
    private string cachedToken;
    private DateTime cachedTokenTime;
    private bool isInstallDone;
    private bool autoSetup;
    private bool hasPendingUnit;
    internal string PendingMessage;
    private bool activationPending;
    private bool connectionPending;
    private bool canSkipInstall;
    private bool needsInstall;
    private string latestVersion;
    private string cachedUnitId;
    private string cachedVersion;
    private bool lastLoadFailed;
    private HeroBanner hostCard;
    private readonly List<ActionCard> actionTiles;
    private TextBox nameBox;
    private Label statusHeading;
    private Label statusDetail;
    private string deviceLabel;
    private CodeEntryBox connectProgress;
    private Label hintLabel;
    private CodeEntryBox codeBox;
    private Label codeHint;
    private Label summaryLabel;
    private CodeEntryBox registerCodeBox;
    private Label registerStatus;

    /// <summary>
    /// Forwards every message to the base form first, so normal window handling is never skipped.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Only the Windows device-change notification (WM_DEVICECHANGE) restarts the heartbeat;
        // Stop followed by Start resets the countdown rather than adding a second tick.
        if (m.Msg != 0x0219) return;
        heartbeatTimer.Stop();
        heartbeatTimer.Start();
    }

    /// <summary>
    /// Stopping the heartbeat first makes one refresh per burst of device changes; the licence
    /// check is started only while a scan view exists, and StartLicenceCheck itself runs only once.
    /// </summary>
    private void ResetView()
    {
        heartbeatTimer.Stop();
        RefreshStatusAsync();
        if (scanView != null) StartLicenceCheck();
    }

    /// <summary>
    /// The first-run flag comes from comparing a stored setting with a fixed value, and that value
    /// is written straight after. The view therefore gets false only on the very first launch and
    /// true from then on. The order matters: writing first would always pass true.
    /// </summary>
    private void BuildInstallerView()
    {
        scanView = new ScanView(featureCodes, ProtectedSettings.GetValue(Localization.Strings.BI()) == Localization.Strings.Bi());
        ProtectedSettings.SetValue(Localization.Strings.BI(), Localization.Strings.Bi());
        DockToClient(scanView);
        scanView.Finished += OnScanFinished;
        scanView.Clicked += OpenPurchasePage;
        scanView.SecondaryButton.Click += OnReportClicked;
        scanView.TertiaryButton.Click += OnDiagnosticsClicked;
        scanView.FaultButton.Click += OnRecoverClickedAsync;
        scanView.PrimaryButton.Click += OnSubmitClicked;
        scanView.CodeBox.Submitted += SubmitCodeAsync;
        scanView.CodeBox.TextChanged += OnCodeTextChanged;
        // The delegate is created once and cached in DelegateCache, so later calls reuse the same
        // instance; its result is handled on the continuation.
        Task.Run(DelegateCache.FirstScanProvider ??= DelegateCache.Holder.ScanFirst).ContinueWith(ShowPreviewResult);
        // A 1.5-second boot timer fires OnBootTick repeatedly until SwitchMode stops it.
        bootTimer = new() { Interval = 1500 };
        bootTimer.Tick += OnBootTick;
        bootTimer.Start();
        RunBootSequenceAsync();
    }

    /// <summary>
    /// Fills the whole client area and anchors to all four edges, so the control keeps the form's
    /// size on resize; BringToFront places it above any earlier view.
    /// </summary>
    private void DockToClient(global::System.Windows.Forms.Control control)
    {
        control.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
        control.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
        Controls.Add(control);
        control.BringToFront();
    }

    /// <summary>
    /// Display name falls back from the info name to Model, then DeviceName, then a fixed string.
    /// The size in millimetres is appended with its suffix unless the name already contains the
    /// size followed by either of two suffixes, compared case-insensitively. This keeps the size
    /// from showing twice.
    /// </summary>
    private static string DescribeDevice(PathRangerInstaller.Watch device)
    {
        string name = device.Info?.DisplayName ?? device.Model ?? device.DeviceName ?? Localization.Strings.BJ();
        if (device.SizeMm != null && name.IndexOf(device.SizeMm + Localization.Strings.Bj(), global::System.StringComparison.OrdinalIgnoreCase) < 0
            && name.IndexOf(device.SizeMm + Localization.Strings.BK(), global::System.StringComparison.OrdinalIgnoreCase) < 0)
            name += Localization.Strings.g() + device.SizeMm + Localization.Strings.Bj();
        return name;
    }

    private void StartLicenceCheck()
    {
        // The started flag is set before the task is queued, so a second call made while the first
        // task is still running does nothing.
        if (licenceCheckStarted || scanView == null) return;
        licenceCheckStarted = true;
        Task.Run(DelegateCache.LicenceScanProvider ??= DelegateCache.Holder.ScanForLicence).ContinueWith(ShowInstallResult);
    }

    /// <summary>
    /// Rows are indexed by the BootLine enum's integer value, so the enum order must match the
    /// order of scanView.Rows.
    /// </summary>
    private void SetBootLine(BootLine line, ScanView.Mark mark, string detail)
    {
        ScanView.Row row = scanView.Rows[(int)line];
        // Returning early when nothing changed keeps StartedAt at the time of the last real change
        // instead of resetting it on every pass.
        if (row.State == mark && row.Detail == detail)
            return;
        row.State = mark;
        row.Detail = detail;
        row.StartedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Caption writes are dropped once the view is gone, unlike SetStatus, which expects a live
    /// view.
    /// </summary>
    private void SetCaption(string text, Color color)
    {
        if (scanView == null)
            return;
        scanView.Note = text;
        scanView.NoteColor = color;
    }

    private void SetStatus(string headline, Color color, ScanView.Mode mode)
    {
        scanView.Headline = headline;
        scanView.HeadlineColor = color;
        // SetMode is called only when the mode actually changes, so one state kept over many
        // passes does not reapply its mode each time.
        if (scanView.CurrentMode != mode)
            scanView.SetMode(mode);
    }

    /// <summary>
    /// Does nothing after disposal or during SwitchMode. Any exception from EvaluateBoot still
    /// propagates, but the view's fault state is updated first.
    /// </summary>
    private void UpdateBootState()
    {
        if (scanView == null || scanView.IsDisposed || isClosing)
            return;
        offerRecovery = false;
        try { EvaluateBoot(); }
        finally
        {
            if (scanView != null && !scanView.IsDisposed)
                scanView.SetFault(offerRecovery);
        }
    }

    /// <summary>
    /// Works as a cascade of early returns from the least to the most advanced state. These are no
    /// probe result, USB not ready, no unit id, an unsupported model, and finally the licence. Only
    /// the last stage reached sets the headline and mode for this pass.
    /// </summary>
    private void EvaluateBoot()
    {
        PathRangerInstaller.Watch device = watch;
        SecurityProbe.ScanResult status = currentStatus;
        double sinceFinished = scanView.ElapsedSinceFinished;
        DateTime now = DateTime.UtcNow;
        bool found = status != null && status.Found;
        if (found || device != null)
        {
            // Each timestamp is set once when presence starts and cleared when presence ends, so
            // the elapsed values below measure continuous presence.
            if (firstDeviceSeenUtc == DateTime.MinValue)
                firstDeviceSeenUtc = now;
        }
        else
            firstDeviceSeenUtc = DateTime.MinValue;

        if (device != null)
        {
            if (lastCheckTime == DateTime.MinValue)
                lastCheckTime = now;
        }
        else
            lastCheckTime = DateTime.MinValue;

        // Seconds since a device first appeared, or 0 when none is present. Example: first seen at
        // 10:00:00 and now 10:00:07 gives 7.
        double presentSeconds = firstDeviceSeenUtc == DateTime.MinValue ? 0 : (now - firstDeviceSeenUtc).TotalSeconds;
        // Other products the probe reported, minus the excluded names. An empty list means there
        // is no conflict to report.
        List<string> otherProducts = status == null || excludedNames == null ? [] : status.OtherProducts.Where(IsNotExcluded).ToList();

        SetBootLine(BootLine.Server, hasLicence.HasValue
            ? (hasLicence.GetValueOrDefault() ? ScanView.Mark.Ok : ScanView.Mark.Warn)
            : ScanView.Mark.Busy,
            hasLicence.HasValue
                ? (hasLicence.GetValueOrDefault() ? Localization.Strings.Bk() : Localization.Strings.aq())
                : Localization.Strings.BL());

        // No watch object yet: the later rows stay pending and only the USB and file rows show
        // progress.
        if (device == null)
        {
            scanView.IsFlagged = found;
            scanView.IsFailed = false;
            scanView.GaugeLabel = found ? (status.DisplayName ?? Localization.Strings.Bl()).ToUpperInvariant() : Localization.Strings.J();
            foreach (BootLine line in new[] { BootLine.Unit, BootLine.Model,
                BootLine.Space, BootLine.App, BootLine.Licence })
                SetBootLine(line, ScanView.Mark.Pending, Localization.Strings.J());
            if (status == null)
            {
                SetBootLine(BootLine.Usb, ScanView.Mark.Busy, Localization.Strings.BM());
                SetBootLine(BootLine.Files, ScanView.Mark.Pending, Localization.Strings.J());
                SetCaption(Localization.Strings.Bm(), UiTheme.TextSecondary);
                SetStatus(Localization.Strings.af(), UiTheme.AccentGreen, ScanView.Mode.Scan);
                return;
            }
            // Grace period before a non-zero probe status counts as a fault: 6 seconds for status
            // 43 and 20 for any other. Example: status 43 seen for 4 seconds stays busy, but at 7
            // seconds it drops to the fault branch below.
            if (found && status.StatusCode != 0u && presentSeconds < (status.StatusCode == 43u ? 6d : 20d))
            {
                SetBootLine(BootLine.Usb, ScanView.Mark.Busy, Localization.Strings.BN());
                SetBootLine(BootLine.Files, ScanView.Mark.Pending, Localization.Strings.J());
                SetCaption(Localization.Strings.Bn(), UiTheme.TextSecondary);
                SetStatus(Localization.Strings.BO(), UiTheme.AccentGreen, ScanView.Mode.Scan);
                return;
            }
            if (found && status.StatusCode != 0u)
            {
                scanView.IsFailed = true;
                SetBootLine(BootLine.Usb, ScanView.Mark.Bad, Localization.Strings.Bo() + status.StatusCode.ToString());
                SetBootLine(BootLine.Files, ScanView.Mark.Pending, Localization.Strings.J());
                SetCaption(SecurityProbe.DescribeStatus(status.StatusCode), UiTheme.AccentRed);
                SetStatus(Localization.Strings.BP(), UiTheme.AccentRed, ScanView.Mode.Fault);
                return;
            }
            // Nothing was found, but other products are present, so the fault is reported at once
            // with no grace period.
            if (!found && otherProducts.Count > 0)
            {
                SetBootLine(BootLine.Usb, ScanView.Mark.Bad, Localization.Strings.Bp());
                SetBootLine(BootLine.Files, ScanView.Mark.Pending, Localization.Strings.J());
                SetCaption(Localization.Strings.BQ(), UiTheme.AccentRed);
                SetStatus(Localization.Strings.Bq(), UiTheme.AccentRed, ScanView.Mode.Fault);
                return;
            }
            if (!found)
            {
                SetBootLine(BootLine.Usb, ScanView.Mark.Busy, Localization.Strings.BD());
                SetBootLine(BootLine.Files, ScanView.Mark.Pending, Localization.Strings.J());
                // The caption grows more urgent with time since the view finished: under 12
                // seconds a neutral text; from 12 to under 30 a yellow text; from 30 on a
                // different yellow text. Example: 15 seconds gives the middle text.
                SetCaption(sinceFinished < 12 ? Localization.Strings.BR() : (sinceFinished < 30 ? Localization.Strings.Br() : Localization.Strings.BS()),
                    sinceFinished < 12 ? UiTheme.TextSecondary : UiTheme.AccentYellow);
                SetStatus(Localization.Strings.af(), UiTheme.AccentGreen, ScanView.Mode.Scan);
                scanView.UpdateState();
                return;
            }
            SetBootLine(BootLine.Usb, ScanView.Mark.Ok, Localization.Strings.Bs());
            // When other processes are present, the file stage waits 8 seconds before giving up
            // instead of 30.
            bool hasOtherProcesses = SecurityProbe.GetOtherProcesses().Length != 0;
            if (presentSeconds < (hasOtherProcesses ? 8d : 30d))
            {
                SetBootLine(BootLine.Files, ScanView.Mark.Busy, Localization.Strings.BT());
                SetCaption(Localization.Strings.Bt(), UiTheme.TextSecondary);
                SetStatus(Localization.Strings.BO(), UiTheme.AccentGreen, ScanView.Mode.Scan);
                return;
            }
            // Past the grace period the file row becomes a warning. Only the other-process case
            // offers recovery. A disabled probe result and any other cause each get their own
            // text, the latter showing the watch's last problem when it has one.
            scanView.IsFailed = true;
            if (hasOtherProcesses)
            {
                SetBootLine(BootLine.Files, ScanView.Mark.Warn, Localization.Strings.BU());
                SetCaption(Localization.Strings.Bu(), UiTheme.AccentYellow);
                offerRecovery = true;
            }
            else if (!status.IsEnabled)
            {
                SetBootLine(BootLine.Files, ScanView.Mark.Warn, Localization.Strings.BV());
                SetCaption(Localization.Strings.Bv(), UiTheme.AccentYellow);
            }
            else
            {
                SetBootLine(BootLine.Files, ScanView.Mark.Warn, Localization.Strings.BW());
                SetCaption(PathRangerInstaller.Watch.LastProblem ?? Localization.Strings.Bw(), UiTheme.AccentYellow);
            }
            SetStatus(Localization.Strings.BX(), UiTheme.AccentYellow, ScanView.Mode.Fault);
            return;
        }

        // From here on a watch object exists, so the USB and file rows are always ok, and the
        // gauge shows the device name in upper case.
        scanView.IsFlagged = true;
        scanView.IsFailed = false;
        string deviceName = DescribeDevice(device);
        scanView.GaugeLabel = deviceName.ToUpperInvariant();
        SetBootLine(BootLine.Usb, ScanView.Mark.Ok, Localization.Strings.Bs());
        SetBootLine(BootLine.Files, ScanView.Mark.Ok, device.DeviceName?.Contains(Localization.Strings.Bx()) == true ? Localization.Strings.By() : Localization.Strings.BY());
        // Seconds since the watch object appeared; it sets the grace periods for the unit, app and
        // licence rows.
        double watchSeconds = (now - lastCheckTime).TotalSeconds;

        if (device.UnitId == null || string.IsNullOrEmpty(device.PartNumber))
        {
            // Unit id or part number still missing: busy for the first 10 seconds, then a warning
            // with a fault-mode headline.
            bool overdue = watchSeconds > 10;
            SetBootLine(BootLine.Unit, overdue ? ScanView.Mark.Warn : ScanView.Mark.Busy, overdue ? Localization.Strings.Bz() : Localization.Strings.BZ());
            SetBootLine(BootLine.Model, ScanView.Mark.Pending, Localization.Strings.J());
            SetCaption(overdue ? Localization.Strings.ba() : Localization.Strings.bA(), overdue ? UiTheme.AccentYellow : UiTheme.TextSecondary);
            scanView.IsFailed = overdue;
            SetStatus(overdue ? Localization.Strings.BX() : Localization.Strings.bB(), overdue ? UiTheme.AccentYellow : UiTheme.AccentGreen, overdue ? ScanView.Mode.Fault : ScanView.Mode.Scan);
            return;
        }

        SetBootLine(BootLine.Unit, ScanView.Mark.Ok, device.UnitId);

        // An unsupported model ends the pass. The space, app and licence rows stay pending, and
        // the caption joins the catalogue's two message parts.
        if (!device.Supported)
        {
            var (unsupported, reason) = LandmarkCatalog.BuildStatusMessage(device.Info, deviceName, device.PartNumber);
            SetBootLine(BootLine.Model, ScanView.Mark.Bad, deviceName.ToUpperInvariant());
            foreach (BootLine line in new[] { BootLine.Space, BootLine.App, BootLine.Licence })
                SetBootLine(line, ScanView.Mark.Pending, Localization.Strings.J());
            scanView.IsFailed = true;
            SetCaption(unsupported + Localization.Strings.bb() + reason, UiTheme.AccentRed);
            SetStatus(Localization.Strings.bC(), UiTheme.AccentRed, ScanView.Mode.Unsupported);
            return;
        }

        SetBootLine(BootLine.Model, device.Beta ? ScanView.Mark.Warn : ScanView.Mark.Ok,
            (deviceName + (device.Beta ? Localization.Strings.bc() : Localization.Strings.J())).ToUpperInvariant());

        long room = device.RoomForMap;
        // True when this unit is the one a preview was built for; it lets the app and licence rows
        // skip their 6-second wait.
        var isPreviewUnit = previewUnitId == device.UnitId;
        bool hasPendingLoad = PendingLoad != null && PendingLoad.Key == device.UnitId;
        // Negative RoomForMap means the free space is unknown and shows an info mark. Below 8 MiB
        // (8,388,608 bytes) shows a warning with an extra note, and anything else is ok. Example:
        // 5,000,000 bytes gives a warning.
        SetBootLine(BootLine.Space, room < 0 ? ScanView.Mark.Info : (room < 8 * 1024 * 1024 ? ScanView.Mark.Warn : ScanView.Mark.Ok),
            room < 0 ? Localization.Strings.bE() : (FormatBytes(room) + Localization.Strings.bD() + (room < 8 * 1024 * 1024 ? Localization.Strings.bd() : Localization.Strings.J())));

        // App row order: installed, then a pending selection for this unit, then busy for the
        // first 6 seconds, then an info mark.
        if (device.HasApp)
        {
            string version = GetLatestVersion();
            SetBootLine(BootLine.App, ScanView.Mark.Ok, Localization.Strings.be() + (version != null ? Localization.Strings.bF() + version : Localization.Strings.J()));
        }
        else if (hasPendingLoad)
            SetBootLine(BootLine.App, ScanView.Mark.Info, Localization.Strings.bf() + PendingLoad.Source.Source);
        else if (!isPreviewUnit && watchSeconds < 6)
            SetBootLine(BootLine.App, ScanView.Mark.Busy, Localization.Strings.BL());
        else
            SetBootLine(BootLine.App, ScanView.Mark.Info, Localization.Strings.bG());

        // A different unit forgets the previous unit's licence state, so the stored key is read
        // again for the new unit.
        if (lastUnitId != device.UnitId) { lastUnitId = device.UnitId; licenceState = BootLic.Unknown; }
        if (licenceState == BootLic.Unknown)
        {
            string storedKey = ProtectedSettings.GetValue(Localization.Strings.bg() + device.UnitId);
            // With no stored key the unit counts as unlicensed. Otherwise activation is started
            // without awaiting, and the row shows busy while the state is Checking.
            if (string.IsNullOrEmpty(storedKey))
                licenceState = BootLic.None;
            else
            {
                licenceState = BootLic.Checking;
                ActivateLicenceAsync(device.UnitId, device.DeviceName, storedKey);
            }
        }

        switch (licenceState)
        {
            case BootLic.Checking:
                SetBootLine(BootLine.Licence, ScanView.Mark.Busy, Localization.Strings.bH());
                SetCaption(Localization.Strings.bh(), UiTheme.TextSecondary);
                SetStatus(Localization.Strings.bI(), UiTheme.AccentGreen, ScanView.Mode.Scan);
                break;

            case BootLic.Pro:
                SetBootLine(BootLine.Licence, ScanView.Mark.Ok, GetCachedToken() != null ? Localization.Strings.bJ() : Localization.Strings.bi());
                // While the app row could still be busy (not the preview unit and under 6
                // seconds), the granted caption and mode wait for a later pass.
                if (!isPreviewUnit && watchSeconds < 6)
                    break;
                SetCaption(device.HasApp ? Localization.Strings.bl() + deviceName + Localization.Strings.bM() : ProtectedSettings.GetValue(Localization.Strings.bj() + device.UnitId) != null ? Localization.Strings.bK() + deviceName + Localization.Strings.bL() : Localization.Strings.bK() + deviceName + Localization.Strings.bk(),
                    UiTheme.AccentGreen);
                SetStatus(Localization.Strings.bm(), UiTheme.AccentGreen, ScanView.Mode.Granted);
                // The grant timer fires every 1.7 seconds, and the flag keeps later passes from
                // creating more timers.
                if (!grantTimerStarted)
                {
                    var grantCheck = new ProLicenseCheck();
                    grantCheck.Owner = this;
                    grantTimerStarted = true;
                    grantCheck.Timer = new System.Windows.Forms.Timer { Interval = 1700 };
                    grantCheck.Timer.Tick += grantCheck.OnTick;
                    grantCheck.Timer.Start();
                }
                break;

            default:
                SetBootLine(BootLine.Licence, ScanView.Mark.Warn, Localization.Strings.bN());
                bool movedOn = ProtectedSettings.GetValue(Localization.Strings.bn() + device.UnitId) == Localization.Strings.Bi();
                // Both branches switch to Buy mode, so later passes skip this block. The
                // 4.5-second handler timer or the focus change therefore happens once per entry
                // into Buy mode.
                if (scanView.CurrentMode != ScanView.Mode.Buy && movedOn)
                {
                    var handler = new EmptyUnitHandler();
                    handler.Owner = this;
                    SetCaption(Localization.Strings.bO(), UiTheme.TextSecondary);
                    SetStatus(Localization.Strings.aZ(), UiTheme.AccentGreen, ScanView.Mode.Buy);
                    handler.UnitId = device.UnitId;
                    handler.Timer = new System.Windows.Forms.Timer { Interval = 4500 };
                    handler.Timer.Tick += handler.OnTick;
                    handler.Timer.Start();
                }
                else if (scanView.CurrentMode != ScanView.Mode.Buy)
                {
                    SetCaption(device.HasApp ? Localization.Strings.bP() : Localization.Strings.bo(), UiTheme.AccentYellow);
                    SetStatus(Localization.Strings.bp(), UiTheme.AccentYellow, ScanView.Mode.Buy);
                    scanView.CodeBox.Focus();
                }
                break;
        }
    }

    private void SwitchMode(string mode)
    {
        if (scanView == null)
            return;
        // The closing flag and boot timer stop first, so no evaluation runs against the view while
        // it is removed and disposed. The field is nulled before disposal so other handlers see no
        // view.
        isClosing = true;
        bootTimer?.Stop();
        ScanView view = scanView;
        scanView = null;
        Controls.Remove(view);
        view.Dispose();
        // The setting is written only when there is no unit label and it is not yet set, so an
        // existing value is never overwritten.
        if (string.IsNullOrEmpty(GetUnitLabel()) && ProtectedSettings.GetValue(Localization.Strings.bQ()) == null)
            ProtectedSettings.SetValue(Localization.Strings.bQ(), Localization.Strings.Bi());

        // The install path resets the wizard state, with Welcome at the bottom of the history so
        // that Back returns there. It also preselects the first map matching the key stored for
        // the current unit, when both the key and the list exist.
        if (mode == Localization.Strings.bq())
        {
            var matcher = new UnitMatcher();
            stepHistory.Clear();
            stepHistory.Push(Step.Welcome);
            flow = Flow.Install;
            activationPending = true;
            connectionPending = false;
            canSkipInstall = false;
            exitRequested = true;
            hasPendingUnit = false;
            installPath = null;
            selectedMap = null;
            isInstallDone = false;
            matcher.Key = watch?.UnitId != null ? ProtectedSettings.GetValue(Localization.Strings.bj() + watch.UnitId) : null;
            if (!string.IsNullOrEmpty(matcher.Key) && mapList != null)
                selectedMap = mapList.FirstOrDefault(matcher.Matches);
            ShowStep(Step.ChooseMap);
        }
        else
            ShowStep(Step.Welcome);
    }

    private string GetDeviceLabel()
    {
        PathRangerInstaller.Watch device = watch;
        // With no watch the label is a fixed text; otherwise it is the device description,
        // followed by the unit id when one is known.
        return device == null ? Localization.Strings.bR() : (DescribeDevice(device) + (device.UnitId == null ? Localization.Strings.J() : Localization.Strings.br() + device.UnitId));
    }

    private string GetReportHeader()
    {
        return Localization.Strings.bS() + GetDeviceLabel() + Localization.Strings.bs() + typeof(MainForm).Assembly.GetName().Version.ToString(3) + Localization.Strings.bT();
    }

    private string BuildDiagnosticsText()
    {
        StringBuilder builder = new();
        builder.Append(Localization.Strings.bt());
        if (scanView != null)
        {
            builder.Append(Localization.Strings.bU()).Append(scanView.Headline).Append('\n');
            // Only rows passing the cached predicate are listed, one line per row as title,
            // separator and detail.
            foreach (ScanView.Row row in scanView.Rows.Where(DelegateCache.SettledRowPredicate ??= DelegateCache.Holder.IsSettled))
                builder.Append(row.Title).Append(Localization.Strings.bu()).Append(row.Detail).Append('\n');
        }
        builder.Append(Localization.Strings.bV()).Append(GetDeviceLabel()).Append('\n');
        builder.Append(Localization.Strings.bv()).Append(WindowsInfo.GetDisplayName()).Append(Localization.Strings.bW()).Append(typeof(MainForm).Assembly.GetName().Version.ToString(3));
        return builder.ToString();
    }

    private void OpenUrl(string argument)
    {
        try
        {
            // The argument is percent-encoded before it is added to the fixed prefix, so
            // characters such as spaces or ampersands cannot break the resulting command; for
            // example "a b" becomes "a%20b".
            Process.Start(Localization.Strings.bw() + global::System.Uri.EscapeDataString(argument));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.Strings.bX() + ex.Message + Localization.Strings.bx(), Localization.Strings.bY());
        }
    }

    internal string GetStateSummary()
    {
        // Without a scan view the summary gives the wizard's step, flow, unit id and app flag,
        // with a fixed placeholder when no unit id exists.
        if (scanView == null)
            return string.Format(Localization.Strings.by(), currentStep, flow, watch?.UnitId ?? Localization.Strings.n(), watch?.HasApp);
        StringBuilder builder = new(string.Format(Localization.Strings.bZ(), scanView.Headline, scanView.CurrentMode));
        // Each row is written as title=detail followed by its state. Pending rows print a
        // placeholder instead of their stale detail.
        foreach (ScanView.Row row in scanView.Rows)
            builder.Append(row.Title).Append('=').Append(row.State == ScanView.Mark.Pending ? Localization.Strings.BA() : row.Detail).Append(Localization.Strings.bz()).Append(row.State).Append(Localization.Strings.CA());
        // The note is passed through a regex replacement before it is appended; a null note is
        // treated as a fixed default first.
        builder.Append(Localization.Strings.Ca()).Append(Regex.Replace(scanView.Note ?? Localization.Strings.J(), Localization.Strings.CB(), Localization.Strings.g()));
        return builder.ToString();
    }

    /// <summary>
    /// Builds a preview of one checklist state on a fresh view. Finish is called at once, the
    /// licence is marked as known, and the excluded names are emptied. The branches then fill watch
    /// and currentStatus so EvaluateBoot reaches the chosen state.
    /// </summary>
    private void ApplyMode(string mode)
    {
        scanView = new ScanView(featureCodes, true);
        DockToClient(scanView);
        scanView.Finish();
        hasLicence = true;
        excludedNames = [];
        // This mode rebuilds the view with the first-run flag false and returns without
        // evaluating.
        if (mode == Localization.Strings.Cb())
        {
            Controls.Remove(scanView);
            scanView.Dispose();
            scanView = new ScanView(featureCodes, false);
            DockToClient(scanView);
            return;
        }
        else if (mode == Localization.Strings.CC())
        {
            watch = null;
            currentStatus = new SecurityProbe.ScanResult { Scanned = true };
        }
        else if (mode == Localization.Strings.Cc())
        {
            watch = null;
            currentStatus = new SecurityProbe.ScanResult { Scanned = true, Found = true, StatusCode = 43u, DisplayName = Localization.Strings.CD() };
            // First sighting is backdated by 30 seconds, which is past the 6-second grace for
            // status 43, so the very next evaluation takes the fault branch.
            firstDeviceSeenUtc = DateTime.UtcNow.AddSeconds(-30);
        }
        else
        {
            currentStatus = new SecurityProbe.ScanResult { Scanned = true, Found = true, IsEnabled = true };
            // Backdating by 30 seconds puts the watch past the 6- and 10-second waits, and
            // matching previewUnitId and lastUnitId stops the licence state from being reset to
            // Unknown.
            lastCheckTime = DateTime.UtcNow.AddSeconds(-30);
            previewUnitId = watch.UnitId;
            lastUnitId = watch.UnitId;
            licenceState = mode == Localization.Strings.Cd() ? BootLic.Pro : BootLic.None;
            if (mode == Localization.Strings.Cd())
            {
                // The granted preview stores a token and sets grantTimerStarted, so EvaluateBoot
                // shows the granted state without starting a real grant timer.
                SetCachedToken(Localization.Strings.CE());
                grantTimerStarted = true;
                watch.HasAppForPreview();
                cachedUnitId = watch.UnitId;
                cachedVersion = Localization.Strings.Ce();
            }
            else
                PendingLoad = new WatchSelection { Key = watch.UnitId, Source = new PathRangerInstaller.Watch.FreeResult { Source = Localization.Strings.CF() } };
        }
        UpdateBootState();
        // One preview also types a value into the code box and focuses it, after the evaluation has
        // set the mode.
        if (mode == Localization.Strings.Cf())
        {
            scanView.CodeBox.Text = Localization.Strings.CG();
            scanView.CodeBox.Focus();
        }
    }

    /// <summary>
    /// Adds one layer group per theme colour entry to the target's engine. It skips the entry named
    /// skippedName, and skips two particular names unless the watch is supported. The tap handler is
    /// registered only after all groups exist.
    /// </summary>
    private void AddLayerGroups(global::MapUi.MapControl target, string skippedName)
    {
        var selector = new ResultSelector();
        selector.Owner = this;
        selector.Target = target;
        global::App.Images.MapControl engine = selector.Target.Engine;
        foreach ((string name, string key, uint color) in ThemeColors)
            if (name != skippedName && (name != Localization.Strings.Cg() && name != Localization.Strings.CH() || IsWatchSupported()))
            {
                global::App.Images.MapLayer layer = engine.AddGroup(name, key, color);
                // With a pending message, a group is enabled only when the message ends with a
                // fixed suffix and the group is one of three named ones. Otherwise it keeps the
                // default from AddGroup.
                if (PendingMessage != null)
                    layer.IsEnabled = PendingMessage.EndsWith(Localization.Strings.Ch()) && (name == Localization.Strings.CI() || name == Localization.Strings.Cg() || name == Localization.Strings.Ci());
                // Routes are applied only to enabled groups, so disabled groups are added with no
                // route drawn.
                if (layer.IsEnabled)
                    ApplyRoute(selector.Target, layer);
            }

        engine.GroupTapped += selector.OnResult;
    }
}
