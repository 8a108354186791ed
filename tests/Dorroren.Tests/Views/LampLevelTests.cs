/*
 * How bright the cabinet draws a lamp from a machine snapshot: off, dim (lit for part of the
 * frame) or fully lit.
 */
using Dorroren.WinUI;
using Dorroren.WinUI.Rendering;
using Xunit;

namespace Dorroren.Tests.Views;

public sealed class LampLevelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-views-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void PartFrameLampIsDimWholeFrameIsLitMissingPortIsOff()
    {
        using var host = new EmulatorHost(new byte[256], null, Path.Combine(_dir, "battery.nvram"), null, null, null);
        Assert.True(host.TryCaptureSnapshot(out var snap));
        var pulsed = snap with { Lamps = [0, 0b100], LampsFull = [0, 0] };

        Assert.Equal(1, CabinetRenderHelpers.LampLevel(pulsed, 1, 0b100));
        Assert.Equal(2, CabinetRenderHelpers.LampLevel(pulsed with { LampsFull = [0, 0b100] }, 1, 0b100));
        Assert.Equal(0, CabinetRenderHelpers.LampLevel(pulsed, 7, 0b100));
    }
}
