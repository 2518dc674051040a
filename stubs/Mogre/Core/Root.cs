// Stand-in for the Mogre renderer (Ogre3D for .NET): the root object, the render system with its
// configuration options, frame events and the log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Mogre
{
    /// <summary>Holds the delegate type of the frame events.</summary>
    public class FrameListener
    {
        public delegate bool FrameStartedHandler(FrameEvent evt);
    }

    public struct FrameEvent
    {
        public float timeSinceLastEvent;
        public float timeSinceLastFrame;
    }

    public class Root : IDisposable
    {
        static Root singleton;

        readonly List<RenderSystem> renderers = new List<RenderSystem>();
        readonly List<SceneManager> sceneManagers = new List<SceneManager>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        RenderSystem renderSystem;
        long lastFrameTicks;
        ulong frameNumber;
        bool disposed;

        /// <summary>Starts the log in logFileName; the plugin and config file names are not read.</summary>
        public Root(string pluginFileName, string configFileName, string logFileName)
        {
            if (singleton != null && !singleton.disposed)
                throw new Exception("OGRE EXCEPTION(7:InternalErrorException): Only one Root may exist.");
            singleton = this;
            LogManager.Singleton._open(logFileName);
            LogManager.Singleton.LogMessage("*-*-* OGRE Initialising");
            // Both render systems are always offered here, whatever the plugin file names. Ogre
            // offers only the render systems whose plugins were actually loaded.
            renderers.Add(new RenderSystem("Direct3D9 Rendering Subsystem"));
            renderers.Add(new RenderSystem("OpenGL Rendering Subsystem"));
        }

        internal static Root _singleton { get { return singleton; } }

        public event FrameListener.FrameStartedHandler FrameStarted;

        public RenderSystem RenderSystem
        {
            get { return renderSystem; }
            set { renderSystem = value; }
        }

        public ulong CurrentFrameNumber { get { return frameNumber; } }

        public RenderSystemList GetAvailableRenderers()
        {
            return new RenderSystemList(renderers);
        }

        /// <summary>With autoCreateWindow, makes a window of the configured video mode; otherwise gives null.</summary>
        public RenderWindow Initialise(bool autoCreateWindow)
        {
            return Initialise(autoCreateWindow, "OGRE Render Window");
        }

        public RenderWindow Initialise(bool autoCreateWindow, string windowTitle)
        {
            if (renderSystem == null)
                throw new Exception("OGRE EXCEPTION(3:InvalidStateException): Cannot initialise - no render system has been selected. in Root::initialise");
            LogManager.Singleton.LogMessage("*-*-* OGRE Initialising " + renderSystem.Name);
            if (!autoCreateWindow)
                return null;
            uint w = 800, h = 600;
            renderSystem._videoModeSize(ref w, ref h);
            return CreateRenderWindow(windowTitle, w, h, false, null);
        }

        public RenderWindow CreateRenderWindow(string name, uint width, uint height, bool fullScreen, NameValuePairList miscParams)
        {
            if (renderSystem == null)
                throw new Exception("OGRE EXCEPTION(3:InvalidStateException): Cannot create window - no render system has been selected. in Root::createRenderWindow");
            RenderWindow w = new RenderWindow(name, width, height);
            if (RenderSystem._window == null || RenderSystem._window.IsDisposed)
                RenderSystem._window = w;
            LogManager.Singleton.LogMessage("Created render window '" + name + "' " + width + "x" + height + (fullScreen ? " full screen" : ""));
            return w;
        }

        public SceneManager CreateSceneManager(SceneType typeMask, string instanceName)
        {
            // The typeMask argument is never read, and every instance is a DefaultSceneManager.
            // Ogre instead picks a registered scene manager factory that matches the mask.
            if (sceneManagers.Any(s => s.Name == instanceName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): SceneManager instance called '" + instanceName + "' already exists in SceneManagerEnumerator::createSceneManager");
            SceneManager sm = new SceneManager("DefaultSceneManager", instanceName);
            sceneManagers.Add(sm);
            return sm;
        }

        public void DestroySceneManager(SceneManager sm)
        {
            if (sm == null)
                return;
            sceneManagers.Remove(sm);
            sm._destroy();
        }

        /// <summary>The next frame event reports no time since the last frame.</summary>
        public void ClearEventTimes()
        {
            lastFrameTicks = clock.ElapsedTicks;
        }

        /// <summary>
        /// Raises FrameStarted with the seconds since the last frame, advances the particle systems
        /// that hang in a scene by them (Ogre's frame time controllers), then updates every render
        /// target that is auto-updated (render textures before windows, as Ogre orders them).
        /// Gives false when a listener asked to stop.
        /// </summary>
        public bool RenderOneFrame()
        {
            long now = clock.ElapsedTicks;
            FrameEvent evt = new FrameEvent();
            evt.timeSinceLastFrame = (float)((now - lastFrameTicks) / (double)Stopwatch.Frequency);
            evt.timeSinceLastEvent = evt.timeSinceLastFrame;
            lastFrameTicks = now;
            bool go = true;
            // Only FrameStarted is raised in this stub. Ogre also raises frameRenderingQueued and
            // frameEnded around the rendering of the targets.
            FrameListener.FrameStartedHandler handlers = FrameStarted;
            if (handlers != null)
                foreach (FrameListener.FrameStartedHandler h in handlers.GetInvocationList())
                    go &= h(evt);
            if (!go)
                return false;
            foreach (SceneManager sm in sceneManagers.ToArray())
                sm._updateParticleSystems(evt.timeSinceLastFrame);
            RenderTarget[] targets = RenderSystem._targets.ToArray();
            foreach (RenderTarget t in targets.Where(t => !(t is RenderWindow)).Concat(targets.Where(t => t is RenderWindow)))
                if (t.IsAutoUpdated && t.IsActive && !t.IsDisposed)
                    t.Update();
            frameNumber++;
            return true;
        }

        public void Dispose()
        {
            if (disposed)
                return;
            foreach (SceneManager sm in sceneManagers.ToArray())
                DestroySceneManager(sm);
            foreach (RenderTarget t in RenderSystem._targets.ToArray())
                t.Dispose();
            LogManager.Singleton.LogMessage("*-*-* OGRE Shutdown");
            disposed = true;
        }
    }

    public class RenderSystem
    {
        // All render targets, for Root.RenderOneFrame; the first window gives overlays their pixel size.
        internal static readonly List<RenderTarget> _targets = new List<RenderTarget>();
        internal static RenderWindow _window;

        readonly string name;
        readonly ConfigOptionMap options = new ConfigOptionMap();

        public delegate void EventOccurredHandler(string eventName, Const_NameValuePairList parameters);

        internal RenderSystem(string name)
        {
            this.name = name;
            int sw = 1024, sh = 768;
            try
            {
                // Video modes here come from the primary screen's size and a fixed list of common
                // sizes. Ogre's render systems list the modes that the display adapter actually
                // reports.
                System.Drawing.Rectangle b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                sw = b.Width;
                sh = b.Height;
            }
            catch (Exception)
            {
                // No display: keep 1024 x 768.
            }
            // The display's size and the common sizes that fit in it.
            int[][] common = {
                new[] { 640, 480 }, new[] { 800, 600 }, new[] { 1024, 768 }, new[] { 1152, 864 },
                new[] { 1280, 720 }, new[] { 1280, 768 }, new[] { 1280, 800 }, new[] { 1280, 960 },
                new[] { 1280, 1024 }, new[] { 1360, 768 }, new[] { 1366, 768 }, new[] { 1440, 900 },
                new[] { 1600, 900 }, new[] { 1600, 1200 }, new[] { 1680, 1050 }, new[] { 1920, 1080 },
                new[] { 1920, 1200 }, new[] { 2560, 1440 }, new[] { 2560, 1600 }, new[] { 3840, 2160 } };
            List<int[]> sizes = common.Where(s => s[0] <= sw && s[1] <= sh).ToList();
            if (!sizes.Any(s => s[0] == sw && s[1] == sh))
                sizes.Add(new[] { sw, sh });
            sizes.Sort((a, c) => a[0] != c[0] ? a[0].CompareTo(c[0]) : a[1].CompareTo(c[1]));
            if (name.StartsWith("Direct3D9"))
            {
                List<string> modes = new List<string>();
                foreach (int[] s in sizes)
                {
                    modes.Add(s[0] + " x " + s[1] + " @ 16-bit colour");
                    modes.Add(s[0] + " x " + s[1] + " @ 32-bit colour");
                }
                string current = sizes.Any(s => s[0] == 800 && s[1] == 600) ? "800 x 600 @ 32-bit colour" : modes[modes.Count - 1];
                // The device is a single fixed name here. Ogre's Direct3D9 render system lists the
                // machine's real display adapters under "Rendering Device".
                options._add("Rendering Device", false, "Stand-in Display Adapter", "Stand-in Display Adapter");
                options._add("Video Mode", false, current, modes.ToArray());
                options._add("Full Screen", false, "Yes", "Yes", "No");
                options._add("VSync", false, "No", "Yes", "No");
                options._add("Anti aliasing", false, "None", "None", "NonMaskable 1", "NonMaskable 2", "NonMaskable 3", "NonMaskable 4", "Level 2", "Level 4", "Level 8");
                options._add("Floating-point mode", false, "Fastest", "Fastest", "Consistent");
                options._add("Allow NVPerfHUD", false, "No", "Yes", "No");
            }
            else
            {
                string[] modes = sizes.Select(s => s[0] + " x " + s[1]).ToArray();
                options._add("Video Mode", false, modes.Contains("800 x 600") ? "800 x 600" : modes[modes.Length - 1], modes);
                options._add("Colour Depth", false, "32", "16", "32");
                options._add("Display Frequency", false, "N/A", "N/A", "60");
                options._add("Full Screen", false, "Yes", "Yes", "No");
                options._add("VSync", false, "No", "Yes", "No");
                options._add("FSAA", false, "0", "0", "2", "4", "8");
                options._add("RTT Preferred Mode", false, "FBO", "FBO", "PBuffer", "Copy");
            }
        }

        public string Name { get { return name; } }

        /// <summary>Device events (such as "DeviceLost"); a stand-in device is never lost.</summary>
        public event EventOccurredHandler EventOccurred;

        public ConfigOptionMap GetConfigOptions()
        {
            return options;
        }

        /// <summary>Sets an option's current value; an unknown option throws, as in Ogre.</summary>
        public void SetConfigOption(string name, string value)
        {
            if (!options._has(name))
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Option named '" + name + "' does not exist. in " + this.name + "::setConfigOption");
            options._set(name, value);
        }

        public MultiRenderTarget CreateMultiRenderTarget(string name)
        {
            return new MultiRenderTarget(name);
        }

        /// <summary>Nothing is drawn, so there is nothing to clear.</summary>
        public void ClearFrameBuffer(uint buffers, ColourValue colour, float depth = 1.0f, ushort stencil = 0)
        {
        }

        /// <summary>The size in the "Video Mode" option, when it parses.</summary>
        internal void _videoModeSize(ref uint width, ref uint height)
        {
            string mode = options["Video Mode"].currentValue ?? "";
            string[] parts = mode.Split(new[] { 'x', '@' }, StringSplitOptions.RemoveEmptyEntries);
            uint w, h;
            if (parts.Length >= 2 && uint.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                && uint.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h))
            {
                width = w;
                height = h;
            }
        }
    }

    public class RenderSystemList : IEnumerable<RenderSystem>
    {
        readonly List<RenderSystem> items;

        internal RenderSystemList(List<RenderSystem> items)
        {
            this.items = new List<RenderSystem>(items);
        }

        public IEnumerator<RenderSystem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A configuration option: its name, current value and the values it may take.</summary>
    public struct ConfigOption_NativePtr
    {
        public string name;
        public string currentValue;
        public StringVector possibleValues;
        public bool immutable;
    }

    public class StringVector : IEnumerable<string>
    {
        readonly List<string> items;

        internal StringVector(IEnumerable<string> items)
        {
            this.items = new List<string>(items);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A render system's options by name, in name order (Ogre's map is sorted).</summary>
    public class ConfigOptionMap : IEnumerable<KeyValuePair<string, ConfigOption_NativePtr>>
    {
        readonly SortedDictionary<string, ConfigOption_NativePtr> items = new SortedDictionary<string, ConfigOption_NativePtr>(StringComparer.Ordinal);

        internal ConfigOptionMap()
        {
        }

        public ConfigOption_NativePtr this[string key]
        {
            get
            {
                ConfigOption_NativePtr o;
                if (!items.TryGetValue(key, out o))
                    throw new KeyNotFoundException("No config option named " + key);
                return o;
            }
        }

        internal bool _has(string key)
        {
            return items.ContainsKey(key);
        }

        internal void _add(string name, bool immutable, string current, params string[] possible)
        {
            ConfigOption_NativePtr o = new ConfigOption_NativePtr();
            o.name = name;
            o.immutable = immutable;
            o.currentValue = current;
            o.possibleValues = new StringVector(possible);
            items[name] = o;
        }

        internal void _set(string name, string value)
        {
            ConfigOption_NativePtr o = items[name];
            o.currentValue = value;
            items[name] = o;
        }

        public IEnumerator<KeyValuePair<string, ConfigOption_NativePtr>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Named string parameters, such as a render window's "externalWindowHandle".</summary>
    public class NameValuePairList : Const_NameValuePairList
    {
        public NameValuePairList()
        {
        }

        public new string this[string key]
        {
            get { return base[key]; }
            set { _items[key] = value; }
        }
    }

    public class Const_NameValuePairList
    {
        internal readonly SortedDictionary<string, string> _items = new SortedDictionary<string, string>(StringComparer.Ordinal);

        internal Const_NameValuePairList()
        {
        }

        public string this[string key]
        {
            get
            {
                string v;
                return _items.TryGetValue(key, out v) ? v : null;
            }
        }
    }

    public enum LogMessageLevel
    {
        LML_TRIVIAL = 1,
        LML_NORMAL = 2,
        LML_CRITICAL = 3,
    }

    /// <summary>The log: each message goes to the log file (once Root has named one) and to standard output.</summary>
    public class LogManager
    {
        static LogManager singleton;
        readonly object sync = new object();
        StreamWriter file;

        LogManager()
        {
        }

        public static LogManager Singleton
        {
            get { return singleton ?? (singleton = new LogManager()); }
        }

        internal void _open(string logFileName)
        {
            lock (sync)
            {
                if (file != null || string.IsNullOrEmpty(logFileName))
                    return;
                try
                {
                    string dir = Path.GetDirectoryName(logFileName);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    file = new StreamWriter(logFileName, false);
                    file.AutoFlush = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Could not open the log file " + logFileName + ": " + e.Message);
                }
            }
        }

        public void LogMessage(string message)
        {
            LogMessage(LogMessageLevel.LML_NORMAL, message);
        }

        public void LogMessage(LogMessageLevel lml, string message)
        {
            // Every level is written here, trivial messages included. Ogre's log at its default
            // detail level leaves out messages of level LML_TRIVIAL.
            lock (sync)
            {
                Console.WriteLine(message);
                if (file != null)
                    file.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ": " + message);
            }
        }
    }
}
