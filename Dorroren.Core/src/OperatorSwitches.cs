/*
 * The engineer's switches inside the cabinet (doors, hopper level and refill, test button) and
 * the input line each is wired to on a given machine. A switch without a line is not fitted.
 */
namespace Dorroren.Core;

/// <summary>A switch inside the cabinet.</summary>
public enum OperatorSwitch
{
    DoorOpen,
    CashboxDoor,
    /// <summary>Holds the door switch closed while the door is open (engineer's defeat key).</summary>
    DoorDefeat,
    HopperLevelOk,
    HopperRefillPending,
    HopperTopUp,
    /// <summary>The engineer's test button; <see cref="TestSwitch"/> names the same switch.</summary>
    Test,
    TestSwitch = Test,
}

/// <summary>An input line: port and bit mask.</summary>
public sealed record OperatorSwitchLine(int Port, byte Mask);

/// <summary>Which input line each operator switch is wired to on one machine, and its label.</summary>
public sealed class OperatorSwitchMap(IReadOnlyDictionary<OperatorSwitch, OperatorSwitchLine> lines)
{
    private readonly IReadOnlyDictionary<OperatorSwitch, OperatorSwitchLine> _lines = lines;

    /// <summary>The line the switch is wired to, or null when the machine has no such switch.</summary>
    public OperatorSwitchLine? Line(OperatorSwitch which) => _lines.GetValueOrDefault(which);

    /// <summary>The switch's plain English name.</summary>
    public string Label(OperatorSwitch which) => which switch
    {
        OperatorSwitch.DoorOpen => "Door open",
        OperatorSwitch.CashboxDoor => "Cashbox door open",
        OperatorSwitch.DoorDefeat => "Door defeat",
        OperatorSwitch.HopperLevelOk => "Hopper level OK",
        OperatorSwitch.HopperRefillPending => "Hopper refill",
        OperatorSwitch.HopperTopUp => "Hopper top-up",
        _ => "Test",
    };
}
