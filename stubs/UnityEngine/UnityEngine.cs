// Stand-in for Unity's UnityEngine assembly, which is not rebuilt here: only what DeckGlyphs,
// its host example and its tests call. Time.RunFrame plays the engine's frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();

        public Object() { All.Add(this); }
        public string name { get; set; }
        public static void DestroyImmediate(Object obj) { All.Remove(obj); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        /// <summary>Creates the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            T component = Activator.CreateInstance<T>();
            // Only Awake runs in this stub; Unity also calls OnEnable at once and Start before the
            // component's first Update, and attaches the component to the GameObject.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Coroutine { }

    public class MonoBehaviour : Object
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        /// <summary>Runs the coroutine to its first yield at once; frames run the rest.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Step(routine);
            return new Coroutine();
        }

        private static void Step(IEnumerator routine) { if (routine.MoveNext()) Running.Add(routine); }

        internal static void RunCoroutines()
        {
            foreach (IEnumerator routine in Running.ToArray())
            {
                WaitForSeconds wait = routine.Current as WaitForSeconds;
                // This stub times WaitForSeconds by realtimeSinceStartup; Unity times it by scaled
                // game time.
                if (wait != null && Time.realtimeSinceStartup < wait.Until) continue;
                Running.Remove(routine);
                Step(routine);
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Until;
        public WaitForSeconds(float seconds) { Until = Time.realtimeSinceStartup + seconds; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Stand-in only: advances the engine clock by the given seconds and runs one frame.</summary>
        public static void RunFrame(float seconds)
        {
            realtimeSinceStartup += seconds;
            MonoBehaviour.RunCoroutines();
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>Pixels row by row, row 0 at the bottom as in Unity.</summary>
        internal Color32[] Pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity honours them; every
        /// texture holds plain Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        internal void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public Color[] GetPixels() => Array.ConvertAll(Pixels, p => new Color(p.r / 255f, p.g / 255f, p.b / 255f, p.a / 255f));
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, Pixels, (y + row) * width + x, blockWidth);
        }

        /// <summary>
        /// Empty in this stub, because SetPixels32 writes straight into the pixels that EncodeToPNG
        /// and GetPixels read; Unity needs Apply to upload changes, and makeNoLongerReadable is
        /// ignored here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            tex.Reinitialize(image.Width, image.Height);
            for (int i = 0; i < tex.Pixels.Length; i++)
            {
                int at = PngOffset(tex, i);
                tex.Pixels[i] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
            }
            // Unity returns false for data it cannot decode; this stub never returns false.
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            byte[] data = new byte[tex.Pixels.Length * 4];
            for (int i = 0; i < tex.Pixels.Length; i++)
            {
                Color32 p = tex.Pixels[i];
                new[] { p.r, p.g, p.b, p.a }.CopyTo(data, PngOffset(tex, i));
            }
            using (MemoryStream png = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }

        /// <summary>Byte offset of pixel i in a PNG's RGBA rows, which run top to bottom.</summary>
        private static int PngOffset(Texture2D tex, int i) => ((tex.height - 1 - i / tex.width) * tex.width + i % tex.width) * 4;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Texture mainTexture
        {
            // The getter throws KeyNotFoundException until a main texture is set, where Unity
            // gives null.
            get { return _textures["_MainTex"]; }
            set { SetTexture("_MainTex", value); }
        }

        /// <summary>
        /// Unity checks the shader's properties; here only textures set through SetTexture or
        /// mainTexture count.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public void SetTexture(string name, Texture value) { _textures[name] = value; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public uint index { get; set; }
        public GlyphRect glyphRect { get; set; }
    }
}
