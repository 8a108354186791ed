/*
 * The photo gloss covers only where the background photo is drawn: letterboxed under Fit, clipped
 * to the background's box under Cover.
 */
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Xunit;

namespace Dorroren.Tests.Views;

public class GlassOverlayTests
{
    [Fact]
    public void GlossAreaFollowsThePhotoFit()
    {
        Assert.Equal((60.0, 20.0, 100.0, 100.0), GlassOverlayBuilder.DrawnArea(10, 20, 200, 100, ImageFit.Fit, 100, 100));
        Assert.Equal((10.0, 20.0, 200.0, 100.0), GlassOverlayBuilder.DrawnArea(10, 20, 200, 100, ImageFit.Cover, 100, 100));
    }
}
