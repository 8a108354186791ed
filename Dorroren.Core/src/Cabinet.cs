/*
 * The cabinet families a machine can be built into, and the buttons on their panels. Both enums are
 * stored by name in layout.json and profile.json and listed in editor combos.
 */
namespace Dorroren.Core;

/// <summary>The physical cabinet a machine is built into.</summary>
public enum Cabinet
{
    /// <summary>Not stated; 0 so that <c>new()</c> and a missing field mean "unknown".</summary>
    Unknown = 0,
    Classic,
    FlatTop,
    Casino,
    Deluxe,
    Metric,
}

/// <summary>A physical panel button the player or engineer can press.</summary>
public enum CabinetButton
{
    Hold1,
    Hold2,
    Hold3,
    Cancel,
    Collect,
    Start,
    /// <summary>The AUTO/START button; <see cref="AutoStart"/> and <see cref="Autoplay"/> name the same button.</summary>
    Auto,
    AutoStart = Auto,
    Autoplay = Auto,
    /// <summary>Cash (collect) button of cabinets that label it so; lit by the Collect lamp.</summary>
    Cash,
    /// <summary>Credit / transfer button.</summary>
    Credit,
    /// <summary>Help button; lit by the Cancel lamp.</summary>
    Help,
}
