/*
 * The mapping from the 16 outputs of a PacDrive lamp board to the machine's panel lamps: the
 * default assignment, the names shown in Settings, the lookup of each assigned lamp in the running
 * ROM's lamp map, and the 16-bit output mask built from the emulator's lamp strobe bytes (bit i is
 * output i + 1).
 */
using Dorroren.Core;

namespace Dorroren.WinUI.PacDrive;

/// <summary>PacDrive output slots: defaults, names, lamp resolution and the output mask.</summary>
internal static class PacDriveOutput
{
    /// <summary>Outputs on the board.</summary>
    public const int SlotCount = 16;

    /// <summary>Outputs 1–12 carry the panel lamps in <see cref="PacDriveLampId"/> order; 13–16 are free.</summary>
    public static PacDriveLampId[] DefaultSlots()
    {
        var slots = new PacDriveLampId[SlotCount];
        var lamps = Enum.GetValues<PacDriveLampId>().Where(id => id != PacDriveLampId.None).ToArray();
        for (var i = 0; i < slots.Length; i++)
            slots[i] = i < lamps.Length ? lamps[i] : PacDriveLampId.None;
        return slots;
    }

    /// <summary>Every choice for a slot, "no lamp" first.</summary>
    public static IEnumerable<PacDriveLampId> SelectableLamps => Enum.GetValues<PacDriveLampId>();

    public static string DisplayName(PacDriveLampId id) => id switch
    {
        PacDriveLampId.None => "(none)",
        PacDriveLampId.Start => "Start",
        PacDriveLampId.AutoStart => "Auto start",
        PacDriveLampId.Collect => "Collect",
        PacDriveLampId.Cancel => "Cancel",
        PacDriveLampId.BankCollect => "Bank collect",
        PacDriveLampId.Hold1 => "Hold 1",
        PacDriveLampId.Hold2 => "Hold 2",
        PacDriveLampId.Hold3 => "Hold 3",
        PacDriveLampId.NudgesRemaining1 => "Nudges remaining 1",
        PacDriveLampId.NudgesRemaining2 => "Nudges remaining 2",
        PacDriveLampId.NudgesRemaining3 => "Nudges remaining 3",
        PacDriveLampId.InsertCoin => "Insert coin",
        _ => id.ToString(),
    };

    /// <summary>The lamp a slot drives on this machine, or null for "no lamp" and for lamps the
    /// machine does not have.</summary>
    public static LampAddress? Resolve(PacDriveLampId id, LampMap map) => id switch
    {
        PacDriveLampId.Start => map.Start,
        PacDriveLampId.AutoStart => map.Auto,
        PacDriveLampId.Collect => map.Collect,
        PacDriveLampId.Cancel => map.Cancel,
        PacDriveLampId.BankCollect => map.BankCollect,
        PacDriveLampId.Hold1 => map.Hold1,
        PacDriveLampId.Hold2 => map.Hold2,
        PacDriveLampId.Hold3 => map.Hold3,
        PacDriveLampId.NudgesRemaining1 => map.NudgesRemaining1,
        PacDriveLampId.NudgesRemaining2 => map.NudgesRemaining2,
        PacDriveLampId.NudgesRemaining3 => map.NudgesRemaining3,
        PacDriveLampId.InsertCoin => map.InsertCoin,
        _ => null,
    };

    /// <summary>Bit i set when slot i has a lamp whose bit is lit in its strobe byte
    /// <c>lamps[port]</c>; ports outside the array count as unlit.</summary>
    public static ushort ComputeMask(ReadOnlySpan<byte> lamps, LampAddress?[] slots)
    {
        var mask = 0;
        for (var i = 0; i < Math.Min(slots.Length, SlotCount); i++)
        {
            if (slots[i] is not { } lamp || lamp.Port < 0 || lamp.Port >= lamps.Length) continue;
            if ((lamps[lamp.Port] & lamp.Mask) != 0) mask |= 1 << i;
        }
        return (ushort)mask;
    }
}

/// <summary>Diagnostic log of the lamp board: timestamped lines in logs/pacdrive.log in the data
/// folder, at most <see cref="MaxLines"/> per run.</summary>
internal static class PacDriveProbe
{
    private const int MaxLines = 2000;
    private static readonly object SyncRoot = new();
    private static StreamWriter? _writer;
    private static bool _opened;
    private static int _lines;

    public static void Log(string message)
    {
        lock (SyncRoot)
        {
            if (!_opened)
            {
                _opened = true;
                try
                {
                    var dir = Path.Combine(DorrorenStorage.DataDirectory, "logs");
                    Directory.CreateDirectory(dir);
                    _writer = new StreamWriter(Path.Combine(dir, "pacdrive.log"), append: false) { AutoFlush = true };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _writer = null; // logging stays off for this run
                }
            }
            if (_writer is null || _lines >= MaxLines) return;
            try
            {
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
                if (++_lines == MaxLines) _writer.WriteLine("(line cap reached; further events not logged)");
            }
            catch (IOException) { _writer = null; }
        }
    }
}
