/*
 * Drives DeckGlyphsPlugin through the stubbed engine as the game would: each test starts it on a
 * GameObject, creates the game's sprite asset before or after it, runs frames, then checks atlas
 * pixels and counts lines in the captured console log. The constructor clears the plugin's config
 * and captures output. Dispose removes the sprite assets, lets any plugin still waiting time out,
 * and restores glyph_map.json, which one test overwrites.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Xunit;

namespace DeckGlyphs.Tests
{
    /// <summary>Runs the plugin as BepInEx and the game join it: added to a GameObject, then frames.</summary>
    public class DeckGlyphsPluginTests : IDisposable
    {
        private static readonly string MapPath = Path.Combine(AppContext.BaseDirectory, "glyph_map.json");
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", DeckGlyphsPlugin.GUID + ".cfg");

        /// <summary>Sprite i lies at x = 4i, so the last reaches out of the 18x4 atlas.</summary>
        private static readonly string[] Sprites = { "texXBoxOneGlyphs_2", "texXBoxOneGlyphs_6", "texXBoxOneGlyphs_0", "Unmapped", "texXBoxOneGlyphs_3" };

        /// <summary>
        /// Read when each test is built, so Dispose can write back the map that
        /// Start_SkipsCommentsKeysWithoutValueAndMissingPngs replaces.
        /// </summary>
        private readonly string _map = File.ReadAllText(MapPath);
        private readonly StringWriter _log = new StringWriter();

        public DeckGlyphsPluginTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Each test starts from the config defaults; only UprightBumpers writes its own file.
            File.Delete(ConfigPath);
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            foreach (TMP_SpriteAsset sa in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>()) UnityEngine.Object.DestroyImmediate(sa);
            // The coroutine list is static, so a plugin still waiting would run on into the next
            // test; 121 seconds passes the 120-second give-up point.
            RunFrames(121f);
            File.WriteAllText(MapPath, _map);
        }

        private static void StartPlugin() => new GameObject().AddComponent<DeckGlyphsPlugin>();

        private static void RunFrames(float seconds)
        {
            // Half-second steps: RunFrames(3f) runs six frames and RunFrames(121f) runs 242.
            for (float t = 0; t < seconds; t += 0.5f) Time.RunFrame(0.5f);
        }

        /// <summary>
        /// A log holding the text once splits into two parts, giving 1.
        /// </summary>
        private int Count(string text) => _log.ToString().Split(text).Length - 1;

        /// <summary>The game's sprite asset; _6 finds its glyph by glyphIndex only.</summary>
        private static TMP_SpriteAsset CreateAsset()
        {
            // 18 pixels wide while five 4-pixel sprites need 20, so sprite 4's rect at x = 16 runs
            // two pixels past the edge.
            TMP_SpriteAsset sa = new TMP_SpriteAsset { name = "tmpsprXboxOneGlyphs", spriteSheet = new Texture2D(18, 4, TextureFormat.RGBA32, false), material = new Material() };
            sa.material.mainTexture = sa.spriteSheet;
            for (int i = 0; i < Sprites.Length; i++)
            {
                TMP_SpriteGlyph glyph = new TMP_SpriteGlyph { index = (uint)i, glyphRect = new GlyphRect(4 * i, 0, 4, 4) };
                sa.spriteGlyphTable.Add(glyph);
                // Sprite 1 (_6) gets no glyph reference, so the plugin can only reach its glyph
                // through glyphIndex.
                sa.spriteCharacterTable.Add(new TMP_SpriteCharacter { name = Sprites[i], glyphIndex = (uint)i, glyph = i == 1 ? null : glyph });
            }
            return sa;
        }

        /// <summary>The atlas pixel at (x, 0), the bottom left corner of sprite x / 4.</summary>
        private static Color Pixel(TMP_SpriteAsset sa, int x) => ((Texture2D)sa.spriteSheet).GetPixels()[x];

        [Fact]
        public void Start_LoadsEveryMappedGlyph()
        {
            StartPlugin();
            Assert.Equal(1, Count("Loaded 12 Deck glyph textures."));
        }

        [Fact]
        public void Waiting_RepaintsAnAssetThatAppearsLater_Once()
        {
            StartPlugin();
            RunFrames(3f);
            CreateAsset();
            Assert.Equal(0, Count("Repainted"));
            RunFrames(3f);
            Assert.Equal(1, Count("Repainted"));
        }

        [Fact]
        public void Waiting_GivesUpAfter120Seconds()
        {
            StartPlugin();
            RunFrames(119f);
            Assert.Equal(0, Count("Gave up"));
            RunFrames(2f);
            Assert.Equal(1, Count("Gave up: 'tmpsprXboxOneGlyphs' sprite asset never appeared."));
        }

        [Fact]
        public void Repaint_PaintsMappedRectsIntoANewAtlas()
        {
            TMP_SpriteAsset sa = CreateAsset();
            StartPlugin();

            // After the repaint, the sheet and the material must still point at one texture.
            Assert.Same(sa.spriteSheet, sa.material.mainTexture);
            // Pixel 0 is sprite 0 (_2), 4 is sprite 1 (_6), 12 is sprite 3 (Unmapped), and 17 lies
            // in sprite 4's rect; the three painted are _2, _6 and _0.
            Assert.Equal(new Color(1, 1, 1, 1), Pixel(sa, 0));
            Assert.Equal(1f, Pixel(sa, 4).a);   // found by glyphIndex
            Assert.Equal(0f, Pixel(sa, 12).a);  // no Deck texture
            Assert.Equal(0f, Pixel(sa, 17).a);  // rect out of the atlas
            Assert.Equal(1, Count("Repainted 3 glyphs on tmpsprXboxOneGlyphs (18x4)."));
        }

        [Fact]
        public void UprightBumpers_TurnsOnlyL1AndR1()
        {
            File.WriteAllText(ConfigPath, "[Tweaks]\nUpright Bumpers = true\n");
            TMP_SpriteAsset sa = CreateAsset();
            StartPlugin();

            // The turned sprites _2 and _6 come out with a partly transparent corner pixel, while
            // _0 at x = 8 keeps full alpha.
            Assert.InRange(Pixel(sa, 0).a, 0.1f, 0.9f);
            Assert.InRange(Pixel(sa, 4).a, 0.1f, 0.9f);
            Assert.Equal(1f, Pixel(sa, 8).a);
        }

        [Theory]
        [InlineData("glyph_map.json")]
        [InlineData("glyphs")]
        public void Start_WithoutMapOrGlyphs_LogsErrorAndPaintsNothing(string missing)
        {
            string path = Path.Combine(AppContext.BaseDirectory, missing);
            // Put back right after StartPlugin and before any assert, so a failing assert cannot
            // leave the map or folder missing.
            Directory.Move(path, path + ".off");
            CreateAsset();
            StartPlugin();
            Directory.Move(path + ".off", path);

            Assert.Equal(1, Count("Missing glyphs/ folder or glyph_map.json next to the DLL."));
            Assert.Equal(0, Count("Repainted"));
        }

        [Fact]
        public void Start_SkipsCommentsKeysWithoutValueAndMissingPngs()
        {
            // Of these four keys only texXBoxOneGlyphs_1 should load: the comment key and the null
            // value are skipped, and missing.png gives one warning.
            File.WriteAllText(MapPath, "{\n  \"_comment\": \"deck_a.png\",\n  \"texXBoxOneGlyphs_2\": null,\n"
                + "  \"texXBoxOneGlyphs_1\": \"deck_b.png\",\n  \"texXBoxOneGlyphs_7\": \"missing.png\"\n}\n");
            StartPlugin();

            Assert.Equal(1, Count("Loaded 1 Deck glyph textures."));
            Assert.Equal(1, Count("Glyph png not found"));
        }
    }
}
