// Stand-in for the Mogre renderer (Ogre3D for .NET): fonts declared in .fontdef scripts. Glyph
// aspect ratios come from the script's "glyph" lines (image fonts); other glyphs have aspect 1.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mogre
{
    public class FontManager : ResourceManager
    {
        static FontManager singleton;

        FontManager()
        {
        }

        public static FontManager Singleton
        {
            get { return singleton ?? (singleton = new FontManager()); }
        }

        /// <summary>Reads "Name { type ...; source ...; glyph c u1 v1 u2 v2 }" blocks ("font Name" also accepted).</summary>
        internal void _parseScript(string text, string group)
        {
            foreach (ScriptNode node in ScriptNode.Parse(text))
            {
                if (node.Children == null || node.Words.Count == 0)
                    continue;
                string name = node.Keyword == "font" && node.Words.Count > 1 ? node.Rest(1) : node.Rest(0);
                if (GetByName(name) != null)
                    continue;
                FontPtr f = new FontPtr(name, group);
                f._font._read(node);
                _add(f);
            }
        }
    }

    public class FontPtr : ResourcePtr
    {
        internal readonly Font _font;

        internal FontPtr(string name, string group)
            : base(name, group)
        {
            _font = new Font(this);
        }

        public static implicit operator Font(FontPtr p)
        {
            return p == null ? null : p._font;
        }
    }

    public class Font : Resource
    {
        // Glyph texture coordinates (u1, v1, u2, v2) by code point.
        readonly Dictionary<uint, float[]> glyphs = new Dictionary<uint, float[]>();
        string source;
        float textureAspect = -1;

        internal Font(FontPtr ptr)
            : base(ptr)
        {
        }

        /// <summary>Width over height of a glyph; 1 for one the fontdef does not define.</summary>
        public float GetGlyphAspectRatio(uint id)
        {
            float[] uv;
            if (glyphs.TryGetValue(id, out uv) && uv[3] != uv[1])
                return TextureAspect() * (uv[2] - uv[0]) / (uv[3] - uv[1]);
            return 1;
        }

        /// <summary>The source texture's width over height, read once from its header (1 when unknown).</summary>
        float TextureAspect()
        {
            if (textureAspect > 0)
                return textureAspect;
            textureAspect = 1;
            if (source == null)
                return textureAspect;
            try
            {
                using (Stream s = ResourceGroupManager.Singleton._openResource(source, _ptr.Group) ?? ResourceGroupManager.Singleton._openResource(source, null))
                {
                    if (s != null)
                    {
                        uint w, h;
                        ImageHeader.ReadSize(s, out w, out h);
                        if (w > 0 && h > 0)
                            textureAspect = (float)w / h;
                    }
                }
            }
            catch (Exception)
            {
                // Unreadable texture: square.
            }
            return textureAspect;
        }

        internal void _read(ScriptNode node)
        {
            foreach (ScriptNode c in node.All)
            {
                if (c.Keyword == "source" && c.Word(1) != null)
                    source = c.Word(1);
                else if (c.Keyword == "glyph" && c.Words.Count >= 6)
                {
                    string g = c.Word(1);
                    uint id;
                    if (g.Length == 1)
                        id = g[0];
                    else if (g.StartsWith("u") && uint.TryParse(g.Substring(1), out id))
                    {
                    }
                    else
                        continue;
                    glyphs[id] = new[] {
                        OverlayManager.ParseFloat(c.Word(2)), OverlayManager.ParseFloat(c.Word(3)),
                        OverlayManager.ParseFloat(c.Word(4)), OverlayManager.ParseFloat(c.Word(5)) };
                }
            }
        }
    }
}
