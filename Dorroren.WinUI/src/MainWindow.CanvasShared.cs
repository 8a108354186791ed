/*
 * Defines the shared state for the editor window's canvas: colors, brushes and JSON settings
 * options. It also holds helpers that write help text and snap to guides, factories for
 * full-canvas background and glass layers, and the undoable edit actions. Each edit action keeps a
 * reference to the window and its before and after states, then calls back into window methods
 * such as ReorderElements, RebuildElementControl, ApplyFormatEdit and UpdateHandles, so undo and
 * redo restore the canvas the same way. The help-text helpers append runs and line breaks to a
 * HowToContent passed by ref.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Popups;
using WinRT.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Path = System.IO.Path;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Both values are computed once, when the class is first used, and are not re-evaluated
    /// afterward.
    /// </summary>
    private static readonly DirectoryInfo? _checkoutRoot = ResolveCheckoutRoot();
    private static readonly bool _debuggerAttached = ResolveDebuggerAttached();

    private static readonly Windows.UI.Color SecondaryText = Windows.UI.Color.FromArgb(255, 168, 154, 120);
    private static readonly Windows.UI.Color DefaultLampOn = Windows.UI.Color.FromArgb(255, 240, 180, 41);
    private static readonly Windows.UI.Color DefaultLampOff = Windows.UI.Color.FromArgb(85, 58, 42, 15);
    private static readonly Brush NodeAccentBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 180, 41));
    private static readonly Brush NodeBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(85, 240, 180, 41));

    private static readonly Brush Transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    private static readonly Windows.UI.Color GalleryFamilyDefault = Hex(90, 97, 112);
    private static readonly Windows.UI.Color GalleryGold = Hex(245, 196, 81);
    private static readonly Brush GuideBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 24, 200, 200));
    private static readonly SolidColorBrush _pickerLitFill = new(Windows.UI.Color.FromArgb(255, 0xFF, 0xC2, 0x3B));
    private static readonly SolidColorBrush _pickerDimFill = new(Windows.UI.Color.FromArgb(255, 42, 38, 32));
    private static readonly SolidColorBrush _pickerSwatchBorder = new(Windows.UI.Color.FromArgb(255, 85, 80, 72));
    /// <summary>
    /// Property names are written in camelCase and indented, null properties are left out, and
    /// enums are written as camelCase strings rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
    private static readonly nuint RenderGateSubclassId = 1;

    /// <summary>
    /// The two breaks go in only when the body already has content, so the first heading starts at
    /// the top and each later heading gets a blank line above it. The trailing break puts the
    /// following text on its own line.
    /// </summary>
    private static void WriteHeading(string text, ref HowToContent content)
    {
        if (content.body.Inlines.Count > 0)
        {
            content.body.Inlines.Add(new LineBreak());
            content.body.Inlines.Add(new LineBreak());
        }

        content.body.Inlines.Add(new Run { Text = text, FontWeight = FontWeights.SemiBold });
        content.body.Inlines.Add(new LineBreak());
    }

    /// <summary>
    /// Writes one plain line and ends it with a break, so consecutive calls stack the lines
    /// vertically.
    /// </summary>
    private static void WriteLineInHowTo(string text, ref HowToContent content)
    {
        content.body.Inlines.Add(new Run { Text = text });
        content.body.Inlines.Add(new LineBreak());
    }

    /// <summary>
    /// Only a strictly smaller distance wins, so on a tie the earlier candidate is kept. bestDist
    /// carries across calls, so the caller can try many candidates and end with the nearest. The
    /// offset turns the guide position back into an origin: t=100 with offset=20 gives
    /// snappedOrigin 80 and activeLine 100.
    /// </summary>
    internal static void TrySnap(
        double t, double refPos, ref double bestDist, ref double snappedOrigin, ref double? activeLine, double offset)
    {
        double d = Math.Abs(t - refPos);
        if (d < bestDist) { bestDist = d; snappedOrigin = t - offset; activeLine = t; }
    }

    /// <summary>
    /// Null or empty paths are skipped, so only real paths reach the referenced collection.
    /// </summary>
    private static void AddAssetRefs(string? path, ref ExtractReferenced collected)
    {
        if (!string.IsNullOrEmpty(path)) collected.referenced.Add(path);
    }
    private bool IsActiveSkin(LayoutSkin s) => s.Id == _activeSkinId;

    private bool MatchesActiveSkin(LayoutSkin s) => s.Id == _activeSkinId;

    /// <summary>
    /// Carries the image bytes with their placement and fit. Anchorable is false unless set.
    /// </summary>
    private sealed record ExtractSource(string Label, byte[] Bytes, double X, double Y, double Width, double Height, ImageFit Fit, bool Anchorable = false);

    /// <summary>
    /// Pairs the element being edited with the callback that finishes the extract once a rectangle
    /// is chosen.
    /// </summary>
    private sealed record PendingExtract(EditorElement Target, Func<Windows.Foundation.Rect, Task> Complete);

    /// <summary>
    /// The size comes from the manifest at the moment of the call, so the layer covers the whole
    /// canvas as it is then.
    /// </summary>
    private LayoutElement CreateBackground()
    {
        BackgroundElement bg = new();
        bg = bg with { Width = _document.Manifest.CanvasWidth };
        bg = bg with { Height = _document.Manifest.CanvasHeight };
        return bg;
    }

    private LayoutElement CreateGlassOverlay()
    {
        GlassOverlayElement glass = new() ;
        glass = glass with { Width = _document.Manifest.CanvasWidth };
        glass = glass with { Height = _document.Manifest.CanvasHeight };
        return glass;
    }

    /// <summary>
    /// The fraction runs from 0 to 1, so 0.42 shows as about 42 %. The exact text of the percentage
    /// depends on the current culture.
    /// </summary>
    private void SetDownloadProgress(double fraction) => UpdateBar.Message = $"Downloading update... {fraction:P0}";

    /// <summary>
    /// Stores two complete element orderings. Undo and redo each hand a whole list to
    /// ReorderElements instead of replaying a single move.
    /// </summary>
    private sealed class ZOrderAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly List<EditorElement> _before, _after;

        public ZOrderAction(MainWindow window, List<EditorElement> before, List<EditorElement> after)
            => (_window, _before, _after) = (window, before, after);

        public void Undo() => _window.ReorderElements(_before);
        public void Redo() => _window.ReorderElements(_after);
    }

    private sealed class SlotExtractAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly EditorElement _vm;
        private readonly Geom _beforeGeom, _afterGeom;
        private readonly LayoutElement _beforeSource, _afterSource;

        public SlotExtractAction(MainWindow window, EditorElement vm,
            Geom beforeGeom, Geom afterGeom, LayoutElement beforeSource, LayoutElement afterSource)
        {
            _window = window;
            _vm = vm;
            _beforeGeom = beforeGeom;
            _afterGeom = afterGeom;
            _beforeSource = beforeSource;
            _afterSource = afterSource;
        }

        public void Undo() => Apply(_beforeGeom, _beforeSource);
        public void Redo() => Apply(_afterGeom, _afterSource);

        /// <summary>
        /// Geometry and source are set before the control is rebuilt, because the rebuild reads
        /// them. The property panel is refreshed only when this element is the primary selection.
        /// </summary>
        private void Apply(Geom geom, LayoutElement source)
        {
            ApplyGeom(_vm, geom);
            _vm.Source = source;
            _window.RebuildElementControl(_vm);
            _window.UpdateHandles();
            if (ReferenceEquals(_vm, _window.Primary)) _window.UpdatePropertyPanel();
        }
    }

    /// <summary>
    /// One element's source and geometry before (undo side) and after an edit.
    /// </summary>
    private readonly record struct FormatEdit(EditorElement Vm, LayoutElement BeforeSource, LayoutElement AfterSource, Geom BeforeGeom, Geom AfterGeom);

    /// <summary>
    /// Groups several element edits into one undo step.
    /// </summary>
    private sealed class CompositeSourceEditAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly List<FormatEdit> _edits;

        public CompositeSourceEditAction(MainWindow window, List<FormatEdit> edits)
            => (_window, _edits) = (window, edits);

        public void Undo() => Apply(useBefore: true);
        public void Redo() => Apply(useBefore: false);

        /// <summary>
        /// Every edit is applied in list order for both undo and redo. The handles are updated
        /// once, after all edits are done.
        /// </summary>
        private void Apply(bool useBefore)
        {
            foreach (FormatEdit e in _edits)
                _window.ApplyFormatEdit(e, useBefore);
            _window.UpdateHandles();
        }
    }

    private sealed partial record SourceFace(
        string Label,
        IReadOnlyList<LayoutElement> Elements,
        double CanvasW,
        double CanvasH,
        string? Background);

    /// <summary>The help text being written by WriteHeading and WriteLineInHowTo.</summary>
    private struct HowToContent
    {
        public TextBlock body;
    }

    /// <summary>The asset paths AddAssetRefs has collected.</summary>
    private struct ExtractReferenced
    {
        public HashSet<string> referenced;
    }
}
