/*
 * Drives a settings window for a bank of eight switches, showing one of three layouts chosen in
 * Configure from host flags: the fixed four-column economics grid with an editor and analyser,
 * generated cards per economic group, or a plain list of generated toggles. Every switch toggle
 * carries its switch number as a string Tag and goes through OnDipSwitchToggled, which writes to
 * the host and refreshes whichever readouts exist. _dipUiLoading is raised while code sets control
 * values so the change handlers ignore those programmatic events. Label edits and analyser results
 * are diffed against the host's base plan, stored per ROM hash in the override store, pushed back
 * with RefreshDipPlan, and then RefreshDisplays rebuilds the toggles and editor from the refreshed
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.WinPlan;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>
/// A utility window for the DIP switch bank: flip the eight switches and see the cost, prize structure,
/// percentage and direct payout that state selects, with the machine's label for each.
/// </summary>
public sealed partial class DipSwitchesWindow : Window
{
	private readonly EmulatorHost _host;
	private readonly DipOverrideStore _dipStore;
	private readonly Action _notifyChanged;
	private readonly string _initialMachineName;
	private readonly Action<string> _onMachineNameChanged;
	private readonly Action<bool[]> _onJackpotInTokensChanged;
	/// <summary>
	/// Raised while code sets toggles or combos, so that their Toggled or SelectionChanged handlers
	/// do not write those values back to the host as if the user had chosen them.
	/// </summary>
	private bool _dipUiLoading;
	/// <summary>
	/// Assigned in BuildDipEditor, which runs before any save can read these boxes.
	/// </summary>
	private TextBox _payoutOffBox = null!;
	private TextBox _payoutOnBox = null!;
	/// <summary>
	/// Last name passed to the rename callback, or the seeded name; CommitMachineName compares
	/// against it so repeated commits of the same text stay silent.
	/// </summary>
	private string _committedMachineName = string.Empty;
	private readonly List<TextBox> _costBoxes = [];
	private readonly List<TextBox> _prizeLabelBoxes = [];
	/// <summary>
	/// One list of award boxes per prize structure, in structure order, each list in the plan's
	/// ladder order, so _ladderBoxes[i][j] maps back to PrizeLadders[i][j].
	/// </summary>
	private readonly List<List<NumberBox>> _ladderBoxes = [];
	private readonly List<ToggleSwitch> _tokenToggles = [];
	/// <summary>
	/// Only groups that got a value readout are kept here; RefreshGroupedValues rewrites these text
	/// blocks when a switch changes.
	/// </summary>
	private readonly List<(DipEconomicGroup group, TextBlock value)> _groupValues = [];
	/// <summary>
	/// Index i labels slot i of the four-entry cost and prize lists in the editor and report grids.
	/// </summary>
	private static readonly string[] TwoSwitchCombos = ["OFF / OFF", "OFF / ON", "ON / OFF", "ON / ON"];

	public DipSwitchesWindow(
		EmulatorHost host,
		DipOverrideStore dipStore,
		Action notifyChanged,
		string initialMachineName,
		Action<string> onMachineNameChanged,
		Action<bool[]> onJackpotInTokensChanged)
	{
		_host = host;
		_dipStore = dipStore;
		_notifyChanged = notifyChanged;
		_initialMachineName = initialMachineName;
		_onMachineNameChanged = onMachineNameChanged;
		_onJackpotInTokensChanged = onJackpotInTokensChanged;
		// Must run before any named element from the markup is touched, so it comes ahead of the
		// window setup and Configure.
		InitializeComponent();
		DorrorenWindowChrome.TryApplyMica(this);
		Title = "DIP switches";
		if (AppWindow.Presenter is OverlappedPresenter presenter)
		{
			presenter.PreferredMinimumWidth = 900;
			presenter.PreferredMinimumHeight = 520;
		}

		AppWindow.Resize(new Windows.Graphics.SizeInt32(1120, 620));
		WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
		// Committing on close keeps a name typed into the box without pressing Enter or leaving
		// the box.
		Closed += (_, _) => CommitMachineName();
		Configure();
	}

	/// <summary>Shows the DIP settings this machine actually honours, replacing the base-game controls.</summary>
	private void Configure()
	{
		SeedMachineNameBox();
		// Exactly one layout is shown: the economics grid when the switches set the economics,
		// generated group cards when the host supplies groups, and otherwise a plain list of eight
		// toggles.
		if (_host.DipsControlEconomics)
		{
			EconomicGrid.Visibility = Visibility.Visible;
			AnalyseSection.Visibility = Visibility.Visible;
			DipEditExpander.Visibility = Visibility.Visible;
			FlatSwitchCard.Visibility = Visibility.Collapsed;
			ApplyDipSwitchLabels(_host.DipLabels);
			LoadDipSwitchUi(_host.SnapshotDipSwitches());
			BuildDipEditor();
		}
		else if (_host.DipEconomicGroups.Count > 0)
		{
			EconomicGrid.Visibility = Visibility.Collapsed;
			AnalyseSection.Visibility = Visibility.Collapsed;
			DipEditExpander.Visibility = Visibility.Collapsed;
			FlatSwitchCard.Visibility = Visibility.Collapsed;
			GroupedGrid.Visibility = Visibility.Visible;
			HeaderSubtitle.Text = "Decoded from the switch positions.";
			BuildGroupedSwitches();
		}
		else
		{
			EconomicGrid.Visibility = Visibility.Collapsed;
			AnalyseSection.Visibility = Visibility.Collapsed;
			DipEditExpander.Visibility = Visibility.Collapsed;
			FlatSwitchCard.Visibility = Visibility.Visible;
			BuildFlatSwitches();
		}
	}

	/// <summary>
	/// Builds eight generated toggles, using the machine's label where one exists and "DIP n"
	/// otherwise, then appends the percentage selector when the host allows one.
	/// </summary>
	private void BuildFlatSwitches()
	{
		FlatSwitchPanel.Children.Clear();
		var labels = _host.DipLabels;
		var switches = _host.SnapshotDipSwitches();
		_dipUiLoading = true;
		for (var i = 0; i < 8; i++)
		{
			// Switch numbers are 1-based; the Tag holds this number as an invariant-culture
			// string, which OnDipSwitchToggled parses back.
			var index = i + 1;
			var toggle = new ToggleSwitch
			{
				Tag = index.ToString(CultureInfo.InvariantCulture),
				Header = i < labels.Count ? labels[i] : $"DIP {index}",
				OnContent = "ON",
				OffContent = "OFF",
				IsOn = switches.IsOn(index),
			};
			toggle.Toggled += OnDipSwitchToggled;
			FlatSwitchPanel.Children.Add(toggle);
		}

		_dipUiLoading = false;
		BuildOsrPercentSelector();
	}

	/// <summary>
	/// Builds one card per economic group in a two-column grid, each card with its switches and,
	/// when the group has a caption and decodes a value, a readout that RefreshGroupedValues keeps
	/// current.
	/// </summary>
	private void BuildGroupedSwitches()
	{
		GroupedGrid.Children.Clear();
		GroupedGrid.RowDefinitions.Clear();
		_groupValues.Clear();
		var groups = _host.DipEconomicGroups;
		var labels = _host.DipLabels;
		var switches = _host.SnapshotDipSwitches();
		var cardStyle = (Style)Application.Current.Resources["ChromeCardStyle"];
		var headerStyle = (Style)Application.Current.Resources["ChromeHeaderStyle"];
		var panelStyle = (Style)Application.Current.Resources["PanelStyle"];
		var backgroundBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CabinetBackgroundBrush"];
		var headerBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
		var accentBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBrush"];
		_dipUiLoading = true;
		for (var g = 0; g < groups.Count; g++)
		{
			var group = groups[g];
			var panel = new StackPanel { Spacing = 8 };
			panel.Children.Add(new TextBlock { Text = group.Header, Style = headerStyle });
			foreach (var switchNumber in group.Switches)
			{
				// Switch numbers outside 1 to 8 are skipped silently rather than given a toggle.
				if (switchNumber is < 1 or > 8)
				{
					continue;
				}

				var toggle = new ToggleSwitch
				{
					Tag = switchNumber.ToString(CultureInfo.InvariantCulture),
					Header = switchNumber - 1 < labels.Count ? labels[switchNumber - 1] : $"DIP {switchNumber}",
					OnContent = "ON",
					OffContent = "OFF",
					IsOn = switches.IsOn(switchNumber),
				};
				toggle.Toggled += OnDipSwitchToggled;
				panel.Children.Add(toggle);
			}

			var value = group.DecodeValue(switches);
			// The readout needs both a caption and a decoded value; a group lacking either gets
			// toggles only and no entry in _groupValues.
			if (!string.IsNullOrEmpty(group.ValueCaption) && value != null)
			{
				var valueText = new TextBlock
				{
					Text = value,
					Foreground = accentBrush,
					FontSize = 22,
					FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
					TextWrapping = TextWrapping.Wrap,
				};
				var valuePanel = new StackPanel { Spacing = 2 };
				valuePanel.Children.Add(new TextBlock { Text = group.ValueCaption, Foreground = headerBrush });
				valuePanel.Children.Add(valueText);
				panel.Children.Add(new Border
				{
					Style = panelStyle,
					Background = backgroundBrush,
					Padding = new Thickness(12, 8, 12, 8),
					Margin = new Thickness(0, 4, 0, 0),
					Child = valuePanel,
				});
				_groupValues.Add((group, valueText));
			}

			var card = new Border
			{
				Style = cardStyle,
				VerticalAlignment = VerticalAlignment.Top,
				Child = panel,
			};
			// Cards fill the grid left to right, two per row: group 0 is row 0 column 0, group 3
			// is row 1 column 1, group 4 is row 2 column 0.
			var row = g / 2;
			var column = g % 2;
			// Rows are added on demand so each new row exists before a card is placed in it.
			while (GroupedGrid.RowDefinitions.Count <= row)
			{
				GroupedGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}

			Grid.SetRow(card, row);
			Grid.SetColumn(card, column);
			GroupedGrid.Children.Add(card);
		}

		if (_host.OsrPercentSettable)
		{
			// The OSR percentage gets its own card after the economics groups.
			var osrPanel = new StackPanel { Spacing = 8 };
			osrPanel.Children.Add(new TextBlock
			{
				Text = "RTP PERCENTAGE (DIP - port 0x4E)",
				Style = headerStyle,
			});
			var osrCombo = new ComboBox { MinWidth = 160 };
			foreach (var option in EmulatorHost.OsrPercentOptions)
			{
				osrCombo.Items.Add($"{option.ToString(CultureInfo.InvariantCulture)}%");
			}

			var osrCurrent = _host.OsrPercent;
			// Stays 0 when the host's current percentage is not one of the options, so the combo
			// then shows the first option.
			var osrIndex = 0;
			for (var i = 0; i < EmulatorHost.OsrPercentOptions.Count; i++)
			{
				if (EmulatorHost.OsrPercentOptions[i] == osrCurrent)
				{
					osrIndex = i;
					break;
				}
			}

			osrCombo.SelectedIndex = osrIndex;
			// Subscribed after SelectedIndex is set, so placing the initial selection does not
			// reach the host.
			osrCombo.SelectionChanged += OnOsrPercentChanged;
			osrPanel.Children.Add(osrCombo);

			var osrValuePanel = new StackPanel { Spacing = 2 };
			osrValuePanel.Children.Add(new TextBlock
			{
				Text = "Payout percentage",
				Foreground = headerBrush,
			});
			var osrValueText = new TextBlock
			{
				Text = $"{osrCurrent.ToString(CultureInfo.InvariantCulture)}%",
				Foreground = accentBrush,
				FontSize = 22,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			};
			osrValuePanel.Children.Add(osrValueText);
			osrPanel.Children.Add(new Border
			{
				Style = panelStyle,
				Background = backgroundBrush,
				Padding = new Thickness(12, 8, 12, 8),
				Margin = new Thickness(0, 4, 0, 0),
				Child = osrValuePanel,
			});

			var osrCard = new Border
			{
				Style = cardStyle,
				VerticalAlignment = VerticalAlignment.Top,
				Child = osrPanel,
			};
			// The percentage card takes the next free cell after the groups: with three groups it
			// lands at row 1, column 1.
			var osrRowIndex = groups.Count / 2;
			var osrColumn = groups.Count % 2;
			while (GroupedGrid.RowDefinitions.Count <= osrRowIndex)
			{
				GroupedGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}

			Grid.SetRow(osrCard, osrRowIndex);
			Grid.SetColumn(osrCard, osrColumn);
			GroupedGrid.Children.Add(osrCard);
		}

		_dipUiLoading = false;
	}

	/// <summary>
	/// Decodes each readout group against the given switch state; a null result leaves the previous
	/// text in place.
	/// </summary>
	private void RefreshGroupedValues(DipSwitches switches)
	{
		foreach (var (group, textBlock) in _groupValues)
		{
			var value = group.DecodeValue(switches);
			if (value != null)
			{
				textBlock.Text = value;
			}
		}
	}

	/// <summary>
	/// Appends a percentage combo to the flat list; the item order matches OsrPercentOptions
	/// because the change handler maps the selected index straight back into that list.
	/// </summary>
	private void BuildOsrPercentSelector()
	{
		if (!_host.OsrPercentSettable)
		{
			return;
		}

		var selector = new ComboBox
		{
			Header = "RTP percentage (port 0x4E)",
			Margin = new Thickness(0, 14, 0, 0),
			MinWidth = 160,
		};
		foreach (var option in EmulatorHost.OsrPercentOptions)
		{
			selector.Items.Add($"{option}%");
		}

		var current = _host.OsrPercent;
		var index = 0;
		for (var i = 0; i < EmulatorHost.OsrPercentOptions.Count; i++)
		{
			if (EmulatorHost.OsrPercentOptions[i] == current)
			{
				index = i;
				break;
			}
		}

		selector.SelectedIndex = index;
		selector.SelectionChanged += OnOsrPercentChanged;
		FlatSwitchPanel.Children.Add(selector);
	}

	/// <summary>
	/// Ignores events raised while the UI loads and the -1 index a combo reports when nothing is
	/// selected.
	/// </summary>
	private void OnOsrPercentChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_dipUiLoading || sender is not ComboBox combo || combo.SelectedIndex < 0)
		{
			return;
		}

		_host.SetOsrPercent(EmulatorHost.OsrPercentOptions[combo.SelectedIndex]);
		_notifyChanged();
	}

	/// <summary>
	/// "Untitled" is shown as an empty box so the placeholder appears; storing the displayed text
	/// as committed means an unchanged box never fires the rename callback.
	/// </summary>
	private void SeedMachineNameBox()
	{
		var name = _initialMachineName ?? string.Empty;
		var display = string.Equals(name, "Untitled", StringComparison.Ordinal) ? string.Empty : name;
		MachineNameBox.Text = display;
		_committedMachineName = display;
	}

	private void OnMachineNameLostFocus(object sender, RoutedEventArgs e) => CommitMachineName();

	private void OnMachineNameKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
	{
		if (e.Key == Windows.System.VirtualKey.Enter)
		{
			CommitMachineName();
			e.Handled = true;
		}
	}

	/// <summary>
	/// Reached from focus loss, Enter and window close; the ordinal comparison turns repeats of the
	/// same text into no-ops, so the callback fires once per real change.
	/// </summary>
	private void CommitMachineName()
	{
		var text = MachineNameBox.Text ?? string.Empty;
		if (string.Equals(text, _committedMachineName, StringComparison.Ordinal))
		{
			return;
		}

		_committedMachineName = text;
		_onMachineNameChanged(text);
	}

	// Ordered by switch number.
	private ToggleSwitch[] Toggles => [Dip1Toggle, Dip2Toggle, Dip3Toggle, Dip4Toggle, Dip5Toggle, Dip6Toggle, Dip7Toggle, Dip8Toggle];

	/// <summary>Replaces the per-switch headers with the machine's own labels.</summary>
	private void ApplyDipSwitchLabels(IReadOnlyList<string> labels)
	{
		var toggles = Toggles;
		for (var i = 0; i < toggles.Length && i < labels.Count; i++)
		{
			toggles[i].Header = labels[i];
		}
	}

	/// <summary>
	/// Writes all eight toggles under the loading flag so none of them calls SetDipSwitch or shows
	/// the restart bar, then updates the percentage controls and decoded readouts from the same
	/// snapshot.
	/// </summary>
	private void LoadDipSwitchUi(DipSwitches switches)
	{
		_dipUiLoading = true;
		Dip1Toggle.IsOn = switches.Switch1On;
		Dip2Toggle.IsOn = switches.Switch2On;
		Dip3Toggle.IsOn = switches.Switch3On;
		Dip4Toggle.IsOn = switches.Switch4On;
		Dip5Toggle.IsOn = switches.Switch5On;
		Dip6Toggle.IsOn = switches.Switch6On;
		Dip7Toggle.IsOn = switches.Switch7On;
		Dip8Toggle.IsOn = switches.Switch8On;
		_dipUiLoading = false;
		ApplyFixedPercentageState();
		UpdateDipDecodedText(switches);
	}

	/// <summary>A fixed percentage is locked - unless the ROM has a percentage table selected by links,
	/// in which case the combo offers every row of the table.</summary>
	private void ApplyFixedPercentageState()
	{
		// Locked only when the percentage is fixed and no link table exists; a fixed percentage
		// that is link-settable leaves switches 3 to 5 enabled and shows the links note instead.
		var linkable = _host.PercentLinksSettable;
		var locked = _host.DipPlan.PercentageIsFixed && !linkable;
		Dip3Toggle.IsEnabled = !locked;
		Dip4Toggle.IsEnabled = !locked;
		Dip5Toggle.IsEnabled = !locked;
		PercentFixedNote.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
		PercentLinksNote.Visibility = linkable ? Visibility.Visible : Visibility.Collapsed;
		PercentColumnHeader.Text = linkable ? "PERCENTAGE / RTP (LINKS)" : "PERCENTAGE / RTP (DIP 3 / 4 / 5)";
		BuildPercentLinksSelector();
	}

	/// <summary>
	/// Rebuilds the links combo from the plan's percentage table on every call, so it follows label
	/// changes after a refresh.
	/// </summary>
	private void BuildPercentLinksSelector()
	{
		if (!_host.PercentLinksSettable)
		{
			PercentLinksCombo.Visibility = Visibility.Collapsed;
			return;
		}

		var percentages = _host.DipPlan.Percentages;
		var current = _host.PercentLinkIndex;
		// The previous flag value is restored rather than cleared, so a caller that already set it
		// keeps it set after this returns.
		var wasLoading = _dipUiLoading;
		_dipUiLoading = true;
		try
		{
			PercentLinksCombo.Items.Clear();
			foreach (var p in percentages)
			{
				PercentLinksCombo.Items.Add($"{p.ToString(CultureInfo.InvariantCulture)}%");
			}

			// An out-of-range host index only shows row 0 here; the host is not told, because the
			// loading flag blocks the change handler.
			PercentLinksCombo.SelectedIndex = current >= 0 && current < percentages.Count ? current : 0;
		}
		finally
		{
			_dipUiLoading = wasLoading;
		}

		PercentLinksCombo.Visibility = Visibility.Visible;
	}

	private void OnPercentLinksChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_dipUiLoading || sender is not ComboBox combo || combo.SelectedIndex < 0)
		{
			return;
		}

		// Choosing a row shows no restart bar, unlike a switch toggle, and the readout is
		// refreshed straight from the host.
		_host.SetPercentLinkIndex(combo.SelectedIndex);
		UpdateDipDecodedText(_host.SnapshotDipSwitches());
		_notifyChanged();
	}

	/// <summary>
	/// After the host reset the bar is hidden and every toggle and editor field is reloaded from
	/// the host.
	/// </summary>
	private void OnRestartMachineClicked(object sender, RoutedEventArgs e)
	{
		_host.Reset();
		DipRestartBar.Visibility = Visibility.Collapsed;
		RefreshDisplays();
		_notifyChanged();
	}

	private void UpdateDipDecodedText(DipSwitches switches)
	{
		var plan = _host.DipPlan;
		CostValue.Text = plan.Cost(switches);
		// With links the percentage is the selected table row; otherwise it is decoded from the switches.
		var percentages = plan.Percentages;
		// -1 forces the switch decode when links are not settable; an index beyond the table also
		// falls back to decoding the switches.
		var linkIndex = _host.PercentLinksSettable ? _host.PercentLinkIndex : -1;
		var percentText = linkIndex >= 0 && linkIndex < percentages.Count
			? percentages[linkIndex]
			: plan.Percent(switches);
		PercentValue.Text = $"{percentText}%";
		PrizeValue.Text = plan.PrizeWithMedium(switches);
		PayoutValue.Text = plan.Payout(switches);
	}

	private void OnDipSwitchToggled(object sender, RoutedEventArgs e)
	{
		if (_dipUiLoading || sender is not ToggleSwitch toggle || toggle.Tag is not string tag)
		{
			return;
		}

		if (!int.TryParse(tag, out var switchNum))
		{
			return;
		}

		_host.SetDipSwitch(switchNum, toggle.IsOn);
		DipRestartBar.Visibility = Visibility.Visible;
		// The flat layout has no readouts, so for it only the restart bar and the change
		// notification follow.
		if (_host.DipsControlEconomics || _groupValues.Count > 0)
		{
			// The grouped decoders (and prize table) read the whole bank, so rebuild it from the machine's
			// just-committed switch state with this change applied.
			var snapshot = _host.SnapshotDipSwitches();
			snapshot.Set(switchNum, toggle.IsOn);
			if (_host.DipsControlEconomics)
			{
				UpdateDipDecodedText(snapshot);
			}
			else
			{
				RefreshGroupedValues(snapshot);
			}
		}

		_notifyChanged();
	}

	// ----------------------------------------------------------------- Economic DIP editor + win plan

	/// <summary>
	/// Fills the editor from the machine's current plan: the cost labels, the four prize structures with
	/// their jackpot medium and award ladders, and the direct-payout labels.
	/// </summary>
	private void BuildDipEditor()
	{
		_costBoxes.Clear();
		_prizeLabelBoxes.Clear();
		_ladderBoxes.Clear();
		_tokenToggles.Clear();
		DipEditorContainer.Children.Clear();
		var plan = _host.DipPlan;
		DipEditorContainer.Children.Add(SectionHeader("Cost of game (DIP 1 / DIP 2)"));
		for (var i = 0; i < 4; i++)
		{
			var box = LabelledBox(TwoSwitchCombos[i], plan.CostOptions[i]);
			_costBoxes.Add(box);
			DipEditorContainer.Children.Add(box);
		}

		DipEditorContainer.Children.Add(SectionHeader("Prize structures (DIP 6 / DIP 7)"));
		for (var i = 0; i < 4; i++)
		{
			DipEditorContainer.Children.Add(new TextBlock
			{
				Text = TwoSwitchCombos[i],
				Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
			});
			var label = LabelledBox("Label", plan.PrizeStructures[i]);
			_prizeLabelBoxes.Add(label);
			DipEditorContainer.Children.Add(label);

			var medium = new ToggleSwitch
			{
				Header = "Jackpot pays",
				OnContent = "Tokens",
				OffContent = "Cash",
				IsOn = i < plan.JackpotInTokensByIndex.Count && plan.JackpotInTokensByIndex[i],
				Margin = new Thickness(0, 4, 0, 0),
			};
			// IsOn is set in the initializer before this subscription, so building the editor does
			// not raise the handler.
			medium.Toggled += OnJackpotMediumToggled;
			_tokenToggles.Add(medium);
			DipEditorContainer.Children.Add(medium);

			var ladder = plan.PrizeLadders[i];
			var ladderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
			var ladderBoxes = new List<NumberBox>(ladder.Count);
			for (var rank = 0; rank < ladder.Count; rank++)
			{
				var award = new NumberBox
				{
					Width = 120,
					Value = ladder[rank],
					Minimum = 0,
					SmallChange = 1,
					LargeChange = 5,
					SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
					Header = rank == 0 ? "£ jackpot" : "£",
				};
				ladderBoxes.Add(award);
				ladderRow.Children.Add(award);
			}

			_ladderBoxes.Add(ladderBoxes);
			DipEditorContainer.Children.Add(ladderRow);
		}

		DipEditorContainer.Children.Add(SectionHeader("Direct payout (DIP 8)"));
		_payoutOffBox = LabelledBox("DIP 8 OFF", plan.PayoutOff);
		_payoutOnBox = LabelledBox("DIP 8 ON", plan.PayoutOn);
		DipEditorContainer.Children.Add(_payoutOffBox);
		DipEditorContainer.Children.Add(_payoutOnBox);

		// The reset button is enabled only when this ROM hash has a stored override.
		var hasOverride = _dipStore.Get(_host.RomSha) != null;
		DipResetLabelsButton.IsEnabled = hasOverride;
		DipEditStatus.Text = hasOverride
			? "This ROM has saved label edits (overriding the shipped defaults)."
			: "Showing the shipped defaults for this ROM.";
	}

	/// <summary>
	/// A jackpot-medium switch turned: every structure's token flag goes to the caller, and the DIP
	/// readback is refreshed.
	/// </summary>
	private void OnJackpotMediumToggled(object sender, RoutedEventArgs e)
	{
		var flags = new bool[_tokenToggles.Count];
		for (var i = 0; i < _tokenToggles.Count; i++)
		{
			flags[i] = _tokenToggles[i].IsOn;
		}

		_onJackpotInTokensChanged(flags);
		UpdateDipDecodedText(_host.SnapshotDipSwitches());
	}

	private static TextBlock SectionHeader(string text) => new()
	{
		Text = text,
		Style = (Style)Application.Current.Resources["PanelHeaderStyle"],
	};

	private static TextBox LabelledBox(string header, string value) => new()
	{
		Header = header,
		Text = value,
		HorizontalAlignment = HorizontalAlignment.Stretch,
	};

	/// <summary>
	/// Validates every award box first and writes nothing if any fails; each field is then compared
	/// with the base plan and stored only where it differs.
	/// </summary>
	private void OnSaveDipLabelsClicked(object sender, RoutedEventArgs e)
	{
		if (!TryReadLadders(out var ladders))
		{
			DipEditStatus.Text = "Could not save: every prize award must be a whole number of pounds.";
			return;
		}

		// Diffing against the base plan rather than the current plan means a field edited back to
		// its default is dropped from the override, not kept as a copy.
		var baseline = _host.BaseDipPlan;
		var plan = new DipPlanOverride
		{
			Cost = DiffArray(_costBoxes.Select(b => b.Text.Trim()).ToArray(), baseline.CostOptions),
			Prize = DiffArray(_prizeLabelBoxes.Select(b => b.Text.Trim()).ToArray(), baseline.PrizeStructures),
			PrizeLadder = DiffLadder(ladders, baseline.PrizeLadders),
			PayoutOff = _payoutOffBox.Text.Trim() == baseline.PayoutOff ? null : _payoutOffBox.Text.Trim(),
			PayoutOn = _payoutOnBox.Text.Trim() == baseline.PayoutOn ? null : _payoutOnBox.Text.Trim(),
		};
		_dipStore.Set(_host.RomSha, plan);
		// The host gets the override as read back from the store, so host and store hold the same
		// data.
		_host.RefreshDipPlan(_dipStore.Get(_host.RomSha));
		RefreshDisplays();
		DipEditStatus.Text = plan.IsEmpty
			? "No changes from the shipped defaults - nothing saved."
			: "Saved. The cabinet, win plan and this window now show your labels.";
	}

	private void OnResetDipLabelsClicked(object sender, RoutedEventArgs e)
	{
		_dipStore.Clear(_host.RomSha);
		_host.RefreshDipPlan(null);
		RefreshDisplays();
		DipEditStatus.Text = "Reverted to the shipped defaults for this ROM.";
	}

	/// <summary>
	/// Fails on an empty box, which a NumberBox reports as NaN, a negative value or a fraction:
	/// 12.5 fails, 12 passes.
	/// </summary>
	private bool TryReadLadders(out int[][] ladders)
	{
		var result = new int[_ladderBoxes.Count][];
		for (var i = 0; i < _ladderBoxes.Count; i++)
		{
			var row = _ladderBoxes[i];
			var values = new int[row.Count];
			for (var j = 0; j < row.Count; j++)
			{
				var value = row[j].Value;
				if (double.IsNaN(value) || value < 0 || value != Math.Floor(value))
				{
					ladders = [];
					return false;
				}

				values[j] = (int)value;
			}

			result[i] = values;
		}

		ladders = result;
		return true;
	}

	/// <summary>Returns the edited values, or null when they all match the base.</summary>
	private static string[]? DiffArray(string[] edited, IReadOnlyList<string> baseValues)
	{
		if (edited.Length != baseValues.Count)
		{
			return edited;
		}

		for (var i = 0; i < edited.Length; i++)
		{
			if (edited[i] != baseValues[i])
			{
				return edited;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns the whole edited ladder set on any count or award mismatch, or null when every award
	/// matches; the outer loop stops once a difference is found, as its condition checks the flag.
	/// </summary>
	private static int[][]? DiffLadder(int[][] edited, IReadOnlyList<IReadOnlyList<int>> baseLadder)
	{
		var differ = edited.Length != baseLadder.Count;
		for (var i = 0; !differ && i < edited.Length; i++)
		{
			if (edited[i].Length != baseLadder[i].Count)
			{
				differ = true;
				break;
			}

			for (var j = 0; j < edited[i].Length; j++)
			{
				if (edited[i][j] != baseLadder[i][j])
				{
					differ = true;
					break;
				}
			}
		}

		return differ ? edited : null;
	}

	/// <summary>
	/// Reloads toggles and readouts from the host, then rebuilds the editor from the current plan,
	/// so it must follow any RefreshDipPlan call.
	/// </summary>
	private void RefreshDisplays()
	{
		LoadDipSwitchUi(_host.SnapshotDipSwitches());
		BuildDipEditor();
		_notifyChanged();
	}

	// ----------------------------------------------------------------- Win plan report

	/// <summary>
	/// Decodes the win plan (falling back to observing the game in the emulator) and measures the price
	/// of play on a worker, then shows the report and offers to apply it to the DIP labels.
	/// </summary>
	private async Task ShowWinPlanReportAsync()
	{
		// The ROM bytes and profile are read here on the UI thread and captured by the worker
		// lambda, so the worker does not read them from the host.
		var rom = _host.RomImage.ToArray();
		var profile = _host.Profile;
		DipAnalyseButton.IsEnabled = false;
		DipEditStatus.Text = "Analysing win plan and price of play...";
		// A failed reverse-engineering decode falls back to WinPlanGeorgeProbe.Observe; the price
		// measurement runs whether or not either decode worked.
		var (winPlan, fixedPlan) = await Task.Run(() =>
		{
			var report = WinPlanAnalyzer.Analyze(rom, profile);
			if (!report.Decoded)
			{
				report = WinPlanGeorgeProbe.Observe(rom, profile);
			}

			var prices = PriceOfPlayProbe.Measure(rom, profile);
			// A plan is fixed by design only when decoded, all of at least two ladders are
			// identical, and no DIP region cell is read.
			var fixedByDesign = report.Decoded
				&& AllLaddersEqual(report)
				&& WinPlanAnalyzer.DipRegionCellsRead(rom).Count == 0;
			return (report.WithPrices(prices), fixedByDesign);
		});
		DipAnalyseButton.IsEnabled = true;
		DipEditStatus.Text = string.Empty;
		// Apply is offered when there is a decoded ladder or at least one measured price, the two
		// things ApplyAnalysis can write.
		var hasApplicable = winPlan.Decoded || HasAnyPrice(winPlan);
		var dialog = new ContentDialog
		{
			Title = "DIP-switch analyser",
			Content = BuildReportContent(winPlan, fixedPlan),
			CloseButtonText = "Close",
			XamlRoot = Content.XamlRoot,
		};
		if (hasApplicable)
		{
			dialog.PrimaryButtonText = "Apply to DIP labels";
			dialog.DefaultButton = ContentDialogButton.Primary;
		}

		if (await dialog.ShowAsync() == ContentDialogResult.Primary && hasApplicable)
		{
			ApplyAnalysis(winPlan);
		}
	}

	/// <summary>
	/// Async void, so exceptions are caught here: the error goes to the crash log and its message
	/// to the status line.
	/// </summary>
	private async void OnAnalyseWinPlanClicked(object sender, RoutedEventArgs e)
	{
		try
		{
			await ShowWinPlanReportAsync();
		}
		catch (Exception ex)
		{
			CrashLog.AppendUnhandled(nameof(OnAnalyseWinPlanClicked), ex);
			DipAnalyseButton.IsEnabled = true;
			DipEditStatus.Text = "Analyse failed: " + ex.Message;
		}
	}

	/// <summary>
	/// A null price list or one with no measured entries gives false.
	/// </summary>
	private static bool HasAnyPrice(WinPlanReport report) =>
		report.PricePenceByCost?.Any(p => p.HasValue) == true;

	/// <summary>All declared prize structures pay identically.</summary>
	private static bool AllLaddersEqual(WinPlanReport report) =>
		report.Ladders.Count >= 2 && report.Ladders.All(l => l.SequenceEqual(report.Ladders[0]));

	private UIElement BuildReportContent(WinPlanReport report, bool fixedPlan)
	{
		var stack = new StackPanel { Spacing = 12, MinWidth = 480 };
		if (report.Decoded)
		{
			// Two to four symbols are written in words; any other count is shown as a number.
			var match = report.WinSymbolCount switch
			{
				2 => "two winning symbols",
				3 => "three winning symbols",
				4 => "four winning symbols",
				_ => $"{report.WinSymbolCount} winning symbols",
			};
			stack.Children.Add(new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
				Text = $"Win plan decoded by reverse engineering: {match} ({report.Format}).",
			});
			stack.Children.Add(Caption(report.Notes));
			stack.Children.Add(BuildLadderGrid(report));
			if (fixedPlan)
			{
				stack.Children.Add(Caption(
					"Single fixed prize structure: this ROM's prize calculator reads no DIP 6/7 cell, so all four structures are identical by design - not a decode error. (The DIP-selectable machines carry different plans per structure.)"));
			}
		}
		else
		{
			stack.Children.Add(new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
				Text = "Could not decode the win plan for this ROM by reverse engineering.",
			});
			stack.Children.Add(Caption(report.Notes));
		}

		stack.Children.Add(BuildPriceSection(report));
		stack.Children.Add(BuildPercentageSection(report));
		// The maximum height keeps a long report scrolling inside the dialog.
		return new ScrollViewer
		{
			Content = stack,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			MaxHeight = 540,
		};
	}

	/// <summary>
	/// Reads four ladders from both report and plan; a row is emphasised when the formatted ladders
	/// differ, comparing in list order, so the same awards in a different order still count as
	/// different.
	/// </summary>
	private UIElement BuildLadderGrid(WinPlanReport report)
	{
		var grid = ThreeColumnGrid();
		AddHeaderCell(grid, 0, 0, "DIP 6 / 7");
		AddHeaderCell(grid, 0, 1, "Decoded (ROM)");
		AddHeaderCell(grid, 0, 2, "Current label");
		var plan = _host.DipPlan;
		for (var i = 0; i < 4; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var row = i + 1;
			var decoded = FormatLadder(report.Ladders[i]);
			var current = FormatLadder(plan.PrizeLadders[i]);
			var differ = decoded != current;
			AddCell(grid, row, 0, TwoSwitchCombos[i]);
			AddCell(grid, row, 1, decoded, emphasise: differ);
			AddCell(grid, row, 2, current);
		}

		return grid;
	}

	/// <summary>
	/// The measured price of each DIP 1 / 2 cost setting beside the current cost label; a measured
	/// price that reads differently from its label is emphasised.
	/// </summary>
	private UIElement BuildPriceSection(WinPlanReport report)
	{
		var panel = new StackPanel { Spacing = 6 };
		panel.Children.Add(new TextBlock
		{
			FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			Text = "Price of play (measured in the emulator)",
		});
		if (!HasAnyPrice(report))
		{
			panel.Children.Add(Caption(
				"Not measured - the game could not be brought to a paid play, so the cost labels are left as set."));
			return panel;
		}

		var grid = ThreeColumnGrid();
		AddHeaderCell(grid, 0, 0, "DIP 1 / 2");
		AddHeaderCell(grid, 0, 1, "Measured");
		AddHeaderCell(grid, 0, 2, "Current label");
		var current = _host.DipPlan.CostOptions;
		for (var i = 0; i < 4; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var measured = report.PricePenceByCost![i] is { } pence ? FormatPrice(pence) : "-";
			AddCell(grid, i + 1, 0, TwoSwitchCombos[i]);
			AddCell(grid, i + 1, 1, measured, emphasise: measured != "-" && measured != current[i]);
			AddCell(grid, i + 1, 2, current[i]);
		}

		panel.Children.Add(grid);
		return panel;
	}

	private UIElement BuildPercentageSection(WinPlanReport report)
	{
		var panel = new StackPanel { Spacing = 6 };
		panel.Children.Add(new TextBlock
		{
			FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			Text = "Target percentage (read from the ROM percentage table)",
		});
		var romPercentages = report.RomPercentages;
		// Without a ROM table the section shows only a caption and no grid.
		if (romPercentages == null)
		{
			panel.Children.Add(Caption(
				"Not found - this ROM's percentage table could not be located by signature, so the percentage labels are left as set."));
			return panel;
		}

		var grid = ThreeColumnGrid();
		AddHeaderCell(grid, 0, 0, "DIP 3 / 4 / 5");
		AddHeaderCell(grid, 0, 1, "ROM");
		AddHeaderCell(grid, 0, 2, "Current label");
		var current = _host.DipPlan.Percentages;
		// Rows follow the ROM table; a label list shorter than the table shows "-" for the missing
		// rows and does not emphasise them.
		for (var i = 0; i < romPercentages.Count; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var row = i + 1;
			var decoded = $"{romPercentages[i].ToString(CultureInfo.InvariantCulture)}%";
			var currentText = i < current.Count
				? $"{current[i].ToString(CultureInfo.InvariantCulture)}%"
				: "-";
			var differ = i < current.Count && romPercentages[i] != current[i];
			AddCell(grid, row, 0, PercentSwitchCombo(i));
			AddCell(grid, row, 1, decoded, emphasise: differ);
			AddCell(grid, row, 2, currentText);
		}

		panel.Children.Add(grid);
		panel.Children.Add(Caption(report.PercentageCrossCheckNote
			?? "The compiled percentage labels match the ROM table. Percentage is read from the ROM but not written by Apply - it lives in the compiled plan, not the override."));
		return panel;
	}

	/// <summary>The percentage table is indexed by the 3/4/5 combination, so a row reads as its
	/// switch states.</summary>
	private static string PercentSwitchCombo(int rowIndex) =>
		$"{((rowIndex & 4) != 0 ? "ON" : "OFF")} / {((rowIndex & 2) != 0 ? "ON" : "OFF")} / {((rowIndex & 1) != 0 ? "ON" : "OFF")}";

	// ----------------------------------------------------------------- Applying the analysis

	/// <summary>
	/// Stores the analyser's deductions as labels on top of the ROM's defaults. A ladder is only applied
	/// when the reverse engineering decoded one; prices are applied where they were measured.
	/// </summary>
	private void ApplyAnalysis(WinPlanReport report)
	{
		var defaults = _host.BaseDipPlan;
		// Starts from the stored override, so fields the analysis does not touch, such as payout
		// labels, keep their saved edits.
		var overrideData = _dipStore.Get(_host.RomSha) ?? new DipPlanOverride();
		if (report.Decoded)
		{
			var decodedAll = report.Ladders.Select(r => r.ToArray()).ToArray();
			// Labels list awards in ascending order while the stored ladders keep the ROM's order.
			var decoded = decodedAll.Select(FormatLadderLabel).ToArray();
			overrideData.Prize = DiffArray(decoded, defaults.PrizeStructures);
			overrideData.PrizeLadder = DiffLadder(decodedAll, defaults.PrizeLadders);
		}

		var prices = report.PricePenceByCost;
		// Reads four price slots; a slot with no measurement keeps its default label, so if no
		// measured price differs Cost becomes null.
		if (prices != null && prices.Any(p => p.HasValue))
		{
			var formatted = new string[4];
			for (var i = 0; i < 4; i++)
			{
				formatted[i] = prices[i] is { } pence ? FormatPrice(pence) : defaults.CostOptions[i];
			}

			overrideData.Cost = DiffArray(formatted, defaults.CostOptions);
		}

		_dipStore.Set(_host.RomSha, overrideData);
		_host.RefreshDipPlan(_dipStore.Get(_host.RomSha));
		RefreshDisplays();
		DipEditStatus.Text = "Applied the analyser's decoded win plan and deduced prices to the DIP labels.";
	}

	// ----------------------------------------------------------------- Report formatting helpers

	private static string FormatLadder(IReadOnlyList<int> ladder) =>
		string.Join(" / ", ladder.Select(v => "£" + v.ToString(CultureInfo.InvariantCulture)));

	/// <summary>
	/// Sorts awards ascending before joining: a ladder of 100, 20, 5 becomes "£5 / £20 / £100".
	/// </summary>
	private static string FormatLadderLabel(int[] ladder) =>
		string.Join(" / ", ladder.OrderBy(v => v).Select(v => "£" + v.ToString(CultureInfo.InvariantCulture)));

	/// <summary>Formats a pence price the way the cost-of-play labels read: whole pounds stay "£40",
	/// sub-pound amounts become "5p", anything else is £-and-pence.</summary>
	private static string FormatPrice(int pence)
	{
		// Under a pound stays in pence: 50 gives "50p". 200 is whole pounds and gives "£2"; 250
		// gives "£2.50".
		if (pence < 100)
		{
			return pence + "p";
		}

		return pence % 100 == 0 ? "£" + (pence / 100) : "£" + (pence / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
	}

	private static Grid ThreeColumnGrid()
	{
		var grid = new Grid { ColumnSpacing = 14, RowSpacing = 6 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The label column sizes to its text and the two value columns split the remaining width
		// equally; row 0 is added for the header cells.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		return grid;
	}

	private static TextBlock Caption(string text) => new()
	{
		Text = text,
		TextWrapping = TextWrapping.Wrap,
		Style = (Style)Application.Current.Resources["CaptionStyle"],
	};

	private static void AddHeaderCell(Grid grid, int row, int col, string text)
	{
		var block = new TextBlock { Text = text, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
		Grid.SetRow(block, row);
		Grid.SetColumn(block, col);
		grid.Children.Add(block);
	}

	/// <summary>
	/// Values use a fixed-width font; emphasised cells are bold in the accent colour, marking where
	/// the ROM disagrees with the current label.
	/// </summary>
	private static void AddCell(Grid grid, int row, int col, string text, bool emphasise = false)
	{
		var block = new TextBlock
		{
			Text = text,
			FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
			TextWrapping = TextWrapping.Wrap,
		};
		if (emphasise)
		{
			block.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
			block.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBrush"];
		}

		Grid.SetRow(block, row);
		Grid.SetColumn(block, col);
		grid.Children.Add(block);
	}
}
