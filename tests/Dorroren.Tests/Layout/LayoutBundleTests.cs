/*
 * The .dorroren bundle as the program uses it: writing and reading a whole bundle, the in-place
 * patches of an open bundle, and the club assembler's multi-node bundles.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Dorroren.Core;
using Dorroren.Layout;
using Xunit;

namespace Dorroren.Tests.Layout;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder from
/// _dir; Dispose deletes it recursively, including any bundle a failed assertion left behind.
/// </summary>
public sealed class LayoutBundleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-bundle-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Machine binds the game ROM by the SHA-256 of Game and the sound ROM with a null hash, and
    /// the tests compare what is read back against these two arrays.
    /// </summary>
    private static readonly byte[] Game = [0xC3, 0, 0, 1];
    private static readonly byte[] Sound = [9, 9];

    /// <summary>
    /// Builds a single-node bundle: one Start button on chord (32, 0), a "photo" skin that repeats
    /// id "b1" with no key, one asset, two ROM files and a profile. dip defaults to 0x05, and
    /// passing null leaves the manifest's DIP byte unset.
    /// </summary>
    private static LayoutBundle Machine(string name, byte? dip = 0x05) => new(
        new LayoutManifest
        {
            Id = "m1",
            Name = name,
            DipSwitches = dip,
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(Game)), new RomBinding(RomRole.Sound, null)],
            Elements = [new ButtonElement { Id = "b1", Button = CabinetButton.Start, Key = new KeyChord(32, 0) }],
            Skins = [new LayoutSkin { Id = "photo", Elements = [new ButtonElement { Id = "b1" }] }],
        },
        new Dictionary<string, byte[]> { ["art/bell.png"] = [1, 2] },
        new Dictionary<string, byte[]> { ["game.bin"] = Game, ["snd.rom"] = Sound })
    {
        // The profile takes the machine's name and declares the game ROM's hash, so the club test
        // can tell which source machine a node's profile came from.
        ProfileJson = RomProfileJson.Serialize(new RomProfile { Name = name, DeclaredRomSha256 = AssetHash.Sha256Hex(Game) }),
    };

    [Fact]
    public void BundleRoundTripsLayoutProfileAssetsAndRoms()
    {
        var path = Path.Combine(_dir, "gold.dorroren");
        LayoutBundleWriter.WriteFile(Machine("Gold"), path);

        var read = LayoutBundleReader.ReadFile(path);

        Assert.Equal("Gold", read.Manifest.Name);
        Assert.Equal((byte)0x05, read.Manifest.DipSwitches);
        Assert.Equal(new byte[] { 1, 2 }, read.Asset("art/bell.png"));
        Assert.Equal(Game, read.GameRom());
        Assert.Equal(Sound, read.SoundRom());
        // No page-B ROM was bound, so GamePageBRom must come back null rather than empty.
        Assert.Null(read.GamePageBRom());
        Assert.False(read.IsMultiNode);
        // With the real game ROM, LoadValidated returns the profile; with the one-byte image [7],
        // which does not match, it must throw InvalidDataException.
        Assert.Equal("Gold", BundleProfileLoader.LoadValidated(read.GameRom()!, read.ProfileJson)!.Name);
        Assert.Throws<InvalidDataException>(() => BundleProfileLoader.LoadValidated([7], read.ProfileJson));
        // Once WriteFile returns, no ".saving" file may remain beside the bundle.
        Assert.False(File.Exists(path + ".saving"));
    }

    [Fact]
    public void InPlacePatchesEditOnePartAndKeepTheRest()
    {
        var path = Path.Combine(_dir, "gold.dorroren");
        LayoutBundleWriter.WriteFile(Machine("Gold"), path);
        byte[] newSound = [5, 6, 7];

        // Each writer patches one part of the file on disk and returns true on success; the reads
        // below check the patched parts and that untouched ones, such as the game ROM and the
        // button's role, survive.
        Assert.True(BundleManifestNameWriter.Write(path, "Gold Deluxe"));
        Assert.True(BundleDipSwitchWriter.Write(path, 0xA0));
        Assert.True(BundleProfileTokenWriter.Write(path, [true, false]));
        // "classic" as the first argument sets the base element's key, while "PHOTO" reaches the
        // skin with id "photo", so the skin id is matched without regard to case.
        Assert.True(BundleButtonKeyWriter.Write(path, "classic", "classic", "b1", new KeyChord(65, 4)));
        Assert.True(BundleButtonKeyWriter.Write(path, "PHOTO", "classic", "b1", new KeyChord(66, 0)));
        // An element id that does not exist makes Write return false instead of throwing.
        Assert.False(BundleButtonKeyWriter.Write(path, "classic", "classic", "no-such-button", null));
        // Replacing the sound ROM under a new file name also updates the profile's SoundRom and
        // drops "snd.rom", which leaves only game.bin and sound2.bin.
        Assert.True(BundleSoundRomWriter.Write(path, "sound2.bin", newSound));

        var read = LayoutBundleReader.ReadFile(path);
        Assert.Equal("Gold Deluxe", read.Manifest.Name);
        Assert.Equal((byte)0xA0, read.Manifest.DipSwitches);
        Assert.Equal(new KeyChord(65, 4), ((ButtonElement)read.Manifest.Elements[0]).Key);
        Assert.Equal(CabinetButton.Start, ((ButtonElement)read.Manifest.Elements[0]).Button);
        Assert.Equal(new KeyChord(66, 0), ((ButtonElement)read.Manifest.Skins[0].Elements[0]).Key);
        var profile = RomProfileJson.Deserialize(read.ProfileJson!);
        Assert.Equal(new[] { true, false }, profile.Dip.JackpotInTokensByIndex);
        Assert.Equal("sound2.bin", profile.SoundRom);
        Assert.Equal(newSound, read.SoundRom());
        // Order() sorts the keys, so the check does not depend on the order of entries in the
        // archive.
        Assert.Equal(new[] { "game.bin", "sound2.bin" }, read.Roms.Keys.Order());
        Assert.Equal(Game, read.GameRom());

        // With the file read-only the patch cannot be saved, and Write must report false. The
        // finally block restores Normal so that Dispose can delete the folder.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        try
        {
            Assert.False(BundleManifestNameWriter.Write(path, "Read only"));
        }
        finally
        {
            File.SetAttributes(path, FileAttributes.Normal);
        }
    }

    [Fact]
    public void ClubHoldsEachStationUnderItsNodeAndCopiesGetFreshIds()
    {
        // A top box plus two stations gives one Master node and two Panel nodes. With
        // stationUsesDip true, each station copy keeps the station's DIP byte 0x21, its game ROM
        // and its "Player" profile.
        var club = ClubAssembler.Build(Machine("Top box", dip: null), Machine("Player", dip: 0x21), 2, stationUsesDip: true);
        var path = Path.Combine(_dir, "club.dorroren");
        LayoutBundleWriter.WriteFile(club, path);

        var read = LayoutBundleReader.ReadFile(path);

        Assert.True(read.IsMultiNode);
        Assert.Equal(new[] { NodeRole.Master, NodeRole.Panel, NodeRole.Panel }, read.Manifest.Nodes.Select(n => n.Role));
        Assert.Contains("multiNode", read.Manifest.RequiredFeatures);
        // Nodes holds only the station bundles, and their manifest ids must match, in order, the
        // node entries that follow the master.
        Assert.Equal(read.Manifest.Nodes.Skip(1).Select(n => n.Id), read.Nodes.Select(s => s.Manifest.Id));
        Assert.All(read.Nodes, s => Assert.Equal((byte)0x21, s.Manifest.DipSwitches));
        Assert.All(read.Nodes, s => Assert.Equal(Game, s.GameRom()));
        Assert.Equal("Player", RomProfileJson.Deserialize(read.Nodes[1].ProfileJson!).Name);

        // In the copy, the bundle id and every station id must differ from all ids of the
        // original, while the copy's node list and station bundles still agree with each other.
        var copy = ClubAssembler.CloneWithFreshIds(read);
        var ids = read.Manifest.Nodes.Select(n => n.Id).Append(read.Manifest.Id).ToHashSet();
        Assert.DoesNotContain(copy.Manifest.Id, ids);
        Assert.All(copy.Nodes, s => Assert.DoesNotContain(s.Manifest.Id, ids));
        Assert.Equal(copy.Manifest.Nodes.Skip(1).Select(n => n.Id), copy.Nodes.Select(s => s.Manifest.Id));
        // A request for 7 stations is rejected with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => ClubAssembler.Build(club, club, 7, false));

        // A machine on the shared default battery still gives every node a battery of its own.
        var shared = Machine("Shared");
        // The station manifest is set to use the shared default battery file and carries no
        // assets. After Build, neither the club bundle nor any node keeps that flag.
        var sharedClub = ClubAssembler.Build(shared, new(shared.Manifest with { UsesDefaultBatteryFile = true }, null, shared.Roms), 1, false);
        Assert.All(sharedClub.Nodes.Append(sharedClub), b => Assert.False(b.Manifest.UsesDefaultBatteryFile));
    }
}
