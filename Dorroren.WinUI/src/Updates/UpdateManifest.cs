/*
 * The update manifest: a small JSON document published beside each release, e.g.
 *   { "version": "1.4.2", "notes": "Fixes ...", "installerUrl": "DORROREN-1.4.2-setup.exe",
 *     "sha256": "<64 hex digits>" }
 * A relative installer address is resolved against the manifest's own address.
 */
using System.Text.Json;

namespace Dorroren.WinUI.Updates;

/// <summary>One offered release: its version, notes and the installer to fetch.</summary>
internal sealed record UpdateManifest
{
    public required string Version { get; init; }
    public string? Notes { get; init; }
    /// <summary>Absolute address of the installer.</summary>
    public required Uri InstallerUrl { get; init; }
    /// <summary>Expected SHA-256 of the installer, lower-case hex.</summary>
    public required string Sha256 { get; init; }

    private sealed record Dto(string? Version, string? Notes, string? InstallerUrl, string? Sha256);

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Parse a manifest fetched from <paramref name="manifestAddress"/>; null when it is not
    /// JSON or lacks the version, the installer address or a 64-digit SHA-256.</summary>
    public static UpdateManifest? Parse(string json, Uri manifestAddress)
    {
        Dto? dto;
        try { dto = JsonSerializer.Deserialize<Dto>(json, Options); }
        catch (JsonException) { return null; }
        if (dto is null || string.IsNullOrWhiteSpace(dto.Version) || string.IsNullOrWhiteSpace(dto.InstallerUrl)) return null;
        var sha = dto.Sha256?.Trim().ToLowerInvariant();
        if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)) return null;
        if (!Uri.TryCreate(manifestAddress, dto.InstallerUrl.Trim(), out var installer)) return null;
        if (installer.Scheme != Uri.UriSchemeHttps && installer.Scheme != Uri.UriSchemeHttp) return null;
        return new UpdateManifest
        {
            Version = dto.Version.Trim(),
            Notes = dto.Notes,
            InstallerUrl = installer,
            Sha256 = sha,
        };
    }
}
