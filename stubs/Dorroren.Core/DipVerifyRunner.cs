/*
 * STAND-IN for the machine engine's DIP verification runner: this file executes no ROM code. The
 * real runner boots a machine per DIP setting, inserts money to measure the stake and soaks each
 * percentage setting. Here the checks are laid out from the profile's DIP plan exactly as the real
 * run would lay them out, but since no game can be played every measurement is empty: no credits
 * read, soaks of 0 spins, no prizes observed, all verdicts "not probed".
 */
namespace Dorroren.Core.Soak;

/// <summary>Verifies a ROM's DIP plan by playing it (stand-in: lays out the checks, measures nothing).</summary>
public static class DipVerifyRunner
{
    private const string StandIn = "the machine engine is a stand-in and runs no ROM code";

    public static DipVerifyRomResult VerifyRom(byte[] rom, RomProfile profile, string? sha, string? romFile,
        DipVerifyConfig config, int threads, Action<DipVerifyProgress> progress, CancellationToken ct)
    {
        var plan = profile.Dip;
        var bytes = config.OnlyDipByte is { } only ? [only] : Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
        var switches = new DipSwitches();

        var stakes = new List<DipStakeCheck>();
        if (config.RunStakePhase)
        {
            foreach (var b in FirstPerIndex(bytes, DipPlan.CostIndex))
            {
                ct.ThrowIfCancellationRequested();
                switches.LoadByte(b);
                var index = DipPlan.CostIndex(switches);
                progress(new DipVerifyProgress("Stake", stakes.Count, 4, plan.Cost(switches)));
                stakes.Add(new DipStakeCheck
                {
                    CostIndex = index, DipByte = b, CostLabel = plan.Cost(switches),
                    CreditsApplied = -1, InsertedPence = 0, RealisedPencePerCredit = null,
                    Verdict = DipVerifyVerdict.NotProbed,
                });
            }
        }

        var percents = new List<DipPercentCheck>();
        if (config.RunPercentPhase)
        {
            foreach (var b in FirstPerIndex(bytes, DipPlan.PercentIndex))
            {
                ct.ThrowIfCancellationRequested();
                switches.LoadByte(b);
                var target = plan.Percent(switches);
                progress(new DipVerifyProgress("Percentage", percents.Count, 8, $"{target}%"));
                var soak = SoakResult.From(new SoakProgress
                {
                    Spins = 0, TargetSpins = config.Soak.TargetSpins, PriceLabel = plan.Cost(switches), TargetPercent = target,
                }, config.Soak.RtpTolerancePercent);
                var spec = new DipPercentSpec("DIP3/4/5", DipPlan.PercentIndex(switches), b, target);
                // Nothing was played, so the realised RTP is 0 and falls short of the claim by all of it.
                percents.Add(new DipPercentCheck(new DipPercentSweep(spec, soak, -target), DipVerifyVerdict.NotProbed));
            }
        }

        var prizes = new List<DipPrizeCheck>();
        foreach (var b in FirstPerIndex(bytes, DipPlan.PrizeIndex))
        {
            switches.LoadByte(b);
            prizes.Add(new DipPrizeCheck
            {
                PrizeIndex = DipPlan.PrizeIndex(switches),
                Entries = plan.PrizeLadder(switches).Select(p => new DipPrizeEntry(p, false)).ToList(),
                OffLadderWins = [],
                Verdict = DipVerifyVerdict.NotProbed,
            });
        }
        progress(new DipVerifyProgress("Done", 1, 1, StandIn));

        return new DipVerifyRomResult
        {
            RomFile = romFile ?? "",
            RomSha = sha ?? "",
            Stakes = stakes,
            Percents = percents,
            Prizes = prizes,
            PayoutOffLabel = plan.PayoutOff,
            PayoutOnLabel = plan.PayoutOn,
            SkipReason = config.RunPercentPhase ? $"0 spins played: {StandIn}" : null,
        };
    }

    /// <summary>The first DIP byte (in order) for each distinct value of a switch group's index.</summary>
    private static IEnumerable<byte> FirstPerIndex(IEnumerable<byte> bytes, Func<DipSwitches, int> index)
    {
        var seen = new HashSet<int>();
        var s = new DipSwitches();
        foreach (var b in bytes)
        {
            s.LoadByte(b);
            if (seen.Add(index(s))) yield return b;
        }
    }
}
