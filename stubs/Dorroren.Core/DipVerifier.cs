/*
 * STAND-IN for the machine engine's DIP verifier: this file executes no ROM code. The real verifier
 * boots the ROM under each DIP setting and reads what the game did through the CPU. Here there is
 * no CPU, so every setting in the asked scope is listed with the spins actually played (none) and
 * the verdict "not probed", the report is written, and AllPass is false whenever anything was due.
 */
using System.Globalization;
using System.Text;

namespace Dorroren.Core.Roms;

/// <summary>Which DIP settings a verification run covers.</summary>
public enum DipVerificationScope
{
    /// <summary>All 256 switch combinations.</summary>
    Everything,
    /// <summary>The percentage switches (DIP 3-5) with the others as they are now.</summary>
    Percentage,
    /// <summary>Only the switches as they are now.</summary>
    Current,
    /// <summary>The stake switches (DIP 1-2) with the others as they are now.</summary>
    Stake,
}

/// <summary>A ROM's file name and the base name its reports are named by.</summary>
public sealed record LayoutRom(string FileName, string BaseName)
{
    /// <summary>Takes the file name of a ROM path such as "roms/game_v2.p1" and its name without the extension.</summary>
    public static LayoutRom Parse(string romName)
    {
        var file = Path.GetFileName(romName ?? "");
        return new LayoutRom(file, Path.GetFileNameWithoutExtension(file));
    }
}

/// <summary>
/// Stand-in for a look into a running machine's CPU: what the stand-in holds (ROM identity, RAM and
/// switches). It has no registers, because no ROM code runs.
/// </summary>
public sealed class CpuIntrospection(string romSha, byte dipByte, byte[] ram)
{
    public string RomSha { get; } = romSha;
    public byte DipByte { get; } = dipByte;
    public ReadOnlyMemory<byte> Ram { get; } = ram;
}

/// <summary>One DIP setting's line in a verification report.</summary>
public sealed record DipVerifierCheck(byte DipByte, int SpinsPlayed, int SpinsAsked, bool Consistent, string Note);

/// <summary>The outcome of a verification run.</summary>
public sealed record DipVerifierReport(IReadOnlyList<DipVerifierCheck> Checks, string ReportFile)
{
    /// <summary>True only when there were checks and every one was found consistent.</summary>
    public bool AllPass => Checks.Count > 0 && Checks.All(c => c.Consistent);
}

/// <summary>Checks that the ROM does what each DIP setting claims (stand-in: nothing can be probed).</summary>
public static class DipVerifier
{
    /// <param name="root">Folder the report is written under (in its dipverify subfolder).</param>
    /// <param name="history">The caller's run history; the stand-in does not read it.</param>
    public static DipVerifierReport Run(string root, LayoutRom rom, CpuIntrospection cpu, object? history,
        DipVerificationScope scope, int samples, double tolerancePct, CancellationToken ct, Action<string, int, int> progress)
    {
        var bytes = DipBytes(scope, cpu.DipByte);
        var checks = new List<DipVerifierCheck>(bytes.Count);
        for (var i = 0; i < bytes.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress("Checking", i, bytes.Count);
            checks.Add(new DipVerifierCheck(bytes[i], 0, samples, false,
                "not probed: the machine engine is a stand-in and runs no ROM code"));
        }
        progress("Checking", bytes.Count, bytes.Count);

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var relative = Path.Combine("dipverify", $"{rom.BaseName}-{stamp}.txt");
        var report = new DipVerifierReport(checks, relative);
        var full = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, $"DIP verification of {rom.FileName} (SHA-256 {cpu.RomSha}), scope {scope}, " +
            $"{samples} spins per setting, tolerance {tolerancePct.ToString("0.0", CultureInfo.InvariantCulture)}%\n\n" + FormatResult(report) + "\n");
        return report;
    }

    /// <summary>One line per setting, then a tally.</summary>
    public static string FormatResult(DipVerifierReport report)
    {
        var sb = new StringBuilder();
        foreach (var c in report.Checks)
            sb.AppendLine(CultureInfo.InvariantCulture, $"0x{c.DipByte:X2}  {c.SpinsPlayed}/{c.SpinsAsked} spins  {(c.Consistent ? "consistent" : c.Note)}");
        var ok = report.Checks.Count(c => c.Consistent);
        sb.Append(CultureInfo.InvariantCulture, $"{ok} of {report.Checks.Count} settings consistent.");
        return sb.ToString();
    }

    /// <summary>The packed DIP bytes a scope covers; DIP n is bit n-1.</summary>
    internal static IReadOnlyList<byte> DipBytes(DipVerificationScope scope, byte current) => scope switch
    {
        DipVerificationScope.Everything => Enumerable.Range(0, 256).Select(b => (byte)b).ToList(),
        DipVerificationScope.Percentage => Enumerable.Range(0, 8).Select(v => (byte)((current & ~0x1C) | (v << 2))).ToList(),
        DipVerificationScope.Stake => Enumerable.Range(0, 4).Select(v => (byte)((current & ~0x03) | v)).ToList(),
        _ => [current],
    };
}
