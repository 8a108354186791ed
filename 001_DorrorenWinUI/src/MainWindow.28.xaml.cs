/*
 * Native interop shapes for the main window: an undo and redo contract, window-composition and
 * margin structs laid out for P/Invoke, a rectangle, eight compass-point resize handles, and a
 * delegate matching a subclassed window procedure.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
	private interface IEditAction
	{
		void Undo();

		void Redo();
	}

	/// <summary>
	/// Sequential layout plus Bool marshalling makes each bool field a four-byte Win32 BOOL.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct DWM_BLURBEHIND
	{
		public uint dwFlags;

		[MarshalAs(UnmanagedType.Bool)]
		public bool fEnable;

		public nint hRgnBlur;

		[MarshalAs(UnmanagedType.Bool)]
		public bool fTransitionOnMaximized;
	}

	private struct MARGINS
	{
		public int cxLeftWidth;

		public int cxRightWidth;

		public int cyTopHeight;

		public int cyBottomHeight;
	}

	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}

	private enum Handle
	{
		NW,
		N,
		NE,
		E,
		SE,
		S,
		SW,
		W,
		// The resize code names the same eight handles by corner and side as well.
		TL = NW,
		TR = NE,
		BR = SE,
		BL = SW,
		Top = N,
		Right = E,
		Bottom = S,
		Left = W
	}

	private delegate nint SubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);
}
