/*
 * The name prompt's input check: what the rename and duplicate-style commands receive.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Views;

public class TextPromptDialogTests
{
    [Fact]
    public void NameIsTrimmedAndBlankIsRefused()
    {
        Assert.Equal("Classic copy", TextPromptDialog.Accept("  Classic copy "));
        Assert.Null(TextPromptDialog.Accept("   "));
    }
}
