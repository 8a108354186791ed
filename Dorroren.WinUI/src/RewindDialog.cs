/*
 * The machine rewind box. It opens once the host has granted a rewind (RequestMachineRewind) and
 * holds the machine in inspection for as long as it is open: beginInspect runs when the box opens
 * and endInspect when it closes, however it closes. The owner releases the rewind afterwards.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>Holds the machine at its rewound history while the user looks at it.</summary>
public sealed class RewindDialog : ContentDialog
{
    public RewindDialog(EmulatorHost host, Action beginInspect, Action endInspect)
    {
        Title = "Rewind";
        Content = new TextBlock
        {
            Text = $"{host.RomName} is paused on its recorded history. Close this box to carry on playing.",
            TextWrapping = TextWrapping.Wrap,
        };
        CloseButtonText = "Close";
        DefaultButton = ContentDialogButton.Close;
        Opened += (_, _) => beginInspect();
        Closed += (_, _) => endInspect();
    }
}
