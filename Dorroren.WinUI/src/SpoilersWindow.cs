/*
 * Polls the emulator host four times a second and turns each captured cabinet snapshot into
 * read-only text panels. Each tick runs TrackOutcomes, which turns growth in the games-played
 * counter into per-spin outcomes. It then paints the ribbon and run statistics from the window's
 * own accumulated history, and paints the compensator panel straight from the snapshot. History,
 * the current run and the longest losing run live only in this window, so they start empty each
 * time it opens. Paying symbols are ranked cheapest first on every paint, and that order maps
 * winning classes to glyphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorroren.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Dorroren.WinUI;

// EXPERIMENTAL, DEVELOPER-FACING: this machine's mystery features, in plain words. Three factual slices:
// the recent outcome RIBBON, the COMPENSATOR's state (mood, intent, countdowns, paid-vs-target
// temperature), and the settled-against-target LEDGER.
//
// Reading runs on its own 250 ms timer; when the snapshot carries no compensator readout the compensator
// surface says so instead.
public sealed partial class SpoilersWindow : Window
{
    /// <summary>
    /// Caps the ribbon at the most recent 24 spins; the run counters are not limited by it and
    /// cover every spin seen this session.
    /// </summary>
    private const int RibbonLength = 24;

    private readonly EmulatorHost _host;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private readonly List<int?> _outcomes = new(); // this session's spins, oldest first: winning class, -1 for a loss, or null when unknown
    /// <summary>
    /// -1 marks no baseline yet, so the first snapshot only records the counter and spins played
    /// before the window opened never enter the history.
    /// </summary>
    private int _lastGamesPlayed = -1;
    private int _currentRun;                 // current same-outcome run length (wins and losses alike)
    private bool _currentRunIsWin;
    private int _longestLosingRun;

    public SpoilersWindow(EmulatorHost host)
    {
        _host = host;
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);
        Title = "Spoilers";
        AppWindow.Resize(new SizeInt32(700, 860));
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 520;
            presenter.PreferredMinimumHeight = 480;
        }
        // Runs after the resize because centring reads the window's current size.
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Stopping on close keeps later ticks from painting a closed window's controls.
        Closed += (_, _) => _timer.Stop();
        // Paints once immediately so the window is not blank for the first 250 ms interval.
        Refresh();
    }

    private void Refresh()
    {
        // When no snapshot can be captured the tick does nothing and the last painted values stay
        // on screen.
        if (!_host.TryCaptureSnapshot(out var snap))
        {
            return;
        }
        // Outcomes are tracked before painting so a spin settled since the last tick already shows
        // in the ribbon and the counts.
        TrackOutcomes(snap);
        PaintStreaks(snap);
        PaintCompensator(snap);
    }

    // The ribbon sessionizes from total games played: ticking up by one is one settled spin, carrying the
    // winning class (or "no win"). A multi-spin jump means spins were missed between reads - those spins
    // are simply unknown, and said so.
    private void TrackOutcomes(CabinetSnapshot snap)
    {
        if (_lastGamesPlayed < 0)
        {
            _lastGamesPlayed = snap.GamesPlayed;
            return;
        }
        int delta = snap.GamesPlayed - _lastGamesPlayed;
        // The counter always becomes the new baseline; no change, or a counter lower than the
        // baseline (a restored state), records nothing.
        _lastGamesPlayed = snap.GamesPlayed;
        if (delta <= 0)
        {
            return;
        }
        // Example: 40 then 43 games played gives delta 3, so two unknown entries are recorded and
        // then the snapshot's own outcome as the third, since only the latest spin's win line can
        // be read.
        for (int i = 0; i < delta - 1; i++)
        {
            RecordOutcome(null);
        }
        // A win line index from 0 up to but not including WinLineNoWin counts as a win and is
        // stored as the class; anything else is stored as -1.
        bool won = snap.WinLineIndex >= 0 && snap.WinLineIndex < snap.WinLineNoWin;
        RecordOutcome(won ? snap.WinLineIndex : -1);
    }

    private void RecordOutcome(int? outcome)
    {
        _outcomes.Add(outcome);
        if (_outcomes.Count > RibbonLength)
        {
            _outcomes.RemoveAt(0);
        }
        // Null (unknown) and -1 (loss) both count as non-wins, so missed spins extend or start a
        // losing run and can raise the longest losing run.
        bool isWin = outcome is not null && outcome >= 0;
        // A run continues only when this outcome matches the current run's kind; otherwise a new
        // run of length one starts. Example: win, loss, loss gives 2 losses in a row.
        if (_currentRun > 0 && isWin == _currentRunIsWin) { _currentRun++; } else { _currentRun = 1; _currentRunIsWin = isWin; }
        if (!isWin && _currentRun > _longestLosingRun) { _longestLosingRun = _currentRun; }
    }

    private void PaintStreaks(CabinetSnapshot snap)
    {
        var symbols = _host.Symbols;
        var tiers = PayingSymbolsAscending(symbols);
        // Factual glyphs only: "-" for a loss or an unknown spin, the first character of the winning
        // symbol's glyph, or "W" for a winning class with no known symbol.
        RibbonText.Text = _outcomes.Count == 0
            ? "(waiting for the first spin)"
            : string.Join(" ", _outcomes.Select(o => RibbonGlyph(o, symbols, tiers)));

        // The pattern is false for null, so unknown spins are not counted as wins; with only 2
        // spins recorded the text reads like 1 of last 2, 1 of last 2.
        int wins3 = _outcomes.TakeLast(3).Count(o => o is >= 0);
        int wins10 = _outcomes.TakeLast(10).Count(o => o is >= 0);
        RecentWinsText.Text = $"{wins3} of last {Math.Min(_outcomes.Count, 3)}, {wins10} of last {Math.Min(_outcomes.Count, 10)}";
        // Pluralises per kind: 1 win, 2 wins, 1 loss, 3 losses.
        CurrentRunText.Text = _currentRun == 0 ? "-" : $"{_currentRun} {(_currentRunIsWin ? "win" : "loss")}{(_currentRun == 1 ? "" : _currentRunIsWin ? "s" : "es")} in a row";
        LongestLossText.Text = _longestLosingRun == 0 ? "-" : $"{_longestLosingRun} spins";
    }

    private static string RibbonGlyph(int? outcome, SymbolPlan symbols, ReelSymbol[] tiers)
    {
        if (outcome is null or < 0)
        {
            return "-"; // a loss, or a spin that was missed
        }
        int cls = outcome.Value;
        // Classes index the paying symbols cheapest first; a class past the last paying symbol has
        // no glyph to show.
        if (cls >= tiers.Length)
        {
            return "W"; // an unidentifiable class: a counted winning spin, the plainest true thing to say
        }
        return symbols.Glyph(tiers[cls]).Substring(0, 1);
    }

    private void PaintCompensator(CabinetSnapshot snap)
    {
        // A snapshot without a compensator readout hides the whole grid and shows the fixed
        // explanation instead.
        if (snap.Compensator is not { } c)
        {
            NotPinnedText.Visibility = Visibility.Visible;
            CompensatorGrid.Visibility = Visibility.Collapsed;
            return;
        }
        NotPinnedText.Visibility = Visibility.Collapsed;
        CompensatorGrid.Visibility = Visibility.Visible;

        var symbols = _host.Symbols;
        var tiers = PayingSymbolsAscending(symbols);
        // A null win class means the intent byte was not read.
        IntentText.Text = c.WinClass is { } cls ? IntentLabel(cls, symbols, tiers) : "(not pinned)";
        var (mood, caption) = MoodLabel(c.State);
        MoodText.Text = mood;
        MoodCaption.Text = caption;

        // Each countdown is marked as counting only in the mood that MoodLabel describes as
        // ticking it: state 1 for the small-win countdown, state 2 for the jackpot countdown.
        SmallWinCountdownText.Text = CountdownLabel(c.LowWinCountdown, c.State == 1);
        JackpotCountdownText.Text = CountdownLabel(c.JackpotCountdown, c.State == 2);

        // PaidRaw is in units of PaidUnitTenP times 10 pence, and casting to long first keeps the
        // product from overflowing int. Example: PaidRaw 150 with PaidUnitTenP 2 gives 3000 pence,
        // shown as £30.00.
        long paidPence = (long)c.PaidRaw * c.PaidUnitTenP * 10;
        long stakedPence = ((long)c.Spins) * snap.PricePence;
        LedgerText.Text = $"{FormatPence(paidPence)} paid over {c.Spins:N0} spins";
        // Both must be positive so the percentage never divides by a zero stake.
        if (c.Spins > 0 && snap.PricePence > 0)
        {
            double paidPercent = paidPence * 100.0 / stakedPence;
            PayoutVsTargetText.Text = $"{paidPercent:0.0}% paid vs {snap.TargetPercent}% target";
            // Target payout rounded to whole pence, minus what was paid. Example: 100 spins at 20p
            // is 2000p staked; at a 78% target that is 1560p, and 1500p paid leaves 60p behind,
            // shown as HOT owing £0.60.
            long behind = (long)Math.Round(stakedPence * snap.TargetPercent / 100.0) - paidPence;
            TemperatureText.Text = behind > 0
                ? $"HOT - owes {FormatPence(behind)}, steering towards wins"
                : behind < 0
                    ? $"COLD - {FormatPence(-behind)} ahead, steering towards losses"
                    : "ON TARGET";
        }
        else
        {
            PayoutVsTargetText.Text = $"- (no spins yet) vs {snap.TargetPercent}% target";
            TemperatureText.Text = "-";
        }
    }

    // Plain intent per class byte: 0 is quiet, each further byte is the next paying tier (cheapest first),
    // the top byte the top tier.
    private static string IntentLabel(byte cls, SymbolPlan symbols, ReelSymbol[] tiers)
    {
        if (cls == 0)
        {
            return "QUIET - banking stake towards the next forced win";
        }
        // Class 1 maps to the cheapest paying symbol, tiers[0]. Example with three paying symbols:
        // class 1 is small-win, 2 middle, 3 top, 4 unknown.
        int pay = cls - 1;
        if (pay >= tiers.Length)
        {
            return $"class {cls} (unknown)";
        }
        string glyph = symbols.Glyph(tiers[pay]);
        // Checked before the pay == 0 case, so a machine with a single paying symbol reports class
        // 1 as the top tier.
        if (pay == tiers.Length - 1)
        {
            return $"TOP TIER ({glyph} budget) - enriched wins, the streak mood";
        }
        return pay == 0
            ? $"small-win tier ({glyph} budget)"
            : $"middle tier ({glyph} budget) - settling spell";
    }

    /// <summary>
    /// States outside 1 to 4, including 0, fall to the default arm and show the raw byte as two hex
    /// digits.
    /// </summary>
    private static (string Mood, string Caption) MoodLabel(byte state) => state switch
    {
        1 => ("Post-loss (quiet)", "Mostly losses while the small-win countdown ticks down one per losing spin."),
        2 => ("Post-small-win (quiet)", "The forced small win has landed; now the long countdown to the top-tier phase ticks."),
        3 => ("Post-middle-win (settling)", "Re-checks the ledger after every spin: paid ahead of target = run tight; behind = flip generous again; books exactly balanced = full reset to quiet."),
        4 => ("Post-jackpot (generous)", "Re-checks the ledger after every spin: while still behind target the win mode stays open and wins keep rolling (the famous streak); overshoot flips it to settling."),
        _ => ($"Unknown (0x{state:X2})", "Not a state the compensator normally holds - usually just a cold boot settling."),
    };

    private static string CountdownLabel(int? countdown, bool counting)
    {
        if (countdown is not { } c)
        {
            return "(not pinned)";
        }
        if (c == 0)
        {
            return "DUE - designated on the next eligible spin";
        }
        return $"{c:N0} spins away{(counting ? ", counting now" : ", held")}";
    }

    /// <summary>
    /// Ranked ascending so a symbol's index here is the class offset used by RibbonGlyph and
    /// IntentLabel.
    /// </summary>
    private static ReelSymbol[] PayingSymbolsAscending(SymbolPlan symbols) =>
        symbols.DefinedSymbols
            .Where(symbols.IsWinning)
            .OrderBy(symbols.Rank)
            .ToArray();

    /// <summary>
    /// Whole pounds with thousands separators, then two-digit pence from the remainder; example:
    /// 123456 becomes £1,234.56.
    /// </summary>
    private static string FormatPence(long pence) =>
        $"£{pence / 100:N0}.{Math.Abs(pence) % 100:D2}";
}
