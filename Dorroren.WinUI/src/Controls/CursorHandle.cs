/*
 * Lets other code set this control's pointer by assigning a system cursor of the requested shape
 * to ProtectedCursor.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI.Controls;

/// <summary>
/// Exposes the protected cursor so other views can set the cursor shape.
/// </summary>
public sealed class CursorHandle : ContentControl
{
    public void SetCursor(InputSystemCursorShape shape)
    {
        // A new cursor object is created on every call.
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(shape);
    }
}
