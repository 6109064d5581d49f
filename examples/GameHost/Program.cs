// Plays BepInEx's and the game's part for DeckGlyphs: starts the plugin, runs frames, creates the game's
// sprite asset as its UI loads, and writes the atlas to a PNG once the plugin has repainted it.
using System;
using System.IO;
using DeckGlyphs;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

string output = args.Length > 0 ? args[0] : "atlas.png";
new GameObject().AddComponent<DeckGlyphsPlugin>();

TMP_SpriteAsset asset = null;
Texture blank = null;
// Stops once the plugin has swapped in a new atlas, or after 1300 frames of 0.1 s, that is 130 s.
for (int frame = 0; frame < 1300 && (asset == null || asset.spriteSheet == blank); frame++)
{
    if (frame == 5)
    {
        // The UI loads tmpsprXboxOneGlyphs: a blank atlas with its 12 sprites in a 4x3 grid of 64px cells.
        blank = new Texture2D(256, 192, TextureFormat.RGBA32, false);
        asset = new TMP_SpriteAsset { name = "tmpsprXboxOneGlyphs", spriteSheet = blank, material = new Material() };
        asset.material.mainTexture = blank;
        for (int i = 0; i < 12; i++)
        {
            // Cell i sits at column i % 4, row i / 4, inset by 8px: sprite 5 gets (72, 72, 48,
            // 48).
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph { index = (uint)i, glyphRect = new GlyphRect(i % 4 * 64 + 8, i / 4 * 64 + 8, 48, 48) };
            asset.spriteGlyphTable.Add(glyph);
            asset.spriteCharacterTable.Add(new TMP_SpriteCharacter { name = "texXBoxOneGlyphs_" + i, glyph = glyph, glyphIndex = (uint)i });
        }
    }
    Time.RunFrame(0.1f);
}

File.WriteAllBytes(output, ((Texture2D)asset.spriteSheet).EncodeToPNG());
Console.WriteLine("Wrote " + output);
