/*
 * System.Text.Json converter for an optional byte written as hex text ("0x1F"), used for DIP bytes
 * in layout.json. It reads hex text (with or without 0x), decimal text, or a plain JSON number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorroren.Core;

/// <summary>Reads and writes a <c>byte?</c> as "0xNN"; null passes through.</summary>
public sealed class HexByteJsonConverter : JsonConverter<byte?>
{
    /// <inheritdoc />
    public override bool HandleNull => true;

    /// <inheritdoc />
    public override byte? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.GetByte();
            case JsonTokenType.String:
                var text = reader.GetString()?.Trim() ?? "";
                if (text.Length == 0) return null;
                if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    && byte.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex))
                    return hex;
                if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec))
                    return dec;
                if (byte.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var bare))
                    return bare;
                throw new JsonException($"'{text}' is not a byte.");
            default:
                throw new JsonException($"Unexpected {reader.TokenType} for a byte.");
        }
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, byte? value, JsonSerializerOptions options)
    {
        if (value is { } b) writer.WriteStringValue($"0x{b:X2}");
        else writer.WriteNullValue();
    }
}
