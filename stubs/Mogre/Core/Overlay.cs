// Stand-in for the Mogre renderer (Ogre3D for .NET): overlays and overlay elements (2D GUI). They
// hold their state, parent/child links and z-order; nothing is drawn. Overlays and elements come
// from C# or from .overlay scripts (with templates).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mogre
{
    public enum GuiMetricsMode
    {
        GMM_RELATIVE,
        GMM_PIXELS,
        GMM_RELATIVE_ASPECT_ADJUSTED,
    }

    public enum GuiHorizontalAlignment
    {
        GHA_LEFT,
        GHA_CENTER,
        GHA_RIGHT,
    }

    public enum GuiVerticalAlignment
    {
        GVA_TOP,
        GVA_CENTER,
        GVA_BOTTOM,
    }

    public class OverlayManager
    {
        static OverlayManager singleton;

        readonly Dictionary<string, Overlay> overlays = new Dictionary<string, Overlay>();
        readonly Dictionary<string, OverlayElement> elements = new Dictionary<string, OverlayElement>();
        // Element templates from scripts, by name.
        readonly Dictionary<string, ScriptNode> templates = new Dictionary<string, ScriptNode>();

        OverlayManager()
        {
        }

        public static OverlayManager Singleton
        {
            get { return singleton ?? (singleton = new OverlayManager()); }
        }

        /// <summary>The size overlays measure pixels against: the render window's.</summary>
        internal static float _viewportWidth
        {
            // Without a live window of positive size, this stub measures pixel metrics against
            // 1024 wide here and 768 high below, whereas Ogre measures them against the viewport
            // the overlay is rendered to.
            get { return RenderSystem._window != null && !RenderSystem._window.IsDisposed && RenderSystem._window.Width > 0 ? RenderSystem._window.Width : 1024f; }
        }

        internal static float _viewportHeight
        {
            get { return RenderSystem._window != null && !RenderSystem._window.IsDisposed && RenderSystem._window.Height > 0 ? RenderSystem._window.Height : 768f; }
        }

        public Overlay Create(string name)
        {
            if (overlays.ContainsKey(name))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): Overlay with name '" + name + "' already exists! in OverlayManager::create");
            Overlay o = new Overlay(name);
            overlays.Add(name, o);
            return o;
        }

        /// <summary>The overlay of that name, or null.</summary>
        public Overlay GetByName(string name)
        {
            Overlay o;
            return name != null && overlays.TryGetValue(name, out o) ? o : null;
        }

        public void Destroy(Overlay overlay)
        {
            if (overlay == null || overlay.IsDisposed)
                return;
            overlays.Remove(overlay.Name);
            overlay._destroy();
        }

        /// <summary>Makes an element of a type ("Panel", "BorderPanel", "TextArea"); a used name throws.</summary>
        public OverlayElement CreateOverlayElement(string typeName, string instanceName)
        {
            if (elements.ContainsKey(instanceName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): OverlayElement with name " + instanceName + " already exists. in OverlayManager::createOverlayElement");
            OverlayElement e = NewElement(typeName, instanceName);
            elements.Add(instanceName, e);
            return e;
        }

        static OverlayElement NewElement(string typeName, string name)
        {
            switch (typeName)
            {
                case "Panel":
                // A "BorderPanel" becomes a plain panel in this stub, so script attributes such as
                // border_size or border_material reach the base switch and are dropped; Ogre's
                // BorderPanelOverlayElement keeps a border with its own sizes and material.
                case "BorderPanel":
                    return new PanelOverlayElement(name, typeName);
                case "TextArea":
                    return new TextAreaOverlayElement(name);
                default:
                    throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot locate factory for element type " + typeName + " in OverlayManager::createOverlayElement");
            }
        }

        /// <summary>The element of that name; an unknown name throws, as in Ogre.</summary>
        public OverlayElement GetOverlayElement(string name)
        {
            OverlayElement e;
            if (name != null && elements.TryGetValue(name, out e))
                return e;
            throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): OverlayElement with name " + name + " not found. in OverlayManager::getOverlayElement");
        }

        /// <summary>Destroys the element: it leaves its parent and overlay, its children lose their parent.</summary>
        public void DestroyOverlayElement(OverlayElement element)
        {
            if (element == null || element.IsDisposed)
                return;
            elements.Remove(element.Name);
            element._destroy();
        }

        internal bool _hasElement(string name)
        {
            return elements.ContainsKey(name);
        }

        /// <summary>
        /// Reads the overlays and element templates of a .overlay script. Overlays and elements
        /// that already exist (a group initialised again) are kept and not made twice.
        /// </summary>
        internal void _parseScript(string text, string group)
        {
            foreach (ScriptNode node in ScriptNode.Parse(text))
            {
                if (node.Keyword == "template")
                {
                    string type, name, template;
                    if (ParseElementHeader(node, 1, out type, out name, out template))
                        templates[name] = node;
                    continue;
                }
                if (node.Children == null || node.Words.Count == 0)
                    continue;
                string overlayName = node.Keyword == "overlay" && node.Words.Count > 1 ? node.Rest(1) : node.Rest(0);
                Overlay overlay = GetByName(overlayName);
                bool existed = overlay != null;
                if (!existed)
                    overlay = Create(overlayName);
                foreach (ScriptNode c in node.All)
                {
                    if (c.Keyword == "zorder" && !existed)
                        overlay.ZOrder = (ushort)ParseFloat(c.Word(1));
                    else if (c.Keyword == "container" || c.Keyword == "element")
                    {
                        OverlayElement e = CreateFromScript(c, 0, null);
                        if (e is OverlayContainer && !existed)
                            overlay.Add2D((OverlayContainer)e);
                    }
                }
            }
        }

        /// <summary>"container Panel(Name) : Template" from the word at 'at' (after "template", if any).</summary>
        static bool ParseElementHeader(ScriptNode node, int at, out string type, out string name, out string template)
        {
            type = name = template = null;
            string header = node.Rest(at + 1);
            int colon = header.LastIndexOf(':');
            int close = header.LastIndexOf(')');
            if (colon > close)
            {
                template = header.Substring(colon + 1).Trim();
                header = header.Substring(0, colon).Trim();
            }
            int open = header.IndexOf('(');
            close = header.LastIndexOf(')');
            if (open <= 0 || close < open)
                return false;
            type = header.Substring(0, open).Trim();
            name = header.Substring(open + 1, close - open - 1).Trim();
            return name.Length > 0;
        }

        /// <summary>Creates an element (and its children) from a script block, or gives the existing one.</summary>
        OverlayElement CreateFromScript(ScriptNode node, int at, OverlayContainer parent)
        {
            string type, name, template;
            if (!ParseElementHeader(node, at, out type, out name, out template))
                return null;
            OverlayElement e;
            if (elements.TryGetValue(name, out e))
                return e;
            e = CreateOverlayElement(type, name);
            ScriptNode t;
            if (template != null && templates.TryGetValue(template, out t))
                ApplyBlock(e, t);
            ApplyBlock(e, node);
            if (parent != null)
                parent.AddChild(e);
            return e;
        }

        /// <summary>Applies a block's attributes and makes its child elements (template children get "name/child").</summary>
        void ApplyBlock(OverlayElement e, ScriptNode block)
        {
            bool fromTemplate = block.Keyword == "template";
            foreach (ScriptNode c in block.All)
            {
                if (c.Keyword == "container" || c.Keyword == "element")
                {
                    OverlayContainer container = e as OverlayContainer;
                    if (container == null)
                        continue;
                    if (fromTemplate)
                    {
                        string type, name, template;
                        if (!ParseElementHeader(c, 0, out type, out name, out template))
                            continue;
                        string childName = e.Name + "/" + name;
                        if (elements.ContainsKey(childName))
                            continue;
                        OverlayElement child = CreateOverlayElement(type, childName);
                        ScriptNode t;
                        if (template != null && templates.TryGetValue(template, out t))
                            ApplyBlock(child, t);
                        ApplyBlock(child, c);
                        container.AddChild(child);
                    }
                    else
                        CreateFromScript(c, 0, container);
                }
                else if (c.Words.Count >= 2)
                    e._setAttribute(c.Keyword, c);
            }
        }

        internal static float ParseFloat(string s)
        {
            float f;
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }
    }

    public class Overlay : IDisposable
    {
        static long nextPtr = 1;

        readonly string name;
        readonly List<OverlayContainer> containers = new List<OverlayContainer>();
        ushort zOrder = 100;
        bool visible;
        long ptr;

        internal Overlay(string name)
        {
            this.name = name;
            ptr = System.Threading.Interlocked.Increment(ref nextPtr);
        }

        public string Name { get { return name; } }
        /// <summary>
        /// In this stub the pointer is a per-class counter value and not a native address, and it
        /// reads zero once the overlay is destroyed; elements below get the same kind of value.
        /// </summary>
        public IntPtr NativePtr { get { return new IntPtr(ptr); } }
        public bool IsDisposed { get { return ptr == 0; } }
        /// <summary>Setting it renumbers the elements: each overlay spans 100 element z-orders.</summary>
        public ushort ZOrder
        {
            get { return zOrder; }
            set
            {
                zOrder = value;
                foreach (OverlayContainer c in containers)
                    c._notifyZOrder(unchecked((ushort)(zOrder * 100)));
            }
        }

        public void Show()
        {
            visible = true;
        }

        public void Hide()
        {
            visible = false;
        }

        public void Add2D(OverlayContainer cont)
        {
            if (cont == null || containers.Contains(cont))
                return;
            containers.Add(cont);
            cont._notifyParent(null, this);
            cont._notifyZOrder(unchecked((ushort)(zOrder * 100)));
        }

        public void Remove2D(OverlayContainer cont)
        {
            if (cont == null || !containers.Remove(cont))
                return;
            cont._notifyParent(null, null);
        }

        internal void _destroy()
        {
            foreach (OverlayContainer c in containers.ToArray())
                Remove2D(c);
            ptr = 0;
        }

        public void Dispose()
        {
            if (!IsDisposed)
                OverlayManager.Singleton.Destroy(this);
        }
    }

    public class OverlayElement : IDisposable
    {
        static long nextPtr = 1;

        readonly string name;
        readonly string typeName;
        long ptr;
        internal OverlayContainer _parent;
        internal Overlay _overlay;
        float left, top, width, height;
        GuiMetricsMode metricsMode = GuiMetricsMode.GMM_RELATIVE;
        internal GuiHorizontalAlignment _horzAlign = GuiHorizontalAlignment.GHA_LEFT;
        internal GuiVerticalAlignment _vertAlign = GuiVerticalAlignment.GVA_TOP;
        bool visible = true;
        ushort zOrder;
        string materialName = "";
        string caption = "";
        ColourValue colour = ColourValue.White;

        internal OverlayElement(string name, string typeName)
        {
            this.name = name;
            this.typeName = typeName;
            ptr = System.Threading.Interlocked.Increment(ref nextPtr);
        }

        public string Name { get { return name; } }
        public IntPtr NativePtr { get { return new IntPtr(ptr); } }
        public bool IsDisposed { get { return ptr == 0; } }
        public OverlayContainer Parent { get { return _parent; } }
        public bool IsVisible { get { return visible; } }
        public ushort ZOrder { get { return zOrder; } }

        public GuiMetricsMode MetricsMode
        {
            get { return metricsMode; }
            set { metricsMode = value; }
        }

        /// <summary>Position and size are in the element's metrics mode (pixels or screen fractions).</summary>
        public float Left
        {
            get { return left; }
            set { left = value; }
        }

        public float Top
        {
            get { return top; }
            set { top = value; }
        }

        public float Width
        {
            get { return width; }
            set { width = value; }
        }

        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public void SetPosition(float left, float top)
        {
            this.left = left;
            this.top = top;
        }

        public void SetDimensions(float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        public string MaterialName
        {
            get { return materialName; }
            set { materialName = value ?? ""; }
        }

        /// <summary>The material named by MaterialName (null when there is none of that name).</summary>
        public MaterialPtr GetMaterial()
        {
            return MaterialManager.Singleton.GetByName(materialName) as MaterialPtr;
        }

        public virtual string Caption
        {
            get { return caption; }
            set { caption = value ?? ""; }
        }

        public virtual ColourValue Colour
        {
            get { return colour; }
            set { colour = value; }
        }

        public void Show()
        {
            visible = true;
        }

        public void Hide()
        {
            visible = false;
        }

        float Scale(bool horizontal)
        {
            if (metricsMode == GuiMetricsMode.GMM_PIXELS)
                return 1f / (horizontal ? OverlayManager._viewportWidth : OverlayManager._viewportHeight);
            // This stub uses 1/10000 on both axes, so a width of 5000 is half the screen whatever
            // the window's shape. Ogre also divides the horizontal scale by the viewport's aspect
            // ratio, so on a 1024 by 768 viewport the same width would be 0.375 of the screen.
            if (metricsMode == GuiMetricsMode.GMM_RELATIVE_ASPECT_ADJUSTED)
                return 1f / 10000f;
            return 1f;
        }

        internal float _relativeWidth { get { return width * Scale(true); } }
        internal float _relativeHeight { get { return height * Scale(false); } }

        /// <summary>The left edge as a fraction of the screen, through the parent chain and alignment.</summary>
        public float _getDerivedLeft()
        {
            float parentLeft = 0, parentRight = 1;
            if (_parent != null)
            {
                parentLeft = _parent._getDerivedLeft();
                parentRight = parentLeft + _parent._relativeWidth;
            }
            float l = left * Scale(true);
            switch (_horzAlign)
            {
                case GuiHorizontalAlignment.GHA_CENTER: return (parentLeft + parentRight) * 0.5f + l;
                case GuiHorizontalAlignment.GHA_RIGHT: return parentRight + l;
                default: return parentLeft + l;
            }
        }

        /// <summary>The top edge as a fraction of the screen, through the parent chain and alignment.</summary>
        public float _getDerivedTop()
        {
            float parentTop = 0, parentBottom = 1;
            if (_parent != null)
            {
                parentTop = _parent._getDerivedTop();
                parentBottom = parentTop + _parent._relativeHeight;
            }
            float t = top * Scale(false);
            switch (_vertAlign)
            {
                case GuiVerticalAlignment.GVA_CENTER: return (parentTop + parentBottom) * 0.5f + t;
                case GuiVerticalAlignment.GVA_BOTTOM: return parentBottom + t;
                default: return parentTop + t;
            }
        }

        internal virtual ushort _notifyZOrder(ushort newZOrder)
        {
            zOrder = newZOrder;
            return unchecked((ushort)(newZOrder + 1));
        }

        internal virtual void _notifyParent(OverlayContainer parent, Overlay overlay)
        {
            _parent = parent;
            _overlay = overlay;
        }

        /// <summary>Sets an attribute read from an .overlay script.</summary>
        internal virtual void _setAttribute(string key, ScriptNode line)
        {
            switch (key)
            {
                case "metrics_mode":
                    metricsMode = line.Word(1) == "pixels" ? GuiMetricsMode.GMM_PIXELS
                        : line.Word(1) == "relative_aspect_adjusted" ? GuiMetricsMode.GMM_RELATIVE_ASPECT_ADJUSTED
                        : GuiMetricsMode.GMM_RELATIVE;
                    break;
                case "left": left = OverlayManager.ParseFloat(line.Word(1)); break;
                case "top": top = OverlayManager.ParseFloat(line.Word(1)); break;
                case "width": width = OverlayManager.ParseFloat(line.Word(1)); break;
                case "height": height = OverlayManager.ParseFloat(line.Word(1)); break;
                case "material": materialName = line.Word(1); break;
                case "caption": caption = line.Rest(1); break;
                case "visible": visible = line.Word(1) != "false"; break;
                case "horz_align":
                    _horzAlign = line.Word(1) == "center" ? GuiHorizontalAlignment.GHA_CENTER
                        : line.Word(1) == "right" ? GuiHorizontalAlignment.GHA_RIGHT : GuiHorizontalAlignment.GHA_LEFT;
                    break;
                case "vert_align":
                    _vertAlign = line.Word(1) == "center" ? GuiVerticalAlignment.GVA_CENTER
                        : line.Word(1) == "bottom" ? GuiVerticalAlignment.GVA_BOTTOM : GuiVerticalAlignment.GVA_TOP;
                    break;
            }
        }

        internal static ColourValue _parseColour(ScriptNode line)
        {
            float a = line.Words.Count > 4 ? OverlayManager.ParseFloat(line.Word(4)) : 1f;
            return new ColourValue(OverlayManager.ParseFloat(line.Word(1)), OverlayManager.ParseFloat(line.Word(2)), OverlayManager.ParseFloat(line.Word(3)), a);
        }

        /// <summary>Leaves the parent (or the overlay, for a top-level container) and is gone.</summary>
        internal virtual void _destroy()
        {
            if (_parent != null)
                _parent._removeChild(this);
            else if (_overlay != null && this is OverlayContainer)
                _overlay.Remove2D((OverlayContainer)this);
            _parent = null;
            _overlay = null;
            ptr = 0;
        }

        /// <summary>There is one wrapper per element, so disposing it destroys the element.</summary>
        public void Dispose()
        {
            OverlayManager.Singleton.DestroyOverlayElement(this);
        }
    }

    public class OverlayContainer : OverlayElement
    {
        // Children by name, in name order (Ogre keeps them in a sorted map).
        readonly SortedDictionary<string, OverlayElement> children = new SortedDictionary<string, OverlayElement>(StringComparer.Ordinal);

        internal OverlayContainer(string name, string typeName)
            : base(name, typeName)
        {
        }

        public void AddChild(OverlayElement elem)
        {
            if (elem == null)
                return;
            if (children.ContainsKey(elem.Name))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): Child with name " + elem.Name + " already defined. in OverlayContainer::addChild");
            if (elem._parent != null)
                elem._parent._removeChild(elem);
            children.Add(elem.Name, elem);
            elem._notifyParent(this, _overlay);
            elem._notifyZOrder(unchecked((ushort)(ZOrder + 1)));
        }

        /// <summary>Removes the child of that name (none: nothing happens).</summary>
        public void RemoveChild(string name)
        {
            OverlayElement e;
            if (name != null && children.TryGetValue(name, out e))
                _removeChild(e);
        }

        internal void _removeChild(OverlayElement e)
        {
            if (children.Remove(e.Name))
                e._notifyParent(null, null);
        }

        internal override ushort _notifyZOrder(ushort newZOrder)
        {
            base._notifyZOrder(newZOrder);
            newZOrder = unchecked((ushort)(newZOrder + 1));
            foreach (OverlayElement c in children.Values.ToArray())
                newZOrder = c._notifyZOrder(newZOrder);
            return newZOrder;
        }

        internal override void _notifyParent(OverlayContainer parent, Overlay overlay)
        {
            base._notifyParent(parent, overlay);
            foreach (OverlayElement c in children.Values.ToArray())
                c._overlay = overlay;
        }

        internal override void _destroy()
        {
            foreach (OverlayElement c in children.Values.ToArray())
                c._notifyParent(null, null);
            children.Clear();
            base._destroy();
        }
    }

    public class PanelOverlayElement : OverlayContainer
    {
        float u1, v1, u2 = 1, v2 = 1;

        internal PanelOverlayElement(string name, string typeName)
            : base(name, typeName)
        {
        }

        public void SetUV(float u1, float v1, float u2, float v2)
        {
            this.u1 = u1;
            this.v1 = v1;
            this.u2 = u2;
            this.v2 = v2;
        }

        internal override void _setAttribute(string key, ScriptNode line)
        {
            if (key == "uv_coords" && line.Words.Count >= 5)
                SetUV(OverlayManager.ParseFloat(line.Word(1)), OverlayManager.ParseFloat(line.Word(2)), OverlayManager.ParseFloat(line.Word(3)), OverlayManager.ParseFloat(line.Word(4)));
            else
                base._setAttribute(key, line);
        }
    }

    public class TextAreaOverlayElement : OverlayElement
    {
        public enum Alignment
        {
            Left,
            Right,
            Center,
        }

        string fontName = "";
        float charHeight = 0.02f;
        float spaceWidth;
        Alignment alignment = Alignment.Left;
        ColourValue colourTop = ColourValue.White, colourBottom = ColourValue.White;

        internal TextAreaOverlayElement(string name)
            : base(name, "TextArea")
        {
        }

        public string FontName
        {
            get { return fontName; }
            set { fontName = value ?? ""; }
        }

        public float CharHeight
        {
            get { return charHeight; }
            set { charHeight = value; }
        }

        public float SpaceWidth
        {
            get { return spaceWidth; }
            set { spaceWidth = value; }
        }

        /// <summary>One colour for the whole text: sets top and bottom; reads the top.</summary>
        public override ColourValue Colour
        {
            get { return colourTop; }
            set { colourTop = colourBottom = value; }
        }

        public ColourValue ColourTop
        {
            get { return colourTop; }
            set { colourTop = value; }
        }

        public ColourValue ColourBottom
        {
            get { return colourBottom; }
            set { colourBottom = value; }
        }

        public void SetAlignment(Alignment a)
        {
            alignment = a;
        }

        internal override void _setAttribute(string key, ScriptNode line)
        {
            switch (key)
            {
                case "font_name": fontName = line.Word(1); break;
                case "char_height": charHeight = OverlayManager.ParseFloat(line.Word(1)); break;
                case "space_width": spaceWidth = OverlayManager.ParseFloat(line.Word(1)); break;
                case "colour": Colour = _parseColour(line); break;
                case "colour_top": colourTop = _parseColour(line); break;
                case "colour_bottom": colourBottom = _parseColour(line); break;
                case "alignment":
                    alignment = line.Word(1) == "center" ? Alignment.Center : line.Word(1) == "right" ? Alignment.Right : Alignment.Left;
                    break;
                default: base._setAttribute(key, line); break;
            }
        }
    }
}
