/*
 * Builds a fruit machine cabinet on a canvas from a layout manifest and then redraws it from
 * emulator snapshots on every Tick. Building turns each layout element into a XAML control, and
 * any builder that needs live data adds closures to _pendingUpdaters, which BuildElement then
 * files under the element id. RenderSnapshot takes the newest snapshot, or reuses the previous
 * one, and smooths reel positions through the smoother and inertia. UpdateCabinet then pushes
 * positions to the reel views and runs every stored updater. Player buttons press and release
 * emulator buttons with a minimum hold. A composite transform inside the Viewbox provides zoom and
 * pan.
 */
using Dorroren.Core;
using Dorroren.Core.Render;
using Dorroren.Layout;
using Dorroren.WinUI.Audio;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI;

namespace Dorroren.WinUI.Controls;

public sealed partial class CabinetView : UserControl, IDisposable
{
    /// <summary>
    /// Fallback colours, used when an element's hex colour is absent or does not parse: text on
    /// labels and captions, lamp lit, and lamp unlit or hopper idle.
    /// </summary>
    private static readonly Color SecondaryText = Color.FromArgb(255, 168, 154, 120);
    private static readonly Color DefaultLampOn = Color.FromArgb(255, 0xF0, 0xB4, 0x29);
    private static readonly Color DefaultLampOff = Color.FromArgb(85, 58, 42, 15);

    /// <summary>Opacity applied to a lamp visual while its lamp level is dim (level 1).</summary>
    private const double DimGlowOpacity = 0.42;

    /// <summary>
    /// Deliberately oversized, because the sticker text sits in a Uniform Viewbox that scales it
    /// down to the sticker box; these sizes only set the proportion between the cost line and the
    /// play line.
    /// </summary>
    private const double StickerCostFontSize = 130.0;
    private const double StickerPlayFontSize = 105.0;

    /// <summary>
    /// Set once by the main constructor; the parameterless constructor leaves these null, so
    /// nothing that touches the host may run on an instance built that way.
    /// </summary>
    private readonly EmulatorHost _host;
    private readonly LayoutDocument _document;
    private readonly EditorSettings _settings;
    private readonly bool _isMultiNodeMaster;
    private readonly CabinetEffects _cabinetEffects;
    private readonly MachineSoundDirector _machineSoundDirector;
    private readonly MachineSoundPump _machineSoundPump;
    /// <summary>
    /// The smoother turns timestamped reel samples into per-frame positions, and the inertia then
    /// shapes those positions and supplies a velocity per reel; both keep state between ticks.
    /// </summary>
    private readonly ReelMotionSmoother _reelSmoother = new();
    private readonly ReelInertia _reelInertia = new(14.0);
    /// <summary>
    /// Reused every frame to avoid allocation; only reel indexes 0 to 2 get a position, and
    /// UpdateCabinet skips reel views whose index falls outside.
    /// </summary>
    private readonly double[] _renderPositions = new double[3];
    private readonly double[] _renderVelocities = new double[3];
    /// <summary>
    /// Keyed by element id; a later element with the same id overwrites the earlier entry, and the
    /// earlier control stays on the canvas without updates.
    /// </summary>
    private readonly Dictionary<string, (ReelView View, int Index)> _reelViewById = new();
    private readonly Dictionary<string, List<Action<CabinetSnapshot>>> _updatersById = new();
    /// <summary>
    /// Reference of the last snapshot fed to the smoother, so a snapshot returned twice is not
    /// sampled twice.
    /// </summary>
    private CabinetSnapshot? _lastSmootherSample;
    private CabinetSnapshot? _currSnapshot;
    /// <summary>
    /// Null until the win plan rows are built; they are rebuilt whenever the snapshot's DIP byte
    /// differs from it.
    /// </summary>
    private byte? _lastDipForWinPlan;
    /// <summary>
    /// Wall-clock microseconds of the previous render, for the per-frame delta; the flag marks
    /// whether one exists yet.
    /// </summary>
    private long _lastRenderWallUs;
    private bool _hasLastRenderWallUs;
    private WinPlanPanel? _winPlanPanel;
    private WinPlanArrangement _winPlanArrangement;
    private Brush _borderLitBrush = null!;
    private Brush _borderDimBrush = null!;

    /// <summary>
    /// Lamp bindings for win plan rows and their values, taken from the WinPlan stats element and
    /// passed to WinPlanPanel.BuildRows.
    /// </summary>
    private IReadOnlyList<LampBinding>? _winPlanRowLamps;
    private IReadOnlyList<LampBinding>? _winPlanValueLamps;

    /// <summary>
    /// Scratch state filled only while one element is being built: builders append updaters and
    /// BuildReel records its view, and BuildElement moves both into the dictionaries and clears
    /// them.
    /// </summary>
    private List<Action<CabinetSnapshot>>? _pendingUpdaters;
    private ReelView? _pendingReelView;
    /// <summary>
    /// Per button, the time the pointer went down and the time of the last pointer press or
    /// release; the second lets the Click handler ignore clicks that the pointer path already
    /// served.
    /// </summary>
    private readonly Dictionary<CabinetButton, DateTime> _pressStart = new();
    private readonly Dictionary<CabinetButton, DateTime> _pointerRecentAt = new();
    /// <summary>
    /// A press is always held at least this long before release, and a click arriving within the
    /// pair window of a pointer event is dropped.
    /// </summary>
    private const int MinPressHoldMs = 50;
    private const int PointerClickPairWindowMs = 500;
    /// <summary>
    /// Only one reel can be dragged at a time; the last Y is in the frame's own coordinates.
    /// </summary>
    private ReelView? _draggingReel;
    private double _lastReelDragY;
    public CabinetView(EmulatorHost host, LayoutDocument document, EditorSettings settings,
        bool isMultiNodeMaster, LayoutManifest? skinManifest = null)
    {
        // Effects and the sound director are created before BuildCabinetFrom because lamp builders
        // query _cabinetEffects; the sound pump is registered only after the cabinet is built.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _isMultiNodeMaster = isMultiNodeMaster;

        InitializeComponent();
        InitialiseZoom();
        _cabinetEffects = new CabinetEffects(() => _settings);
        _machineSoundDirector = new MachineSoundDirector(
            _host.MachineSounds, new MachineSoundBank(),
            _host.Cabinet, _host.SlideFromBankDisplay, _host.PayoutFromTubes);

        // Refused coins get a sound only at normal speed; in turbo the callback does nothing.
        _host.CoinRefused = () =>
        {
            if (!_host.EffectiveTurbo)
                _machineSoundDirector.NotifyCoinRefused();
        };

        // A skin manifest, when given, replaces the document's own manifest for building only;
        // _document still serves images, assets and the catalogue.
        BuildCabinetFrom(skinManifest ?? _document.Manifest);
        _machineSoundPump = new MachineSoundPump();
        _machineSoundPump.Register(_host, _machineSoundDirector);
    }

    /// <summary>Parameterless constructor for XAML. The host-dependent fields stay null and no
    /// cabinet is built.</summary>
    public CabinetView()
    {
        // The handlers are attached, but _host is null, so Start, Tick or any zoom step that
        // reaches the host would fail.
        InitializeComponent();
        InitialiseZoom();
        _host = null!;
        _document = null!;
        _settings = null!;
        _cabinetEffects = null!;
        _machineSoundDirector = null!;
        _machineSoundPump = null!;
    }

    internal EmulatorHost Host => _host;
    internal LayoutDocument Document => _document;
    internal Canvas CabinetCanvasElement => CabinetCanvas;

    /// <summary>When true the canvas background is rendered transparent so an outer backdrop
    /// shows through. The original canvas colour is preserved and
    /// restored when the flag flips back off.</summary>
    internal bool SuppressCanvasBackground
    {
        // Turning suppression on swaps in a transparent brush; turning it off restores
        // _canvasBackground, which may be null if no background was ever set.
        get => _suppressCanvasBackground;
        set
        {
            _suppressCanvasBackground = value;
            CabinetCanvas.Background = value
                ? new SolidColorBrush(Microsoft.UI.Colors.Transparent)
                : _canvasBackground;
        }
    }

    internal void SetCanvasBackground(Brush brush)
    {
        // The brush is always remembered, and it reaches the canvas only while suppression is off,
        // so a background set during suppression appears once it ends.
        _canvasBackground = brush;
        if (!_suppressCanvasBackground)
            CabinetCanvas.Background = brush;
    }

    internal Canvas GlowOverlayElement => GlowOverlay;
    internal Canvas EditOverlayElement => EditOverlay;
    internal Canvas PlayResizeOverlayElement => PlayResizeOverlay;

    /// <summary>
    /// Start runs the emulator; Tick must be called once per frame from the UI thread to redraw.
    /// </summary>
    public void Start() => _host.Start();

    public void Tick() => RenderSnapshot();

    // ------------------------------------------------------------------ build

    private void BuildCabinetFrom(LayoutManifest manifest)
    {
        // Element boxes are recomputed by PhotoAnchorGeometry from the document's image pixel
        // sizes before anything is placed, so every later step works with the derived geometry.
        manifest = manifest with { Elements = PhotoAnchorGeometry.DeriveBoxes(manifest.Elements,
            path => _document.PixelSize(path)) };
        // The border brushes are read before any element is built, because caption lamps use
        // _borderDimBrush when they are created.
        var rd = Application.Current.Resources;
        _borderLitBrush = (Brush)rd["LampBorderLit"];
        _borderDimBrush = (Brush)rd["LampBorderDim"];

        // The glow overlay takes the canvas size; the edit and resize overlays get no size here.
        CabinetCanvas.Width = manifest.CanvasWidth;
        CabinetCanvas.Height = manifest.CanvasHeight;
        GlowOverlay.Width = manifest.CanvasWidth;
        GlowOverlay.Height = manifest.CanvasHeight;
        _spriteAssetScale = _document.AssetScale(manifest);
        SetCanvasBackground(HexColor.Brush(manifest.BackgroundColour,
            Color.FromArgb(255, 0x15, 0x11, 0x0b)));
        // Must run before the element loop: BuildStatsPanel and ApplyWinPlanGeometry read
        // _winPlanArrangement.
        ComputeWinPlanLayout();

        foreach (var element in manifest.Elements)
            BuildElement(element);

        // Added after every element so the glass sits above them in the canvas child order.
        AddGlassOverlay(manifest);

        // The feature overlay may report a content top that lies above the element boxes, and it
        // is passed on so the fit does not crop it.
        double? cabinetContentTop = OsrFeatureOverlay.Add(CabinetCanvas, _updatersById, _host, manifest);
        FitToContentBounds(manifest, cabinetContentTop);

        // Done after the build so inertia matches the reel band's steps per symbol and whether
        // reels decode multiple steps or land crisply.
        _reelInertia.ConfigureForSymbolPitch(
            _host.ReelBands.StepsPerSymbol,
            _host.ReelMultiStepDecode || _host.ReelCrispLanding);
    }

    internal void FitToContentBounds(
        LayoutManifest manifest,
        double? contentTopOverride = null)
    {
        // With a master node, or with no elements, the whole canvas is shown; otherwise only the
        // bounding box of the elements.
        bool hasMasterNode = manifest.Nodes.Any(n => n.Role == NodeRole.Master);
        double offsetX, offsetY, contentRight, contentBottom;
        if (manifest.Elements.Count == 0 || hasMasterNode)
        {
            offsetX = 0;
            offsetY = 0;
            contentRight = manifest.CanvasWidth;
            contentBottom = manifest.CanvasHeight;
        }
        else
        {
            // Example: elements spanning x 50 to 950 and y 20 to 700 give offsets 50 and 20, a
            // ContentRoot of 900 by 680, and a translate of -50, -20.
            var minX = double.MaxValue; var minY = double.MaxValue;
            var maxX = double.MinValue; var maxY = double.MinValue;
            foreach (var e in manifest.Elements)
            {
                minX = Math.Min(minX, e.X);
                minY = Math.Min(minY, e.Y);
                maxX = Math.Max(maxX, e.X + e.Width);
                maxY = Math.Max(maxY, e.Y + e.Height);
            }

            offsetX = minX;
            offsetY = minY;
            contentRight = maxX;
            contentBottom = maxY;
        }

        // Taking the minimum only ever raises the visible top; an override below the element top
        // leaves the offset unchanged.
        if (contentTopOverride.HasValue)
            offsetY = Math.Min(offsetY, contentTopOverride.Value);

        ContentRoot.Width = contentRight - offsetX;
        ContentRoot.Height = contentBottom - offsetY;
        // The same translate, or none when both offsets are zero, goes to all four canvases, so
        // overlays drawn in canvas coordinates stay lined up with the cabinet.
        Transform? offset = offsetX != 0 || offsetY != 0
            ? new TranslateTransform { X = -offsetX, Y = -offsetY }
            : null;
        CabinetCanvas.RenderTransform = offset;
        GlowOverlay.RenderTransform = offset;
        EditOverlay.RenderTransform = offset;
        PlayResizeOverlay.RenderTransform = offset;

    }

    private void BuildElement(LayoutElement element)
    {
        // A fresh list is opened for each element; builders that add nothing still leave an empty
        // list under the element id.
        _pendingUpdaters = [];
        _pendingReelView = null;

        FrameworkElement? control = CreateControl(element);
        // Unknown element types, and builders that return null, add nothing to the canvas and
        // register no updaters.
        if (control is null)
        {
            _pendingUpdaters = null;
            return;
        }

        Place(control, element);

        if (element is StatsPanelElement { Kind: StatsPanelKind.WinPlan })
            ApplyWinPlanGeometry(control);

        // Reels are only mapped when BuildReel ran and set _pendingReelView, which pairs the view
        // with its reel index for UpdateCabinet.
        _updatersById[element.Id] = _pendingUpdaters!;
        if (element is ReelElement re && _pendingReelView is not null)
            _reelViewById[element.Id] = (_pendingReelView, re.ReelIndex);

        _pendingUpdaters = null;
        _pendingReelView = null;
    }

    /// <summary>
    /// Element types with no case here, such as glass overlay elements, produce no control; the
    /// glass is handled separately by AddGlassOverlay.
    /// </summary>
    private FrameworkElement? CreateControl(LayoutElement element) => element switch
    {
        BackgroundElement b => BuildImage(b.Image, b.Fit),
        StaticImageElement s => BuildImage(s.Image, s.Fit),
        TextLabelElement t => BuildLabel(t),
        PriceOfPlayElement p => BuildPriceOfPlay(p),
        ReelElement r => BuildReel(r),
        ButtonElement b => BuildButton(b),
        SegmentDisplayElement s => BuildSegmentDisplay(s),
        LampElement l => BuildLamp(l),
        HopperIndicatorElement h => BuildHopper(h),
        PayoutChuteElement pc => BuildPayoutChute(pc),
        StatsPanelElement sp => BuildStatsPanel(sp),
        _ => null,
    };

    /// <summary>
    /// Size and position come straight from the element box in canvas units; controls are appended,
    /// so later elements draw above earlier ones.
    /// </summary>
    private void Place(FrameworkElement view, LayoutElement element)
    {
        view.Width = element.Width;
        view.Height = element.Height;

        // Only buttons, reels and the payout chute take pointer input. Everything else stays hit-transparent.
        view.IsHitTestVisible = element is ButtonElement or ReelElement or PayoutChuteElement;

        Canvas.SetLeft(view, element.X);
        Canvas.SetTop(view, element.Y);
        CabinetCanvas.Children.Add(view);
    }

    /// <summary>A stacked win plan sizes its height to its content.</summary>
    private void ApplyWinPlanGeometry(FrameworkElement view)
    {
        // NaN height lets the stacked panel size itself to its rows; the other arrangements keep
        // the layout's height.
        if (_winPlanArrangement == WinPlanArrangement.Stack)
            view.Height = double.NaN;
    }

    /// <summary>
    /// Order matters: the multi-node master always stacks, the two Oxo modes always use a pyramid,
    /// and otherwise the count of winning symbols decides: 3 gives a pyramid, 4 a grid, and any
    /// other count a stack.
    /// </summary>
    private void ComputeWinPlanLayout()
    {
        if (_isMultiNodeMaster)
        {
            _winPlanArrangement = WinPlanArrangement.Stack;
            return;
        }

        if (_host.IsOxoCommunityStation || _host.IsOxoPatternGame)
        {
            _winPlanArrangement = WinPlanArrangement.Pyramid;
            return;
        }

        int winningCount = _host.Symbols.DefinedSymbols.Count(_host.Symbols.IsWinning);
        _winPlanArrangement = winningCount switch
        {
            3 => WinPlanArrangement.Pyramid,
            4 => WinPlanArrangement.Grid,
            _ => WinPlanArrangement.Stack,
        };
    }

    // ---------------------------------------------------------- glass overlay

    private int _glassGen;

    private void AddGlassOverlay(LayoutManifest manifest)
    {
        // The generation is bumped before anything else, so a photo detection still running from
        // an earlier call sees a stale generation and discards its result.
        var gen = ++_glassGen;
        RemoveGlassOverlay();
        if (!_settings.GlassReflection) return;

        var glassEl  = manifest.Elements.OfType<GlassOverlayElement>().FirstOrDefault();
        // Example: GlassIntensity 60 and element opacity 0.5 give 0.3; with no glass element the
        // opacity factor is 1.0.
        double intensity = (_settings.GlassIntensity / 100.0) * (glassEl?.Opacity ?? 1.0);

        // 1. Explicit image overlay
        if (glassEl?.Image is { } imgPath)
        {
            // An explicit image overlay uses the element's opacity alone, not the settings
            // intensity.
            InsertGlassOverlay(GlassOverlayBuilder.BuildImageOverlay(
                _document.Image(imgPath), manifest.CanvasWidth, manifest.CanvasHeight, glassEl.Opacity));
            return;
        }

        // 2. Photo glass: detect the glass area, falling back to the legacy gloss
        var photoBg = GlassOverlayBuilder.PhotoBackground(manifest);
        if (photoBg is not null && _document.Assets.TryGetValue(photoBg.Image, out var photoBytes))
        {
            // Detection may already be finished, in which case the overlay is applied at once;
            // otherwise the result is applied later on the UI thread by AwaitPhotoGlassAsync.
            var detect = GlassOverlayBuilder.DetectAsync(photoBytes);
            if (detect.IsCompletedSuccessfully)
            {
                ApplyPhotoOrLegacyGlass(detect.Result, photoBg, manifest, intensity);
            }
            else
            {
                _ = AwaitPhotoGlassAsync(detect, gen, photoBg, manifest, intensity);
            }
            return;
        }

        // Reached when there is no photo background or its bytes are not among the document
        // assets.
        InsertLegacyGloss(manifest, intensity);
    }

    private void ApplyPhotoOrLegacyGlass(
        GlassOverlayBuilder.Detection detection,
        BackgroundElement background,
        LayoutManifest manifest,
        double intensity)
    {
        // A null photo overlay means detection found nothing usable, and the plain gloss is shown
        // instead.
        var overlay = GlassOverlayBuilder.BuildPhotoOverlay(detection, background, intensity);
        if (overlay is not null)
            InsertGlassOverlay(overlay);
        else
            InsertLegacyGloss(manifest, intensity);
    }

    private async Task AwaitPhotoGlassAsync(
        Task<GlassOverlayBuilder.Detection> detect,
        int gen,
        BackgroundElement background,
        LayoutManifest manifest,
        double intensity)
    {
        GlassOverlayBuilder.Detection detection;
        // A failed detection still shows the legacy gloss, but only if this call is still the
        // newest and reflections are still on.
        try { detection = await detect; }
        catch
        {
            if (gen == _glassGen && _settings.GlassReflection)
                InsertLegacyGloss(manifest, intensity);
            return;
        }

        if (gen != _glassGen || !_settings.GlassReflection)
            return;

        // Any overlay inserted since the call began is removed first, so only one glass overlay is
        // ever tracked.
        RemoveGlassOverlay();
        ApplyPhotoOrLegacyGlass(detection, background, manifest, intensity);
    }

    private void InsertLegacyGloss(LayoutManifest manifest, double intensity)
    {
        var gloss = GlassOverlayBuilder.BuildLegacyGloss(
            manifest.CanvasWidth, manifest.CanvasHeight, intensity, out _);
        InsertGlassOverlay(gloss);
    }

    private void InsertGlassOverlay(UIElement overlay)
    {
        // The glass must not take hits, or it would cover the reels, buttons and chute beneath it.
        overlay.IsHitTestVisible = false;
        Canvas.SetLeft(overlay, 0);
        Canvas.SetTop(overlay, 0);
        // Only the newest overlay is remembered; RemoveGlassOverlay can take away only this one.
        _glassOverlay = overlay;
        CabinetCanvas.Children.Add(overlay);
    }

    private void RemoveGlassOverlay()
    {
        if (_glassOverlay is not null)
        {
            CabinetCanvas.Children.Remove(_glassOverlay);
            _glassOverlay = null;
        }
    }

    private UIElement? _glassOverlay;

    /// <summary>
    /// Static images never take pointer input; Place overrides hit testing in any case.
    /// </summary>
    private Image BuildImage(string path, ImageFit fit) => new()
    {
        Source = _document.Image(path),
        Stretch = CabinetRenderHelpers.ToStretch(fit),
        IsHitTestVisible = false,
    };

    private TextBlock BuildLabel(TextLabelElement label)
    {
        var block = new TextBlock
        {
            Text = label.Text,
            FontSize = label.FontSize,
            FontWeight = label.Bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = HexColor.Brush(label.Colour, SecondaryText),
            TextAlignment = label.Align switch
            {
                TextAlign.Left => Microsoft.UI.Xaml.TextAlignment.Left,
                TextAlign.Right => Microsoft.UI.Xaml.TextAlignment.Right,
                _ => Microsoft.UI.Xaml.TextAlignment.Center,
            },
            // Vertical centring only; horizontal follows Align.
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An empty font family keeps the TextBlock's default font.
        if (!string.IsNullOrEmpty(label.FontFamily))
            block.FontFamily = new FontFamily(label.FontFamily);
        return block;
    }

    private FrameworkElement? BuildPriceOfPlay(PriceOfPlayElement element) =>
        element.Style == PriceOfPlayStyle.MachineSticker
            ? BuildPriceSticker(element)
            : BuildPriceCaption(element);

    private TextBlock BuildPriceCaption(PriceOfPlayElement element)
    {
        var block = new TextBlock
        {
            FontSize = element.FontSize,
            FontWeight = element.Bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = HexColor.Brush(element.Colour, SecondaryText),
            TextAlignment = element.Align switch
            {
                TextAlign.Left => Microsoft.UI.Xaml.TextAlignment.Left,
                TextAlign.Right => Microsoft.UI.Xaml.TextAlignment.Right,
                _ => Microsoft.UI.Xaml.TextAlignment.Center,
            },
            // Vertical centring only; horizontal follows Align.
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (!string.IsNullOrEmpty(element.FontFamily))
            block.FontFamily = new FontFamily(element.FontFamily);

        // When the DIP switches do not set the economics, the layout's format is ignored and the
        // fixed "{0} play" is used.
        string format = _host.DipsControlEconomics ? element.Format : "{0} play";
        DipPlan plan = _host.DipPlan;
        DipSwitches switches = _host.SnapshotDipSwitches();
        // Filled once from the current DIP switches so the caption has text before the first tick.
        block.Text = FormatPriceOfPlay(
            format,
            plan.Cost(switches),
            plan.Percent(switches));

        // Rebuilt from the snapshot's DIP byte and the plan active at that moment, because the
        // plan itself can be swapped.
        WireDipCost(snapshot =>
        {
            var dip = new DipSwitches();
            dip.LoadByte(snapshot.DipSwitches);

            DipPlan currentPlan = _host.DipPlan;
            block.Text = FormatPriceOfPlay(
                format,
                currentPlan.Cost(dip),
                currentPlan.Percent(dip));
        });

        return block;
    }

    private Border BuildPriceSticker(PriceOfPlayElement element)
    {
        var textBrush = HexColor.Brush(element.StickerTextColour, Color.FromArgb(255, 0xFF, 0xFF, 0xFF));
        var costLine = StickerLine(StickerCostFontSize, textBrush);
        var playLine = StickerLine(StickerPlayFontSize, textBrush);
        playLine.Text = element.PlayLabel;

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(costLine);
        stack.Children.Add(playLine);

        var box = new Border
        {
            Background = HexColor.Brush(element.StickerFill, Color.FromArgb(255, 0xCC, 0x00, 0x00)),
            BorderBrush = HexColor.Brush(element.BorderColour, Color.FromArgb(255, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new(element.BorderThickness),
            CornerRadius = new(0),
        };
        // The Viewbox shrinks the large sticker fonts to fit inside the border, less a 2-unit
        // margin.
        box.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Margin = new(2),
            Child = stack,
        };

        // Refresh the cost when the DIP switches or the active plan change.
        DipPlan plan = _host.DipPlan;
        costLine.Text = plan.Cost(_host.SnapshotDipSwitches());
        WireDipCost(snapshot =>
        {
            var dip = new DipSwitches();
            dip.LoadByte(snapshot.DipSwitches);
            costLine.Text = _host.DipPlan.Cost(dip);
        });

        return box;
    }

    /// <summary>
    /// LineHeight equal to the font size with BlockLineHeight stacks the two sticker lines tightly,
    /// without the font's extra leading.
    /// </summary>
    private static TextBlock StickerLine(double fontSize, Brush foreground) => new()
    {
        FontSize = fontSize,
        FontFamily = new FontFamily("Impact, Arial Black"),
        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
        Foreground = foreground,
        TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
        LineHeight = fontSize,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
    };

    /// Wires up a "refresh the price text when the DIP byte changes" callback that fires
    /// on snapshots whose DipSwitches byte differs from the last one the closure saw. Used by
    /// BuildPriceCaption/BuildPriceSticker. Also refreshes when the active plan swaps.
    private void WireDipCost(Action<CabinetSnapshot> onDipChanged)
    {
        // Starting from 255 and a null plan, the first snapshot normally triggers a refresh;
        // afterwards the callback runs only when the DIP byte or the plan instance changes.
        var lastDip = (byte)255;
        DipPlan? lastPlan = null;
        _pendingUpdaters!.Add(snapshot =>
        {
            DipPlan plan = _host.DipPlan;
            if (snapshot.DipSwitches == lastDip && ReferenceEquals(plan, lastPlan))
                return;
            lastDip = snapshot.DipSwitches;
            lastPlan = plan;
            onDipChanged(snapshot);
        });
    }

    /// <summary>
    /// Plain text replacement, not string.Format: example format "{0} play, {1}%" with cost "20p"
    /// and percent 78 gives "20p play, 78%"; other braces are left as they are.
    /// </summary>
    private static string FormatPriceOfPlay(string format, string cost, int percent) =>
        format.Replace("{0}", cost)
            .Replace("{1}", percent.ToString());

    private Border BuildReel(ReelElement reel)
    {
        // The settings are passed as a getter, so the reel sees later changes to them without
        // being rebuilt.
        var view = new ReelView(
            _document,
            _host.ReelBands,
            reel.ReelIndex,
            reel.Width,
            reel.Height,
            reel.SymbolsInView,
            ToStretch(reel.SymbolFit),
            () => _settings)
        { SymbolOffset = reel.SymbolOffset };

        // Recorded so BuildElement can map the element id to this view; row backlight updaters
        // join the same pending list.
        _pendingReelView = view;
        ReelView.WireRowBacklights(reel, view, _pendingUpdaters!);

        var frame = new Border
        {
            Style = (Style)Application.Current.Resources["ReelFrameStyle"],
            Child = view.Canvas,
        };

        // Losing capture ends a drag just as a release does, so a drag never stays open after an
        // interrupted gesture.
        frame.PointerPressed += (_, e) => OnReelPointerPressed(view, frame, e);
        frame.PointerMoved += (_, e) => OnReelPointerMoved(frame, e);
        frame.PointerReleased += (_, e) => OnReelPointerReleased(frame, e);
        frame.PointerCaptureLost += (_, e) => OnReelPointerReleased(frame, e);
        return frame;
    }

    private static Stretch ToStretch(ReelSymbolFit fit) => fit switch
    {
        ReelSymbolFit.Fill => Stretch.Fill,
        ReelSymbolFit.UniformFill => Stretch.UniformToFill,
        ReelSymbolFit.None => Stretch.None,
        _ => Stretch.Uniform,
    };

    private void OnReelPointerPressed(ReelView view, Border frame, PointerRoutedEventArgs e)
    {
        // Reels that refuse dragging leave the event unhandled, so it can still bubble to the zoom
        // and pan handlers.
        if (!view.CanDrag)
            return;

        _draggingReel = view;
        _lastReelDragY = e.GetCurrentPoint(frame).Position.Y;
        view.BeginDrag();
        frame.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnReelPointerMoved(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null)
            return;

        var pos = e.GetCurrentPoint(frame).Position.Y;
        // Each move sends only the vertical change since the previous move; example: moving from y
        // 100 to 112 drags by 12.
        _draggingReel.DragBy(pos - _lastReelDragY);
        _lastReelDragY = pos;
        e.Handled = true;
    }

    private void OnReelPointerReleased(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null)
            return;

        // EndDrag runs before capture is released; releasing capture can raise PointerCaptureLost,
        // which then finds no drag in progress and returns.
        _draggingReel.EndDrag();
        _draggingReel = null;
        frame.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// The Help button maps to the Cancel lamp, and Cash to Collect; any other button has no lamp.
    /// </summary>
    private LampAddress? MapLampFor(CabinetButton button) => button switch
    {
        CabinetButton.Hold1 => _host.Lamps.Hold1,
        CabinetButton.Hold2 => _host.Lamps.Hold2,
        CabinetButton.Hold3 => _host.Lamps.Hold3,
        CabinetButton.Cash => _host.Lamps.Collect,
        CabinetButton.Help => _host.Lamps.Cancel,
        CabinetButton.Start => _host.Lamps.Start,
        CabinetButton.Auto => _host.Lamps.Auto,
        _ => null,
    };

    private static UIElement BuildButtonContent(ButtonElement element, string? coinFallback = null)
    {
        // The caption falls back to the coin label and then to an empty string; with no
        // sub-caption a single 14 pt line is used, otherwise two smaller lines.
        var top = element.Caption ?? coinFallback ?? string.Empty;

        if (string.IsNullOrEmpty(element.SubCaption))
        {
            return new TextBlock
            {
                Text = top,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
        }

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = top,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        stack.Children.Add(new TextBlock
        {
            Text = element.SubCaption,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
            FontSize = 11,
            Opacity = 0.85,
        });
        return stack;
    }

    private string CoinLabel(CoinDenomination denomination)
    {
        // The first catalogue coin with a matching denomination wins; without one a generated
        // label is used.
        var coin = _document.Catalogue.Coins.FirstOrDefault(c => c.Denomination == denomination);
        return coin?.DisplayName ?? CoinDisplayLabel(denomination);
    }

    /// <summary>Fallback when the catalogue has no coin entry for the denomination.</summary>
    private static string CoinDisplayLabel(CoinDenomination denomination)
    {
        if (denomination == CoinDenomination.GbpPound) return "£1";
        return CoinDenominations.Label(denomination);
    }

    /// <summary>Glow strength for segment digits: 0 when visual effects are off or segment glow
    /// is disabled, otherwise the configured intensity.</summary>
    private int SegmentGlowStrength()
    {
        // Read once when a display is built, so later changes to the setting do not reach existing
        // digits.
        if (_settings.VisualEffectsQuality == VisualEffectsQuality.Off || !_settings.SegmentGlow)
            return 0;
        return _settings.SegmentGlowIntensity;
    }

    private Border BuildLedDisplay(
        int channel,
        int digits,
        bool reverseDigits,
        int decimalDigit,
        SegmentLedStyle style,
        string? backgroundColour,
        string? litColour,
        string? unlitColour,
        int digitOffset = 0)
    {
        var glow = SegmentGlowStrength();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, };
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = panel,
        };
        var background = new Border
        {
            Background = HexColor.Brush(backgroundColour, Color.FromArgb(0xFF, 0, 0, 0)),
            Child = viewbox,
        };

        // At least one digit is always shown, even if the layout asks for zero or fewer.
        digits = Math.Max(1, digits);
        byte[]? last = null;
        var current = new byte[digits];
        var built = false;
        _pendingUpdaters!.Add(snapshot =>
        {
            // The channel picks which snapshot array feeds the digits: 81 reads AlphaDigits, 15
            // reads Strobes, and every other channel reads Columns; digits whose source index is
            // out of range read as 0.
            var data = channel == 81
                ? snapshot.AlphaDigits
                : channel == 15
                    ? snapshot.Strobes
                    : snapshot.Columns;
            for (var i = 0; i < digits; i++)
            {
                var source = digitOffset + i;
                current[i] = source >= 0 && source < data.Length ? data[source] : (byte)0;
            }

            // The comparison is against a copy of the previous bytes, because current is
            // overwritten in place each frame; since last starts null, the first snapshot always
            // gets through.
            if (ByteArrayEquals(current, last)) return;
            last = (byte[])current.Clone();

            // The digit views are created lazily on the first snapshot, so the panel is empty
            // until then; later frames update these children in place by index.
            if (!built)
            {
                for (var i = 0; i < digits; i++)
                {
                    // With reverseDigits, child 0 shows the last source byte: with 4 digits,
                    // children 0 to 3 show bytes 3, 2, 1, 0 (after the offset).
                    byte digitValue = current[reverseDigits ? digits - 1 - i : i];
                    var digitIndex = i + 1;
                    // decimalDigit counts children from 1, so 0 never shows a decimal point;
                    // example: 2 puts it on the second child from the left.
                    var showDecimal = digitIndex == decimalDigit;
                    panel.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(
                        digitValue, showDecimal, style, litColour, unlitColour, glow)));
                }

                built = true;
                return;
            }

            for (var i = 0; i < digits; i++)
            {
                byte digitValue = current[reverseDigits ? digits - 1 - i : i];
                var digitIndex = i + 1;
                var showDecimal = digitIndex == decimalDigit;
                SegmentDigitView.Update(panel.Children[i], SegmentDigitViewModel.From(
                    digitValue, showDecimal, style, litColour, unlitColour, glow));
            }
        });

        return background;
    }

    private Border BuildSegmentDisplay(SegmentDisplayElement element)
    {
        // Channel 80 is drawn as decoded text by the starburst renderer, which adds its own
        // updaters to the pending list.
        if (element.Channel == 80)
            return BuildOxoDecodedDisplay(element);

        var panel = BuildLedDisplay(
            element.Channel,
            element.Digits,
            element.ReverseDigits,
            element.DecimalDigit,
            element.Style,
            element.BackgroundColour,
            element.LitColour,
            element.UnlitColour,
            element.DigitOffset);

        if (element.Bezel)
            panel.Style = (Style)Application.Current.Resources["LedPanelStyle"];

        return panel;
    }

    /// <summary>Decoded text display (channel 80), drawn by the starburst renderer.</summary>
    private Border BuildOxoDecodedDisplay(SegmentDisplayElement element) =>
        StarburstDisplayRenderer.Build(element, _pendingUpdaters!);

    private FrameworkElement? BuildLamp(LampElement element)
    {
        // Lit colour resolves from OnColour, then the catalogue default for the lamp's port and
        // bit, then amber; the bloom radius defaults to 14, and 0 turns the glow off.
        var onBrush = HexColor.Brush(element.OnColour ?? CatalogueColour(element.Lamp), DefaultLampOn);
        var offBrush = HexColor.Brush(element.OffColour, DefaultLampOff);
        var bloom = element.BloomRadius ?? 14;
        var onImage = _document.Image(element.OnImage);
        // Three visuals in order of preference: image lamps when an on image exists, caption boxes
        // when there is a caption, and otherwise a filled ellipse.
        if (onImage is not null)
        {
            var offImage = _document.Image(element.OffImage);
            var image = new Image
            {
                Stretch = Stretch.Fill,
                Source = offImage,
            };

            CabinetEffects.GlowHandle? glow = null;
            FrameworkElement host = image;
            // The glow wraps the visual, so the wrapper, not the image, is returned and placed on
            // the canvas.
            if (bloom > 0 && _cabinetEffects.IsLampBloomEnabled)
            {
                host = CabinetEffects.WrapWithGlow(image, out var ring);
                glow = _cabinetEffects.AttachLampGlow(host, ring, image, LampGlowColour(element), bloom, element.HaloOpacity ?? 0.85);
            }

            var p = element.Lamp.Port;
            var m = element.Lamp.Mask;
            // -1 forces the first snapshot to apply a state, whatever level it reports.
            var lastLevel = -1;
            _pendingUpdaters!.Add(snapshot =>
            {
                int level = CabinetRenderHelpers.LampLevel(snapshot, p, m);
                if (lastLevel == level)
                    return;
                lastLevel = level;

                // Any level of 1 or more counts as lit; level 1 is drawn at reduced opacity to
                // look dim, while off and full levels use full opacity.
                bool isLit = level >= 1;

                // An unlit image lamp shows the off image, which may be null, leaving only the
                // glow wrapper.
                image.Source = isLit ? onImage : offImage;
                image.Opacity = level == 1 ? DimGlowOpacity : 1.0;
                glow?.SetLit(isLit);
            });
            return host;
        }

        if (!string.IsNullOrEmpty(element.Caption))
        {
            var captionBackground = new SolidColorBrush(Color.FromArgb(0x99, 0x1A, 0x12, 0x08));
            var text = new TextBlock
            {
                Text = element.Caption,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 12,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = offBrush,
            };

            // The border brush flips between the lit and dim resource brushes as the lamp changes;
            // the text starts in the off colour.
            var box = new Border
            {
                CornerRadius = new(4),
                BorderThickness = new(1),
                BorderBrush = _borderDimBrush,
                Background = captionBackground,
                Padding = new(2),
                Child = text,
            };

            CabinetEffects.GlowHandle? glow = null;
            FrameworkElement host = box;
            if (bloom > 0 && _cabinetEffects.IsLampBloomEnabled)
            {
                host = CabinetEffects.WrapWithGlow(box, out var ring);
                glow = _cabinetEffects.AttachLampGlow(host, ring, text, LampGlowColour(element), bloom, element.HaloOpacity ?? 0.85);
            }

            var p = element.Lamp.Port;
            var m = element.Lamp.Mask;
            var lastCaptionLevel = -1;
            _pendingUpdaters!.Add(snapshot =>
            {
                int level = CabinetRenderHelpers.LampLevel(snapshot, p, m);
                if (lastCaptionLevel == level)
                    return;
                lastCaptionLevel = level;

                bool isLit = level >= 1;

                text.Foreground = isLit ? onBrush : offBrush;
                box.BorderBrush = isLit ? _borderLitBrush : _borderDimBrush;
                box.Opacity = level == 1 ? DimGlowOpacity : 1.0;
                glow?.SetLit(isLit);
            });
            return host;
        }


        // Fallback visual: an ellipse filled with the off or on brush, with the same dimming rule
        // as the other two lamp forms.
        var ellipse = new Ellipse { Fill = offBrush };
        CabinetEffects.GlowHandle? ellipseGlow = null;
        FrameworkElement resultVisual = ellipse;
        if (bloom > 0 && _cabinetEffects.IsLampBloomEnabled)
        {
            resultVisual = CabinetEffects.WrapWithGlow(ellipse, out var ellipseRing);
            ellipseGlow = _cabinetEffects.AttachLampGlow(resultVisual, ellipseRing, ellipse, LampGlowColour(element), bloom, element.HaloOpacity ?? 0.85);
        }
        var port = element.Lamp.Port;
        var mask = element.Lamp.Mask;
        var lastEllipseLevel = -1;
        _pendingUpdaters!.Add(snapshot =>
        {
            int level = CabinetRenderHelpers.LampLevel(snapshot, port, mask);
            if (lastEllipseLevel == level)
                return;
            lastEllipseLevel = level;

            bool isLit = level >= 1;

            ellipse.Fill = isLit ? onBrush : offBrush;
            ellipse.Opacity = level == 1 ? DimGlowOpacity : 1.0;
            ellipseGlow?.SetLit(isLit);
        });
        return resultVisual;
    }

    private FrameworkElement? BuildHopper(HopperIndicatorElement element)
    {
        var activeBrush = HexColor.Brush(element.ActiveColour,
            Color.FromArgb(255, 0x40, 0xD8, 0x6F));
        var idleBrush = HexColor.Brush(element.IdleColour, DefaultLampOff);
        var ellipse = new Ellipse { Fill = idleBrush };

        // null forces the first snapshot to set the fill; after that the brush changes only when
        // the motor state flips.
        bool? lastMotorOn = null;
        _pendingUpdaters!.Add(snapshot =>
        {
            if (lastMotorOn == snapshot.HopperMotorOn)
                return;
            lastMotorOn = snapshot.HopperMotorOn;
            ellipse.Fill = snapshot.HopperMotorOn ? activeBrush : idleBrush;
        });

        return ellipse;
    }

    private FrameworkElement BuildPayoutChute(PayoutChuteElement element)
    {
        var chute = new PayoutChuteView(element);
        _pendingUpdaters!.Add(chute.OnSnapshot);
        return chute;
    }

    private FrameworkElement? BuildStatsPanel(StatsPanelElement element)
    {
        switch (element.Kind)
        {
            // Only one win plan is tracked; a second WinPlan element replaces the field, and the
            // first panel no longer updates. Its rows are filled by UpdateCabinet, not by an
            // updater here.
            case StatsPanelKind.WinPlan:
                _winPlanPanel = new WinPlanPanel { Arrangement = _winPlanArrangement };
                _winPlanRowLamps = element.WinRowLamps;
                _winPlanValueLamps = element.WinRowValueLamps;
                // Resetting the marker makes the next UpdateCabinet fill the new panel's rows.
                _lastDipForWinPlan = null;
                return _winPlanPanel;

            case StatsPanelKind.CreditMeter:
                if (element.Style == ReadoutStyle.Digital)
                {
                    // The digital credit meter is a 2-digit LED display on channel 13, which reads
                    // Columns, with reversed order and no decimal point.
                    return BuildLedDisplay(13, 2, reverseDigits: true, 0,
                        element.LedStyle, element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                {
                    var meter = new CreditMeterPanel
                    {
                        ShowCaption = element.ShowCaption,
                        CaptionText = CreditMeterCaptionText(element),
                        GlowIntensity = SegmentGlowStrength(),
                    };
                    _pendingUpdaters!.Add(s => meter.Update(s));
                    return meter;
                }

            case StatsPanelKind.WinBank:
                if (element.Style == ReadoutStyle.Digital)
                {
                    // The digital win bank is a 4-digit LED display on channel 15, which reads
                    // Strobes, reversed, with the decimal point on the second digit.
                    return BuildLedDisplay(15, 4, reverseDigits: true, 2,
                        element.LedStyle, element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                {
                    var bank = new WinBankPanel
                    {
                        ShowCaption = element.ShowCaption,
                        CaptionText = WinBankCaptionText(element),
                        GlowIntensity = SegmentGlowStrength(),
                    };
                    _pendingUpdaters!.Add(s => bank.Update(s));
                    return bank;
                }

            default:
                return null;
        }
    }

    /// <summary>Display text under the Credit-meter LCD; the raw "Credit meter" default means no caption wanted.</summary>
    private static string? CreditMeterCaptionText(StatsPanelElement element)
    {
        // Example: a name of "  credit METER " trims and matches case-insensitively, so no caption
        // is shown; a blank or null name also gives none.
        var trimmed = element.Name?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, "Credit meter", StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    /// <summary>Display text under the Win-bank LCD; the raw "Win bank" default means no caption wanted.</summary>
    private static string? WinBankCaptionText(StatsPanelElement element)
    {
        var trimmed = element.Name?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, "Win bank", StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    // ---------------------------------------------------------------- updates

    private void RenderSnapshot()
    {
        CabinetSnapshot snapshot;
        // When no snapshot is available, the previous one is drawn again so reel smoothing still
        // advances; before any snapshot has arrived, nothing is drawn.
        if (_host.TryCaptureSnapshot(out var fresh))
        {
            snapshot = fresh;
            // The same snapshot instance can come back on later ticks, and sampling it again would
            // feed the smoother a duplicate point.
            if (!ReferenceEquals(fresh, _lastSmootherSample))
            {
                _reelSmoother.AddSample(fresh.EmulatedUs, fresh.ReelPositions);
                _lastSmootherSample = fresh;
            }
        }
        else
        {
            if (_currSnapshot is null)
                return;
            snapshot = _currSnapshot;
        }

        // Keep the snapshot just consumed (or fallen back to) for the next tick.
        _currSnapshot = snapshot;

        // Compute Δt (seconds) since the last render tick from Stopwatch ticks converted to µs,
        // clamped to 0.1 s.
        long nowWallUs = (long)(Stopwatch.GetTimestamp() * (1_000_000.0
            / Stopwatch.Frequency));
        // The first frame gets 0; a stall is capped, so after a 2 s pause delta is 0.1 s rather
        // than 2.
        double deltaSeconds = _hasLastRenderWallUs
            ? Math.Clamp((nowWallUs - _lastRenderWallUs) / 1_000_000.0, 0, 0.1)
            : 0.0;
        _lastRenderWallUs = nowWallUs;
        _hasLastRenderWallUs = true;

        // In turbo, or while the smoother has no positions to give, reels jump straight to the
        // snapshot positions with zero velocity.
        if (!_host.EffectiveTurbo && _reelSmoother.TryGetPositions(nowWallUs, _renderPositions))
        {
            // The firmness is re-read every frame so a settings change applies without a rebuild.
            _reelInertia.SetLandingFirmness(_settings.ReelStopFirmness);
            _reelInertia.Apply(nowWallUs, _renderPositions);
            for (var i = 0; i < _renderVelocities.Length; i++)
                _renderVelocities[i] = _reelInertia.GetVelocity(i);
        }
        else
        {
            for (var i = 0; i < _renderPositions.Length; i++)
            {
                _renderPositions[i] = snapshot.ReelPositions[i];
                _renderVelocities[i] = 0;
            }
        }

        UpdateCabinet(snapshot, _renderPositions, _renderVelocities, deltaSeconds);
    }

    private void UpdateCabinet(CabinetSnapshot snapshot, double[] renderPositions, double[] renderVelocities, double deltaSeconds)
    {
        // Reels come first, then every element updater in dictionary order; the win plan comes
        // last.
        foreach (var (view, index) in _reelViewById.Values)
        {
            if (index >= 0 && index < renderPositions.Length)
                view.Update(renderPositions[index], renderVelocities[index], deltaSeconds);
        }

        foreach (var updaters in _updatersById.Values)
            foreach (var updater in updaters)
                updater(snapshot);

        // Rows are rebuilt only when the DIP byte changes, while lamp highlights are applied to
        // the existing rows on every frame.
        if (_winPlanPanel is not null && snapshot.DipSwitches != _lastDipForWinPlan)
        {
            var dip = new DipSwitches();
            dip.LoadByte(snapshot.DipSwitches);
            _winPlanPanel.Update(BuildWinPlanRows(dip));
            _lastDipForWinPlan = snapshot.DipSwitches;
        }

        _winPlanPanel?.ApplyLampState((p, m) => CabinetRenderHelpers.LampLevel(snapshot, p, m));
    }

    private IReadOnlyList<PaytableRowViewModel> BuildWinPlanRows(DipSwitches dip)
        => WinPlanPanel.BuildRows(_isMultiNodeMaster, _host, _document, dip, _winPlanRowLamps, _winPlanValueLamps);
    /// <summary>
    /// Looks up the catalogue lamp by port and bit; a missing entry gives null, so callers fall
    /// through to their own default.
    /// </summary>
    private string? CatalogueColour(LampBinding binding)
        => _document.Catalogue.FindLamp(binding.Port, binding.Bit)?.DefaultColour;


    /// <summary>
    /// Glow colour resolves from GlowColour, then OnColour, then the catalogue, then amber.
    /// </summary>
    private Color LampGlowColour(LampElement element) => HexColor.Parse(
        element.GlowColour ?? element.OnColour ?? CatalogueColour(element.Lamp),
        DefaultLampOn);

    /// <summary>Resolves a button's halo colour: glow colour, then lit colour, then the
    /// catalogue default, then the default lamp amber.</summary>
    private Color ButtonGlowColour(ButtonElement element)
    {
        string? glowHex = element.GlowColour ?? element.LitColour
            ?? (element.Lamp is { } lamp ? CatalogueColour(lamp) : null);
        return HexColor.Parse(glowHex, DefaultLampOn);
    }

    private static bool ByteArrayEquals(byte[]? a, byte[]? b)
    {
        // A null b counts as different, which is what lets an LED display's first snapshot
        // through.
        if (b is null || a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }



    /// <summary>
    /// The press time is kept per button for the minimum-hold rule, and the same time marks a
    /// recent pointer event for the click filter.
    /// </summary>
    private void OnPlayerButtonPressed(object sender, PointerRoutedEventArgs e)
    {
        if (TryGetButton(sender, out var button))
        {
            var now = DateTime.UtcNow;
            _pressStart[button] = now;
            _pointerRecentAt[button] = now;
            _host.PressButton(button);
        }
    }

    private async void OnPlayerButtonReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!TryGetButton(sender, out var button))
            return;

        // A release with no recorded press, such as one that started outside the button, is
        // ignored.
        if (!_pressStart.TryGetValue(button, out var started))
            return;

        try
        {
            // Example: released after 20 ms, the release waits a further 30 ms so the emulator
            // sees at least 50 ms of hold.
            var heldMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;
            if (heldMs < MinPressHoldMs)
                await Task.Delay(MinPressHoldMs - heldMs);

            // The release time is stamped after the delay, so a Click raised by this same gesture
            // falls inside the pair window and is skipped.
            _pressStart.Remove(button);
            _pointerRecentAt[button] = DateTime.UtcNow;
            _host.ReleaseButton(button);
        }
        catch (Exception ex)
        {
            // async void would carry an exception up to the dispatcher, so it is logged here
            // instead.
            CrashLog.AppendUnhandled(nameof(CabinetView) + "." + nameof(OnPlayerButtonReleased), ex);
        }
    }

    private async void OnPlayerButtonClicked(object sender, RoutedEventArgs e)
    {
        if (!TryGetButton(sender, out var button))
            return;

        // A Click within 500 ms of a pointer press or release on the same button is treated as the
        // same gesture.
        if (_pointerRecentAt.TryGetValue(button, out var recent)
            && (DateTime.UtcNow - recent).TotalMilliseconds < PointerClickPairWindowMs)
        {
            return; // Pointer press/release already handled this click.
        }

        try
        {
            // A click with no pointer path, for example from the keyboard, becomes a fixed 50 ms
            // press.
            _host.PressButton(button);
            await Task.Delay(MinPressHoldMs);
            _host.ReleaseButton(button);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled(nameof(CabinetView) + "." + nameof(OnPlayerButtonClicked), ex);
        }
    }

    private static bool TryGetButton(object sender, out CabinetButton button)
    {
        // The button's Tag must hold a CabinetButton name, matched case-insensitively; anything
        // else is ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Button b
            && b.Tag is string name
            && Enum.TryParse(name, ignoreCase: true, out button))
        {
            return true;
        }

        button = default;
        return false;
    }

    public void Dispose()
    {
        // Null-conditional calls let an instance made by the parameterless constructor be disposed
        // too.
        _machineSoundPump?.Unregister(_host, _machineSoundDirector);
        _machineSoundPump?.Dispose();
        _cabinetEffects?.DetachAll();
    }

    // -------------------------------------------------------------- user zoom
    public bool EditModeActive { get; set; }
    private double _zoom = 1.0;
    private double _panX;
    private double _panY;
    private double _spriteAssetScale = 1.0;
    private bool _panning;
    private uint _panPointerId;
    private Point _lastPanRootPos;
    private bool _suppressCanvasBackground;
    private Brush? _canvasBackground;

    /// <summary>
    /// Zoom 1 is the fitted view; nothing below it is allowed, and at exactly 1 panning is
    /// disabled.
    /// </summary>
    private const double MinZoom = 1.0;
    private const double MaxZoom = 8.0;

    public double UserZoom => _zoom;
    /// <summary>
    /// Example: zoom 1.44 reports 144.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(_zoom * 100);
    public event Action<CabinetView>? ZoomChanged;

    private void InitialiseZoom()
    {
        // handledEventsToo so wheel zoom and middle-drag pan still work when a child control
        // marked the event handled.
        AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnZoomWheel), true);
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnZoomPointerPressed), true);
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnZoomPointerMoved), true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler(OnZoomPointerReleased), true);
        AddHandler(PointerCaptureLostEvent, new PointerEventHandler(OnZoomPointerReleased), true);
        AddHandler(DoubleTappedEvent, new DoubleTappedEventHandler(OnZoomDoubleTapped), true);
        // The clip follows the control's size so zoomed content never draws outside it.
        SizeChanged += (_, _) => UpdateClip();
    }

    public void ResetZoom()
    {
        _zoom = 1.0;
        _panX = 0;
        _panY = 0;
        CommitTransform();
        ZoomChanged?.Invoke(this);
    }

    /// <summary>
    /// Drive zoom (and clamped pan) from the floating toolbar. <paramref name="percent"/> is 100–800.
    /// </summary>
    public void SetZoomPercent(double percent)
    {
        // Zooms about the design point at the view centre, and ApplyZoom clamps the result to 1 to
        // 8.
        ApplyZoom(percent / 100.0, CentreDesignPoint());
    }

    public bool TryBeginEditorPan(PointerRoutedEventArgs e)
    {
        // Lets edit-mode code start a pan with its own pointer; it refuses at minimum zoom, where
        // the pan range is empty.
        if (_zoom <= MinZoom)
            return false;
        _panning = true;
        _panPointerId = e.Pointer.PointerId;
        _lastPanRootPos = e.GetCurrentPoint(this).Position;
        CapturePointer(e.Pointer);
        return true;
    }

    private void OnZoomWheel(object sender, PointerRoutedEventArgs e)
    {
        int delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0)
            return;
        // One wheel notch (120) multiplies zoom by 1.2: 1.0 becomes 1.2, and a notch back from 1.2
        // returns to 1.0; the cursor position in ContentRoot coordinates is the pivot.
        double target = _zoom * Math.Pow(1.2, delta / 120.0);
        ApplyZoom(target, e.GetCurrentPoint(ContentRoot).Position);
        e.Handled = true;
    }

    private void OnZoomPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_zoom <= MinZoom)
            return;
        PointerPointProperties props = e.GetCurrentPoint(this).Properties;
        bool middlePan = props.IsMiddleButtonPressed;
        // A left-drag pans only outside edit mode and only if no child, such as a reel or button,
        // already handled the press.
        bool editorLeftDragPan = props.IsLeftButtonPressed && !EditModeActive && !e.Handled;
        if (!middlePan && !editorLeftDragPan)
            return;
        _panning = true;
        _panPointerId = e.Pointer.PointerId;
        _lastPanRootPos = e.GetCurrentPoint(this).Position;
        CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnZoomPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_panning || e.Pointer.PointerId != _panPointerId)
            return;
        // The Viewbox scales the content, so pointer movement in view pixels is divided by that
        // scale to get design units; example: scale 0.5 turns a 10 px move into 20 units. Before
        // layout the scale is 0 and the move is ignored.
        double scale = FitScale();
        if (scale > 0)
        {
            var pos = e.GetCurrentPoint(this).Position;
            _panX += (pos.X - _lastPanRootPos.X) / scale;
            _panY += (pos.Y - _lastPanRootPos.Y) / scale;
            _lastPanRootPos = pos;
            ClampPan();
            CommitTransform();
            ZoomChanged?.Invoke(this);
        }
        e.Handled = true;
    }

    private void OnZoomPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_panning)
            return;
        // Any release or capture loss ends the pan, whichever pointer caused it.
        _panning = false;
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnZoomDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Double-tap resets only when zoomed in, so at zoom 1 the tap stays unhandled for other
        // handlers.
        if (_zoom > MinZoom)
        {
            ResetZoom();
            e.Handled = true;
        }
    }

    private void ApplyZoom(double target, Point pivot)
    {
        // The pivot stays put because its screen position is pan + zoom * pivot; example: pivot x
        // 100 going from zoom 1 to 2 moves panX by -100.
        double newZoom = Math.Clamp(target, MinZoom, MaxZoom);
        // Keep the pivot's design-space point fixed under the cursor.
        _panX += pivot.X * (_zoom - newZoom);
        _panY += pivot.Y * (_zoom - newZoom);
        _zoom = newZoom;
        ClampPan();
        CommitTransform();
        ZoomChanged?.Invoke(this);
    }

    /// Keep the view fully covering the cabinet under its clip: the pan offsets only range
    /// over contentSize * (1 - zoom) .. 0, which is 0 at zoom 1 (no translation possible).
    private void ClampPan()
    {
        // Example: content 1000 wide at zoom 2 lets panX run from -1000 to 0.
        double cw = ContentRoot.Width, ch = ContentRoot.Height;
        if (double.IsNaN(cw) || double.IsNaN(ch) || cw <= 0 || ch <= 0)
            return; // content size not set yet: leave pan untouched
        _panX = Math.Clamp(_panX, cw * (1.0 - _zoom), 0.0);
        _panY = Math.Clamp(_panY, ch * (1.0 - _zoom), 0.0);
    }

    private void CommitTransform()
    {
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomTransform.TranslateX = _panX;
        ZoomTransform.TranslateY = _panY;
    }

    /// <summary>
    /// Same rule as the Uniform Viewbox: the smaller of the width and height ratios of view to
    /// content; 0 signals that sizes are unknown.
    /// </summary>
    private double FitScale()
    {
        double cw = ContentRoot.Width, ch = ContentRoot.Height;
        double vw = ActualWidth, vh = ActualHeight;
        if (double.IsNaN(cw) || double.IsNaN(ch) || cw <= 0 || ch <= 0 || vw <= 0 || vh <= 0)
            return 0;
        return Math.Min(vw / cw, vh / ch);
    }

    /// Design-space point currently centred in the view (the toolbar zooms about this so the view
    /// doesn't jump to an edge).
    private Point CentreDesignPoint()
    {
        double cw = ContentRoot.Width, ch = ContentRoot.Height;
        if (double.IsNaN(cw) || double.IsNaN(ch) || _zoom <= 0)
            return new Point(0, 0);
        // Inverts screen = pan + zoom * design at the content centre; example: content 1000 wide,
        // pan -500, zoom 2 gives x (500 + 500) / 2 = 500.
        return new Point((cw / 2.0 - _panX) / _zoom, (ch / 2.0 - _panY) / _zoom);
    }

    private void UpdateClip()
    {
        Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight),
        };
    }




}
