/*
 * Operator panel that shows and drives the host's operator switches. The constructor sizes the
 * window, docks it beside the main window, then calls Configure once. Configure reads the host's
 * switch map, shows only the controls whose switch has a mapped line, and seeds their states from
 * the host. Toggles write back through their Tag. Each momentary button sets its switch on press
 * and clears it on release, capture loss, exit or cancel. Test can be latched on by a checkbox and
 * always stays on for a minimum hold.
 */
using Dorroren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
namespace Dorroren.WinUI;

public sealed partial class OperatorSwitchesWindow : Microsoft.UI.Xaml.Window
{
	private readonly EmulatorHost _host;

	/// <summary>
	/// True while Configure seeds toggle states, so their Toggled events don't write the loaded
	/// values back to the host.
	/// </summary>
	private bool _loading;

	/// <summary>
	/// Shortest time Test stays on after a press, so a very quick click still reaches the host as a
	/// 60 ms pulse.
	/// </summary>
	private const int TestMinHoldMs = 60;

	private DateTime _testPressedAt;

	/// <summary>
	/// One press can raise several up events (release, capture lost, exit). This flag lets only the
	/// first of them schedule the delayed release.
	/// </summary>
	private bool _testReleasePending;

	public OperatorSwitchesWindow(EmulatorHost host)
	{
		_host = host;
		InitializeComponent();
		// A Button marks its pointer presses and releases handled, so the momentary buttons also
		// listen for handled ones (a second call of a handler changes nothing).
		TestButton.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnTestPointerPressed), true);
		TestButton.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnTestPointerUp), true);
		HopperTopUpButton.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnHopperTopUpPointerPressed), true);
		HopperTopUpButton.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnHopperTopUpPointerUp), true);
		HopperLevelsButton.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnHopperLevelsPointerPressed), true);
		HopperLevelsButton.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnHopperLevelsPointerUp), true);
		RefillHopperButton.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnRefillHopperPointerPressed), true);
		DorrorenWindowChrome.TryApplyMica(this);
		base.Title = "Doors & Keys";
		Microsoft.UI.Windowing.OverlappedPresenter? presenter = base.AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
		if (presenter != null)
		{ 
			presenter.PreferredMinimumWidth = (460);
			presenter.PreferredMinimumHeight = (420);
		}
		base.AppWindow.Resize(new Windows.Graphics.SizeInt32
		{
			Width = (560),
			Height = (760)
		});
		WindowPlacement.DockBeside(this, MainWindow.Instance);
		Configure();
	}

	private void Configure()
	{
		_loading = true;
		OperatorSwitchMap map = _host.OperatorSwitches;
		ConfigureToggle(DoorToggle, OperatorSwitch.DoorOpen, map);
		ConfigureToggle(RefillToggle, OperatorSwitch.HopperRefillPending, map);
		ConfigureToggle(CashboxToggle, OperatorSwitch.CashboxDoor, map);
		// Door defeat is offered only when the door switch's line is on Port 1.
		bool doorOnPort1 = map.Line(OperatorSwitch.DoorOpen) is { Port: 1 };
		DoorDefeatPanel.Visibility = doorOnPort1 ? Visibility.Visible : Visibility.Collapsed;
		DoorDefeatToggle.IsOn = _host.GetOperatorSwitch(OperatorSwitch.DoorDefeat);
		// When Test and HopperTopUp are mapped but HopperLevelOk is not, the Test panel is hidden
		// as well.
		bool topUpWithoutLevels = map.Line(OperatorSwitch.Test) is not null
			&& map.Line(OperatorSwitch.HopperTopUp) is not null
			&& map.Line(OperatorSwitch.HopperLevelOk) is null;
		TestPanel.Visibility = map.Line(OperatorSwitch.Test) is null || topUpWithoutLevels ? Visibility.Collapsed : Visibility.Visible;
		HopperTopUpPanel.Visibility = map.Line(OperatorSwitch.HopperTopUp) is null ? Visibility.Collapsed : Visibility.Visible;
		HopperLevelsPanel.Visibility = map.Line(OperatorSwitch.HopperLevelOk) is null ? Visibility.Collapsed : Visibility.Visible;
		// The refill button is the inverse of the top-up panel: it appears only when HopperTopUp
		// has no line.
		RefillHopperPanel.Visibility = map.Line(OperatorSwitch.HopperTopUp) is null ? Visibility.Visible : Visibility.Collapsed;
		_loading = false;
	}

	private void ConfigureToggle(Microsoft.UI.Xaml.Controls.ToggleSwitch toggle, OperatorSwitch which, OperatorSwitchMap map)
	{
		if (map.Line(which) is null)
		{ 
			toggle.Visibility = Visibility.Collapsed;
			return;
		}
		toggle.Visibility = Visibility.Visible;
		toggle.Header = map.Label(which);
		toggle.IsOn = _host.GetOperatorSwitch(which);
	}

	/// <summary>
	/// The Tag text must equal an OperatorSwitch name exactly; a missing or unknown tag is ignored.
	/// </summary>
	private void OnOperatorSwitchToggled(object sender, RoutedEventArgs e)
	{
		if (!_loading && sender is Microsoft.UI.Xaml.Controls.ToggleSwitch toggle && toggle.Tag is string
			  { } text
			&& Enum.TryParse<OperatorSwitch>(text, out var result))
		{
			_host.SetOperatorSwitch(result, toggle.IsOn);
		}
	}

	private void OnTestPointerPressed(object sender, PointerRoutedEventArgs e)
	{
		_testPressedAt = DateTime.UtcNow;
		_testReleasePending = false;
		_host.SetOperatorSwitch(OperatorSwitch.Test, value: true);
	}

	private void OnTestLatchChecked(object sender, RoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.Test, value: true);
	}

	private void OnTestLatchUnchecked(object sender, RoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.Test, value: false);
	}

	/// <summary>
	/// With the latch checked, releasing leaves Test on. Otherwise it is cleared once the minimum
	/// hold has passed. For example, a release 20 ms after the press waits 40 ms first.
	/// </summary>
	private async void OnTestPointerUp(object sender, PointerRoutedEventArgs e)
	{
		if (TestLatchCheck.IsChecked != true && !_testReleasePending)
		{
			_testReleasePending = true;
			DateTime pressedAt = _testPressedAt;
			try
			{
				int heldMs = (int)(DateTime.UtcNow - _testPressedAt).TotalMilliseconds;
				if (heldMs < TestMinHoldMs)
				{
					await Task.Delay(TestMinHoldMs - heldMs);
				}
				if (_testPressedAt == pressedAt)
				{
					_host.SetOperatorSwitch(OperatorSwitch.Test, value: false);
				}
			}
			finally
			{
				if (_testPressedAt == pressedAt)
				{
					_testReleasePending = false;
				}
			}
		}
	}

	private void OnHopperTopUpPointerPressed(object sender, PointerRoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.HopperTopUp, value: true);
	}

	private void OnHopperTopUpPointerUp(object sender, PointerRoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.HopperTopUp, value: false);
	}

	private void OnHopperLevelsPointerPressed(object sender, PointerRoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.HopperLevelOk, value: true);
	}

	private void OnHopperLevelsPointerUp(object sender, PointerRoutedEventArgs e)
	{
		_host.SetOperatorSwitch(OperatorSwitch.HopperLevelOk, value: false);
	}

	private void OnRefillHopperPointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// Refill acts once on press; release does nothing.
		_host.RefloatHopperModelOnly();
	}

	private void OnRefillHopperPointerUp(object sender, PointerRoutedEventArgs e)
	{
	}
}
