// Stand-in for the Mogre renderer (Ogre3D for .NET): textures and their pixel buffers. A texture
// from an image file gets its size from the file's header; a manual texture gets unmanaged pixel
// memory that the game may lock and write, and a render target when it was made for rendering.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Mogre
{
    public enum PixelFormat
    {
        PF_UNKNOWN = 0,
        PF_R8G8B8 = 10,
        PF_A8R8G8B8 = 12,
        PF_A8B8G8R8 = 13,
        PF_FLOAT32_RGBA = 25,
    }

    public enum TextureType
    {
        TEX_TYPE_1D = 1,
        TEX_TYPE_2D = 2,
        TEX_TYPE_3D = 3,
        TEX_TYPE_CUBE_MAP = 4,
    }

    public enum TextureUsage
    {
        TU_STATIC = 1,
        TU_DYNAMIC = 2,
        TU_WRITE_ONLY = 4,
        TU_DYNAMIC_WRITE_ONLY_DISCARDABLE = 14,
        TU_AUTOMIPMAP = 0x100,
        TU_RENDERTARGET = 0x200,
        TU_DEFAULT = TU_AUTOMIPMAP | TU_STATIC | TU_WRITE_ONLY,
    }

    /// <summary>A region of pixels in memory. rowPitch counts pixels, as in Ogre.</summary>
    public struct PixelBox
    {
        public uint left, top, right, bottom, front, back;
        public IntPtr data;
        public PixelFormat format;
        public uint rowPitch;
        public uint slicePitch;

        public PixelBox(uint width, uint height, uint depth, PixelFormat pixelFormat, IntPtr pixelData)
        {
            left = 0;
            top = 0;
            front = 0;
            right = width;
            bottom = height;
            back = depth;
            data = pixelData;
            format = pixelFormat;
            rowPitch = width;
            slicePitch = width * height;
        }

        public uint Width { get { return right - left; } }
        public uint Height { get { return bottom - top; } }

        internal static int _bytesPerPixel(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.PF_R8G8B8: return 3;
                case PixelFormat.PF_FLOAT32_RGBA: return 16;
                default: return 4;
            }
        }
    }

    public class HardwareBuffer : IDisposable
    {
        public enum LockOptions
        {
            HBL_NORMAL,
            HBL_DISCARD,
            HBL_READ_ONLY,
            HBL_NO_OVERWRITE,
        }

        internal HardwareBuffer()
        {
        }

        public virtual void Unlock()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>The pixels of a texture, held in unmanaged memory while the texture lives.</summary>
    public class HardwarePixelBuffer : HardwareBuffer
    {
        readonly uint width, height;
        readonly PixelFormat format;
        readonly string textureName;
        readonly bool renderTarget;
        IntPtr memory;
        bool locked;
        RenderTexture target;

        internal HardwarePixelBuffer(string textureName, uint width, uint height, PixelFormat format, bool renderTarget)
        {
            this.textureName = textureName;
            this.width = width;
            this.height = height;
            this.format = format;
            this.renderTarget = renderTarget;
            // At least four bytes a pixel, whatever the format, for callers that write 32-bit pixels.
            long size = (long)System.Math.Max(1, width) * System.Math.Max(1, height) * System.Math.Max(4, PixelBox._bytesPerPixel(format));
            memory = Marshal.AllocHGlobal(new IntPtr(size));
            byte[] zero = new byte[System.Math.Min(size, 1 << 20)];
            for (long done = 0; done < size; done += zero.Length)
                Marshal.Copy(zero, 0, new IntPtr(memory.ToInt64() + done), (int)System.Math.Min(zero.Length, size - done));
        }

        public uint Width { get { return width; } }
        public uint Height { get { return height; } }
        internal bool IsDisposed { get { return memory == IntPtr.Zero; } }

        public IntPtr Lock(LockOptions options)
        {
            if (IsDisposed)
                throw new ObjectDisposedException("HardwarePixelBuffer");
            // The lock option is ignored: every option, HBL_DISCARD included, returns the same
            // memory with its contents kept, whereas Ogre hands the option to the render system,
            // and after a discard lock the old contents are not guaranteed.
            locked = true;
            return memory;
        }

        public PixelBox CurrentLock
        {
            get
            {
                if (!locked)
                    throw new Exception("OGRE EXCEPTION(7:InternalErrorException): Cannot get current lock: buffer not locked in HardwarePixelBuffer::getCurrentLock");
                return new PixelBox(width, height, 1, format, memory);
            }
        }

        public override void Unlock()
        {
            locked = false;
        }

        /// <summary>Copies the pixels into the caller's memory (same format; as much as fits the box).</summary>
        public void BlitToMemory(PixelBox dst)
        {
            if (IsDisposed)
                throw new ObjectDisposedException("HardwarePixelBuffer");
            // Unlike Ogre, which converts to dst.format and resamples when the sizes differ, this
            // stub copies raw bytes in the buffer's own format, clips to the smaller width and
            // height, and ignores dst.format and dst's left and top.
            int bpp = PixelBox._bytesPerPixel(format);
            uint rows = System.Math.Min(dst.Height, height);
            uint cols = System.Math.Min(dst.Width, width);
            byte[] row = new byte[cols * bpp];
            for (uint y = 0; y < rows; y++)
            {
                Marshal.Copy(new IntPtr(memory.ToInt64() + (long)y * width * bpp), row, 0, row.Length);
                Marshal.Copy(row, 0, new IntPtr(dst.data.ToInt64() + (long)y * dst.rowPitch * bpp), row.Length);
            }
        }

        /// <summary>The render target of a texture made with TU_RENDERTARGET (null otherwise).</summary>
        public RenderTexture GetRenderTarget()
        {
            if (!renderTarget || IsDisposed)
                return null;
            return target ?? (target = new RenderTexture(textureName, this));
        }

        /// <summary>Writes one colour into a rectangle of pixels.</summary>
        internal void _fill(int x, int y, int w, int h, float r, float g, float b, float a)
        {
            int bpp = PixelBox._bytesPerPixel(format);
            byte[] pixel = new byte[bpp];
            if (format == PixelFormat.PF_FLOAT32_RGBA)
            {
                Buffer.BlockCopy(new[] { r, g, b, a }, 0, pixel, 0, 16);
            }
            else
            {
                Func<float, byte> q = v => (byte)(System.Math.Max(0f, System.Math.Min(1f, v)) * 255);
                pixel[0] = q(r);
                pixel[1] = q(g);
                pixel[2] = q(b);
                if (bpp > 3)
                    pixel[3] = q(a);
            }
            for (int py = System.Math.Max(0, y); py < System.Math.Min((int)height, y + h); py++)
                for (int px = System.Math.Max(0, x); px < System.Math.Min((int)width, x + w); px++)
                    Marshal.Copy(pixel, 0, new IntPtr(memory.ToInt64() + ((long)py * width + px) * bpp), bpp);
        }

        /// <summary>Frees the pixels and the render target, when the texture goes.</summary>
        internal void _destroy()
        {
            if (target != null)
            {
                target.Dispose();
                target = null;
            }
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
        }
    }

    /// <summary>A shared pointer that is the pixel buffer itself.</summary>
    public class HardwarePixelBufferSharedPtr : HardwarePixelBuffer
    {
        internal HardwarePixelBufferSharedPtr(string textureName, uint width, uint height, PixelFormat format, bool renderTarget)
            : base(textureName, width, height, format, renderTarget)
        {
        }

        public HardwarePixelBuffer Target { get { return this; } }
    }

    public class TextureManager : ResourceManager
    {
        static TextureManager singleton;

        TextureManager()
        {
        }

        public static TextureManager Singleton
        {
            get { return singleton ?? (singleton = new TextureManager()); }
        }

        /// <summary>A texture with pixel memory of its own (and a render target with TU_RENDERTARGET).</summary>
        public TexturePtr CreateManual(string name, string group, TextureType texType, uint width, uint height, int numMipmaps, PixelFormat format, int usage)
        {
            TexturePtr t = new TexturePtr(name, group);
            // texType and numMipmaps are ignored, and only the TU_RENDERTARGET bit of usage is
            // read, so every manual texture here has one 2D level; Ogre uses these arguments to
            // build 1D, 3D or cube textures and mipmaps.
            t._setManual(width, height, format, (usage & (int)TextureUsage.TU_RENDERTARGET) != 0);
            _add(t);
            t.Load();
            return t;
        }

        /// <summary>
        /// The texture of that name, loaded from its image file. A missing file throws and leaves
        /// the unloaded entry registered, as in Ogre.
        /// </summary>
        public TexturePtr Load(string name, string group)
        {
            TexturePtr t = GetByName(name) as TexturePtr;
            if (t == null)
            {
                t = new TexturePtr(name, group);
                _add(t);
            }
            t.Load();
            return t;
        }
    }

    public class TexturePtr : ResourcePtr
    {
        uint width, height;
        /// <summary>
        /// A texture loaded from a file keeps this format whatever the image holds, while Ogre
        /// takes the format from the image.
        /// </summary>
        PixelFormat format = PixelFormat.PF_A8R8G8B8;
        bool manual, renderTarget;
        HardwarePixelBufferSharedPtr buffer;

        internal TexturePtr(string name, string group)
            : base(name, group)
        {
        }

        public uint Width { get { return width; } }
        public uint Height { get { return height; } }
        internal void _setManual(uint width, uint height, PixelFormat format, bool renderTarget)
        {
            manual = true;
            this.width = width;
            this.height = height;
            this.format = format;
            this.renderTarget = renderTarget;
        }

        public HardwarePixelBufferSharedPtr GetBuffer()
        {
            if (IsNull)
                return null;
            // One buffer serves the whole texture, whereas Ogre's getBuffer selects a face and a
            // mip level.
            return buffer ?? (buffer = new HardwarePixelBufferSharedPtr(Name, width, height, format, renderTarget));
        }

        protected override void LoadImpl()
        {
            if (manual)
                return;
            Stream s = ResourceGroupManager.Singleton._openResource(Name, Group) ?? ResourceGroupManager.Singleton._openResource(Name, null);
            if (s == null)
                throw new Exception("OGRE EXCEPTION(6:FileNotFoundException): Cannot locate resource " + Name + " in resource group " + Group + " or any other group. in ResourceGroupManager::openResource");
            // Only width and height come from the file and no pixels are decoded, so GetBuffer of
            // a loaded texture gives zeroed memory rather than the image that Ogre would upload.
            using (s)
                ImageHeader.ReadSize(s, out width, out height);
        }

        internal override void _destroy()
        {
            if (buffer != null)
                buffer._destroy();
            base._destroy();
        }
    }

    /// <summary>Reads an image's size from its header (DDS, PNG, JPEG, BMP, TGA).</summary>
    internal static class ImageHeader
    {
        public static void ReadSize(Stream s, out uint width, out uint height)
        {
            width = height = 0;
            MemoryStream m = new MemoryStream();
            s.CopyTo(m);
            byte[] d = m.ToArray();
            if (d.Length >= 20 && d[0] == 'D' && d[1] == 'D' && d[2] == 'S' && d[3] == ' ')
            {
                height = BitConverter.ToUInt32(d, 12);
                width = BitConverter.ToUInt32(d, 16);
            }
            else if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = BigEndian(d, 16);
                height = BigEndian(d, 20);
            }
            else if (d.Length >= 26 && d[0] == 'B' && d[1] == 'M')
            {
                width = (uint)System.Math.Abs(BitConverter.ToInt32(d, 18));
                height = (uint)System.Math.Abs(BitConverter.ToInt32(d, 22));
            }
            else if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length && d[i] == 0xFF)
                {
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (uint)((d[i + 5] << 8) | d[i + 6]);
                        width = (uint)((d[i + 7] << 8) | d[i + 8]);
                        break;
                    }
                    i += 2 + len;
                }
            }
            else if (d.Length >= 18)
            {
                // TGA has no magic number; its size sits at bytes 12 to 15.
                width = BitConverter.ToUInt16(d, 12);
                height = BitConverter.ToUInt16(d, 14);
            }
        }

        static uint BigEndian(byte[] d, int at)
        {
            return (uint)((d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]);
        }
    }
}
