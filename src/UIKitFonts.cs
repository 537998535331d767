using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace ForgeUI
{
    /// <summary>The kit's own fonts, and the game's beside them as fallbacks.</summary>
    /// <remarks>
    /// Each face is its own TMP font asset with the next one after it as a fallback
    /// (<see cref="TMP_FontAsset.fallbackFontAssetTable"/>): Latin, then symbols, then Chinese, then
    /// the game's own font. TMP looks through the fallbacks whenever the primary is missing a character.
    ///
    /// The materials here are copies of the game's with a new atlas on them, so the shader behaves as
    /// everywhere else in the game.
    /// </remarks>
    internal static class UIKitFonts
    {
        /// <summary>What a language registered with the kit draws with.</summary>
        /// <remarks>
        /// Regular and Bold each fall back through symbols and Chinese to the game's font
        /// (<see cref="For"/>).
        /// </remarks>
        internal sealed class Set
        {
            internal TMP_FontAsset Regular;
            internal TMP_FontAsset Bold;
        }

        /// <summary>
        /// Glyphs are sampled at a point size of 48 with 5 pixels of padding, into a dynamic atlas
        /// of 1024 by 1024.
        /// </summary>
        private const int Sampling = 48;
        private const int Padding = 5;
        private const int Atlas = 1024;

        private static Font _latin;
        private static Font _latinBold;
        private static Font _symbols;
        private static Font _symbolsBold;
        private static Font _chinese;
        private static Font _chineseBold;
        /// <summary>
        /// Load runs only once. After a missing bundle, _missing makes every later call fail
        /// without looking at the disk again.
        /// </summary>
        private static bool _loaded;
        private static bool _missing;

        /// <summary>The kit's fonts, with the game's font behind them as a fallback.</summary>
        /// <param name="game">The game's font the kit's fonts fall back to.</param>
        /// <param name="material">The game's material for it; each kit font gets a copy of it.</param>
        /// <returns>
        /// The kit's fonts, or null when they cannot be made (the font bundle is missing, or something
        /// went wrong making them); the fault was already reported.
        /// </returns>
        internal static Set For(TMP_FontAsset game, Material material)
        {
            // Keyed by the game font's pointer: a new Il2Cpp wrapper may be made for the same object.
            if (ByGameFont.TryGetValue(game.Pointer, out (TMP_FontAsset Font, Set Set) made)
                && made.Font != null)
            {
                // Still alive; a set whose fonts were destroyed is made again.
                if (made.Set == null || made.Set.Regular != null && made.Set.Bold != null)
                {
                    return made.Set;
                }
            }

            Set set = null;

            try
            {
                if (Load())
                {
                    // The fonts are built from the back of the chain: each asset needs its
                    // fallback to exist already, so the Chinese fonts come first, then Symbols,
                    // then Latin.
                    TMP_FontAsset cn = Make(_chinese, material, game, "Chinese");
                    TMP_FontAsset cnBold = Make(_chineseBold, material, game, "ChineseBold");
                    TMP_FontAsset symbols = Make(_symbols, material, cn, "Symbols");
                    TMP_FontAsset symbolsBold = Make(_symbolsBold, material, cnBold, "SymbolsBold");

                    set = new Set
                    {
                        Regular = Make(_latin, material, symbols, "Latin"),
                        Bold = Make(_latinBold, material, symbolsBold, "LatinBold"),
                    };
                }
            }
            catch (Exception exception)
            {
                set = null;
                Plugin.Error("ui-kit-fonts-could-not-be-made", $"Kit fonts could not be made; the game's font is used: {exception}");
            }

            // The result is cached even when it is null, with the game font kept beside it so its
            // liveness can be checked.
            ByGameFont[game.Pointer] = (game, set);
            return set;
        }

        private static bool Load()
        {
            if (_loaded)
            {
                return !_missing;
            }

            _loaded = true;
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".",
                "fonts", "ForgeUI-fonts.bundle");

            if (!File.Exists(path))
            {
                _missing = true;
                Plugin.Error("ui-no-text-that-asks-kits-font",
                    $"No {path}; text that asks for the kit's font uses the game's font.");
                return false;
            }

            // An exception thrown from here on is caught in For, but _loaded stays true, so later
            // calls return true with fonts that may be null.
            AssetBundle bundle = ForgeCore.Assets.Load("EvtaNix.ForgeUI", path);

            if (bundle is null)
            {
                throw new InvalidOperationException($"the font bundle cannot be opened");
            }

            _latin = Font(bundle, "Rajdhani-Medium.ttf");
            _latinBold = Font(bundle, "Rajdhani-SemiBold.ttf");
            _symbols = Font(bundle, "ForgeUISymbols-Medium.ttf");
            _symbolsBold = Font(bundle, "ForgeUISymbols-SemiBold.ttf");
            _chinese = Font(bundle, "GlowSansSC-Condensed-Medium-common.ttf");
            _chineseBold = Font(bundle, "GlowSansSC-Condensed-Bold-common.ttf");
            return true;
        }

        private static Font Font(AssetBundle bundle, string file)
        {
            // Kept loaded: the kit's font assets are made from it.
            Font font = ForgeCore.Assets.Get<Font>("EvtaNix.ForgeUI", bundle, $"Assets/Fonts/{file}");

            if (font is null)
            {
                throw new InvalidOperationException($"the font bundle has no {file}");
            }

            // HideAndDontSave keeps the fonts across scene loads; Unity does not unload them.
            font.hideFlags = HideFlags.HideAndDontSave;
            return font;
        }

        /// <summary>A font asset for one of the kit's files, with <paramref name="fallback"/> behind it in the fallback list.</summary>
        /// <param name="font">The font file's font.</param>
        /// <param name="material">The game's font material, copied with this font's atlas behind it.</param>
        /// <param name="fallback">The asset tried for anything this file does not cover.</param>
        private static TMP_FontAsset Make(Font font, Material material, TMP_FontAsset fallback, string name)
        {
            TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(font, Sampling, Padding,
                GlyphRenderMode.SDFAA, Atlas, Atlas, AtlasPopulationMode.Dynamic, true);

            if (asset is null)
            {
                throw new InvalidOperationException($"TextMesh Pro could not make a font asset of {font.name}");
            }

            asset.name = $"ForgeUI.{name}";
            asset.hideFlags = HideFlags.HideAndDontSave;
            Texture2D atlas = asset.atlasTexture;

            // The game's material, re-pointed at this font's atlas: the shader and its state
            // behave as everywhere else the game draws text.
            Material copy = new Material(material)
            {
                name = $"ForgeUI.{name}.Material",
                hideFlags = HideFlags.HideAndDontSave,
            };
            copy.SetTexture("_MainTex", atlas);
            copy.SetFloat("_TextureWidth", atlas.width);
            copy.SetFloat("_TextureHeight", atlas.height);

            // The gradient scale is the atlas padding plus one.
            copy.SetFloat("_GradientScale", 6f);

            Material stock = asset.material;
            asset.material = copy;

            // The asset's own default material is no longer used.
            if (stock != null && !stock.WasCollected)
            {
                UnityEngine.Object.Destroy(stock);
            }

            Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbacks
                = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
            fallbacks.Add(fallback);
            // A new list holds only the one fallback, which gives each asset exactly one next step
            // in the chain.
            asset.fallbackFontAssetTable = fallbacks;
            return asset;
        }

        /// <summary>The kit fonts made for each game font (see <see cref="For"/>), with that font beside them.</summary>
        private static readonly Dictionary<nint, (TMP_FontAsset Font, Set Set)> ByGameFont
            = new Dictionary<nint, (TMP_FontAsset, Set)>();
    }
}
