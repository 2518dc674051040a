// Stand-in for the Mogre renderer (Ogre3D for .NET): render targets (window, render textures,
// multi render targets) and their viewports. Nothing is drawn. The one exception: a viewport with
// material scheme "render_depth_only" writes the world point its camera looks at into its target's
// pixels (x, y, z, 1 as floats), which the game reads back to pick the ground under a click.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Mogre
{
    public class RenderTarget : IDisposable
    {
        static long nextPtr = 1;

        readonly string name;
        readonly uint width, height;
        readonly List<Viewport> viewports = new List<Viewport>();
        long ptr;
        bool autoUpdated = true;
        bool active = true;

        // Frame statistics.
        readonly Stopwatch fpsClock = Stopwatch.StartNew();
        int framesThisSecond;
        float lastFps;

        internal RenderTarget(string name, uint width, uint height)
        {
            this.name = name;
            this.width = width;
            this.height = height;
            ptr = System.Threading.Interlocked.Increment(ref nextPtr);
            RenderSystem._targets.Add(this);
        }

        public string Name { get { return name; } }
        public virtual uint Width { get { return width; } }
        public virtual uint Height { get { return height; } }
        public IntPtr NativePtr { get { return new IntPtr(ptr); } }
        public bool IsDisposed { get { return ptr == 0; } }

        public bool IsActive
        {
            get { return active; }
            set { active = value; }
        }

        /// <summary>Auto-updated targets are updated by every Root.RenderOneFrame.</summary>
        public bool IsAutoUpdated
        {
            get { return autoUpdated; }
            set { autoUpdated = value; }
        }

        public float LastFPS { get { return lastFps; } }

        /// <summary>Nothing is drawn, so no triangles.</summary>
        public uint TriangleCount { get { return 0; } }

        public ushort NumViewports { get { return (ushort)viewports.Count; } }

        public Viewport AddViewport(Camera cam)
        {
            return AddViewport(cam, 0, 0, 0, 1, 1);
        }

        public Viewport AddViewport(Camera cam, int zOrder)
        {
            return AddViewport(cam, zOrder, 0, 0, 1, 1);
        }

        /// <summary>Viewports are kept ordered by z-order; a used z-order throws, as in Ogre.</summary>
        public Viewport AddViewport(Camera cam, int zOrder, float left, float top, float width, float height)
        {
            if (viewports.Any(v => v.ZOrder == zOrder))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): Can't create another viewport for " + name + " with Z-Order " + zOrder + " because a viewport exists with this Z-Order already. in RenderTarget::addViewport");
            Viewport vp = new Viewport(cam, this, left, top, width, height, zOrder);
            int i = 0;
            while (i < viewports.Count && viewports[i].ZOrder < zOrder)
                i++;
            viewports.Insert(i, vp);
            return vp;
        }

        /// <summary>The viewport at that index, in z-order.</summary>
        public Viewport GetViewport(ushort index)
        {
            if (index >= viewports.Count)
                throw new ArgumentOutOfRangeException("index", "Index out of bounds in RenderTarget::getViewport");
            return viewports[index];
        }

        /// <summary>Removes the viewport with that z-order (none: nothing happens).</summary>
        public void RemoveViewport(int zOrder)
        {
            Viewport vp = viewports.FirstOrDefault(v => v.ZOrder == zOrder);
            if (vp == null)
                return;
            viewports.Remove(vp);
            CompositorManager.Singleton.RemoveCompositorChain(vp);
            vp._destroy();
        }

        /// <summary>Updates the target: its viewports, statistics and, for picking viewports, the pixels.</summary>
        public void Update()
        {
            if (IsDisposed)
                return;
            foreach (Viewport vp in viewports.ToArray())
                vp._update();
            framesThisSecond++;
            long ms = fpsClock.ElapsedMilliseconds;
            if (ms >= 1000)
            {
                lastFps = framesThisSecond * 1000f / ms;
                framesThisSecond = 0;
                fpsClock.Restart();
            }
        }

        /// <summary>
        /// Does nothing in this stub, for windows too, where Ogre presents the back buffer it has
        /// rendered; no wait for vertical sync happens either.
        /// </summary>
        public void SwapBuffers(bool waitForVSync)
        {
        }

        /// <summary>Writes a blank image of the target's size; the format follows the extension.</summary>
        public void WriteContentsToFile(string filename)
        {
            // The bitmap is at least one pixel on each side, so a target of size 0 (such as a
            // multi render target with no surface 0) still gives a 1x1 file. Ogre writes the
            // rendered pixels instead.
            using (Bitmap bmp = new Bitmap((int)System.Math.Max(1, Width), (int)System.Math.Max(1, Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.Black);
                bmp.Save(filename, ImageFormatFor(filename));
            }
        }

        static ImageFormat ImageFormatFor(string filename)
        {
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return ImageFormat.Jpeg;
                case ".bmp": return ImageFormat.Bmp;
                case ".gif": return ImageFormat.Gif;
                case ".tif":
                case ".tiff": return ImageFormat.Tiff;
                default: return ImageFormat.Png;
            }
        }

        /// <summary>The pixel memory that the target's viewports render into, if any.</summary>
        internal virtual HardwarePixelBuffer _pixels { get { return null; } }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            foreach (Viewport vp in viewports.ToArray())
            {
                CompositorManager.Singleton.RemoveCompositorChain(vp);
                vp._destroy();
            }
            viewports.Clear();
            RenderSystem._targets.Remove(this);
            ptr = 0;
        }
    }

    public class RenderWindow : RenderTarget
    {
        bool visible = true;

        internal RenderWindow(string name, uint width, uint height)
            : base(name, width, height)
        {
        }

        /// <summary>
        /// Only stores the flag; no window exists to show or hide, unlike an Ogre render window,
        /// which really shows or hides itself.
        /// </summary>
        public void SetVisible(bool visible)
        {
            this.visible = visible;
        }
    }

    /// <summary>The render target of a texture's pixel buffer.</summary>
    public class RenderTexture : RenderTarget
    {
        readonly HardwarePixelBuffer buffer;

        internal RenderTexture(string name, HardwarePixelBuffer buffer)
            : base(name, buffer.Width, buffer.Height)
        {
            this.buffer = buffer;
        }

        internal override HardwarePixelBuffer _pixels { get { return buffer; } }
    }

    /// <summary>Renders into several render textures at once; surface 0 receives the pixels.</summary>
    public class MultiRenderTarget : RenderTarget
    {
        readonly SortedDictionary<uint, RenderTexture> surfaces = new SortedDictionary<uint, RenderTexture>();

        internal MultiRenderTarget(string name)
            : base(name, 0, 0)
        {
        }

        public void BindSurface(uint attachment, RenderTexture target)
        {
            surfaces[attachment] = target;
        }

        RenderTexture Surface0
        {
            get
            {
                RenderTexture t;
                return surfaces.TryGetValue(0, out t) && !t.IsDisposed ? t : null;
            }
        }

        /// <summary>The size of the first bound surface.</summary>
        public override uint Width { get { return Surface0 == null ? 0 : Surface0.Width; } }
        public override uint Height { get { return Surface0 == null ? 0 : Surface0.Height; } }

        internal override HardwarePixelBuffer _pixels
        {
            get { return Surface0 == null ? null : Surface0._pixels; }
        }
    }

    public class Viewport : IDisposable
    {
        static long nextPtr = 1;

        readonly RenderTarget target;
        readonly int zOrder;
        Camera camera;
        float left, top, width, height;
        long ptr;
        bool clearEveryFrame = true;
        uint visibilityMask = 0xFFFFFFFF;

        internal Viewport(Camera camera, RenderTarget target, float left, float top, float width, float height, int zOrder)
        {
            this.camera = camera;
            this.target = target;
            this.zOrder = zOrder;
            SetDimensions(left, top, width, height);
            BackgroundColour = ColourValue.Black;
            OverlaysEnabled = true;
            ShadowsEnabled = true;
            SkiesEnabled = true;
            MaterialScheme = "Default";
            ptr = System.Threading.Interlocked.Increment(ref nextPtr);
        }

        public IntPtr NativePtr { get { return new IntPtr(ptr); } }
        public bool IsDisposed { get { return ptr == 0; } }
        public int ZOrder { get { return zOrder; } }

        public Camera Camera
        {
            get { return camera; }
            set { camera = value; }
        }

        public ColourValue BackgroundColour { get; set; }
        public bool OverlaysEnabled { get; set; }
        public bool ShadowsEnabled { get; set; }
        public bool SkiesEnabled { get; set; }
        public string MaterialScheme { get; set; }

        public float Left { get { return left; } }
        public float Top { get { return top; } }
        public float Width { get { return width; } }
        public float Height { get { return height; } }

        public int ActualLeft { get { return (int)(left * target.Width); } }
        public int ActualTop { get { return (int)(top * target.Height); } }
        public int ActualWidth { get { return (int)(width * target.Width); } }
        public int ActualHeight { get { return (int)(height * target.Height); } }

        public void SetVisibilityMask(uint mask)
        {
            visibilityMask = mask;
        }

        public void SetClearEveryFrame(bool clear)
        {
            clearEveryFrame = clear;
        }

        public void SetDimensions(float left, float top, float width, float height)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// "Renders" the viewport: its enabled compositors hear of it. Only a "render_depth_only" viewport with pixels behind it does
        /// anything: it casts its camera's ray into the scene and stores the hit point (x, y, z, 1),
        /// or the background colour when nothing is hit, in its pixels.
        /// </summary>
        internal void _update()
        {
            if (IsDisposed)
                return;
            CompositorManager.Singleton._render(this);
            if (camera == null || MaterialScheme != "render_depth_only")
                return;
            HardwarePixelBuffer pixels = target._pixels;
            if (pixels == null || pixels.IsDisposed)
                return;
            Vector3 hit;
            SceneManager sm = camera.SceneManager;
            Ray ray = new Ray(camera.DerivedPosition, camera.DerivedDirection);
            if (sm != null && sm._raycastTriangles(ray, visibilityMask, out hit))
                pixels._fill(ActualLeft, ActualTop, ActualWidth, ActualHeight, hit.x, hit.y, hit.z, 1);
            else if (clearEveryFrame)
            {
                ColourValue c = BackgroundColour;
                pixels._fill(ActualLeft, ActualTop, ActualWidth, ActualHeight, c.r, c.g, c.b, c.a);
            }
        }

        internal void _destroy()
        {
            ptr = 0;
        }

        public void Dispose()
        {
            ptr = 0;
        }
    }
}
