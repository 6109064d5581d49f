using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace DeckGlyphs
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class DeckGlyphsPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.BriviTo.deckglyphs";
        public const string NAME = "SteamGlyphs";
        public const string VERSION = "1.1.0";

        private const string TargetSpriteAsset = "tmpsprXboxOneGlyphs";


        internal static ManualLogSource Log;

        private bool _patched;
        private bool _uprightBumpers;
        private readonly Dictionary<string, Texture2D> _deckByGlyphName =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        // Grad, um die die Deck-Texturen der Bumper vor dem Einzeichnen gedreht werden,
        // Um sie gerade wirken zu lassen. Nur aufgeführte Glyphen.
        private static readonly Dictionary<string, float> BumperRotation =
           new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                { "texXBoxOneGlyphs_2", -20.4f },
                { "texXBoxOneGlyphs_6",  20.4f }
            };


        private void Awake()
        {
            Log = Logger;
            _uprightBumpers = Config.Bind("Tweaks", "Upright Bumpers", false,
                "Rotate both R1 and L1 to be more upright").Value;
            LoadDeckTextures();
            // Without any textures the coroutine is never started, so the atlas stays untouched.
            if (_deckByGlyphName.Count == 0)
            {
                Log.LogError("No Deck glyphs loaded; check the glyphs/ folder and glyph_map.json.");
                return;
            }

            StartCoroutine(PatchWhenReady());
        }

        /// <summary>Liest alle geladenen Deck -glyph pngs aus und speichert sie.</summary>
        private void LoadDeckTextures()
        {
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string glyphDir = Path.Combine(dllDir, "glyphs");
            string mapPath = Path.Combine(dllDir, "glyph_map.json");

            if (!Directory.Exists(glyphDir) || !File.Exists(mapPath))
            {
                Log.LogError("Missing glyphs/ folder or glyph_map.json next to the DLL.");
                return;
            }

            // Flache Json Map: Glyphenname -> Deck-png-Dateiname. Überspringt Schlüssel, die mit "_" beginnen
            foreach (var kv in ReadFlatJson(File.ReadAllText(mapPath)))
            {
                if (kv.Key.StartsWith("_")) continue;
                string png = Path.Combine(glyphDir, kv.Value);
                if (!File.Exists(png))
                {
                    Log.LogWarning("Glyph png not found: " + png);
                    continue;
                }
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(File.ReadAllBytes(png));
                tex.wrapMode = TextureWrapMode.Clamp;
                // A repeated key, in any letter case, replaces the earlier texture.
                _deckByGlyphName[kv.Key] = tex;
            }

            Log.LogInfo("Loaded " + _deckByGlyphName.Count + " Deck glyph textures.");
        }

        /// <summary>
        /// Spriteschriften werden nach dem szenenstart geladen, also warten bis die texture gefunden wird und dann patchen und loop exit
        /// </summary>
        private IEnumerator PatchWhenReady()
        {
            // Real time, so the 120 s limit is unaffected by Time.timeScale.
            float deadline = Time.realtimeSinceStartup + 120f;
            // The loop ends as soon as one pass paints any instance. Instances loaded after that
            // are never repainted.
            while (!_patched && Time.realtimeSinceStartup < deadline)
            {
                if (TryPatch()) yield break;
                yield return new WaitForSeconds(0.5f);
            }
            if (!_patched)
                Log.LogWarning("Gave up: '" + TargetSpriteAsset + "' sprite asset never appeared.");
        }

        /// <summary>
        /// Find every loaded instance of the target sprite asset and repaint its atlas.
        /// </summary>
        private bool TryPatch()
        {
            bool painted = false;
            foreach (TMP_SpriteAsset sa in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
            {
                // The name comparison is exact and case-sensitive, unlike the glyph-name lookup.
                if (sa == null || sa.name != TargetSpriteAsset) continue;
                try
                {
                    RepaintAtlas(sa);
                    // Counts as success even if no glyph rect matched a Deck texture.
                    painted = true;
                }
                catch (Exception ex)
                {
                    // A failure on one instance does not stop the remaining instances.
                    Log.LogError("Failed to repaint " + sa.name + ": " + ex);
                }
            }

            if (painted)
            {
                _patched = true;
                Log.LogInfo("Deck glyphs applied.");
            }
            return painted;
        }

        /// <summary>
        /// Build a fresh transparent atlas of the original size, paint every glyph rect
        ///   that has a matching Deck texture, and swap it into the sprite asset and its
        ///   material. The UV rects stay as they are.
        /// </summary>
        private void RepaintAtlas(TMP_SpriteAsset sa)
        {
            Texture2D orig = sa.spriteSheet as Texture2D;
            // If spriteSheet is missing or not a Texture2D, a 1024x1024 atlas is assumed and glyph
            // rects are checked against that size.
            int aw = orig != null ? orig.width : 1024;
            int ah = orig != null ? orig.height : 1024;

            Texture2D atlas = new Texture2D(aw, ah, TextureFormat.RGBA32, false);
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.filterMode = FilterMode.Bilinear;   // glyphs are small; smooth the downsample
            // start with a fully transparent atlas
            atlas.SetPixels32(new Color32[aw * ah]);

            int painted = 0;
            IList<TMP_SpriteCharacter> chars = sa.spriteCharacterTable;
            for (int i = 0; i < chars.Count; i++)
            {
                TMP_SpriteCharacter c = chars[i];
                if (c == null || string.IsNullOrEmpty(c.name)) continue;

                Texture2D deck;
                if (!_deckByGlyphName.TryGetValue(c.name, out deck) || deck == null) continue;

                // Find the target rect: Character's glyph attached, or fall back to its glyphIndex
                UnityEngine.TextCore.GlyphRect r = c.glyph != null
                    ? c.glyph.glyphRect
                    : FindRect(sa, c.glyphIndex);
                // An all-zero rect from FindRect means no glyph with that index exists.
                if (r.width <= 0 || r.height <= 0) continue;

                // Sanity check: rect must lie inside the atlas
                if (r.x < 0 || r.y < 0 || r.x + r.width > aw || r.y + r.height > ah) continue;

                Color[] src = deck.GetPixels();
                float degrees;
                if (_uprightBumpers && BumperRotation.TryGetValue(c.name, out degrees))
                    src = Rotate(src, deck.width, deck.height, degrees);

                atlas.SetPixels32(r.x, r.y, r.width, r.height,
                    Resample(src, deck.width, deck.height, r.width, r.height));
                painted++;
            }

            // Uploads the pixels without mipmaps and keeps the texture readable.
            atlas.Apply(false, false);

            // Both the sprite asset and its material must point at the new atlas, because
            // rendering reads the texture from the material.
            sa.spriteSheet = atlas;
            Material mat = sa.material;
            if (mat != null)
            {
                mat.mainTexture = atlas;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", atlas);
            }

            Log.LogInfo("Repainted " + painted + " glyphs on " + sa.name + " (" + aw + "x" + ah + ").");
        }

        /// <summary>Look up a glyph rect by its index inside the sprite asset's glyph table.</summary>
        private static UnityEngine.TextCore.GlyphRect FindRect(TMP_SpriteAsset sa, uint glyphIndex)
        {
            var glyphs = sa.spriteGlyphTable;
            for (int i = 0; i < glyphs.Count; i++)
                if (glyphs[i] != null && glyphs[i].index == glyphIndex) return glyphs[i].glyphRect;
            return new UnityEngine.TextCore.GlyphRect(0, 0, 0, 0);
        }

        /// <summary>Bilinear rotation of a color array about the image center.</summary>
        private static Color[] Rotate(Color[] sp, int w, int h, float deg)
        {
            Color[] dp = new Color[w * h];
            float rad = deg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            float ox = (w - 1) * 0.5f, oy = (h - 1) * 0.5f;
            for (int y = 0; y < h; y++)
            {
                float dy = y - oy;
                for (int x = 0; x < w; x++)
                {
                    float dx = x - ox;
                    // Inverse mapping: each destination pixel samples the source at its coordinate
                    // rotated back about the centre, so the output has no holes. For a 5x5 image
                    // (centre 2,2) at 90 degrees, destination (4,2) reads source (2,0).
                    float sx = ox + cos * dx + sin * dy;
                    float sy = oy - sin * dx + cos * dy;
                    // Samples outside the source become transparent, so the corners of a rotated
                    // glyph are empty.
                    if (sx < 0 || sx > w - 1 || sy < 0 || sy > h - 1) { dp[y * w + x] = new Color(0, 0, 0, 0); continue; }
                    int x0 = (int)sx, y0 = (int)sy;
                    // At the last column or row, x1/y1 fall back to the same pixel so the index
                    // stays in range.
                    int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
                    float fx = sx - x0, fy = sy - y0;
                    Color a = Color.Lerp(sp[y0 * w + x0], sp[y0 * w + x1], fx);
                    Color b = Color.Lerp(sp[y1 * w + x0], sp[y1 * w + x1], fx);
                    dp[y * w + x] = Color.Lerp(a, b, fy);
                }
            }
            return dp;
        }

        /// <summary>Bilinear downsample, returns pixel array for SetPixels32.</summary>
        private static Color32[] Resample(Color[] sp, int sw, int sh, int w, int h)
        {
            Color32[] dp = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Maps pixel centres to pixel centres. For sh=64, h=32, row 0 gives sy = 0.5*64/32
                // - 0.5 = 0.5, blending source rows 0 and 1 equally. When upscaling, sy can go
                // below 0; the clamps then hold row 0.
                float sy = (y + 0.5f) * sh / h - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, sh - 1);
                int y1 = Mathf.Clamp(y0 + 1, 0, sh - 1);
                float fy = Mathf.Clamp01(sy - y0);
                for (int x = 0; x < w; x++)
                {
                    float sx = (x + 0.5f) * sw / w - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, sw - 1);
                    int x1 = Mathf.Clamp(x0 + 1, 0, sw - 1);
                    float fx = Mathf.Clamp01(sx - x0);
                    Color a = Color.Lerp(sp[y0 * sw + x0], sp[y0 * sw + x1], fx);
                    Color b = Color.Lerp(sp[y1 * sw + x0], sp[y1 * sw + x1], fx);
                    dp[y * w + x] = Color.Lerp(a, b, fy);
                }
            }
            return dp;
        }

        /// <summary>
        /// Extract `"key": "value"` pairs from a very small Flat Json object using char offsets
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ReadFlatJson(string json)
        {
            var list = new List<KeyValuePair<string, string>>();
            int idx = 0;
            while (true)
            {
                int keyStart = json.IndexOf('"', idx);
                if (keyStart < 0) break;
                int keyEnd = json.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) break;
                string key = json.Substring(keyStart + 1, keyEnd - keyStart - 1);

                int colon = json.IndexOf(':', keyEnd);
                if (colon < 0) break;

                // check whether the next quote belongs to this entry
                int nextNewline = json.IndexOf('\n', keyEnd);   // end of the key's line
                int valStart = json.IndexOf('"', colon);
                if (valStart < 0) break;
                // Only a string value on the same line as its key is accepted. Otherwise the
                // search resumes right after the key, so a quote on a later line is read as the
                // next key.
                if (nextNewline >= 0 && valStart > nextNewline)
                {
                    idx = keyEnd + 1;   // no value on this line; skip this key
                    continue;
                }
                int valEnd = json.IndexOf('"', valStart + 1);
                if (valEnd < 0) break;

                list.Add(new KeyValuePair<string, string>(key, json.Substring(valStart + 1, valEnd - valStart - 1)));
                idx = valEnd + 1;
            }
            return list;
        }
    }
}
