/*
 * The enumerations of the layout model. They are stored in layout.json by name (LayoutJson uses a
 * string enum converter), and the editor fills its combo boxes from Enum.GetValues, so every
 * member is a choice a user can make.
 */
namespace Dorroren.Layout;

public enum TextAlign
{
    Left,
    Center,
    Right,
}

/// <summary>Where a button caption sits. ButtonSnap lets the button place it (the default).</summary>
public enum Alignment
{
    ButtonSnap,
    Left,
    Center,
    Right,
    Top,
    Bottom,
}

public enum StatsPanelKind
{
    WinPlan,
    WinBank,
    CreditMeter,
    PandaCreditMeter,
    CabinetMeters,
    Play,
    PlayTopology,
}

/// <summary>How a meter draws its digits.</summary>
public enum ReadoutStyle
{
    Digital,
    Segment,
    SegmentLed,
}

/// <summary>Colour scheme of a segment LED readout.</summary>
public enum SegmentLedStyle
{
    Red,
    Green,
    Amber,
    Blue,
    White,
}

/// <summary>Plain text, a price sticker, or the sticker styled after the machine's own.</summary>
public enum PriceOfPlayStyle
{
    Text,
    Sticker,
    MachineSticker,
}

/// <summary>What paid-out coins do when they land: pile up in the tray or vanish.</summary>
public enum PayoutChuteFinish
{
    Pile,
    Vanish,
}

/// <summary>How a picture fills its box: native size, uniform fit, stretch, or uniform cover.</summary>
public enum ImageFit
{
    None,
    Fit,
    Fill,
    Cover,
}

/// <summary>How reel symbols fill the reel's width.</summary>
public enum ReelSymbolFit
{
    None,
    Fill,
    Native,
    UniformFill,
    UniformToFill,
}

/// <summary>How image buttons scale art that does not match their box.</summary>
public enum ImageButtonFit
{
    /// <summary>Art is placed at its exact size (no smearing).</summary>
    Exact,

    /// <summary>Art is stretched over the element bounds.</summary>
    Fill,
}

/// <summary>Which edge of the window an element keeps its distance to when the canvas is resized.</summary>
public enum LayoutAnchor
{
    None,
    Left,
    Right,
    Top,
    Bottom,
}

/// <summary>The part a node plays in a multi-node (club) layout.</summary>
public enum NodeRole
{
    /// <summary>The top box that runs the club.</summary>
    Master,

    /// <summary>A player station.</summary>
    Panel,
}

/// <summary>Editor align command: which edge or centre the selection lines up on.</summary>
public enum AlignEdge
{
    Left,
    CentreX,
    Right,
    Top,
    CentreY,
    Bottom,
}
