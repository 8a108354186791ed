/*
 * STAND-IN for the machine engine's punters floor: this file executes no ROM code. The real floor
 * lets simulated punters play every machine in the background. Here each machine is a stand-in
 * Machine loaded from its battery; punters are seated at the soak-drivable machines while the floor
 * runs, but no spins are played, so every machine's counters stay as its battery left them.
 */
using Dorroren.Core.Storage;

namespace Dorroren.Core.Punters;

/// <summary>Stand-in for the background floor of machines played by simulated punters.</summary>
public sealed class PuntersFloor
{
    private readonly object _sync = new();
    private readonly List<(FloorMachineSpec Spec, Machine Machine)> _machines = [];
    private readonly HashSet<string> _takenOver = new(StringComparer.Ordinal);
    private readonly CabinetFloorPersistence _persistence;
    private bool _running;

    public PuntersFloor(IEnumerable<FloorMachineSpec> specs, PuntersConfig config, CabinetFloorPersistence persistence)
    {
        _persistence = persistence;
        ActivePunters = config.ActivePunters;
        Speed = config.SpeedMultiplier;
        foreach (var spec in specs)
        {
            var machine = new Machine(spec.Rom, spec.Profile, null, null);
            machine.DipSwitches.LoadByte(spec.DipByte);
            if (persistence.BatteryPathFor(spec.Name) is { } battery) CabinetBattery.Load(machine, battery);
            _machines.Add((spec, machine));
        }
    }

    /// <summary>How many punters play at once (at most one per soak-drivable machine).</summary>
    public int ActivePunters { get; set; }

    /// <summary>Play speed multiplier (1, 2 or 4).</summary>
    public double Speed { get; set; }

    public void Start() { lock (_sync) _running = true; }

    /// <summary>Stops the floor and saves every machine still on it to its battery.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            _running = false;
            foreach (var (spec, machine) in _machines)
                if (!_takenOver.Contains(spec.Name) && _persistence.BatteryPathFor(spec.Name) is { } battery)
                    CabinetBattery.Save(machine, battery);
        }
    }

    /// <summary>Drops machines whose battery another process now owns (none in the stand-in).</summary>
    public void RefreshOwnership() { }

    /// <summary>The status of every machine, in the order the floor was given them.</summary>
    public IReadOnlyList<FloorMachineStatus> Snapshot()
    {
        lock (_sync)
        {
            var seats = _running ? ActivePunters : 0;
            var result = new List<FloorMachineStatus>(_machines.Count);
            foreach (var (spec, _) in _machines)
            {
                var taken = _takenOver.Contains(spec.Name);
                var seated = !taken && spec.Profile.SoakDrivable && seats > 0;
                if (seated) seats--;
                result.Add(new FloorMachineStatus(spec.Name, seated, taken));
            }
            return result;
        }
    }

    /// <summary>Takes <paramref name="name"/> off the floor and hands over its machine.</summary>
    public Machine TakeOver(string name)
    {
        lock (_sync)
        {
            foreach (var (spec, machine) in _machines)
                if (spec.Name == name)
                {
                    _takenOver.Add(name);
                    return machine;
                }
        }
        throw new ArgumentException($"No machine named \"{name}\" on the floor.", nameof(name));
    }
}
