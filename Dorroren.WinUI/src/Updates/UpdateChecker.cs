/*
 * Fetches the update manifest and downloads the installer it names. The manifest's address is a
 * setting, not part of the code: the DORROREN_UPDATE_MANIFEST_URL environment variable when set,
 * else the "Dorroren.UpdateManifestUrl" runtime option (Dorroren.WinUI.runtimeconfig.json, filled
 * from the DorrorenUpdateManifestUrl build property). With no address, or when the server cannot be
 * reached or answers with something that is not a manifest, the check returns null and the program
 * carries on. Downloads are checked against the manifest's SHA-256 before anything is run.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace Dorroren.WinUI.Updates;

/// <summary>Update manifest fetch and installer download.</summary>
internal static class UpdateChecker
{
    public const string AddressVariable = "DORROREN_UPDATE_MANIFEST_URL";
    public const string AddressOption = "Dorroren.UpdateManifestUrl";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // Installers are large: their download gets its own, longer limit.
    private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The configured manifest address, or null when none is set (or it is not http/https).</summary>
    public static Uri? ManifestAddress
    {
        get
        {
            var text = Environment.GetEnvironmentVariable(AddressVariable);
            if (string.IsNullOrWhiteSpace(text)) text = AppContext.GetData(AddressOption) as string;
            if (string.IsNullOrWhiteSpace(text)) return null;
            return Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;
        }
    }

    /// <summary>The published manifest, or null when no address is configured, the server cannot be
    /// reached or the answer is not a valid manifest.</summary>
    public static async Task<UpdateManifest?> FetchManifestAsync(CancellationToken ct = default)
    {
        if (ManifestAddress is not { } address) return null;
        try
        {
            using var response = await Http.GetAsync(address, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return UpdateManifest.Parse(json, address);
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return null; } // timed out
    }

    /// <summary>Download and verify the installer, then start it. Null on success, else the
    /// reason it failed (shown to the user).</summary>
    public static async Task<string?> DownloadAndLaunchAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct)
    {
        var (path, error) = await DownloadInstallerAsync(manifest, progress, ct).ConfigureAwait(false);
        return path is null ? error : StartInstaller(path);
    }

    /// <summary>Start a downloaded installer. Null when it started, else the reason it did not.</summary>
    internal static string? StartInstaller(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return "Could not start the installer: " + ex.Message;
        }
    }

    /// <summary>Download the installer into a temporary folder, reporting progress 0..1, and check
    /// its SHA-256. Returns the file's path, or null and the reason.</summary>
    internal static async Task<(string? Path, string? Error)> DownloadInstallerAsync(
        UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct)
    {
        var folder = Path.Combine(Path.GetTempPath(), "DORROREN-update");
        var name = Path.GetFileName(manifest.InstallerUrl.LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = $"DORROREN-{manifest.Version}-setup.exe";
        var target = Path.Combine(folder, name);
        try
        {
            Directory.CreateDirectory(folder);
            using var response = await Download.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total is > 0) progress?.Report((double)done / total.Value);
                }
            }
            var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (actual != manifest.Sha256)
            {
                File.Delete(target);
                return (null, "The downloaded installer failed its checksum and was discarded.");
            }
            progress?.Report(1.0);
            return (target, null);
        }
        catch (HttpRequestException ex) { return (null, "Could not download the update: " + ex.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return (null, "The download timed out."); }
        catch (IOException ex) { return (null, "Could not save the update: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { return (null, "Could not save the update: " + ex.Message); }
    }
}
