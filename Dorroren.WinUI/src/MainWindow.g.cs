#pragma warning disable CS0169, IL2026, CA1446, CA1001, IL3050, CA1052
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Dorroren.Layout;
using Windows.UI;
namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private byte[]? _startupGameRom;
        private byte[]? _startupSoundRom;
        private byte[]? _startupGamePageBRom;
        private string _startupBatteryPath = string.Empty;
        private RomProfile? _startupProfile;
        private byte? _startupDipSwitches;

        private LayoutDocument LoadBundleDocument(string bundlePath)
        {
            this._currentFilePath = bundlePath;
            LayoutBundle bundle = LayoutBundleReader.ReadFile(bundlePath);
            this._isMultiNodeMaster = bundle.IsMultiNode;
            this._active.IsMasterBox = this._isMultiNodeMaster;
            if (bundle.IsMultiNode)
            {
                this._multiNodeBundlePath = bundlePath;
                this._masterCanvasAspect = CanvasAspect(bundle.Manifest);
                this._slaveStationAspects = Enumerable.ToList(Enumerable.Select(bundle.Nodes, (LayoutBundle n) => CanvasAspect(n.Manifest)));
                this._oneWindowClub = true;
                this._clubStationBundles = bundle.Nodes;
            }
            this._startupGameRom = bundle.GameRom();
            this._startupProfile = ((this._startupGameRom != null) ? BundleProfileLoader.LoadValidated(this._startupGameRom, bundle.ProfileJson) : null);
            this._startupSoundRom = bundle.SoundRom();
            this._startupGamePageBRom = bundle.GamePageBRom();
            this._startupBatteryPath = (bundle.Manifest.UsesDefaultBatteryFile ? DorrorenStorage.BatteryPath("battery.nvram") : DorrorenStorage.BatteryPath("battery-" + bundle.Manifest.Id + ".nvram"));
            this._startupDipSwitches = bundle.Manifest.DipSwitches;
            HardwareCatalogue catalogue = ResolveCatalogue(this._startupProfile);
            string cacheDirectory = Path.Combine(DorrorenStorage.DataDirectory, "layout-cache", bundle.Manifest.Id);
            return LayoutDocument.Load(bundle, catalogue, cacheDirectory);
        }
        // Deferred to RootGrid.Loaded: a XamlRoot must exist before the error dialog can be shown.
        internal void RegisterStartupLoadErrorCheck()
        {
            this.RootGrid.Loaded += this.OnRootGridLoadedForStartupError;
        }
        private async void OnRootGridLoadedForStartupError(object sender, RoutedEventArgs e)
        {
            this.RootGrid.Loaded -= this.OnRootGridLoadedForStartupError;
            string error = this._startupLoadError;
            if (error == null)
            {
                return;
            }
            await ShowErrorDialogAsync("Could not open layout", error);
        }
        private LayoutDocument LoadInertSeedDocument()
        {
            string shippedProfileJson = FindAnyShippedProfileJson();
            RomProfile profile = ((shippedProfileJson != null) ? RomProfileJson.Deserialize(shippedProfileJson) : null);
            if (profile == null)
            {
                throw new FileNotFoundException("No layouts are installed. Drop a .dorroren layout bundle into the Layouts folder beside DORROREN, then restart.");
            }
            byte[] stubRom = new byte[profile.RomSizeBytes];
            stubRom[0] = (byte)195;
            stubRom[1] = (byte)0;
            stubRom[2] = (byte)0;
            this._startupGameRom = stubRom;
            this._startupProfile = profile;
            this._startupSoundRom = null;
            this._startupGamePageBRom = null;
            this._startupDipSwitches = null;
            this._startupBatteryPath = DorrorenStorage.BatteryPath("battery-inert.nvram");
            this._currentFilePath = null;
            LayoutManifest manifest = new LayoutManifest
            {
                Id = "inert",
                Name = "DORROREN"
            };
            HardwareCatalogue catalogue = ResolveCatalogue(profile);
            string cacheDirectory = Path.Combine(DorrorenStorage.DataDirectory, "layout-cache", "inert");
            return LayoutDocument.Load(new LayoutBundle(manifest, null, null, null), catalogue, cacheDirectory);
        }
        private static string FindAnyShippedProfileJson()
        {
            string layouts = LayoutsFolder();
            if (layouts == null) {
                return null;
            }
            string profiles = Path.Combine(layouts, "profiles");
            if (!Directory.Exists(profiles)) {
                return null;
            }
            string first = Enumerable.FirstOrDefault(Directory.EnumerateFiles(profiles, "*.profile.json"));
            if (first == null) {
                return null;
            }
            return File.ReadAllText(first);
        }
        /// <summary>
        /// A .dorroren handed to the engine on the command line.
        /// </summary>
        internal static string StartupBundlePath()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (!arg.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (File.Exists(arg)) {
                    return arg;
                }
                string named = ResolveLayoutFilename(arg);
                if (named != null) {
                    return named;
                }
            }
            return null;
        }
        /// <summary>
        /// The .dorroren in the Layouts folder a file name picks out, or null.
        /// </summary>
        private static string ResolveLayoutFilename(string arg)
        {
            string folder = LayoutsFolder();
            if (folder == null) {
                return null;
            }
            string name = Path.GetFileName(arg);
            string exact = Path.Combine(folder, name);
            if (File.Exists(exact)) {
                return exact;
            }
            string wanted = NormaliseLayoutName(name);
            if (wanted.Length == 0) {
                return null;
            }
            foreach (string file in Directory.EnumerateFiles(folder, "*.dorroren")) {
                if (NormaliseLayoutName(Path.GetFileName(file)) == wanted) {
                    return file;
                }
            }
            return null;
        }
        private static string NormaliseLayoutName(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsAsciiLetterOrDigit(c)) {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// The width:height shape of a layout's canvas, or 0 when the manifest doesn't state one.
        /// </summary>
        private static double CanvasAspect(LayoutManifest manifest)
        {
            if (manifest.CanvasWidth > 0.0 && manifest.CanvasHeight > 0.0) {
                return manifest.CanvasWidth / manifest.CanvasHeight;
            }
            return 0.0;
        }
        /// <summary>
        /// The first .dorroren in the Layouts folder, or null.
        /// </summary>
        private static string FindStartupEngineBundle()
        {
            string gamesFolder = LayoutsFolder();
            if (gamesFolder == null) {
                return null;
            }
            return Enumerable.FirstOrDefault(Directory.GetFiles(gamesFolder, "*.dorroren"));
        }
        private static string LayoutsFolder()
        {
            return LayoutsLocation.Resolve();
        }
        private void BuildCabinetFrom(LayoutManifest manifest, bool wireWindowChrome = true)
        {
            manifest = manifest with
            {
                Elements = PhotoAnchorGeometry.DeriveBoxes(manifest.Elements, ((string path) => this._document.PixelSize(path)))
            };
            ResourceDictionary res = global::Microsoft.UI.Xaml.Application.Current.Resources;
            this._borderLitBrush = (Brush)res["LampBorderLit"];
            this._borderDimBrush = (Brush)res["LampBorderDim"];
            this.CabinetCanvas.Width = manifest.CanvasWidth;
            this.CabinetCanvas.Height = manifest.CanvasHeight;
            this.EditOverlay.Width = manifest.CanvasWidth;
            this.EditOverlay.Height = manifest.CanvasHeight;
            this._spriteAssetScale = this._document.AssetScale(manifest);
            this.GlowOverlay.Width = manifest.CanvasWidth;
            this.GlowOverlay.Height = manifest.CanvasHeight;
            this.ActiveView.SetCanvasBackground(HexColor.Brush(manifest.BackgroundColour, Color.FromArgb(255, 21, 17, 11)));
            this.ComputeWinPlanLayout();
            foreach (LayoutElement element in manifest.Elements)
            {
                this.BuildElement(element);
            }
            this.AddGlassOverlay(manifest);
            double? credits = OsrFeatureOverlay.Add(this.CabinetCanvas, this._updatersById, this._host, manifest);
            this.ActiveView.FitToContentBounds(manifest, credits);
            if (wireWindowChrome) {
                this.StatsPanel.Symbols = this._host.Symbols;
                if (this._isMultiNodeMaster) {
                    this.StatsPanel.ShowConnectionOnly();
                }
                else {
                    this.StatsPanel.ShowStandardContent();
                }
                this.UpdateStatsPanelVisibility();
            }
            this._reelInertia.ConfigureForSymbolPitch(this._host.ReelBands.StepsPerSymbol, this._host.ReelMultiStepDecode || this._host.ReelCrispLanding);
            this.ApplyViewModeVisibility();
            if (!wireWindowChrome) {
                return;
            }
            this.ConfigurePlayResizeGrip();
            this.RefreshLayoutKeyBindings();
            this.FocusKeySink();
        }
        private void ResetCabinet()
        {
            foreach (EditorElement editorElement in this._editorElements) {
                editorElement.PropertyChanged -= new global::System.ComponentModel.PropertyChangedEventHandler(this.OnEditorElementChanged);
            }
            this._editorElements.Clear();
            this._controlById.Clear();
            this._adornerById.Clear();
            this._selected.Clear();
            this.ClearGroups();
            this._updatersById.Clear();
            this._reelViewById.Clear();
            this.ReleaseHeldButtonKeys();
            this._buttonKeyMap.Clear();
            this._coinKeyMap.Clear();
            this._cabinetEffects.DetachAll();
            this._winPlanPanel = null;
            this._lastLinkedStationNumbers = Array.Empty<int>();
            this._lastDipForWinPlan = null;
            this._glassOverlay = null;
            this._glassGlossBrush = null;
            this.CabinetCanvas.Children.Clear();
            this.GlowOverlay.Children.Clear();
            this.EditOverlay.Children.Clear();
            this.ResetGuideLines();
            foreach (CursorHandle handle in this._handles.Values)
            {
                (handle.Parent as global::Microsoft.UI.Xaml.Controls.Canvas)?.Children.Remove(handle);
                handle.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.EditOverlay.Children.Add(handle);
            }
            this.ResetPlayResizeOverlay();
            foreach (KeyboardAccelerator accelerator in this._layoutAccelerators)
            {
                this.RootGrid.KeyboardAccelerators.Remove(accelerator);
            }
            this._layoutAccelerators.Clear();
            this._fallbackKeyChords.Clear();
        }
        private FrameworkElement CreateControl(LayoutElement element)
        {
            global::Microsoft.UI.Xaml.FrameworkElement frameworkElement;
            if (!(element is BackgroundElement))
            {
                StaticImageElement staticImageElement = element as StaticImageElement;
                if (staticImageElement == null)
                {
                    TextLabelElement textLabelElement = element as TextLabelElement;
                    if (textLabelElement == null)
                    {
                        PriceOfPlayElement priceOfPlayElement = element as PriceOfPlayElement;
                        if (priceOfPlayElement == null)
                        {
                            ReelElement reel = element as ReelElement;
                            if (reel == null)
                            {
                                ButtonElement buttonElement = element as ButtonElement;
                                if (buttonElement == null)
                                {
                                    SegmentDisplayElement segmentDisplayElement = element as SegmentDisplayElement;
                                    if (segmentDisplayElement == null)
                                    {
                                        LampElement lampElement = element as LampElement;
                                        if (lampElement == null)
                                        {
                                            HopperIndicatorElement hopperIndicatorElement = element as HopperIndicatorElement;
                                            if (hopperIndicatorElement == null)
                                            {
                                                PayoutChuteElement payoutChuteElement = element as PayoutChuteElement;
                                                if (payoutChuteElement == null)
                                                {
                                                    StatsPanelElement statsPanelElement = element as StatsPanelElement;
                                                    if (statsPanelElement == null)
                                                    {
                                                        // A glass overlay gets an empty box to select and move; AddGlassOverlay draws the glass.
                                                        frameworkElement = element is GlassOverlayElement ? new Border() : null;
                                                    }
                                                    else
                                                    {
                                                        frameworkElement = this.BuildStatsPanel(statsPanelElement);
                                                    }
                                                }
                                                else
                                                {
                                                    frameworkElement = this.BuildPayoutChute(payoutChuteElement);
                                                }
                                            }
                                            else
                                            {
                                                frameworkElement = this.BuildHopper(hopperIndicatorElement);
                                            }
                                        }
                                        else
                                        {
                                            frameworkElement = this.BuildLamp(lampElement);
                                        }
                                    }
                                    else
                                    {
                                        frameworkElement = this.BuildSegmentDisplay(segmentDisplayElement);
                                    }
                                }
                                else
                                {
                                    frameworkElement = this.BuildButton(buttonElement);
                                }
                            }
                            else
                            {
                                frameworkElement = this.BuildReel(reel);
                            }
                        }
                        else
                        {
                            frameworkElement = this.BuildPriceOfPlay(priceOfPlayElement);
                        }
                    }
                    else
                    {
                        frameworkElement = this.BuildLabel(textLabelElement);
                    }
                }
                else
                {
                    frameworkElement = this.BuildImage(staticImageElement.Image, staticImageElement.Fit);
                }
            }
            else
            {
                BackgroundElement backgroundElement = (BackgroundElement)element;
                frameworkElement = this.BuildImage(backgroundElement.Image, backgroundElement.Fit);
            }
            return frameworkElement;
        }
        private EditorElement BuildElement(LayoutElement element)
        {
            this._pendingUpdaters = new List<Action<CabinetSnapshot>>();
            this._pendingReelView = null;
            FrameworkElement frameworkElement = this.CreateControl(element);
            if (frameworkElement == null)
            {
                this._pendingUpdaters = null;
                return null;
            }
            this.Place(frameworkElement, element);
            StatsPanelElement statsPanelElement = element as StatsPanelElement;
            if (statsPanelElement != null && statsPanelElement.Kind == StatsPanelKind.WinPlan)
            {
                this.ApplyWinPlanGeometry(frameworkElement);
            }
            return this.RegisterEditable(element, frameworkElement);
        }
        /// <summary>
        /// Reconstruit le contrôle d'un élément déjà présent.
        /// </summary>
        private void RebuildElementControl(EditorElement vm)
        {
            LayoutElement rec = vm.ToRecord();
            int index = -1;
            FrameworkElement existing;
            if (this._controlById.TryGetValue(vm.Id, out existing))
            {
                this._cabinetEffects.DetachForRoot(existing);
                index = this.CabinetCanvas.Children.IndexOf(existing);
                this.CabinetCanvas.Children.Remove(existing);
            }
            this._controlById.Remove(vm.Id);
            this._updatersById.Remove(vm.Id);
            this._reelViewById.Remove(vm.Id);
            this._pendingUpdaters = new List<Action<CabinetSnapshot>>();
            this._pendingReelView = null;
            FrameworkElement frameworkElement = this.CreateControl(rec);
            if (frameworkElement != null) {
                frameworkElement.Width = rec.Width;
                frameworkElement.Height = rec.Height;
                frameworkElement.IsHitTestVisible = (rec is ButtonElement || rec is ReelElement || rec is PayoutChuteElement);
                StatsPanelElement sp = rec as StatsPanelElement;
                if (sp != null && sp.Kind == StatsPanelKind.WinPlan) {
                    this.ApplyWinPlanGeometry(frameworkElement);
                }
                Canvas.SetLeft(frameworkElement, rec.X);
                Canvas.SetTop(frameworkElement, rec.Y);
                if (index >= 0 && index < (this.CabinetCanvas.Children.Count)) {
                    this.CabinetCanvas.Children.Insert(index, frameworkElement);
                }
                else {
                    this.CabinetCanvas.Children.Add(frameworkElement);
                }
                this._controlById[vm.Id] = frameworkElement;
                this._updatersById[vm.Id] = this._pendingUpdaters;
                ReelElement reel = rec as ReelElement;
                if (reel != null && this._pendingReelView != null) {
                    this._reelViewById[vm.Id] = (this._pendingReelView, reel.ReelIndex);
                }
            }
            this._pendingUpdaters = null;
            this._pendingReelView = null;
        }
        /// <summary>
        /// Re-applies the Win Plan panel's size for the current mode, without a full rebuild.
        /// </summary>
        private void ApplyWinPlanHeightForMode()
        {
            foreach (EditorElement element in this._editorElements) {
                StatsPanelElement sp = element.Source as StatsPanelElement;
                FrameworkElement view;
                if (sp != null && sp.Kind == StatsPanelKind.WinPlan && this._controlById.TryGetValue(element.Id, out view)) {
                    view.Width = element.Width;
                    view.Height = ((!this._editMode && this._winPlanArrangement == WinPlanArrangement.Stack) ? double.NaN : element.Height);
                }
            }
        }
        private void ApplyWinPlanGeometry(FrameworkElement view)
        {
            if (!this._editMode && this._winPlanArrangement == WinPlanArrangement.Stack) {
                view.Height = double.NaN;
            }
        }
        private void ComputeWinPlanLayout()
        {
            if (this._active.IsMasterBox)
            {
                this._winPlanArrangement = WinPlanArrangement.Stack;
                return;
            }
            if (this._host.IsOxoCommunityStation || this._host.IsOxoPatternGame)
            {
                this._winPlanArrangement = WinPlanArrangement.Pyramid;
                return;
            }
            int count = Enumerable.Count(this._host.Symbols.DefinedSymbols, new Func<ReelSymbol, bool>(this._host.Symbols.IsWinning));
            if (count != 3)
            {
                if (count == 4)
                {
                    this._winPlanArrangement = WinPlanArrangement.Grid;
                    return;
                }
                this._winPlanArrangement = WinPlanArrangement.Stack;
                return;
            }
            this._winPlanArrangement = WinPlanArrangement.Pyramid;
        }
        private void ApplyViewModeVisibility()
        {
            foreach (EditorElement element in this._editorElements) {
                if (element.HideInViewMode) {
                    this.ApplyHiddenElementVisibility(element);
                }
            }
        }
        private void ApplyHiddenElementVisibility(EditorElement vm)
        {
            if (!this._controlById.TryGetValue(vm.Id, out var view)) {
                return;
            }
            if (this._editMode) {
                view.Opacity = HiddenInPlayOpacity;
                view.Visibility = (vm.IsVisible ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed);
            }
            else
            {
                view.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }
        private void Place(FrameworkElement view, LayoutElement element)
        {
            view.Width = element.Width;
            view.Height = element.Height;
            view.IsHitTestVisible = (element is ButtonElement || element is ReelElement || element is PayoutChuteElement);
            Canvas.SetLeft(view, element.X);
            Canvas.SetTop(view, element.Y);
            this.CabinetCanvas.Children.Add(view);
        }
        /// <summary>
        /// Inserts the glass reflection overlay when the setting is on.
        /// </summary>
        private void AddGlassOverlay(LayoutManifest manifest)
        {
            int gen = ++(this._glassGen);
            RemoveGlassOverlay();
            if (!this._settings.GlassReflection) {
                return;
            }
            GlassOverlayElement overlay = Enumerable.FirstOrDefault(Enumerable.OfType<GlassOverlayElement>(manifest.Elements));
            double intensity = this._settings.GlassIntensity / 100.0 * (overlay?.Opacity ?? 1.0);
            string overlaySprite = overlay?.Image;
            if (overlaySprite != null)
            {
                // An authored reflection ships its own sprite, so it is drawn as it was authored — it must not be second-guessed by the cabinet's photo
                this.InsertGlassOverlay(GlassOverlayBuilder.BuildImageOverlay(this._document.Image(overlaySprite), manifest.CanvasWidth, manifest.CanvasHeight, overlay.Opacity));
                return;
            }
            BackgroundElement photo = GlassOverlayBuilder.PhotoBackground(manifest);
            if (photo != null && this._document.Assets.TryGetValue(photo.Image, out var photoBytes))
            {
                Task<GlassOverlayBuilder.Detection> detect = GlassOverlayBuilder.DetectAsync(photoBytes);
                if (detect.IsCompletedSuccessfully)
                {
                    this.ApplyPhotoOrLegacyGlass(detect.Result, photo, manifest, intensity);
                }
                else
                {
                    this.AwaitPhotoGlassAsync(detect, gen, photo, manifest, intensity);
                }
                return;
            }
            this.InsertLegacyGloss(manifest, intensity);
        }
        private void ApplyPhotoOrLegacyGlass(GlassOverlayBuilder.Detection detection, BackgroundElement background, LayoutManifest manifest, double intensity)
        {
            UIElement photoOverlay = GlassOverlayBuilder.BuildPhotoOverlay(detection, background, intensity);
            if (photoOverlay == null) {
                this.InsertLegacyGloss(manifest, intensity);
            }
            else {
                this.InsertGlassOverlay(photoOverlay);
            }
        }
        private async Task AwaitPhotoGlassAsync(Task<GlassOverlayBuilder.Detection> detect, int gen, BackgroundElement background, LayoutManifest manifest, double intensity)
        {
            GlassOverlayBuilder.Detection detection;
            try {
                detection = await detect;
            }
            catch {
                if (gen == this._glassGen && this._settings.GlassReflection) {
                    this.InsertLegacyGloss(manifest, intensity);
                }
                return;
            }
            if (gen != this._glassGen || !this._settings.GlassReflection) {
                return;
            }
            this.RemoveGlassOverlay();
            this.ApplyPhotoOrLegacyGlass(detection, background, manifest, intensity);
        }
        private void InsertLegacyGloss(LayoutManifest manifest, double intensity)
        {
            UIElement gloss = GlassOverlayBuilder.BuildLegacyGloss(manifest.CanvasWidth, manifest.CanvasHeight, intensity, out LinearGradientBrush glossBrush);
            this._glassGlossBrush = glossBrush;
            this.InsertGlassOverlay(gloss);
        }
        private void InsertGlassOverlay(UIElement overlay)
        {
            overlay.IsHitTestVisible = false;
            Canvas.SetLeft(overlay, 0.0);
            Canvas.SetTop(overlay, 0.0);
            this._glassOverlay = overlay;
            this.CabinetCanvas.Children.Add(overlay);
        }
        private void RemoveGlassOverlay()
        {
            if (this._glassOverlay != null)
            {
                this.CabinetCanvas.Children.Remove(this._glassOverlay);
                this._glassOverlay = null;
            }
            this._glassGlossBrush = null;
        }
        private global::Microsoft.UI.Xaml.Controls.Image BuildImage(string path, ImageFit fit)
        {
            return new global::Microsoft.UI.Xaml.Controls.Image
            {
                Source = this._document.Image(path),
                Stretch = CabinetRenderHelpers.ToStretch(fit),
                IsHitTestVisible = false
            };
        }
        private global::Microsoft.UI.Xaml.Controls.TextBlock BuildLabel(TextLabelElement label)
        {
            TextBlock textBlock = new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = label.Text,
                FontSize = label.FontSize,
                FontWeight = (label.Bold ? FontWeights.SemiBold : FontWeights.Normal),
                Foreground = HexColor.Brush(label.Colour, SecondaryText),
                TextAlignment = ((label.Align == TextAlign.Center) ? global::Microsoft.UI.Xaml.TextAlignment.Center : ((label.Align == TextAlign.Right) ? global::Microsoft.UI.Xaml.TextAlignment.Right : global::Microsoft.UI.Xaml.TextAlignment.Left)),
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center
            };
            if (!string.IsNullOrEmpty(label.FontFamily)) {
                textBlock.FontFamily = new FontFamily(label.FontFamily);
            }
            return textBlock;
        }
        private FrameworkElement BuildPriceOfPlay(PriceOfPlayElement element)
        {
            return ((element.Style == PriceOfPlayStyle.Sticker) ? this.BuildPriceSticker(element) : this.BuildPriceCaption(element));
        }
        private global::Microsoft.UI.Xaml.Controls.TextBlock BuildPriceCaption(PriceOfPlayElement element)
        {
            TextBlock textBlock = new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                FontSize = element.FontSize,
                FontWeight = (element.Bold ? FontWeights.SemiBold : FontWeights.Normal),
                Foreground = HexColor.Brush(element.Colour, SecondaryText),
                TextAlignment = ((element.Align == TextAlign.Center) ? global::Microsoft.UI.Xaml.TextAlignment.Center : ((element.Align == TextAlign.Right) ? global::Microsoft.UI.Xaml.TextAlignment.Right : global::Microsoft.UI.Xaml.TextAlignment.Left)),
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center
            };
            if (!string.IsNullOrEmpty(element.FontFamily)) {
                textBlock.FontFamily = new FontFamily(element.FontFamily);
            }
            string format = this._host.DipsControlEconomics ? element.Format : "{0} play";
            DipPlan plan = this._host.DipPlan;
            DipSwitches dips = this._host.SnapshotDipSwitches();
            string FormatCaption(DipPlan plan, DipSwitches dips)
            {
                return FormatPriceOfPlay(format, plan.Cost(dips), plan.Percent(dips));
            }
            textBlock.Text = FormatCaption(plan, dips);
            this.WireDipCost(delegate(CabinetSnapshot snapshot)
            {
                DipSwitches snapshotDips = new DipSwitches();
                snapshotDips.LoadByte(snapshot.DipSwitches);
                DipPlan currentPlan = this._host.DipPlan;
                textBlock.Text = FormatCaption(currentPlan, snapshotDips);
            });
            return textBlock;
        }
    }
}
#pragma warning restore CS0169, IL2026, CA1446, CA1001, IL3050, CA1052
