/*
 * Renders one seven-segment LED digit as a WinUI element tree and then updates it in place. Build
 * lays out seven segment polygons and a decimal-point ellipse on a 192x260 canvas in glyph units.
 * It adds an optional glow layer, scales the canvas down into a 24x38 slot and stores the glow
 * layer in the canvas Tag. Update only swaps fills and toggles glow visibility, so it depends on
 * Build's child order: seven polygons, then the dot path, then the glow grid, whose first seven
 * children are segment groups and whose eighth is the dot group. Glow outlines are computed once,
 * by dilating each segment polygon.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Dorroren.WinUI.Rendering;

/// <summary>
/// Builds the visual tree for one seven-segment LED digit in a 24x38
/// logical slot, with an outline-offset glow around each lit segment.
/// </summary>
internal static class SegmentDigitView
{
    /// <summary>
    /// Maps the glyph's 180-unit height onto the 38-high slot, since 180 × 0.2111 ≈ 38; the
    /// 112-unit width becomes about 23.6.
    /// </summary>
    private const double DigitScale = 0.2111111111111111;
    private const double SlotWidth = 24;
    private const double SlotHeight = 38;
    /// <summary>
    /// Room around the glyph so the widest glow ring, offset 36, stays on the canvas; 112 + 2 × 40
    /// = 192 and 180 + 2 × 40 = 260 give the canvas size.
    /// </summary>
    private const double Pad = 40;
    private const double CanvasWidth = 192;
    private const double CanvasHeight = 260;

    // Stored as untranslated (x, y) pairs; Pad shifts them onto the canvas.
    private static readonly double[][] Segments =
    [
        [25, 0, 87, 0, 100, 13, 87, 26, 25, 26, 12, 13],   // a - top
        [88, 24, 112, 38, 112, 84, 99, 98, 86, 84, 86, 38], // b - top right
        [88, 96, 112, 110, 112, 156, 99, 180, 86, 156, 86, 110], // c - bottom right
        [25, 154, 87, 154, 100, 167, 87, 180, 25, 180, 12, 167], // d - bottom
        [0, 96, 26, 110, 26, 156, 13, 180, 0, 156],        // e - bottom left
        [0, 24, 26, 38, 26, 84, 13, 98, 0, 84],            // f - top left
        [25, 77, 87, 77, 100, 90, 87, 103, 25, 103, 12, 90], // g - middle
    ];

    /// <summary>
    /// Paired by index: each outline offset in glyph units uses the alpha at the same position, so
    /// the farthest ring is the faintest.
    /// </summary>
    private static readonly double[] GlowOffsets = [3, 8, 15, 24, 36];
    private static readonly double[] GlowAlphas = [0.40, 0.26, 0.17, 0.10, 0.055];
    /// <summary>
    /// Static initialisers run in textual order, so Segments and GlowOffsets are already set when
    /// this runs; the result is indexed by segment, then by offset.
    /// </summary>
    private static readonly double[][][] GlowSegments = BuildGlowSegments();

    private static readonly Windows.Foundation.Point DotCentre = new(107, 169);
    private const double DotRadius = 9;
    private const double HotCoreWhiteLerp = 0.35;
    private const double HotCoreAlpha = 0.5;

    /// <summary>Builds the fixed element tree once; see Update.</summary>
    public static UIElement Build(SegmentDigitViewModel model)
    {
        // The render transform shrinks the canvas from its top-left corner without changing
        // layout, and the margin of -8.444 is Pad × DigitScale = 40 × 0.2111, so the scaled glyph
        // starts at the slot origin.
        var grid = new Grid
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new ScaleTransform { ScaleX = DigitScale, ScaleY = DigitScale },
            RenderTransformOrigin = new Windows.Foundation.Point(0, 0),
            // Pulls the scaled Pad back so the glyph sits at the slot's origin.
            Margin = new Thickness(-8.444444444444445, -8.444444444444445, 0, 0),
        };

        // Brushes are in a–g order to match Segments, and these polygons become children 0–6, the
        // indices Update writes to.
        var fills = new Brush[] { model.A, model.B, model.C, model.D, model.E, model.F, model.G };
        for (int i = 0; i < Segments.Length; i++)
        {
            grid.Children.Add(Poly(Segments[i], fills[i]));
        }

        // The decimal point becomes child 7; its centre is shifted by Pad like the polygons, to
        // (147, 209).
        var dp = new Path
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            Stretch = Stretch.None,
            Fill = model.Dp,
            IsHitTestVisible = false,
            Data = new EllipseGeometry
            {
                Center = new Windows.Foundation.Point(DotCentre.X + Pad, DotCentre.Y + Pad),
                RadiusX = DotRadius,
                RadiusY = DotRadius,
            },
        };
        grid.Children.Add(dp);

        // GlowIntensity is read as a percentage, so 60 gives opacity 0.6; at zero or below no glow
        // layer is built, and Update never adds one afterwards.
        double glowOpacity = model.GlowIntensity / 100.0;
        if (glowOpacity > 0)
        {
            var glow = new Grid
            {
                Width = CanvasWidth,
                Height = CanvasHeight,
                IsHitTestVisible = false,
                Opacity = glowOpacity,
            };
            for (int s = 0; s < Segments.Length; s++)
            {
                // Segment groups become glow children 0–6 in segment order and the dot group
                // becomes child 7, the indices SyncGlow uses.
                glow.Children.Add(SegmentGlowGroup(s, model.LitColor));
            }
            glow.Children.Add(DotGlowGroup(model.LitColor));
            grid.Children.Add(glow);
            grid.Tag = glow; // where Update finds it later
            // Sets the starting visibility so segments that are unlit are collapsed from the first
            // frame.
            SyncGlow(glow, model);
        }

        var slot = new Grid
        {
            Width = SlotWidth,
            Height = SlotHeight,
            Margin = new Thickness(2, 0, 2, 0), // the 4px slot gap
        };
        slot.Children.Add(grid);

        return slot;
    }

    /// <summary>
    /// Updates a view built by <see cref="Build"/> in place to a new
    /// snapshot: swaps the segment and dot fills and re-toggles the
    /// glow groups' visibility.
    /// </summary>
    public static void Update(UIElement view, SegmentDigitViewModel model)
    {
        // Child 0 of the slot is the scaled canvas; the casts throw if the view was not produced
        // by Build.
        var grid = (Grid)((Grid)view).Children[0];
        var fills = new Brush[] { model.A, model.B, model.C, model.D, model.E, model.F, model.G };
        for (int i = 0; i < fills.Length; i++)
        {
            ((Polygon)grid.Children[i]).Fill = fills[i];
        }
        ((Path)grid.Children[fills.Length]).Fill = model.Dp;

        // No Tag means Build skipped the glow, so only the fills change.
        if (grid.Tag is Grid glowLayer)
        {
            SyncGlow(glowLayer, model);
        }
    }

    private static void SyncGlow(Grid glowLayer, SegmentDigitViewModel model)
    {
        for (int i = 0; i < Segments.Length; i++)
        {
            // SegmentsLit is read at indices 0–6 and DpLit for the dot; the glow polygons are
            // never rebuilt, only shown or collapsed.
            glowLayer.Children[i].Visibility =
                model.SegmentsLit[i] ? Visibility.Visible : Visibility.Collapsed;
        }
        glowLayer.Children[Segments.Length].Visibility =
            model.DpLit ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One segment's glow: progressively larger outline-offset
    /// polygons behind a bright hot core at the segment's own geometry.</summary>
    private static Grid SegmentGlowGroup(int segment, Windows.UI.Color lit)
    {
        var group = new Grid();
        // Largest offset first, so each smaller and brighter ring is added later and drawn on top
        // of it; the hot core is added last, over all of them.
        for (int v = GlowOffsets.Length - 1; v >= 0; v--)
        {
            group.Children.Add(Poly(GlowSegments[segment][v], GlowBrush(lit, GlowAlphas[v])));
        }
        group.Children.Add(Poly(Segments[segment], HotCoreBrush(lit)));
        return group;
    }

    private static Grid DotGlowGroup(Windows.UI.Color lit)
    {
        var group = new Grid();
        for (int v = GlowOffsets.Length - 1; v >= 0; v--)
        {
            // The dot's glow grows the radius instead of dilating a polygon, so the outer ring has
            // radius 9 + 36 = 45.
            group.Children.Add(DotPath(DotRadius + GlowOffsets[v], GlowBrush(lit, GlowAlphas[v])));
        }
        group.Children.Add(DotPath(DotRadius, HotCoreBrush(lit)));
        return group;
    }

    private static Path DotPath(double radius, Brush fill) => new()
    {
        Width = CanvasWidth,
        Height = CanvasHeight,
        Stretch = Stretch.None,
        Fill = fill,
        IsHitTestVisible = false,
        Data = new EllipseGeometry
        {
            Center = new Windows.Foundation.Point(DotCentre.X + Pad, DotCentre.Y + Pad),
            RadiusX = radius,
            RadiusY = radius,
        },
    };

    /// <summary>
    /// The cast truncates the alpha: 0.40 × 255 = 102, and 0.055 × 255 = 14.025 becomes 14.
    /// </summary>
    private static SolidColorBrush GlowBrush(Windows.UI.Color lit, double alpha) =>
        new(Windows.UI.Color.FromArgb((byte)(alpha * 255), lit.R, lit.G, lit.B));

    /// <summary>The lit colour lerped toward white, at half alpha.</summary>
    private static SolidColorBrush HotCoreBrush(Windows.UI.Color lit) => new(
        Windows.UI.Color.FromArgb(
            (byte)(HotCoreAlpha * 255),
            LerpToWhite(lit.R),
            LerpToWhite(lit.G),
            LerpToWhite(lit.B)));

    /// <summary>
    /// Moves the channel 35% of the way to 255, e.g. 100 + 155 × 0.35 = 154.25, which truncates to
    /// 154.
    /// </summary>
    private static byte LerpToWhite(byte channel) =>
        (byte)(channel + ((255 - channel) * HotCoreWhiteLerp));

    private static double[][][] BuildGlowSegments()
    {
        var result = new double[Segments.Length][][];
        for (int i = 0; i < Segments.Length; i++)
        {
            result[i] = new double[GlowOffsets.Length][];
            for (int v = 0; v < GlowOffsets.Length; v++)
            {
                // One dilated copy per segment and offset, 7 × 5 polygons in all.
                result[i][v] = Dilate(Segments[i], GlowOffsets[v]);
            }
        }

        return result;
    }

    /// <summary>
    /// Expands a convex polygon outward by distance d, mitring each vertex
    /// along the bisector of its two edge normals.
    /// </summary>
    private static double[] Dilate(double[] coords, double d)
    {
        // The shoelace sum gives twice the signed area, and its sign records the winding, so
        // Outward can choose the normal facing away from the interior whichever way the points
        // run.
        int n = coords.Length / 2;
        double area = 0;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            area += (coords[2 * i] * coords[(2 * j) + 1]) - (coords[2 * j] * coords[(2 * i) + 1]);
        }

        double sign = area > 0 ? 1 : -1;
        var result = new double[coords.Length];
        for (int i = 0; i < n; i++)
        {
            int prev = (i + n - 1) % n;
            int next = (i + 1) % n;
            (double ex, double ey) = Outward(prev, i);
            (double nx, double ny) = Outward(i, next);
            double mx = ex + nx, my = ey + ny;
            double len = Math.Sqrt((mx * mx) + (my * my));
            // Adjacent normals that cancel have no bisector, so the vertex moves along the
            // incoming edge's normal by d.
            if (len < 1e-9)
            {
                result[2 * i] = coords[2 * i] + (ex * d);
                result[(2 * i) + 1] = coords[(2 * i) + 1] + (ey * d);
                continue;
            }

            mx /= len;
            my /= len;
            // Dividing d by the cosine between the bisector and the edge normal keeps the new
            // vertex d away from both edge lines; for a right-angle corner with normals (0, -1)
            // and (1, 0), t = d√2 and the vertex moves by (d, -d).
            double t = d / ((mx * ex) + (my * ey));
            result[2 * i] = coords[2 * i] + (mx * t);
            result[(2 * i) + 1] = coords[(2 * i) + 1] + (my * t);
        }

        return result;

        // Unit normal pointing away from the interior, for edge runs.
        (double, double) Outward(int a, int b)
        {
            // Turns the edge direction a quarter turn to (dy, -dx), divides by the edge length for
            // unit size, and flips it by sign for the other winding.
            double dx = coords[2 * b] - coords[2 * a];
            double dy = coords[(2 * b) + 1] - coords[(2 * a) + 1];
            double l = Math.Sqrt((dx * dx) + (dy * dy));
            return (sign * dy / l, -sign * dx / l);
        }
    }

    private static Polygon Poly(double[] coords, Brush fill)
    {
        var points = new PointCollection();
        // Reads the coordinates in pairs, so a trailing odd value is ignored; Pad moves every
        // point onto the canvas.
        for (int i = 0; i + 1 < coords.Length; i += 2)
        {
            points.Add(new Windows.Foundation.Point(coords[i] + Pad, coords[i + 1] + Pad));
        }

        return new Polygon
        {
            Points = points,
            Fill = fill,
        };
    }
}
