/*
 * One row of the win-plan (paytable) panel: the prize and its value as shown, and the cabinet lamps
 * that light the row and its value on the real glass. WinPlanPanel.BuildRows makes the rows from
 * the machine's DIP plan; the panel feeds lamp levels in (0 off, 1 dim, 2 or more lit) and the row
 * raises property changes only when a level really changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dorroren.Layout;

namespace Dorroren.WinUI;

/// <summary>A paytable row: prize text, value text and the lamp state of both.</summary>
public sealed class PaytableRowViewModel : ObservableObject
{
    private int _rowLevel;
    private int _valueLevel;

    public PaytableRowViewModel(string prize, string value, LampBinding? rowLamp = null, LampBinding? valueLamp = null)
    {
        Prize = prize;
        Value = value;
        RowLamp = rowLamp;
        ValueLamp = valueLamp;
    }

    /// <summary>What the row pays for, e.g. "Jackpot" or "3 x Bell".</summary>
    public string Prize { get; }

    /// <summary>The prize as shown, e.g. "£25".</summary>
    public string Value { get; }

    /// <summary>The lamp behind the row on the glass, if it has one.</summary>
    public LampBinding? RowLamp { get; }

    /// <summary>The lamp behind the value, if it has its own.</summary>
    public LampBinding? ValueLamp { get; }

    /// <summary>Level of <see cref="RowLamp"/>: 0 off, 1 dim, 2+ lit.</summary>
    public int RowLevel { get => _rowLevel; private set => SetProperty(ref _rowLevel, value); }

    /// <summary>Level of <see cref="ValueLamp"/>, or of the row lamp when the value has none.</summary>
    public int ValueLevel { get => _valueLevel; private set => SetProperty(ref _valueLevel, value); }

    /// <summary>Read both lamps through <paramref name="level"/> (port, mask → level).</summary>
    public void ApplyLampState(Func<int, byte, int> level)
    {
        RowLevel = RowLamp is { } row ? level(row.Port, row.Mask) : 0;
        ValueLevel = ValueLamp is { } value ? level(value.Port, value.Mask) : RowLevel;
    }
}
