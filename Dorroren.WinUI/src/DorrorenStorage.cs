namespace Dorroren.WinUI;

/// <summary>Central access to the application's private data folder.</summary>
internal static class DorrorenStorage
{
    /// <summary>Data folder: the portable-mode folder when set, else "DORROREN" under %LOCALAPPDATA%.
    /// Created on first use.</summary>
    public static string DataDirectory
    {
        get
        {
            var dir = PortableMode.DataDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROREN");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Full path to <paramref name="fileName"/> inside the data folder. On first use, a
    /// seed file shipped beside the exe (same name) is copied across so each machine starts from a
    /// pre-seeded copy.</summary>
    public static string BatteryPath(string fileName)
    {
        var dest = Path.Combine(DataDirectory, fileName);
        if (!File.Exists(dest))
        {
            var seed = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(seed))
                try { File.Copy(seed, dest); }
                catch (IOException) { /* seed unavailable; machine starts fresh */ }
                catch (UnauthorizedAccessException) { /* seed unavailable; machine starts fresh */ }
        }

        return dest;
    }

    /// <summary>Delete every battery*.nvram image plus its lifestats sidecar. Returns how many
    /// files were removed.</summary>
    public static int ClearAllBatteries()
    {
        var removed = 0;
        removed += DeleteMatching("battery*.nvram");
        removed += DeleteMatching("battery*.nvram.lifestats.json");
        return removed;
    }

    private static int DeleteMatching(string pattern)
    {
        var count = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(DataDirectory, pattern))
            {
                try
                {
                    File.Delete(file);
                    count++;
                }
                catch (IOException) { /* in use or unavailable */ }
                catch (UnauthorizedAccessException) { /* protected or unavailable */ }
            }
        }
        catch (IOException) { /* data folder unavailable */ }
        catch (UnauthorizedAccessException) { /* data folder unavailable */ }

        return count;
    }
}
