using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Dorroren.Core;
using Dorroren.Layout;

namespace Dorroren.WinUI;

/// <summary>
/// The editor's mutable working copy of one LayoutElement. Slider positions,
/// dimensions, names and hide-in-view-mode are editor properties, not machine
/// state — every other field travels untouched through <see cref="ToRecord"/>,
/// which rebuilds the immutable record from the (possibly edited) working copy.
/// </summary>
public partial class EditorElement : ObservableObject
{
    public EditorElement(LayoutElement source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Source = source;
        Id = source.Id;
        TypeName = Describe(source);
        _name = source.Name;
        _x = source.X;
        _y = source.Y;
        _width = source.Width;
        _height = source.Height;
        _hideInViewMode = source.HideInViewMode;
        _isLocked = source.Locked ?? source is BackgroundElement; // the background starts locked
    }

    /// <summary>Stable identity; never edited.</summary>
    public string Id { get; }

    /// <summary>Display name of the element's component type.</summary>
    public string TypeName { get; }

    /// <summary>The record the working copy started from.</summary>
    public LayoutElement Source { get; set; }

    /// <summary>The element as it stands now: the working record the property panel reads.</summary>
    public LayoutElement Current => Source;

    /// <summary>Repaints the property panel from <see cref="Current"/>; set by the panel on each build.</summary>
    public Action? Revert { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string _name;

    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;

    /// <summary>Session-only visibility (eye toggle) — never persisted.</summary>
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>Persisted editing lock. The background defaults to locked.</summary>
    [ObservableProperty] private bool _isLocked;

    /// <summary>Machine mode: hide this element in view mode (still shown in edit mode).</summary>
    [ObservableProperty] private bool _hideInViewMode;

    public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? $"{TypeName} ({Id})" : Name;

    /// <summary>Rebuild the immutable record: Source with every editable property applied.
    /// The lock only persists when it deviates from the background's locked-by-default, so
    /// unlocking the background (and re-locking a regular element) round-trips through the file.</summary>
    public LayoutElement ToRecord() => Source with
    {
        Name = Name, X = X, Y = Y, Width = Width, Height = Height, HideInViewMode = HideInViewMode,
        Locked = IsLocked != Source is BackgroundElement ? IsLocked : null,
    };

    private static string Describe(LayoutElement element) => element switch
    {
        BackgroundElement => "Background",
        ButtonElement { Coin: not null } => "Coin slot",
        ButtonElement => "Button",
        LampElement => "Lamp",
        ReelElement => "Reel",
        SegmentDisplayElement => "Display",
        HopperIndicatorElement => "Hopper",
        PayoutChuteElement => "Payout tray",
        StaticImageElement => "Image",
        TextLabelElement => "Text",
        PriceOfPlayElement => "Price of play",
        StatsPanelElement p => p.Kind switch
        {
            StatsPanelKind.WinPlan => "Win plan",
            StatsPanelKind.CreditMeter => "Credit meter",
            StatsPanelKind.WinBank => "Win bank",
            _ => "Stats panel",
        },
        _ => "Element",
    };
}
