/*
 * Identifiers used across layouts: fresh element ids, the SHA-256 hex of ROM and asset bytes, and
 * the comparison of skin ids.
 */
using System.Security.Cryptography;

namespace Dorroren.Layout;

/// <summary>Makes element ids.</summary>
public static class ElementId
{
    /// <summary>A new unique id: 32 lower-case hex digits.</summary>
    public static string New() => Guid.NewGuid().ToString("N");
}

/// <summary>Content hashes of bundle entries.</summary>
public static class AssetHash
{
    /// <summary>SHA-256 of <paramref name="bytes"/> as 64 lower-case hex digits.</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }
}

/// <summary>Skin id comparison.</summary>
public static class SkinKey
{
    /// <summary>True when both ids name the same skin: equal ignoring case and surrounding space; null and empty are the same (no skin).</summary>
    public static bool SameSkin(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
