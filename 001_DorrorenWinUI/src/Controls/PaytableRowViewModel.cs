/*
 * One row of the cabinet's win plan: what wins (the symbol line, or the prize's place on a club
 * master) and what it pays, with the cabinet lamps that light the row and its value.
 */
using Dorroren.Core;
using Dorroren.Layout;

namespace Dorroren.WinUI.Controls;

/// <summary>A win plan row, built by <see cref="WinPlanPanel.BuildRows"/>.</summary>
public sealed record PaytableRowViewModel(
    string Label,
    string Prize,
    ReelSymbol? Symbol,
    LampBinding? RowLamp,
    LampBinding? ValueLamp);
