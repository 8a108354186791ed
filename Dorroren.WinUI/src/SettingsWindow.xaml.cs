/*
 * Builds the settings window and keeps its controls and the caller's EditorSettings object in
 * step. The constructor stores the apply closures and loads the XAML with _populating raised. It
 * then registers the categories and the search index, starts the lazy hooks on the two
 * NumberBoxes, and seeds every control from the settings last of all. After _populating drops,
 * each handler writes one setting, adjusts any dependent control and calls its apply closure.
 * Search runs typed text through FindMatches over _searchIndex, and NavigateToSetting then
 * switches category, scrolls to the card and outlines it briefly. The output-mapping rows are
 * built in code from the normalised slot list.
 */
using Dorroren.Layout;
using Dorroren.WinUI.PacDrive;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics;
using WinRT.Interop;

namespace Dorroren.WinUI
{
    /// <summary>
    /// The settings window: a searchable list of categories on the left and the settings cards of
    /// the selected category on the right. Every change is written straight into the shared
    /// <see cref="EditorSettings"/> and applied through the closures handed in by the caller.
    /// </summary>
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// The card whose border currently shows the accent brush after a search, or null once the
        /// timer has restored it; FlashCard and the timer's Tick both clear it.
        /// </summary>
        private Border? _flashedCard;
        /// <summary>
        /// Created on the first flash and reused after that. One timer serves every card, so a
        /// second search restarts the countdown instead of starting another timer.
        /// </summary>
        private DispatcherQueueTimer? _flashTimer;
        /// <summary>
        /// Owned by the caller and written to directly by the handlers, with no working copy and no
        /// cancel step, so every edit takes effect as soon as it is made.
        /// </summary>
        private readonly EditorSettings _settings;
        /// <summary>
        /// When true the scroll viewer is disabled and many handlers return before writing; the
        /// search box and category list stay usable.
        /// </summary>
        private readonly bool _isReadOnly;
        /// <summary>
        /// Apply closures: a handler writes its setting first and then calls the matching closure.
        /// Some closures serve several controls; for example quality, bloom and glow all call
        /// _applyVisualEffects.
        /// </summary>
        private readonly Action _applyGeorgeDriftStop;
        private readonly Action _applyGeorgeSpinStop;
        private readonly Action _applyGeorgePlayStyle;
        private readonly Action _applyGeorgeCollectPolicy;
        private readonly Action _applyGeorgeYieldToPeerFeature;
        private readonly Action _applyGeorgeKeepsHopperFilled;
        private readonly Action _applyMachineSounds;
        private readonly Action _applyDeveloperTools;
        private readonly Action _applyEmulateHopperLevels;
        private readonly Action _applyVisualEffects;
        private readonly Action _applyGlassReflection;
        private readonly Action _applySaveGameStateOnFinish;
        private readonly Action _applyPacDrive;
        /// <summary>
        /// True while controls are being set from code (XAML load and SeedFromSettings). Handlers
        /// that check it return at once, so seeding neither rewrites settings nor runs apply
        /// closures through them.
        /// </summary>
        private bool _populating;

        // NumberBox's TextChanged is only reachable through its inner TextBox part, which doesn't
        // exist until the template has been built — so each box is wired up as soon as its visual
        // tree is ready rather than in the constructor.
        private bool _driftTextHooked;
        /// <summary>
        /// Set once the spin box's inner TextBox has its TextChanged handler, so the Loaded and
        /// LayoutUpdated retries never subscribe twice.
        /// </summary>
        private bool _spinsTextHooked;

        /// <summary>
        /// One item in every output-mapping combo: Id is the combo's selected value, which is
        /// written into the slot list, and Label is the text the combo shows.
        /// </summary>
        private sealed record LampChoice(PacDriveLampId Id, string Label);

        /// <summary>
        /// A search target: the text shown in the suggestion list, extra words to match on, the
        /// category tag to switch to, and the card to scroll to and outline.
        /// </summary>
        private sealed record SettingSearchEntry(string Display, string Keywords, string CategoryTag, Border Card)
        {
            /// <summary>
            /// Computed once, in lower case, so FindMatches can test lower-case tokens with a plain
            /// Contains; for example "Lamp bloom" gives "lamp bloom lamp bloom glow strength".
            /// </summary>
            public string Haystack { get; } = (Display + " " + Keywords).ToLowerInvariant();

            /// <summary>
            /// The suggestion list shows each entry through ToString, so this is the text the user
            /// sees.
            /// </summary>
            public override string ToString() => Display;
        }

        // Category tag → (panel, display name) for the list of categories on the left.
        private readonly Dictionary<string, (StackPanel Panel, string Title)> _categories = new();

        // Search index: each settings card paired with its keywords; used by OnSearchTextChanged /
        // OnSearchQuerySubmitted.
        private readonly List<SettingSearchEntry> _searchIndex = new();

        /// <param name="applyGeorgeDriftStop">Runs after the George drift-stop switch or value
        /// changes.</param>
        public SettingsWindow(
            EditorSettings settings,
            bool isReadOnly,
            Action applyGeorgeDriftStop,
            Action applyGeorgeSpinStop,
            Action applyGeorgePlayStyle,
            Action applyGeorgeCollectPolicy,
            Action applyGeorgeYieldToPeerFeature,
            Action applyGeorgeKeepsHopperFilled,
            Action applyMachineSounds,
            Action applyDeveloperTools,
            Action applyEmulateHopperLevels,
            Action applyVisualEffects,
            Action applyGlassReflection,
            Action applySaveGameStateOnFinish,
            Action applyPacDrive)
        {
            _settings = settings;
            _isReadOnly = isReadOnly;
            _applyGeorgeDriftStop = applyGeorgeDriftStop;
            _applyGeorgeSpinStop = applyGeorgeSpinStop;
            _applyGeorgePlayStyle = applyGeorgePlayStyle;
            _applyGeorgeCollectPolicy = applyGeorgeCollectPolicy;
            _applyGeorgeYieldToPeerFeature = applyGeorgeYieldToPeerFeature;
            _applyGeorgeKeepsHopperFilled = applyGeorgeKeepsHopperFilled;
            _applyMachineSounds = applyMachineSounds;
            _applyDeveloperTools = applyDeveloperTools;
            _applyEmulateHopperLevels = applyEmulateHopperLevels;
            _applyVisualEffects = applyVisualEffects;
            _applyGlassReflection = applyGlassReflection;
            _applySaveGameStateOnFinish = applySaveGameStateOnFinish;
            _applyPacDrive = applyPacDrive;

            // Raised before InitializeComponent, so any guarded handler reached while the XAML
            // loads or while ItemsSource is set below returns without touching the settings.
            _populating = true;
            InitializeComponent();
            // The items are boxed enum values. SeedFromSettings can therefore select one by value,
            // and OnVisualEffectsQualityChanged can pattern-match the selection back to
            // VisualEffectsQuality.
            VisualEffectsQualityBox.ItemsSource = Enum.GetValues<VisualEffectsQuality>();
            DorrorenWindowChrome.TryApplyMica(this);
            Title = "Settings";

            // A minimum size so the two-column layout can't collapse into an unusable strip.
            if (AppWindow.Presenter is OverlappedPresenter overlapped)
            {
                overlapped.PreferredMinimumWidth = 780;
                overlapped.PreferredMinimumHeight = 520;
            }

            // Opening size of 980 by 700, which is above the 780 by 520 minimum set just before.
            AppWindow.Resize(new SizeInt32(980, 700));

            WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

            // Runs before SeedFromSettings. Its last step selects index 0, which shows the General
            // panel and title through OnNavSelectionChanged.
            InitialiseNavigation();

            // Both events are watched because the inner TextBox may not exist yet at Loaded time.
            // LayoutUpdated keeps retrying until it does, and the hook method then detaches both
            // events.
            GeorgeDriftStopBox.Loaded += OnDriftBoxLoaded;
            GeorgeDriftStopBox.LayoutUpdated += OnDriftBoxLayoutUpdated;
            GeorgeSpinStopBox.Loaded += OnSpinsBoxLoaded;
            GeorgeSpinStopBox.LayoutUpdated += OnSpinsBoxLayoutUpdated;
            if (_isReadOnly)
            {
                // Disabling the scroll viewer disables every card inside it, while the search box
                // and category list outside it keep working.
                SettingsScrollViewer.IsEnabled = false;
                ArcadeReadOnlyText.Visibility = Visibility.Visible;
            }

            // Seeded last, deliberately: every control above must have been constructed before any of
            // these assignments can reach one of its ValueChanged / Toggled handlers.
            SeedFromSettings();
        }

        private void InitialiseNavigation()
        {
            // The second value is the heading put into CategoryTitleText; the key spelling must
            // match the XAML item tags exactly.
            _categories["general"] = (PanelGeneral, "General");
            _categories["sound"] = (PanelSound, "Sound");
            _categories["visuals"] = (PanelVisuals, "Visuals");
            _categories["george"] = (PanelGeorge, "George");
            _categories["emulation"] = (PanelEmulation, "Emulation");
            _categories["diagnostics"] = (PanelDiagnostics, "Diagnostics");
            _categories["developer"] = (PanelDeveloper, "Developer");

            // Several entries share one card (CardMachineSounds twice, CardEffects three times,
            // CardReels twice), so a search for a switch or for its slider lands on the same card.
            // This order is also the order of the suggestions and decides which match wins on
            // Enter.
            _searchIndex.AddRange(new[]
            {
                new SettingSearchEntry("Keep aspect ratio of the window when resizing",
                    "window size resize aspect ratio", "general", CardKeepAspect),
                new SettingSearchEntry("Fit canvas to content on save",
                    "canvas editor layout trim margin save", "general", CardAutoFitCanvas),
                new SettingSearchEntry("Save game state when finished",
                    "resume save state continue close reopen boot snapshot where left off", "general", CardSaveGameState),
                new SettingSearchEntry("Check for updates automatically",
                    "update updates version upgrade new release download install check", "general", CardCheckUpdates),
                new SettingSearchEntry("Layouts folder",
                    "layouts folder path location profiles change", "general", CardLayoutsFolder),
                new SettingSearchEntry("Turn sound on when the app loads",
                    "sound audio mute startup boot load default", "sound", CardDefaultSound),
                new SettingSearchEntry("Play machine sounds",
                    "machine sounds mechanical reel hopper coin slide samples", "sound", CardMachineSounds),
                new SettingSearchEntry("Machine sound volume",
                    "volume level loudness", "sound", CardMachineSounds),
                new SettingSearchEntry("Visual effects quality",
                    "visual effects quality glow phosphor performance off", "visuals", CardEffects),
                new SettingSearchEntry("Lamp bloom",
                    "lamp bloom glow strength", "visuals", CardEffects),
                new SettingSearchEntry("LED display glow",
                    "led segment display glow strength", "visuals", CardEffects),
                new SettingSearchEntry("Glass reflection",
                    "glass reflection gloss shine strength", "visuals", CardGlass),
                new SettingSearchEntry("Reel settle bounce",
                    "reel settle bounce overshoot amount", "visuals", CardReels),
                new SettingSearchEntry("Reel stop firmness",
                    "reel stop soft hard firmness landing", "visuals", CardReels),
                new SettingSearchEntry("George's play profile",
                    "george autoplay play profile style best strategy reject wins refuse experiment compensator", "george", CardGeorgePlayStyle),
                new SettingSearchEntry("Stop George at an RTP drift limit",
                    "george autoplay rtp drift stop limit target pounds", "george", CardGeorgeDrift),
                new SettingSearchEntry("Stop George after a set number of spins",
                    "george autoplay stop spins limit count 10000 experiment", "george", CardGeorgeSpinStop),
                new SettingSearchEntry("George collects the bank at zero credits",
                    "george autoplay collect bank credits zero", "george", CardGeorgeCollect),
                new SettingSearchEntry("Pause George's other players during a feature",
                    "george autoplay pause yield feature top-box osr club multi-station peer", "george", CardGeorgeYield),
                new SettingSearchEntry("Keep the hopper paying while George plays",
                    "george autoplay hopper hp alarm float unattended", "george", CardGeorgeHopper),
                new SettingSearchEntry("Emulate hopper levels",
                    "hopper float hp alarm empty emulate payout", "emulation", CardHopperLevels),
                new SettingSearchEntry("Drive a physical PacDrive board",
                    "pacdrive ultimarc led output outputs lamps physical cabinet board relay hid", "emulation", CardPacDrive),
                new SettingSearchEntry("Open RAM dump after export",
                    "ram dump export explorer reveal", "diagnostics", CardRamDump),
                new SettingSearchEntry("Record play stats",
                    "play stats csv log record holds nudges outcome", "diagnostics", CardPlayStats),
                new SettingSearchEntry("Show developer tools",
                    "developer tools menu soak verify dips rom profile logging factory reset", "developer", CardDeveloperTools),
            });

            // Raises OnNavSelectionChanged, which keeps the list selection in step with the
            // General panel that the XAML shows by default.
            NavList.SelectedIndex = 0;
        }

        private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The XAML declares the items as ListViewItems, so SelectedItem is the item itself; a
            // cleared selection or an item without a string tag is ignored.
            if (NavList.SelectedItem is ListViewItem item && item.Tag is string tag)
            {
                ShowCategory(tag);
            }
        }

        private void ShowCategory(string tag)
        {
            // An unknown tag leaves the current panel showing. Otherwise every panel is collapsed
            // and then one is shown, so exactly one stays visible whatever was visible before.
            if (!_categories.TryGetValue(tag, out var category)) return;
            foreach (var entry in _categories.Values)
            {
                entry.Panel.Visibility = Visibility.Collapsed;
            }
            category.Panel.Visibility = Visibility.Visible;
            CategoryTitleText.Text = category.Title;
        }

        private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only typed text refreshes the suggestions. The box also rewrites its text itself,
            // for example when a suggestion is chosen, and that must not re-run the search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            sender.ItemsSource = FindMatches(sender.Text);
        }

        private void OnSearchQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // When Enter is pressed without picking a suggestion, the first match for the typed
            // text is used; for example "glow str" picks "Lamp bloom", the first entry in index
            // order whose haystack holds both tokens.
            var entry = args.ChosenSuggestion as SettingSearchEntry ?? FindMatches(args.QueryText).FirstOrDefault();
            // With no match nothing happens and the current category stays on screen.
            if (entry is null) return;
            NavigateToSetting(entry);
        }

        private List<SettingSearchEntry> FindMatches(string query)
        {
            // A null query counts as empty. The text is lower-cased to match the lower-case
            // haystacks, and it is split on spaces with empty pieces dropped, so whitespace-only
            // text yields no tokens and an empty suggestion list.
            var tokens = (query ?? string.Empty).ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0) return new List<SettingSearchEntry>();
            // Every token must appear somewhere in the haystack, as a substring and in any order:
            // "bounce reel" matches only "Reel settle bounce", and "vol" matches only "Machine
            // sound volume".
            return _searchIndex.Where(e => tokens.All(t => e.Haystack.Contains(t))).ToList();
        }

        private void NavigateToSetting(SettingSearchEntry entry)
        {
            // Selecting the item raises OnNavSelectionChanged, which shows the card's panel. The
            // match is on Tag, so the category tags in the index must equal the XAML tags.
            foreach (var item in NavList.Items)
            {
                if (item is ListViewItem navItem && Equals(navItem.Tag, entry.CategoryTag))
                {
                    NavList.SelectedItem = navItem;
                    break;
                }
            }

            // Scroll once the newly shown panel has been laid out.
            DispatcherQueue.TryEnqueue(() =>
            {
                // This runs from the dispatcher queue after the selection change has been handled,
                // so the newly shown panel is part of the layout. UpdateLayout forces any measure
                // still pending before the card is brought into view.
                SettingsScrollViewer.UpdateLayout();
                // A ratio of 0.15 places the card about 15% down the viewport rather than flush
                // against an edge.
                entry.Card.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.15 });
                FlashCard(entry.Card);
            });
        }

        /// <summary>Briefly outlines the card a search landed on in the accent colour.</summary>
        private void FlashCard(Border card)
        {
            // ClearValue removes the local brush, so the previous card falls back to the brush set
            // in the XAML style. Stopping the timer lets this flash restart the full 1.8 second
            // count.
            _flashedCard?.ClearValue(Border.BorderBrushProperty);
            _flashTimer?.Stop();

            // If the resource is not a Brush the border is left as it is, but the card is still
            // recorded and the timer still runs.
            if (Application.Current.Resources["AccentBrush"] is Microsoft.UI.Xaml.Media.Brush accent)
            {
                card.BorderBrush = accent;
            }
            _flashedCard = card;

            if (_flashTimer is null)
            {
                _flashTimer = DispatcherQueue.CreateTimer();
                _flashTimer.Interval = TimeSpan.FromSeconds(1.8);
                // Non-repeating, so each Start produces exactly one Tick.
                _flashTimer.IsRepeating = false;
                _flashTimer.Tick += (_, _) =>
                {
                    // The card is restored to its style brush and forgotten, so the next FlashCard
                    // has nothing left to clear.
                    _flashedCard?.ClearValue(Border.BorderBrushProperty);
                    _flashedCard = null;
                };
            }
            _flashTimer.Start();
        }

        /// <summary>
        /// Drift-stop NumberBox — committed per keystroke straight into
        /// <see cref="EditorSettings.GeorgeDriftStopPounds"/>. NumberBox's only per-keystroke event
        /// is TextChanged, and that lives on the inner TextBox part the control builds internally
        /// rather than on NumberBox itself.
        /// </summary>
        private void OnDriftBoxLoaded(object sender, RoutedEventArgs e) => TryHookDriftInnerTextBox();
        /// <summary>
        /// LayoutUpdated is raised after layout passes anywhere in the tree, not only for this box,
        /// which is why it is detached once the hook succeeds.
        /// </summary>
        private void OnDriftBoxLayoutUpdated(object? sender, object e) => TryHookDriftInnerTextBox();

        private void TryHookDriftInnerTextBox()
        {
            if (_driftTextHooked) return;
            // Null until the NumberBox template has been applied; in that case the method simply
            // waits for the next Loaded or LayoutUpdated.
            var inner = FindDescendant<TextBox>(GeorgeDriftStopBox);
            if (inner is null) return;
            _driftTextHooked = true;
            GeorgeDriftStopBox.Loaded -= OnDriftBoxLoaded;
            GeorgeDriftStopBox.LayoutUpdated -= OnDriftBoxLayoutUpdated;
            // From now on every keystroke reaches OnDriftTextChanged, in addition to the
            // NumberBox's own ValueChanged when the value is committed.
            inner.TextChanged += OnDriftTextChanged;
        }

        private void OnDriftTextChanged(object sender, TextChangedEventArgs e)
        {
            // Seeding assigns the box's Value, which also changes the inner text; this guard keeps
            // that from writing back or applying.
            if (_populating || _isReadOnly) return;
            if (sender is not TextBox box) return;
            // Parsed in the current culture with grouping allowed. Under a culture with comma
            // grouping and dot decimals, "1,250" gives 1250 and "12.6" gives 13. Empty or partial
            // text such as "-" fails to parse and leaves the setting unchanged.
            if (double.TryParse(box.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var raw))
            {
                // Clamped to the box's XAML Minimum and Maximum, so typing "0" stores 1 and
                // "250000" stores 100000. Math.Round rounds halves to even, so "2.5" stores 2.
                _settings.GeorgeDriftStopPounds = Math.Clamp((int)Math.Round(raw), 1, 100000);
                _applyGeorgeDriftStop();
            }
        }

        /// <summary>Spin-stop NumberBox — same per-keystroke hook as the drift box above.</summary>
        private void OnSpinsBoxLoaded(object sender, RoutedEventArgs e) => TryHookSpinsInnerTextBox();
        private void OnSpinsBoxLayoutUpdated(object? sender, object e) => TryHookSpinsInnerTextBox();

        private void TryHookSpinsInnerTextBox()
        {
            if (_spinsTextHooked) return;
            // The same depth-first search as the drift box, applied to the spin-stop box.
            var inner = FindDescendant<TextBox>(GeorgeSpinStopBox);
            if (inner is null) return;
            _spinsTextHooked = true;
            GeorgeSpinStopBox.Loaded -= OnSpinsBoxLoaded;
            GeorgeSpinStopBox.LayoutUpdated -= OnSpinsBoxLayoutUpdated;
            inner.TextChanged += OnSpinsTextChanged;
        }

        private void OnSpinsTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not TextBox box) return;
            if (double.TryParse(box.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var raw))
            {
                // Range 1 to 1000000, matching the XAML limits: typing "2500000" stores 1000000,
                // and text that does not parse keeps the previous count.
                _settings.GeorgeStopSpins = Math.Clamp((int)Math.Round(raw), 1, 1000000);
                _applyGeorgeSpinStop();
            }
        }

        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Pre-order and depth-first: a child's whole subtree is searched before its later
            // siblings, and root itself is never returned, only its descendants.
            int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;
                var nested = FindDescendant<T>(child);
                if (nested is not null) return nested;
            }
            return null;
        }

        private void SeedFromSettings()
        {
            // Raised here as well, so the method's own assignments are guarded however it is
            // reached; it is cleared only at the very end.
            _populating = true;

            KeepAspectRatioSwitch.IsOn = _settings.KeepAspectRatio;
            CheckUpdatesSwitch.IsOn = _settings.CheckForUpdatesAutomatically;
            AutoFitCanvasOnSaveSwitch.IsOn = _settings.AutoFitCanvasOnSave;
            SaveGameStateSwitch.IsOn = _settings.SaveGameStateOnFinish;

            DefaultSoundOnSwitch.IsOn = _settings.DefaultSoundOn;
            MachineSoundsSwitch.IsOn = _settings.MachineSounds;
            // The ValueChanged that this raises returns early under _populating, so the percentage
            // text is filled in directly on the following line; the other sliders below follow the
            // same pattern.
            MachineSoundVolumeSlider.Value = _settings.MachineSoundVolume;
            // The slider follows the switch; OnMachineSoundsToggled keeps the two in step after
            // seeding.
            MachineSoundVolumeSlider.IsEnabled = _settings.MachineSounds;
            MachineSoundVolumeValue.Text = $"{_settings.MachineSoundVolume}%";

            // Matched by value against the boxed enum items set in the constructor.
            VisualEffectsQualityBox.SelectedItem = _settings.VisualEffectsQuality;
            LampBloomSwitch.IsOn = _settings.LampBloom;
            BloomIntensitySlider.Value = _settings.BloomIntensity;
            BloomIntensityValue.Text = $"{_settings.BloomIntensity}%";
            SegmentGlowSwitch.IsOn = _settings.SegmentGlow;
            SegmentGlowIntensitySlider.Value = _settings.SegmentGlowIntensity;
            SegmentGlowIntensityValue.Text = $"{_settings.SegmentGlowIntensity}%";
            GlassReflectionSwitch.IsOn = _settings.GlassReflection;
            GlassIntensitySlider.Value = _settings.GlassIntensity;
            GlassIntensitySlider.IsEnabled = _settings.GlassReflection;
            GlassIntensityValue.Text = $"{_settings.GlassIntensity}%";
            ReelSettleBounceSwitch.IsOn = _settings.ReelSettleBounce;
            ReelSettleBounceAmountSlider.Value = _settings.ReelSettleBounceAmount;
            ReelSettleBounceAmountSlider.IsEnabled = _settings.ReelSettleBounce;
            ReelSettleBounceAmountValue.Text = $"{_settings.ReelSettleBounceAmount}%";
            ReelStopFirmnessSlider.Value = _settings.ReelStopFirmness;
            ReelStopFirmnessValue.Text = $"{_settings.ReelStopFirmness}%";
            // Reads _settings rather than the combo, so it must come after the quality has been
            // selected above.
            RefreshVisualEffectsEnabled();

            // Index 1 is "Reject wins" in the XAML item order; any other stored string shows "Best
            // strategy". OnGeorgePlayStyleChanged writes back the same two strings.
            GeorgePlayStyleBox.SelectedIndex = _settings.GeorgePlayStyle == "RejectWins" ? 1 : 0;
            StopGeorgeAtDriftSwitch.IsOn = _settings.StopGeorgeAtDrift;
            GeorgeDriftStopBox.Value = _settings.GeorgeDriftStopPounds;
            StopGeorgeAtSpinsSwitch.IsOn = _settings.StopGeorgeAfterSpins;
            GeorgeSpinStopBox.Value = _settings.GeorgeStopSpins;
            GeorgeCollectAtZeroSwitch.IsOn = _settings.GeorgeCollectAtZeroCredit;
            GeorgeYieldToPeerFeatureSwitch.IsOn = _settings.GeorgeYieldToPeerFeature;
            GeorgeKeepsHopperFilledSwitch.IsOn = _settings.GeorgeKeepsHopperFilled;

            OpenRamDumpAfterExportSwitch.IsOn = _settings.OpenRamDumpAfterExport;
            // Hidden on public release builds.
            if (AppVersionInfo.IsPublicRelease) CardRamDump.Visibility = Visibility.Collapsed;
            PlayStatsToggle.IsOn = _settings.Logging.PlayStats;

            EmulateHopperLevelsSwitch.IsOn = _settings.EmulateHopperLevels;

            PacDriveSwitch.IsOn = _settings.PacDrive.Enabled;
            // Builds the mapping rows and normalises the stored slots while _populating is still
            // true, so creating the combos cannot apply anything.
            BuildPacDriveMapping();

            ShowDeveloperToolsSwitch.IsOn = _settings.ShowDeveloperTools;

            RefreshLayoutsFolderText();
            // From here on the handlers write settings and run apply closures.
            _populating = false;
        }

        private void RefreshLayoutsFolderText()
        {
            // Tries the configured path first, then the resolved location, and otherwise shows a
            // fixed placeholder.
            LayoutsFolderText.Text = LayoutsLocation.ReadConfiguredPath()
                ?? LayoutsLocation.Resolve()
                ?? "(default location - set by the installer)";
        }

        private void OnChangeLayoutsFolder(object sender, RoutedEventArgs e)
        {
            // The button sits inside the disabled scroll viewer in read-only mode; this guard also
            // covers the handler itself.
            if (_isReadOnly) return;

            var hwnd = WindowNative.GetWindowHandle(this);
            var initialFolder = LayoutsLocation.Resolve();
            var chosen = Interop.FileDialog.PickFolder(hwnd, initialFolder, "Choose the DORROREN layouts folder");
            // Null when the dialog is cancelled, in which case nothing changes.
            if (chosen is null) return;

            // The text is refreshed only when the write reports success, so a failed write leaves
            // the previous path on screen.
            if (LayoutsLocation.WriteConfiguredPath(chosen))
            {
                RefreshLayoutsFolderText();
            }
        }

        private void OnKeepAspectRatioToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.KeepAspectRatio = toggle.IsOn;
        }

        private void OnCheckForUpdatesToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.CheckForUpdatesAutomatically = toggle.IsOn;
        }

        private void OnSaveGameStateToggled(object sender, RoutedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.SaveGameStateOnFinish = toggle.IsOn;
            _applySaveGameStateOnFinish();
        }

        private void OnAutoFitCanvasOnSaveToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.AutoFitCanvasOnSave = toggle.IsOn;
        }

        private void OnDefaultSoundOnToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.DefaultSoundOn = toggle.IsOn;
        }

        private void OnMachineSoundsToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.MachineSounds = toggle.IsOn;
            // The volume slider is usable only while machine sounds are on, the same rule
            // SeedFromSettings applies.
            MachineSoundVolumeSlider.IsEnabled = toggle.IsOn;
            _applyMachineSounds();
        }

        private void OnMachineVolumeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating) return;
            // The slider's range is 0 to 100 from the XAML; the value is rounded to a whole
            // percent, so 42.6 stores 43 and shows "43%".
            _settings.MachineSoundVolume = (int)Math.Round(e.NewValue);
            MachineSoundVolumeValue.Text = $"{_settings.MachineSoundVolume}%";
            _applyMachineSounds();
        }

        private void OnVisualEffectsQualityChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            // A null selection is ignored and leaves the setting as it was.
            if (VisualEffectsQualityBox.SelectedItem is VisualEffectsQuality quality)
            {
                _settings.VisualEffectsQuality = quality;
                // Refreshed before the apply runs, so the greyed-out state already matches the new
                // quality.
                RefreshVisualEffectsEnabled();
                _applyVisualEffects();
            }
        }

        private void OnLampBloomToggled(object sender, RoutedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.LampBloom = toggle.IsOn;
            _applyVisualEffects();
        }

        private void OnBloomIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            // Same rounding to a whole percent as the volume slider, for example 67.4 stores 67.
            _settings.BloomIntensity = (int)Math.Round(e.NewValue);
            BloomIntensityValue.Text = $"{_settings.BloomIntensity}%";
            _applyVisualEffects();
        }

        private void OnSegmentGlowToggled(object sender, RoutedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.SegmentGlow = toggle.IsOn;
            _applyVisualEffects();
        }

        private void OnSegmentGlowIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            _settings.SegmentGlowIntensity = (int)Math.Round(e.NewValue);
            SegmentGlowIntensityValue.Text = $"{_settings.SegmentGlowIntensity}%";
            _applyVisualEffects();
        }

        /// <summary>Lamp bloom, bloom intensity, segment glow, and segment-glow intensity are greyed
        /// out while visual effects are switched off.</summary>
        private void RefreshVisualEffectsEnabled()
        {
            // Only Off disables the four controls; every other quality enables them all.
            var effectsOn = _settings.VisualEffectsQuality != VisualEffectsQuality.Off;
            LampBloomSwitch.IsEnabled = effectsOn;
            BloomIntensitySlider.IsEnabled = effectsOn;
            SegmentGlowSwitch.IsEnabled = effectsOn;
            SegmentGlowIntensitySlider.IsEnabled = effectsOn;
        }

        private void OnGlassReflectionToggled(object sender, RoutedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.GlassReflection = toggle.IsOn;
            // The strength slider follows the switch, matching the seeding rule.
            GlassIntensitySlider.IsEnabled = toggle.IsOn;
            _applyGlassReflection();
        }

        private void OnGlassIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating) return;
            _settings.GlassIntensity = (int)Math.Round(e.NewValue);
            GlassIntensityValue.Text = $"{_settings.GlassIntensity}%";
            _applyGlassReflection();
        }

        private void OnReelSettleBounceToggled(object sender, RoutedEventArgs e)
        {
            if (_populating || _isReadOnly) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.ReelSettleBounce = toggle.IsOn;
            // The amount slider follows the switch, matching the seeding rule.
            ReelSettleBounceAmountSlider.IsEnabled = toggle.IsOn;
        }

        private void OnReelSettleBounceAmountChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating) return;
            _settings.ReelSettleBounceAmount = (int)Math.Round(e.NewValue);
            ReelSettleBounceAmountValue.Text = $"{_settings.ReelSettleBounceAmount}%";
        }

        private void OnReelStopFirmnessChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_populating) return;
            _settings.ReelStopFirmness = (int)Math.Round(e.NewValue);
            ReelStopFirmnessValue.Text = $"{_settings.ReelStopFirmness}%";
        }

        private void OnStopGeorgeAtDriftToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.StopGeorgeAtDrift = toggle.IsOn;
            // The switch and the limit value share one closure, so it runs after either of them
            // changes.
            _applyGeorgeDriftStop();
        }

        private void OnGeorgeDriftStopValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_populating) return;
            // NumberBox reports NaN when its text is cleared; the stored limit is then kept.
            if (double.IsNaN(args.NewValue)) return;
            // Same rounding and clamp as the per-keystroke path, so both paths store the same
            // value for the same input.
            _settings.GeorgeDriftStopPounds = Math.Clamp((int)Math.Round(args.NewValue), 1, 100000);
            _applyGeorgeDriftStop();
        }

        private void OnGeorgePlayStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_populating) return;
            // Index 1 maps to "RejectWins"; any other index, including -1 for no selection, maps
            // to "BestStrategy".
            _settings.GeorgePlayStyle = GeorgePlayStyleBox.SelectedIndex == 1
                ? "RejectWins"
                : "BestStrategy";
            _applyGeorgePlayStyle();
        }

        private void OnStopGeorgeAtSpinsToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.StopGeorgeAfterSpins = toggle.IsOn;
            _applyGeorgeSpinStop();
        }

        private void OnGeorgeSpinStopValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_populating) return;
            // NaN from a cleared box keeps the stored count.
            if (double.IsNaN(args.NewValue)) return;
            _settings.GeorgeStopSpins = Math.Clamp((int)Math.Round(args.NewValue), 1, 1000000);
            _applyGeorgeSpinStop();
        }

        private void OnGeorgeCollectAtZeroToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.GeorgeCollectAtZeroCredit = toggle.IsOn;
            _applyGeorgeCollectPolicy();
        }

        // "Pause George's other players during a feature".
        private void OnGeorgeYieldToPeerFeatureToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.GeorgeYieldToPeerFeature = toggle.IsOn;
            _applyGeorgeYieldToPeerFeature();
        }

        private void OnGeorgeKeepsHopperFilledToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle) return;
            _settings.GeorgeKeepsHopperFilled = toggle.IsOn;
            _applyGeorgeKeepsHopperFilled();
        }

        private void OnOpenRamDumpAfterExportToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.OpenRamDumpAfterExport = toggle.IsOn;
        }

        private void OnPlayStatsToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch toggle) _settings.Logging.PlayStats = toggle.IsOn;
        }

        private void OnShowDeveloperToolsToggled(object sender, RoutedEventArgs e)
        {
            if (_populating) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.ShowDeveloperTools = toggle.IsOn;
            // Record that the user has made this choice themselves.
            _settings.ShowDeveloperToolsConfigured = true;
            // Runs after both fields are written, so the closure sees the user's choice together
            // with the configured flag.
            _applyDeveloperTools();
        }

        private void OnEmulateHopperLevelsToggled(object sender, RoutedEventArgs e)
        {
            if (_populating) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.EmulateHopperLevels = toggle.IsOn;
            _applyEmulateHopperLevels();
        }

        // =====================================================================
        // PacDrive
        // =====================================================================

        /// <summary>
        /// Builds the 16-row output → lamp mapping inside the PacDrive expander, seeded from the
        /// normalised slots of <see cref="_settings"/>.
        /// </summary>
        private void BuildPacDriveMapping()
        {
            // Every selectable lamp, shared by all 16 rows; each combo carries its output index as
            // its Tag.
            var choices = PacDriveOutput.SelectableLamps
                .Select(id => new LampChoice(id, PacDriveOutput.DisplayName(id)))
                .ToList();
            // The loop below reads current[0] through current[15], so it relies on NormalisedSlots
            // returning at least 16 entries.
            var current = _settings.PacDrive.NormalisedSlots();
            // A new list of the normalised values replaces Slots, so the stored list matches what
            // the rows show and gives OnPacDriveSlotChanged the Count that it checks against.
            _settings.PacDrive.Slots = current.ToList();

            // Clearing first means a rebuild replaces the rows instead of adding 16 more.
            PacDriveMappingPanel.Children.Clear();
            for (var output = 0; output < PacDriveOutput.SlotCount; output++)
            {
                var row = new Grid { ColumnSpacing = 12 };
                // A fixed 74-pixel label column, with the combo filling the rest of the row.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new TextBlock
                {
                    Text = $"Output {output + 1}",
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(label, 0);

                var combo = new ComboBox
                {
                    ItemsSource = choices,
                    DisplayMemberPath = nameof(LampChoice.Label),
                    SelectedValuePath = nameof(LampChoice.Id),
                    SelectedValue = current[output],
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Tag = output,
                };
                combo.SelectionChanged += OnPacDriveSlotChanged;
                Grid.SetColumn(combo, 1);

                row.Children.Add(label);
                row.Children.Add(combo);
                PacDriveMappingPanel.Children.Add(row);
            }
        }

        private void OnPacDriveSlotChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_populating) return;
            // Ignores any sender other than a mapping combo tagged with an int index.
            if (sender is not ComboBox combo || combo.Tag is not int output) return;
            if (combo.SelectedValue is not PacDriveLampId id) return;
            // A bounds check, so an index outside the stored list is never written.
            if (output < 0 || output >= _settings.PacDrive.Slots.Count) return;
            // Only the one slot changes, and the apply closure then sees the whole updated list.
            _settings.PacDrive.Slots[output] = id;
            _applyPacDrive();
        }

        private void OnPacDriveToggled(object sender, RoutedEventArgs e)
        {
            if (_populating) return;
            if (sender is not ToggleSwitch toggle) return;
            _settings.PacDrive.Enabled = toggle.IsOn;
            _applyPacDrive();
        }
    }
}
