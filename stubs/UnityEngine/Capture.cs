// Stand-in for Unity's screen, textures and screen capture (written for Neon Rain from how its scripts call it; not Unity's code).
using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed list of four modes whatever display is attached, unlike Unity, whose
        /// Screen.resolutions comes from the monitor.
        /// </summary>
        static readonly (int w, int h)[] modes = { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440) };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        // The monitor's modes, smallest first.
        public static Resolution[] resolutions => Array.ConvertAll(modes, m => new Resolution { width = m.w, height = m.h });

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0 && height > 0) { Screen.width = width; Screen.height = height; }
            fullScreenMode = fullscreenMode;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, while in Unity the answer depends on the graphics API in use.
        /// </summary>
        public static bool graphicsUVStartsAtTop => true;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal virtual SKImage Snapshot() => null;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        SKImage image;
        static Texture2D white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels(new[] { Color.white });
                    white.Apply(false, true);
                }
                return white;
            }
        }

        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are kept as Color values and no
        /// mipmaps are built, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels needs {pixels.Length} colours for a {width}x{height} texture");
            Array.Copy(colors, pixels, pixels.Length);
        }

        // Uploads the pixels; they stay kept for drawing even when made unreadable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                Color c = pixels[y * width + x];
                float a = Math.Clamp(c.a, 0f, 1f);
                int o = ((height - 1 - y) * width + x) * 4;          // row 0 is the image's bottom row
                bytes[o] = GuiDriver.Byte(c.r * a);
                bytes[o + 1] = GuiDriver.Byte(c.g * a);
                bytes[o + 2] = GuiDriver.Byte(c.b * a);
                bytes[o + 3] = GuiDriver.Byte(a);
            }
            image = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), bytes);
        }

        internal override SKImage Snapshot()
        {
            if (image == null) Apply();
            return image;
        }
    }

    public class RenderTexture : Texture
    {
        internal byte[] pixels;                                      // RGBA8, top row first

        /// <summary>
        /// Depth and format are ignored, so the texture is always a plain RGBA8 byte array with no
        /// depth buffer, unlike Unity.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public void Release() => pixels = null;

        internal byte[] Buffer() => pixels ??= new byte[width * height * 4];
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The PNG is rendered and written before this returns, whereas Unity saves the screenshot
        /// after the frame has finished rendering.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            using var bmp = GuiRaster.Render(Screen.width, Screen.height);
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)));
                File.WriteAllBytes(filename, data.ToArray());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"Failed to store screen shot ({filename}): {e.Message}");
            }
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            using var bmp = GuiRaster.Render(renderTexture.width, renderTexture.height);
            bmp.GetPixelSpan().CopyTo(renderTexture.Buffer());
        }
    }

    public static class ImageConversion
    {
        // Pixels come bottom row first (texture order); the JPEG is upright. Safe on any thread.
        public static byte[] EncodeArrayToJPG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            int w = (int)width, h = (int)height, stride = rowBytes > 0 ? (int)rowBytes : w * 4;
            var top = new byte[w * 4 * h];
            for (int y = 0; y < h; y++) System.Buffer.BlockCopy(array, (h - 1 - y) * stride, top, y * w * 4, w * 4);
            var handle = GCHandle.Alloc(top, GCHandleType.Pinned);
            try
            {
                using var pixmap = new SKPixmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), w * 4);
                using var data = pixmap.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
                return data.ToArray();
            }
            finally { handle.Free(); }
        }
    }

    // Rasterises the last Repaint's display list over a black frame (there is no 3D renderer).
    internal static class GuiRaster
    {
        internal static SKBitmap Render(int width, int height)
        {
            var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bmp);
            using var paint = new SKPaint { IsAntialias = true };
            canvas.Clear(SKColors.Black);
            foreach (var layer in GuiDriver.Layers)
                foreach (var cmd in layer.Commands) cmd.Draw(canvas, paint);
            canvas.Flush();
            return bmp;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;

        internal AsyncGPUReadbackRequest(byte[] data) { this.data = data; }

        public bool done => true;
        public bool hasError => data == null;

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        // Copies the pixels at once and calls back straight away.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // Only a RenderTexture read at mip 0 gives data here. Any other source gives a request
            // with hasError set, including a Texture2D that Unity could read back. dstFormat is
            // ignored.
            var pixels = (src as RenderTexture)?.pixels;
            var req = new AsyncGPUReadbackRequest(pixels == null || mipIndex != 0 ? null : (byte[])pixels.Clone());
            callback?.Invoke(req);
            return req;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => items == null ? Array.Empty<T>() : (T[])items.Clone();
    }
}
