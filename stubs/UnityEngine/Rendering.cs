// Stand-in for Unity's rendering objects (UnityEngine.Texture, Texture2D, RenderTexture, Graphics.Blit,
// ImageConversion, Sprite, Shader, Material, Renderer, MeshRenderer, SkinnedMeshRenderer, Mesh, MeshFilter,
// Camera): nothing is drawn, but textures keep real pixels (row 0 at the bottom, as in Unity), PNG/JPG
// decoding and PNG encoding go through StbImageSharp / StbImageWriteSharp, and Blit really rescales.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        Default = 7,
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2,
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        internal Color[] m_Pixels;

        internal Texture(int width, int height)
        {
            Resize(width, height);
        }

        public int width => m_Width;
        public int height => m_Height;

        internal void Resize(int width, int height)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            m_Pixels = new Color[m_Width * m_Height];
        }

        internal override Object ShallowCopy()
        {
            Texture copy = (Texture)base.ShallowCopy();
            copy.m_Pixels = (Color[])m_Pixels.Clone();
            return copy;
        }

        // Bilinear sample at normalized coordinates (u, v), clamped at the edges.
        internal Color Sample(float u, float v)
        {
            float x = Mathf.Clamp(u * m_Width - 0.5f, 0f, m_Width - 1);
            float y = Mathf.Clamp(v * m_Height - 0.5f, 0f, m_Height - 1);
            int x0 = (int)x, y0 = (int)y;
            int x1 = Math.Min(x0 + 1, m_Width - 1), y1 = Math.Min(y0 + 1, m_Height - 1);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(m_Pixels[y0 * m_Width + x0], m_Pixels[y0 * m_Width + x1], fx);
            Color top = Color.Lerp(m_Pixels[y1 * m_Width + x0], m_Pixels[y1 * m_Width + x1], fx);
            return Color.Lerp(bottom, top, fy);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height)
        {
        }

        /// <summary>
        /// This stub ignores textureFormat and mipChain and keeps every pixel as a float Color with
        /// no mip levels, unlike Unity, which allocates the texture in the given format and with a
        /// mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                m_Pixels[y * m_Width + x] = color;
            }
        }

        // Uploading to the GPU: nothing to do, the pixels are already the texture's.
        public void Apply()
        {
        }

        // Copies a rect of the active RenderTexture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null)
            {
                throw new InvalidOperationException("ReadPixels needs an active RenderTexture (no screen in the stand-in).");
            }
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < src.m_Width && sy < src.m_Height)
                    {
                        SetPixel(destX + x, destY + y, src.m_Pixels[sy * src.m_Width + sx]);
                    }
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG data and resizes the texture to the image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                int row = (img.Height - 1 - y) * img.Width * 4;
                for (int x = 0; x < img.Width; x++)
                {
                    int i = row + x * 4;
                    tex.m_Pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.m_Width, h = tex.m_Height;
            byte[] data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_Pixels[y * w + x];
                    int i = row + x * 4;
                    data[i] = c.r;
                    data[i + 1] = c.g;
                    data[i + 2] = c.b;
                    data[i + 3] = c.a;
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored here, unlike Unity, which creates a depth buffer of that
        /// many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call allocates a new RenderTexture and ignores format and readWrite, unlike Unity,
        /// which hands out a pooled texture matching the request when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                // This stub destroys the texture, unlike Unity, which returns it to the temporary
                // pool for reuse.
                Destroy(temp);
            }
        }
    }

    public static class Graphics
    {
        // Draws source over the whole of dest, rescaled with bilinear filtering.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.m_Height; y++)
            {
                for (int x = 0; x < dest.m_Width; x++)
                {
                    dest.m_Pixels[y * dest.m_Width + x] = source.Sample((x + 0.5f) / dest.m_Width, (y + 0.5f) / dest.m_Height);
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;

        private Sprite()
        {
        }

        public Texture2D texture => m_Texture;
        public Rect textureRect => m_Rect;

        /// <summary>
        /// The pivot is dropped in this stub, unlike Unity, which stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { m_Texture = texture, m_Rect = rect };
        }
    }

    public sealed class Shader : Object
    {
        private Shader()
        {
        }

        // Every built-in shader name is taken as present; one Shader object per name.
        public static Shader Find(string name)
        {
            // Any name, even one no shader has, gets a Shader here, unlike Unity, where Find
            // returns null for an unknown name.
            foreach (Object o in s_All)
            {
                if (o is Shader s && s.name == name)
                {
                    return s;
                }
            }
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private Color m_Color = Color.white;

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Shader shader => m_Shader;

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

        // Like Unity, the array is copied in and out.
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }
}
