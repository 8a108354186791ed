/*
 * Native interop shapes for the main window: an undo and redo contract, window-composition and
 * margin structs laid out for P/Invoke, a rectangle, eight compass-point resize handles, and a
 * delegate matching a subclassed window procedure, and the Win32 entry points (window subclassing,
 * foreground, DPI, DWM blur-behind, GDI regions, caption drag) the window pieces call.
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

	// Win32 entry points the window pieces call (subclassing, foreground, DPI, DWM blur-behind).
	[DllImport("comctl32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

	[DllImport("comctl32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

	[DllImport("comctl32.dll")]
	private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam);

	[DllImport("user32.dll")]
	private static extern uint GetDpiForWindow(nint hwnd);

	[DllImport("user32.dll")]
	private static extern nint GetForegroundWindow();

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetForegroundWindow(nint hWnd);

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool BringWindowToTop(nint hWnd);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool ShowWindow(nint hWnd, int nCmdShow);

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

	[DllImport("kernel32.dll")]
	private static extern uint GetCurrentThreadId();

	[DllImport("kernel32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool IsDebuggerPresent();

	[DllImport("dwmapi.dll")]
	private static extern int DwmExtendFrameIntoClientArea(nint hWnd, ref MARGINS pMarInset);

	[DllImport("dwmapi.dll")]
	private static extern int DwmEnableBlurBehindWindow(nint hWnd, ref DWM_BLURBEHIND pBlurBehind);

	[DllImport("gdi32.dll")]
	private static extern nint CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

	[DllImport("gdi32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool DeleteObject(nint hObject);

	private const uint WM_NCLBUTTONDOWN = 0x00A1;
	private const nuint HTCAPTION = 2;

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool ReleaseCapture();

	[DllImport("user32.dll")]
	private static extern nint SendMessage(nint hWnd, uint msg, nuint wParam, nint lParam);
}
