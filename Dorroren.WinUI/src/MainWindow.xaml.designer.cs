namespace Dorroren.WinUI {
    using Microsoft.UI.Xaml;
    using WinRT;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector {

        /// <summary>
        /// Connect()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 2:
                this.RootGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 9:
                this.ToolbarRoot = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 10:
                this.BodyRootGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 11:
                this.WelcomeOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 12:
                this.GalleryOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 13:
                this.UpdateBar = target.As<global::Microsoft.UI.Xaml.Controls.InfoBar>();
                break;
            case 14:
                this.FullscreenHint = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 15:
                this.ArcadeCloseButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ArcadeCloseButton).Click += this.OnArcadeCloseClick;
                break;
            case 16:
                this.DesktopMachineMoveGrip = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.UIElement)this.DesktopMachineMoveGrip).PointerPressed += this.OnDesktopMachineMoveGripPressed;
                break;
            case 17:
                this.DesktopMachineExitButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopMachineExitButton).Click += this.OnDesktopMachineExitClick;
                break;
            case 18:
                this.ScratchBadge = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
            case 19:
                this.KeyFocusSink = target.As<global::Microsoft.UI.Xaml.Controls.ContentControl>();
                break;
            case 20:
                this.EngineerDisplayLayer = target.As<global::Microsoft.UI.Xaml.Controls.Canvas>();
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.EngineerDisplayLayer).SizeChanged += this.OnEngineerDisplayLayerSizeChanged;
                break;
            case 21:
                this.EngineerDisplayPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                ((global::Microsoft.UI.Xaml.UIElement)this.EngineerDisplayPanel).ManipulationDelta += this.OnEngineerDisplayManipulationDelta;
                ((global::Microsoft.UI.Xaml.UIElement)this.EngineerDisplayPanel).ManipulationCompleted += this.OnEngineerDisplayManipulationCompleted;
                break;
            case 22:
                this.EngineerDisplayText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 23:
                this.UpdateNowButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UpdateNowButton).Click += this.OnUpdateNowClick;
                break;
            case 24:
                this.StatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 25:
                this.StatusModeText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 26:
                this.StatusRomText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 27:
                this.StatusLayoutText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 28:
                this.StableLight = target.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>();
                break;
            case 29:
                this.StableText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 30:
                this.GalleryFamilies = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 31:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element31 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element31).Click += this.OnGalleryCloseClick;
                }
                break;
            case 32:
                this.WelcomeArcadeRow = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 33:
                this.WelcomeNoRecent = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 34:
                this.WelcomeRecentList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.WelcomeRecentList).ItemClick += this.OnWelcomeRecentItemClick;
                break;
            case 36:
                this.WelcomeClearRecent = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WelcomeClearRecent).Click += this.OnWelcomeClearRecentClick;
                break;
            case 37:
                this.WelcomeRelaunchArcade = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WelcomeRelaunchArcade).Click += this.OnWelcomeRelaunchArcadeClick;
                break;
            case 38:
                this.WelcomeCloseArcade = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WelcomeCloseArcade).Click += this.OnWelcomeCloseArcadeClick;
                break;
            case 39:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element39 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element39).Click += this.OnWelcomeNewClick;
                }
                break;
            case 40:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element40 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element40).Click += this.OnWelcomeOpenClick;
                }
                break;
            case 41:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element41 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element41).Click += this.OnWelcomeArcadeClick;
                }
                break;
            case 42:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element42 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element42).Click += this.OnWelcomeGalleryClick;
                }
                break;
            case 43:
                this.LeftDockPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
            case 44:
                this.LeftDockSplitter = target.As<global::Dorroren.WinUI.Controls.SplitterStrip>();
                break;
            case 45:
                this.BodyView = target.As<global::Dorroren.WinUI.Controls.CabinetView>();
                break;
            case 46:
                this.RightDockSplitter = target.As<global::Dorroren.WinUI.Controls.SplitterStrip>();
                break;
            case 47:
                this.RightDockPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
            case 48:
                this.StatsPanel = target.As<global::Dorroren.WinUI.Controls.DiagnosticsPanel>();
                break;
            case 49:
                this.LampMatrixPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
            case 50:
                this.LampBanks = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                break;
            case 51:
                this.PropertyHost = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 52:
                this.LearnPanel = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 53:
                this.LearnHint = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 54:
                this.LearnTogglesHost = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 55:
                this.LayersList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                break;
            case 57:
                {
                    this.GridSnapCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.GridSnapCheck).Checked += this.OnGridSnapToggled;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.GridSnapCheck).Unchecked += this.OnGridSnapToggled;
                }
                break;
            case 58:
                {
                    this.MaintainAspectCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.MaintainAspectCheck).Checked += this.OnMaintainAspectToggled;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.MaintainAspectCheck).Unchecked += this.OnMaintainAspectToggled;
                }
                break;
            case 59:
                this.ToolboxItems = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                break;
            case 60:
                this.LeftGroup = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 61:
                this.RightCommandStrip = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 62:
                this.SkinSelector = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SkinSelector).SelectionChanged += this.OnSkinSelectorChanged;
                break;
            case 63:
                {
                    this.StatsPanelToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.StatsPanelToggle).Click += this.OnStatsPanelToggled;
                }
                break;
            case 64:
                {
                    global::Microsoft.UI.Xaml.Controls.AppBarButton element64 = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element64).Click += this.OnMenuSettings;
                }
                break;
            case 65:
                {
                    this.HideToolbarButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HideToolbarButton).Click += this.OnHideToolbarClick;
                }
                break;
            case 66:
                this.LeftCommandStrip = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
            case 67:
                this.OverflowButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                break;
            case 68:
                this.OverflowPanel = target.As<WrapPanel>();
                break;
            case 69:
                {
                    this.NewButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NewButton).Click += this.OnMenuFileNew;
                }
                break;
            case 70:
                {
                    this.OpenButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenButton).Click += this.OnMenuFileOpen;
                }
                break;
            case 71:
                {
                    this.SaveButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SaveButton).Click += this.OnMenuFileSave;
                }
                break;
            case 72:
                {
                    this.EditModeToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EditModeToggle).Click += this.OnEditModeToggled;
                }
                break;
            case 73:
                {
                    this.PauseToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PauseToggle).Click += this.OnPauseToggled;
                }
                break;
            case 74:
                {
                    this.RevertButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RevertButton).Click += this.OnRevertClick;
                }
                break;
            case 75:
                {
                    this.GuideSnapToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GuideSnapToggle).Click += this.OnGuideSnapToggled;
                }
                break;
            case 76:
                {
                    this.LearnLampBitsToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LearnLampBitsToggle).Click += this.OnLearnLampBitsToggled;
                }
                break;
            case 77:
                this.ZoomDropDown = target.As<global::Microsoft.UI.Xaml.Controls.DropDownButton>();
                break;
            case 78:
                {
                    this.ResetButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetButton).Click += this.OnResetClick;
                }
                break;
            case 79:
                {
                    this.ClearRamButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearRamButton).Click += this.OnClearRamClick;
                }
                break;
            case 80:
                {
                    this.TurboToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TurboToggle).Click += this.OnTurboToggled;
                }
                break;
            case 81:
                {
                    this.PlayPauseToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlayPauseToggle).Click += this.OnPlayPauseToggled;
                }
                break;
            case 82:
                {
                    this.GeorgeToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GeorgeToggle).Click += this.OnGeorgeToggled;
                }
                break;
            case 83:
                {
                    this.SoundToggleButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SoundToggleButton).Click += this.OnSoundToggleClicked;
                }
                break;
            case 84:
                {
                    this.ZoomSlider = target.As<global::Microsoft.UI.Xaml.Controls.Slider>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ZoomSlider).ValueChanged += this.OnZoomSliderChanged;
                }
                break;
            case 85:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element85 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element85).Click += this.OnZoomResetClick;
                }
                break;
            case 86:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element86 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element86).Click += this.OnZoomOutClick;
                }
                break;
            case 87:
                this.ZoomNumberBox = target.As<global::Microsoft.UI.Xaml.Controls.NumberBox>();
                this.ZoomNumberBox.ValueChanged += this.OnZoomNumberChanged;
                break;
            case 88:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element88 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element88).Click += this.OnZoomInClick;
                }
                break;
            case 89:
                this.TitleBarRightSpacer = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                break;
            case 90:
                this.TitleBarDragRegion = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
            case 91:
                this.TitleBarGlyph = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 92:
                this.MainMenuBar = target.As<global::Microsoft.UI.Xaml.Controls.MenuBar>();
                break;
            case 93:
                this.TitleBarText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 94:
                this.MenuEdit = target.As<global::Microsoft.UI.Xaml.Controls.MenuBarItem>();
                break;
            case 95:
                this.MenuArrange = target.As<global::Microsoft.UI.Xaml.Controls.MenuBarItem>();
                break;
            case 96:
                this.MenuClub = target.As<global::Microsoft.UI.Xaml.Controls.MenuBarItem>();
                break;
            case 97:
                this.MenuDeveloper = target.As<global::Microsoft.UI.Xaml.Controls.MenuBarItem>();
                break;
            case 98:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element98 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element98.Click += this.OnMenuHelpDocumentation;
                }
                break;
            case 99:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element99 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element99.Click += this.OnMenuHelpShortcuts;
                }
                break;
            case 100:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element100 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element100.Click += this.OnMenuHelpCheckUpdates;
                }
                break;
            case 101:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element101 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element101.Click += this.OnMenuHelpAbout;
                }
                break;
            case 102:
                {
                    this.MenuTurbo = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuTurbo).Click += this.OnMenuDevTurbo;
                }
                break;
            case 103:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element103 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element103.Click += this.OnMenuDevSoak;
                }
                break;
            case 104:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element104 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element104.Click += this.OnMenuDevDipVerify;
                }
                break;
            case 105:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element105 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element105.Click += this.OnMenuDevCliCommands;
                }
                break;
            case 106:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element106 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element106.Click += this.OnMenuDevRomProfileEditor;
                }
                break;
            case 107:
                {
                    this.MenuDevLogging = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDevLogging.Click += this.OnMenuDevLogging;
                }
                break;
            case 108:
                {
                    this.MenuDevDumpRam = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDevDumpRam.Click += this.OnMenuDevDumpRam;
                }
                break;
            case 109:
                {
                    this.MenuLampMatrix = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuLampMatrix).Click += this.OnMenuViewLampMatrix;
                }
                break;
            case 110:
                {
                    this.MenuLearnLampBits = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuLearnLampBits).Click += this.OnMenuLearnLampBits;
                }
                break;
            case 111:
                {
                    this.MenuSimulateLowCash = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuSimulateLowCash).Click += this.OnMenuDevSimulateLowCash;
                }
                break;
            case 112:
                {
                    this.MenuEngineerDisplay = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuEngineerDisplay).Click += this.OnMenuDevEngineerDisplay;
                }
                break;
            case 113:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element113 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element113.Click += this.OnMenuDevFactoryResetAll;
                }
                break;
            case 114:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element114 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element114.Click += this.OnMenuClubAddStation;
                }
                break;
            case 115:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element115 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element115.Click += this.OnMenuClubRemoveStation;
                }
                break;
            case 116:
                this.MenuCabinetStyle = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 117:
                this.MenuManageCabinetStyles = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 118:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element118 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element118.Click += this.OnMenuCabinetDipSwitches;
                }
                break;
            case 119:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element119 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element119.Click += this.OnMenuCabinetDoorsKeys;
                }
                break;
            case 120:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element120 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element120.Click += this.OnMenuCabinetKeyMapping;
                }
                break;
            case 121:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element121 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element121.Click += this.OnMenuCabinetAddSoundRom;
                }
                break;
            case 122:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element122 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element122.Click += this.OnMenuCabinetMachineInfo;
                }
                break;
            case 123:
                {
                    this.MenuDuplicateSkin = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDuplicateSkin.Click += this.OnMenuDuplicateSkin;
                }
                break;
            case 124:
                {
                    this.MenuRenameSkin = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuRenameSkin.Click += this.OnMenuRenameSkin;
                }
                break;
            case 125:
                {
                    this.MenuImportSkin = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuImportSkin.Click += this.OnMenuImportSkin;
                }
                break;
            case 126:
                {
                    this.MenuAddPhotoSkin = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAddPhotoSkin.Click += this.OnMenuDevAddPhotoSkin;
                }
                break;
            case 127:
                {
                    this.MenuAddPhotoSkinFromImage = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAddPhotoSkinFromImage.Click += this.OnMenuDevAddPhotoSkinFromImage;
                }
                break;
            case 128:
                {
                    this.MenuAddLampFromSprites = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAddLampFromSprites.Click += this.OnMenuDevAddLampFromSprites;
                }
                break;
            case 129:
                {
                    this.MenuAddButtonFromSprites = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAddButtonFromSprites.Click += this.OnMenuDevAddButtonFromSprites;
                }
                break;
            case 130:
                {
                    this.MenuPause = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuPause).Click += this.OnMenuMachinePause;
                }
                break;
            case 131:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element131 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element131.Click += this.OnMenuMachineReset;
                }
                break;
            case 132:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element132 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element132.Click += this.OnMenuMachineClearRam;
                }
                break;
            case 133:
                {
                    this.MenuGeorge = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuGeorge).Click += this.OnMenuMachineGeorge;
                }
                break;
            case 134:
                {
                    this.MenuSound = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuSound).Click += this.OnMenuMachineSound;
                }
                break;
            case 135:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element135 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element135.Click += this.OnMenuMachineSnapshots;
                }
                break;
            case 136:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element136 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element136.Click += this.OnMenuMachineRewind;
                }
                break;
            case 137:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element137 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element137.Click += this.OnMenuMachineShowSaveFile;
                }
                break;
            case 138:
                {
                    this.MenuPlayEdit = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuPlayEdit).Click += this.OnMenuViewPlayEdit;
                }
                break;
            case 139:
                {
                    this.MenuShowToolbar = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuShowToolbar).Click += this.OnMenuViewShowToolbar;
                }
                break;
            case 140:
                {
                    this.MenuStatsPanel = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuStatsPanel).Click += this.OnMenuViewStatsPanel;
                }
                break;
            case 141:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element141 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element141.Click += this.OnMenuViewPunters;
                }
                break;
            case 142:
                this.MenuZoom = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 143:
                {
                    this.MenuFullscreen = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuFullscreen).Click += this.OnMenuViewFullscreen;
                }
                break;
            case 144:
                {
                    this.MenuAlwaysOnTop = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuAlwaysOnTop).Click += this.OnMenuViewAlwaysOnTop;
                }
                break;
            case 145:
                {
                    this.MenuDesktopMachine = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuDesktopMachine).Click += this.OnMenuViewDesktopMachine;
                }
                break;
            case 146:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element146 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element146.Click += this.OnMenuZoomLevel;
                }
                break;
            case 147:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element147 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element147.Click += this.OnMenuZoomLevel;
                }
                break;
            case 148:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element148 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element148.Click += this.OnMenuZoomLevel;
                }
                break;
            case 149:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element149 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element149.Click += this.OnMenuZoomLevel;
                }
                break;
            case 150:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element150 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element150.Click += this.OnMenuZoomLevel;
                }
                break;
            case 151:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element151 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element151.Click += this.OnMenuZoomLevel;
                }
                break;
            case 152:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element152 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element152.Click += this.OnMenuZoomReset;
                }
                break;
            case 153:
                {
                    this.MenuBringToFront = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuBringToFront.Click += this.OnMenuArrangeBringToFront;
                }
                break;
            case 154:
                {
                    this.MenuSendToBack = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuSendToBack.Click += this.OnMenuArrangeSendToBack;
                }
                break;
            case 155:
                this.MenuAlign = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 156:
                this.MenuDistribute = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 157:
                {
                    this.MenuDistributeHorizontally = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDistributeHorizontally.Click += this.OnMenuArrangeDistributeHorizontally;
                }
                break;
            case 158:
                {
                    this.MenuDistributeVertically = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDistributeVertically.Click += this.OnMenuArrangeDistributeVertically;
                }
                break;
            case 159:
                {
                    this.MenuAlignLeft = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignLeft.Click += this.OnMenuArrangeAlignLeft;
                }
                break;
            case 160:
                {
                    this.MenuAlignCentre = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignCentre.Click += this.OnMenuArrangeAlignCentre;
                }
                break;
            case 161:
                {
                    this.MenuAlignRight = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignRight.Click += this.OnMenuArrangeAlignRight;
                }
                break;
            case 162:
                {
                    this.MenuAlignTop = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignTop.Click += this.OnMenuArrangeAlignTop;
                }
                break;
            case 163:
                {
                    this.MenuAlignMiddle = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignMiddle.Click += this.OnMenuArrangeAlignMiddle;
                }
                break;
            case 164:
                {
                    this.MenuAlignBottom = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuAlignBottom.Click += this.OnMenuArrangeAlignBottom;
                }
                break;
            case 165:
                {
                    this.MenuUndo = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuUndo.Click += this.OnMenuEditUndo;
                }
                break;
            case 166:
                {
                    this.MenuRedo = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuRedo.Click += this.OnMenuEditRedo;
                }
                break;
            case 167:
                {
                    this.MenuCut = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuCut.Click += this.OnMenuEditCut;
                }
                break;
            case 168:
                {
                    this.MenuCopy = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuCopy.Click += this.OnMenuEditCopy;
                }
                break;
            case 169:
                {
                    this.MenuPaste = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuPaste.Click += this.OnMenuEditPaste;
                }
                break;
            case 170:
                {
                    this.MenuDuplicate = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDuplicate.Click += this.OnMenuEditDuplicate;
                }
                break;
            case 171:
                {
                    this.MenuDelete = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuDelete.Click += this.OnMenuEditDelete;
                }
                break;
            case 172:
                {
                    this.MenuSelectAll = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuSelectAll.Click += this.OnMenuEditSelectAll;
                }
                break;
            case 173:
                {
                    this.MenuCopyFormat = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuCopyFormat.Click += this.OnMenuEditCopyFormat;
                }
                break;
            case 174:
                {
                    this.MenuPasteFormat = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuPasteFormat.Click += this.OnMenuEditPasteFormat;
                }
                break;
            case 175:
                {
                    this.MenuLock = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuLock.Click += this.OnMenuEditLock;
                }
                break;
            case 176:
                {
                    this.MenuGroup = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuGroup.Click += this.OnMenuEditGroup;
                }
                break;
            case 177:
                {
                    this.MenuUngroup = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    this.MenuUngroup.Click += this.OnMenuEditUngroup;
                }
                break;
            case 178:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element178 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element178.Click += this.OnMenuFileNew;
                }
                break;
            case 179:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element179 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element179.Click += this.OnMenuFileNewFromRom;
                }
                break;
            case 180:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element180 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element180.Click += this.OnMenuFileNewClub;
                }
                break;
            case 181:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element181 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element181.Click += this.OnMenuFileOpen;
                }
                break;
            case 182:
                this.MenuOpenRecent = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
                break;
            case 183:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element183 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element183.Click += this.OnMenuBrowseMachines;
                }
                break;
            case 184:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element184 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element184.Click += this.OnMenuFileSave;
                }
                break;
            case 185:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element185 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element185.Click += this.OnMenuFileSaveAs;
                }
                break;
            case 186:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element186 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element186.Click += this.OnMenuFileCloseLayout;
                }
                break;
            case 187:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element187 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element187.Click += this.OnMenuSettings;
                }
                break;
            case 188:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element188 = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>();
                    element188.Click += this.OnMenuFileExit;
                }
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }
    }
}
