// Stand-in for TextMeshPro's Unity.TextMeshPro assembly, which is not rebuilt here:
// only the sprite asset members that DeckGlyphs, its host example and its tests call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    /// <summary>
    /// Unlike TextMeshPro's asset, this is no ScriptableObject.
    /// </summary>
    public class TMP_SpriteAsset : Object
    {
        public Texture spriteSheet;
        public Material material;

        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
    }

    public class TMP_SpriteCharacter
    {
        public string name { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
    }

    public class TMP_SpriteGlyph : Glyph { }
}
