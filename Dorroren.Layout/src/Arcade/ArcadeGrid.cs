/*
 * Arcade mode tiles a monitor with machine windows, one child process per cell. ArcadeGrid plans
 * the cells over the work area (square-or-narrower cells, the block placed left, centred or
 * right), fits each machine's canvas aspect into its cell at one common size, and suggests a grid
 * for a screen. ArcadeWindowArgument is the "--window x,y,w,h" value a child is started with.
 */
using System.Globalization;

namespace Dorroren.Layout.Arcade;

/// <summary>Where the grid sits across the screen when its cells do not fill the width.</summary>
public enum ArcadeAnchor
{
    Left,
    Centre,
    Middle = Centre,
    Right,
}

/// <summary>A window rectangle in screen pixels.</summary>
public readonly record struct ArcadeCell(int X, int Y, int Width, int Height);

/// <summary>Arcade grid planning.</summary>
public static class ArcadeGrid
{
    /// <summary>The smallest cell side, in DIPs, a suggested grid keeps.</summary>
    private const double MinCellDip = 320;

    /// <summary>
    /// Splits the area (x, y, w, h) into <paramref name="columns"/> x <paramref name="rows"/>
    /// cells, row by row. A cell is a row high and at most as wide as it is high (cabinets are
    /// about square), so a wide screen leaves a margin the anchor places the block in.
    /// </summary>
    public static IReadOnlyList<ArcadeCell> PlanCells(
        int x, int y, int w, int h, int columns, int rows, ArcadeAnchor anchor, double displayScale)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        int cellH = Math.Max(1, h / rows);
        int cellW = Math.Max(1, Math.Min(w / columns, cellH));
        int spare = Math.Max(0, w - (cellW * columns));
        int left = x + anchor switch
        {
            ArcadeAnchor.Left => 0,
            ArcadeAnchor.Right => spare,
            _ => spare / 2,
        };
        var cells = new List<ArcadeCell>(columns * rows);
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                cells.Add(new ArcadeCell(left + (c * cellW), y + (r * cellH), cellW, cellH));
            }
        }

        return cells;
    }

    /// <summary>
    /// One window per cell with that machine's canvas aspect (width / height), all at one common
    /// height: the largest height at which every machine fits its cell. Each window is centred in
    /// its cell and sized in whole DIPs. A non-positive aspect counts as square.
    /// </summary>
    public static IReadOnlyList<ArcadeCell> FitUniformWindows(
        IReadOnlyList<ArcadeCell> cells, double[] canvasAspects, double displayScale)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(canvasAspects);
        if (cells.Count == 0) return Array.Empty<ArcadeCell>();
        double scale = displayScale > 0 ? displayScale : 1.0;
        double Aspect(int i) => i < canvasAspects.Length && canvasAspects[i] > 0 ? canvasAspects[i] : 1.0;

        double height = double.MaxValue;
        for (int i = 0; i < cells.Count; i++)
        {
            height = Math.Min(height, Math.Min(cells[i].Height, cells[i].Width / Aspect(i)));
        }

        height = Math.Max(1, Math.Floor(height / scale) * scale);
        var fitted = new List<ArcadeCell>(cells.Count);
        for (int i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            int winH = (int)Math.Min(cell.Height, height);
            int winW = (int)Math.Min(cell.Width, Math.Max(1, Math.Floor(height * Aspect(i) / scale) * scale));
            fitted.Add(new ArcadeCell(cell.X + ((cell.Width - winW) / 2), cell.Y + ((cell.Height - winH) / 2), winW, winH));
        }

        return fitted;
    }

    /// <summary>
    /// A grid for a w x h pixel area: as many rows as keep a cell at least 320 DIPs high, then as
    /// many square cells across as fit, capped at <see cref="ArcadeSelector.MaxInstances"/>.
    /// </summary>
    public static (int Columns, int Rows) Suggest(int w, int h, double displayScale)
    {
        double scale = displayScale > 0 ? displayScale : 1.0;
        int rows = Math.Max(1, (int)(h / scale / MinCellDip));
        int columns = Math.Max(1, w / Math.Max(1, h / rows));
        while (columns * rows > ArcadeSelector.MaxInstances)
        {
            if (columns >= rows && columns > 1) columns--;
            else if (rows > 1) rows--;
            else break;
        }

        return (columns, rows);
    }
}

/// <summary>The "--window" argument of an arcade child: "x,y,w,h" in screen pixels.</summary>
public static class ArcadeWindowArgument
{
    public static string Format(ArcadeCell cell) =>
        string.Create(CultureInfo.InvariantCulture, $"{cell.X},{cell.Y},{cell.Width},{cell.Height}");

    /// <summary>Parses "x,y,w,h" (whole numbers; width and height positive).</summary>
    public static bool TryParse(string? text, out ArcadeCell cell)
    {
        cell = default;
        var parts = (text ?? "").Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 4) return false;
        var values = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i])) return false;
        }

        if (values[2] <= 0 || values[3] <= 0) return false;
        cell = new ArcadeCell(values[0], values[1], values[2], values[3]);
        return true;
    }
}
