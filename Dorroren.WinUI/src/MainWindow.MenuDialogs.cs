/*
 * Partial window code that handles four menu actions, each built around a modal ContentDialog
 * anchored to RootGrid's XamlRoot. The factory reset asks for confirmation first. It then calls
 * DropTurbo, turns off low-cash simulation, broadcasts a RAM clear and reset to every loaded
 * machine node, resets diagnostics tracking and deletes battery files, reporting the count in the
 * status bar. Duplicating a cabinet style rebuilds _workingManifest from the editor, deep-copies
 * the active style's elements under a new id and switches to that style. The About box builds a
 * scrollable rich-text body. The update check filters out non-public builds, fetches a manifest
 * and compares versions before handing off to the offer-and-apply flow.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Updates;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System;
using System.Linq;

namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Factory reset: after confirmation, clears RAM and resets every loaded machine node
        /// and clears all battery-state files.
        /// </summary>
        private async void ResetLayouts(object sender, RoutedEventArgs e)
        {
            // Close is the default button, so pressing Enter cancels rather than wiping; only an
            // explicit click on the primary button proceeds.
            Microsoft.UI.Xaml.Controls.ContentDialogResult result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Factory reset all layouts?",
                Content = "This factory-wipes EVERY installed machine, not just this one. The credit, ROM audit meters, cash position and all play statistics are reset to zero and every layout cold-boots the next time it loads. This cannot be undone.",
                PrimaryButtonText = "Factory Reset All",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot,
            }.ShowAsync();
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                // Turbo and the low-cash simulation are switched off before any node is touched.
                DropTurbo();
                SetSimulateLowCash(false);
                // The delegate runs against every loaded node, not just the machine in view, as
                // the confirmation text warns; unloaded machines are covered by the battery clear
                // below.
                BroadcastToAllNodes(host => host.ClearRamAndReset());
                // The diagnostics panel may not exist, in which case the null-conditional call
                // does nothing.
                _diagnosticsPanel?.ResetTracking();
                // The count picks the status message: zero gives the shorter text, while 3 gives
                // "... 3 battery-state file(s) cleared."
                int clearedBatteries = DorrorenStorage.ClearAllBatteries();
                StatusText.Text = clearedBatteries > 0
                    ? $"Factory reset: loaded machine nodes wiped, {clearedBatteries} battery-state file(s) cleared."
                    : "Factory reset: loaded machine nodes wiped.";
            }
            // Reached on both outcomes, so cancelling also returns focus to the key sink.
            FocusKeySink();
        }

        /// <summary>
        /// Asks for a name, then duplicates the cabinet style currently being edited into a
        /// new style under a new unique id and switches the editor to it. Does nothing if the
        /// user cancels or gives a blank name.
        /// </summary>
        private async void SaveCabinetStyleAsNew()
        {
            // With no layout open there is nothing to duplicate, so no dialog is shown and focus
            // is left as it is.
            if (!_layoutOpen)
            {
                return;
            }

            // The drawn style has a fixed name. Any other style's name is looked up by id in the
            // working manifest, falling back to the drawn name when the id is not found. A style
            // named "Classic" therefore yields the default "Classic copy".
            string currentSkinName = _activeSkinId == DrawnSkinId
                ? DrawnSkinName
                : _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId)?.Name
                    ?? DrawnSkinName;
            string defaultName = currentSkinName + " copy";

            // The whole default name is preselected so typing replaces it. AcceptsReturn is false
            // so Enter goes to the dialog's default Duplicate button.
            var nameBox = new Microsoft.UI.Xaml.Controls.TextBox
            {
                Text = defaultName,
                PlaceholderText = "Cabinet style name",
                SelectionStart = 0,
                SelectionLength = defaultName.Length,
                AcceptsReturn = false,
            };

            Microsoft.UI.Xaml.Controls.ContentDialogResult result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Duplicate cabinet style",
                Content = nameBox,
                PrimaryButtonText = "Duplicate",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            }.ShowAsync();

            // Cancel, Escape or any other non-primary result leaves the manifest untouched.
            if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                FocusKeySink();
                return;
            }

            // Trimming makes a name of only spaces count as blank, which aborts silently just like
            // cancelling.
            string newName = nameBox.Text.Trim();
            if (newName.Length == 0)
            {
                FocusKeySink();
                return;
            }

            // The manifest is rebuilt from the editor first, so unsaved edits to the active style
            // are carried into the copy.
            _workingManifest = BuildCurrentManifest();
            // The elements are deep-copied so later edits to the new style do not alter the
            // element objects of the style it came from.
            var duplicated = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId));
            // The new id is generated from the rebuilt manifest before the new style is added to
            // it.
            string newId = UniquePhotoSkinId(_workingManifest);
            // Skins is copied into a new list and the manifest replaced through a with-expression,
            // rather than the existing collection being modified.
            var skins = _workingManifest.Skins.ToList();
            skins.Add(new LayoutSkin
            {
                Id = newId,
                Name = newName,
                Elements = duplicated,
            });
            _workingManifest = _workingManifest with { Skins = skins };

            // The switch happens only after _workingManifest already holds the new style under
            // newId.
            SwitchActiveSkin(newId);
            StatusText.Text = $"Duplicated cabinet style as \"{newName}\".";
            FocusKeySink();
        }

        private async void ShowAbout(object sender, RoutedEventArgs e)
        {
            // The body is one wrapping TextBlock holding a semi-bold version line, followed by
            // headed sections of paragraphs appended through the helper methods.
            var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var versionRun = new Run { Text = AppVersionInfo.DisplayLine };
            versionRun.FontWeight = FontWeights.SemiBold;
            body.Inlines.Add(versionRun);
            AppendAboutSection(body, "Compatibility and independence");
            AppendAboutParagraph(body, "DORROREN is an independent emulator, compatible with a late-1990s amusement fruit-machine board. It is not affiliated with, authorised by or endorsed by the original manufacturer of that hardware or of any game.");
            AppendAboutParagraph(body, "Any game or product names that appear are the trade marks of their respective owners, used only to identify the ROM images you provide.");
            AppendAboutSection(body, "Freeware");
            AppendAboutParagraph(body, "DORROREN is freeware, supplied free of charge for private, non-commercial use. Nobody is authorised to charge for it. You may share the installer as supplied, complete and unmodified, but you must not sell DORROREN or include it in anything that is sold. If you paid for this copy, seek a refund; whoever charged you had no right to sell it.");
            AppendAboutSection(body, "Lodestar and MFME");
            AppendAboutParagraph(body, "DORROREN owes a real debt to Lodestar and MFME (Multiple Fruit Machine Emulator). MFME runs the reference ROM correctly, and having a known-good emulator to watch and measure against shaped the whole construction of DORROREN. I leaned on it constantly: capturing I/O and execution traces, seeing how the hardware responds to the ROM's reads and writes, and checking DORROREN's timing, lamps, coin handling, reels, and sound against a machine I knew was behaving correctly. Whenever DORROREN was misbehaving, MFME was the reference that told me what right looked like.");
            AppendAboutParagraph(body, "Years of Lodestar's reverse-engineering and emulation work are the reason these machines can be understood at all. DORROREN would have been a far slower and far lonelier project without it. Thank you.");
            AppendAboutSection(body, "MAME");
            AppendAboutParagraph(body, "The MAME project's driver, by Morgan Ellery, was a helpful reference for the board layout and I/O map, and for the wider work the MAME contributors have done documenting this hardware.");
            AppendAboutSection(body, "How DORROREN was built");
            AppendAboutParagraph(body, "DORROREN is its own codebase, written from scratch in C#: the Z80 core, peripherals, coin and reel handling, sound, and cabinet front-end. MFME and MAME were references for understanding what the hardware does, and DORROREN reproduces behaviour I measured from them rather than code. The ground truth throughout has been the game ROMs and their disassemblies, with MFME and MAME as the guides for reading them.");
            AppendAboutSection(body, "Libraries");
            AppendAboutParagraph(body, "The WinUI front-end uses the Windows App SDK, the .NET Community Toolkit (MVVM), and Microsoft.Data.Sqlite.");
            // Horizontal scrolling is disabled so the text wraps to the dialog width. The vertical
            // bar appears only when the content grows past the 460 maximum height.
            var scroll = new ScrollViewer
            {
                Content = body,
                MaxHeight = 460,
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };

            // The dialog is informational, so its result is not inspected.
            await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "About DORROREN",
                Content = scroll,
                CloseButtonText = "OK",
                XamlRoot = RootGrid.XamlRoot,
            }.ShowAsync();
        }

        // One-click check: a friendly "You are up to date" / can't-reach-server message,
        // with an offer to update when one is available.
        private async void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            // The installed version is read once and reused both for the comparison and for the
            // up-to-date message.
            string installed = AppVersionInfo.InstalledVersion;

            // A development or private build does not update from the public installer.
            if (!AppVersionInfo.IsPublicRelease)
            {
                // This branch returns before any settings change or network request.
                await new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Check for Updates",
                    Content = "This is a development or private (internal) build, so it updates from source or your "
                        + "local deploy, not from the released public installer.",
                    CloseButtonText = "OK",
                    XamlRoot = RootGrid.XamlRoot,
                }.ShowAsync();
                return;
            }

            StatusText.Text = "Checking for updates...";
            // The check time is saved before the fetch, so it is stamped even when the server
            // cannot be reached.
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            SaveSettings();

            // A null manifest is treated as an unreachable server. The status text is cleared as
            // soon as the fetch returns, whatever the result.
            UpdateManifest? manifest = await UpdateChecker.FetchManifestAsync();
            StatusText.Text = string.Empty;

            if (manifest is null)
            {
                await new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Check for Updates",
                    Content = "Could not reach the update server. Please check your connection and try again later.",
                    CloseButtonText = "OK",
                    XamlRoot = RootGrid.XamlRoot,
                }.ShowAsync();
                return;
            }

            // Whenever IsUpgrade reports no upgrade, the installed version is presented as the
            // latest release.
            if (!UpdatePolicy.IsUpgrade(installed, manifest.Version))
            {
                await new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Check for Updates",
                    Content = $"You are up to date.\n\nDORROREN version {installed} is the latest release.",
                    CloseButtonText = "OK",
                    XamlRoot = RootGrid.XamlRoot,
                }.ShowAsync();
                return;
            }

            // The manifest goes to OfferUpdate first, and the parameterless prompt is awaited only
            // after that, in this order.
            OfferUpdate(manifest);
            await PromptAndApplyUpdateAsync();
        }

        private void OnMenuDevFactoryResetAll(object sender, RoutedEventArgs e) => ResetLayouts(sender, e);

        private void OnMenuHelpAbout(object sender, RoutedEventArgs e) => ShowAbout(sender, e);

        /// <summary>Starts an About section: a blank line, then the heading in semi-bold.</summary>
        private static void AppendAboutSection(TextBlock body, string heading)
        {
            body.Inlines.Add(new LineBreak());
            body.Inlines.Add(new LineBreak());
            body.Inlines.Add(new Run { Text = heading, FontWeight = FontWeights.SemiBold });
        }

        /// <summary>Adds a paragraph under the current About section, on its own line.</summary>
        private static void AppendAboutParagraph(TextBlock body, string text)
        {
            body.Inlines.Add(new LineBreak());
            body.Inlines.Add(new Run { Text = text });
        }
    }
}
