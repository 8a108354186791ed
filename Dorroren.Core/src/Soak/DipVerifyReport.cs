/*
 * Writes the report of a DIP verification run: a readable text file with one block per ROM (its
 * stake, percentage and prize checks and their verdicts) and a CSV with one row per check, both
 * named by the run's time stamp in the given folder.
 */
using System.Globalization;
using System.Text;

namespace Dorroren.Core.Soak;

/// <summary>What a DIP verification report covers.</summary>
public sealed record DipVerifyReportData
{
    public IReadOnlyList<DipVerifyRomResult> Roms { get; init; } = [];
    public int TargetSpins { get; init; }
    public double RtpTolerancePercent { get; init; }
    public uint? Seed { get; init; }
    public int Threads { get; init; }
    public IReadOnlyList<string> SkippedRoms { get; init; } = [];
}

/// <summary>Writes DIP verification reports.</summary>
public static class DipVerifyReport
{
    /// <returns>The text report's path, the CSV's path and the number of checks written.</returns>
    public static (string TextPath, string CsvPath, int Checks) Write(DipVerifyReportData data, string folder, string stamp)
    {
        // Creating the folder first means the two file writes at the end never fail for lack of a
        // directory.
        Directory.CreateDirectory(folder);
        // Every number goes through the invariant culture, so the report reads the same on any
        // machine locale.
        var inv = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        // Each later row fills these seven columns in this order.
        var csv = new StringBuilder("rom,phase,index,dip,claim,measured,verdict\n");
        // A null seed is printed as "random".
        text.AppendLine(inv, $"DIP verification {stamp}: {data.TargetSpins} spins per setting, tolerance {data.RtpTolerancePercent:0.0}%, seed {(data.Seed?.ToString(inv) ?? "random")}, {data.Threads} threads");
        // Counts one per stake, percent and prize row, so it equals the number of CSV data rows.
        var checks = 0;
        foreach (var rom in data.Roms)
        {
            text.AppendLine().AppendLine(inv, $"{rom.RomFile} ({rom.RomSha})");
            foreach (var s in rom.Stakes)
            {
                // A negative credit count means the reading could not be taken. For example, 4
                // credits applied for 100p shows as "4 credits for 100p".
                var measured = s.CreditsApplied >= 0 ? $"{s.CreditsApplied} credits for {s.InsertedPence}p" : "unreadable";
                text.AppendLine(inv, $"  stake cost{s.CostIndex} 0x{s.DipByte:X2} claimed {s.CostLabel} -> {measured}  {s.Verdict}");
                csv.AppendLine(inv, $"{Csv(rom.RomFile)},stake,{s.CostIndex},{s.DipByte},{Csv(s.CostLabel)},{Csv(measured)},{s.Verdict}");
                checks++;
            }
            foreach (var p in rom.Percents)
            {
                var spec = p.Sweep.Spec;
                // A sweep with no soak reads "no soak data". Otherwise RTP is given to two places,
                // e.g. "97.50% over 10000 spins".
                var measured = p.Sweep.Soak is { } soak ? string.Create(inv, $"{soak.RtpPercent:0.00}% over {soak.Spins} spins") : "no soak data";
                text.AppendLine(inv, $"  percent {spec.SelectorLabel} {spec.SelectorIndex} 0x{spec.DipByte:X2} claimed {spec.TargetPercent}% -> {measured}  {p.Verdict}");
                csv.AppendLine(inv, $"{Csv(rom.RomFile)},percent,{spec.SelectorIndex},{spec.DipByte},{spec.TargetPercent}%,{Csv(measured)},{p.Verdict}");
                checks++;
            }
            foreach (var z in rom.Prizes)
            {
                // Entries of 100, 50 and 20 give "£100/£50/£20". The observed list keeps only the
                // entries seen during the run.
                var ladder = string.Join("/", z.Entries.Select(e => $"£{e.PrizeGbp}"));
                var seen = string.Join("/", z.Entries.Where(e => e.Observed).Select(e => $"£{e.PrizeGbp}"));
                text.AppendLine(inv, $"  prize {z.PrizeIndex} ladder {ladder} -> observed {(seen.Length > 0 ? seen : "none")}, {z.OffLadderWins.Count} off-ladder  {z.Verdict}");
                // Prize rows have no DIP byte, so that column is left empty. An empty observed
                // list stays an empty cell here, while the text report shows "none".
                csv.AppendLine(inv, $"{Csv(rom.RomFile)},prize,{z.PrizeIndex},,{Csv(ladder)},{Csv(seen)},{z.Verdict}");
                checks++;
            }
            // The payout labels are listed but never checked and add nothing to the count.
            text.AppendLine(inv, $"  payout off: {rom.PayoutOffLabel} / on: {rom.PayoutOnLabel}  NOT TESTED");
            if (!string.IsNullOrEmpty(rom.SkipReason)) text.AppendLine(inv, $"  (percentage phase skipped: {rom.SkipReason})");
        }
        // Skipped ROMs appear only in the text report, never as CSV rows.
        if (data.SkippedRoms.Count > 0) text.AppendLine().AppendLine("Skipped: " + string.Join(", ", data.SkippedRoms));

        // Both files carry the run's stamp. A repeated stamp overwrites the earlier pair.
        var textPath = Path.Combine(folder, $"dipverify-{stamp}.txt");
        var csvPath = Path.Combine(folder, $"dipverify-{stamp}.csv");
        File.WriteAllText(textPath, text.ToString());
        File.WriteAllText(csvPath, csv.ToString());
        return (textPath, csvPath, checks);
    }

    /// <summary>
    /// A value with a comma or quote is wrapped in quotes with inner quotes doubled, e.g. a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string Csv(string value) => value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
