/*
 * STAND-IN for the machine engine: this file executes no ROM code. A Machine here is the state the
 * program reads and writes about one cabinet: the ROM images it was given (the game ROM's SHA-256
 * computed from its bytes), the DIP switches, the buttons held, the coin
 * and audit counters, the lamp latches and reel positions (all off and at rest, since nothing
 * drives them) and a battery-backed RAM image. Coins are credited by their face value; nothing
 * is played, so games, wagers and winnings only change when a saved state says so.
 * Its state serialises to bytes (WriteState/ReadState), which is what battery files, save states
 * and resume files hold.
 */
using System.Security.Cryptography;

namespace Dorroren.Core;

/// <summary>
/// Stand-in for one emulated machine: holds its ROM, switches, counters and RAM, and runs nothing.
/// </summary>
public sealed class Machine
{
    /// <summary>Lamp latch ports (the 24-port image the lamp views and learn mode read).</summary>
    public const int LampPorts = 24;

    /// <summary>Size of the battery-backed RAM image.</summary>
    public const int RamSize = 0x2000;

    private const int StateMagic = 0x54534D44; // "DMST"
    private const int StateVersion = 1;

    private readonly HashSet<CabinetButton> _held = [];

    /// <param name="gameRom">The game ROM image.</param>
    /// <param name="profile">What the program knows about this ROM; null for an unknown ROM.</param>
    /// <param name="soundRom">The sound ROM image, when the machine has one.</param>
    /// <param name="gamePageBRom">The second page of a paged game ROM, when there is one.</param>
    public Machine(byte[] gameRom, RomProfile? profile, byte[]? soundRom, byte[]? gamePageBRom)
    {
        ArgumentNullException.ThrowIfNull(gameRom);
        GameRom = gameRom;
        Profile = profile;
        SoundRom = soundRom;
        GamePageBRom = gamePageBRom;
        RomSha = Convert.ToHexStringLower(SHA256.HashData(gameRom));
        ReelPositions = new int[ReelCount(profile)];
    }

    public byte[] GameRom { get; }
    public byte[]? SoundRom { get; }
    public byte[]? GamePageBRom { get; }
    public RomProfile? Profile { get; }

    /// <summary>SHA-256 of the game ROM, lower-case hex.</summary>
    public string RomSha { get; }

    public DipSwitches DipSwitches { get; } = new();

    /// <summary>Battery-backed RAM.</summary>
    public byte[] Ram { get; } = new byte[RamSize];

    /// <summary>Lamp latches; nothing lights them in the stand-in.</summary>
    public byte[] Lamps { get; } = new byte[LampPorts];

    /// <summary>Reel positions in steps; at rest at 0 unless a restored state says otherwise.</summary>
    public int[] ReelPositions { get; }

    /// <summary>Credit in pence.</summary>
    public int CreditPence { get; set; }
    public int GamesPlayed { get; set; }
    public long WageredTenP { get; set; }
    public long WinningsTenP { get; set; }
    public long CoinsValidated { get; set; }
    public long CoinsToCashbox { get; set; }
    public long CoinsReturned { get; set; }
    public long CashboxPence { get; set; }
    public long HopperLevelPence { get; set; }

    /// <summary>Audit meters in 10p units.</summary>
    public int CashInTenP { get; set; }
    public int CashOutTenP { get; set; }
    public int TokensInTenP { get; set; }
    public int TokensOutTenP { get; set; }
    public int RefillsTenP { get; set; }

    /// <summary>Bumped on every change, so a reader can tell whether anything happened.</summary>
    public long Version { get; private set; }

    /// <summary>Marks the state as changed.</summary>
    public void Touch() => Version++;

    public IReadOnlyCollection<CabinetButton> HeldButtons => _held;

    public void PressButton(CabinetButton button) { if (_held.Add(button)) Touch(); }

    public void ReleaseButton(CabinetButton button) { if (_held.Remove(button)) Touch(); }

    /// <summary>
    /// Takes a coin: refused at the slot when the profile's coin loom has no line for it or the
    /// coin lockout is in force (credit at or above the lockout's MaxCredit, in pence here); a
    /// refused coin never reaches the game, so no counter moves. Otherwise it is credited at face
    /// value, counted on the cash-in meter and dropped in the cashbox.
    /// </summary>
    /// <returns>False when the coin was refused.</returns>
    public bool InsertCoin(CoinDenomination coin)
    {
        var pence = CoinDenominations.ValuePence(coin);
        if (!Accepts(coin) || Profile?.CoinLockout is { } lockout && CreditPence >= lockout.MaxCredit) return false;
        Touch();
        CoinsValidated++;
        CoinsToCashbox++;
        CashboxPence += pence;
        CreditPence += pence;
        CashInTenP += pence / 10;
        return true;
    }

    /// <summary>A coin is accepted when the loom wires it, or when the profile names no loom.</summary>
    private bool Accepts(CoinDenomination coin)
    {
        if (Profile?.Coins is not { } loom) return true;
        var line = coin switch
        {
            CoinDenomination.Coin10p => loom.TenPence,
            CoinDenomination.Coin20p => loom.TwentyPence ?? loom.TwentyPenceToken,
            CoinDenomination.Coin50p => loom.FiftyPence,
            CoinDenomination.OnePound => loom.OnePound,
            _ => null,
        };
        var anyWired = loom.TenPence is not null || loom.TwentyPence is not null || loom.FiftyPence is not null
            || loom.OnePound is not null || loom.TwentyPenceToken is not null;
        return !anyWired || line is not null;
    }

    /// <summary>
    /// Clears RAM and the volatile state, as a cold boot with a flat battery would: credit, audit
    /// meters, play counters and the cash position (hopper and cashbox) all go back to zero.
    /// </summary>
    public void ClearRam()
    {
        Array.Clear(Ram);
        Array.Clear(Lamps);
        Array.Clear(ReelPositions);
        _held.Clear();
        CreditPence = GamesPlayed = CashInTenP = CashOutTenP = TokensInTenP = TokensOutTenP = RefillsTenP = 0;
        WageredTenP = WinningsTenP = CoinsValidated = CoinsToCashbox = CoinsReturned = CashboxPence = HopperLevelPence = 0;
        Touch();
    }

    /// <summary>Writes the whole state: ROM identity, DIPs, counters, lamps, reels and RAM.</summary>
    public byte[] WriteState()
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(StateMagic);
            w.Write(StateVersion);
            w.Write(RomSha);
            w.Write((byte)(DipSwitches.PackedValue ?? 0));
            w.Write(CreditPence);
            w.Write(GamesPlayed);
            w.Write(WageredTenP);
            w.Write(WinningsTenP);
            w.Write(CoinsValidated);
            w.Write(CoinsToCashbox);
            w.Write(CoinsReturned);
            w.Write(CashboxPence);
            w.Write(HopperLevelPence);
            w.Write(CashInTenP);
            w.Write(CashOutTenP);
            w.Write(TokensInTenP);
            w.Write(TokensOutTenP);
            w.Write(RefillsTenP);
            w.Write(Lamps);
            w.Write(ReelPositions.Length);
            foreach (var p in ReelPositions) w.Write(p);
            w.Write(Ram);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a state written by <see cref="WriteState"/> into this machine.
    /// </summary>
    /// <returns>Null when it was restored, otherwise why not (the machine is left unchanged).</returns>
    public string? ReadState(byte[] state)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(state));
            if (r.ReadInt32() != StateMagic) return "Not a machine state.";
            if (r.ReadInt32() != StateVersion) return "The state was written by another version.";
            var sha = r.ReadString();
            if (!string.Equals(sha, RomSha, StringComparison.OrdinalIgnoreCase))
                return $"The state belongs to another ROM (SHA-256 {sha[..Math.Min(12, sha.Length)]}…).";
            var dip = r.ReadByte();
            var credit = r.ReadInt32();
            var games = r.ReadInt32();
            long wagered = r.ReadInt64(), winnings = r.ReadInt64(), validated = r.ReadInt64(), toCashbox = r.ReadInt64(),
                returned = r.ReadInt64(), cashbox = r.ReadInt64(), hopper = r.ReadInt64();
            int cashIn = r.ReadInt32(), cashOut = r.ReadInt32(), tokensIn = r.ReadInt32(), tokensOut = r.ReadInt32(), refills = r.ReadInt32();
            var lamps = r.ReadBytes(LampPorts);
            var reels = new int[r.ReadInt32()];
            for (var i = 0; i < reels.Length; i++) reels[i] = r.ReadInt32();
            var ram = r.ReadBytes(RamSize);
            if (lamps.Length != LampPorts || ram.Length != RamSize || reels.Length != ReelPositions.Length)
                return "The state is truncated or from a different machine layout.";

            DipSwitches.LoadByte(dip);
            CreditPence = credit;
            GamesPlayed = games;
            (WageredTenP, WinningsTenP, CoinsValidated, CoinsToCashbox) = (wagered, winnings, validated, toCashbox);
            (CoinsReturned, CashboxPence, HopperLevelPence) = (returned, cashbox, hopper);
            (CashInTenP, CashOutTenP, TokensInTenP, TokensOutTenP, RefillsTenP) = (cashIn, cashOut, tokensIn, tokensOut, refills);
            lamps.CopyTo(Lamps, 0);
            reels.CopyTo(ReelPositions, 0);
            ram.CopyTo(Ram, 0);
            Touch();
            return null;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        {
            return "The state is truncated or damaged.";
        }
    }

    /// <summary>Reels the cabinet has: the profile's hardware list when it names any, otherwise three.</summary>
    private static int ReelCount(RomProfile? profile) =>
        profile?.Hardware?.Reels is { Length: > 0 } reels ? reels.Length : 3;
}
