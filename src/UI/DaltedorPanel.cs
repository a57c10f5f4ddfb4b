using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using System.Runtime.InteropServices;
using System.Text;
using Rectangle = System.Drawing.Rectangle;
using StaticAlignedLabel = Rhino.UI.Controls.StaticAlignedLabel;
using Daltedor.Rhino.Services;
using Daltedor.Rhino.Services.GlbExport;
using System.Threading;
using Rhino.Runtime;
using System.Diagnostics;
using System.Linq;
namespace Daltedor.Rhino.UI
{
[System.Runtime.InteropServices.Guid("5a914c96-eb82-40db-942c-892f7a259d85")]
public sealed class DaltedorPanel : Eto.Forms.Panel, IPanel
{
    /// <summary>
    /// Panel GUID, taken from the class's Guid attribute.
    /// </summary>
    public static System.Guid PanelId => typeof(DaltedorPanel).GUID;

    // Eto controls — built once in the constructor and kept as named fields
    // so each stage can reuse them without re-walking the layout tree.
    private readonly Eto.Forms.Label _title;
    private readonly Eto.Forms.Label _statusLabel;
    private readonly Eto.Forms.LinkButton _disconnect;
    private readonly Eto.Forms.StackLayout _statusRow;
    private readonly Eto.Forms.Label _lastExportLabel;
    private readonly Eto.Forms.Label _uploadTargetLabel;
    // Fixed header stack (status / last-export / target). Built once, never
    // rebuilt — only its children change.
    private readonly Eto.Forms.StackLayout _headerStack;
    // Notice sub-layout (title + body + Upgrade button, single border).
    private readonly Eto.Forms.Label _noticeTitle;
    private readonly Eto.Forms.Label _noticeBody;
    private readonly Eto.Forms.Button _noticeUpgrade;
    private readonly Eto.Forms.GroupBox _notice;
    private readonly Eto.Forms.StackLayout _noticeStack;
    // Result callout (✓ headline + Open-in-DALTEDOR LinkButton).
    private readonly Eto.Forms.Label _calloutHeadline;
    private readonly Eto.Forms.LinkButton _calloutOpen;
    private readonly Eto.Forms.GroupBox _callout;
    private readonly Eto.Forms.StackLayout _calloutStack;
    // Body slot controls — one fixed control per content kind, text swapped
    // per stage.
    private readonly Eto.Forms.Label _headerSlot;
    private readonly Eto.Forms.Label _subSlot;
    private readonly Eto.Forms.Label _bodySlot;
    private readonly Eto.Forms.Label _hintSlot;
    private readonly Eto.Forms.ProgressBar _progress;
    private readonly Eto.Forms.RadioButton _radioImage;
    private readonly Eto.Forms.RadioButton _radioSelected;
    private readonly Eto.Forms.RadioButton _radioVisible;
    private readonly Eto.Forms.StackLayout _radioPanel;
    private readonly Eto.Forms.StackLayout _bodyStack;
    // Footer — per-stage buttons.
    private readonly Eto.Forms.Button _secondaryA;
    private readonly Eto.Forms.Button _secondaryB;
    private readonly Eto.Forms.StackLayout _secondaryRow;
    private readonly Eto.Forms.Button _primary;
    private readonly Eto.Forms.StackLayout _footerStack;

    // ---- Panel state ------------------------------------------------------
    private PaletteStage _stage;
    private DaltedorPrefs _prefs = new DaltedorPrefs();
    private ResultBanner _banner;                               // null when none
    private VersionVerdict _version = VersionVerdict.None;      // add-on version gate
    private readonly UploadTargetState _target = new UploadTargetState();  // current upload target project
    private UploadJob _activeJob;               // in-flight build+upload; polled by _jobPollTimer
    private ExportScope _pendingScope;                          // scope for the upload in progress
    private ExportScope _lastScope = ExportScope.Visible;       // job kind for retry / Replace
    private string _failureMessage = string.Empty;              // reason line for the Failure card
    private bool _wasJustUnlinked;                              // "Account unlinked." line
    private bool _sessionUnauthorized;                          // "Your DALTEDOR account is no longer linked..." (Unauthorized re-auth)
    private bool _suppressRadioEvents;
    private bool _exporting;                                    // guards re-entry while the Idle export task runs
    private System.Threading.CancellationTokenSource _exportCts; // cancels the Idle export task + upload
    private bool _eventsHooked;                                  // idempotency guard — PanelShown can fire repeatedly
    private Eto.Forms.UITimer _jobPollTimer;                     // dispatcher-thread poll of _activeJob's state
    private const double LinkConfirmIntervalSeconds = 2.5;
    private static readonly System.TimeSpan LinkConfirmTimeout = System.TimeSpan.FromMinutes(5);
    private static readonly System.TimeSpan TargetWindow = System.TimeSpan.FromSeconds(60); // project-write window post-link
    private const double JobPollIntervalSeconds = 0.1;
    private Eto.Forms.UITimer _linkConfirmTimer;                 // dispatcher-thread poll of the addon-status probe while linking
    private System.DateTime _linkConfirmDeadlineUtc;             // UTC instant the Linking state gives up after
    private System.DateTime _targetWindowDeadlineUtc;            // UTC; while open, keep probing for the target
    private bool _linkProbeInFlight;                             // a probe is out; tick skips re-entry

    // The startup status check runs at most once per process.
    private static bool s_startupStatusKicked;

    private const string StatusConnected = "● Connected";

    public DaltedorPanel()
    {
        _title = new StaticAlignedLabel { Text = "DALTEDOR", Font = SystemFonts.Bold() };

        // Header-stack controls (status / last-export / target).
        _statusLabel = new StaticAlignedLabel();
        _disconnect = new Eto.Forms.LinkButton { Text = "Disconnect", ToolTip = "Disconnect" };
        _lastExportLabel = new StaticAlignedLabel { TextColor = Eto.Drawing.Colors.Gray };
        _uploadTargetLabel = new StaticAlignedLabel { TextColor = Eto.Drawing.Colors.Gray, Wrap = Eto.Forms.WrapMode.Word };

        // Fixed header stack — built once here, never rebuilt.
        _headerStack = new Eto.Forms.StackLayout
        {
            Orientation = Eto.Forms.Orientation.Vertical,
            Spacing = 4,
            HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
        };
        _noticeTitle = new StaticAlignedLabel { Font = SystemFonts.Bold(), Wrap = Eto.Forms.WrapMode.Word };
        _noticeBody = new StaticAlignedLabel { Wrap = Eto.Forms.WrapMode.Word };
        _noticeUpgrade = new Eto.Forms.Button { Text = "Upgrade" };
        _noticeStack = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Vertical, Spacing = 6, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch };
        _calloutHeadline = new StaticAlignedLabel { Font = SystemFonts.Bold(), Wrap = Eto.Forms.WrapMode.Word };
        _calloutOpen = new Eto.Forms.LinkButton { Text = "Open in DALTEDOR" };
        _calloutStack = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Vertical, Spacing = 6, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch };
        _headerSlot = new StaticAlignedLabel { Font = SystemFonts.Bold(), Wrap = Eto.Forms.WrapMode.Word };
        _subSlot = new StaticAlignedLabel { Wrap = Eto.Forms.WrapMode.Word };
        _bodySlot = new StaticAlignedLabel { Wrap = Eto.Forms.WrapMode.Word };
        _hintSlot = new StaticAlignedLabel { TextColor = Eto.Drawing.Colors.Gray, Wrap = Eto.Forms.WrapMode.Word };
        _progress = new Eto.Forms.ProgressBar { Indeterminate = true };
        _bodyStack = new Eto.Forms.StackLayout
        {
            Orientation = Eto.Forms.Orientation.Vertical,
            Spacing = 6,
            HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
        };
        _secondaryA = new Eto.Forms.Button();
        _secondaryB = new Eto.Forms.Button();
        _secondaryRow = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 6 };
        _primary = new Eto.Forms.Button();
        _footerStack = new Eto.Forms.StackLayout
        {
            Orientation = Eto.Forms.Orientation.Vertical,
            Spacing = 6,
            HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
        };

        _radioImage = new Eto.Forms.RadioButton { Text = "Image" };
        _radioSelected = new Eto.Forms.RadioButton(_radioImage) { Text = "Selected 3D" };
        _radioVisible = new Eto.Forms.RadioButton(_radioImage) { Text = "Visible 3D" };
        _radioImage.CheckedChanged += (_, _) => OnRadioChanged();
        _radioSelected.CheckedChanged += (_, _) => OnRadioChanged();
        _radioVisible.CheckedChanged += (_, _) => OnRadioChanged();

        _radioPanel = new Eto.Forms.StackLayout
        {
            Orientation = Eto.Forms.Orientation.Vertical,
            Spacing = 2,
            Items = { _radioImage, _radioSelected, _radioVisible },
        };

        _statusRow = new Eto.Forms.StackLayout
        {
            Orientation = Eto.Forms.Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = Eto.Forms.VerticalAlignment.Top,
            Items =
            {
                new Eto.Forms.StackLayoutItem(_statusLabel, expand: true),
                _disconnect,
            },
        };

        _disconnect.Click += (_, _) => Unlink();

        // Notice: GroupBox gives the native border.
        _notice = new Eto.Forms.GroupBox
        {
            Padding = new Padding(8),
            Content = _noticeStack,
        };
        _noticeUpgrade.Click += (_, _) => OpenUpgrade();

        // Callout: framed headline plus the optional Open link.
        _callout = new Eto.Forms.GroupBox
        {
            Padding = new Padding(8),
            Content = _calloutStack,
        };
        _calloutOpen.Click += (_, _) => OpenInDaltedor();

        _secondaryA.Click += (_, _) => OnSecondaryA();
        _secondaryB.Click += (_, _) => OnSecondaryB();
        _primary.Click += (_, _) => OnPrimary();

        var layout = new DynamicLayout { Padding = new Padding(12), DefaultSpacing = new Size(6, 8) };
        layout.Rows.Add(new DynamicRow(_title));
        layout.Rows.Add(new DynamicRow(_headerStack));
        layout.Rows.Add(new DynamicRow(_bodyStack));
        layout.Rows.Add(null); // spacer pushes the footer toward the bottom
        layout.Rows.Add(new DynamicRow(_footerStack));
        Content = layout;

        // Load the saved state, show the matching stage, then run the
        // startup status check.
        _prefs = PreferencesManager.Load();
        HookHostEvents();
        SetStage(_prefs.IsLinked ? PaletteStage.Ready : PaletteStage.SignedOut);
        KickStartupStatusCheck();
    }

    /// <summary>
    /// Swap the dynamic areas to a stage's layout. Layout is suspended so the
    /// Eto DynamicLayout solves once instead of on every mutation. The fixed
    /// controls are built once and only re-added, never recreated.
    /// </summary>
    private void ApplyStageView(StageView view)
    {
        // Suspend the panel and every stack so a stage change with many Items edits triggers one
        // layout pass.
        SuspendLayout();
        // Suspend each stack as well; resumed in reverse order.
        _headerStack.SuspendLayout();
        _bodyStack.SuspendLayout();
        _footerStack.SuspendLayout();
        try
        {
            ApplyStageViewCore(view);
        }
        finally
        {
            _footerStack.ResumeLayout();
            _bodyStack.ResumeLayout();
            _headerStack.ResumeLayout();
            ResumeLayout();
        }
    }

    private void ApplyStageViewCore(StageView view)
    {
        // Header stack — fixed controls, re-added in order with their text.
        _headerStack.Items.Clear();

        if (!string.IsNullOrEmpty(view.Status))
        {
            _statusLabel.Text = view.Status;
            _disconnect.Visible = view.ShowDisconnect;
            _headerStack.Items.Add(_statusRow);
        }

        if (view.ShowAccountRows)
        {
            // Zero means no successful export has been recorded.
            if (_prefs.LastExportSuccessAt > 0)
            {
                _lastExportLabel.Text = "Last export: "
                    + Services.RelativeTime.Format(_prefs.LastExportSuccessAt);
                _headerStack.Items.Add(_lastExportLabel);
            }
            if (_target.HeaderLine is { } targetLine)
            {
                _uploadTargetLabel.Text = targetLine;
                _headerStack.Items.Add(_uploadTargetLabel);
            }
        }

        _bodyStack.Items.Clear();

        // Version gate surface — sits above the regular body slot whenever
        // the version verdict is not Ok.
        if (_version.Gate != VersionGate.Ok)
        {
            ConfigureNotice();
            _bodyStack.Items.Add(_notice);
        }

        // Callout — a latched result banner; when a banner exists the
        // callout sits above the transient body slot.
        if (view.ShowCallout && _banner is { } calloutBanner)
        {
            ConfigureCallout(calloutBanner);
            _bodyStack.Items.Add(_callout);
        }

        if (view.Header is { } header)
        {
            _headerSlot.Text = header;
            _bodyStack.Items.Add(_headerSlot);
        }
        if (view.Sub is { } sub)
        {
            _subSlot.Text = sub;
            _bodyStack.Items.Add(_subSlot);
        }

        switch (view.BodyContent)
        {
            case BodyContent.Body:
                _bodySlot.Text = view.Body ?? string.Empty;
                _bodyStack.Items.Add(_bodySlot);
                break;
            case BodyContent.Radios:
                _bodyStack.Items.Add(_radioPanel);
                break;
            case BodyContent.Progress:
                _bodyStack.Items.Add(_progress);
                break;
        }

        if (view.Hint is { } hint)
        {
            _hintSlot.Text = hint;
            _bodyStack.Items.Add(_hintSlot);
        }

        // Footer.
        _footerStack.Items.Clear();

        // The row appears only when at least one secondary has text, so stages without secondaries
        // leave no empty row.
        if (view.SecondaryA != null || view.SecondaryB != null)
        {
            _secondaryRow.Items.Clear();
            if (view.SecondaryA != null)
            {
                _secondaryA.Text = view.SecondaryA;
                _secondaryRow.Items.Add(new Eto.Forms.StackLayoutItem(_secondaryA, expand: true));
            }
            if (view.SecondaryB != null)
            {
                _secondaryB.Text = view.SecondaryB;
                _secondaryRow.Items.Add(new Eto.Forms.StackLayoutItem(_secondaryB, expand: true));
            }
            _footerStack.Items.Add(_secondaryRow);
        }

        if (view.Primary != null)
        {
            _primary.Text = view.Primary;
            _primary.Enabled = view.PrimaryEnabled;
            _footerStack.Items.Add(_primary);
        }
    }

    private void ConfigureNotice()
    {
        _noticeStack.Items.Clear();
        if (_version.Title.Length > 0)
        {
            _noticeTitle.Text = _version.Title;
            _noticeStack.Items.Add(_noticeTitle);
        }
        if (_version.Body.Length > 0)
        {
            _noticeBody.Text = _version.Body;
            _noticeStack.Items.Add(_noticeBody);
        }
        if (_version.UpgradeUrl.Length > 0)
        {
            _noticeStack.Items.Add(_noticeUpgrade);
        }
    }

    private void ConfigureCallout(ResultBanner banner)
    {
        _calloutHeadline.Text = "✓  " + banner.Headline;
        _calloutStack.Items.Clear();
        _calloutStack.Items.Add(_calloutHeadline);
        if (!string.IsNullOrEmpty(banner.WebUrl))
        {
            _calloutStack.Items.Add(_calloutOpen);
        }
    }

    private void SetStage(PaletteStage stage)
    {
        _stage = stage;
        RenderCurrentStage();
    }

    private void RenderCurrentStage()
    {
        // A blocked version gate hides every region regardless of stage.
        if (_version.Gate == VersionGate.Blocked)
        {
            // A default StageView has empty Status and BodyContent.None, so only the notice is left, and
            // it shows Blocked messages because of the check above.
            ApplyStageView(new StageView());
            return;
        }

        switch (_stage)
        {
            case PaletteStage.SignedOut:
            {
                // Unauthorized wording wins over the unlink line; both flags are one-shot and
                // cleared so the next render shows the default prompt.
                var reason = _sessionUnauthorized
                    ? "Your DALTEDOR account is no longer linked. Re-link to continue."
                    : (_wasJustUnlinked ? "Account unlinked." : "Link your DALTEDOR account to start exporting. Linking opens your browser.");
                _wasJustUnlinked = false;
                _sessionUnauthorized = false;
                ApplyStageView(new StageView(
                    Status: "Not connected to DALTEDOR",
                    BodyContent: BodyContent.Body, Body: reason,
                    Primary: "Link account"));
                return;
            }

            case PaletteStage.Linking:
                ApplyStageView(new StageView(
                    Status: "Connecting to DALTEDOR…",
                    Header: "Finish connecting in your browser.",
                    Hint: _linkingSubText.Length > 0 ? _linkingSubText : "Waiting for confirmation…",
                    SecondaryA: "Cancel",
                    SecondaryB: "Open browser"));
                return;

            case PaletteStage.Ready:
                RefreshReady();
                return;

            case PaletteStage.Exporting:
                _progress.Indeterminate = true;
                _progress.Value = 0;
                ApplyStageView(new StageView(
                    Status: StatusConnected,
                    ShowAccountRows: true,
                    Sub: "Preparing export…",
                    BodyContent: BodyContent.Progress,
                    SecondaryA: "Cancel"));
                return;

            case PaletteStage.Uploading:
                _progress.Indeterminate = true;
                ApplyStageView(new StageView(
                    Status: StatusConnected,
                    ShowAccountRows: true,
                    Sub: "Uploading to DALTEDOR…",
                    BodyContent: BodyContent.Progress,
                    Primary: "Uploading…",
                    PrimaryEnabled: false));
                return;

            case PaletteStage.Failure:
                ApplyStageView(new StageView(
                    Status: StatusConnected,
                    ShowDisconnect: true,
                    ShowAccountRows: true,
                    Header: "Export failed.",
                    BodyContent: BodyContent.Body, Body: _failureMessage,
                    SecondaryA: "Back",
                    Primary: "Try again"));
                return;

            case PaletteStage.Replace:
                ApplyStageView(new StageView(
                    Status: StatusConnected,
                    ShowAccountRows: true,
                    BodyContent: BodyContent.Body, Body: $"'{_prefs.LastAssetName}' already exists in DALTEDOR.",
                    SecondaryA: "Back",
                    SecondaryB: "New copy",
                    Primary: "Replace existing"));
                return;
        }
    }

    /// <summary>
    /// Ready render — scope radios, account rows, callout and the primary
    /// action. Outside a 3D view the primary offers a switch to 3D; in a 3D
    /// view a Selected scope with nothing selected disables the primary and
    /// shows a hint.
    /// </summary>
    private void RefreshReady()
    {
        var doc = RhinoDoc.ActiveDoc;
        var scope = PreferencesManager.ToScope(_prefs);
        SyncRadios(scope, doc);

        // A null document counts as a 3D view, because only a page (layout) view offers the
        // switch.
        var onThreeD = !(doc?.Views.ActiveView is RhinoPageView);
        var nothingSelected = scope == ExportScope.Selected && !HasSelection(doc);
        // Outside a 3D view the primary switches views instead of exporting, so an empty selection
        // doesn't disable it there.
        var needsSelection = onThreeD && nothingSelected;

        ApplyStageView(new StageView(
            Status: StatusConnected,
            ShowDisconnect: true,
            ShowAccountRows: true,
            ShowCallout: _banner != null,
            Header: "Choose what to export:",
            BodyContent: BodyContent.Radios,
            Hint: needsSelection ? "Select objects in a 3D view to enable export." : null,
            Primary: ComputePrimaryLabel(doc, scope, onThreeD),
            PrimaryEnabled: !needsSelection));
    }

    /// <summary>
    /// Primary label: switch-to-3D outside a 3D view; else Image
    /// → Export (Export again once an image banner is showing); 3D →
    /// Export, or Update when LastAssetSourceHash equals the current
    /// project's SourceFileHash.
    /// </summary>
    private string ComputePrimaryLabel(RhinoDoc doc, ExportScope scope, bool onThreeD)
    {
        if (!onThreeD) return "Switch to 3D view";
        if (scope == ExportScope.Image)
            return _banner is { IsImage: true } ? "Export again" : "Export";
        // An empty stored hash never matches, so a fresh or unlinked install always shows Export.
        var hasMatch = !string.IsNullOrEmpty(_prefs.LastAssetSourceHash)
            && _prefs.LastAssetSourceHash == ModelIdentity.PeekForCurrentProject(doc).SourceFileHash;
        return hasMatch ? "Update" : "Export";
    }

    private void SyncRadios(ExportScope scope, RhinoDoc doc)
    {
        // Setting Checked raises CheckedChanged; the flag stops OnRadioChanged from saving and
        // re-rendering inside a render.
        _suppressRadioEvents = true;
        _radioImage.Checked = scope == ExportScope.Image;
        _radioSelected.Checked = scope == ExportScope.Selected;
        _radioVisible.Checked = scope == ExportScope.Visible;
        // Selected is only offered while something is selected.
        _radioSelected.Enabled = HasSelection(doc);
        _suppressRadioEvents = false;
    }

    private ExportScope CurrentRadioScope()
    {
        if (_radioImage.Checked) return ExportScope.Image;
        if (_radioSelected.Checked) return ExportScope.Selected;
        return ExportScope.Visible;
    }

    private void OnRadioChanged()
    {
        if (_suppressRadioEvents) return;
        PreferencesManager.SetScope(_prefs, CurrentRadioScope());
        PreferencesManager.Save(_prefs);
        if (_stage == PaletteStage.Ready) RenderCurrentStage();
    }

    private static bool HasSelection(RhinoDoc doc) =>
        doc != null && doc.Objects.GetSelectedObjects(false, false).Any();

    // ---- Stage actions ----------------------------------------------------

    /// <summary>Primary button — stage-specific action.</summary>
    private void OnPrimary()
    {
        switch (_stage)
        {
            case PaletteStage.SignedOut:
                LinkAccount();
                break;

            case PaletteStage.Ready:
            {
                var doc = RhinoDoc.ActiveDoc;
                // Matches ComputePrimaryLabel: on a page view the primary means "Switch to 3D
                // view", not export.
                if (doc?.Views.ActiveView is RhinoPageView)
                {
                    SwitchTo3DView(doc);
                    return;
                }
                StartExport(CurrentRadioScope());
                break;
            }

            case PaletteStage.Failure:
            case PaletteStage.Replace:
                // Retry and Replace reuse the scope of the last attempt, not the current radios.
                StartExport(_lastScope);
                break;
        }
    }

    /// <summary>Secondary A — Cancel while linking or exporting; Back from Failure/Replace.</summary>
    private void OnSecondaryA()
    {
        switch (_stage)
        {
            case PaletteStage.Linking:
                CancelLink();
                break;

            case PaletteStage.Exporting:
                CancelExport();
                break;

            case PaletteStage.Failure:
            case PaletteStage.Replace:
                SetStage(PaletteStage.Ready);
                break;
        }
    }

    /// <summary>Secondary B — Open browser while linking; New copy on Replace.</summary>
    private void OnSecondaryB()
    {
        switch (_stage)
        {
            case PaletteStage.Linking:
                LinkAccount();
                break;

            case PaletteStage.Replace:
                // Same call as Replace existing; this view sends no replace flag, so how the
                // upload resolves the existing asset is left to the pipeline.
                StartExport(_lastScope);
                break;
        }
    }

    /// <summary>Callout Open-in-DALTEDOR link — the banner's per-asset URL.</summary>
    private void OpenInDaltedor()
    {
        if (!string.IsNullOrEmpty(_banner?.WebUrl)) Services.Platform.OpenUrl(_banner.WebUrl);
    }

    private void OpenUpgrade()
    {
        if (!string.IsNullOrEmpty(_version.UpgradeUrl)) Services.Platform.OpenUrl(_version.UpgradeUrl);
    }

    // ---- Linking (browser handoff + confirmation poll) --------------------

    /// <summary>
    /// Ensure a stable uuid, open the login URL, then poll the status
    /// endpoint until linked or timeout.
    /// </summary>
    private void LinkAccount()
    {
        // The id is created once and saved before the browser opens, so the login URL and later
        // status probes carry the same key.
        if (string.IsNullOrEmpty(_prefs.UserUniqueId))
        {
            _prefs.UserUniqueId = PreferencesManager.GenerateUuidV4();
            PreferencesManager.Save(_prefs);
        }

        _wasJustUnlinked = false;
        _sessionUnauthorized = false;

        var build = BuildIdentity.Snapshot();
        Services.Platform.OpenUrl(build.LoginUrl(_prefs.UserUniqueId));

        StartLinkConfirmation();
        // Re-clicking Open browser while already Linking restarts the deadline and re-renders the
        // hint; otherwise the stage changes to Linking.
        if (_stage == PaletteStage.Linking) RenderCurrentStage();
        else SetStage(PaletteStage.Linking);
    }

    /// <summary>Cancel: tear down the poll and return to the SignedOut screen.</summary>
    private void CancelLink()
    {
        StopLinkConfirmation();
        _targetWindowDeadlineUtc = default; // user cancelled — close the target watch
        SetStage(PaletteStage.SignedOut);
    }

    private string _linkingSubText = string.Empty;

    /// <summary>Confirmation-interval probe that stops once linkage completes.</summary>
    private void StartLinkConfirmation()
    {
        _linkingSubText = "Waiting for confirmation…";
        // Each link attempt gets a full five minutes from now; the single timer is reused and only
        // restarted.
        _linkConfirmDeadlineUtc = System.DateTime.UtcNow + LinkConfirmTimeout;
        if (_linkConfirmTimer == null)
        {
            _linkConfirmTimer = new Eto.Forms.UITimer { Interval = LinkConfirmIntervalSeconds };
            _linkConfirmTimer.Elapsed += OnLinkConfirmTick;
        }
        _linkConfirmTimer.Start();
    }

    private void StopLinkConfirmation() => _linkConfirmTimer?.Stop();

    /// <summary>
    /// Dispatcher-thread tick. Gate first: not linking and no target watch
    /// open means stop. <see cref="_linkProbeInFlight"/> skips overlapping probes.
    /// </summary>
    private void OnLinkConfirmTick(object sender, System.EventArgs e)
    {
        // While Linking, only the deadline ends polling. After linking, the same timer keeps
        // probing until the target project arrives or the target window closes.
        if (_stage == PaletteStage.Linking)
        {
            if (System.DateTime.UtcNow >= _linkConfirmDeadlineUtc)
            {
                OnLinkConfirmTimeout();
                return;
            }
        }
        else if (!TargetWatchOpen())
        {
            StopLinkConfirmation();
            return;
        }

        // Ticks come every 2.5 s but a probe may take longer; one probe at a time keeps slow
        // replies from being applied out of order.
        if (_linkProbeInFlight)
        {
            return;
        }
        _linkProbeInFlight = true;
        KickStatusProbe(_prefs.UserUniqueId, result =>
        {
            // Cleared before the null check so a failed probe (null result) does not stop all
            // later probes.
            _linkProbeInFlight = false;
            if (result != null)
            {
                ApplyStatusResult(result);
            }
        });
    }

    /// <summary>True while the post-link project-write window is open.</summary>
    private bool TargetWatchOpen() =>
        _prefs.IsLinked && _target.Project == null && System.DateTime.UtcNow < _targetWindowDeadlineUtc;

    /// <summary>Still Linking at the deadline: stop polling and show the timeout line.</summary>
    private void OnLinkConfirmTimeout()
    {
        StopLinkConfirmation();
        _linkingSubText = "Still waiting. Finish connecting, then choose Open browser — or Cancel.";
        // The stage stays Linking with polling stopped; Open browser calls LinkAccount, which
        // starts polling again.
        RenderCurrentStage(); // still Linking; the hint shows the timeout line
        Log.Info("Link confirmation timed out; awaiting user.");
    }

    /// <summary>The startup status probe, once per process.</summary>
    private void KickStartupStatusCheck()
    {
        // Static flag: several panel instances in one process share a single startup probe.
        if (s_startupStatusKicked)
        {
            return;
        }
        s_startupStatusKicked = true;
        // Unlinked palettes still probe, with a null key, so a version gate can show before
        // linking.
        KickStatusProbe(_prefs.IsLinked ? _prefs.UserUniqueId : null, result =>
        {
            if (result != null)
            {
                ApplyStatusResult(result);
            }
        });
    }

    /// <summary>
    /// One addon-status probe, off the dispatcher, applied back on it via
    /// <see cref="Application.AsyncInvoke"/>.
    /// </summary>
    private static void KickStatusProbe(string apiKey, System.Action<AddonStatusResult> apply)
    {
        var build = BuildIdentity.Snapshot();
        System.Threading.Tasks.Task.Run(async () =>
        {
            var result = await ModelUpload.AddonStatusAsync(apiKey, build).ConfigureAwait(false);
            // The probe finishes off the UI thread; the result is posted back so apply may touch
            // controls and panel state. A null result means the probe failed and callers ignore
            // it.
            Application.Instance.AsyncInvoke(() => apply(result));
        });
    }

    /// <summary>Version gate, target project and linkage, applied in turn.</summary>
    private void ApplyStatusResult(AddonStatusResult result)
    {
        // Order matters: the version gate is set before the target and linkage steps re-render, so
        // every render after this already reflects the new verdict.
        ApplyVersionGate(result);
        ApplyTargetProject(result);
        ApplyLinkage(result);
    }

    /// <summary>
    /// Target refresh. Each accepted change re-renders so the header
    /// refreshes without waiting for a poll.
    /// </summary>
    private void ApplyTargetProject(AddonStatusResult result)
    {
        if (_target.Apply(result.TargetProject))
        {
            RenderCurrentStage();
        }
    }

    /// <summary>
    /// Requires a non-null message for Outdated/Blocked so the palette can
    /// never show an empty gate block (unknown status → Ok). Re-renders
    /// unconditionally (the verdict can change within a stage).
    /// </summary>
    private void ApplyVersionGate(AddonStatusResult result)
    {
        var parsed = result.Status switch
        {
            "outdated" => VersionGate.Outdated,
            "blocked" => VersionGate.Blocked,
            _ => VersionGate.Ok,
        };

        var parsedMessage = result.Message;
        // An Outdated or Blocked verdict without a message would draw an empty notice, or blank
        // the panel with no explanation, so it falls back to Ok.
        if (parsed != VersionGate.Ok && parsedMessage == null)
        {
            Log.Warn("Addon status '" + result.Status + "' carried no message; ignoring version gate.");
            parsed = VersionGate.Ok;
        }

        _version = new VersionVerdict(
            parsed,
            parsedMessage?.Title ?? string.Empty,
            parsedMessage?.Body ?? string.Empty,
            parsedMessage?.UpgradeUrl ?? string.Empty);

        RenderCurrentStage();
    }

    /// <summary>Transition when linkage flips during a poll.</summary>
    private void ApplyLinkage(AddonStatusResult result)
    {
        switch (result.Linkage)
        {
            case "linked":
                _sessionUnauthorized = false;
                if (_stage == PaletteStage.Linking)
                {
                    // The target project can show up shortly after linkage, so the confirmation
                    // timer keeps probing for 60 s after this point.
                    _targetWindowDeadlineUtc = System.DateTime.UtcNow + TargetWindow;
                    SetStage(PaletteStage.Ready);
                }
                break;
            case "unlinked":
                // An unlinked reply while Linking only means the browser step isn't finished yet,
                // so the panel keeps waiting.
                if (_stage == PaletteStage.Linking) return; // keep the linking surface

                // Only resting or exporting stages tear down; Failure/Replace/Uploading keep their
                // surface, and an upload's own Unauthorized result signs out through OnUploadDone.
                if (_stage is PaletteStage.Ready or PaletteStage.Exporting)
                {
                    // A running job is cancelled first, so its poll can't flip the stage to Uploading.
                    if (_activeJob != null) CancelExport();
                    _sessionUnauthorized = true;
                    _banner = null;
                    ResetTarget();
                    SetStage(PaletteStage.SignedOut);
                }
                break;
        }
    }

    /// <summary>Self-unlink: clear the stored key and the last-asset state.</summary>
    private void Unlink()
    {
        // Clearing the id makes IsLinked false and forces a fresh id on the next link; the asset
        // fields and hash go too, so Update can't match a previous account's asset.
        _prefs.UserUniqueId = string.Empty;
        _prefs.LastAssetId = string.Empty;
        _prefs.LastAssetName = string.Empty;
        _prefs.LastAssetVersion = -1;
        _prefs.LastAssetSourceHash = string.Empty;
        PreferencesManager.Save(_prefs);
        StopLinkConfirmation();
        _banner = null;
        ResetTarget();
        _wasJustUnlinked = true;
        _sessionUnauthorized = false;
        SetStage(PaletteStage.SignedOut);
    }

    /// <summary>
    /// All target state clears together.
    /// </summary>
    private void ResetTarget()
    {
        _targetWindowDeadlineUtc = default;
        _target.Reset();
    }

    private void SwitchTo3DView(RhinoDoc doc)
    {
        var views = doc.Views.GetViewList(ViewTypeFilter.Model);
        if (views != null && views.Length > 0)
        {
            doc.Views.ActiveView = views[0];
        }
        if (_stage == PaletteStage.Ready) RenderCurrentStage();
    }

    /// <summary>
    /// Starts export — the capture/extract runs inside a Rhino Idle callback.
    /// </summary>
    private void StartExport(ExportScope scope)
    {
        if (!_prefs.IsLinked)
        {
            SetStage(PaletteStage.SignedOut);
            return;
        }

        _lastScope = scope;
        _pendingScope = scope;
        // Cleared up front so a failed or cancelled export doesn't leave the previous success
        // banner showing.
        _banner = null; // refreshed on upload success
        // Each export gets a new token source; the old one is disposed because nothing else holds
        // it.
        _exportCts?.Dispose();
        _exportCts = new System.Threading.CancellationTokenSource();
        SetStage(PaletteStage.Exporting);
        RhinoApp.Idle += OnIdleStartWork;
    }

    private void CancelExport()
    {
        _exportCts?.Cancel();
        // Removing the handler before it fires means OnIdleStartWork never runs; the token was
        // cancelled first, so a handler already on its way in also sees the cancellation and
        // returns to Ready.
        RhinoApp.Idle -= OnIdleStartWork;
        if (_exporting)
        {
            // The Idle task is running the geometry read on this same thread, so Ready is set by
            // that task when Extract returns null; setting it here as well would race the task's
            // own stage change.
            return; // the Idle task is mid-build; it observes the token and returns to Ready
        }
        if (_activeJob is { } job)
        {
            job.Cancellation.Cancel();
            StopJobPoll();
            _activeJob = null;
        }
        SetStage(PaletteStage.Ready);
    }

    private void OnIdleStartWork(object sender, System.EventArgs e)
    {
        // Idle fires repeatedly; detaching first makes each StartExport run the capture exactly
        // once, even if the work below throws.
        RhinoApp.Idle -= OnIdleStartWork;
        var token = _exportCts?.Token ?? System.Threading.CancellationToken.None;
        // Cancel may land between StartExport and this Idle tick; the token check returns to Ready
        // without capturing anything.
        if (token.IsCancellationRequested)
        {
            SetStage(PaletteStage.Ready);
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        try
        {
            UploadJob job;
            if (doc == null)
            {
                Fail("No active Rhino document to export.");
                return;
            }

            var build = BuildIdentity.Snapshot();
            if (_pendingScope == ExportScope.Image)
            {
                // The image scope captures directly on the dispatcher and has no build phase, so
                // it goes straight to Uploading.
                var imageDataUrl = ImageCapture.CaptureActiveViewportAsDataUrl(doc, 85);
                job = new UploadJob
                {
                    Kind = ExportScope.Image,
                    Settings = new ExportSettings(ExportScope.Image, _prefs.WebpQuality),
                    ImageDataUrl = imageDataUrl,
                    ApiKey = _prefs.UserUniqueId,
                    Identity = ProjectIdentity.Empty,
                    DisplayNameFallback = DocName(doc),
                    Build = build,
                };
                SetStage(PaletteStage.Uploading);
            }
            else
            {
                // Taken before the geometry read so the thumbnail shows the viewport as it was
                // when export started.
                var thumbnailDataUrl = TryCaptureThumbnail(doc);
                var settings = new ExportSettings(_pendingScope, _prefs.WebpQuality);

                // The geometry read runs on the dispatcher. Re-entry while it
                // runs is guarded by _exporting; cancel is observed via the token.
                _exporting = true;
                MeshScene scene;
                try
                {
                    scene = GlbExporter.Extract(
                        doc, settings,
                        (current, total) => ShowExportProgress(current, total, "Reading geometry…"),
                        token);
                }
                finally
                {
                    _exporting = false;
                }

                // Extract returns null when the token is cancelled mid-read; that is a user
                // cancel, not a failure, so no Failure card is shown.
                if (scene == null) // canceled mid-build
                {
                    SetStage(PaletteStage.Ready);
                    return;
                }
                if (scene.IsEmpty)
                {
                    Fail("There's no exportable geometry in this scope.");
                    return;
                }

                var identity = ModelIdentity.ComputeForCurrentProject(doc);
                job = new UploadJob
                {
                    Kind = _pendingScope,
                    Settings = settings,
                    Scene = scene,
                    ApiKey = _prefs.UserUniqueId,
                    Identity = identity,
                    ThumbnailDataUrl = thumbnailDataUrl,
                    DisplayNameFallback = DocName(doc),
                    Build = build,
                };
            }

            _activeJob = job;
            // The pipeline runs on the thread pool and never touches the UI; OnJobPollTick reads
            // its state on the dispatcher, so stage changes stay on one thread.
            System.Threading.Tasks.Task.Run(() => UploadPipeline.RunAsync(job)); // off the dispatcher
            StartJobPoll();
        }
        catch (System.Exception ex)
        {
            // Extract's finally already clears the flag, but an exception from the image capture
            // or the identity step also lands here; clearing again keeps a later Cancel from
            // treating the panel as mid-build.
            _exporting = false;
            Log.Error("Export failed before upload: " + ex.GetType().Name + ": " + ex.Message);
            Fail(_pendingScope == ExportScope.Image
                ? "Rhino couldn't capture this viewport as an image. Try again, or activate a different viewport."
                : "Something went wrong preparing the export. Try again.");
        }
    }

    // ---- Upload-job poll (dispatcher thread) ------------------------------

    private void StartJobPoll()
    {
        if (_jobPollTimer == null)
        {
            _jobPollTimer = new Eto.Forms.UITimer { Interval = JobPollIntervalSeconds };
            _jobPollTimer.Elapsed += OnJobPollTick;
        }
        _jobPollTimer.Start();
    }

    private void StopJobPoll() => _jobPollTimer?.Stop();

    /// <summary>
    /// Dispatcher-thread poll of the upload job's state (a plain read; a
    /// value one tick stale is harmless).
    /// </summary>
    private void OnJobPollTick(object sender, System.EventArgs e)
    {
        // Copied once so a Cancel that nulls _activeJob during this tick cannot swap the job read
        // below.
        var job = _activeJob;
        if (job == null)
        {
            StopJobPoll();
            return;
        }
        if (!job.Done)
        {
            // Building is the 3D build phase, so it updates the Exporting card's bar; any other
            // unfinished phase, or any image job, means bytes are going out, so the card flips to
            // Uploading once.
            if (job.Kind != ExportScope.Image && job.Phase is UploadPhase.Building)
            {
                UpdateBuildProgress(job);
            }
            else if (_stage != PaletteStage.Uploading)
            {
                SetStage(PaletteStage.Uploading);
            }
            return;
        }
        // Stop and clear before OnUploadDone so a re-export started from the new stage gets a
        // fresh job and timer state instead of seeing this finished one.
        StopJobPoll();
        _activeJob = null;
        OnUploadDone(job);
    }

    private void UpdateBuildProgress(UploadJob job)
    {
        if (_stage == PaletteStage.Exporting)
        {
            ShowExportProgress(job.BuildCurrent, job.BuildTotal, "Building 3D file…");
        }
    }

    /// <summary>
    /// Show progress on the Exporting card: phase text plus a determinate
    /// bar when the total is known.
    /// </summary>
    private void ShowExportProgress(int current, int total, string phase)
    {
        _subSlot.Text = phase;
        // A total of zero or less means the count is unknown, so the bar stays indeterminate
        // rather than dividing into an empty range.
        if (total > 0)
        {
            _progress.Indeterminate = false;
            _progress.MaxValue = total;
            // Clamped because a reported current may exceed total, which the progress bar does not
            // accept; e.g. current 12, total 10 shows 10 of 10.
            _progress.Value = System.Math.Min(current, total);
        }
        else
        {
            _progress.Indeterminate = true;
        }
    }

    /// <summary>
    /// Settle the stage from a finished job. Success shows the result callout;
    /// Unauthorized tears the session down (stored uuid kept); NotFound
    /// clears the source-hash fast path; everything else fails with a reason.
    /// </summary>
    private void OnUploadDone(UploadJob job)
    {
        if (job.Canceled)
        {
            SetStage(PaletteStage.Ready);
            return;
        }
        if (job.Success)
        {
            _prefs.LastExportSuccessAt = System.DateTimeOffset.Now.ToUnixTimeSeconds();
            _prefs.LastAssetId = job.AssetId ?? string.Empty;
            _prefs.LastAssetName = job.DisplayNameFallback;
            _prefs.LastAssetVersion = job.VersionNumber;
            if (job.Kind != ExportScope.Image)
            {
                // Only 3D jobs record a source hash; an image upload leaves the previous model's
                // hash so Update still matches that model.
                _prefs.LastAssetSourceHash = job.Identity.SourceFileHash;
            }
            PreferencesManager.Save(_prefs);
            _banner = BuildBanner(job);
            _sessionUnauthorized = false;
            SetStage(PaletteStage.Ready);
            return;
        }

        // Unauthorized ends the session but keeps UserUniqueId, so re-linking reuses the same id;
        // the target is cleared because it belonged to that session.
        var status = ModelUpload.ClassifyStatus(job.HttpStatus);
        if (status == UploadStatus.Unauthorized)
        {
            _sessionUnauthorized = true;
            ResetTarget();
            SetStage(PaletteStage.SignedOut);
            return;
        }
        if (status == UploadStatus.NotFound)
        {
            // NotFound means the last asset is gone server-side; dropping its source hash turns
            // the Update label back into Export.
            _prefs.LastAssetSourceHash = string.Empty; // that asset is gone
            PreferencesManager.Save(_prefs);
        }
        _failureMessage = job.FailureReason ?? "Something went wrong. Try again.";
        SetStage(PaletteStage.Failure);
    }

    /// <summary>Success banner with per-kind wording.</summary>
    private ResultBanner BuildBanner(UploadJob job)
    {
        if (job.Kind == ExportScope.Image)
        {
            return new ResultBanner("Your image was uploaded to DALTEDOR.", job.WebUrl, IsImage: true);
        }
        var name = string.IsNullOrEmpty(job.DisplayNameFallback)
            ? "your model"
            : "'" + job.DisplayNameFallback + "'";
        var version = job.VersionNumber;
        string headline;
        // A conflict recovered by adding a version reads as an addition to the existing export; a
        // version of 0 or less means none was reported, so the version is left out.
        if (job.RecoveredFromConflict)
        {
            headline = $"Added v{version} to your existing export of {name}.";
        }
        else if (version > 0)
        {
            headline = $"Uploaded as {name}  ·  version {version}";
        }
        else
        {
            headline = "Uploaded as " + name + ".";
        }
        return new ResultBanner(headline, job.WebUrl, IsImage: false);
    }

    private void Fail(string message)
    {
        _failureMessage = message;
        SetStage(PaletteStage.Failure);
    }

    /// <summary>
    /// Best-effort thumbnail: a capture failure is logged and the export
    /// continues without one.
    /// </summary>
    private static string TryCaptureThumbnail(RhinoDoc doc)
    {
        try
        {
            return ImageCapture.CaptureActiveViewportAsDataUrl(doc, 85);
        }
        catch (System.Exception ex)
        {
            Log.Warn("Thumbnail capture failed (continuing without): " + ex.Message);
            return string.Empty;
        }
    }

    private static string DocName(RhinoDoc doc)
    {
        if (!string.IsNullOrEmpty(doc.Path)) return System.IO.Path.GetFileNameWithoutExtension(doc.Path);
        if (!string.IsNullOrEmpty(doc.Name)) return doc.Name;
        return "Untitled model";
    }

    // ---- Host events ------------------------------------------------------

    private void HookHostEvents()
    {
        // PanelShown calls this again on every show; the flag keeps each host event from being
        // subscribed twice.
        if (_eventsHooked) return;
        _eventsHooked = true;
        RhinoDoc.ActiveDocumentChanged += OnDocumentReplaced;
        RhinoDoc.EndOpenDocument += OnDocumentReplaced;
        RhinoDoc.NewDocument += OnDocumentReplaced;
        RhinoDoc.SelectObjects += OnSelectionChanged;
        RhinoDoc.DeselectObjects += OnSelectionChanged;
        RhinoDoc.DeselectAllObjects += OnSelectionChanged;
    }

    private void UnhookHostEvents()
    {
        if (!_eventsHooked) return;
        _eventsHooked = false;
        RhinoDoc.ActiveDocumentChanged -= OnDocumentReplaced;
        RhinoDoc.EndOpenDocument -= OnDocumentReplaced;
        RhinoDoc.NewDocument -= OnDocumentReplaced;
        RhinoDoc.SelectObjects -= OnSelectionChanged;
        RhinoDoc.DeselectObjects -= OnSelectionChanged;
        RhinoDoc.DeselectAllObjects -= OnSelectionChanged;
    }

    private void OnDocumentReplaced(object sender, System.EventArgs e)
    {
        // The banner describes an upload from the previous document, so it goes when the document
        // changes.
        _banner = null; // latched banner is per-document
        if (_stage == PaletteStage.Ready) RenderCurrentStage();
    }

    private void OnSelectionChanged(object sender, System.EventArgs e)
    {
        if (_stage == PaletteStage.Ready) RenderCurrentStage();
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        HookHostEvents();
        // PanelClosing stopped the job poll; a job still running is polled again.
        if (_activeJob != null) StartJobPoll();
        // Re-read the saved state when the panel shows in a resting stage.
        if (_stage == PaletteStage.SignedOut || _stage == PaletteStage.Ready)
        {
            _prefs = PreferencesManager.Load();
            SetStage(_prefs.IsLinked ? PaletteStage.Ready : PaletteStage.SignedOut);

            // Only a linked palette asks for status on show
            // (a signed-out palette stays silent).
            if (_prefs.IsLinked)
            {
                KickStatusProbe(_prefs.UserUniqueId, result =>
                {
                    if (result != null)
                    {
                        ApplyStatusResult(result);
                    }
                });
            }
        }
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        // Nothing to wind down on a plain hide/re-dock.
    }

    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        // Detach and stop everything that could call back into this panel after it closes.
        RhinoApp.Idle -= OnIdleStartWork;
        _exportCts?.Dispose();
        _exportCts = null;
        _jobPollTimer?.Stop();
        _jobPollTimer?.Dispose();
        _jobPollTimer = null;
        _linkConfirmTimer?.Stop();
        _linkConfirmTimer?.Dispose();
        _linkConfirmTimer = null;
        UnhookHostEvents();
    }

    /// <summary>
    /// Callout banner — latched until the next export or a document change.
    /// </summary>
    private sealed record ResultBanner(string Headline, string WebUrl, bool IsImage);

    /// <summary>
    /// Body-slot content kind. BodyContent.None leaves the body slot empty.
    /// </summary>
    private enum BodyContent { None, Body, Radios, Progress }

    /// <summary>
    /// Per-stage view: which controls show and the text painted into them.
    /// Null Header/Sub/Hint skip their controls.
    /// </summary>
    private readonly record struct StageView(
        string Status = "",
        bool ShowDisconnect = false,
        bool ShowAccountRows = false,
        bool ShowCallout = false,
        string Header = null,
        string Sub = null,
        BodyContent BodyContent = BodyContent.None,
        string Body = null,
        string Hint = null,
        string SecondaryA = null,
        string SecondaryB = null,
        string Primary = null,
        bool PrimaryEnabled = true)
    {
        /// <summary>
        /// Parameterless constructor chains to the primary one so `new StageView()` gets the
        /// declared defaults (empty Status, PrimaryEnabled true) rather than all-zero fields; the
        /// Blocked gate relies on it to render an empty panel.
        /// </summary>
        public StageView() : this(Status: "")
        {
        }
    }
}
}
