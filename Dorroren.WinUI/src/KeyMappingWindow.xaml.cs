/*
 * Shows one row per entry, each with its current chord, a capture button and a clear button, and
 * reports every change to the caller's apply callback by entry id. Clicking a row's capture button
 * arms that row. The next key press on that focused button goes through KeyChordInput.Classify,
 * and only an accepted chord updates the entry, its label and the callback. Clashes are found by
 * scanning the other entries' chords, so the shared entries list is both read and written by every
 * row. All rows report to the one status line.
 */
using Dorroren.Layout;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;

namespace Dorroren.WinUI;

public sealed partial class KeyMappingWindow : Window
{
    private readonly IReadOnlyList<KeyMapEntry> _entries;
    /// <summary>
    /// This receives the entry Id and the new chord, or null when the shortcut is cleared. It is
    /// called only after the entry itself holds the new value.
    /// </summary>
    private readonly Action<string, KeyChord?> _apply;

    internal KeyMappingWindow(string subtitle, IReadOnlyList<KeyMapEntry> entries, Action<string, KeyChord?> apply)
    {
        _entries = entries;
        _apply = apply;
        // BuildRows must follow InitializeComponent, because RowHost and the other named elements
        // exist only after it.
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);
        Title = "Key Mapping";
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 520;
            presenter.PreferredMinimumHeight = 360;
        }

        AppWindow.Resize(new SizeInt32(640, 720));
        WindowPlacement.DockBeside(this, MainWindow.Instance);

        SubtitleText.Text = subtitle;

        BuildRows();
    }

    private void BuildRows()
    {
        // Clearing first means a repeated call replaces the rows instead of appending to them.
        RowHost.Children.Clear();
        if (_entries.Count == 0)
        {
            RowHost.Children.Add(new TextBlock
            {
                Text = "This cabinet face has no buttons or coin acceptors to map.",
                Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Only the first row gets no top padding and no separator line above it.
        bool first = true;
        foreach (var entry in _entries)
        {
            RowHost.Children.Add(BuildRow(entry, first));
            first = false;
        }
    }

    private FrameworkElement BuildRow(KeyMapEntry entry, bool first)
    {
        var grid = new Grid { Padding = new Thickness(0, first ? 0 : 12, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        label.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold });
        label.Children.Add(new TextBlock
        {
            Text = entry.ActionLabel,
            Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
        });
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var chordText = new TextBlock
        {
            Text = KeyChordInput.DescribeChord(entry.Chord),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            MinWidth = 110,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(chordText, 1);
        grid.Children.Add(chordText);

        var captureButton = new Button
        {
            Content = "Capture...",
            IsTabStop = true,
            MinWidth = 130,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(captureButton, 2);
        grid.Children.Add(captureButton);

        var clearButton = new Button
        {
            Content = "Clear",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(clearButton, 3);
        grid.Children.Add(clearButton);

        WireRow(entry, chordText, captureButton, clearButton);

        if (first)
            return grid;

        // Every row after the first is wrapped with a 1-pixel border above it, so separators sit
        // between rows and never above the list.
        var separated = new StackPanel();
        separated.Children.Add(new Border
        {
            Height = 1,
            Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
        });
        separated.Children.Add(grid);
        return separated;
    }

    private void WireRow(KeyMapEntry entry, TextBlock chordText, Button captureButton, Button clearButton)
    {
        // This flag is local to each call and captured by the handlers below, so each row keeps
        // its own capture state.
        bool capturing = false;

        void EndCapture()
        {
            capturing = false;
            captureButton.Content = "Capture...";
        }

        captureButton.Click += (_, _) =>
        {
            if (capturing) return;
            capturing = true;
            captureButton.Content = "Press a key (Esc to cancel)...";
            // Focusing the button sends the next key press to its KeyDown handler.
            captureButton.Focus(FocusState.Programmatic);
        };
        captureButton.KeyDown += (_, args) =>
        {
            // While the row is not armed, keys are left unhandled for normal button and focus
            // behaviour.
            if (!capturing) return;
            // The conflict callback excludes this entry, so capturing the chord the entry already
            // has is accepted, not reported as a clash.
            var outcome = KeyChordInput.Classify(
                args.Key,
                out var mods,
                out var chord,
                out var conflict,
                (rawKey, rawMods) => FindConflict(entry, (int)rawKey, (int)rawMods)?.Name);
            // A modifier-only press stays unhandled and keeps the row armed for the real key.
            if (outcome == KeyChordCaptureOutcome.Ignored)
                return;

            // Every remaining outcome is consumed, so Esc and reserved chords do not also act
            // elsewhere in the window.
            args.Handled = true;
            switch (outcome)
            {
                case KeyChordCaptureOutcome.Cancelled:
                    EndCapture();
                    return;
                case KeyChordCaptureOutcome.Reserved:
                    StatusText.Text = KeyChordInput.DescribeChord(args.Key, mods) + " is reserved by DORROREN.";
                    EndCapture();
                    return;
                case KeyChordCaptureOutcome.Conflict:
                    StatusText.Text = KeyChordInput.DescribeChord(args.Key, mods) + " is already used by " + conflict + ".";
                    EndCapture();
                    return;
            }

            // Only an accepted chord gets here. The entry is updated before the callback, so later
            // conflict scans already see the new chord.
            entry.Chord = chord;
            chordText.Text = KeyChordInput.DescribeChord(chord);
            StatusText.Text = entry.Name + " set to " + chordText.Text + ".";
            EndCapture();
            _apply(entry.Id, chord);
        };
        clearButton.Click += (_, _) =>
        {
            // Clear always disarms capture. When there is nothing to clear, it shows no status and
            // skips the callback.
            EndCapture();
            if (entry.Chord == null)
                return;
            entry.Chord = null;
            chordText.Text = KeyChordInput.DescribeChord(null);
            StatusText.Text = entry.Name + " shortcut cleared.";
            _apply(entry.Id, null);
        };
    }

    /// <summary>
    /// Compares the raw key and modifier integers, skipping self by reference. The first match in
    /// list order is returned.
    /// </summary>
    private KeyMapEntry? FindConflict(KeyMapEntry self, int rawKey, int rawMods)
    {
        foreach (var other in _entries)
        {
            if (other == self)
                continue;
            if (other.Chord is { } c && c.Key == rawKey && c.Modifiers == rawMods)
                return other;
        }
        return null;
    }
}
