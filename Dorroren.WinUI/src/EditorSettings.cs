namespace Dorroren.WinUI;

/// <summary>
/// Persisted editor settings. Every property has a construction-time default so a
/// missing or partial file still deserializes.
/// </summary>
public sealed class EditorSettings
{
    // Window geometry: -1 means unset.
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public int WindowWidth { get; set; } = -1;
    public int WindowHeight { get; set; } = -1;
    public bool WindowMaximized { get; set; }

    // View toggles (toolbar / app-bar).
    public bool KeepAspectRatio { get; set; } = true;
    public bool SnapToGuides { get; set; }
    public bool ShowStatsPanel { get; set; } = true;
    /// <summary>When on, saving an edited layout re-fits the canvas bounds to every element.</summary>
    public bool AutoFitCanvasOnSave { get; set; } = true;
    public bool AlwaysOnTop { get; set; }
    public bool ShowToolbar { get; set; } = true;

    public bool ShowEngineerDisplay { get; set; }

    /// <summary>Engineer-menu display overlay position as 0..1 fractions of the canvas.</summary>
    public double EngineerDisplayX { get; set; } = 0.5;
    public double EngineerDisplayY { get; set; } = 0.12;

    public bool StopGeorgeAfterSpins { get; set; }

    public string GeorgePlayStyle { get; set; } = "BestStrategy";

    public bool SaveGameStateOnFinish { get; set; } = true;
    public bool GeorgeCollectAtZeroCredit { get; set; } = true;
    public bool GeorgeYieldToPeerFeature { get; set; } = true;
    public bool GeorgeKeepsHopperFilled { get; set; } = true;
    public bool StopGeorgeAtDrift { get; set; } = true;
    /// <summary>Drift (in whole pounds) that ends a George run.</summary>
    public int GeorgeDriftStopPounds { get; set; } = 100;
    /// <summary>Number of spins after which George stops.</summary>
    public int GeorgeStopSpins { get; set; } = 10000;

    /// <summary>Left dock width in DIPs; -1 = default.</summary>
    public int LeftDockWidth { get; set; } = -1;

    /// <summary>Open the RAM dump's containing folder after an export. Off by default.</summary>
    public bool OpenRamDumpAfterExport { get; set; }

    public bool ShowDeveloperTools { get; set; }
    public bool ShowDeveloperToolsConfigured { get; set; }

    public bool DefaultSoundOn { get; set; } = true;

    /// <summary>Machine sounds on/off and their volume (percent).</summary>
    public bool MachineSounds { get; set; } = true;
    public int MachineSoundVolume { get; set; } = 50;
    public bool EmulateHopperLevels { get; set; } = true;
    public int RightDockWidth { get; set; } = -1;
    public int StatsPanelWidth { get; set; } = -1;
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>Effects quality preset.</summary>
    public VisualEffectsQuality VisualEffectsQuality { get; set; } = VisualEffectsQuality.Standard;
    /// <summary>On/off for the on-lamp halo bloom.</summary>
    public bool LampBloom { get; set; } = true;
    /// <summary>0..100 strength of the lamp bloom.</summary>
    public int BloomIntensity { get; set; } = 20;

    // Segment-display glow, independent of the lamp bloom.
    public bool SegmentGlow { get; set; } = true;
    public int SegmentGlowIntensity { get; set; } = 20;

    public int ReelSettleBounceAmount { get; set; } = 50;

    public bool GlassReflection { get; set; }

    /// <summary>0..100 strength of the glass overlay over the canvas.</summary>
    public int GlassIntensity { get; set; } = 50;

    public bool ReelSettleBounce { get; set; }

    /// <summary>0..100 reel stop firmness.</summary>
    public int ReelStopFirmness { get; set; } = 85;

    public bool ArcadeCloseLauncher { get; set; }

    public bool ArcadeIncludeStats { get; set; }

    /// <summary>Arcade grid size: columns and rows.</summary>
    public int ArcadeColumns { get; set; }
    public int ArcadeRows { get; set; }

    public string ArcadeAnchor { get; set; } = "centre";
    public bool ArcadeStartGeorge { get; set; } = true;
    public bool ArcadeSound { get; set; } = true;
    /// <summary>Machine serials selected in the launch window.</summary>
    public List<string> ArcadeMachines { get; set; } = new();

    public PacDriveSettings PacDrive { get; set; } = new();

    public LoggingSettings Logging { get; set; } = new();

    /// <summary>Timestamp of the last update check.</summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    /// <summary>Check for a newer release automatically (default on).</summary>
    public bool CheckForUpdatesAutomatically { get; set; } = true;
}
