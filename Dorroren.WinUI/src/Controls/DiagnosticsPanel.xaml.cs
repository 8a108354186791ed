/*
 * Code-behind for a WinUI control that paints cabinet meters in two columns, session and lifetime,
 * for both the audit-meter block and the live wager/winnings block. The lifetime totals are
 * remembered, and the session figures are measured against baselines that the Session links move
 * up to those totals. Two DriftWatermarks trackers hold the highest and lowest drift:
 * `_meterDrift` in ten-pence units and `_liveDrift` in pence. The host drives the lifecycle with
 * ResetTracking on a cabinet switch, RelaunchTracking on relaunch, and
 * CaptureTracking/RestoreTracking for autosave. InvalidateRepaintCaches puts every last-painted
 * cache back to a sentinel so that the next data repaints the panel. Layout is handled by sizing
 * the Viewbox width in UpdateZoom, by a left-edge width splitter and by a threshold-gated
 * drag-to-scroll.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dorroren.Core;

namespace Dorroren.WinUI.Controls;

public sealed partial class DiagnosticsPanel : UserControl
{
    /// <summary>
    /// The three P&amp;L brushes are read from application resources once per instance; PnlBrush
    /// chooses among them by the sign of a value.
    /// </summary>
    private readonly Brush _pnlPositive = (Brush)Application.Current.Resources["PnlPositiveBrush"];
    private readonly Brush _pnlNegative = (Brush)Application.Current.Resources["PnlNegativeBrush"];
    private readonly Brush _pnlNeutral = (Brush)Application.Current.Resources["TextPrimaryBrush"];

    // Cached glyphs for the dynamic win-line symbols
    public SymbolPlan Symbols { get; set; } = null!;   // cached glyphs for the dynamic win-line symbols
    private bool _hasOxoCredit;
    private bool _hasOxoWin;
    private bool _hasOxoBank;
    private string? _lastConnectionText;
    private bool _connectionOnly;           // state filter disconnected → just the stations list
    /// <summary>
    /// A value of -1 means nothing has been painted yet; InvalidateRepaintCaches sets these three
    /// to -2 instead.
    /// </summary>
    private int _lastOxoCreditPence = -1;
    private int _lastOxoWinPence = -1;
    private int _lastOxoBankPence = -1;
    // Drift readout state (watermarks feed the diagnostics grid). The target percentage is a user
    // setting; summaries pass it into the shared drift watermark tracker.
    private int _lastPacePercent = -1;
    private int _lastOxoBoxLink = -1;
    private int _lastGamesPlayed = -1;
    private int _lastCurrentLosingStreak = -1;
    private int _lastLongestLosingStreak = -1;
    private int _lastLongestLosingStreakEver = -1;
    private int _longestLosingStreakEver;
    private long _lastHopperLevelPence = -1;
    private long? _lastTokenHopperLevelPence = -1;
    private long _lastCashboxPence = -1;
    private bool? _lastHopperIsTube;
    private bool? _lastCoinDivertToCashbox;
    private byte _lastDip = 255;                       // last drift fraction (10% steps), 255 = none; gates repaint

    // Session baselines. Null = meter not yet touched this session. Captured on the
    // first snapshot the whole panel evaluates; the Session Clear button also resets
    // them. No animation, no oldvalue coupling.
    private int? _cashInBaseline;
    private int? _cashOutBaseline;
    private int? _tokensInBaseline;
    private int? _tokensOutBaseline;
    private int? _refillsBaseline;
    /// <summary>
    /// This flag is cleared by ResetTracking and RelaunchTracking, and it travels through
    /// CaptureTracking/RestoreTracking together with the five baselines.
    /// </summary>
    private bool _meterBaselinesSet;
    // One-shot guard for laying the five transaction-meter accumulators. The panel
    // instance survives a cabinet switch, so every repaint cache must be invalidated
    // at attach or the next snapshot skips the assign and the live traffic keeps
    // driving these widgets.
    private bool _metersPainted;                        // PaintMeters ran at least once this attach

    // Last lifetime totals, recomputed from the raw meters on each state snapshot so
    // honours/hwrefill credits count; played totals are track-independent (event aux1).
    // The saved play baselines live in the state settings as tenths of a penny; after a
    // restart the first live-total reports the absolute life-played amounts (seeded so
    // Session = the first live total), and the restored Session line adds to that.
    private int? _lastCashInLife;
    private int? _lastCashOutLife;
    private int? _lastTokensInLife;
    private int? _lastTokensOutLife;
    private int? _lastRefillsLife;
    /// <summary>
    /// The meter drift watermarks are in ten-pence units: they are narrowed to int for storage and
    /// shown through FormatPoundsSigned, so 57 renders as "£5.70".
    /// </summary>
    private readonly DriftWatermarks _meterDrift = new();

    // Live cash totals: wagered/winnings are true pence, fed by the signed track-1 transaction-meter
    // aux1 packets on the raw feed (TransactionMeterKey.Wagered / Winnings). The anchor is a track-1
    // state read at attach (wagered =under_cause_of_loss_meter earned, winnings =
    // last_win_amt_meter earned). On first use the session view = how much the current wallet blew in
    // this game (wager − winnings against that launch wallet) and the lifetime view = what this cabinet
    // has lost in total (epoch reset only). Live packets advance both target levels in step and take the
    // lower of live vs. a fresh track-1 read each poll, so a traffic lag, reconnect or track restart
    // leaks no delta.
    private bool _liveSeeded;
    private long _wageredSeedPence;         // anchor activity total (state converse base)
    private long _winningsSeedPence;        //   (state converse win base)
    private long _wageredSessBasePence;     // activity total not counted this session (wallet − 999 clamp)
    private long _winningsSessBasePence;
    /// <summary>
    /// A value of -1 means no live total has been seen; OnClearLiveSessionClick turns a negative
    /// value into a zero session base.
    /// </summary>
    private long _lastWageredPence = -1;
    private long _lastWinningsPence = -1;
    private bool _livePainted;              // session widgets were laid with live pence values this attach
    private byte _liveDip = 255;            // last drift fraction (10% steps), 255 = none; gates repaint
    private readonly DriftWatermarks _liveDrift = new();

    // User-controlled width while standard content is showing. With no user width the
    // viewbox widens the content by the spare viewport height, capped at MaxAutoZoom; it
    // never shrinks below the natural width. A user width is applied as it stands.
    private const double MaxAutoZoom = 1.6;
    private const double MinUserWidth = 228;
    private const double MaxUserWidth = 640;
    private double? _userWidth;          // null = never set, defer to constructor/tile auto

    // Slack click-vs-drag threshold: a press-and-release that moves past this is a scroll drag.
    private const double DragScrollThreshold = 4;
    /// <summary>
    /// The drag is armed on press and only counts as scrolling once the threshold is crossed; both
    /// flags go back to false when the pointer ends.
    /// </summary>
    private bool _dragArmed;
    private bool _dragScrolling;
    private double _dragStartY;
    private double _dragStartOffset;

    /// <summary>
    /// These events ask the host to update its own records; the panel repaints its matching cells
    /// locally right after raising them.
    /// </summary>
    public event Action? EmptyCashboxRequested;
    public event Action? ClearLosingStreakRequested;
    public event Action<int, int>? RestoreLosingStreakRequested;

    public DiagnosticsPanel()
    {
        InitializeComponent();
        // Slack drag-to-scroll. This Panel is hosted by the Nav* windows and the tile/full
        // layouts rather than mounted as a workspace tab, so the tab strip's hand-drag does
        // not cover it; the ScrollViewer also sits where the vendor DragScroller otherwise
        // attaches. handledEventsToo + a threshold keeps link Hyperlinks and slider thumbs
        // working and plain clicks intact.
        AddHandler(PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnDragScrollPressed), true);
        AddHandler(PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnDragScrollMoved), true);
        AddHandler(PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnDragScrollEnded), true);
        AddHandler(PointerCanceledEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnDragScrollEnded), true);
        // A lost capture goes through the same end handler, so the drag state is cleared even
        // without a release.
        PointerCaptureLost += OnDragScrollEnded;
        // Actual sizes are zero before the first layout and UpdateZoom returns early on zero, so
        // the first fit runs once the control has loaded.
        Loaded += (_, _) => UpdateZoom();
    }

    /// <summary>
    /// This handler is wired to the ScrollViewer's SizeChanged in the XAML, so any change to the
    /// viewport refits the content.
    /// </summary>
    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();

    // Fit the standard content inside the viewport with a cap on the automatic factor.
    private void UpdateZoom()
    {
        // The named parts are null until InitializeComponent has populated them.
        if (ContentRoot is null || ContentZoom is null || Scroller is null)
        {
            return;
        }

        double contentH = ContentRoot.ActualHeight;
        double contentW = ContentRoot.ActualWidth;
        double viewport = Scroller.ViewportHeight;
        // Before layout, or while collapsed, these sizes can be zero; the width then stays as it
        // was rather than being set to zero.
        if (contentH <= 0 || contentW <= 0 || viewport <= 0)
        {
            return;
        }

        double width;
        if (_connectionOnly)
        {
            width = contentW;   // nothing to fit; show the short list at its natural width
        }
        else if (_userWidth is double user)
        {
            width = user;   // user's width verbatim; overflow scrolls vertically, no horizontal scroller
        }
        else
        {
            double fit = Math.Clamp(viewport / contentH, 1.0, MaxAutoZoom);
            width = contentW * fit;
        }

        // Only assign on real change; Viewbox re-measures on Width assignment regardless.
        if (double.IsNaN(ContentZoom.Width) || Math.Abs(ContentZoom.Width - width) > 0.5)
        {
            ContentZoom.Width = width;
        }
    }

    // Host sets the remembered width on (re)mount: null means never set, defer to auto.
    public void SetUserWidth(double? width)
    {
        // Out-of-range widths are pulled into the band, for example 700 becomes 640 and 100
        // becomes 228; null returns the panel to the automatic fit.
        _userWidth = width is double w ? Math.Clamp(w, MinUserWidth, MaxUserWidth) : null;
        UpdateZoom();
    }

    // Width drag strip on the panel's left edge: dragging it left widens the content.
    private bool _widthDragArmed;
    private double _widthDragStartX;
    private double _widthDragStartWidth;

    private void OnWidthSplitterPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _widthDragArmed = true;
        // The X position is taken in window coordinates (a null relative element), so the
        // reference point does not move as the panel resizes under the drag.
        _widthDragStartX = e.GetCurrentPoint(null).Position.X;
        // The starting width comes from the user width if one is set, otherwise from the current
        // Viewbox width, otherwise from the natural content width while the Viewbox is still Auto.
        _widthDragStartWidth = _userWidth ?? (double.IsNaN(ContentZoom.Width)
            ? ContentRoot.ActualWidth : ContentZoom.Width);
        ((UIElement)sender).CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnWidthSplitterMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_widthDragArmed)
        {
            return;
        }

        double x = e.GetCurrentPoint(null).Position.X;
        // The strip sits on the left edge, so moving left widens the content. For example, a start
        // width of 300 with the press at x=500 and the pointer now at 460 gives 340. Moving to
        // x=600 gives 200, which is raised to 228.
        double next = Math.Clamp(_widthDragStartWidth + (_widthDragStartX - x), MinUserWidth, MaxUserWidth);
        SetUserWidth(next);
        UserWidthChanged?.Invoke(next);   // live tracking so counter-sized tiles refit in sync
        e.Handled = true;
    }

    private void OnWidthSplitterReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_widthDragArmed)
        {
            return;
        }

        _widthDragArmed = false;
        ((UIElement)sender).ReleasePointerCapture(e.Pointer);
        // A press with no move commits only a width that already existed; with no user width set,
        // nothing is persisted.
        if (_userWidth is double width)
        {
            UserWidthCommitted?.Invoke(width);   // host persists the committed width
        }

        e.Handled = true;   // stop falling through to the Viewbox drag-scroll press
    }

    public event Action<double>? UserWidthChanged;
    public event Action<double>? UserWidthCommitted;

    // --- Drag to scroll ---
    // Slack drag-to-scroll body: arm on press, engage past the threshold, then pan the
    // ScrollViewer from the captured offset. A press that never crosses the threshold falls
    // through untouched, so link/slider clicks stay intact. Engaged drags mark the routed event
    // handled so it does not also fire as a click.
    private void OnDragScrollPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_widthDragArmed)
        {
            return;   // the width splitter owns this press; do not also arm a document scroll
        }

        // A mouse arms only with the left button, while touch and pen arm on any contact.
        if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse
            && !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragArmed = true;
        _dragScrolling = false;
        _dragStartY = e.GetCurrentPoint(this).Position.Y;
        // The press position and offset are both recorded so each move scrolls by the total
        // distance from the press rather than by small steps.
        _dragStartOffset = Scroller.VerticalOffset;
    }

    private void OnDragScrollMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_dragArmed)
        {
            return;
        }

        double offsetY = e.GetCurrentPoint(this).Position.Y - _dragStartY;
        if (!_dragScrolling)
        {
            // For example, a 3-pixel wobble stays a click and the press falls through, while a
            // 5-pixel move starts scrolling.
            if (Math.Abs(offsetY) < DragScrollThreshold)
            {
                return;
            }

            _dragScrolling = true;
            // The pointer is captured only once scrolling starts, so presses below the threshold
            // still reach buttons and links as normal.
            CapturePointer(e.Pointer);
        }

        // Content follows the pointer: starting at offset 200, dragging down 50 asks for offset
        // 150.
        Scroller.ChangeView(null, _dragStartOffset - offsetY, null, disableAnimation: true);
        e.Handled = true;
    }

    private void OnDragScrollEnded(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_dragScrolling)
        {
            ReleasePointerCaptures();
            e.Handled = true;   // swallow the ending click only when the drag actually scrolled
        }

        // Both flags are reset whatever happened, so the next press starts clean.
        _dragArmed = false;
        _dragScrolling = false;
    }

    // Disconnected body: every cabinet-state container drops away, leaving just the stations list;
    // the header itself is host-owned. The panel top-aligns with the zoom locked to 1:1, so the
    // short list reads at the comfortable logical size in any window height.
    public void ShowConnectionOnly()
    {
        StandardContent.Visibility = Visibility.Collapsed;
        ConnectionBlock.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Top;
        WidthSplitter.Visibility = Visibility.Collapsed;   // nothing to fit when disconnected
        // With this flag set, UpdateZoom uses the natural content width and ignores both the user
        // width and the auto factor.
        _connectionOnly = true;
        UpdateZoom();
    }

    // Restore the fit + zoom for the standard content (playing header, meters, state).
    public void ShowStandardContent()
    {
        ConnectionBlock.Visibility = Visibility.Collapsed;
        StandardContent.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Stretch;     // shared host's Top alignment is moot; we own it
        WidthSplitter.Visibility = Visibility.Visible;     // host applies the remembered width to the tile
        // Clearing the flag lets UpdateZoom go back to the user width or the automatic fit.
        _connectionOnly = false;
        UpdateZoom();
    }

    public void UpdateConnectionStatus(string stationsText)
    {
        // Identical text is skipped, so repeated polls with the same stations list do not write to
        // the TextBlock.
        if (stationsText == _lastConnectionText)
        {
            return;
        }

        _lastConnectionText = stationsText;
        ConnectionText.Text = stationsText;
    }

    /// <summary>
    /// A row is shown only when it has data and is not hidden, and Visibility is written only when
    /// it actually changes.
    /// </summary>
    private static void ApplyRowVisibility(Grid row, bool hasData, bool hidden)
    {
        var vis = (hasData && !hidden) ? Visibility.Visible : Visibility.Collapsed;
        if (row.Visibility != vis)
        {
            row.Visibility = vis;
        }
    }

    // Reset the session cash/fill rows, their totals and the session drift watermarks to zero;
    // the lifetime column stays. The session widgets show "£0.00" at once ("-" where no lifetime
    // total is known yet) and the session restarts from this moment. The baselines take the
    // last lifetime totals so the next snapshot counts from here.
    private void OnClearSessionClick(object sender, RoutedEventArgs e)
    {
        _cashInBaseline = _lastCashInLife;          // null until a state this session → dash-only
        _cashOutBaseline = _lastCashOutLife;
        _tokensInBaseline = _lastTokensInLife;
        _tokensOutBaseline = _lastTokensOutLife;
        _refillsBaseline = _lastRefillsLife;
        _metersPainted = false;                     // show the cleared duals now, not at first traffic
        _meterDrift.ClearSession();                 // session drift cleared; the lifetime watermarks stay
        // The session streaks restart with the session figures.
        ClearLosingStreakRequested?.Invoke();
        // The caches are set to match the "0" text written below, so later streak values are
        // compared against what is on screen.
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;
        // Each session cell is zero when its lifetime total is known and null otherwise, which
        // FormatPounds renders as "£0.00" or "-".
        int? inS = _lastCashInLife == null ? null : 0;
        int? outS = _lastCashOutLife == null ? null : 0;
        int? tinS = _lastTokensInLife == null ? null : 0;
        int? toutS = _lastTokensOutLife == null ? null : 0;
        int? refS = _lastRefillsLife == null ? null : 0;
        int? takenSess = AuditMeterMath.TotalMoneyTaken(inS, tinS);
        int? paidSess = AuditMeterMath.TotalMoneyPaidOut(outS, toutS);
        CashInSessText.Text = FormatPounds(inS);
        CashOutSessText.Text = FormatPounds(outS);
        TokensInSessText.Text = FormatPounds(tinS);
        TokensOutSessText.Text = FormatPounds(toutS);
        RefillsSessText.Text = FormatPounds(refS);
        TotalTakenSessText.Text = FormatPounds(takenSess);
        TotalPaidSessText.Text = FormatPounds(paidSess);
        PnlSessText.Text = FormatPoundsSigned(AuditMeterMath.ProfitAndLoss(takenSess, paidSess));
        PercentSessText.Text = FormatPercent(paidSess, takenSess);
        // The three drift cells show a signed zero only when both session totals exist; otherwise
        // they show a dash, like the other unknown cells.
        DriftSessText.Text = takenSess == null || paidSess == null ? "-" : FormatPoundsSigned(0);
        MaxDriftSessText.Text = takenSess == null || paidSess == null ? "-" : FormatPoundsSigned(0);
        MinDriftSessText.Text = takenSess == null || paidSess == null ? "-" : FormatPoundsSigned(0);
        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";
    }

    // Empty the genuine cash-in tube cashbox: the host resets its record, and the cell
    // repaints as zero now rather than at the next state.
    private void OnEmptyCashboxClick(object sender, RoutedEventArgs e)
    {
        // The host is asked to reset its record first; the cell is then repainted here without
        // waiting for the next state.
        EmptyCashboxRequested?.Invoke();
        CashboxText.Text = FormatPence(0);           // repaint now, not at the next state
        _lastCashboxPence = 0;                       // a genuine 0 later must paint, not dash
    }

    // Restart the actual (live) session rows from the last live totals; nothing counted yet
    // becomes a zero base. The lifetime row and watermarks stay.
    private void OnClearLiveSessionClick(object sender, RoutedEventArgs e)
    {
        _wageredSessBasePence = _lastWageredPence < 0 ? 0 : _lastWageredPence;   // nothing counts yet
        _winningsSessBasePence = _lastWinningsPence < 0 ? 0 : _lastWinningsPence;
        _liveDrift.ClearSession();                       // session drift cleared; the lifetime watermarks stay
        _livePainted = false;  // repaint on the next traffic
        LiveWageredSessText.Text = FormatPence(0);
        LiveWinningsSessText.Text = FormatPence(0);
        LivePnlSessText.Text = FormatPence(0);
        // Zero P&L takes the neutral brush, the same one PnlBrush(0) would return.
        LivePnlSessText.Foreground = _pnlNeutral;
        // With nothing taken, FormatPercentLong returns "-", so the percentage cell shows a dash
        // rather than 0.0%.
        LivePercentSessText.Text = FormatPercentLong(0, 0);
        LiveDriftSessText.Text = FormatPence(0);
        LiveMaxDriftSessText.Text = FormatPence(0);
        LiveMinDriftSessText.Text = FormatPence(0);
    }

    // Clean slate on cabinet switch: session rows, transaction-meter baselines (the switched-to
    // cabinet must rebaseline on its own lifetimes), and every change-detection cache, so the next
    // snapshot paints the whole panel from scratch. Game totals are track-1 / session.
    // Lifetime-only cells (cashbox, recent cashboxes) are untouched.
    public void ResetTracking()
    {
        // Baselines and lifetime totals are both cleared, so the new cabinet captures its own
        // baselines from its first snapshot.
        _meterBaselinesSet = false;
        _metersPainted = false;     // next traffic lays the dual zeros, then paints
        _tokensInBaseline = _cashOutBaseline = _cashInBaseline = null;
        _refillsBaseline = _tokensOutBaseline = null;
        _lastTokensInLife = _lastCashOutLife = _lastCashInLife = null;
        _lastRefillsLife = _lastTokensOutLife = null;
        _meterDrift.ClearAll();
        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";
        EverLoseStreakText.Text = "0";
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;
        // The ever-longest streak is also zeroed here, unlike RelaunchTracking, which leaves it
        // alone.
        _longestLosingStreakEver = 0;
        _lastLongestLosingStreakEver = 0;
        // Aux-packet caches stamp with the repainting state packet's values
        _lastGamesPlayed = -1;
        _lastDip = 255;                             // drift gets its marker on the next state
        // The live anchors are marked as set, at zero, whereas RelaunchTracking clears this flag.
        _liveSeeded = true;
        _wageredSeedPence = _winningsSeedPence = 0;
        _wageredSessBasePence = _winningsSessBasePence = 0;
        // The last totals become 0 rather than -1, so a Session clear before any traffic still
        // uses a zero base.
        _lastWageredPence = _lastWinningsPence = 0;
        _livePainted = false;  // mirror ctor: fresh panel, pending first-traffic repaint
        _liveDip = 255;
        _liveDrift.ClearAll();
        // Each chained assignment writes the same zero text to both the lifetime and session
        // cells.
        LiveWageredLifeText.Text = LiveWageredSessText.Text = FormatPence(0);
        LiveWinningsLifeText.Text = LiveWinningsSessText.Text = FormatPence(0);
        LivePnlLifeText.Text = LivePnlSessText.Text = FormatPence(0);
        LivePnlSessText.Foreground = _pnlNeutral;
        LivePercentLifeText.Text = LivePercentSessText.Text = FormatPercentLong(0, 0);
        LiveDriftLifeText.Text = LiveDriftSessText.Text = FormatPence(0);
        LiveMaxDriftLifeText.Text = LiveMaxDriftSessText.Text = FormatPence(0);
        LiveMinDriftLifeText.Text = LiveMinDriftSessText.Text = FormatPence(0);
    }

    // Session tracking fields into the autosave snapshot: live anchors and session bases,
    // both drift watermark pairs, the meter baselines and the losing streaks.
    internal void CaptureTracking(SnapshotStats stats)
    {
        stats.LiveSeeded = _liveSeeded;
        stats.WageredSeedPence = _wageredSeedPence;
        stats.WinningsSeedPence = _winningsSeedPence;
        stats.WageredSessBasePence = _wageredSessBasePence;
        stats.WinningsSessBasePence = _winningsSessBasePence;
        stats.LiveMaxDriftLife = _liveDrift.MaxLife;
        stats.LiveMinDriftLife = _liveDrift.MinLife;
        stats.LiveMaxDriftSess = _liveDrift.MaxSess;
        stats.LiveMinDriftSess = _liveDrift.MinSess;
        stats.MeterBaselinesSet = _meterBaselinesSet;
        stats.CashInBaseline = _cashInBaseline;
        stats.CashOutBaseline = _cashOutBaseline;
        stats.TokensInBaseline = _tokensInBaseline;
        stats.TokensOutBaseline = _tokensOutBaseline;
        stats.RefillsBaseline = _refillsBaseline;
        // Meter drift watermarks are narrowed to int for the snapshot, and null stays null.
        stats.MaxDriftLife = _meterDrift.MaxLife is { } mdl ? (int)mdl : null;
        stats.MinDriftLife = _meterDrift.MinLife is { } ndl ? (int)ndl : null;
        stats.MaxDriftSess = _meterDrift.MaxSess is { } mds ? (int)mds : null;
        stats.MinDriftSess = _meterDrift.MinSess is { } nds ? (int)nds : null;
        // Math.Max turns the -1 sentinel left by InvalidateRepaintCaches into 0, so a sentinel is
        // never persisted as a streak.
        stats.LongestLosingStreak = Math.Max(0, _lastLongestLosingStreak);
        stats.CurrentLosingStreak = Math.Max(0, _lastCurrentLosingStreak);
        stats.LongestLosingStreakEver = _longestLosingStreakEver;
    }

    // Host persists these values per cabinet while kiosk gameplay is active. The cabinet state layer
    // owns watermark math; SnapshotStore only moves opaque numbers through MemoryStore.
    internal DriftWatermarkValues CaptureLifetimeDriftWatermarks() => new()
    {
        LiveMaxDriftLifePence = _liveDrift.MaxLife,
        LiveMinDriftLifePence = _liveDrift.MinLife,
        MaxDriftLifeTenP = _meterDrift.MaxLife is { } mdl ? (int)mdl : null,
        MinDriftLifeTenP = _meterDrift.MinLife is { } ndl ? (int)ndl : null,
        LongestLosingStreakEver = _longestLosingStreakEver
    };

    // Host calls this before the first live packet after a cabinet reattach. It restores the two
    // lifetime watermark pairs only; session watermarks stay zeroed until live traffic arrives.
    internal void SeedLifetimeDriftWatermarks(DriftWatermarkValues values)
    {
        _liveDrift.MaxLife = values.LiveMaxDriftLifePence;
        _liveDrift.MinLife = values.LiveMinDriftLifePence;
        // Only the lifetime watermarks are written here; the session watermarks of both trackers
        // keep their current values.
        _meterDrift.MaxLife = values.MaxDriftLifeTenP is { } mdl ? mdl : null;
        _meterDrift.MinLife = values.MinDriftLifeTenP is { } ndl ? ndl : null;
        // Taking the maximum means a seeded value never lowers a longer ever-streak already held,
        // and a missing value counts as 0.
        _longestLosingStreakEver = Math.Max(_longestLosingStreakEver,
            values.LongestLosingStreakEver ?? 0);
        LiveMaxDriftLifeText.Text = FormatPence(_liveDrift.MaxLife);
        LiveMinDriftLifeText.Text = FormatPence(_liveDrift.MinLife);
        MaxDriftLifeText.Text = FormatPoundsSigned(_meterDrift.MaxLife is { } mdlMeter ? (int)mdlMeter : null);
        MinDriftLifeText.Text = FormatPoundsSigned(_meterDrift.MinLife is { } ndlMeter ? (int)ndlMeter : null);
        EverLoseStreakText.Text = _longestLosingStreakEver.ToString("N0");
        // The cache is set to the value just painted, so an identical later value does not
        // repaint.
        _lastLongestLosingStreakEver = _longestLosingStreakEver;
    }

    // Restore from autosave (pages already restored by the host's ApplySnapshot/RunOnPages).
    // Live anchors, meter baselines and watermarks come back from the snapshot; the widgets
    // paint on first traffic.
    internal void RestoreTracking(SnapshotStats stats)
    {
        _liveSeeded = stats.LiveSeeded;
        _wageredSeedPence = stats.WageredSeedPence;
        _winningsSeedPence = stats.WinningsSeedPence;
        _wageredSessBasePence = stats.WageredSessBasePence;
        _winningsSessBasePence = stats.WinningsSessBasePence;
        _liveDrift.MaxLife = stats.LiveMaxDriftLife;
        _liveDrift.MinLife = stats.LiveMinDriftLife;
        _liveDrift.MaxSess = stats.LiveMaxDriftSess;
        _liveDrift.MinSess = stats.LiveMinDriftSess;
        _meterBaselinesSet = stats.MeterBaselinesSet;
        _cashInBaseline = stats.CashInBaseline;
        _cashOutBaseline = stats.CashOutBaseline;
        _tokensInBaseline = stats.TokensInBaseline;
        _tokensOutBaseline = stats.TokensOutBaseline;
        _refillsBaseline = stats.RefillsBaseline;
        _meterDrift.MaxLife = stats.MaxDriftLife is { } mdl ? mdl : null;
        _meterDrift.MinLife = stats.MinDriftLife is { } ndl ? ndl : null;
        _meterDrift.MaxSess = stats.MaxDriftSess is { } mds ? mds : null;
        _meterDrift.MinSess = stats.MinDriftSess is { } nds ? nds : null;
        // This must run before the streak caches are assigned below, because it sets them to -1;
        // reversing the order would wipe the restored streaks.
        InvalidateRepaintCaches();
        // The host receives the current streak first and the longest streak second.
        RestoreLosingStreakRequested?.Invoke(stats.CurrentLosingStreak, stats.LongestLosingStreak);
        LoseStreakText.Text = stats.LongestLosingStreak.ToString("N0");
        CurrentLoseStreakText.Text = stats.CurrentLosingStreak.ToString("N0");
        _lastLongestLosingStreak = stats.LongestLosingStreak;
        _lastCurrentLosingStreak = stats.CurrentLosingStreak;
        // When the snapshot has no ever-streak, the value already held and its text stay as they
        // are.
        if (stats.LongestLosingStreakEver is { } ever)
        {
            _longestLosingStreakEver = ever;
            EverLoseStreakText.Text = ever.ToString("N0");
            _lastLongestLosingStreakEver = ever;
        }
        // Drift widget text waits for the first state repaint
    }

    // Launch relaunch: the lifetime / All-game widgets carry their last-known figures on screen but
    // re-anchor from the first fresh report (Cashbox and Recent cashboxes, being lifetime-only, need
    // none). Kept distinct from ResetTracking, which blanks everything. Day/Session current-play
    // figures intentionally run normally during the reread; only lifetime (durable) figures wait.
    public void RelaunchTracking()
    {
        // The live seed flag is cleared and the anchors and bases are zeroed;
        // `_lastWageredPence`/`_lastWinningsPence` go to -1 through InvalidateRepaintCaches below.
        _liveSeeded = false;            // re-snapshot wager / winnings from the next state read
        _wageredSeedPence = _winningsSeedPence = 0;
        _wageredSessBasePence = _winningsSessBasePence = 0;
        // All four watermarks of both trackers are nulled, session and lifetime, so nothing from
        // before the relaunch carries over.
        _meterDrift.MaxLife = null;
        _meterDrift.MinLife = null;
        _liveDrift.MaxLife = null;
        _liveDrift.MinLife = null;
        _meterDrift.MinSess = null;
        _liveDrift.MaxSess = null;
        _liveDrift.MinSess = null;
        _meterBaselinesSet = false;                           // rebaseline money-taken / paid sigma on the next state snapshot
        _cashOutBaseline = _cashInBaseline = _tokensInBaseline =
            _refillsBaseline = _tokensOutBaseline = null;
        _meterDrift.MinSess = null;
        _meterDrift.MaxSess = null;
        // This also sets the streak caches to -1; the lines below then put them at 0 to match the
        // "0" text.
        InvalidateRepaintCaches();
        // The streak restore was the watermark owner; reset so the fresh readout counts up.
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;
        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";
    }

    // All repaint-change caches to the paint-forcing sentinel. Called after a state-change reset so
    // first-traffic repaints these widgets even when a restored state carries an identical value.
    private void InvalidateRepaintCaches()
    {
        // These four use -2, which differs from the -1 their fields start with.
        _lastOxoCreditPence = -2;
        _lastOxoWinPence = -2;
        _lastOxoBankPence = -2;
        _lastOxoBoxLink = -2;
        _lastGamesPlayed = -1;
        _lastCurrentLosingStreak = -1;
        _lastLongestLosingStreak = -1;
        _lastLongestLosingStreakEver = -1;
        _lastHopperLevelPence = -1;
        _lastTokenHopperLevelPence = -1;
        _lastCashboxPence = -1;
        _lastCoinDivertToCashbox = null;   // unknown: force the diverter's clear-on-known state to restore
        _lastCashInLife = _lastCashOutLife = _lastTokensInLife = null;
        _lastRefillsLife = _lastTokensOutLife = null;
        _metersPainted = false;     // first traffic on the restored cabinet repaints the duals
        _lastDip = 255;
        _lastWageredPence = _lastWinningsPence = -1;
        _livePainted = false;
        _liveDip = 255;
    }

    /// <summary>
    /// The result is true only when both values are known and the current value is below the
    /// baseline, for example 90 against 100; any null gives false.
    /// </summary>
    private static bool MeterDropped(int? current, int? baseline) =>
        current is { } c && baseline is { } b && c < b;

    private Brush PnlBrush(long value) =>
        value > 0 ? _pnlPositive : value < 0 ? _pnlNegative : _pnlNeutral;

    private static string FormatPounds(int tenPenceUnits)
    {
        // For example, 1234 ten-pence units is 12,340 pence, which renders as "£123.40". Signed
        // callers pass the absolute value and add the sign themselves.
        int pence = tenPenceUnits * 10;
        return "£" + (pence / 100).ToString("N0") + "." + (pence % 100).ToString("D2");
    }

    private static string FormatPounds(int? tenPenceUnits) =>
        tenPenceUnits is { } u ? FormatPounds(u) : "-";   // lifetime rows: unknown = dash, session rows pass 0

    // Signed variant: "-" prefixes before the £ (P&L gains/losses).
    private static string FormatPoundsSigned(int tenPenceUnits) =>
        (tenPenceUnits < 0 ? "-" : string.Empty) + FormatPounds(Math.Abs(tenPenceUnits));

    private static string FormatPoundsSigned(int? tenPenceUnits) =>
        tenPenceUnits is { } u ? FormatPoundsSigned(u) : "-";

    // Game actual cost: the stake when the cabinet reports a price; without one the wagered
    // figure in tens of pence stands in (tens of pence → pence).
    private static long WageredLaunchPence(CabinetSnapshot snapshot) =>
        snapshot.PricePence <= 0 ? snapshot.WageredTenP * 10L : snapshot.StakePence;

    /// <summary>
    /// For example, paid 930 and taken 1000 gives "93.0%"; taken 0 or less gives "-".
    /// </summary>
    private static string FormatPercentLong(long paid, long taken) =>
        taken > 0 ? (paid * 100.0 / taken).ToString("0.0") + "%" : "-";

    // The drift watermarks track the target gap in true pence; the configured percentage is
    // the host-owned setting threaded in with every repaint and watermark call.
    private static long DriftLong(long taken, long paid, int targetPercent) =>
        (long)Math.Round(taken * targetPercent / 100.0) - paid;

    private static string FormatPence(long pence)
    {
        string sign = pence < 0 ? "-" : string.Empty;
        long abs = Math.Abs(pence);
        return sign + "£" + (abs / 100).ToString("N0") + "." + (abs % 100).ToString("D2");
    }

    // Nullable variant: null (no units yet) renders "-" rather than "£0.00".
    private static string FormatPence(long? pence) =>
        pence is { } p ? FormatPence(p) : "-";

    /// <summary>
    /// A null percentage from AuditMeterMath renders as "-", and any other value is shown to one
    /// decimal place.
    /// </summary>
    private static string FormatPercent(int? outUnits, int? inUnits) =>
        AuditMeterMath.PercentagePaidOut(outUnits, inUnits) is { } pct ? $"{pct:0.0}%" : "-";

    private string FormatWinLineSymbols(ReelSymbol[]? symbols)
    {
        // Fewer than three symbols gives a dash, and only the first three are shown.
        if (symbols is null || symbols.Length < 3)
        {
            return "-";
        }

        return $"{SymbolName(symbols[0])} {SymbolName(symbols[1])} {SymbolName(symbols[2])}";
    }

    // Row glyph comes from the cabinet's symbol plan (its own font, arrangement metadata
    // first); the label fallback is what pointers and unfetched cabinets show.
    private string SymbolName(ReelSymbol symbol)
    {
        // A set symbol plan always wins; the fixed labels below are used only when no plan has
        // been assigned.
        if (Symbols is not null)
        {
            return Symbols.Glyph(symbol);
        }

        // Only three symbols have fallback labels, and any other symbol shows "?".
        return symbol switch
        {
            ReelSymbol.Bell => "BELL",
            ReelSymbol.Feature => "X",
            ReelSymbol.Seven => "7",
            _ => "?"
        };
    }
}
