/*
 * The cabinet's WIN PLAN panel: one row per prize, the best first, each showing the winning
 * symbol line and its award under the current DIP settings. The rows come from the machine's
 * symbol plan and the DIP plan's prize ladder (BuildRows); a club master, which has no reels of
 * its own, lists the ladder's prizes by place. The rows are laid out as a stack, a pyramid
 * (centred, narrowing downwards) or a two-column grid. ApplyLampState lights a row while its
 * cabinet lamp is lit, as the machine's own win plan glass does.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Dorroren.WinUI.Controls;

/// <summary>The win plan: prize rows from <see cref="BuildRows"/>, lit from the cabinet lamps.</summary>
public sealed class WinPlanPanel : UserControl
{
    private static readonly Color RowIdle = Color.FromArgb(0x40, 0x20, 0x18, 0x10);
    private static readonly Color RowLit = Color.FromArgb(0xFF, 0xF0, 0xB4, 0x29);
    private static readonly Color TextIdle = Color.FromArgb(0xFF, 0xE8, 0xE0, 0xD0);
    private static readonly Color TextLit = Color.FromArgb(0xFF, 0x1A, 0x12, 0x08);

    private readonly Grid _root = new();
    private readonly List<(PaytableRowViewModel Row, Border Box, TextBlock Label, TextBlock Prize)> _rows = new();
    private WinPlanArrangement _arrangement;

    public WinPlanPanel()
    {
        Content = _root;
    }

    /// <summary>How the rows are laid out; changing it re-lays the current rows.</summary>
    public WinPlanArrangement Arrangement
    {
        get => _arrangement;
        set
        {
            _arrangement = value;
            Update(_rows.Select(r => r.Row).ToList());
        }
    }

    /// <summary>
    /// The rows for the machine's current DIP settings: winning symbols in rank order paired with
    /// the selected prize ladder (jackpot first); a club master lists the ladder by place. Row
    /// <c>i</c> takes lamp <c>i</c> of <paramref name="rowLamps"/> and <paramref name="valueLamps"/>.
    /// </summary>
    public static IReadOnlyList<PaytableRowViewModel> BuildRows(bool isMultiNodeMaster, EmulatorHost host,
        LayoutDocument document, DipSwitches dip, IReadOnlyList<LampBinding>? rowLamps, IReadOnlyList<LampBinding>? valueLamps)
    {
        var ladder = host.DipPlan.PrizeLadder(dip);
        bool jackpotInTokens = host.DipPlan.JackpotInTokens(dip);
        var symbols = host.Symbols;
        var winning = isMultiNodeMaster
            ? new List<ReelSymbol>()
            : symbols.DefinedSymbols.Where(symbols.IsWinning).OrderBy(symbols.Rank).ToList();
        int count = isMultiNodeMaster ? ladder.Count : winning.Count;

        var rows = new List<PaytableRowViewModel>(count);
        for (int i = 0; i < count; i++)
        {
            string prize = isMultiNodeMaster
                ? (i == 0 ? "Jackpot" : $"Prize {i + 1}")
                : $"3 x {symbols.Glyph(winning[i])}";
            string value = i < ladder.Count
                ? $"£{ladder[i]}" + (i == 0 && jackpotInTokens ? " tokens" : "")
                : "";
            rows.Add(new PaytableRowViewModel(
                prize,
                value,
                rowLamps is not null && i < rowLamps.Count ? rowLamps[i] : null,
                valueLamps is not null && i < valueLamps.Count ? valueLamps[i] : null));
        }
        return rows;
    }

    /// <summary>Shows <paramref name="rows"/>, replacing what was shown.</summary>
    public void Update(IReadOnlyList<PaytableRowViewModel> rows)
    {
        _rows.Clear();
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();

        int columns = _arrangement == WinPlanArrangement.Grid ? 2 : 1;
        for (int c = 0; c < columns; c++) _root.ColumnDefinitions.Add(new ColumnDefinition());
        int rowCount = (rows.Count + columns - 1) / columns;
        for (int r = 0; r < rowCount; r++) _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var label = new TextBlock { Text = row.Prize, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(TextIdle) };
            var prize = new TextBlock { Text = row.Value, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(TextIdle), Margin = new Thickness(12, 0, 0, 0) };
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            line.Children.Add(label);
            line.Children.Add(prize);
            var box = new Border
            {
                Background = new SolidColorBrush(RowIdle),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = line,
            };
            if (_arrangement == WinPlanArrangement.Pyramid)
            {
                // Each row is inset a little more than the one above it.
                double inset = 8 * i;
                box.Margin = new Thickness(inset, 1, inset, 1);
            }
            Grid.SetRow(box, i / columns);
            Grid.SetColumn(box, i % columns);
            _root.Children.Add(box);
            _rows.Add((row, box, label, prize));
        }
    }

    /// <summary>Lights each row and value while its lamp is lit; <paramref name="lampLevel"/> gives a lamp's level (0 off).</summary>
    public void ApplyLampState(Func<int, byte, int> lampLevel)
    {
        foreach (var (row, box, label, prize) in _rows)
        {
            // A row without its own value lamp lights its value with the row.
            row.ApplyLampState(lampLevel);
            bool rowLit = row.RowLevel >= 1;
            bool valueLit = row.ValueLevel >= 1;
            ((SolidColorBrush)box.Background).Color = rowLit ? RowLit : RowIdle;
            ((SolidColorBrush)label.Foreground).Color = rowLit ? TextLit : TextIdle;
            ((SolidColorBrush)prize.Foreground).Color = valueLit || rowLit ? (rowLit ? TextLit : RowLit) : TextIdle;
        }
    }
}
