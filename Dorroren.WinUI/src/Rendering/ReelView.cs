/*
 * Draws one reel window as a column of symbol cells on a clipped canvas and moves them each frame
 * to follow the reel's step position. The constructor builds a fixed set of slots around a centre
 * slot, then ApplyBounds and SizeSlots give them their sizes. Update turns the position, plus any
 * drag-peek offset, into the symbol on the line and a fractional scroll. It then sets each slot's
 * image or numbered placeholder and its top. BeginDrag, DragBy and EndDrag build up the peek steps
 * that Update decays, and a detected spin cancels them. Optional per-row scrims are driven by
 * updaters that WireRowBacklights registers, and memo arrays skip repeated UI writes.
 */
using Dorroren.Core;
using Dorroren.Core.Render;
using Dorroren.Layout;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>
/// One reel window: overlapping symbol images on a <c>Canvas</c>. Symbol images are
/// <see cref="BitmapImage"/> objects swapped via <c>.Source</c>. <see cref="Update"/> maps the reel's
/// position to symbol slots (<see cref="ReelBands"/>).
/// </summary>
internal sealed class ReelView
{
    /// <summary>
    /// Static, so every ReelView shares these three placeholder brushes rather than allocating its
    /// own.
    /// </summary>
    private static readonly Brush PlaceholderFill = new SolidColorBrush(ColorHelper.FromArgb(255, 42, 42, 42));
    private static readonly Brush PlaceholderStroke = new SolidColorBrush(ColorHelper.FromArgb(255, 85, 85, 85));
    private static readonly Brush PlaceholderText = new SolidColorBrush(ColorHelper.FromArgb(255, 176, 176, 176));

    /// <summary>Per-frame keep-fraction for the decaying drag-peek offset.</summary>
    private const double PeekDecayPerFrame = 0.8;

    /// <summary>Peek offset, in steps, below which the reel has settled fully back to centre.</summary>
    private const double PeekRestThreshold = 0.5;

    /// <summary>
    /// Position-delta, in steps, above which the reel counts as spinning — enough to cancel an
    /// in-flight drag-peek.
    /// </summary>
    private const double SpinStepThreshold = 0.75;

    /// <summary>Opacity of the per-row scrim that darkens a row whose lamp is off.</summary>
    private const double BacklightOffOpacity = 0.62;

    private readonly int _reelIndex;
    private readonly LayoutDocument _document;
    private readonly ReelBands _bands;
    private readonly Func<EditorSettings>? _settingsProvider;
    private readonly Stretch _symbolStretch;
    private readonly double _symbolsInView;

    /// <summary>Settle-bounce pass over this reel's displayed position; dormant unless the setting is on.</summary>
    private readonly ReelSettleBounce _settleBounce = new();

    private readonly Grid[] _slots;
    private readonly Image[] _slotImages;
    private readonly Grid[] _slotPlaceholders;
    private readonly Ellipse[] _placeholderDiscs;
    private readonly TextBlock[] _placeholderLabels;

    /// <summary>
    /// Per-slot memo of what <see cref="Update"/> last applied, so unchanged per-frame writes
    /// (<c>Image.Source</c>, the slot's <c>Canvas.Top</c>/<c>Visibility</c>) are skipped.
    /// </summary>
    private readonly BitmapImage?[] _lastImages;
    /// <summary>
    /// Marks slots whose image has been written at least once, because a null bitmap would
    /// otherwise match the null starting value in _lastImages and the first write would be skipped.
    /// </summary>
    private readonly bool[] _hasImageSlot;
    private readonly double[] _lastTops;
    private readonly int[] _lastLabelSymbols;
    private double[]? _lastScrimOpacity;
    /// <summary>
    /// ApplyBounds recomputes _symbolWidth, _symbolHeight and _centreSlotTop on every resize, and
    /// SizeSlots, SizeBacklightScrims, DragBy and Update all read them.
    /// </summary>
    private double _symbolWidth;
    private double _symbolHeight;
    private double _centreSlotTop;
    /// <summary>
    /// Index of the slot that shows the symbol on the line; slots with higher indexes sit above it
    /// and slots with lower indexes sit below.
    /// </summary>
    private readonly int _centreSlot;

    /// <summary>
    /// Drag-peek gesture state: while the drag is held (<see cref="_dragHeld"/>), a pixel delta becomes a
    /// proportional step offset (<see cref="DragBy"/>), which decays back to centre
    /// (<see cref="PeekDecayPerFrame"/>) once released; a real spin (detected in <see cref="Update"/>)
    /// cancels both.
    /// </summary>
    private double _peekSteps;

    /// <summary>
    /// _spinning is recomputed on every Update; _lastPosition stores the position after the settle
    /// bounce so that the next frame's delta is measured against what was drawn.
    /// </summary>
    private bool _dragHeld;
    private bool _spinning;
    private bool _hasLastPosition;
    private double _lastPosition;

    /// <summary>
    /// Builds the canvas and all slots at once; cells stay blank until the first Update call picks
    /// each one's symbol and top.
    /// </summary>
    public ReelView(
        LayoutDocument document,
        ReelBands bands,
        int reelIndex,
        double width,
        double height,
        double symbolsInView,
        Stretch symbolStretch,
        Func<EditorSettings>? settingsProvider = null)
    {
        _document = document;
        _bands = bands;
        _settingsProvider = settingsProvider;
        // Reel indexes above 2 all map to reel 2 and negative ones map to 0 when symbols are
        // looked up.
        _reelIndex = Math.Clamp(reelIndex, 0, 2);
        _symbolStretch = symbolStretch;
        // Keeps at least one symbol in view, so a symbol is never taller than the window and the
        // division in ApplyBounds stays positive.
        _symbolsInView = Math.Max(1, symbolsInView);

        // The canvas must exist before ApplyBounds, which sets its size and clip.
        Canvas = new Canvas();
        ApplyBounds(width, height);

        // Over-provision both sides of the centre slot so every step offset fits; spares just
        // go unused.
        int slotsPerSide = (int)Math.Ceiling(_symbolsInView / 2) + 2;
        _slots = new Grid[(2 * slotsPerSide) + 1];
        _slotImages = new Image[_slots.Length];
        _slotPlaceholders = new Grid[_slots.Length];
        _placeholderDiscs = new Ellipse[_slots.Length];
        _placeholderLabels = new TextBlock[_slots.Length];
        _centreSlot = slotsPerSide;
        _lastImages = new BitmapImage[_slots.Length];
        _hasImageSlot = new bool[_slots.Length];
        _lastTops = new double[_slots.Length];
        _lastLabelSymbols = new int[_slots.Length];
        for (int i = 0; i < _slots.Length; i++)
        {
            _lastTops[i] = double.NaN;          // forces the first Update() tick to set Canvas.Top
            _lastLabelSymbols[i] = int.MinValue; // forces the first Update() tick to set Text
        }

        for (int slot = 0; slot < _slots.Length; slot++)
        {
            // Painted placeholder (disc + label); hidden once a real symbol image is pushed.
            var image = new Image
            {
                Stretch = _symbolStretch,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var disc = new Ellipse
            {
                Fill = PlaceholderFill,
                Stroke = PlaceholderStroke,
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Foreground = PlaceholderText,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var placeholder = new Grid { Visibility = Visibility.Collapsed };
            placeholder.Children.Add(disc);
            placeholder.Children.Add(label);

            // The placeholder is added after the image, so it is drawn on top whenever both are
            // visible; every cell sits at left 0 and only its top changes.
            var cell = new Grid();
            cell.Children.Add(image);
            cell.Children.Add(placeholder);
            Canvas.SetLeft(cell, 0);
            _slots[slot] = cell;
            _slotImages[slot] = image;
            _slotPlaceholders[slot] = placeholder;
            _placeholderDiscs[slot] = disc;
            _placeholderLabels[slot] = label;
            Canvas.Children.Add(cell);
        }

        SizeSlots();
    }

    /// <summary>
    /// The host puts this canvas into the visual tree; the slots and any scrims are its children.
    /// </summary>
    public Canvas Canvas { get; }

    /// <summary>
    /// A vertical offset applied to every slot, as a fraction of the symbol height — positive is DOWN.
    /// </summary>
    public double SymbolOffset { get; set; } = 0d;

    /// <summary>
    /// False while the reel is actively spinning, so the play surface suppresses the drag-peek gesture.
    /// </summary>
    public bool CanDrag => !_spinning;

    /// <summary>
    /// Does not check CanDrag itself; the caller is expected to skip the gesture while the reel is
    /// spinning.
    /// </summary>
    public void BeginDrag() => _dragHeld = true;

    /// <summary>
    /// Converts a pixel delta into a symbol-step offset: one symbol height of pixels =
    /// <see cref="ReelBands.StepsPerSymbol"/> steps, clamped to ±<c>SymbolsPerReel × StepsPerSymbol</c>
    /// so the peek cannot wrap past the whole strip. Ignored while not dragging.
    /// </summary>
    public void DragBy(double deltaPixels)
    {
        if (!_dragHeld)
        {
            return;
        }

        // Scales pixels by steps per pixel; for example, with a 100 px symbol and 16 steps per
        // symbol, a 50 px drag adds 8 steps.
        _peekSteps += deltaPixels * (_bands.StepsPerSymbol / _symbolHeight);
        double limit = _bands.SymbolsPerReel * _bands.StepsPerSymbol;
        _peekSteps = Math.Clamp(_peekSteps, -limit, limit);
    }

    /// <summary>
    /// The release half of <see cref="DragBy"/> — only clears the held flag and lets the peek decay
    /// over the next frames rather than snapping back instantly.
    /// </summary>
    public void EndDrag() => _dragHeld = false;

    /// <summary>
    /// Enables per-row lamp backlights: one scrim per visible row, drawn above the symbol cells.
    /// </summary>
    public void EnableRowBacklights(int rows)
    {
        // A second call is ignored even with a different row count, so the scrim count is fixed by
        // the first call.
        if (_backlightScrims is not null || rows <= 0)
        {
            return;
        }

        // Scrims are added after all symbol cells, so they are drawn over them; the memo starts at
        // 0, which matches each scrim's starting opacity, so an early lit call writes nothing.
        var scrims = new Rectangle[rows];
        var last = new double[rows];
        for (int row = 0; row < rows; row++)
        {
            var scrim = new Rectangle
            {
                Fill = new SolidColorBrush(ColorHelper.FromArgb(255, 0, 0, 0)),
                Opacity = 0,
                IsHitTestVisible = false,
            };
            scrims[row] = scrim;
            Canvas.Children.Add(scrim); // above the symbol cells
        }
        _backlightScrims = scrims;
        _lastScrimOpacity = last;
        SizeBacklightScrims();
    }

    /// <summary>
    /// Per-row lamp tint: lit → transparent (full brightness), unlit → darkened by
    /// <see cref="BacklightOffOpacity"/>. Only the driven row changes. Memoised per row.
    /// </summary>
    public void SetRowBacklight(int row, bool lit)
    {
        if (_backlightScrims is null || _lastScrimOpacity is null || row < 0 || row >= _backlightScrims.Length)
        {
            return;
        }

        // Exact equality is reliable here because the only values ever stored are the constants 0
        // and BacklightOffOpacity.
        double target = lit ? 0 : BacklightOffOpacity;
        if (target == _lastScrimOpacity[row])
        {
            return;
        }

        _lastScrimOpacity[row] = target;
        _backlightScrims[row].Opacity = target;
    }

    /// <summary>
    /// Wires one reel's per-row backlights: creates its scrims only when at least one row lamp is
    /// bound and registers the per-snapshot updater. A row without a lamp binding stays lit.
    /// </summary>
    public static void WireRowBacklights(
        ReelElement reel,
        ReelView view,
        ICollection<Action<CabinetSnapshot>> updaters)
    {
        var lamps = reel.RowLamps;
        if (lamps is null || lamps.Count == 0)
        {
            return;
        }

        view.EnableRowBacklights(lamps.Count);
        // The closure captures lamps and view and re-evaluates every row on each snapshot, while
        // SetRowBacklight's memo absorbs rows that have not changed.
        updaters.Add(snapshot =>
        {
            for (int row = 0; row < lamps.Count; row++)
            {
                LampBinding? binding = lamps[row];
                view.SetRowBacklight(row, binding is null || Display.IsLampLit(snapshot.Lamps, binding.Port, binding.Mask));
            }
        });
    }

    /// <summary>
    /// Stays null until EnableRowBacklights runs, so SizeBacklightScrims and SetRowBacklight do
    /// nothing for reels with no lamp rows.
    /// </summary>
    private Rectangle[]? _backlightScrims;

    /// <summary>
    /// Re-bounds the reel window for a new container size and re-establishes every slot's clip and
    /// size. Re-applies the last known position immediately so the window never sits empty waiting
    /// for the next tick.
    /// </summary>
    public void Resize(double width, double height)
    {
        ApplyBounds(width, height);
        SizeSlots();
        SizeBacklightScrims();
        if (_hasLastPosition)
        {
            // Zero velocity and delta mean the settle bounce is reset for this call; with an
            // unchanged position no spin is detected, but the peek still decays one more step.
            Update(_lastPosition, 0, 0);
        }
    }

    private void ApplyBounds(double width, double height)
    {
        _symbolWidth = width;
        // For example, a height of 300 with 3 symbols in view gives a symbol height of 100 and
        // places the centre slot at top 100.
        _symbolHeight = height / _symbolsInView;
        _centreSlotTop = (height - _symbolHeight) / 2;

        Canvas.Width = width;
        Canvas.Height = height;

        // Clip so slots overprovisioned above/below the centre window don't bleed into the
        // neighbouring reel.
        Canvas.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, height) };
    }

    private void SizeBacklightScrims()
    {
        if (_backlightScrims is null)
        {
            return;
        }

        int n = _backlightScrims.Length;
        for (int row = 0; row < n; row++)
        {
            Rectangle scrim = _backlightScrims[row];
            scrim.Width = _symbolWidth;
            scrim.Height = _symbolHeight;
            Canvas.SetLeft(scrim, 0);
            // Rows are centred on the centre slot and do not scroll: with n=3 their tops are
            // centre−h, centre and centre+h, and with n=2 they are centre−h/2 and centre+h/2.
            Canvas.SetTop(scrim, _centreSlotTop + (row - ((n - 1) / 2d)) * _symbolHeight);
        }
    }

    private void SizeSlots()
    {
        if (_slots is null)
        {
            return;
        }

        bool sizeDriven = _symbolStretch == Stretch.None;
        // The disc takes 84% of the smaller cell dimension, so it stays round and inset in both
        // wide and tall cells.
        double discSize = Math.Min(_symbolWidth, _symbolHeight) * 0.84;
        foreach (Grid cell in _slots)
        {
            cell.Width = _symbolWidth;
            cell.Height = _symbolHeight;
            // Each cell gets its own clip, so a native-size image under Stretch.None cannot spill
            // into its neighbours.
            cell.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, _symbolWidth, _symbolHeight) };
        }

        foreach (Image image in _slotImages)
        {
            // With Stretch.None the image keeps its native size (cut by the slot clip); otherwise it
            // is sized to the slot.
            image.Width = sizeDriven ? double.NaN : _symbolWidth;
            image.Height = sizeDriven ? double.NaN : _symbolHeight;
        }

        foreach (Ellipse disc in _placeholderDiscs)
        {
            disc.Width = discSize;
            disc.Height = discSize;
        }

        // FontSize = half the disc diameter so two digits (e.g. "10") still fit the disc.
        foreach (TextBlock label in _placeholderLabels)
        {
            label.FontSize = discSize * 0.5;
        }
    }

    /// <param name="position">Reel position in symbol steps (fractional).</param>
    /// <param name="velocityStepsPerSec">Reel velocity for the settle-bounce pass; ignored when off.</param>
    /// <param name="deltaSeconds">Frame delta for the settle-bounce pass; ≤ 0 leaves it dormant for this frame.</param>
    public void Update(double position, double velocityStepsPerSec, double deltaSeconds)
    {
        // Settings are read on every frame, so toggling the bounce takes effect on the next tick.
        EditorSettings? settings = _settingsProvider?.Invoke();
        double effectivePosition = position;
        if (settings?.ReelSettleBounce == true && deltaSeconds > 0)
        {
            // The setting is a percentage, so for example 40 is passed on as 0.4.
            effectivePosition = _settleBounce.Apply(position, velocityStepsPerSec, settings.ReelSettleBounceAmount / 100.0, deltaSeconds);
        }
        else
        {
            // When the bounce is off, or the frame has no time delta, its state is cleared so that
            // it does not resume from a stale value.
            _settleBounce.Reset();
        }

        // The full strip length in steps; positions and deltas are taken modulo this value.
        double totalSteps = _bands.SymbolsPerReel * _bands.StepsPerSymbol;

        // While the reel is actively spinning it must not be peeked — cancel any in-flight drag-peek
        // the moment a real spin is detected. The first frame a position arrives sets the baseline;
        // after that a change above SpinStepThreshold counts as a spin.
        if (_hasLastPosition)
        {
            double delta = effectivePosition - _lastPosition;
            // Handles wraparound: with 320 total steps, going from 318 to 2 gives a raw delta of
            // −316, which becomes 4 after adding 320, so the move is still seen as a spin.
            if (delta > totalSteps / 2)
            {
                delta -= totalSteps;  // wrapped downward across the band
            }
            else if (delta < -totalSteps / 2)
            {
                delta += totalSteps;  // wrapped upward
            }

            // A single frame whose delta is at or below the threshold clears the spinning flag,
            // which lets dragging start again.
            _spinning = Math.Abs(delta) > SpinStepThreshold;
            if (_spinning)
            {
                _peekSteps = 0;
                _dragHeld = false;
            }
        }

        _lastPosition = effectivePosition;
        _hasLastPosition = true;

        // A decaying peek offset, zeroed once it drops within PeekRestThreshold steps while the
        // drag is released.
        if (!_dragHeld && _peekSteps != 0)
        {
            // The decay is per frame, not per second: a 10-step peek becomes 8, then 6.4, and
            // drops below 0.5 after 14 frames, when it is zeroed.
            _peekSteps *= PeekDecayPerFrame;
            if (Math.Abs(_peekSteps) < PeekRestThreshold)
            {
                _peekSteps = 0;
            }
        }

        // Which symbol sits on the optocoupler/payline line.
        double symbolAtLine = (effectivePosition + _peekSteps - _bands.OptoToSymbolCentreSteps) % totalSteps;
        // C#'s % keeps the sign of the dividend, so a negative remainder such as −5 becomes
        // totalSteps−5.
        if (symbolAtLine < 0)
        {
            symbolAtLine += totalSteps;
        }

        // For example, 37 steps at 16 steps per symbol gives symbol 2 with a fraction of 5/16 ≈
        // 0.31 of a symbol.
        int centreSymbol = (int)(symbolAtLine / _bands.StepsPerSymbol);
        double subSymbolFrac = (symbolAtLine % _bands.StepsPerSymbol) / _bands.StepsPerSymbol;

        for (int slot = 0; slot < _slots.Length; slot++)
        {
            int delta = slot - _centreSlot;
            // The index passed ranges from centreSymbol−_centreSlot to centreSymbol+_centreSlot
            // and is not reduced here, so it may fall below zero or past the strip's end.
            ReelSymbol sym = _bands.SymbolAt(_reelIndex, centreSymbol + delta);

            // Images are looked up by symbol number; a null result shows the numbered placeholder
            // instead.
            BitmapImage? bitmap = _document.ReelImage((int)sym);
            Grid cell = _slots[slot];
            Image image = _slotImages[slot];
            // Placeholder fallback: with no symbol image, show a painted disc + number label in its
            // place instead of a blank slot.
            if (!_hasImageSlot[slot] || !ReferenceEquals(bitmap, _lastImages[slot]))
            {
                // Compares by reference, so only a different BitmapImage instance triggers the
                // source and visibility writes.
                _lastImages[slot] = bitmap;
                _hasImageSlot[slot] = true;
                image.Source = bitmap;
                image.Visibility = bitmap == null ? Visibility.Collapsed : Visibility.Visible;
                _slotPlaceholders[slot].Visibility = bitmap == null ? Visibility.Visible : Visibility.Collapsed;
            }

            // The label is written only while the placeholder shows and the symbol has changed;
            // the int.MinValue sentinel forces the first write.
            if (bitmap == null && (int)sym != _lastLabelSymbols[slot])
            {
                _lastLabelSymbols[slot] = (int)sym;
                _placeholderLabels[slot].Text = ((int)sym + 1).ToString(); // 1-based label
            }

            // With centre top 100, a height of 100, a fraction of 0.25 and no offset, the centre
            // slot sits at 125, the slot above at 25 and the slot below at 225. When the fraction
            // wraps to 0 and centreSymbol increments, each slot moves back up by one height and
            // shows the next symbol along, so the scroll stays continuous.
            double top = _centreSlotTop + ((_centreSlot - slot) * _symbolHeight) + (((subSymbolFrac + SymbolOffset) * _symbolHeight));
            // The NaN starting value never compares equal, so the first frame always places each
            // cell.
            if (top != _lastTops[slot])
            {
                _lastTops[slot] = top;
                Canvas.SetTop(cell, top);
            }
        }
    }
}
