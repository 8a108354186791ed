/*
 * Loading and saving layout.json through LayoutJson/LayoutSchema: the round trip of a manifest
 * with elements, a hex DIP byte, empty lists and fields this build does not know, and the two
 * refusals.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Xunit;

namespace Dorroren.Tests.Layout;

public class LayoutManifestTests
{
    /// <summary>
    /// The sample has no schemaVersion and carries unknown fields at the top ("futureField") and on
    /// an element ("glint"). It writes the DIP byte as a hex string and keys reelTheme by a symbol
    /// number inside a string.
    /// </summary>
    private const string Manifest = """
        {
          "name": "Club Gold",
          "futureField": { "kept": true },
          "cabinet": "Classic",
          "dipSwitches": "0x1F",
          "roms": [ { "role": "Game", "sha256": "ab" } ],
          "reelTheme": { "3": "bell.bmp" },
          "requiredFeatures": [],
          "nodes": [],
          "elements": [
            { "name": "Start", "button": "Start", "key": { "key": 32, "modifiers": 0 }, "type": "button", "glint": 7 },
            { "type": "lamp", "lamp": { "port": 20, "bit": 4 }, "photoAnchor": { "x": 1, "y": 2, "width": 3, "height": 4 } }
          ]
        }
        """;

    [Fact]
    public void ManifestRoundTripsWithHexDipElementsAndUnknownFields()
    {
        var manifest = LayoutJson.Deserialize(Manifest);

        // A missing schemaVersion reads as 1.
        Assert.Equal(1, manifest.SchemaVersion);
        Assert.Equal((byte)0x1F, manifest.DipSwitches);
        Assert.Equal(Cabinet.Classic, manifest.Cabinet);
        Assert.Equal("bell.bmp", manifest.ReelTheme[3]);
        var button = Assert.IsType<ButtonElement>(manifest.Elements[0]);
        Assert.Equal(new KeyChord(32, 0), button.Key);
        var lamp = Assert.IsType<LampElement>(manifest.Elements[1]);
        // Bit 4 of the lamp binding gives Mask 0x10, which is 1 << 4; the port does not enter the
        // mask.
        Assert.Equal(0x10, lamp.Lamp.Mask);
        Assert.Equal(4u, lamp.PhotoAnchor!.Height);

        var json = LayoutJson.Serialize(manifest);
        // The DIP byte is written back as the string "0x1F", not as the number 31.
        Assert.Contains("\"0x1F\"", json);
        // The empty lists are not written back.
        Assert.DoesNotContain("\"nodes\"", json);
        Assert.DoesNotContain("\"requiredFeatures\"", json);
        var again = LayoutJson.Deserialize(json);
        // Unknown fields survive a save and reload through ExtensionData, both on the manifest and
        // on each element.
        Assert.True(again.ExtensionData!["futureField"].GetProperty("kept").GetBoolean());
        Assert.Equal(7, again.Elements[0].ExtensionData!["glint"].GetInt32());
        // The record comparison would compare the ExtensionData dictionaries by reference, so the
        // original's dictionary is copied in with `with` and every other property must match.
        Assert.Equal(button, again.Elements[0] with { ExtensionData = button.ExtensionData });
        Assert.Equal(manifest.Roms, again.Roms);
    }

    [Fact]
    public void NewerSchemaVersionIsRefused()
    {
        // Version 2 is refused before the unknown "hologram" element type comes into play, and the
        // message names the version.
        var ex = Assert.Throws<UnsupportedSchemaVersionException>(() =>
            LayoutJson.Deserialize("""{ "schemaVersion": 2, "elements": [ { "type": "hologram" } ] }"""));
        Assert.Contains("schema version 2", ex.Message);
    }

    [Fact]
    public void UnknownRequiredFeatureIsRefusedAndNamed()
    {
        // "skins" is accepted. "teleport" and "MultiNode" are listed in the message in their given
        // order, and the club test's "multiNode" passes, so feature names are matched
        // case-sensitively.
        var ex = Assert.Throws<UnsupportedFeatureException>(() =>
            LayoutJson.Deserialize("""{ "requiredFeatures": [ "skins", "teleport", "MultiNode" ] }"""));
        Assert.EndsWith("not support: teleport, MultiNode.", ex.Message);
    }
}
