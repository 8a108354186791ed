/*
 * The punters floor's own model: which machines stand on the floor (FloorMachineSpec), how busy
 * and how fast the floor is (PuntersConfig), where each machine keeps its battery
 * (CabinetFloorPersistence), what the floor reports about one machine (FloorMachineStatus) and
 * the window's row for it (FloorMachineRow).
 */
using System.ComponentModel;

namespace Dorroren.Core.Punters;

/// <summary>One machine on the floor: its name, ROM, profile and DIP setting.</summary>
public sealed record FloorMachineSpec
{
    public string Name { get; init; } = "";
    public byte[] Rom { get; init; } = [];
    public RomProfile Profile { get; init; } = null!;
    public byte DipByte { get; init; }
}

/// <summary>How many simulated punters play and how fast.</summary>
public sealed record PuntersConfig
{
    public int ActivePunters { get; init; }
    public double SpeedMultiplier { get; init; } = 1.0;
}

/// <summary>The battery file of each floor machine, by machine name.</summary>
public sealed class CabinetFloorPersistence(IReadOnlyDictionary<string, string> batteryByName)
{
    /// <summary>The battery path of <paramref name="name"/>, or null when it has none.</summary>
    public string? BatteryPathFor(string name) => batteryByName.TryGetValue(name, out var path) ? path : null;
}

/// <summary>What the floor reports about one machine.</summary>
/// <param name="HasPunter">A simulated punter is at the machine.</param>
/// <param name="TakenOver">The machine has been handed to the player and left the floor.</param>
public sealed record FloorMachineStatus(string Name, bool HasPunter, bool TakenOver);

/// <summary>One row of the floor window: the machine's name and its "play this" button.</summary>
public sealed class FloorMachineRow(string name, bool soakDrivable) : INotifyPropertyChanged
{
    private bool _canPlay = true;
    private string _playLabel = "Play";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; } = name;

    /// <summary>Punters only sit at machines the soak can drive.</summary>
    public bool SoakDrivable { get; } = soakDrivable;

    public bool CanPlay
    {
        get => _canPlay;
        set { if (_canPlay != value) { _canPlay = value; PropertyChanged?.Invoke(this, new(nameof(CanPlay))); } }
    }

    public string PlayLabel
    {
        get => _playLabel;
        set { if (_playLabel != value) { _playLabel = value; PropertyChanged?.Invoke(this, new(nameof(PlayLabel))); } }
    }

    /// <summary>Follows the floor: a machine taken over can no longer be played from here.</summary>
    public void UpdateFrom(FloorMachineStatus status)
    {
        CanPlay = !status.TakenOver;
        PlayLabel = status.TakenOver ? "Taken over" : status.HasPunter ? "Take over" : "Play";
    }
}
