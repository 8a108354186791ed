/*
 * Shows one ROM profile as a form and lets the user edit it, validate it and save it. The
 * constructor fills the form from the host's current profile through Populate, and SetEditing
 * switches between a read-only view and an edit mode with OK and Cancel. On OK, TryBuildProfile
 * parses every control back into a copy of the loaded profile and collects errors in one shared
 * list; RomProfileWriter then saves it under the ROM's hash. Revert loads the stored snapshot
 * instead. After a save or a revert, the window raises ReloadRequested only if the user picks
 * Reload in the follow-up dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Dorroren.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Dorroren.WinUI;

public sealed partial class RomProfileEditorWindow : Window
{
    /// <summary>
    /// Supplies the running ROM's hash, which is preferred over the profile's declared hash, and
    /// the profile shown when the window opens.
    /// </summary>
    private readonly EmulatorHost _host;
    /// <summary>
    /// Bundle location passed to every RomProfileWriter call: the snapshot check, the save and the
    /// revert.
    /// </summary>
    private readonly string _bundlePath;
    /// <summary>
    /// Baseline for Populate, for Cancel and for the `with` copies in TryBuildProfile; it is
    /// replaced only after a save or a revert succeeds.
    /// </summary>
    private RomProfile _loadedProfile;
    /// <summary>
    /// True while the form is in edit mode; UpdateForcedPercentEnabled reads it, so it must be set
    /// before that method runs.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// Holds the single open help window, or null; the Closed handler clears it so the next Help
    /// click builds a new one.
    /// </summary>
    private HelpWindow? _helpWindow;

    /// <summary>
    /// Raised after the user chooses Reload in the dialog that follows a successful save or revert;
    /// the window never reloads the machine itself.
    /// </summary>
    public event Action? ReloadRequested;

    public RomProfileEditorWindow(EmulatorHost host, string bundlePath)
    {
        _host = host;
        _bundlePath = bundlePath;
        _loadedProfile = host.Profile;

        // Runs first because every named control used below exists only after the XAML has loaded.
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);

        Title = "ROM Profile Editor";

        // A minimum size is set only when the window uses the overlapped presenter; with any other
        // presenter the window has no minimum here.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 420;
            presenter.PreferredMinimumHeight = 580;
        }

        // Opens at 620 by 820, above the 420 by 580 minimum, and then centres on the main window.
        AppWindow.Resize(new SizeInt32(620, 820));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // The combo lists must be filled before Populate, because Populate selects items by
        // matching name strings against ItemsSource, and a name not yet in the list selects
        // nothing. SetEditing(false) runs last so the freshly filled controls start out read-only.
        PopulateEnumBoxes();
        Populate();
        SetEditing(false);
    }

    /// <summary>
    /// Both combos hold enum names as strings, so Populate selects by ToString() and TryParseEnum
    /// turns the selected string back into the enum.
    /// </summary>
    private void PopulateEnumBoxes()
    {
        CabinetBox.ItemsSource = Enum.GetValues<Cabinet>().Select(c => c.ToString()).ToList();
        SecPolicyBox.ItemsSource = Enum.GetValues<SecPolicy>().Select(s => s.ToString()).ToList();
    }

    /// <summary>
    /// Copies every field of _loadedProfile into the controls and overwrites any unsaved typing,
    /// which is how Cancel discards edits. Each hex address is written as 0x plus four digits and
    /// each byte as 0x plus two digits, in the same forms the hex parsers accept.
    /// </summary>
    private void Populate()
    {
        var p = _loadedProfile;
        var sha = _host.RomSha;
        // ResolveSha applies the same fallback: the host's hash when it is not empty, otherwise
        // the profile's declared hash.
        if (string.IsNullOrEmpty(sha)) sha = p.DeclaredRomSha256;
        // A hash of 8 or more characters adds a short tag, so a name "Foo" with hash "abcdef12…"
        // shows "Foo  [abcdef12]". A shorter or null hash shows the name alone.
        ProfileSubtitle.Text = sha is { Length: >= 8 }
            ? $"{p.Name}  [{sha[..8]}]"
            : p.Name;

        // --- identity ---
        NameBox.Text = p.Name;
        ModelNameBox.Text = p.ModelName;
        FamilyBox.Text = p.Family;
        JackpotBox.Text = p.Jackpot;
        CabinetBox.SelectedItem = p.Cabinet.ToString();
        // A null sound ROM is shown as blank, and TryBuildProfile turns blank back into null.
        SoundRomBox.Text = p.SoundRom ?? "";
        ElcIdBox.Text = p.ElcId;
        BuildStampBox.Text = p.BuildStamp;
        CatalogueIdBox.Text = p.CatalogueId;
        RunsInDorrorenSwitch.IsOn = p.RunsInDorroren;

        // --- reel/payout geometry ---
        StepsPerRevolutionBox.Text = p.StepsPerRevolution.ToString();
        HomeWindowStepsBox.Text = p.HomeWindowSteps.ToString();
        // Written with the invariant culture so that TryParseDouble, which also uses the invariant
        // culture, can read it back: 0.5 is written as "0.5" and not as "0,5".
        ReelRenderSymbolOffsetBox.Text = p.ReelRenderSymbolOffset.ToString(CultureInfo.InvariantCulture);
        ReelsRehomeAtBootSwitch.IsOn = p.ReelsRehomeAtBoot;
        RestoreReelsToHomeAtBootSwitch.IsOn = p.RestoreReelsToHomeAtBoot;
        MultiStepCoilDecodeSwitch.IsOn = p.MultiStepCoilDecode;
        HopperFloatCoinsBox.Text = p.HopperFloatCoins.ToString();
        BankUnitTenPBox.Text = p.BankUnitTenP.ToString();
        PayoutSlideUnitTenPBox.Text = p.PayoutSlideUnitTenP.ToString();

        // --- coin lockout ---
        CoinLockoutEnabledSwitch.IsOn = p.CoinLockout != null;
        // The switch is on exactly when a lockout plan exists. With no plan both boxes are blank,
        // and TryBuildProfile ignores them while the switch is off.
        CoinLockoutCreditCellBox.Text = p.CoinLockout is { } plan ? $"0x{plan.CreditCell:X4}" : "";
        CoinLockoutMaxCreditBox.Text = p.CoinLockout is { } plan2 ? plan2.MaxCredit.ToString() : "";

        // --- cash meters ---
        SynthesiseCashMetersSwitch.IsOn = p.SynthesiseCashMeters;

        // --- dip switches ---
        for (var i = 0; i < 8; i++)
            DipLabelBox(i).Text = i < p.DipLabels.Count ? p.DipLabels[i] : "";

        // One entry per percentage in the profile, labelled by its position, so the combo's
        // SelectedIndex equals the forced percent index that is saved.
        var options = p.Dip.Percentages
            .Select((pct, i) => $"Index {i} - {pct}%")
            .ToList();
        ForcedPercentCombo.ItemsSource = options;
        var forced = p.Dip.ForcedPercentIndex ?? 0;
        // An index outside the list falls back to 0: with four percentages, a stored index of 6
        // selects "Index 0". A null index also selects 0.
        ForcedPercentCombo.SelectedIndex = forced >= 0 && forced < options.Count ? forced : 0;
        PercentageFixedSwitch.IsOn = p.Dip.PercentageIsFixed;
        // Called here because setting IsOn from code may not raise Toggled before the window is
        // shown, and the combo's enabled state depends on the switch.
        UpdateForcedPercentEnabled();

        // --- lamp map ---
        SetLampAddress(LampHold1PortBox, LampHold1BitBox, p.Lamps.Hold1);
        SetLampAddress(LampHold2PortBox, LampHold2BitBox, p.Lamps.Hold2);
        SetLampAddress(LampHold3PortBox, LampHold3BitBox, p.Lamps.Hold3);
        SetLampAddress(LampCollectPortBox, LampCollectBitBox, p.Lamps.Collect);
        // Cancel, BankCollect and InsertCoin are optional lamps and appear as blank pairs when
        // absent; the other lamps are always present.
        SetNullableLampAddress(LampCancelPortBox, LampCancelBitBox, p.Lamps.Cancel);
        SetLampAddress(LampStartPortBox, LampStartBitBox, p.Lamps.Start);
        SetLampAddress(LampAutoPortBox, LampAutoBitBox, p.Lamps.Auto);
        SetLampAddress(LampNudges3PortBox, LampNudges3BitBox, p.Lamps.NudgesRemaining3);
        SetLampAddress(LampNudges2PortBox, LampNudges2BitBox, p.Lamps.NudgesRemaining2);
        SetLampAddress(LampNudges1PortBox, LampNudges1BitBox, p.Lamps.NudgesRemaining1);
        SetNullableLampAddress(LampBankCollectPortBox, LampBankCollectBitBox, p.Lamps.BankCollect);
        SetNullableLampAddress(LampInsertCoinPortBox, LampInsertCoinBitBox, p.Lamps.InsertCoin);

        // --- coin acceptor loom ---
        SetCoinLine(CoinTenPPortBox, CoinTenPBitMaskBox, p.Coins.TenPence);
        SetCoinLine(CoinTwentyPPortBox, CoinTwentyPBitMaskBox, p.Coins.TwentyPence);
        SetCoinLine(CoinFiftyPPortBox, CoinFiftyPBitMaskBox, p.Coins.FiftyPence);
        SetCoinLine(CoinOnePoundPortBox, CoinOnePoundBitMaskBox, p.Coins.OnePound);
        SetCoinLine(CoinTwentyPTokenPortBox, CoinTwentyPTokenBitMaskBox, p.Coins.TwentyPenceToken);

        // --- security / handshake ---
        SecPolicyBox.SelectedItem = p.Sec.ToString();
        HasDataPakSwitch.IsOn = p.HasDataPak;
        SecResetDrainsReceiverSwitch.IsOn = p.SecResetDrainsReceiver;
        MatrixSenseIdleLowPort6Bit5Switch.IsOn = p.MatrixSenseIdleLowPort6Bit5;
        IssC331DipWiringSwitch.IsOn = p.IssC331DipWiring;
        IssA983KeyWiringSwitch.IsOn = p.IssA983KeyWiring;
        AutoPayoutDipSwitch.IsOn = p.AutoPayoutDip;
        CasinoGameEnableLowSwitch.IsOn = p.CasinoGameEnableLow;
        CasinoGameEnableOnCoinSwitch.IsOn = p.CasinoGameEnableOnCoin;
        Issa933CompensatorBatteryWipeSwitch.IsOn = p.Issa933CompensatorBatteryWipe;
        // The meter base is shown as four hex digits but read back with TryParseHexInt, which
        // accepts values wider than 16 bits.
        CashAuditMeterBaseBox.Text = $"0x{p.CashAuditMeterBase:X4}";
        // The form has exactly eight phase boxes: a shorter sequence pads the rest with 0x00, and
        // entries past the eighth are not shown. A 4-entry sequence therefore shows 0x00 in phases
        // 5 to 8, and saving writes those zeros as bytes.
        for (var i = 0; i < 8; i++)
            CoilPhaseBox(i).Text = i < p.CoilPhaseSequence.Length
                ? $"0x{p.CoilPhaseSequence[i]:X2}"
                : "0x00";

        // --- cash-audit meter map ---
        AuditCashInBox.Text = p.AuditMeters.CashInIndex?.ToString() ?? "";
        // Each audit index, like the cash-in index above, is blank when null; TryParseNullableInt
        // turns blank back into null.
        AuditCashOutBox.Text = p.AuditMeters.CashOutIndex?.ToString() ?? "";
        AuditTokensInBox.Text = p.AuditMeters.TokensInIndex?.ToString() ?? "";
        AuditTokensOutBox.Text = p.AuditMeters.TokensOutIndex?.ToString() ?? "";
        AuditRefillsBox.Text = p.AuditMeters.RefillsIndex?.ToString() ?? "";

        // --- RAM cells ---
        PriceCreditCellBox.Text = p.PriceCreditCell is { } priceCell ? $"0x{priceCell:X4}" : "";
        // Blank means the cell is absent; TryParseNullableHexInt turns blank back into null.
        FlatTopPriceTableBox.Text = p.FlatTopPriceTable is { } priceTable ? $"0x{priceTable:X4}" : "";
        HopperLevelCellBox.Text = p.HopperLevelCell is { } hopper ? $"0x{hopper:X4}" : "";

        // --- George RAM map ---
        PopulateGeorgeCells(p.GeorgeCells);

        // Revert is only meaningful once a pristine snapshot exists.
        RevertButton.IsEnabled =
            RomProfileWriter.HasOriginalSnapshot(_bundlePath);
    }

    /// <summary>
    /// Addresses use four hex digits, single-byte values two, and the optional cells are blank when
    /// null. BuildGeorgeRamMap parses each box back with the matching width.
    /// </summary>
    private void PopulateGeorgeCells(GeorgeRamMap g)
    {
        GeorgeSpinTriggerBox.Text = $"0x{g.SpinTrigger:X4}";
        GeorgeHoldsOfferedBox.Text = $"0x{g.HoldsOffered:X4}";
        GeorgeHoldsOfferedValueBox.Text = $"0x{g.HoldsOfferedValue:X2}";
        GeorgeHoldsOfferedIsNonZeroCountSwitch.IsOn = g.HoldsOfferedIsNonZeroCount;
        GeorgeBankBox.Text = $"0x{g.Bank:X4}";
        GeorgeBankIs16BitSwitch.IsOn = g.BankIs16Bit;
        GeorgeBankDisplayCellBox.Text = g.BankDisplayCell is { } bankDisp ? $"0x{bankDisp:X4}" : "";
        GeorgeCreditLoBox.Text = $"0x{g.CreditLo:X4}";
        GeorgeCreditHiBox.Text = $"0x{g.CreditHi:X4}";
        GeorgeWinLineBox.Text = $"0x{g.WinLine:X4}";
        GeorgeWinLineNoWinBox.Text = $"0x{g.WinLineNoWin:X2}";
        GeorgeWinFromSymbolsSwitch.IsOn = g.WinFromSymbols;
        GeorgeNudgeStateBox.Text = $"0x{g.NudgeState:X4}";
        GeorgeNudgesRemainingBox.Text = $"0x{g.NudgesRemaining:X4}";
        GeorgeHoldNudgeReelMaskBox.Text = $"0x{g.HoldNudgeReelMask:X4}";
        GeorgeConfirmHoldsViaReelMaskSwitch.IsOn = g.ConfirmHoldsViaReelMask;
        GeorgeLastDisplayedBox.Text = $"0x{g.LastDisplayed:X4}";
        GeorgeAutoplayFlagBox.Text = $"0x{g.AutoplayFlag:X4}";
        GeorgeNudgeOfferFromLampSwitch.IsOn = g.NudgeOfferFromLamp;
        GeorgeHoldOfferFromLampSwitch.IsOn = g.HoldOfferFromLamp;
        GeorgeNudgesViaLampOnlySwitch.IsOn = g.NudgesViaLampOnly;
        GeorgeNudgeTakeCellBox.Text = g.NudgeTakeCell is { } ntc ? $"0x{ntc:X4}" : "";
        GeorgeNudgeTakeValueBox.Text = $"0x{g.NudgeTakeValue:X2}";
        GeorgeMachineAutoHoldsNoHoldOfferSwitch.IsOn = g.MachineAutoHoldsNoHoldOffer;
        GeorgeDeclineHoldsWithCancelSwitch.IsOn = g.DeclineHoldsWithCancel;
        GeorgeHoldPromptCellBox.Text = g.HoldPromptCell is { } hpc ? $"0x{hpc:X4}" : "";
    }

    /// <summary>
    /// For lamps that always exist. Port and bit are decimal, and ParseLampAddress reads both back
    /// as decimal integers.
    /// </summary>
    private static void SetLampAddress(TextBox portBox, TextBox bitBox, LampAddress address)
    {
        portBox.Text = address.Port.ToString();
        bitBox.Text = address.Bit.ToString();
    }

    /// <summary>
    /// A null address blanks both boxes, which ParseNullableLampAddress reads back as null.
    /// </summary>
    private static void SetNullableLampAddress(TextBox portBox, TextBox bitBox, LampAddress? address)
    {
        portBox.Text = address?.Port.ToString() ?? "";
        bitBox.Text = address?.Bit.ToString() ?? "";
    }

    /// <summary>
    /// The port is decimal and the mask is two hex digits; a null line blanks both, which
    /// ParseCoinLine reads back as null.
    /// </summary>
    private static void SetCoinLine(TextBox portBox, TextBox bitMaskBox, CoinLine? line)
    {
        portBox.Text = line?.Port.ToString() ?? "";
        bitMaskBox.Text = line is { } l ? $"0x{l.BitMask:X2}" : "";
    }

    /// <summary>
    /// Maps a 0-based index to one of the given boxes and throws for an index outside the list; a
    /// new params array is built on every call.
    /// </summary>
    private static TextBox IndexedBox(int index, params TextBox[] boxes)
    {
        if (index < 0 || index >= boxes.Length)
            throw new ArgumentOutOfRangeException(nameof(index));
        return boxes[index];
    }

    /// <summary>
    /// Index 0 is the box headed "DIP 1"; callers loop 0 to 7, matching the eight boxes.
    /// </summary>
    private TextBox DipLabelBox(int index) =>
        IndexedBox(index,
            DipLabel0Box, DipLabel1Box, DipLabel2Box, DipLabel3Box,
            DipLabel4Box, DipLabel5Box, DipLabel6Box, DipLabel7Box);

    /// <summary>
    /// Index 0 is the box headed "Coil phase 1", eight boxes in all.
    /// </summary>
    private TextBox CoilPhaseBox(int index) =>
        IndexedBox(index,
            CoilPhase0Box, CoilPhase1Box, CoilPhase2Box, CoilPhase3Box,
            CoilPhase4Box, CoilPhase5Box, CoilPhase6Box, CoilPhase7Box);

    /// <summary>
    /// Switches the whole form between read-only view and edit mode and shows the matching buttons.
    /// Text boxes change IsReadOnly, while combos and toggles change IsEnabled, because those
    /// controls have no read-only mode.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;

        foreach (var box in AllTextBoxes())
        {
            box.IsReadOnly = !editing;
            box.IsEnabled = true; // keep text selectable/readable in read-only mode
        }

        foreach (var combo in AllComboBoxes())
            combo.IsEnabled = editing;

        foreach (var toggle in AllToggleSwitches())
            toggle.IsEnabled = editing;

        // Must come after _editing is assigned, since the forced-percent combo is enabled only
        // when editing and the percentage-fixed switch is on.
        UpdateForcedPercentEnabled();

        // Edit mode shows Help, OK and Cancel; view mode shows Edit, Revert, Help and Close.
        // Revert's IsEnabled is set separately in Populate.
        if (editing)
        {
            EditButton.Visibility = Visibility.Collapsed;
            RevertButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Visible;
            OkButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Visible;
        }
        else
        {
            EditButton.Visibility = Visibility.Visible;
            RevertButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
            OkButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Every TextBox in the form must be listed here, or SetEditing will leave it editable or
    /// read-only in the wrong mode.
    /// </summary>
    private IEnumerable<TextBox> AllTextBoxes()
    {
        yield return NameBox;
        yield return ModelNameBox;
        yield return FamilyBox;
        yield return JackpotBox;
        yield return SoundRomBox;
        yield return ElcIdBox;
        yield return BuildStampBox;
        yield return CatalogueIdBox;

        yield return StepsPerRevolutionBox;
        yield return HomeWindowStepsBox;
        yield return ReelRenderSymbolOffsetBox;
        yield return HopperFloatCoinsBox;
        yield return BankUnitTenPBox;
        yield return PayoutSlideUnitTenPBox;

        yield return CoinLockoutCreditCellBox;
        yield return CoinLockoutMaxCreditBox;

        yield return DipLabel0Box; yield return DipLabel1Box; yield return DipLabel2Box;
        yield return DipLabel3Box; yield return DipLabel4Box; yield return DipLabel5Box;
        yield return DipLabel6Box; yield return DipLabel7Box;

        yield return LampHold1PortBox; yield return LampHold1BitBox;
        yield return LampHold2PortBox; yield return LampHold2BitBox;
        yield return LampHold3PortBox; yield return LampHold3BitBox;
        yield return LampCollectPortBox; yield return LampCollectBitBox;
        yield return LampCancelPortBox; yield return LampCancelBitBox;
        yield return LampStartPortBox; yield return LampStartBitBox;
        yield return LampAutoPortBox; yield return LampAutoBitBox;
        yield return LampNudges3PortBox; yield return LampNudges3BitBox;
        yield return LampNudges2PortBox; yield return LampNudges2BitBox;
        yield return LampNudges1PortBox; yield return LampNudges1BitBox;
        yield return LampBankCollectPortBox; yield return LampBankCollectBitBox;
        yield return LampInsertCoinPortBox; yield return LampInsertCoinBitBox;

        yield return CoinTenPPortBox; yield return CoinTenPBitMaskBox;
        yield return CoinTwentyPPortBox; yield return CoinTwentyPBitMaskBox;
        yield return CoinFiftyPPortBox; yield return CoinFiftyPBitMaskBox;
        yield return CoinOnePoundPortBox; yield return CoinOnePoundBitMaskBox;
        yield return CoinTwentyPTokenPortBox; yield return CoinTwentyPTokenBitMaskBox;

        yield return CashAuditMeterBaseBox;
        yield return CoilPhase0Box; yield return CoilPhase1Box; yield return CoilPhase2Box;
        yield return CoilPhase3Box; yield return CoilPhase4Box; yield return CoilPhase5Box;
        yield return CoilPhase6Box; yield return CoilPhase7Box;

        yield return AuditCashInBox; yield return AuditCashOutBox;
        yield return AuditTokensInBox; yield return AuditTokensOutBox; yield return AuditRefillsBox;

        yield return PriceCreditCellBox; yield return FlatTopPriceTableBox;
        yield return HopperLevelCellBox;

        yield return GeorgeSpinTriggerBox;
        yield return GeorgeHoldsOfferedBox;
        yield return GeorgeHoldsOfferedValueBox;
        yield return GeorgeBankBox;
        yield return GeorgeBankDisplayCellBox;
        yield return GeorgeCreditLoBox;
        yield return GeorgeCreditHiBox;
        yield return GeorgeWinLineBox;
        yield return GeorgeWinLineNoWinBox;
        yield return GeorgeNudgeStateBox;
        yield return GeorgeNudgesRemainingBox;
        yield return GeorgeHoldNudgeReelMaskBox;
        yield return GeorgeLastDisplayedBox;
        yield return GeorgeAutoplayFlagBox;
        yield return GeorgeNudgeTakeCellBox;
        yield return GeorgeNudgeTakeValueBox;
        yield return GeorgeHoldPromptCellBox;
    }

    /// <summary>
    /// Lists the form's two combos; ForcedPercentCombo is left out because
    /// UpdateForcedPercentEnabled controls it.
    /// </summary>
    private IEnumerable<ComboBox> AllComboBoxes()
    {
        yield return CabinetBox;
        yield return SecPolicyBox;
    }

    /// <summary>
    /// Every ToggleSwitch is listed, including PercentageFixedSwitch, which is disabled outside
    /// edit mode like the others.
    /// </summary>
    private IEnumerable<ToggleSwitch> AllToggleSwitches()
    {
        yield return RunsInDorrorenSwitch;
        yield return PercentageFixedSwitch;
        yield return ReelsRehomeAtBootSwitch;
        yield return RestoreReelsToHomeAtBootSwitch;
        yield return MultiStepCoilDecodeSwitch;
        yield return CoinLockoutEnabledSwitch;
        yield return SynthesiseCashMetersSwitch;
        yield return HasDataPakSwitch;
        yield return SecResetDrainsReceiverSwitch;
        yield return MatrixSenseIdleLowPort6Bit5Switch;
        yield return IssC331DipWiringSwitch;
        yield return IssA983KeyWiringSwitch;
        yield return AutoPayoutDipSwitch;
        yield return CasinoGameEnableLowSwitch;
        yield return CasinoGameEnableOnCoinSwitch;
        yield return Issa933CompensatorBatteryWipeSwitch;
        yield return GeorgeHoldsOfferedIsNonZeroCountSwitch;
        yield return GeorgeBankIs16BitSwitch;
        yield return GeorgeWinFromSymbolsSwitch;
        yield return GeorgeConfirmHoldsViaReelMaskSwitch;
        yield return GeorgeNudgeOfferFromLampSwitch;
        yield return GeorgeHoldOfferFromLampSwitch;
        yield return GeorgeNudgesViaLampOnlySwitch;
        yield return GeorgeMachineAutoHoldsNoHoldOfferSwitch;
        yield return GeorgeDeclineHoldsWithCancelSwitch;
    }

    /// <summary>
    /// Clears any earlier error or success message before editing starts.
    /// </summary>
    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        StatusInfoBar.IsOpen = false;
        SetEditing(true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Discard edits: re-populate from the loaded profile.
        Populate();
        // SetEditing runs after Populate so the repopulated controls become read-only again.
        SetEditing(false);
        StatusInfoBar.IsOpen = false;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Reuses the open help window if there is one, so repeated clicks bring the same window
    /// forward instead of opening duplicates.
    /// </summary>
    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        if (_helpWindow == null)
        {
            _helpWindow = new HelpWindow("rom-profile-editor", null);
            // Without this reset, a later click would try to raise a window that has already
            // closed.
            _helpWindow.Closed += (_, _) => _helpWindow = null;
        }
        DorrorenWindowChrome.ActivateAndRaise(_helpWindow);
    }

    private void OnPercentageFixedToggled(object sender, RoutedEventArgs e)
    {
        UpdateForcedPercentEnabled();
    }

    /// <summary>
    /// The forced percentage can be chosen only while editing and only when the percentage is
    /// fixed.
    /// </summary>
    private void UpdateForcedPercentEnabled()
    {
        ForcedPercentCombo.IsEnabled = _editing && PercentageFixedSwitch.IsOn;
    }

    /// <summary>
    /// Saves in three guarded steps: a hash must exist, every field must parse, and the write must
    /// succeed. Each failure shows an error, stays in edit mode and keeps the typed text.
    /// </summary>
    private async void OnOkClick(object sender, RoutedEventArgs e)
    {
        // The hash is the key for the save; with neither a host hash nor a declared hash the
        // profile cannot be stored.
        var sha = ResolveSha();
        if (string.IsNullOrEmpty(sha))
        {
            ShowError("Profile has no ROM SHA - cannot save.");
            return;
        }

        if (!TryBuildProfile(out var edited, out var error))
        {
            ShowError("Could not validate the profile: " + error);
            return;
        }

        // A false return means nothing was written, so _loadedProfile is left unchanged.
        if (!RomProfileWriter.SaveProfile(_bundlePath, edited, sha))
        {
            ShowError("Could not save the profile (the bundle may be read-only).");
            return;
        }

        // The saved profile becomes the new baseline, so a later Cancel or Revert-check works
        // against it. Populate is not called, so the boxes keep the text as typed; "1a" stays "1a"
        // until the next Populate formats it as 0x001A.
        _loadedProfile = edited;
        SetEditing(false);
        ShowStatus("Profile saved");

        // Shown after the save, so choosing Later still keeps the saved profile.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Reload machine?",
            Content = "The profile was saved. Most settings only take effect when the " +
                      "machine reloads. Reload now?",
            PrimaryButtonText = "Reload",
            CloseButtonText = "Later"
        };
        // Any result other than Reload, including closing the dialog, only leaves the profile
        // saved.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            ReloadRequested?.Invoke();
    }

    /// <summary>
    /// Asks first. Then it loads the snapshot through RomProfileWriter, makes it the baseline,
    /// refreshes the form and offers a reload, as a save does.
    /// </summary>
    private async void OnRevertClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Revert to default?",
            Content = "This will replace the current profile with the as-shipped snapshot. Any edits since the first save will be lost.",
            PrimaryButtonText = "Revert",
            CloseButtonText = "Cancel"
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;

        var sha = ResolveSha();
        // A null hash is passed as an empty string; a null result means no profile came back, and
        // the form stays as it was.
        var reverted = RomProfileWriter.RevertProfile(_bundlePath, sha ?? "");
        if (reverted == null)
        {
            ShowError("Could not revert the profile (no snapshot found).");
            return;
        }

        // The baseline is replaced before Populate so the form shows the reverted values and a
        // later Cancel returns to them.
        _loadedProfile = reverted;
        Populate();
        SetEditing(false);
        ShowStatus("Profile reverted to default");

        var reloadDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Reload machine?",
            Content = "The profile was reverted. Most settings only take effect when the " +
                      "machine reloads. Reload now?",
            PrimaryButtonText = "Reload",
            CloseButtonText = "Later"
        };
        var reloadResult = await reloadDialog.ShowAsync();
        if (reloadResult == ContentDialogResult.Primary)
            ReloadRequested?.Invoke();
    }

    /// <summary>
    /// Returns the host's ROM hash, falling back to the hash declared in the loaded profile; it
    /// returns null or empty when neither is set.
    /// </summary>
    private string? ResolveSha()
    {
        var sha = _host.RomSha;
        if (string.IsNullOrEmpty(sha)) sha = _loadedProfile.DeclaredRomSha256;
        return sha;
    }

    /// <summary>
    /// Parses every control into a copy of _loadedProfile. Every field is checked and each failure
    /// is added to one list, but only the first message is returned. It succeeds only when the list
    /// ends empty and the George map was built; on failure, edited is null.
    /// </summary>
    private bool TryBuildProfile([NotNullWhen(true)] out RomProfile? edited, out string? error)
    {
        // Shared with the BuildLampMap, BuildCoinLoom and BuildGeorgeRamMap calls, so a failure in
        // any section also stops the later sections from producing a result.
        var errors = new List<string>();
        var source = _loadedProfile;

        var name = NameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) errors.Add("Name is required.");

        // When a parse fails, the value from the loaded profile is put in its place so the
        // variable stays assigned; the recorded error still makes the whole build fail.
        if (!TryParseEnum(CabinetBox, out Cabinet cabinet, "Cabinet", errors))
        {
            cabinet = source.Cabinet;
        }

        if (!TryParseEnum(SecPolicyBox, out SecPolicy secPolicy, "Handshake policy", errors))
        {
            secPolicy = source.Sec;
        }

        if (!TryParseInt(StepsPerRevolutionBox.Text, out var stepsPerRev, "Steps per revolution", errors))
            stepsPerRev = source.StepsPerRevolution;

        if (!TryParseInt(HomeWindowStepsBox.Text, out var homeWindow, "Home window steps", errors))
            homeWindow = source.HomeWindowSteps;

        // The only field read as a decimal number with a fraction; it is not range-checked, so
        // negative values are accepted.
        if (!TryParseDouble(ReelRenderSymbolOffsetBox.Text, out var renderOffset, "Render symbol offset", errors))
            renderOffset = source.ReelRenderSymbolOffset;

        if (!TryParseInt(HopperFloatCoinsBox.Text, out var hopperFloat, "Hopper float coins", errors))
            hopperFloat = source.HopperFloatCoins;

        if (!TryParseInt(BankUnitTenPBox.Text, out var bankUnit, "Bank unit", errors))
            bankUnit = source.BankUnitTenP;

        if (!TryParseInt(PayoutSlideUnitTenPBox.Text, out var slideUnit, "Payout slide unit", errors))
            slideUnit = source.PayoutSlideUnitTenP;

        // With the switch off, the lockout is null whatever the boxes hold. With the switch on,
        // both boxes must parse; because of the short-circuit, a bad credit cell stops the max
        // credit from being checked, so only one error is recorded.
        CoinLockoutPlan? coinLockout = null;
        if (CoinLockoutEnabledSwitch.IsOn)
        {
            if (!TryParseHexUShort(CoinLockoutCreditCellBox.Text, out var creditCell, "Coin lockout credit cell", errors)
                || !TryParseInt(CoinLockoutMaxCreditBox.Text, out var maxCredit, "Coin lockout max credit", errors))
                coinLockout = source.CoinLockout;
            else
                coinLockout = new CoinLockoutPlan(creditCell, maxCredit);
        }

        // Always eight labels, trimmed; blank boxes give empty strings, so a profile that had
        // three labels is saved with five empty ones.
        var dipLabels = new List<string>(8);
        for (var i = 0; i < 8; i++)
            dipLabels.Add(DipLabelBox(i).Text.Trim());

        // Both builders add their own errors to the shared list and still return a value, so they
        // are read only through the final errors check.
        var lamps = BuildLampMap(errors);
        var coins = BuildCoinLoom(errors);

        if (!TryParseHexInt(CashAuditMeterBaseBox.Text, out var meterBase, "Cash audit meter base", errors))
            meterBase = source.CashAuditMeterBase;

        // Always exactly eight bytes. A failed box is replaced by the old phase, or 0 past the old
        // sequence's end, while its error still fails the build.
        var coilPhases = new byte[8];
        for (var i = 0; i < 8; i++)
        {
            if (!TryParseHexByte(CoilPhaseBox(i).Text, out var phase, $"Coil phase {i + 1}", errors))
                phase = i < source.CoilPhaseSequence.Length ? source.CoilPhaseSequence[i] : (byte)0;
            coilPhases[i] = phase;
        }

        // Audit indexes never add errors: blank, non-numeric and negative text all become null.
        var auditMeters = new AuditMeterMap
        {
            CashInIndex = TryParseNullableInt(AuditCashInBox.Text),
            CashOutIndex = TryParseNullableInt(AuditCashOutBox.Text),
            TokensInIndex = TryParseNullableInt(AuditTokensInBox.Text),
            TokensOutIndex = TryParseNullableInt(AuditTokensOutBox.Text),
            RefillsIndex = TryParseNullableInt(AuditRefillsBox.Text)
        };

        // Blank or unparsable text becomes null here too, with no error recorded.
        var priceCreditCell = TryParseNullableHexInt(PriceCreditCellBox.Text);
        var flatTopPriceTable = TryParseNullableHexInt(FlatTopPriceTableBox.Text);
        var hopperLevelCell = TryParseNullableHexInt(HopperLevelCellBox.Text);

        // The percentage-fixed switch reaches the profile only through this value: null when off,
        // otherwise the selected index, where no selection (-1) becomes 0.
        var forcedIndex = PercentageFixedSwitch.IsOn
            ? Math.Max(0, ForcedPercentCombo.SelectedIndex)
            : (int?)null;

        // Returns null whenever the shared list holds any error, including ones added above,
        // because it checks the whole list.
        var georgeCells = BuildGeorgeRamMap(errors);

        // The `errors.Count > 0` branch comes first, so the user sees the first error in form
        // order.
        if (errors.Count > 0 || georgeCells is null)
        {
            edited = null;
            error = errors.Count > 0 ? errors[0] : "Invalid George RAM map.";
            return false;
        }

        // Fields not listed, such as the declared hash and the Dip percentages, are copied
        // unchanged from the loaded profile. Every string is trimmed, and a blank sound ROM
        // becomes null.
        edited = source with
        {
            Name = name,
            ModelName = ModelNameBox.Text.Trim(),
            Family = FamilyBox.Text.Trim(),
            Jackpot = JackpotBox.Text.Trim(),
            Cabinet = cabinet,
            SoundRom = string.IsNullOrEmpty(SoundRomBox.Text.Trim()) ? null : SoundRomBox.Text.Trim(),
            ElcId = ElcIdBox.Text.Trim(),
            BuildStamp = BuildStampBox.Text.Trim(),
            RunsInDorroren = RunsInDorrorenSwitch.IsOn,
            CatalogueId = CatalogueIdBox.Text.Trim(),

            StepsPerRevolution = stepsPerRev,
            HomeWindowSteps = homeWindow,
            ReelRenderSymbolOffset = renderOffset,
            ReelsRehomeAtBoot = ReelsRehomeAtBootSwitch.IsOn,
            RestoreReelsToHomeAtBoot = RestoreReelsToHomeAtBootSwitch.IsOn,
            MultiStepCoilDecode = MultiStepCoilDecodeSwitch.IsOn,

            HopperFloatCoins = hopperFloat,
            BankUnitTenP = bankUnit,
            PayoutSlideUnitTenP = slideUnit,
            CoinLockout = coinLockout,

            SynthesiseCashMeters = SynthesiseCashMetersSwitch.IsOn,

            DipLabels = dipLabels,
            Dip = source.Dip.WithForcedPercentIndex(forcedIndex),

            Lamps = lamps,
            Coins = coins,

            Sec = secPolicy,
            HasDataPak = HasDataPakSwitch.IsOn,
            SecResetDrainsReceiver = SecResetDrainsReceiverSwitch.IsOn,
            MatrixSenseIdleLowPort6Bit5 = MatrixSenseIdleLowPort6Bit5Switch.IsOn,
            IssC331DipWiring = IssC331DipWiringSwitch.IsOn,
            IssA983KeyWiring = IssA983KeyWiringSwitch.IsOn,
            AutoPayoutDip = AutoPayoutDipSwitch.IsOn,
            CasinoGameEnableLow = CasinoGameEnableLowSwitch.IsOn,
            CasinoGameEnableOnCoin = CasinoGameEnableOnCoinSwitch.IsOn,
            Issa933CompensatorBatteryWipe = Issa933CompensatorBatteryWipeSwitch.IsOn,
            CoilPhaseSequence = coilPhases,
            CashAuditMeterBase = meterBase,
            AuditMeters = auditMeters,

            PriceCreditCell = priceCreditCell,
            FlatTopPriceTable = flatTopPriceTable,
            HopperLevelCell = hopperLevelCell,
            GeorgeCells = georgeCells
        };

        error = null;
        return true;
    }

    /// <summary>
    /// Required lamps use ParseLampAddress, where blank is an error; Cancel, BankCollect and
    /// InsertCoin may be fully blank and then become null.
    /// </summary>
    private LampMap BuildLampMap(List<string> errors)
    {
        return new LampMap
        {
            Hold1 = ParseLampAddress(LampHold1PortBox, LampHold1BitBox, "Hold 1", errors),
            Hold2 = ParseLampAddress(LampHold2PortBox, LampHold2BitBox, "Hold 2", errors),
            Hold3 = ParseLampAddress(LampHold3PortBox, LampHold3BitBox, "Hold 3", errors),
            Collect = ParseLampAddress(LampCollectPortBox, LampCollectBitBox, "Collect", errors),
            Cancel = ParseNullableLampAddress(LampCancelPortBox, LampCancelBitBox, "Cancel", errors),
            Start = ParseLampAddress(LampStartPortBox, LampStartBitBox, "Start", errors),
            Auto = ParseLampAddress(LampAutoPortBox, LampAutoBitBox, "Auto", errors),
            NudgesRemaining3 = ParseLampAddress(LampNudges3PortBox, LampNudges3BitBox, "Nudges 3", errors),
            NudgesRemaining2 = ParseLampAddress(LampNudges2PortBox, LampNudges2BitBox, "Nudges 2", errors),
            NudgesRemaining1 = ParseLampAddress(LampNudges1PortBox, LampNudges1BitBox, "Nudges 1", errors),
            BankCollect = ParseNullableLampAddress(LampBankCollectPortBox, LampBankCollectBitBox, "Bank collect", errors),
            InsertCoin = ParseNullableLampAddress(LampInsertCoinPortBox, LampInsertCoinBitBox, "Insert coin", errors)
        };
    }

    /// <summary>
    /// Both parts are decimal and non-negative. On a parse failure it returns (0, 0) as a
    /// placeholder, and a bad port stops the bit from being checked. An out-of-range bit such as 8
    /// adds an error, yet the address is still returned; the error alone fails the build.
    /// </summary>
    private static LampAddress ParseLampAddress(TextBox portBox, TextBox bitBox, string label, List<string> errors)
    {
        if (!TryParseInt(portBox.Text, out var port, label + " port", errors)
            || !TryParseInt(bitBox.Text, out var bit, label + " bit", errors))
            return new LampAddress(0, 0);

        if (bit is < 0 or > 7) errors.Add(label + " bit must be 0-7.");
        return new LampAddress(port, bit);
    }

    /// <summary>
    /// Both blank gives null with no error. Exactly one blank, such as a port of "3" with an empty
    /// bit, adds an error and gives null. Otherwise the rules match ParseLampAddress.
    /// </summary>
    private static LampAddress? ParseNullableLampAddress(TextBox portBox, TextBox bitBox, string label,
        List<string> errors)
    {
        var portText = portBox.Text.Trim();
        var bitText = bitBox.Text.Trim();
        if (string.IsNullOrEmpty(portText) && string.IsNullOrEmpty(bitText))
            return null;

        if (string.IsNullOrEmpty(portText) || string.IsNullOrEmpty(bitText))
        {
            errors.Add(label + " needs both port and bit, or both blank.");
            return null;
        }

        if (!TryParseInt(portText, out var port, label + " port", errors)
            || !TryParseInt(bitText, out var bit, label + " bit", errors))
            return null;

        if (bit is < 0 or > 7) errors.Add(label + " bit must be 0-7.");
        return new LampAddress(port, bit);
    }

    /// <summary>
    /// All five coin lines are optional; each one goes through ParseCoinLine with a label used in
    /// its error messages.
    /// </summary>
    private CoinLoom BuildCoinLoom(List<string> errors)
    {
        return new CoinLoom
        {
            TenPence = ParseCoinLine(CoinTenPPortBox, CoinTenPBitMaskBox, "10p", errors),
            TwentyPence = ParseCoinLine(CoinTwentyPPortBox, CoinTwentyPBitMaskBox, "20p", errors),
            FiftyPence = ParseCoinLine(CoinFiftyPPortBox, CoinFiftyPBitMaskBox, "50p", errors),
            OnePound = ParseCoinLine(CoinOnePoundPortBox, CoinOnePoundBitMaskBox, "\u00a31", errors),
            TwentyPenceToken = ParseCoinLine(CoinTwentyPTokenPortBox, CoinTwentyPTokenBitMaskBox,
                "20p token", errors)
        };
    }

    /// <summary>
    /// The same both-or-neither rule as optional lamps. The port is a decimal integer and the mask
    /// a hex byte, so "0x40" and "40" both give 64, while "0x100" fails as wider than a byte.
    /// </summary>
    private static CoinLine? ParseCoinLine(TextBox portBox, TextBox bitMaskBox, string label, List<string> errors)
    {
        var portText = portBox.Text.Trim();
        var maskText = bitMaskBox.Text.Trim();
        if (string.IsNullOrEmpty(portText) && string.IsNullOrEmpty(maskText))
            return null;

        if (string.IsNullOrEmpty(portText) || string.IsNullOrEmpty(maskText))
        {
            errors.Add(label + " coin line needs both port and bit mask, or both blank.");
            return null;
        }

        if (!TryParseInt(portText, out var port, label + " port", errors)
            || !TryParseHexByte(maskText, out var mask, label + " bit mask", errors))
            return null;

        return new CoinLine(port, mask);
    }

    /// <summary>
    /// Parses the George RAM map from its boxes, using 16-bit parsing for addresses and byte
    /// parsing for values. Required fields fall back to the current map on failure; the optional
    /// cells become null when blank or invalid. It returns null if the shared list holds any error.
    /// </summary>
    private GeorgeRamMap? BuildGeorgeRamMap(List<string> errors)
    {
        // Read from the loaded profile, so fields with no box on the form keep their values
        // through the `with` copy.
        var current = _loadedProfile.GeorgeCells;

        if (!TryParseHexUShort(GeorgeSpinTriggerBox.Text, out var spinTrigger, "Spin trigger", errors))
            spinTrigger = current.SpinTrigger;
        if (!TryParseHexUShort(GeorgeHoldsOfferedBox.Text, out var holdsOffered, "Holds offered", errors))
            holdsOffered = current.HoldsOffered;
        if (!TryParseHexByte(GeorgeHoldsOfferedValueBox.Text, out var holdsOfferedValue, "Holds offered value", errors))
            holdsOfferedValue = current.HoldsOfferedValue;
        if (!TryParseHexUShort(GeorgeBankBox.Text, out var bank, "Bank", errors))
            bank = current.Bank;
        if (!TryParseHexUShort(GeorgeCreditLoBox.Text, out var creditLo, "Credit low", errors))
            creditLo = current.CreditLo;
        if (!TryParseHexUShort(GeorgeCreditHiBox.Text, out var creditHi, "Credit high", errors))
            creditHi = current.CreditHi;
        if (!TryParseHexUShort(GeorgeWinLineBox.Text, out var winLine, "Win line", errors))
            winLine = current.WinLine;
        if (!TryParseHexByte(GeorgeWinLineNoWinBox.Text, out var winLineNoWin, "Win line no-win", errors))
            winLineNoWin = current.WinLineNoWin;
        if (!TryParseHexUShort(GeorgeNudgeStateBox.Text, out var nudgeState, "Nudge state", errors))
            nudgeState = current.NudgeState;
        if (!TryParseHexUShort(GeorgeNudgesRemainingBox.Text, out var nudgesRemaining, "Nudges remaining", errors))
            nudgesRemaining = current.NudgesRemaining;
        if (!TryParseHexUShort(GeorgeHoldNudgeReelMaskBox.Text, out var holdNudgeReelMask, "Hold/nudge reel mask", errors))
            holdNudgeReelMask = current.HoldNudgeReelMask;
        if (!TryParseHexUShort(GeorgeLastDisplayedBox.Text, out var lastDisplayed, "Last displayed", errors))
            lastDisplayed = current.LastDisplayed;
        if (!TryParseHexUShort(GeorgeAutoplayFlagBox.Text, out var autoplayFlag, "Autoplay flag", errors))
            autoplayFlag = current.AutoplayFlag;
        if (!TryParseHexByte(GeorgeNudgeTakeValueBox.Text, out var nudgeTakeValue, "Nudge take value", errors))
            nudgeTakeValue = current.NudgeTakeValue;

        // The three optional cells never add errors: blank or unparsable text simply becomes null.
        var bankDisplayCell = TryParseNullableHexUShort(GeorgeBankDisplayCellBox.Text);
        var nudgeTakeCell = TryParseNullableHexUShort(GeorgeNudgeTakeCellBox.Text);
        var holdPromptCell = TryParseNullableHexUShort(GeorgeHoldPromptCellBox.Text);

        // Checks the list shared with TryBuildProfile, so an error from any earlier section also
        // returns null here.
        if (errors.Count > 0) return null;

        return current with
        {
            SpinTrigger = spinTrigger,
            HoldsOffered = holdsOffered,
            HoldsOfferedValue = holdsOfferedValue,
            HoldsOfferedIsNonZeroCount = GeorgeHoldsOfferedIsNonZeroCountSwitch.IsOn,
            Bank = bank,
            BankIs16Bit = GeorgeBankIs16BitSwitch.IsOn,
            BankDisplayCell = bankDisplayCell,
            CreditLo = creditLo,
            CreditHi = creditHi,
            WinLine = winLine,
            WinLineNoWin = winLineNoWin,
            WinFromSymbols = GeorgeWinFromSymbolsSwitch.IsOn,
            NudgeState = nudgeState,
            NudgesRemaining = nudgesRemaining,
            HoldNudgeReelMask = holdNudgeReelMask,
            ConfirmHoldsViaReelMask = GeorgeConfirmHoldsViaReelMaskSwitch.IsOn,
            LastDisplayed = lastDisplayed,
            AutoplayFlag = autoplayFlag,
            NudgeOfferFromLamp = GeorgeNudgeOfferFromLampSwitch.IsOn,
            HoldOfferFromLamp = GeorgeHoldOfferFromLampSwitch.IsOn,
            NudgesViaLampOnly = GeorgeNudgesViaLampOnlySwitch.IsOn,
            NudgeTakeCell = nudgeTakeCell,
            NudgeTakeValue = nudgeTakeValue,
            MachineAutoHoldsNoHoldOffer = GeorgeMachineAutoHoldsNoHoldOfferSwitch.IsOn,
            DeclineHoldsWithCancel = GeorgeDeclineHoldsWithCancelSwitch.IsOn,
            HoldPromptCell = holdPromptCell
        };
    }

    // --- Parsing helpers ---

    private static bool TryParseEnum<T>(ComboBox box, out T value, string label, List<string> errors)
        where T : struct, Enum
    {
        // Fails with an error when nothing is selected or the selected item is not a string.
        // Enum.TryParse then matches the enum names that PopulateEnumBoxes put in the list.
        value = default;
        if (box.SelectedItem is not string s || !Enum.TryParse(s, out value))
        {
            errors.Add($"{label} is not a valid value.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts surrounding whitespace and a sign, using the invariant culture, but rejects
    /// negatives: "-1" fails with the same message as "abc". Every int field on the form goes
    /// through this check.
    /// </summary>
    private static bool TryParseInt(string text, out int value, string label, List<string> errors)
    {
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
        {
            errors.Add($"{label} must be a non-negative integer.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank, non-numeric and negative text all give null, with no error.
    /// </summary>
    private static int? TryParseNullableInt(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            || value < 0)
            return null;
        return value;
    }

    /// <summary>
    /// Accepts decimals and exponents in the invariant culture, so "1.5" and "1e-1" parse, while
    /// "1,5" fails because thousands separators are not allowed.
    /// </summary>
    private static bool TryParseDouble(string text, out double value, string label, List<string> errors)
    {
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            errors.Add($"{label} must be a valid number.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank is an error. Otherwise it strips an optional 0x prefix and parses hex into 0 to 255:
    /// "0xFF" gives 255 and "0x1FF" fails on overflow.
    /// </summary>
    private static bool TryParseHexByte(string text, out byte value, string label, List<string> errors)
    {
        value = 0;
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            errors.Add($"{label} is required.");
            return false;
        }

        if (!byte.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            errors.Add($"{label} must be a hex byte (0x00-0xFF).");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank is an error. It accepts 1 to 4 hex digits after an optional 0x, so "0x10000" fails as
    /// out of range.
    /// </summary>
    private static bool TryParseHexUShort(string text, out ushort value, string label, List<string> errors)
    {
        value = 0;
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            errors.Add($"{label} is required.");
            return false;
        }

        if (!ushort.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            errors.Add($"{label} must be a hex address (0x0000-0xFFFF).");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank is an error. It parses hex into a 32-bit int, so the value may go beyond 0xFFFF.
    /// </summary>
    private static bool TryParseHexInt(string text, out int value, string label, List<string> errors)
    {
        value = 0;
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            errors.Add($"{label} is required.");
            return false;
        }

        if (!int.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            errors.Add($"{label} must be a valid hex address.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank or unparsable text returns null, so there is no way to tell an empty box from a bad
    /// one.
    /// </summary>
    private static ushort? TryParseNullableHexUShort(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        if (!ushort.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        return value;
    }

    /// <summary>
    /// Like TryParseNullableHexUShort but 32 bits wide, used for the RAM cells outside the George
    /// map.
    /// </summary>
    private static int? TryParseNullableHexInt(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        if (!int.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        return value;
    }

    /// <summary>
    /// Removes one leading "0x" or "0X" because NumberStyles.HexNumber does not accept the prefix:
    /// "0x1F" becomes "1F", which parses as 31.
    /// </summary>
    private static string NormaliseHex(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return trimmed[2..];
        return trimmed;
    }

    /// <summary>
    /// The error stays open until Edit, Cancel or a later message replaces it.
    /// </summary>
    private void ShowError(string message)
    {
        StatusInfoBar.Severity = InfoBarSeverity.Error;
        StatusInfoBar.Title = "Error";
        StatusInfoBar.Message = message;
        StatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// The empty title leaves only the message on the success bar; the shared InfoBar is reused for
    /// both success and error messages.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusInfoBar.Severity = InfoBarSeverity.Success;
        StatusInfoBar.Title = "";
        StatusInfoBar.Message = message;
        StatusInfoBar.IsOpen = true;
    }
}
