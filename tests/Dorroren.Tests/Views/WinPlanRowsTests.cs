/*
 * The cabinet's win plan rows, as MainWindow and CabinetView build them for the current DIP
 * switches: winning symbols by rank against the selected prize ladder, or the ladder by place on a
 * club master.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI;
using Dorroren.WinUI.Controls;
using Xunit;

namespace Dorroren.Tests.Views;

public sealed class WinPlanRowsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-views-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void RowsFollowThePrizeSwitchesAndTakeTheirLamps()
    {
        var profile = new RomProfile
        {
            Symbols = new SymbolPlan
            {
                DefinedSymbols = [ReelSymbol.Cherry, ReelSymbol.Bell, ReelSymbol.Seven],
                WinningSymbols = [ReelSymbol.Seven, ReelSymbol.Bell],
            },
            Dip = new DipPlan { PrizeLadders = [[10, 5], [20, 8, 4]], JackpotInTokensByIndex = [false, true] },
        };
        using var host = new EmulatorHost(new byte[256], null, Path.Combine(_dir, "battery.nvram"), profile, null, null);
        var dip = new DipSwitches();
        dip.Set(7, true); // prize structure 1
        var lamps = new[] { new LampBinding(3, 0), new LampBinding(3, 1) };

        var rows = WinPlanPanel.BuildRows(false, host, null!, dip, lamps, null);
        Assert.Equal(["3 x Seven", "3 x Bell"], rows.Select(r => r.Prize));
        Assert.Equal(["£20 tokens", "£8"], rows.Select(r => r.Value));
        Assert.Equal(lamps[1], rows[1].RowLamp);

        var master = WinPlanPanel.BuildRows(true, host, null!, dip, null, null);
        Assert.Equal(["Jackpot", "Prize 2", "Prize 3"], master.Select(r => r.Prize));
    }
}
