/*
 * Builds the editor's property rows for cutting artwork out of background photos, browsing for
 * image files, capturing shortcut keys and importing skins. It also keeps button shortcuts in step
 * between the on-screen elements, the working and baseline manifests, the bundle file and the live
 * key maps. The extract flyouts are filled each time they open, then hand a chosen source and
 * rectangle to the extract routines together with the caller's apply functions. A shortcut change
 * can come from the capture row or from the key-mapping window. Either way it rewrites an
 * element's Source, and ApplyButtonKeyChange then updates the manifests and ends in
 * RefreshLayoutKeyBindings, which rebuilds every key lookup from _editorElements. Assets are added
 * through _document, and pruning checks them against a fresh scan of every element and the reel
 * theme.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;
using Dorroren.Core;
using Dorroren.Layout;
using WinUIRectInt32 = Windows.Graphics.RectInt32;
using WinUISize = Windows.Graphics.SizeInt32;

namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private const string DrawnSkinName = "Classic";
        private const string KioskArgument = "--kiosk";
        private KeyMappingWindow? _keyMappingWindow;


        /// <summary>
        /// An extract dropdown whose flyout is rebuilt every time it opens, so it
        /// lists the image sources available at that moment. While there is no
        /// image the list says so rather than offering nothing.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.DropDownButton BuildExtractButton(
            EditorElement vm,
            Func<LayoutElement, string, LayoutElement> extractApply)
        {
            // The flyout is created empty; its items exist only once the Opening handler below has
            // filled them.
            MenuFlyout flyout = new();
            DropDownButton button = new()
            {
                Content = "Extract",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
                Flyout = flyout,
            };
            // Rebuilt on open: the set of background images on screen can change
            // at any moment, so the list is read when it is wanted, not at edit
            // time.
            flyout.Opening += (_, _) => PopulateExtractFlyout(flyout, vm, extractApply);
            // Unlike AddBothStatesExtractRow, the button is returned rather than placed in a row,
            // so the caller decides where it goes.
            return button;
        }

        /// <summary>
        /// The extract flyout body. With one source the two actions are offered
        /// directly; with several, each action gets a submenu listing the sources.
        /// </summary>
        private void PopulateExtractFlyout(
            MenuFlyout flyout,
            EditorElement vm,
            Func<LayoutElement, string, LayoutElement> extractApply)
        {
            // Opening fires on every open, so the old items are cleared first; without this each
            // open would append another full set.
            flyout.Items.Clear();
            List<ExtractSource> sources = EnumerateExtractSources();
            // With no sources a disabled hint is shown, so the flyout never opens blank.
            if (sources.Count == 0)
            {
                flyout.Items.Add(new MenuFlyoutItem
                {
                    Text = "Load a background image first",
                    IsEnabled = false,
                });
                return;
            }
            // A single source needs no choice, so the two actions are top-level items and no
            // submenus are built.
            if (sources.Count == 1)
            {
                ExtractSource only = sources[0];
                // The slot's own box, and a marquee drawn over whatever shows
                // there.
                MenuFlyoutItem wholeItem = new() { Text = "Grab what is under this element" };
                // The returned task is not awaited; the click handler returns at once while the
                // extraction carries on.
                wholeItem.Click += (_, _) => ExtractIntoSlotUnderElementAsync(vm, only, extractApply);
                flyout.Items.Add(wholeItem);
                MenuFlyoutItem drawItem = new() { Text = "Draw a box..." };
                // BeginMarqueeExtract receives a callback that runs with the drawn area; isArea:
                // true marks the rectangle as user-drawn rather than the element's own box.
                drawItem.Click += (_, _) => BeginMarqueeExtract(vm, "into slot", area => RunSlotExtractAsync(vm, only, area, extractApply, true));
                flyout.Items.Add(drawItem);
                return;
            }
            MenuFlyoutSubItem wholeSub = new() { Text = "Grab what is under this element, from" };
            MenuFlyoutSubItem drawSub = new() { Text = "Draw a box, from" };
            foreach (ExtractSource source in sources)
            {
                // Each source adds one child to each submenu in the order EnumerateExtractSources
                // returned them, so both submenus list the sources in the same sequence.
                ExtractSource captured = source;
                MenuFlyoutItem wholeChild = new() { Text = captured.Label };
                wholeChild.Click += (_, _) => ExtractIntoSlotUnderElementAsync(vm, captured, extractApply);
                wholeSub.Items.Add(wholeChild);
                MenuFlyoutItem drawChild = new() { Text = captured.Label };
                drawChild.Click += (_, _) => BeginMarqueeExtract(vm, "into slot", area => RunSlotExtractAsync(vm, captured, area, extractApply, true));
                drawSub.Items.Add(drawChild);
            }
            // The submenus are attached only after the loop, so each arrives holding all of its
            // children.
            flyout.Items.Add(wholeSub);
            flyout.Items.Add(drawSub);
        }

        /// <summary>
        /// One "Extract on + off" row that fills both visual states - the off
        /// face and its lit twin - from the background pair, either under the
        /// element's box or inside a drawn box.
        /// </summary>
        private void AddBothStatesExtractRow(
            EditorElement vm,
            Func<LayoutElement, string, LayoutElement> applyOff,
            Func<LayoutElement, string, LayoutElement> applyOn)
        {
            MenuFlyout flyout = new();
            DropDownButton button = new()
            {
                Content = "Extract on + off",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
                Flyout = flyout,
            };
            // Rebuilt on open - the current background is read when the user asks,
            // never captured at edit time.
            flyout.Opening += (_, _) => PopulateBothStatesFlyout(flyout, vm, applyOff, applyOn);
            AddRow("Extract from photo", button);
        }

        /// <summary>
        /// Fills the on + off flyout on each open. The off source is required, while the lit twin
        /// may be missing, in which case only the off face is filled.
        /// </summary>
        private void PopulateBothStatesFlyout(
            MenuFlyout flyout,
            EditorElement vm,
            Func<LayoutElement, string, LayoutElement> applyOff,
            Func<LayoutElement, string, LayoutElement> applyOn)
        {
            flyout.Items.Clear();
            // When no background pair is found the flyout shows a disabled hint and offers no
            // actions.
            if (!TryGetBackgroundPair(out ExtractSource off, out ExtractSource? on))
            {
                flyout.Items.Add(new MenuFlyoutItem
                {
                    Text = "Load a background image first",
                    IsEnabled = false,
                });
                return;
            }
            // A missing twin gives a disabled notice, but the actions below are still added, and
            // on is passed to the extract routine as null.
            if (on is null)
            {
                flyout.Items.Add(new MenuFlyoutItem
                {
                    Text = "No lit twin set - will fill OFF only",
                    IsEnabled = false,
                });
            }
            MenuFlyoutItem item = new() { Text = "Grab what is under this element" };
            // The rectangle is built inside the handler, so it takes the element's position and
            // size at the moment of the click. isArea: false marks it as the element's own box.
            item.Click += (_, _) => RunBothStatesExtractAsync(
                vm,
                off,
                on,
                new Rect(vm.X, vm.Y, vm.Width, vm.Height),
                applyOff,
                applyOn,
                false);
            flyout.Items.Add(item);
            MenuFlyoutItem drawItem = new() { Text = "Draw a box..." };
            // Same sources as the item above, but the rectangle comes from the marquee the user
            // draws.
            drawItem.Click += (_, _) => BeginMarqueeExtract(vm, "on + off", area => RunBothStatesExtractAsync(vm, off, on, area, applyOff, applyOn, true));
            flyout.Items.Add(drawItem);
        }

        /// <summary>
        /// Picks an image file, copies it into the document's asset store and then commits the
        /// stored key. A cancelled picker changes nothing, and any exception is shown in an error
        /// dialog.
        /// </summary>
        private async Task BrowseForImageAsync(TextBlock nameLabel, Action<string> commit)
        {
            try
            {
                string? path = await PickFileAsync(
                    ("Images", new[] { ".png", ".bmp", ".jpg", ".jpeg" }));
                // A cancelled picker yields null or empty; the method returns before touching the
                // folder memory or the store.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                // Carried forward as this window's last-used folder, so the next
                // browse opens where this one ended.
                RememberDialogDirectory(path);

                string assetPath;
                // AddAssetAsync is awaited inside the using block, so the stream stays open until
                // the copy finishes and is disposed right after.
                using (FileStream stream = File.OpenRead(path))
                {
                    assetPath = await _document.AddAssetAsync(Path.GetFileName(path), stream);
                    // The cache entry for the returned key is invalidated, so nothing cached under
                    // that key is reused for the newly stored image.
                    _assetCache.Invalidate(assetPath);
                }
                // The commit callback receives the asset-store key returned by AddAssetAsync, not
                // the path on disk.
                commit(assetPath);
                // Shown by name, not path: the asset store is an internal key and
                // its path is meaningless to the designer.
                nameLabel.Text = Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                // Failures while picking, reading or storing all end here. Any step after the
                // failing one is skipped, so a failed store never commits or relabels.
                await ShowImageErrorAsync(ex.Message);
            }
        }

        private async Task ShowImageErrorAsync(string message)
        {
            // A ContentDialog in WinUI 3 needs a XamlRoot to be shown, hence the window's root
            // grid.
            ContentDialog dialog = new()
            {
                Title = "Image error",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = RootGrid.XamlRoot,
            };
            await ShowDialogAsync(dialog);
        }

        /// <summary>
        /// Removes an image from the bundle once nothing uses it, so swapping
        /// images does not leave the old ones stranded. A still-referenced path
        /// is never removed.
        /// </summary>
        private void PruneAssetIfUnreferenced(string path)
        {
            // The reference set is rebuilt on every call, so it reflects the elements and reel
            // theme as they are now. Matching ignores case, so "Coin.png" counts as a use of
            // "coin.png".
            if (CollectReferencedAssetPaths().Contains(path))
            {
                return;
            }
            // Reached only when no element image and no reel-theme entry matches the path.
            _document.RemoveAsset(path);
        }

        /// <summary>
        /// Every asset the layout still reaches: images on the elements, and
        /// reel-theme bitmaps. Comparison ignores case.
        /// </summary>
        private HashSet<string> CollectReferencedAssetPaths()
        {
            // OrdinalIgnoreCase makes two paths that differ only in letter case one entry.
            HashSet<string> referenced = new(StringComparer.OrdinalIgnoreCase);
            // Null and empty paths are skipped, so unset image slots never land in the set.
            void Keep(string? path)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    referenced.Add(path);
                }
            }

            foreach (EditorElement vm in _editorElements)
            {
                // Element types not listed add nothing. A background contributes both its plain
                // and lit images, and buttons, lamps and hoppers contribute both of their states.
                switch (vm.Source)
                {
                    case BackgroundElement background:
                        Keep(background.Image);
                        Keep(background.LitImage);
                        break;
                    case StaticImageElement image:
                        Keep(image.Image);
                        break;
                    case GlassOverlayElement glass:
                        Keep(glass.Image);
                        break;
                    case ButtonElement button:
                        Keep(button.OnImage);
                        Keep(button.OffImage);
                        break;
                    case LampElement lamp:
                        Keep(lamp.OnImage);
                        Keep(lamp.OffImage);
                        break;
                    case HopperIndicatorElement hopper:
                        Keep(hopper.ActiveImage);
                        Keep(hopper.IdleImage);
                        break;
                }
            }
            // The reel theme: its bitmaps live under the manifest, not on any
            // element, so a sweep that forgets them would drop the reels' faces.
            foreach (string path in _document.Manifest.ReelTheme.Values)
            {
                Keep(path);
            }
            return referenced;
        }

        /// <summary>
        /// Needs an open layout, which receives the imported style. If the picker is cancelled,
        /// nothing changes.
        /// </summary>
        private async void OnMenuImportSkin(object sender, RoutedEventArgs e)
        {
            // The style is copied into the open layout, so that layout stays open.
            if (!_layoutOpen)
            {
                return;
            }

            string? path = await PickFileAsync(
                ("Dorroren layouts", new[] { ".dorroren" }));
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Carried forward as this window's last-used folder.
            RememberDialogDirectory(path);

            // The second argument is a label naming the source file, e.g. "Imported from
            // cab.dorroren".
            await ImportSkinFileAsync(path, $"Imported from {Path.GetFileName(path)}");
        }

        /// <summary>
        /// The first entry is always the base face, taken from the manifest's own elements under
        /// DrawnSkinName. Each skin then follows in manifest order, and any null canvas size or
        /// colour falls back to the manifest's value, e.g. a skin with no CanvasWidth over a
        /// 1024-wide manifest gives 1024.
        /// </summary>
        private static List<SourceFace> BuildSourceFaceList(LayoutBundle source)
        {
            List<SourceFace> faces = new()
            {
                new(DrawnSkinName, source.Manifest.Elements,
                    source.Manifest.CanvasWidth, source.Manifest.CanvasHeight,
                    source.Manifest.BackgroundColour),
            };
            foreach (LayoutSkin skin in source.Manifest.Skins)
            {
                // A blank or whitespace skin name is replaced by the skin's Id, so every face
                // still has a label.
                string name = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name;
                faces.Add(new SourceFace(
                    name,
                    skin.Elements,
                    skin.CanvasWidth ?? source.Manifest.CanvasWidth,
                    skin.CanvasHeight ?? source.Manifest.CanvasHeight,
                    skin.BackgroundColour ?? source.Manifest.BackgroundColour));
            }
            return faces;
        }

        /// <summary>
        /// Why a new skin name cannot be used, or null when it can: a blank name,
        /// the name reserved for the base face (<see cref="DrawnSkinName"/>), and
        /// a name another cabinet style already has are all refused.
        /// </summary>
        private string? ValidateSkinName(string name)
        {
            // The checks run in order and the first failing one supplies the message, so a blank
            // name never reaches the duplicate test.
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Please enter a name for the new skin.";
            }
            if (string.Equals(name, DrawnSkinName, StringComparison.OrdinalIgnoreCase))
            {
                return "\"Classic\" is reserved for the base face.";
            }
            // Only names are compared, not Ids, and case is ignored, so "Deluxe" clashes with an
            // existing "deluxe".
            if (_workingManifest.Skins.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return "A cabinet style with this name already exists.";
            }
            return null;
        }

        /// <summary>
        /// Returns the declared ROM hash from a profile's JSON. It returns null for blank input,
        /// and the bare catch turns any parse or read failure into null as well.
        /// </summary>
        private static string? GetDeclaredRomSha256(string? profileJson)
        {
            if (string.IsNullOrWhiteSpace(profileJson))
            {
                return null;
            }

            try
            {
                return RomProfileJson.Deserialize(profileJson).DeclaredRomSha256;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies <paramref name="remap"/> to the image paths an element carries.
        /// Elements that carry no image pass through untouched.
        /// </summary>
        private static LayoutElement RemapElementAssets(LayoutElement element, Func<string, string> remap)
        {
            // Each match makes a copy with `with`, so the element passed in is left unchanged;
            // elements not matched here come back as the same instance.
            return element switch
            {
                BackgroundElement background => background with
                {
                    Image = remap(background.Image),
                    LitImage = remap(background.LitImage),
                },
                ButtonElement button => button with
                {
                    OnImage = remap(button.OnImage),
                    OffImage = remap(button.OffImage),
                },
                LampElement lamp => lamp with
                {
                    OnImage = remap(lamp.OnImage),
                    OffImage = remap(lamp.OffImage),
                },
                StaticImageElement image => image with
                {
                    Image = remap(image.Image),
                },
                GlassOverlayElement glass => glass with
                {
                    Image = remap(glass.Image),
                },
                HopperIndicatorElement hopper => hopper with
                {
                    ActiveImage = remap(hopper.ActiveImage),
                    IdleImage = remap(hopper.IdleImage),
                },
                _ => element,
            };
        }

        private async Task WriteImportNotesAsync(
            string sourcePath,
            string importedFaceLabel,
            string srcSha,
            string curSha)
        {
            try
            {
                // The file name comes from the face label with invalid characters removed and is
                // placed in the temp folder. The same label always maps to the same file name.
                string fileName = SanitiseFileName($"import notes {importedFaceLabel}") + ".txt";
                string path = Path.Combine(Path.GetTempPath(), fileName);

                // The mismatch line is added only when the two hash strings differ. The `!=`
                // comparison is ordinal and case-sensitive, so "AB12" and "ab12" count as a
                // mismatch.
                string body =
                    "- Dorroren taken from one skin to another.\n" +
                    $"- Source file   : {sourcePath}\n" +
                    $"- SHA-256 on file : {srcSha}\n" +
                    $"- SHA-256 on disk : {curSha}\n" +
                    (srcSha != curSha
                        ? "- SHA-256 mismatch - the file changed after the last save to it.\n"
                        : "");

                Process? notepad = null;
                try
                {
                    if (PrepareImportNotesFile(path))
                    {
                        File.WriteAllText(path, body);
                    }

                    // The path goes through ArgumentList, which quotes it for the command line, so
                    // temp paths with spaces reach Notepad intact.
                    notepad = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "notepad",
                            ArgumentList = { path },
                        },
                    };
                    notepad.Start();
                }
                catch (Exception e)
                {
                    // Failure to write or start Notepad is reported in the notes list, and the
                    // method returns before it would wait.
                    NotesList.Add($"- Could not write import notes: {e.Message}");
                    return;
                }

                // WaitForExit runs on the thread pool so the UI thread is not blocked. The
                // method's task, and the success note, complete only after Notepad closes.
                await Task.Run(() => notepad.WaitForExit());
                NotesList.Add("- Import notes written to Notepad.");
            }
            catch (Exception e)
            {
                // The outer catch covers building the file name and body and the wait, so no
                // exception leaves this method.
                NotesList.Add($"- Could not write import notes: {e.Message}");
            }
        }

        /// <summary>
        /// Makes a label usable as a file name. Splitting on invalid characters and joining the
        /// pieces removes them, e.g. "import notes a/b:c" becomes "import notes abc". A blank or
        /// emptied result falls back to "import notes".
        /// </summary>
        private static string SanitiseFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "import notes";
            }
            string safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
            return string.IsNullOrWhiteSpace(safe) ? "import notes" : safe.Trim();
        }

        /// <summary>
        /// Adds the shortcut-key capture row to a button element's editor: the
        /// current chord, a Capture button that listens for the next key while it
        /// has focus, and a Clear button.
        /// </summary>
        private void AddKeyCaptureRow(EditorElement vm, KeyChord? current, Action<KeyChord?> commit)
        {
            // The display starts from the chord passed in; after that it is refreshed from
            // vm.Source.
            TextBlock display = new()
            {
                Text = KeyChordInput.DescribeChord(current),
                VerticalAlignment = VerticalAlignment.Bottom,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            StackPanel row = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            row.Children.Add(new TextBlock { Text = "Shortcut key:", VerticalAlignment = VerticalAlignment.Bottom });
            row.Children.Add(display);

            Button captureButton = new() { Content = "Capture...", IsTabStop = true };
            Button clearButton = new() { Content = "Clear" };

            // The capture state is held per row and shared by the local functions and handlers
            // below, so two rows never listen at once through the same flag.
            bool capturing = false;
            void BeginCapture()
            {
                capturing = true;
                display.Text = "Listening - press keys...";
                captureButton.Content = "Capture";
                // Keys are read from the capture button's KeyDown, so focus is moved there; keys
                // pressed while focus is elsewhere are not captured.
                captureButton.Focus(FocusState.Programmatic);
            }

            void CancelCapture()
            {
                capturing = false;
                captureButton.Content = "Capture...";
                // The chord is re-read from vm.Source rather than from the chord passed in, so the
                // display shows the latest claim or clear.
                display.Text = KeyChordInput.DescribeChord(vm.Source is ButtonElement b ? b.Key : null);
            }

            // The new chord is committed first. Then any other button holding the same key and
            // modifiers has its chord removed and a note logged, and this element's Source is
            // updated last. For example, taking F5 while Collect holds F5 leaves Collect with no
            // shortcut. Always returns true.
            bool ClaimFreeChord(ButtonElement button, VirtualKey key, VirtualKeyModifiers modifiers)
            {
                // KeyChord stores the key and modifiers as ints, the same form FindChordConflict
                // compares against.
                ButtonElement updated = button with { Key = new KeyChord((int)key, (int)modifiers) };
                commit(updated.Key);
                EditorElement? conflict = FindChordConflict(vm, key, modifiers);
                if (conflict?.Source is ButtonElement other && other.Key is { } otherKey)
                {
                    NotesList.Add($"- Shortcut cleared: {DescribeButton(other)} already held {KeyChordInput.DescribeChord(otherKey)}.");
                    conflict.Source = other with { Key = null };
                }
                vm.Source = updated;
                display.Text = KeyChordInput.DescribeChord(updated.Key);
                return true;
            }

            // Source, not the caption: a renamed coin or note button is still the
            // same slot on the machine.
            string DescribeButton(ButtonElement other) =>
                other.Coin is { } coin ? CoinLabel(coin)
                : other.Note is { } note ? NoteDenominations.Label(note)
                : FriendlyButtonName(other.Button);

            // The result tells the KeyDown handler whether to mark the key handled. It is false
            // only when not listening, so keys such as Enter or Space still work the button
            // normally.
            bool HandleCapture(VirtualKey key, VirtualKeyModifiers modifiers)
            {
                if (!capturing)
                {
                    return false;
                }
                // If the element is no longer a button, capture ends and the key is swallowed
                // without assigning anything.
                if (vm.Source is not ButtonElement button)
                {
                    CancelCapture();
                    return true;
                }
                // A refused chord is reported in both the notes list and the status bar, and
                // listening stops without any change.
                string? refusal = KeyChordInput.Refusal(key, modifiers);
                if (refusal is not null)
                {
                    NotesList.Add($"- Shortcut refused: {refusal}");
                    StatusText.Text = refusal;
                    CancelCapture();
                    return true;
                }
                // A modifier-only key press is not yet the chord: stay listening
                // until the main key arrives.
                if (KeyChordInput.IsModifierKey(key))
                {
                    display.Text = "Listening - press keys...";
                    return true;
                }
                // The chord is claimed, and capture then ends so the caption and display reset to
                // the committed chord.
                ClaimFreeChord(button, key, modifiers);
                CancelCapture();
                return true;
            }

            captureButton.Click += (_, _) => BeginCapture();
            // Escape is tested before HandleCapture, so while listening it cancels rather than
            // becoming the chord. When not listening it falls through, and HandleCapture returns
            // false for it.
            captureButton.KeyDown += (_, e) =>
            {
                if (capturing && e.Key == VirtualKey.Escape)
                {
                    CancelCapture();
                    e.Handled = true;
                }
                else if (HandleCapture(e.Key, CurrentModifiers()))
                {
                    e.Handled = true;
                }
            };
            // A chord is committed as null only if one was set, but CancelCapture always runs, so
            // Clear also stops a capture in progress.
            clearButton.Click += (_, _) =>
            {
                if (vm.Source is ButtonElement button && button.Key is not null)
                {
                    commit(null);
                    vm.Source = button with { Key = null };
                }
                CancelCapture();
            };

            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            buttons.Children.Add(captureButton);
            buttons.Children.Add(clearButton);
            // The label row goes in before the buttons, so the chord text sits above the Capture
            // and Clear buttons.
            PropertyHost.Children.Add(row);
            PropertyHost.Children.Add(buttons);
        }

        /// <summary>
        /// First other button that already holds exactly this key and modifier
        /// combination, or null.
        /// </summary>
        private EditorElement? FindChordConflict(EditorElement self, VirtualKey key, VirtualKeyModifiers modifiers)
        {
            // Cast to int to match KeyChord's fields. The modifiers must match exactly, so Ctrl+F5
            // and F5 do not conflict.
            int keyCode = (int)key;
            int modifierMask = (int)modifiers;
            foreach (EditorElement candidate in _editorElements)
            {
                // Reference equality skips the element being edited, so re-taking its own chord is
                // never a conflict.
                if (ReferenceEquals(candidate, self))
                {
                    continue;
                }
                // Only buttons with a chord are considered; the first match in _editorElements
                // order wins.
                if (candidate.Source is ButtonElement button
                    && button.Key is { } held
                    && held.Key == keyCode
                    && held.Modifiers == modifierMask)
                {
                    return candidate;
                }
            }
            return null;
        }

        private void OnMenuCabinetKeyMapping(object sender, RoutedEventArgs e)
        {
            // With no layout open there are no buttons to map, so the menu item does nothing.
            if (!_layoutOpen)
            {
                return;
            }

            // OpenOrFocus gets a getter, a setter and a factory for _keyMappingWindow. The
            // subtitle and entries are computed only when the factory runs, and
            // ApplyButtonKeyChange is the callback for edits made in that window.
            DorrorenWindowChrome.OpenOrFocus(
                () => _keyMappingWindow,
                value => _keyMappingWindow = value,
                () => new KeyMappingWindow(
                    BuildKeyMapSubtitle(),
                    BuildKeyMapEntries(),
                    ApplyButtonKeyChange),
                null);
        }

        private void CloseKeyMappingWindow()
        {
            // The null-conditional makes this a no-op when no mapping window is open.
            _keyMappingWindow?.Close();
        }

        private string BuildKeyMapSubtitle()
        {
            // A blank manifest name falls back to "This machine".
            string machine = string.IsNullOrWhiteSpace(_workingManifest.Name)
                ? "This machine"
                : _workingManifest.Name;
            // The active skin's name is shown. An id with no matching skin falls back to
            // DrawnSkinName, e.g. "Cab - Classic style".
            string face = _activeSkinId == DrawnSkinId
                ? DrawnSkinName
                : _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId)?.Name
                    ?? DrawnSkinName;
            return $"{machine} - {face} style";
        }

        /// <summary>
        /// One row per button on the open face, keyed on the element (never the
        /// caption - two bills can both read "Bill"). Titled by the caption with
        /// any SubCaption appended, or by the control's own name when there is
        /// no caption. The action names the actual control, e.g. "Insert" and
        /// the coin or note, or "Press" and the button.
        /// </summary>
        private IReadOnlyList<KeyMapEntry> BuildKeyMapEntries()
        {
            // Every button on the open face gets a row in _editorElements order; other element
            // types are skipped.
            List<KeyMapEntry> entries = new();
            foreach (EditorElement vm in _editorElements)
            {
                if (vm.Source is not ButtonElement button)
                {
                    continue;
                }
                string name;
                string action;
                // Coin takes precedence over note, and note over the plain button. With a caption
                // the name combines it with the SubCaption, e.g. "Bill" and "20" give "Bill 20",
                // while the action always uses the control's own label.
                if (button.Coin is { } coin)
                {
                    string label = CoinLabel(coin);
                    name = string.IsNullOrWhiteSpace(button.Caption)
                        ? label
                        : Combine(button.Caption, button.SubCaption);
                    action = "Insert " + label;
                }
                else if (button.Note is { } note)
                {
                    string label = NoteDenominations.Label(note);
                    name = string.IsNullOrWhiteSpace(button.Caption)
                        ? label
                        : Combine(button.Caption, button.SubCaption);
                    action = "Insert " + label;
                }
                else
                {
                    string label = FriendlyButtonName(button.Button);
                    name = string.IsNullOrWhiteSpace(button.Caption)
                        ? label
                        : Combine(button.Caption, button.SubCaption);
                    action = "Press " + label;
                }
                // The row is keyed on vm.Id, which is what ApplyButtonKeyChange later receives
                // back.
                entries.Add(new KeyMapEntry(vm.Id, name, action, button.Key));
            }
            return entries;
        }

        /// <summary>
        /// A blank SubCaption leaves the caption alone; otherwise they are joined with one space.
        /// </summary>
        private static string Combine(string caption, string? subCaption) =>
            string.IsNullOrWhiteSpace(subCaption) ? caption : caption + " " + subCaption;

        /// <summary>
        /// Buttons not listed fall back to the enum member's own name.
        /// </summary>
        private static string FriendlyButtonName(CabinetButton button) => button switch
        {
            CabinetButton.Start => "Start",
            CabinetButton.Collect => "Collect",
            CabinetButton.Cancel => "Cancel",
            CabinetButton.Autoplay => "Autoplay",
            CabinetButton.Hold1 => "Hold 1",
            CabinetButton.Hold2 => "Hold 2",
            CabinetButton.Hold3 => "Hold 3",
            _ => button.ToString(),
        };

        /// <summary>
        /// Applies a chord from the mapping window, in this order: the on-screen element, the
        /// working manifest, the baseline, the live key maps, and then the file on disk.
        /// </summary>
        private void ApplyButtonKeyChange(string id, KeyChord? chord)
        {
            // Screen only: the face on screen tracks its copy; the non-active
            // style refreshes from the manifest when switched to.
            EditorElement? element = _editorElements.FirstOrDefault(
                e => e.Id == id && e.Source is ButtonElement);
            if (element?.Source is ButtonElement button)
            {
                element.Source = button with { Key = chord };
            }

            // The manifest is what Save really serialises, and the bundle copy
            // is what the app loads - both always.
            _workingManifest = WithButtonKey(_workingManifest, _activeSkinId, id, chord);
            if (_baselineManifest is not null)
            {
                // The baseline takes the key too, so the change does not count
                // as an unsaved edit.
                _baselineManifest = WithButtonKey(_baselineManifest, _activeSkinId, id, chord);
            }

            // This runs after the element and the manifests are updated, because the maps are
            // rebuilt from _editorElements and would otherwise miss the new chord.
            RefreshLayoutKeyBindings();

            // An .dorroren file on disk is written in place at once; when that
            // cannot be done the change lasts for the session only.
            if (_currentFilePath is not null
                && File.Exists(_currentFilePath)
                && _currentFilePath.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
            {
                // Write returns false when the file cannot be updated; the status line then says
                // the change lasts for the session only.
                bool wrote = BundleButtonKeyWriter.Write(_currentFilePath, _activeSkinId, DrawnSkinId, id, chord);
                StatusText.Text = wrote ? "Shortcut saved." : "Shortcut changed (session only - bundle is read-only).";
                return;
            }

            // With no file on disk the shortcut lives in the working manifest
            // and is persisted on the next save.
            StatusText.Text = "Shortcut changed.";
        }

        /// <summary>
        /// Always returns a new manifest via `with`. For the base face only Elements changes;
        /// otherwise only the skin with a matching Id changes, and an unknown skinId leaves every
        /// skin as it was.
        /// </summary>
        private static LayoutManifest WithButtonKey(LayoutManifest manifest, string skinId, string id, KeyChord? chord)
        {
            if (skinId == DrawnSkinId)
            {
                return manifest with { Elements = ReplaceButtonKey(manifest.Elements, id, chord) };
            }
            List<LayoutSkin> skins = manifest.Skins
                .Select(skin => skin.Id == skinId
                    ? skin with { Elements = ReplaceButtonKey(skin.Elements, id, chord) }
                    : skin)
                .ToList();
            return manifest with { Skins = skins };
        }

        /// <summary>
        /// Builds a new list in which only a button with a matching Id gets the new chord; a
        /// non-button sharing the Id is kept as it is.
        /// </summary>
        private static IReadOnlyList<LayoutElement> ReplaceButtonKey(
            IReadOnlyList<LayoutElement> elements, string id, KeyChord? chord) =>
            elements.Select(element => element.Id == id && element is ButtonElement button
                ? button with { Key = chord }
                : element).ToList();

        private void RefreshLayoutKeyBindings()
        {
            // Held keys are released before the maps are cleared, so no button stays pressed once
            // its binding disappears.
            ReleaseHeldButtonKeys();
            _buttonKeyMap.Clear();
            _coinKeyMap.Clear();
            // The old accelerators are removed from RootGrid before the list is cleared; once
            // cleared, the references needed to detach them would be gone.
            foreach (KeyboardAccelerator accelerator in _layoutAccelerators)
            {
                RootGrid.KeyboardAccelerators.Remove(accelerator);
            }
            _layoutAccelerators.Clear();
            _fallbackKeyChords.Clear();

            foreach (EditorElement vm in _editorElements)
            {
                if (vm.Source is not ButtonElement button || button.Key is not { } chord)
                {
                    continue;
                }

                // Keys are (key, modifiers) pairs. Coins go to the coin map, plain buttons to the
                // button map, and notes get no entry here. If two buttons share a chord, the later
                // one in _editorElements wins.
                if (button.Coin is { } coin)
                {
                    _coinKeyMap[(chord.Key, chord.Modifiers)] = coin;
                }
                else if (button.Note is null)
                {
                    _buttonKeyMap[(chord.Key, chord.Modifiers)] = button.Button;
                }
            }

            // These run after both maps are filled, so they start from the complete set of layout
            // chords.
            AddClubStationKeyBindings();
            RegisterLayoutAccelerators();
        }

        private static bool IsKioskRequested()
        {
            // Only ever taken from the command line.
            return CommandLineArgs.HasFlag(KioskArgument);
        }

        private void EnterKiosk()
        {
            // The kiosk flag and the statistics override are set before SetEditMode, so both are
            // already in place when edit mode is switched off.
            _kioskMode = true;
            // In a kiosk the statistics strip is hidden whatever the user's
            // preference says; the override is never saved.
            _kioskStatsOverride = false;
            SetEditMode(false);

            // On a known arcade screen the window takes the kiosk chrome;
            // otherwise it simply goes fullscreen.
            if (TryGetArcadeWindowRect(out WinUIRectInt32 _))
            {
                ApplyKioskChrome();
            }
            else
            {
                SetFullscreen(true);
            }

            // Kiosk accelerators are registered last, after the window has taken its final kiosk
            // or fullscreen form.
            RegisterKioskAccelerators();
        }

        /// <summary>Lines describing the last skin import (skipped items, notes written); shown in the status bar.</summary>
        private List<string> NotesList { get; } = new();

        /// <summary>The folder the last file dialog picked from; the next dialog starts there.</summary>
        private string? _lastDialogDirectory;

        private void RememberDialogDirectory(string path) => _lastDialogDirectory = Path.GetDirectoryName(path);

        /// <summary>
        /// An open-file dialog over this window for the given (label, extensions) filters, starting in
        /// the last-used folder; null when cancelled.
        /// </summary>
        private Task<string?> PickFileAsync(params (string Label, string[] Extensions)[] filters)
        {
            var patterns = filters.Select(f => (f.Label, string.Join(";", f.Extensions.Select(x => "*" + x)))).ToArray();
            return Task.FromResult(Dorroren.WinUI.Interop.FileDialog.PickSingleFile(_hwnd, _lastDialogDirectory, patterns, "Open"));
        }

        /// <summary>Gets the notes file ready to be (re)written: its folder exists and the file is not read-only.</summary>
        private static bool PrepareImportNotesFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return !File.Exists(path) || !new FileInfo(path).IsReadOnly;
        }

        /// <summary>
        /// Copies one face (the base face or a skin) of another layout file into this layout as a new
        /// cabinet style: the user picks the face and names the style, the face's assets are copied in
        /// (each once), the editor switches to the new style and the import notes open in Notepad.
        /// </summary>
        private async Task ImportSkinFileAsync(string path, string label)
        {
            NotesList.Clear();
            LayoutBundle source;
            try { source = LayoutBundleReader.ReadFile(path); }
            catch (Exception ex)
            {
                await ShowErrorDialogAsync("Could not read layout", ex.Message);
                return;
            }
            var state = new CloneSkinDialogState
            {
                owner = this,
                faces = BuildSourceFaceList(source),
                faceCombo = new ComboBox { Header = "Face to copy", HorizontalAlignment = HorizontalAlignment.Stretch },
                nameBox = new TextBox { Header = "New cabinet style name" },
                errorBlock = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap },
                previousLabel = string.Empty,
                oldToNew = new Dictionary<string, string>(),
                source = source,
            };
            foreach (SourceFace face in state.faces) state.faceCombo.Items.Add(face.Label);
            state.faceCombo.SelectionChanged += state.OnFaceChanged;
            state.faceCombo.SelectedIndex = 0;
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(state.faceCombo);
            panel.Children.Add(state.nameBox);
            panel.Children.Add(state.errorBlock);
            var dialog = new ContentDialog
            {
                Title = "Import cabinet style",
                Content = panel,
                PrimaryButtonText = "Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            dialog.Closing += state.OnDialogClosing;
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            SourceFace chosen = state.faces[state.faceCombo.SelectedIndex];
            var elements = chosen.Elements.Select(e => RemapElementAssets(e, state.RemapAsset)).ToList();
            var skin = new LayoutSkin
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = state.nameBox.Text.Trim(),
                Elements = elements,
                CanvasWidth = chosen.CanvasW,
                CanvasHeight = chosen.CanvasH,
                BackgroundColour = chosen.Background,
            };
            _workingManifest = BuildCurrentManifest() with { Skins = _workingManifest!.Skins.Append(skin).ToList() };
            SwitchActiveSkin(skin.Id);
            MarkDirty();
            NotesList.Add($"- Imported \"{chosen.Label}\" as \"{skin.Name}\" with {state.oldToNew.Count} asset(s).");
            StatusText.Text = string.Join(" ", NotesList).TrimStart('-', ' ');
            string srcSha = GetDeclaredRomSha256(source.ProfileJson) ?? "(none)";
            string curSha = GetDeclaredRomSha256(_document.ProfileJson) ?? "(none)";
            // Notepad keeps the task open until it closes, so the window does not wait for it.
            _ = WriteImportNotesAsync(path, chosen.Label, srcSha, curSha);
        }

        private static VirtualKeyModifiers CurrentModifiers() => KeyChordInput.CurrentModifiers();

        /// <summary>The open document's decoded-bitmap cache (LayoutDocument.Invalidate drops one stale bitmap).</summary>
        private Rendering.LayoutDocument _assetCache => _document;
    }
}
