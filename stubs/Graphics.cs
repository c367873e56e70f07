/*
 * Stand-in for the Unity engine's graphics and animation (UnityEngine, UnityEngine.Rendering):
 * colours, CPU textures with PNG through StbImageSharp and StbImageWriteSharp, sprites, materials
 * and property blocks, sprite renderers, an orthographic Camera that draws sprites into a texture,
 * particle systems, and an Animator that plays named states of its controller's clips.
 * Only members that the mod, the example and the tests call are here; see README.md.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        public static Color operator *(Color x, float d) { return new Color(x.r * d, x.g * d, x.b * d, x.a * d); }
        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
        public static bool operator ==(Color x, Color y)
        {
            return Mathf.Approximately(x.r, y.r) && Mathf.Approximately(x.g, y.g) && Mathf.Approximately(x.b, y.b) && Mathf.Approximately(x.a, y.a);
        }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public static implicit operator Color32(Color c)
        {
            return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        }
        static byte Byte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        public override string ToString() { return $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        /// <summary>
        /// Alpha here comes from each color key's own colour, since this stub has no alpha keys;
        /// Unity ignores the colour keys' alpha and takes alpha from separate alpha keys.
        /// </summary>
        public Color Evaluate(float time)
        {
            GradientColorKey[] keys = colorKeys.OrderBy(k => k.time).ToArray();
            if (keys.Length == 0) return Color.white;
            if (time <= keys[0].time) return keys[0].color;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    float t = (time - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time);
                    return keys[i - 1].color * (1 - t) + keys[i].color * t;
                }
            return keys[keys.Length - 1].color;
        }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    // Pixels are stored bottom row first, as the engine reads them.
    public class Texture : Object
    {
        internal Color32[] data;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        internal Texture(int width, int height) { this.width = width; this.height = height; data = new Color32[width * height]; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format, mipChain and linear arguments are ignored, so every texture here stores
        /// Color32 pixels with no mip levels.
        /// </summary>
        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public Color32[] GetPixels32() { return (Color32[])data.Clone(); }
        public void SetPixels32(Color32[] pixels) { Array.Copy(pixels, data, data.Length); }
        public void SetPixels(Color[] pixels) { for (int i = 0; i < data.Length; i++) data[i] = pixels[i]; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says, while Unity
        /// repeats them under Repeat; GetPixelBilinear reads its four texels through this method,
        /// so it clamps too.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return data[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = GetPixel(x0, y0) * (1 - fx) + GetPixel(x0 + 1, y0) * fx;
            Color top = GetPixel(x0, y0 + 1) * (1 - fx) + GetPixel(x0 + 1, y0 + 1) * fx;
            return bottom * (1 - fy) + top * fy;
        }
        /// <summary>
        /// Both Apply overloads do nothing here, because pixels are read straight from data; in
        /// Unity Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// With no active RenderTexture this stub throws, while Unity then reads from the screen.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    data[(destY + y) * width + destX + x] = from.data[((int)source.y + y) * from.width + (int)source.x + x];
        }
        internal void Load(int w, int h, byte[] rgbaTopDown)
        {
            width = w; height = h; data = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    data[y * w + x] = new Color32(rgbaTopDown[i], rgbaTopDown[i + 1], rgbaTopDown[i + 2], rgbaTopDown[i + 3]);
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                texture.Load(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            int w = texture.width, h = texture.height;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = texture.data[y * w + x];
                    int i = ((h - 1 - y) * w + x) * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        // The pivot is given normalised and kept in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = "" };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    // A material has the properties that were set on it.
    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        /// <summary>
        /// This is true here only for properties set through SetFloat, while Unity asks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(string property) { return floats.ContainsKey(property); }
        public float GetFloat(string property) { return floats.TryGetValue(property, out float v) ? v : 0; }
        public void SetFloat(string property, float value) { floats[property] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloatArray(string name, float[] value) { values[name] = (float[])value.Clone(); }
        public Color GetColor(string name) { return values.TryGetValue(name, out object v) ? (Color)v : Color.clear; }
        public float GetFloat(string name) { return values.TryGetValue(name, out object v) ? (float)v : 0; }
        public float[] GetFloatArray(string name) { return values.TryGetValue(name, out object v) ? (float[])v : null; }
    }

    public class Renderer : Component
    {
        Dictionary<string, object> block;
        public bool enabled = true;
        public int sortingLayerID, sortingOrder;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool HasPropertyBlock() { return block != null; }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values = block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new Dictionary<string, object>(properties.values); }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Vector3 scale = transform.lossyScale;
                Vector2 min = sprite.pivot * (-1f / sprite.pixelsPerUnit), size = sprite.rect.size * (1f / sprite.pixelsPerUnit);
                Vector3 a = transform.position + Vector3.Scale(scale, min), b = a + Vector3.Scale(scale, size);
                var result = new Bounds(a, Vector3.zero);
                result.Encapsulate(new Bounds(b, Vector3.zero));
                return result;
            }
        }

        // The sprite's colour at a world point, or clear when the point is outside it.
        internal Color Sample(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            if (flipX) local.x = -local.x;
            if (flipY) local.y = -local.y;
            float px = local.x * sprite.pixelsPerUnit + sprite.pivot.x, py = local.y * sprite.pixelsPerUnit + sprite.pivot.y;
            if (px < 0 || py < 0 || px >= sprite.rect.width || py >= sprite.rect.height) return Color.clear;
            return sprite.texture.GetPixel((int)(sprite.rect.x + px), (int)(sprite.rect.y + py)) * color;
        }
    }

    public static class SortingLayer
    {
        /// <summary>
        /// This returns the ID unchanged, while Unity returns the layer's order value, which is not
        /// its ID.
        /// </summary>
        public static int GetLayerValueFromID(int id) { return id; }
    }

    /// <summary>
    /// Particles never age out here: Emit raises the count without playing, and only Stop clears
    /// it, while Unity's default Stop lets live particles run out.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; particleCount = 0; }
        public void Emit(int count) { particleCount += count; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; }
        public bool isLooping { get; }
        public AnimationClip(string name, float length, bool looping) { this.name = name; this.length = length; isLooping = looping; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; }
        public RuntimeAnimatorController(string name, params AnimationClip[] clips) { this.name = name; animationClips = clips; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash, shortNameHash;
        public float normalizedTime;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    // One layer whose states are the controller's clips; a controller starts in its first clip.
    public sealed class Animator : Behaviour
    {
        const string Layer = "Base Layer";
        RuntimeAnimatorController controller;
        AnimationClip state;
        float time;
        public float speed = 1f;
        public bool fireEvents = true;
        public AnimatorCullingMode cullingMode;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; state = value?.animationClips.FirstOrDefault(); time = 0; }
        }
        public int layerCount => controller == null ? 0 : 1;
        public string GetLayerName(int layer) { return Layer; }

        // FNV-1a over the UTF-16 units of the name.
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        AnimationClip Find(int hash)
        {
            return controller?.animationClips.FirstOrDefault(c => StringToHash(c.name) == hash || StringToHash(Layer + "." + c.name) == hash);
        }
        public bool HasState(int layer, int stateID) { return layer == 0 && Find(stateID) != null; }
        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            AnimationClip found = Find(stateNameHash);
            if (found == null) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            state = found; time = normalizedTime;
        }
        public void Update(float deltaTime)
        {
            if (state != null) time += deltaTime * speed / Math.Max(0.01f, state.length);
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            return state == null ? default : new AnimatorStateInfo
            {
                fullPathHash = StringToHash(Layer + "." + state.name), shortNameHash = StringToHash(state.name), normalizedTime = time
            };
        }
        public string CurrentState => state?.name;
    }

    // Orthographic only: Render draws the sprite renderers it sees into targetTexture, nearest
    // texel, lowest sorting layer and order first.
    public sealed class Camera : Behaviour
    {
        float? fixedAspect;
        public bool orthographic = true;
        public float orthographicSize = 5f;
        public int cullingMask = -1;
        public Color backgroundColor = Color.clear;
        public RenderTexture targetTexture;

        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
        public float aspect
        {
            get => fixedAspect ?? (targetTexture != null ? targetTexture.width / (float)targetTexture.height : Screen.width / (float)Screen.height);
            set => fixedAspect = value;
        }

        Vector3 ViewportToWorld(float u, float v)
        {
            // Camera rotation is ignored here, because the view is offset from the position along
            // world x and y only.
            return transform.position + new Vector3((u - .5f) * 2 * orthographicSize * aspect, (v - .5f) * 2 * orthographicSize, 0);
        }
        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray(ViewportToWorld(position.x / Screen.width, position.y / Screen.height), transform.forward);
        }

        public void Render()
        {
            // With no targetTexture this stub throws, while Unity renders to the screen.
            RenderTexture target = targetTexture;
            SpriteRenderer[] visible = Resources.FindObjectsOfTypeAll<SpriteRenderer>()
                .Where(r => r.enabled && r.sprite != null && r.gameObject.activeInHierarchy && (cullingMask & (1 << r.gameObject.layer)) != 0)
                .OrderBy(r => r.sortingLayerID).ThenBy(r => r.sortingOrder).ThenByDescending(r => r.transform.position.z).ToArray();
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                {
                    Vector3 world = ViewportToWorld((x + .5f) / target.width, (y + .5f) / target.height);
                    Color c = backgroundColor;
                    foreach (SpriteRenderer renderer in visible)
                    {
                        Color s = renderer.Sample(world);
                        float alpha = s.a + c.a * (1 - s.a);
                        c = s * s.a + c * (1 - s.a);
                        c.a = alpha;
                    }
                    target.data[y * target.width + x] = c;
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Camera.Render sorts by each renderer's own layer and order, so a SortingGroup changes
    /// nothing here, unlike in Unity.
    /// </summary>
    public sealed class SortingGroup : Behaviour
    {
        public int sortingLayerID, sortingOrder;
    }
}
