/*
 * The PacDrive lamp board mirrors the machine's lamps: each output slot follows the lamp it is
 * assigned in Settings, resolved through the ROM's lamp map, and switching the feature off drives
 * every output off. The board is the recording stand-in.
 */
using Dorroren.Core;
using Dorroren.Core.Storage;
using Dorroren.WinUI;
using Dorroren.WinUI.PacDrive;
using Xunit;

namespace Dorroren.Tests.WinUI;

[Collection("DataFolder")]
public class PacDriveTests
{
    [Fact]
    public void ControllerSendsLitAssignedLampsAndClearsWhenDisabled()
    {
        using var folder = new PortableDataFolder();
        var profile = new RomProfile
        {
            Name = "test",
            ModelName = "test",
            Lamps = new LampMap { Start = new LampAddress(2, 0), Collect = new LampAddress(2, 1), Hold1 = new LampAddress(3, 5), InsertCoin = null },
        };
        // The lamps come up lit from the machine's battery: Start lit, Collect dark, Hold 1 lit.
        var rom = new byte[0x4000];
        var battery = Path.Combine(folder.Root, "battery.nvram");
        var machine = new Machine(rom, profile, null, null);
        machine.Lamps[2] = 0b01;
        machine.Lamps[3] = 1 << 5;
        CabinetBattery.Save(machine, battery);
        using var host = new EmulatorHost(rom, null, battery, profile, null, null);

        var settings = new PacDriveSettings
        {
            Enabled = true,
            Slots = [PacDriveLampId.Hold1, PacDriveLampId.Start, PacDriveLampId.Collect, PacDriveLampId.InsertCoin],
        };
        using var controller = new PacDriveController(host, settings);
        var board = PacDriveHid.LastCreated!;
        Assert.True(SpinWait.SpinUntil(() => board.SentMasks.Count > 0, TimeSpan.FromSeconds(5)));
        Assert.Equal((ushort)0b0011, board.SentMasks[0]); // outputs 1 (Hold 1) and 2 (Start)

        controller.Apply(new PacDriveSettings { Enabled = false, Slots = settings.Slots });
        Assert.Equal((ushort)0, board.SentMasks[^1]);
    }
}
