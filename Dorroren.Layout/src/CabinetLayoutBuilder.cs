/*
 * Assembles the default cabinet panel in code. BuildStarter measures the reel symbol aspect with
 * SymbolAspect and passes a fixed four-coin table to BuildClassicElements. It wraps the returned
 * elements and canvas size in a LayoutManifest with SHA-256 ROM bindings, then packs it with
 * copies of the reel artwork and ROM images into a LayoutBundle. BuildClassicElements places
 * everything at fixed canvas coordinates and derives only the reel height, the nudge-row and
 * button-row Y values and the canvas size from the aspect. ClassicLegend, ClassicNudgeLamp and
 * ClassicButton stamp out the repeated shapes, and FitReels separately refits the reel windows of
 * an existing element list.
 */
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>
/// Builds the starter panel programmatically.
/// </summary>
public static class CabinetLayoutBuilder
{
    private const string RedLit = "#FFFF4040";

    private const string RedDim = "#553A0F0F";

    private const string OrangeLit = "#FFFFA22A";

    private const string OrangeDim = "#553A1F0A";

    private const string GreenLit = "#FF40D86F";

    private const string GreenDim = "#550E2D17";

    /// <summary>
    /// Virtual-key codes handed to KeyChord: 32 is space, 65 and 67 are the letters A and C, and 48
    /// to 57 are the digits 0 to 9.
    /// </summary>
    private const int VkSpace = 32;

    private const int VkA = 65;

    private const int VkBacktick = 223;

    private const int VkC = 67;

    private const int Vk0 = 48;

    private const int Vk1 = 49;

    private const int Vk2 = 50;

    private const int Vk3 = 51;

    private const int Vk7 = 55;

    private const int Vk8 = 56;

    private const int Vk9 = 57;

    /// <summary>
    /// ReelW is both the reel width and the symbol width. ReelTop and ReelH are the band that
    /// FitReels centres a refitted window on; BuildClassicElements places its reels from
    /// ClassicReelTop instead.
    /// </summary>
    private const double ReelW = 96.0;

    private const double ReelH = 264.0;

    private const double ReelGap = 12.0;

    private const double ReelTop = 200.0;

    private const double BtnW = 96.0;

    private const double BtnH = 56.0;

    /// <summary>
    /// Coin orifice size; CoinH also sets how far below the last coin row the price-of-play legend
    /// sits.
    /// </summary>
    private const double CoinW = 50.0;

    private const double CoinH = 34.0;

    /// <summary>
    /// Height of every nudge lamp; it is also part of the gap between the nudge row and the button
    /// row.
    /// </summary>
    private const double NudgeLampH = 40.0;

    private const double ClassicReelTop = 196.0;

    /// <summary>
    /// The two coin column X values; the centre value 556 is midway between them, (528 + 584) / 2.
    /// </summary>
    private const double ClassicCoinLeftX = 528.0;

    private const double ClassicCoinRightX = 584.0;

    private const double ClassicCoinCentreX = 556.0;

    private const double ClassicCoinRow0Y = 46.0;

    private const double ClassicCoinRowPitch = 38.0;

    /// <summary>Classic geometry the renderer applies inside each reel window.</summary>
    private static double ReelX(int i) => ReelGap + (i * (ReelW + ReelGap));

    /// <summary>
    /// Uses the same 108 pitch as ReelX, so column i starts at 12 + 108·i: column 5 starts at 552
    /// and column 6 at 660.
    /// </summary>
    private static double BtnX(int i) => ReelGap + (i * (BtnW + 12.0));

    /// <summary>
    /// Builds the starter cabinet as a <see cref="LayoutBundle"/>, with reels, buttons
    /// and ROM bindings baked in. Reels read flat at 3 visible rows and their height
    /// is FITTED to the GFX symbol aspect. <paramref name="reelTheme"/>'s symbols are the
    /// manifest order the cabinet menu and editor iterate. It also embeds the game ROM (and
    /// the sound ROM when supplied), keyed by filename, so a bundle is self-contained.
    /// </summary>
    public static LayoutBundle BuildStarter(
        RomProfile profile,
        byte[] gameRom,
        string gameRomFileName,
        byte[]? soundRom,
        string? soundRomFileName,
        string id,
        string name,
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> reelAssets,
        System.Collections.Generic.IReadOnlyDictionary<int, string> reelTheme,
        // Large games: the program spans two 16K images. Page B is bound as
        // its own manifest ROM, embedded, and named so EmulatorHost finds it.
        byte[]? gamePageBRom = null,
        string? gamePageBRomFileName = null)
    {
        System.ArgumentNullException.ThrowIfNull(profile);
        System.ArgumentNullException.ThrowIfNull(gameRom);
        System.ArgumentNullException.ThrowIfNull(reelAssets);
        System.ArgumentNullException.ThrowIfNull(reelTheme);

        // Only Classic cabinets get options that set FlatTop, plus exact image-button fit; every
        // other cabinet builds the plain starter layout.
        var classic = profile.Cabinet == Cabinet.Classic;
        // Takes the width:height of the first readable BMP in manifest order, or 1.0 if there is
        // none; this fixes the reel window height.
        var aspect = SymbolAspect(reelTheme, reelAssets);
        // The coins are 1p, 2p, 5p and 10p, low to high, on keys 7, 8, 9 and 0; four coins fill
        // two full orifice rows.
        var coins = new[]
        {
            (CoinDenomination.Coin1p, Vk7), (CoinDenomination.Coin2p, Vk8),
            (CoinDenomination.Coin5p, Vk9), (CoinDenomination.Coin10p, Vk0),
        };
        var built = BuildClassicElements(coins, aspect, profile.ReelRenderSymbolOffset,
            classic ? new ClassicLayoutOptions { FlatTop = true } : null);
        // Item1 is the element list; Item2 and Item3 are the canvas width and height.
        var elements = built.Item1;
        var canvasW = built.Item2;
        var canvasH = built.Item3;
        // The Sound binding is always listed, with a null hash when no sound ROM is given, while
        // GamePageB is added only when page-B bytes are supplied. Each hash is the SHA-256 hex of
        // the exact bytes embedded below.
        var manifest = new LayoutManifest
        {
            SchemaVersion = LayoutManifest.CurrentSchemaVersion,
            Id = id,
            Name = name,
            Cabinet = profile.Cabinet,
            CanvasWidth = canvasW,
            CanvasHeight = canvasH,
            BackgroundColour = "#FF15110B",
            Roms = gamePageBRom is null
                ? new[]
                {
                    new RomBinding(RomRole.Game, AssetHash.Sha256Hex(gameRom)),
                    new RomBinding(RomRole.Sound, soundRom is null ? null : AssetHash.Sha256Hex(soundRom)),
                }
                : new[]
                {
                    new RomBinding(RomRole.Game, AssetHash.Sha256Hex(gameRom)),
                    new RomBinding(RomRole.Sound, soundRom is null ? null : AssetHash.Sha256Hex(soundRom)),
                    new RomBinding(RomRole.GamePageB, AssetHash.Sha256Hex(gamePageBRom)),
                },
            ReelTheme = reelTheme,
            Elements = elements,
            // Classic cabinets are panel art + bitmap controls: buttons must
            // place their bitmaps exactly (stretching would smear the artwork),
            // like the device's activity_cabinet.xml. Vector cabinets (e.g.
            // Piggy) keep the default and fill their element bounds.
            ImageButtonFit = classic ? ImageButtonFit.Exact : null,
        };

        // ROM images are keyed by file name, ignoring case, so names that differ only in case
        // overwrite one another. A null gameRomFileName makes the indexer throw.
        var roms = new System.Collections.Generic.Dictionary<string, byte[]>(
            System.StringComparer.OrdinalIgnoreCase)
        {
            [gameRomFileName] = gameRom,
        };
        // An optional ROM is embedded only when both its bytes and its file name are given.
        if (soundRom is not null && soundRomFileName is not null)
        {
            roms[soundRomFileName] = soundRom;
        }

        if (gamePageBRom is not null && gamePageBRomFileName is not null)
        {
            roms[gamePageBRomFileName] = gamePageBRom;
        }

        // Copies reelAssets into a new case-insensitive dictionary, so the bundle does not share
        // the caller's instance. Keys that differ only in case make this constructor throw.
        var assets = new System.Collections.Generic.Dictionary<string, byte[]>(
            reelAssets, System.StringComparer.OrdinalIgnoreCase);
        return new LayoutBundle(manifest, assets, roms);
    }

    /// <summary>
    /// Canvas + element list for the classic Fruit Machine: win plan, win bank and credit
    /// meter, the insert-coin legend, coin orifices and price of play, three reels, the
    /// nudge lamps under the reels and the cabinet button row beneath them.
    /// </summary>
    /// <param name="coinsLowToHigh">Game coin table, low → high (item1 = denomination riding a CoinIn orifice, item2 = keyboard VK).</param>
    /// <param name="symbolAspect">Reel-strip symbol width:height; the window height is fitted to it so a rectangular symbol (Corella 1.0) isn't squashed.</param>
    /// <param name="symbolOffset">Classic start-up reel symbol offset (-0.5..0 − see <see cref="RomProfile.ReelRenderSymbolOffset"/>).</param>
    /// <param name="options">
    /// Nullable; null = the starter cabinet. <see cref="ClassicLayoutOptions.FlatTop"/>
    /// selects the flat-top variant: shifted reels, lamped legends and win rows, the
    /// options' nudge lamps and separate CANCEL and COLLECT buttons.
    /// </param>
    public static System.ValueTuple<System.Collections.Generic.IReadOnlyList<LayoutElement>, double, double>
        BuildClassicElements(
            System.Collections.Generic.IReadOnlyList<(CoinDenomination, int)> coinsLowToHigh,
            double symbolAspect,
            double symbolOffset,
            ClassicLayoutOptions? options = null)
    {
        System.ArgumentNullException.ThrowIfNull(coinsLowToHigh);

        // Every binding in options is ignored unless FlatTop is set, so options with FlatTop false
        // build the same panel as null.
        var flatTop = options?.FlatTop ?? false;
        // The flat-top variant shifts the reel windows and its nudge row right by 108.
        var reelShift = flatTop ? 108.0 : 0.0;
        // Reel HEIGHT from the GFX aspect: three 96px-wide symbols span 288 / aspect.
        var aspect = symbolAspect > 0.0 ? symbolAspect : 1.0;
        // Three 96-wide symbols span 288, so the height is 288 / aspect. An aspect of 1.0 gives
        // 288, 1.2 gives 240 and 0.75 gives 384.
        var reelH = System.Math.Round(288.0 / aspect, 1);
        var reelTop = ClassicReelTop;
        // This is the nudge-row Y: the reel bottom plus a 22 gap. At aspect 1.0 it is 196 + 288 +
        // 22 = 506.
        var nudgeY = System.Math.Round(reelTop + reelH + 22.0, 1);
        // This is the button-row Y: the nudge row plus the lamp height plus 22,
        // for example 506 + 40 + 22 = 568.
        var buttonY = System.Math.Round(nudgeY + NudgeLampH + 22.0, 1);

        var list = new System.Collections.Generic.List<LayoutElement>();

        // The win-row lamp lists reach the win plan only on flat-top; otherwise both stay null.
        list.Add(new StatsPanelElement
        {
            Id = ElementId.New(),
            Name = "Win plan",
            X = ReelGap,
            Y = 24.0,
            Width = 240.0,
            Height = 88.0,
            Kind = StatsPanelKind.WinPlan,
            WinRowLamps = flatTop ? options?.WinRowLamps : null,
            WinRowValueLamps = flatTop ? options?.WinRowValueLamps : null,
        });
        // The COLLECT legend sits 20 above the reel top, at 176, over the win bank; on flat-top a
        // CollectLamp turns it into a lamp.
        list.Add(ClassicLegend(flatTop, options?.CollectLamp, "COLLECT", 452, reelTop - 20, 158, 18));
        list.Add(new StatsPanelElement
        {
            Id = ElementId.New(),
            Name = "Win bank",
            X = 452,
            Y = reelTop,
            Width = 158,
            // Classic meters have no caption: the legends around the bank say what it is.
            Height = 84.0,
            Kind = StatsPanelKind.WinBank,
            ShowCaption = false,
        });
        // The BANK legend sits just under the 84-high bank at 196 + 86 = 282, leaving a 2-pixel
        // gap.
        list.Add(ClassicLegend(flatTop, options?.BankLamp, "BANK", 452, reelTop + 86, 158, 18));
        // The credit meter sits under the BANK legend at 196 + 108 = 304, narrower than the
        // 158-wide bank and indented from it.
        list.Add(new StatsPanelElement
        {
            Id = ElementId.New(),
            Name = "Credit meter",
            X = 474,
            Y = reelTop + 108,
            Width = 115,
            Height = 88,
            Kind = StatsPanelKind.CreditMeter,
        });

        // Insert-coin legend, coin bank, and price-of-play text.
        list.Add(new TextLabelElement
        {
            Id = ElementId.New(),
            Name = "Insert coin",
            X = ClassicCoinLeftX,
            Y = 24.0,
            Width = 106,
            Height = 16,
            Text = "INSERT COIN",
            FontSize = 13.0,
            Bold = true,
            Colour = "#F0B429",
            Align = TextAlign.Center,
        });
        // Coin orifices in rows of two. They carry denomination and keyboard chord only,
        // never a lamp.
        var count = coinsLowToHigh.Count;
        // Coin i goes to row i / 2 and column i % 2. With four coins, X runs 528, 584, 528, 584
        // and Y runs 46, 46, 84, 84. With three coins, the third lands alone at X 556 and Y 84.
        for (int i = 0; i < count; i++)
        {
            var row = i / 2;
            var col = i % 2;
            // A lone last coin is centred between the two columns.
            var orificeX = (i == count - 1 && count % 2 == 1) ? ClassicCoinCentreX
                : col == 0 ? ClassicCoinLeftX : ClassicCoinRightX;
            var orificeY = ClassicCoinRow0Y + (row * ClassicCoinRowPitch);
            var (denom, vk) = coinsLowToHigh[i];
            // Orifices set only Coin, position, size and Key: no Button, Caption or Lamp. An empty
            // coin table adds no orifices.
            list.Add(new ButtonElement
            {
                Id = ElementId.New(),
                Name = $"Coin {denom}",
                X = orificeX,
                Y = orificeY,
                Width = CoinW,
                Height = CoinH,
                // Pressing the coin orifice inserts the coin.
                Coin = denom,
                Key = new KeyChord(vk, 0),
            });
        }

        // Price-of-play legend sits below the last coin row.
        var pricePlayY = ClassicCoinRow0Y + (((count - 1) / 2) * ClassicCoinRowPitch) + CoinH + 8.0;
        // pricePlayY is the last row's Y plus the coin height plus 8: four coins give 46 + 38 + 34
        // + 8 = 126. With no coins, (0 - 1) / 2 truncates to 0 in C#, so the result matches one
        // row, at 88.
        list.Add(new PriceOfPlayElement
        {
            Id = ElementId.New(),
            Name = "Price of play",
            X = 506,
            Y = pricePlayY,
            Width = 150,
            Height = 16,
            Format = "{0} play {1}%",
            FontSize = 12.0,
            Colour = "#A89A78",
            Align = TextAlign.Center,
        });

        // Reels start at X 12, 120 and 228, or 120, 228 and 336 on flat-top. Each is 96 wide and
        // reelH high, from the classic top.
        for (int i = 0; i < 3; i++)
        {
            list.Add(new ReelElement
            {
                Id = ElementId.New(),
                Name = $"Reel {i + 1}",
                X = ReelX(i) + reelShift,
                Y = reelTop,
                Width = ReelW,
                Height = reelH,
                ReelIndex = i,
                // Three visible rows for every game.
                SymbolsInView = 3.0,
                SymbolOffset = symbolOffset,
            });
        }

        // Each nudge binding that is present is placed at a running X, so absent lamps close up
        // rather than leave holes.
        if (flatTop)
        {
            // Flat-top nudge row under the reels: only the lamps the options bind,
            // laid out left to right.
            var nudge = options?.NudgeLamps ?? FlatTopNudgeLamps.Default;
            // The row starts at 12 + 108 = 120, under the first shifted reel. NUDGE NOW advances X
            // by 80 (68 wide plus 12) and each numbered lamp by 52 (40 wide plus 12).
            double nx = ReelGap + reelShift;
            if (nudge.NudgeNow is { } nn)
            {
                list.Add(ClassicNudgeLamp(nn, "NUDGE NOW", nx, 68, nudgeY));
                nx += 80;
            }
            if (nudge.One is { } nOne)
            {
                list.Add(ClassicNudgeLamp(nOne, "1", nx, NudgeLampH, nudgeY));
                nx += 52;
            }
            if (nudge.Two is { } nTwo)
            {
                list.Add(ClassicNudgeLamp(nTwo, "2", nx, NudgeLampH, nudgeY));
                nx += 52;
            }
            if (nudge.Three is { } nThree)
            {
                list.Add(ClassicNudgeLamp(nThree, "3", nx, NudgeLampH, nudgeY));
                nx += 52;
            }
            if (nudge.TakeNudges is { } nTake)
            {
                // TAKE NUDGES comes last, so X is not advanced after it.
                list.Add(ClassicNudgeLamp(nTake, "TAKE NUDGES", nx, 76, nudgeY));
            }
        }
        else
        {
            // Nudge-lamp row under the reels; nudge-now is also the nudge deduct lamp.
            list.Add(ClassicNudgeLamp(new LampBinding(Port: 20, Bit: 4), "NUDGE NOW", ReelGap, 68, nudgeY));
            // These fixed X values repeat the flat-top spacing starting from 12: 12 + 80 = 92,
            // then 144, 196 and 248. The last lamp is 76 wide and ends at 324.
            list.Add(ClassicNudgeLamp(new LampBinding(Port: 21, Bit: 5), "1", 92, NudgeLampH, nudgeY));
            list.Add(ClassicNudgeLamp(new LampBinding(Port: 22, Bit: 6), "2", 144, NudgeLampH, nudgeY));
            list.Add(ClassicNudgeLamp(new LampBinding(Port: 17, Bit: 1), "3", 196, NudgeLampH, nudgeY));
            list.Add(ClassicNudgeLamp(new LampBinding(Port: 19, Bit: 3), "TAKE NUDGES", 248, 76, nudgeY));
        }

        // Button bank below the nudge row: hold 1/2/3, cancel/collect, auto start, start.
        if (flatTop)
        {
            // Flat-top: CANCEL and COLLECT are separate buttons at either end of the holds.
            list.Add(ClassicButton(0, CabinetButton.Cancel, "CANCEL", null, 22, 7, OrangeLit, OrangeDim, VkBacktick, buttonY));
            // The holds take columns 1 to 3 on keys 1 to 3, between CANCEL on backtick and COLLECT
            // on C. That makes the row seven buttons wide, so the canvas width uses column 6.
            list.Add(ClassicButton(1, CabinetButton.Hold1, "HOLD", "NUDGE", 20, 7, RedLit, RedDim, Vk1, buttonY));
            list.Add(ClassicButton(2, CabinetButton.Hold2, "HOLD", "NUDGE", 20, 6, RedLit, RedDim, Vk2, buttonY));
            list.Add(ClassicButton(3, CabinetButton.Hold3, "HOLD", "NUDGE", 20, 5, RedLit, RedDim, Vk3, buttonY));
            list.Add(ClassicButton(4, CabinetButton.Collect, "COLLECT", null, 23, 6, OrangeLit, OrangeDim, VkC, buttonY));
            list.Add(ClassicButton(5, CabinetButton.AutoStart, "AUTO", "START", 17, 6, GreenLit, GreenDim, VkA, buttonY));
            list.Add(ClassicButton(6, CabinetButton.Start, "START", null, 17, 7, RedLit, RedDim, VkSpace, buttonY));
        }
        else
        {
            list.Add(ClassicButton(0, CabinetButton.Hold1, "HOLD", "NUDGE", 20, 7, RedLit, RedDim, Vk1, buttonY));
            list.Add(ClassicButton(1, CabinetButton.Hold2, "HOLD", "NUDGE", 20, 6, RedLit, RedDim, Vk2, buttonY));
            list.Add(ClassicButton(2, CabinetButton.Hold3, "HOLD", "NUDGE", 20, 5, RedLit, RedDim, Vk3, buttonY));
            // A single CANCEL/COLLECT button drives the Collect input on the backtick key, so the
            // plain row has six buttons and the canvas width uses column 5.
            list.Add(ClassicButton(3, CabinetButton.Collect, "CANCEL", "COLLECT", 22, 7, OrangeLit, OrangeDim, VkBacktick, buttonY));
            list.Add(ClassicButton(4, CabinetButton.AutoStart, "AUTO", "START", 17, 6, GreenLit, GreenDim, VkA, buttonY));
            list.Add(ClassicButton(5, CabinetButton.Start, "START", null, 17, 7, RedLit, RedDim, VkSpace, buttonY));
        }

        // Width is the last button column plus its width plus a 12 margin: 552 + 96 + 12 = 660 on
        // the plain panel and 660 + 96 + 12 = 768 on flat-top.
        var canvasW = BtnX(flatTop ? 6 : 5) + BtnW + ReelGap;
        // Height is the button-row Y plus the button height plus a 24 bottom margin: at aspect
        // 1.0, 568 + 56 + 24 = 648.
        var canvasH = buttonY + BtnH + 24.0;

        return (list, canvasW, canvasH);
    }

    // Lit/dim amber for the lamped legends and the nudge lamps.
    private const string AmberLit = "#FFFFD24A";

    private const string AmberDim = "#553A2A0F";

    private static LayoutElement ClassicLegend(
        bool flatTop, LampBinding? lamp, string caption, double x, double y, double w, double h)
    {
        // Unlamped legend rows keep the starter cabinet's gold text; a lamped one (flat-top
        // meter rows, new-art cabinet meters) is the real lamp behind it — never both.
        if (!flatTop || lamp is null)
        {
            // Without flat-top, or with no lamp bound, the legend is bold gold text and any lamp
            // passed in is dropped.
            return new TextLabelElement
            {
                Id = ElementId.New(),
                Name = caption,
                X = x,
                Y = y,
                Width = w,
                Height = h,
                Text = caption,
                FontSize = 13.0,
                Bold = true,
                Colour = "#F0B429",
                Align = TextAlign.Center,
            };
        }
        // On flat-top, a bound lamp replaces the text with an amber lamp that has the same caption
        // and bounds.
        return new LampElement
        {
            Id = ElementId.New(),
            Name = caption,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Lamp = lamp,
            Caption = caption,
            OnColour = AmberLit,
            OffColour = AmberDim,
        };
    }

    /// <summary>
    /// Width comes before y in the parameter list. Callers pass the nudge-row Y as y,
    /// and every lamp is NudgeLampH high.
    /// </summary>
    private static LampElement ClassicNudgeLamp(LampBinding lamp, string caption, double x, double w, double y)
        => new()
        {
            Id = ElementId.New(),
            Name = caption,
            X = x,
            Y = y,
            Width = w,
            Height = NudgeLampH,
            Lamp = lamp,
            Caption = caption,
            OnColour = AmberLit,
            OffColour = AmberDim,
        };

    private static ButtonElement ClassicButton(
        int col, CabinetButton b, string caption, string? sub, int port, int bit,
        string? lit, string? dim, int vk, double y)
    {
        // Every button gets a lamp at (port, bit), a KeyChord(vk, 0) and its enum name as Name.
        // Only X depends on col, through BtnX(col).
        return new ButtonElement
        {
            Id = ElementId.New(),
            Name = b.ToString(),
            X = BtnX(col),
            Y = y,
            Width = BtnW,
            Height = BtnH,
            Button = b,
            Caption = caption,
            SubCaption = sub,
            Lamp = new LampBinding(Port: port, Bit: bit),
            LitColour = lit,
            DimColour = dim,
            Key = new KeyChord(vk, 0),
        };
    }

    /// <summary>Copy of <paramref name="els"/> with reel windows fitted to <paramref name="aspect"/>.</summary>
    internal static System.Collections.Generic.IReadOnlyList<LayoutElement> FitReels(
        System.Collections.Generic.IReadOnlyList<LayoutElement> els,
        double aspect,
        int symbolsInView,
        double symbolOffset)
    {
        // The renderer pads and shifts each strip by symbolOffset × the symbol
        // height, so the clipping window must span exactly symbolsInView rows:
        // height = symbolsInView × symbolWidth / aspect.
        var newH = System.Math.Round(symbolsInView * ReelW / aspect, 1);
        // Centres the new window on the 264-high band at 200. Three rows at aspect 1.0 give newH
        // 288 and newY 200 + (264 - 288) / 2 = 188, so a window taller than the band rises above
        // it.
        var newY = System.Math.Round(ReelTop + ((ReelH - newH) / 2.0), 1);

        // Non-reel elements pass through as the same instances, while each reel becomes a new
        // record via with. The input list and its elements are left unchanged.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            els,
            e => e is ReelElement re
                ? re with { SymbolsInView = symbolsInView, SymbolOffset = symbolOffset, Height = newH, Y = newY }
                : e));
    }

    /// <summary>
    /// width:height of one reel symbol, read from the theme's first readable bitmap — every
    /// symbol shares the same size, so one read covers the strip.
    /// Returns 1.0 when no bitmap header is readable.
    /// </summary>
    internal static double SymbolAspect(
        System.Collections.Generic.IReadOnlyDictionary<int, string> theme,
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> assets)
    {
        // Lowest manifest index with a readable BMP. 18/22 are the width/height
        // offsets of a BMP file (the info header follows the 14-byte file header).
        foreach (var cell in System.Linq.Enumerable.Select(
            System.Linq.Enumerable.OrderBy(theme, kv => kv.Key), kv => kv.Value))
        {
            // Skips a cell that is missing from assets, shorter than 26 bytes (the end of the
            // height field at 22), or not starting with the BM signature.
            if (assets.TryGetValue(cell, out var data) && data.Length >= 26 &&
                data[0] == (byte)'B' && data[1] == (byte)'M')
            {
                int w = System.BitConverter.ToInt32(data, 18);
                int h = System.BitConverter.ToInt32(data, 22);
                // A zero dimension moves on to the next symbol rather than dividing by zero.
                if (w != 0 && h != 0)
                {
                    // Abs covers a negative height, which BMP uses for top-down rows: a 120 by
                    // -100 image gives 1.2.
                    return System.Math.Abs((double)w / h);
                }
            }
        }

        // This is also reached for an empty theme; BuildClassicElements then treats symbols as
        // square and makes the reels 288 high.
        return 1.0;
    }
}
