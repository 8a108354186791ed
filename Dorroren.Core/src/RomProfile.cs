/*
 * Everything Dorroren knows about one game ROM: its identity, the cabinet and reel geometry, money
 * handling, the DIP plan, the lamp/coin/RAM maps, the symbol plan and reel bands, and the wiring
 * quirks of its board. It is stored as profile.json (see RomProfileJson) and edited field by field
 * with `with` by the ROM profile editor. Every property has a default, so a sparse file loads.
 */
namespace Dorroren.Core;

/// <summary>How the emulated security (SEC) handshake is answered.</summary>
public enum SecPolicy
{
    /// <summary>Answer the handshake as the fitted security chip does.</summary>
    Standard,
    /// <summary>No security chip fitted: the handshake is never answered.</summary>
    Absent,
    /// <summary>Answer every handshake as passed, whatever is sent.</summary>
    AlwaysPass,
}

/// <summary>A game ROM's profile.</summary>
public sealed record RomProfile
{
    // --- identity ---
    public string Name { get; init; } = "";
    public string? ModelName { get; init; }
    /// <summary>The game family shown on the start screen; null or blank = "Other".</summary>
    public string? Family { get; init; }
    /// <summary>The family's accent colour ("#RRGGBB").</summary>
    public string? FamilyAccent { get; init; }
    /// <summary>Order of the family on the start screen.</summary>
    public int? FamilyRank { get; init; }
    /// <summary>The jackpot as advertised, e.g. "£4".</summary>
    public string Jackpot { get; init; } = "";
    public string CatalogueId { get; init; } = "";
    public string ElcId { get; init; } = "";
    public string BuildStamp { get; init; } = "";
    /// <summary>Bundle entry name of the sound ROM; null = none.</summary>
    public string? SoundRom { get; init; }
    public bool RunsInDorroren { get; init; } = true;
    /// <summary>Non-empty on a draft written by a tool (the tool's name); null on a reviewed profile.</summary>
    public string? GeneratedBy { get; init; }
    /// <summary>The SHA-256 hex of the ROM this profile is pinned to; null = runs any ROM.</summary>
    public string? DeclaredRomSha256 { get; init; }
    public int RomSizeBytes { get; init; } = 0x10000;
    /// <summary>The soak runner can play this game unattended.</summary>
    public bool SoakDrivable { get; init; }

    // --- cabinet and reel geometry ---
    public Cabinet Cabinet { get; init; }
    public int StepsPerRevolution { get; init; } = 96;
    public int HomeWindowSteps { get; init; }
    /// <summary>Start-up reel symbol offset, -0.5..0 symbols.</summary>
    public double ReelRenderSymbolOffset { get; init; }
    public bool ReelsRehomeAtBoot { get; init; }
    public bool RestoreReelsToHomeAtBoot { get; init; }
    public bool MultiStepCoilDecode { get; init; }
    /// <summary>Reel stepper coil pattern per phase (eight bytes).</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(ByteListJsonConverter))]
    public byte[] CoilPhaseSequence { get; init; } = [];

    // --- money ---
    public int HopperFloatCoins { get; init; }
    public int BankUnitTenP { get; init; } = 1;
    public int PayoutSlideUnitTenP { get; init; } = 1;
    public CoinLockoutPlan? CoinLockout { get; init; }
    public bool SynthesiseCashMeters { get; init; }
    public int CashAuditMeterBase { get; init; }
    public AuditMeterMap AuditMeters { get; init; } = new();
    public int? PriceCreditCell { get; init; }
    public int? FlatTopPriceTable { get; init; }
    public int? HopperLevelCell { get; init; }
    public SecondHopper? SecondHopper { get; init; }

    // --- DIP switches ---
    /// <summary>Label per DIP switch, switch 1 first.</summary>
    public IReadOnlyList<string> DipLabels { get; init; } = [];
    public DipPlan Dip { get; init; } = new();

    // --- maps ---
    public LampMap Lamps { get; init; } = new();
    public CoinLoom Coins { get; init; } = new();
    public GeorgeRamMap GeorgeCells { get; init; } = new();
    public SymbolPlan Symbols { get; init; } = new();
    public ReelBands? ReelBands { get; init; }
    public ProfileJson.HardwareDto? Hardware { get; init; }

    // --- security and board wiring ---
    public SecPolicy Sec { get; init; }
    public bool HasDataPak { get; init; }
    public bool SecResetDrainsReceiver { get; init; }
    public bool MatrixSenseIdleLowPort6Bit5 { get; init; }
    public bool IssC331DipWiring { get; init; }
    public bool IssA983KeyWiring { get; init; }
    public bool AutoPayoutDip { get; init; }
    public bool CasinoGameEnableLow { get; init; }
    public bool CasinoGameEnableOnCoin { get; init; }
    public bool Issa933CompensatorBatteryWipe { get; init; }
}
