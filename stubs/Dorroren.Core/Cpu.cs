/*
 * STAND-IN for the machine engine's CPU and security chip: this file executes no ROM code.
 * Z80 and SecEntropy keep only the two randomness sources a seeded soak run swaps out; with no
 * CPU or security chip running, nothing in the stand-in reads them.
 */
namespace Dorroren.Core.Cpu;

/// <summary>Stand-in for the Z80 core: only the source of the R register's value at reset.</summary>
public static class Z80
{
    /// <summary>Gives the R register's value at reset; swapped for a fixed value by seeded runs.</summary>
    public static Func<byte> ResetRSource { get; set; } = () => (byte)Random.Shared.Next(256);
}

/// <summary>Stand-in for the security chip's entropy: only its seed source.</summary>
public static class SecEntropy
{
    /// <summary>Gives the security chip's seed; swapped for a fixed value by seeded runs.</summary>
    public static Func<uint> SeedSource { get; set; } = () => (uint)Random.Shared.NextInt64(uint.MaxValue + 1L);
}
