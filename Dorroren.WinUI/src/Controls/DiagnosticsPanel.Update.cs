/*
 * DiagnosticsPanel's per-snapshot painter. Each refresh it paints, only where a value changed:
 * the community rows (right to play %, OXO credit/win/bank, box link), shown only when the
 * machine reports them; the audit meters (cash and tokens in and out, refills) as session and
 * lifetime columns with taken, paid out, percentage, P&L and drift against the target percentage,
 * plus their drift watermarks; the actual money rows (wagered and won in pence) likewise; and the
 * counters (games, losing streaks, loose-change route, cashbox and hopper levels). Session figures
 * count from baselines taken on the first snapshot (or by the clear buttons); a meter that falls
 * below its baseline was reset, and its baseline follows it down.
 */
using Dorroren.Core;
using Microsoft.UI.Xaml;

namespace Dorroren.WinUI.Controls;

public sealed partial class DiagnosticsPanel
{
    /// <summary>Paints the panel from one cabinet snapshot; ignored while only the stations list shows.</summary>
    public void Update(CabinetSnapshot snapshot)
    {
        // Returning before any painter means this call takes no baselines and records no last
        // values, so nothing is counted from a snapshot that arrives while only the stations list
        // shows.
        if (_connectionOnly) return;
        PaintCommunity(snapshot);
        PaintMeters(snapshot);
        PaintLive(snapshot);
        PaintCounters(snapshot);
    }

    private void PaintCommunity(CabinetSnapshot s)
    {
        _hasOxoCredit = s.OxoCreditPence.HasValue;
        _hasOxoWin = s.OxoWinPence.HasValue;
        _hasOxoBank = s.OxoBankPence.HasValue;
        // Each row's visibility is applied again from this snapshot, whether or not its value
        // changed, so a row can hide again when a later snapshot stops reporting its value.
        ApplyRowVisibility(PaceRow, s.PacePercent.HasValue, false);
        ApplyRowVisibility(OxoCreditRow, _hasOxoCredit, false);
        ApplyRowVisibility(OxoWinRow, _hasOxoWin, false);
        ApplyRowVisibility(OxoBankRow, _hasOxoBank, false);
        ApplyRowVisibility(OxoBoxLinkRow, s.OxoBoxLinkExpected == true, false);

        // Text is rewritten only when the value is present and differs from the last one shown; a
        // value that turns null leaves the old text in place, and the row is hidden instead.
        if (s.PacePercent is int pace && pace != _lastPacePercent)
        {
            _lastPacePercent = pace;
            PaceText.Text = $"{pace}%";
        }
        if (s.OxoCreditPence is int credit && credit != _lastOxoCreditPence)
        {
            _lastOxoCreditPence = credit;
            OxoCreditText.Text = FormatPence(credit);
        }
        if (s.OxoWinPence is int win && win != _lastOxoWinPence)
        {
            _lastOxoWinPence = win;
            OxoWinText.Text = FormatPence(win);
        }
        if (s.OxoBankPence is int bank && bank != _lastOxoBankPence)
        {
            _lastOxoBankPence = bank;
            OxoBankText.Text = FormatPence(bank);
        }
        // The link state is coded as -1 when no box link is expected, 1 for a fault and 0
        // otherwise, so expected with a null fault flag reads "OK". While it is -1 the last value
        // is kept, so the text is only rewritten when a reappearing link shows a different state
        // from before.
        int link = s.OxoBoxLinkExpected != true ? -1 : s.OxoBoxLinkFault == true ? 1 : 0;
        if (link >= 0 && link != _lastOxoBoxLink)
        {
            _lastOxoBoxLink = link;
            OxoBoxLinkText.Text = link == 1 ? "Fault" : "OK";
        }
    }

    private void PaintMeters(CabinetSnapshot s)
    {
        // Baselines come from the first snapshot painted; a meter the machine does not report yet
        // gets a null baseline here, and the fill-in below gives it one later.
        if (!_meterBaselinesSet)
        {
            _cashInBaseline = s.CashMeter;
            _cashOutBaseline = s.CashOut;
            _tokensInBaseline = s.TokensIn;
            _tokensOutBaseline = s.TokensOut;
            _refillsBaseline = s.Refills;
            _meterBaselinesSet = true;
        }
        // A meter that went backwards was cleared on the machine: its session restarts from there.
        if (MeterDropped(s.CashMeter, _cashInBaseline)) _cashInBaseline = s.CashMeter;
        if (MeterDropped(s.CashOut, _cashOutBaseline)) _cashOutBaseline = s.CashOut;
        if (MeterDropped(s.TokensIn, _tokensInBaseline)) _tokensInBaseline = s.TokensIn;
        if (MeterDropped(s.TokensOut, _tokensOutBaseline)) _tokensOutBaseline = s.TokensOut;
        if (MeterDropped(s.Refills, _refillsBaseline)) _refillsBaseline = s.Refills;
        // A meter that appears after the first snapshot counts its session from its first reading.
        _cashInBaseline ??= s.CashMeter;
        _cashOutBaseline ??= s.CashOut;
        _tokensInBaseline ??= s.TokensIn;
        _tokensOutBaseline ??= s.TokensOut;
        _refillsBaseline ??= s.Refills;

        // Every last value is stored before the early return, so the next snapshot compares
        // against this one even when nothing is painted now; the first call always paints because
        // _metersPainted is still false.
        bool changed = !_metersPainted
            || s.CashMeter != _lastCashInLife || s.CashOut != _lastCashOutLife
            || s.TokensIn != _lastTokensInLife || s.TokensOut != _lastTokensOutLife
            || s.Refills != _lastRefillsLife;
        _lastCashInLife = s.CashMeter;
        _lastCashOutLife = s.CashOut;
        _lastTokensInLife = s.TokensIn;
        _lastTokensOutLife = s.TokensOut;
        _lastRefillsLife = s.Refills;
        if (!changed) return;
        _metersPainted = true;

        // Session figures are the lifetime reading less its baseline, e.g. a cash meter of 1500
        // over a baseline of 1200 gives 300; any unknown side makes the figure null.
        int? inS = Since(s.CashMeter, _cashInBaseline);
        int? outS = Since(s.CashOut, _cashOutBaseline);
        int? tinS = Since(s.TokensIn, _tokensInBaseline);
        int? toutS = Since(s.TokensOut, _tokensOutBaseline);
        int? refS = Since(s.Refills, _refillsBaseline);
        // Lifetime totals combine the raw meters, while session totals combine the session deltas,
        // so both columns go through the same AuditMeterMath rules.
        int? takenLife = AuditMeterMath.TotalMoneyTaken(s.CashMeter, s.TokensIn);
        int? paidLife = AuditMeterMath.TotalMoneyPaidOut(s.CashOut, s.TokensOut);
        int? takenSess = AuditMeterMath.TotalMoneyTaken(inS, tinS);
        int? paidSess = AuditMeterMath.TotalMoneyPaidOut(outS, toutS);

        CashInSessText.Text = FormatPounds(inS);
        CashInLifeText.Text = FormatPounds(s.CashMeter);
        CashOutSessText.Text = FormatPounds(outS);
        CashOutLifeText.Text = FormatPounds(s.CashOut);
        TokensInSessText.Text = FormatPounds(tinS);
        TokensInLifeText.Text = FormatPounds(s.TokensIn);
        TokensOutSessText.Text = FormatPounds(toutS);
        TokensOutLifeText.Text = FormatPounds(s.TokensOut);
        RefillsSessText.Text = FormatPounds(refS);
        RefillsLifeText.Text = FormatPounds(s.Refills);
        TotalTakenSessText.Text = FormatPounds(takenSess);
        TotalTakenLifeText.Text = FormatPounds(takenLife);
        TotalPaidSessText.Text = FormatPounds(paidSess);
        TotalPaidLifeText.Text = FormatPounds(paidLife);
        PercentSessText.Text = FormatPercent(paidSess, takenSess);
        PercentLifeText.Text = FormatPercent(paidLife, takenLife);
        int pnlSess = AuditMeterMath.ProfitAndLoss(takenSess, paidSess);
        int pnlLife = AuditMeterMath.ProfitAndLoss(takenLife, paidLife);
        PnlSessText.Text = FormatPoundsSigned(pnlSess);
        PnlSessText.Foreground = PnlBrush(pnlSess);
        PnlLifeText.Text = FormatPoundsSigned(pnlLife);
        PnlLifeText.Foreground = PnlBrush(pnlLife);

        // Drift (ten-pence units): what the target percentage would have paid out less what was paid.
        long? driftLife = takenLife is int tl && paidLife is int pl ? DriftLong(tl, pl, s.TargetPercent) : null;
        long? driftSess = takenSess is int ts && paidSess is int ps ? DriftLong(ts, ps, s.TargetPercent) : null;
        // The watermarks move only when both drifts are known, so a snapshot missing a meter
        // neither widens nor resets the recorded extremes.
        if (driftLife is long dl && driftSess is long ds) _meterDrift.Observe(dl, ds);
        DriftSessText.Text = FormatPoundsSigned(Narrow(driftSess));
        DriftLifeText.Text = FormatPoundsSigned(Narrow(driftLife));
        MaxDriftSessText.Text = FormatPoundsSigned(Narrow(_meterDrift.MaxSess));
        MinDriftSessText.Text = FormatPoundsSigned(Narrow(_meterDrift.MinSess));
        MaxDriftLifeText.Text = FormatPoundsSigned(Narrow(_meterDrift.MaxLife));
        MinDriftLifeText.Text = FormatPoundsSigned(Narrow(_meterDrift.MinLife));
    }

    private void PaintLive(CabinetSnapshot s)
    {
        // Winnings come in ten-pence units and are widened to long pence, e.g. 37 becomes 370, so
        // long play cannot overflow an int.
        long wagered = WageredLaunchPence(s);
        long winnings = s.WinningsTenP * 10L;
        if (!_liveSeeded)
        {
            // After a relaunch the lifetime figures are the machine's own totals and the session
            // starts from here.
            _wageredSeedPence = _winningsSeedPence = 0;
            // The seeds are zero, so the lifetime figures are the machine's own totals, and the
            // session counts from this first snapshot: seeded at 5000 pence wagered, a later 5200
            // shows a session of 200.
            _wageredSessBasePence = wagered;
            _winningsSessBasePence = winnings;
            _liveSeeded = true;
        }
        // When neither total moved nothing is repainted and the drift watermarks are not observed
        // again.
        if (_livePainted && wagered == _lastWageredPence && winnings == _lastWinningsPence) return;
        _lastWageredPence = wagered;
        _lastWinningsPence = winnings;
        _livePainted = true;

        long wageredLife = wagered - _wageredSeedPence;
        long winningsLife = winnings - _winningsSeedPence;
        // Unlike the audit meters, the session base does not follow a drop; a total that falls
        // below its base shows a session of 0 instead of a negative amount, e.g. base 5000 and
        // total 300 give 0.
        long wageredSess = Math.Max(0, wagered - _wageredSessBasePence);
        long winningsSess = Math.Max(0, winnings - _winningsSessBasePence);
        long driftLife = DriftLong(wageredLife, winningsLife, s.TargetPercent);
        long driftSess = DriftLong(wageredSess, winningsSess, s.TargetPercent);
        _liveDrift.Observe(driftLife, driftSess);

        LiveWageredLifeText.Text = FormatPence(wageredLife);
        LiveWageredSessText.Text = FormatPence(wageredSess);
        LiveWinningsLifeText.Text = FormatPence(winningsLife);
        LiveWinningsSessText.Text = FormatPence(winningsSess);
        // P&L is wagered less winnings, so a positive figure is money the machine kept: 1000 pence
        // wagered and 800 won gives 200.
        LivePnlLifeText.Text = FormatPence(wageredLife - winningsLife);
        LivePnlLifeText.Foreground = PnlBrush(wageredLife - winningsLife);
        LivePnlSessText.Text = FormatPence(wageredSess - winningsSess);
        LivePnlSessText.Foreground = PnlBrush(wageredSess - winningsSess);
        // The percentage is winnings over wagered, the same paid-over-taken order the meter
        // columns use.
        LivePercentLifeText.Text = FormatPercentLong(winningsLife, wageredLife);
        LivePercentSessText.Text = FormatPercentLong(winningsSess, wageredSess);
        LiveDriftLifeText.Text = FormatPence(driftLife);
        LiveDriftSessText.Text = FormatPence(driftSess);
        LiveMaxDriftLifeText.Text = FormatPence(_liveDrift.MaxLife);
        LiveMinDriftLifeText.Text = FormatPence(_liveDrift.MinLife);
        LiveMaxDriftSessText.Text = FormatPence(_liveDrift.MaxSess);
        LiveMinDriftSessText.Text = FormatPence(_liveDrift.MinSess);
    }

    private void PaintCounters(CabinetSnapshot s)
    {
        // Each counter writes its text only when the value changed; "N0" groups thousands in the
        // current culture.
        if (s.GamesPlayed != _lastGamesPlayed)
        {
            _lastGamesPlayed = s.GamesPlayed;
            GamesText.Text = s.GamesPlayed.ToString("N0");
        }
        if (s.CurrentLosingStreak != _lastCurrentLosingStreak)
        {
            _lastCurrentLosingStreak = s.CurrentLosingStreak;
            CurrentLoseStreakText.Text = s.CurrentLosingStreak.ToString("N0");
        }
        if (s.LongestLosingStreak != _lastLongestLosingStreak)
        {
            _lastLongestLosingStreak = s.LongestLosingStreak;
            LoseStreakText.Text = s.LongestLosingStreak.ToString("N0");
        }
        // The all-time figure takes the larger of the machine's longest streak and the one still
        // running, so a current run of 15 shows before the machine's longest (say 12) catches up.
        // It never falls, even if the machine's counters are reset.
        _longestLosingStreakEver = Math.Max(_longestLosingStreakEver, Math.Max(s.LongestLosingStreak, s.CurrentLosingStreak));
        if (_longestLosingStreakEver != _lastLongestLosingStreakEver)
        {
            _lastLongestLosingStreakEver = _longestLosingStreakEver;
            EverLoseStreakText.Text = _longestLosingStreakEver.ToString("N0");
        }
        if (s.CoinDivertToCashbox != _lastCoinDivertToCashbox)
        {
            _lastCoinDivertToCashbox = s.CoinDivertToCashbox;
            CoinDivertText.Text = s.CoinDivertToCashbox ? "To cashbox" : "To hopper";
        }
        if (s.CashboxPence != _lastCashboxPence)
        {
            _lastCashboxPence = s.CashboxPence;
            CashboxText.Text = FormatPence(s.CashboxPence);
        }
        if (s.HopperIsTube != _lastHopperIsTube)
        {
            _lastHopperIsTube = s.HopperIsTube;
            HopperLevelLabel.Text = s.HopperIsTube ? "Tube Level" : "Hopper Level";
        }
        if (s.HopperLevelPence != _lastHopperLevelPence)
        {
            _lastHopperLevelPence = s.HopperLevelPence;
            HopperLevelText.Text = FormatPence(s.HopperLevelPence);
        }
        if (s.TokenHopperLevelPence != _lastTokenHopperLevelPence)
        {
            _lastTokenHopperLevelPence = s.TokenHopperLevelPence;
            // Label and value show or hide together, and only when the level changes, so a machine
            // without a token hopper keeps both collapsed.
            var vis = s.TokenHopperLevelPence.HasValue ? Visibility.Visible : Visibility.Collapsed;
            TokenHopperLabel.Visibility = TokenHopperText.Visibility = vis;
            TokenHopperText.Text = FormatPence(s.TokenHopperLevelPence);
        }
    }

    /// <summary>Meter units since the baseline; null while either is unknown.</summary>
    private static int? Since(int? current, int? baseline) =>
        current is int c && baseline is int b ? c - b : null;

    /// <summary>
    /// Turns the ten-pence drift back into the int the signed pounds formatter takes, keeping an
    /// unknown drift as null.
    /// </summary>
    private static int? Narrow(long? tenP) => tenP is long v ? (int)v : null;
}
