/*
 * A snapshot of the eight-way DIP switch bank. Switch n (1-based) is bit n-1 of the packed byte,
 * lowest switch first. The snapshot is mutable so a window can flip switches before writing them.
 */
namespace Dorroren.Core;

/// <summary>The state of the eight DIP switches.</summary>
public sealed class DipSwitches
{
    /// <summary>The switches packed into a byte (bit 0 = switch 1); null until a value is loaded or set.</summary>
    public byte? PackedValue { get; private set; }

    public bool Switch1On => IsOn(1);
    public bool Switch2On => IsOn(2);
    public bool Switch3On => IsOn(3);
    public bool Switch4On => IsOn(4);
    public bool Switch5On => IsOn(5);
    public bool Switch6On => IsOn(6);
    public bool Switch7On => IsOn(7);
    public bool Switch8On => IsOn(8);

    /// <summary>True when switch <paramref name="switchNumber"/> (1–8) is on.</summary>
    public bool IsOn(int switchNumber)
    {
        CheckNumber(switchNumber);
        return ((PackedValue ?? 0) & (1 << (switchNumber - 1))) != 0;
    }

    /// <summary>Turns switch <paramref name="switchNumber"/> (1–8) on or off.</summary>
    public void Set(int switchNumber, bool on)
    {
        CheckNumber(switchNumber);
        var mask = 1 << (switchNumber - 1);
        var value = PackedValue ?? 0;
        PackedValue = (byte)(on ? value | mask : value & ~mask);
    }

    /// <summary>Loads all eight switches from a packed byte.</summary>
    public void LoadByte(byte value) => PackedValue = value;

    private static void CheckNumber(int switchNumber)
    {
        if (switchNumber is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(switchNumber), switchNumber, "DIP switches are numbered 1 to 8.");
    }
}
