// Stand-in for the Mogre renderer (Ogre3D for .NET): compositors (post-processing chains) on
// viewports. Their names come from .compositor scripts; an instance tells its listeners about the
// materials of its render_quad passes, when it is enabled (setup) and each time its viewport is updated (render).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mogre
{
    public class CompositorManager : ResourceManager
    {
        static CompositorManager singleton;

        readonly Dictionary<Viewport, List<CompositorInstance>> chains = new Dictionary<Viewport, List<CompositorInstance>>();

        CompositorManager()
        {
        }

        public static CompositorManager Singleton
        {
            get { return singleton ?? (singleton = new CompositorManager()); }
        }

        /// <summary>Adds a compositor at the end of the viewport's chain (disabled, as in Ogre).</summary>
        public CompositorInstance AddCompositor(Viewport vp, string compositor)
        {
            CompositorPtr c = GetByName(compositor) as CompositorPtr;
            // An undefined name is logged and still gives an instance, one with no passes, whose
            // listeners never hear anything; Ogre's addCompositor returns null for a compositor it
            // does not know.
            if (c == null)
                LogManager.Singleton.LogMessage("Compositor " + compositor + " is not defined by any script; it has no passes.");
            List<CompositorInstance> chain;
            if (!chains.TryGetValue(vp, out chain))
                chains.Add(vp, chain = new List<CompositorInstance>());
            CompositorInstance i = new CompositorInstance(compositor, c);
            chain.Add(i);
            return i;
        }

        public void SetCompositorEnabled(Viewport vp, string compositor, bool value)
        {
            List<CompositorInstance> chain;
            if (chains.TryGetValue(vp, out chain))
                foreach (CompositorInstance i in chain.Where(i => i._name == compositor))
                    i.Enabled = value;
        }

        public void RemoveCompositorChain(Viewport vp)
        {
            chains.Remove(vp);
        }

        /// <summary>Tells the enabled compositors of a viewport that they render.</summary>
        internal void _render(Viewport vp)
        {
            List<CompositorInstance> chain;
            if (chains.TryGetValue(vp, out chain))
                foreach (CompositorInstance i in chain.ToArray())
                    if (i.Enabled)
                        i._notify(false);
        }

        /// <summary>Reads "compositor Name { technique { target ... { pass render_quad { material M; identifier N } } } }".</summary>
        internal void _parseScript(string text, string group)
        {
            foreach (ScriptNode node in ScriptNode.Parse(text))
            {
                if (node.Keyword != "compositor" || node.Word(1) == null || node.Children == null)
                    continue;
                if (GetByName(node.Word(1)) != null)
                    continue;
                CompositorPtr c = new CompositorPtr(node.Word(1), group);
                CollectPasses(node, c._passes);
                _add(c);
            }
        }

        static void CollectPasses(ScriptNode node, List<KeyValuePair<uint, string>> passes)
        {
            foreach (ScriptNode c in node.All)
            {
                if (c.Keyword == "pass" && c.Children != null)
                {
                    string material = null;
                    uint id = 0;
                    foreach (ScriptNode p in c.All)
                    {
                        if (p.Keyword == "material")
                            material = p.Word(1);
                        else if (p.Keyword == "identifier")
                            uint.TryParse(p.Word(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                    }
                    if (material != null)
                        passes.Add(new KeyValuePair<uint, string>(id, material));
                }
                else if (c.Children != null)
                    CollectPasses(c, passes);
            }
        }
    }

    /// <summary>A compositor defined by a script: its render_quad passes (identifier, material).</summary>
    internal class CompositorPtr : ResourcePtr
    {
        internal readonly List<KeyValuePair<uint, string>> _passes = new List<KeyValuePair<uint, string>>();

        internal CompositorPtr(string name, string group)
            : base(name, group)
        {
        }
    }

    public class CompositorInstance
    {
        /// <summary>Holds the delegate types of the compositor events.</summary>
        public class Listener
        {
            public delegate void NotifyMaterialSetupHandler(uint pass_id, MaterialPtr mat);
            public delegate void NotifyMaterialRenderHandler(uint pass_id, MaterialPtr mat);
        }

        internal readonly string _name;
        readonly CompositorPtr compositor;
        bool enabled;

        internal CompositorInstance(string name, CompositorPtr compositor)
        {
            _name = name;
            this.compositor = compositor;
        }

        public event Listener.NotifyMaterialSetupHandler NotifyMaterialSetup;
        public event Listener.NotifyMaterialRenderHandler NotifyMaterialRender;

        /// <summary>Enabling sets the passes up, which the setup listeners hear of.</summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                bool was = enabled;
                enabled = value;
                if (value && !was)
                    _notify(true);
            }
        }

        internal void _notify(bool setup)
        {
            if (compositor == null)
                return;
            foreach (KeyValuePair<uint, string> pass in compositor._passes.ToArray())
            {
                MaterialPtr mat = MaterialManager.Singleton.GetByName(pass.Value) as MaterialPtr;
                if (mat == null)
                    continue;
                if (setup)
                {
                    if (NotifyMaterialSetup != null)
                        NotifyMaterialSetup(pass.Key, mat);
                }
                else if (NotifyMaterialRender != null)
                    NotifyMaterialRender(pass.Key, mat);
            }
        }
    }
}
