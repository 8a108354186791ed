/*
 * The Win32 common item dialog (IFileOpenDialog) for picking a file, several files or a folder,
 * owned by a window handle. It works in an unpackaged desktop program without the WinRT picker's
 * window initialisation and returns plain file-system paths, or null when the user cancels.
 * The dialog needs a single-threaded apartment: on any other thread the call runs on a short-lived
 * STA thread and waits for it, so callers may use it from the UI thread or from Task.Run.
 */
using System.Runtime.InteropServices;

namespace Dorroren.WinUI.Interop;

/// <summary>Synchronous native open-file and pick-folder dialogs.</summary>
internal static class FileDialog
{
    /// <summary>Let the user choose one existing folder; null on cancel.</summary>
    public static string? PickFolder(nint hwnd, string? initialFolder, string title) =>
        RunSta(() => Show(hwnd, initialFolder, [], title, FOS.PICKFOLDERS)?.FirstOrDefault());

    /// <summary>Let the user choose one existing file; null on cancel. Each filter is a label and
    /// a pattern list such as "*.png;*.jpg".</summary>
    public static string? PickSingleFile(nint hwnd, string? initialDir, (string Label, string Pattern)[] filters, string title) =>
        RunSta(() => Show(hwnd, initialDir, filters, title, FOS.FILEMUSTEXIST)?.FirstOrDefault());

    /// <summary>Let the user choose one or more existing files; null on cancel.</summary>
    public static IReadOnlyList<string>? PickMultipleFiles(nint hwnd, string? initialDir, (string Label, string Pattern)[] filters, string title) =>
        RunSta(() => Show(hwnd, initialDir, filters, title, FOS.FILEMUSTEXIST | FOS.ALLOWMULTISELECT));

    private static T RunSta<T>(Func<T> body)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return body();
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { result = body(); }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) throw failure;
        return result;
    }

    private static List<string>? Show(nint hwnd, string? initialFolder, (string Label, string Pattern)[] filters, string title, FOS extra)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialogCoClass();
        try
        {
            dialog.GetOptions(out var options);
            dialog.SetOptions(options | FOS.FORCEFILESYSTEM | FOS.PATHMUSTEXIST | FOS.NOCHANGEDIR | extra);
            dialog.SetTitle(title);
            if (filters.Length > 0)
            {
                var specs = filters.Select(f => new COMDLG_FILTERSPEC { pszName = f.Label, pszSpec = f.Pattern }).ToArray();
                dialog.SetFileTypes((uint)specs.Length, specs);
                dialog.SetFileTypeIndex(1);
            }
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            {
                var iid = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(initialFolder, 0, ref iid, out var folder) == 0)
                {
                    dialog.SetFolder(folder);
                    Marshal.ReleaseComObject(folder);
                }
            }

            var hr = dialog.Show(hwnd);
            if (hr == HRESULT_CANCELLED) return null;
            Marshal.ThrowExceptionForHR(hr);

            var paths = new List<string>();
            dialog.GetResults(out var items);
            try
            {
                items.GetCount(out var count);
                for (uint i = 0; i < count; i++)
                {
                    items.GetItemAt(i, out var item);
                    try
                    {
                        item.GetDisplayName(SIGDN.FILESYSPATH, out var name);
                        try { paths.Add(Marshal.PtrToStringUni(name)!); }
                        finally { Marshal.FreeCoTaskMem(name); }
                    }
                    finally { Marshal.ReleaseComObject(item); }
                }
            }
            finally { Marshal.ReleaseComObject(items); }
            return paths.Count > 0 ? paths : null;
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    // ----- Win32 declarations (shobjidl_core.h); each COM interface is declared up to the last
    // method called, in vtable order -----

    private const int HRESULT_CANCELLED = unchecked((int)0x800704C7); // HRESULT_FROM_WIN32(ERROR_CANCELLED)

    [Flags]
    private enum FOS : uint
    {
        NOCHANGEDIR = 0x8,
        PICKFOLDERS = 0x20,
        FORCEFILESYSTEM = 0x40,
        ALLOWMULTISELECT = 0x200,
        PATHMUSTEXIST = 0x800,
        FILEMUSTEXIST = 0x1000,
    }

    private enum SIGDN : uint
    {
        FILESYSPATH = 0x80058000,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct COMDLG_FILTERSPEC
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pszName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pszSpec;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath, nint pbc, ref Guid riid, out IShellItem ppv);

    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogCoClass { }

    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        // IModalWindow
        [PreserveSig] int Show(nint hwndOwner);
        // IFileDialog
        void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(nint pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(FOS fos);
        void GetOptions(out FOS pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName(out nint pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
        void AddPlace(IShellItem psi, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint pFilter);
        // IFileOpenDialog
        void GetResults(out IShellItemArray ppenum);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(SIGDN sigdnName, out nint ppszName);
    }

    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppvOut);
        void GetPropertyStore(int flags, ref Guid riid, out nint ppv);
        void GetPropertyDescriptionList(nint keyType, ref Guid riid, out nint ppv);
        void GetAttributes(int attribFlags, uint sfgaoMask, out uint psfgaoAttribs);
        void GetCount(out uint pdwNumItems);
        void GetItemAt(uint dwIndex, out IShellItem ppsi);
    }
}
