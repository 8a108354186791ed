/*
 * Implements the kiosk keyboard shortcuts and the editor's lamp-binding rows for lamp, button and
 * reel elements. Each row is a button that opens one shared picker flyout, built by
 * OpenLampPicker, and hands it a callback that commits the chosen LampBinding through
 * CommitSource. For reels, CommitReelRowLamp rebuilds the three-slot RowLamps list. The picker has
 * a "Named" list, filtered and rebuilt by FilterNamedList, and an "All" grid of ports 0x00 to 0x17
 * by bits 0 to 7. While the flyout is open, a 150ms timer recolours every dot from the host's
 * latest snapshot, using the dot collections that both tabs fill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Emulation;
using Dorroren.WinUI.Editor;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Dorroren.WinUI.Hardware;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Microsoft.Win32;
using WinRT.Interop;

namespace Dorroren.WinUI;

/// <summary>
/// Main window of the emulator. This part holds the kiosk chrome and keyboard
/// accelerators plus the editor's lamp picker for the properties panel.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Collapses the top row and reapplies the toolbar and status bar
    /// visibility.
    /// </summary>
    private void ApplyKioskChrome()
    {
        // Setting the first row's height to zero hides whatever sits in that row without removing
        // it from the tree. The two calls that follow then decide the toolbar and status bar
        // separately, so they run after the collapse.
        RootGrid.RowDefinitions[0].Height = new GridLength(0);
        ApplyToolbarVisibility();
        ApplyStatusBarVisibility();
    }

    /// <summary>
    /// Registers this window's in-app kiosk-mode keyboard accelerators -
    /// Ctrl+Shift+Q (<see cref="ExitKiosk"/>) and Ctrl+Shift+G (the George
    /// toggle).
    /// </summary>
    private void RegisterKioskAccelerators()
    {
        // Both shortcuts need Control and Shift held together, since the modifiers are OR-ed into
        // a single flag value.
        AddAppKey(Windows.System.VirtualKey.Q, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, ExitKiosk);
        // The new state is the inverse of the toggle's current check state, and a null IsChecked
        // counts as false. Pressing the keys while it is null therefore turns George on.
        AddAppKey(Windows.System.VirtualKey.G, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
            () => SetGeorge(!GeorgeToggle.IsChecked.GetValueOrDefault()));
    }

    private void ExitKiosk()
    {
        // This ends the whole application, not just kiosk mode, so there is no path back to the
        // normal window from here.
        Application.Current.Exit();
    }

    // -- Editor: properties-panel lamp picker ----------------------------------

    /// <summary>
    /// Lamp element: a single lamp binding (Port/Bit). Opens the shared lamp
    /// picker flyout under the button and commits a LampElement via the shared
    /// <see cref="CommitSource"/>.
    /// </summary>
    internal void AddLampPickerRow(EditorElement vm, LampElement current)
    {
        // Local helper so the initial caption and the post-pick caption are formatted the same
        // way.
        string LampLabelFor(LampElement e) => LampLabel(e.Lamp);
        var button = new Button { Content = LampLabelFor(current), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // With allowNone false the picker never offers "(none)", so binding is never null here and
        // the null-forgiving operator holds. The picker's highlight starts from current as captured
        // when this row was built.
        button.Click += (_, _) => OpenLampPicker(button, current.Lamp, allowNone: false, binding =>
        {
            // Only Lamp is replaced on the element's record as it is now, so edits made in this
            // panel since it was built are kept. The caption is then refreshed from the new value.
            CommitIf<LampElement>(vm, e => e with { Lamp = binding! });
            button.Content = LampLabelFor(current with { Lamp = binding! });
        });
        AddRow("Lamp", button);
    }

    /// <summary>
    /// Button element: an OPTIONAL glow lamp binding. Opens the shared lamp
    /// picker flyout with an extra "(none)" entry - distinct from Lamp's
    /// required single binding.
    /// </summary>
    internal void AddButtonLampPickerRow(EditorElement vm, ButtonElement current)
    {
        // A null Lamp means no glow lamp is bound and shows as "(none)".
        string Label(ButtonElement e) => e.Lamp is { } lb ? LampLabel(lb) : "(none)";
        var button = new Button { Content = Label(current), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => OpenLampPicker(button, current.Lamp, allowNone: true, binding =>
        {
            // Here binding can be null when "(none)" is picked, which commits the button with its
            // glow lamp removed. The element's record as it is now is the one changed.
            CommitIf<ButtonElement>(vm, e => e with { Lamp = binding });
            button.Content = Label(current with { Lamp = binding });
        });
        AddRow("Lamp (glow)", button);
    }

    /// <summary>
    /// Reel element's 3 optional per-row lamps (<c>ReelElement.RowLamps</c>),
    /// one per payline row. Each opens the shared lamp picker flyout with the
    /// "(none)" entry, same as the button glow row above.
    /// </summary>
    internal void AddReelRowLampPickers(EditorElement vm, ReelElement current)
    {
        // Row indices 0, 1 and 2 map to top, middle and bottom. They are the only indices ever
        // passed to the row helper, which keeps ReelRowLampAt and CommitReelRowLamp within their
        // three slots.
        AddReelRowLampPickerRow(vm, "Row lamp (top)", 0);
        AddReelRowLampPickerRow(vm, "Row lamp (middle)", 1);
        AddReelRowLampPickerRow(vm, "Row lamp (bottom)", 2);
    }

    private void AddReelRowLampPickerRow(EditorElement vm, string label, int rowIndex)
    {
        // If Source is not a ReelElement, the as cast yields null, ReelRowLampAt returns null and
        // the caption starts as "(none)".
        var current = ReelRowLampAt(vm.Source as ReelElement, rowIndex);
        var button = new Button
        {
            Content = current is { } lb ? LampLabel(lb) : "(none)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) =>
        {
            // Re-read fresh from Source at click time (`current` above was only
            // captured during the properties-panel build).
            var fresh = ReelRowLampAt(vm.Source as ReelElement, rowIndex);
            // The fresh value seeds the picker's highlight, so a lamp committed from another row's
            // picker since the panel was built is reflected here.
            OpenLampPicker(button, fresh, allowNone: true, binding =>
            {
                // The commit goes through CommitReelRowLamp rather than a direct with on current,
                // so the other two rows' lamps are read back and kept.
                CommitReelRowLamp(vm, rowIndex, binding);
                button.Content = binding is { } lb ? LampLabel(lb) : "(none)";
            });
        };
        AddRow(label, button);
    }

    /// <summary>
    /// Reads the reel's 3-slot <c>RowLamps</c> as a 1:1 absolute-index list
    /// (padded with null past a shorter underlying list) - called at click
    /// time, not just build time.
    /// </summary>
    private static LampBinding? ReelRowLampAt(ReelElement? reel, int rowIndex)
    {
        var lamps = reel?.RowLamps;
        // Missing slots read as null. For example, a RowLamps list holding only [A] gives A for
        // row 0 and null for rows 1 and 2, and a null list gives null for every row.
        return lamps is null || rowIndex >= lamps.Count ? null : lamps[rowIndex];
    }

    /// <summary>
    /// Commits one row's new lamp choice, rebuilding the underlying 3-slot
    /// positional <c>RowLamps</c> list with only this slot changed (preserving
    /// the other two), then clearing the whole thing to null when all 3 end
    /// up null - so authoring then deleting every row lamp leaves the field
    /// undeclared.
    /// </summary>
    private void CommitReelRowLamp(EditorElement vm, int rowIndex, LampBinding? binding)
    {
        // Nothing is committed when the element's source is not a reel.
        if (vm.Source is not ReelElement reel)
        {
            return;
        }

        // The rebuilt list always has exactly three slots. Each is copied through ReelRowLampAt,
        // so a shorter stored list is padded with nulls.
        var next = new LampBinding?[3];
        for (var i = 0; i < 3; i++)
        {
            next[i] = ReelRowLampAt(reel, i);
        }

        // Worked example: with RowLamps null, picking 0x05.3 for row 1 gives [null, 0x05.3, null]
        // and anySet is true. Picking "(none)" for row 1 afterwards gives three nulls, so RowLamps
        // is committed as null.
        next[rowIndex] = binding;
        bool anySet = next.Any(s => s is not null);
        CommitSource(vm, reel with { RowLamps = anySet ? next : null });
    }

    /// <param name="allowNone">True offers a "(none)" entry that calls
    /// pick(null) - used by the optional lamp rows, unlike a required single
    /// binding (the Lamp element's one picker).</param>
    private void OpenLampPicker(Button anchor, LampBinding? current, bool allowNone, Action<LampBinding?> pick)
    {
        // The picker's grid/list dots refresh from the latest CabinetSnapshot
        // every 150ms while open.
        byte[] lampBytes = _host.TryCaptureSnapshot(out var seedSnapshot)
            ? seedSnapshot.Lamps
            : Array.Empty<byte>();
        // dotsByAddress holds the All-grid dots, built once per open. namedDots holds only the
        // dots of the Named rows currently shown, and FilterNamedList refills it on every filter
        // change. The refresh timer walks both.
        var dotsByAddress = new Dictionary<(int Port, int Bit), Ellipse>();
        var namedDots = new List<(int Port, int Bit, Ellipse Dot)>();

        // ShouldConstrainToRootBounds false lets the flyout extend past the window's edges, so the
        // 320-wide panel can open under a button near the window's edge.
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft, ShouldConstrainToRootBounds = false };
        var pickerPanel = new StackPanel { Spacing = 8, Width = 320 };

        // Filter box + "only lit" toggle, shared by both tabs (only the Named
        // panel actually filters - the All grid always renders every lamp).
        var searchBox = new TextBox
        {
            PlaceholderText = "Search name or 0xPP.b",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The toggle starts unchecked, so the first fill of the Named list shows every catalogue
        // lamp.
        var showLitCheck = new CheckBox { Content = "Show only lit", IsChecked = false };
        var filterRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        filterRow.Children.Add(searchBox);
        filterRow.Children.Add(showLitCheck);
        pickerPanel.Children.Add(filterRow);

        // Named-lamp tab: a scrollable list of dot + name + "0xPP.b" + colour
        // swatch rows, one per catalogue lamp - the first (default) tab, since
        // most lamps have a name the author would search by rather than read
        // coordinates off a grid.
        var namedTabPanel = new StackPanel { Spacing = 2 };
        var namedScroll = new ScrollViewer
        {
            Content = namedTabPanel,
            MaxHeight = 360,
            HorizontalScrollMode = ScrollMode.Disabled,
        };

        // The "every port, all 8 bits" dot grid, shown as the "All" tab.
        var gridScroll = new ScrollViewer { MaxHeight = 360, HorizontalScrollMode = ScrollMode.Disabled };
        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        // There are nine columns: column 0 is auto-sized for the port label, and columns 1 to 8
        // are 32 wide, one per bit from 0 to 7.
        for (var col = 0; col <= 8; col++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = col == 0 ? GridLength.Auto : new GridLength(32) });
        }

        // There are 25 rows: row 0 holds the bit headers and rows 1 to 24 hold ports 0 to 23,
        // which is why the cells below use port + 1.
        for (var row = 0; row <= 24; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Bit-number header row (0..7, one per dot column).
        for (var bit = 0; bit < 8; bit++)
        {
            var header = new TextBlock
            {
                Text = bit.ToString(),
                FontSize = 10,
                TextAlignment = TextAlignment.Center,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
            };
            Grid.SetColumn(header, bit + 1);
            Grid.SetRow(header, 0);
            grid.Children.Add(header);
        }

        // The grid always covers ports 0x00 to 0x17 whatever the catalogue contains, so unnamed
        // addresses can be bound too.
        for (var port = 0; port < 24; port++)
        {
            var portLabel = new TextBlock
            {
                Text = $"0x{port:X2}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
            };
            Grid.SetColumn(portLabel, 0);
            Grid.SetRow(portLabel, port + 1);
            grid.Children.Add(portLabel);

            for (var bit = 0; bit < 8; bit++)
            {
                var dot = MakeDot(IsLampBitLit(lampBytes, port, bit));
                // The dot is stored under its address so the timer can recolour it without walking
                // the visual tree.
                dotsByAddress[(port, bit)] = dot;

                // Tooltip shows the address, plus the catalogue name when the
                // cell is a named lamp.
                var name = _document.Catalogue.FindLamp(port, bit)?.Name;
                // The tooltip formats the port in upper-case hex, while the Named rows use lower
                // case. Search matching there ignores case.
                ToolTipService.SetToolTip(dot, name is not null ? $"0x{port:X2}.{bit} - {name}" : $"0x{port:X2}.{bit}");

                // A C# for loop shares one variable across iterations, so the click handler must
                // capture these copies. Capturing port and bit directly would see their final
                // values, 24 and 8, on every click.
                var p = port;
                var b = bit;
                var btn = new Button
                {
                    Content = dot,
                    Width = 30,
                    Height = 26,
                    Padding = new Thickness(0),
                    MinWidth = 0,
                    Style = HighlightIfCurrent(current, port, bit),
                };
                // Picking a cell commits and then hides the flyout, and hiding it raises Closed,
                // which stops the timer.
                btn.Click += (_, _) =>
                {
                    pick(new LampBinding(p, b));
                    flyout.Hide();
                };
                Grid.SetColumn(btn, bit + 1);
                Grid.SetRow(btn, port + 1);
                grid.Children.Add(btn);
            }
        }

        gridScroll.Content = grid;
        // Opens on "Named" - placed first in the TabView's item list so it's
        // both the default-focused and the leftmost tab.
        var namedTab = new TabViewItem { Header = "Named", Content = namedScroll, IsClosable = false };
        var allTab = new TabViewItem { Header = "All", Content = gridScroll, IsClosable = false };
        var tabs = new TabView { IsAddTabButtonVisible = false, TabWidthMode = TabViewWidthMode.SizeToContent };
        tabs.TabItems.Add(namedTab);
        tabs.TabItems.Add(allTab);
        pickerPanel.Children.Add(tabs);

        // Only the optional rows get this entry. It passes null to pick, so the Lamp element's
        // callback never sees null.
        if (allowNone)
        {
            var noneButton = new Button
            {
                Content = "(none) - remove lamp binding",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            noneButton.Click += (_, _) =>
            {
                pick(null);
                flyout.Hide();
            };
            pickerPanel.Children.Add(noneButton);
        }

        flyout.Content = pickerPanel;

        // Initial fill (before the first live-refresh tick below fires).
        PopulateNamedList(namedTabPanel, namedDots, lampBytes, current, searchBox, showLitCheck, pick, flyout);
        // Every rebuild of the Named list uses lampBytes as captured when the picker opened, for
        // both the initial dot colour and the "only lit" test. The rebuilt dots then take live
        // colours on the next timer tick.
        searchBox.TextChanged += (_, _) => FilterNamedList(namedTabPanel, namedDots, lampBytes, current, searchBox.Text, showLitCheck.IsChecked == true, pick, flyout);
        // Checked and Unchecked pass the new state as a literal instead of reading IsChecked,
        // while the text handler reads it with == true so a null state counts as off.
        showLitCheck.Checked += (_, _) => FilterNamedList(namedTabPanel, namedDots, lampBytes, current, searchBox.Text, true, pick, flyout);
        showLitCheck.Unchecked += (_, _) => FilterNamedList(namedTabPanel, namedDots, lampBytes, current, searchBox.Text, false, pick, flyout);

        // The timer comes from this window's DispatcherQueue, so Tick runs on the UI thread and
        // can set Fill directly.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(150);
        timer.Tick += (_, _) =>
        {
            // When no snapshot is available, the dots keep their last colours until a later tick
            // succeeds.
            if (!_host.TryCaptureSnapshot(out var snapshot))
            {
                return;
            }

            var snapshotLamps = snapshot.Lamps;
            // This enumerates the dictionary's key/value pairs, deconstructing the tuple key into
            // port and bit.
            foreach (var ((port, bit), dot) in dotsByAddress)
            {
                dot.Fill = IsLampBitLit(snapshotLamps, port, bit) ? _pickerLitFill : _pickerDimFill;
            }

            // Because namedDots is replaced on each filter change, only the rows visible now are
            // recoloured.
            foreach (var (port, bit, dot) in namedDots)
            {
                dot.Fill = IsLampBitLit(snapshotLamps, port, bit) ? _pickerLitFill : _pickerDimFill;
            }
        };
        // The timer runs only between Opening and Closed. Each call to this method makes a new
        // flyout and a new timer, so a closed picker stops ticking.
        flyout.Opening += (_, _) => timer.Start();
        flyout.Closed += (_, _) => timer.Stop();

        flyout.ShowAt(anchor);
    }

    /// <summary>Initial fill of the named-lamp tab from the current filter text
    /// and "only lit" toggle.</summary>
    private void PopulateNamedList(
        StackPanel panel,
        List<(int Port, int Bit, Ellipse Dot)> namedDots,
        byte[] lampBytes,
        LampBinding? current,
        TextBox searchBox,
        CheckBox showLitCheck,
        Action<LampBinding?> pick,
        Flyout flyout)
    {
        // The current box text and toggle state are read once here; afterwards the event handlers
        // pass their own values.
        FilterNamedList(panel, namedDots, lampBytes, current, searchBox.Text, showLitCheck.IsChecked == true, pick, flyout);
    }

    private void FilterNamedList(
        StackPanel panel,
        List<(int Port, int Bit, Ellipse Dot)> namedDots,
        byte[] lampBytes,
        LampBinding? current,
        string filter,
        bool litOnly,
        Action<LampBinding?> pick,
        Flyout flyout)
    {
        // Both the rows and namedDots are cleared together, so the timer never recolours dots from
        // rows that are no longer shown.
        panel.Children.Clear();
        namedDots.Clear();

        // Surrounding spaces are dropped before matching. For example, "  0X05 " becomes "0x05"
        // and matches the address "0x05.3".
        var filterText = filter.Trim().ToLowerInvariant();

        // Catalogue lamps, ordered by name.
        var matches = _document.Catalogue.Lamps
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in matches)
        {
            // Lit state is taken from the bytes passed in, and that same value decides both the
            // "only lit" skip and the dot's first colour.
            var lit = IsLampBitLit(lampBytes, entry.Port, entry.Bit);
            if (litOnly && !lit)
            {
                continue;
            }

            // "0xPP.b" address text, matched case-insensitively so the search
            // also finds addresses typed in upper case.
            var addrText = $"0x{entry.Port:x2}.{entry.Bit}";
            // An empty filter keeps every lamp. Otherwise a row stays if either the name or the
            // address contains the text, so "0x05" and "hold" both match an entry named "Hold" at
            // 0x05.3.
            if (filterText.Length > 0
                && !entry.Name.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                && !addrText.Contains(filterText, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The row for the current binding gets the accent style below, matching the highlight
            // in the All grid.
            var isCurrent = current is not null && current.Port == entry.Port && current.Bit == entry.Bit;

            var dot = MakeDot(lit);
            // The dot is registered only for rows that passed both filters, which keeps namedDots
            // in step with the panel.
            namedDots.Add((entry.Port, entry.Bit, dot));

            var colourSwatch = new Rectangle
            {
                Width = 14,
                Height = 14,
                Fill = MakeSwatchBrush(entry.DefaultColour),
                Stroke = _pickerSwatchBorder,
                StrokeThickness = 1,
                RadiusX = 2,
                RadiusY = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var nameText = new TextBlock
            {
                Text = entry.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var addrLabel = new TextBlock
            {
                Text = addrText,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 54,
                TextAlignment = TextAlignment.Right,
            };

            // There are four columns: dot, name, address and swatch. Only the name column is
            // star-sized, so it absorbs the spare width and trims with an ellipsis, while the
            // other three keep their natural size.
            var rowGrid = new Grid { ColumnSpacing = 6 };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(dot, 0);
            Grid.SetColumn(nameText, 1);
            Grid.SetColumn(addrLabel, 2);
            Grid.SetColumn(colourSwatch, 3);
            rowGrid.Children.Add(dot);
            rowGrid.Children.Add(nameText);
            rowGrid.Children.Add(addrLabel);
            rowGrid.Children.Add(colourSwatch);

            // Each row's click handler captures its own port and bit copies.
            var p = entry.Port;
            var b = entry.Bit;
            var rowButton = new Button
            {
                Content = rowGrid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 4, 8, 4),
            };
            // Rows other than the current binding keep the default button style.
            if (isCurrent)
            {
                rowButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
            }

            // A row click commits its address and closes the flyout, the same as a grid cell.
            rowButton.Click += (_, _) =>
            {
                pick(new LampBinding(p, b));
                flyout.Hide();
            };
            panel.Children.Add(rowButton);
        }

        // When no rows were added, a caption explains the empty result, with wording that depends
        // on whether the lit-only filter caused it.
        if (panel.Children.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = litOnly ? "No lit lamps match." : "No named lamps match.",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"],
                Margin = new Thickness(4),
            });
        }
    }

    /// <summary>True only for bit in 0..7 - a defensive guard for a corrupt
    /// (port, bit) pair rather than expected to ever trigger in practice.</summary>
    private static bool IsLampBitLit(byte[] lamps, int port, int bit)
    {
        // The bit index becomes a one-bit mask, for example bit 3 gives 0x08. The range check
        // comes first because bit 8 would give 256, and the byte cast would turn that into 0.
        return bit is >= 0 and <= 7 && Display.IsLampLit(lamps, port, (byte)(1 << bit));
    }

    /// <summary>
    /// A dot is coloured from its lit flag only when created; after that the refresh timer sets its
    /// Fill.
    /// </summary>
    private static Ellipse MakeDot(bool lit) => new()
    {
        Width = 10,
        Height = 10,
        Fill = lit ? _pickerLitFill : _pickerDimFill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Short label for a lamp binding: the 0xPP.b address, plus the
    /// layout's own named-lamp description when the cell is in the
    /// catalogue.</summary>
    private string LampLabel(LampBinding binding)
    {
        // For example, port 5 bit 3 gives "0x05.3", and with a catalogue name N the label becomes
        // "0x05.3 - N".
        var address = $"0x{binding.Port:X2}.{binding.Bit}";
        var name = _document.Catalogue.FindLamp(binding.Port, binding.Bit)?.Name;
        return name is null ? address : $"{address} - {name}";
    }

    /// <summary>Accent-highlights the grid cell matching the element's current
    /// binding so editing an already-bound lamp doesn't require finding it
    /// again.</summary>
    private Style? HighlightIfCurrent(LampBinding? current, int port, int bit)
    {
        // Port and bit must both match the binding before a cell is highlighted.
        if (current is not null && current.Port == port && current.Bit == bit)
        {
            return (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        }

        // A null style leaves the grid button with its default look.
        return null;
    }

    // Delegates to HexColor.Brush, falling back to the lit-lamp yellow, rather
    // than duplicating its hex-parsing logic inline.
    private static SolidColorBrush MakeSwatchBrush(string hex) =>
        HexColor.Brush(hex, Windows.UI.Color.FromArgb(255, 240, 180, 41));

    /// <summary>Appends a captioned row (caption above the control) to the properties pane.</summary>
    private void AddRow(string header, FrameworkElement control)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(new TextBlock { Text = header, Style = (Style)Application.Current.Resources["CaptionStyle"] });
        row.Children.Add(control);
        PropertyHost.Children.Add(row);
    }
}
