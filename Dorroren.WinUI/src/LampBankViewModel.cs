/*
 * Turns a byte of lamp flags into a named bank of lamps, one per bit starting at firstBit.
 */
using Dorroren.Layout;
using Windows.System;

namespace Dorroren.WinUI;

public sealed record LampBankViewModel(string Name, LampViewModel[] Lamps)
{
    public static LampBankViewModel From(string name, byte value, int firstBit, int count) =>
        new(name, Enumerable.Range(firstBit, count)
            .Select(bit => new LampViewModel(bit, (value & (1 << bit)) != 0))
            .ToArray());
}
