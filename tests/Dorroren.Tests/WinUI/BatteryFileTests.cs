/*
 * Where a machine keeps its battery RAM: a file of the data folder, seeded on first use from a
 * copy shipped beside the program, and never overwritten by that seed afterwards.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

[Collection("DataFolder")]
public class BatteryFileTests
{
    [Fact]
    public void BatteryIsSeededFromBesideTheProgramOnlyOnFirstUse()
    {
        using var folder = new PortableDataFolder();
        var name = "battery-" + Guid.NewGuid().ToString("N") + ".nvram";
        var seed = Path.Combine(AppContext.BaseDirectory, name);
        File.WriteAllBytes(seed, [1, 2, 3]);
        try
        {
            var battery = DorrorenStorage.BatteryPath(name);
            Assert.Equal(Path.Combine(folder.Data, name), battery);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(battery));

            File.WriteAllBytes(battery, [9]); // what the machine has since saved
            DorrorenStorage.BatteryPath(name);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(battery));
        }
        finally
        {
            File.Delete(seed);
        }
    }
}
