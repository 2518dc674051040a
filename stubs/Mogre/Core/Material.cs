// Stand-in for the Mogre renderer (Ogre3D for .NET): materials read from .material scripts, with
// their techniques, passes, texture units and GPU program parameters. Nothing is drawn with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mogre
{
    public enum TextureFilterOptions
    {
        TFO_NONE,
        TFO_BILINEAR,
        TFO_TRILINEAR,
        TFO_ANISOTROPIC,
    }

    public enum SceneBlendType
    {
        SBT_TRANSPARENT_ALPHA,
        SBT_TRANSPARENT_COLOUR,
        SBT_ADD,
        SBT_MODULATE,
        SBT_REPLACE,
    }

    public enum CompareFunction
    {
        CMPF_ALWAYS_FAIL,
        CMPF_ALWAYS_PASS,
        CMPF_LESS,
        CMPF_LESS_EQUAL,
        CMPF_EQUAL,
        CMPF_NOT_EQUAL,
        CMPF_GREATER_EQUAL,
        CMPF_GREATER,
    }

    public enum LayerBlendOperationEx
    {
        LBX_SOURCE1,
        LBX_SOURCE2,
        LBX_MODULATE,
        LBX_MODULATE_X2,
        LBX_MODULATE_X4,
        LBX_ADD,
        LBX_ADD_SIGNED,
        LBX_ADD_SMOOTH,
        LBX_SUBTRACT,
        LBX_BLEND_DIFFUSE_ALPHA,
        LBX_BLEND_TEXTURE_ALPHA,
        LBX_BLEND_CURRENT_ALPHA,
        LBX_BLEND_MANUAL,
        LBX_DOTPRODUCT,
        LBX_BLEND_DIFFUSE_COLOUR,
    }

    public enum LayerBlendSource
    {
        LBS_CURRENT,
        LBS_TEXTURE,
        LBS_DIFFUSE,
        LBS_SPECULAR,
        LBS_MANUAL,
    }

    /// <summary>A texture unit's colour or alpha blending, as a value.</summary>
    public struct LayerBlendModeEx_NativePtr
    {
        public LayerBlendOperationEx operation;
        public LayerBlendSource source1;
        public LayerBlendSource source2;
        public float alphaArg1;
        public float alphaArg2;
        public float factor;
    }

    public class MaterialManager : ResourceManager
    {
        static MaterialManager singleton;
        /// <summary>
        /// The default filtering and anisotropy are only stored in this stub, and no texture unit
        /// reads them, whereas Ogre applies these defaults to texture units that keep default
        /// filtering.
        /// </summary>
        TextureFilterOptions defaultFiltering = TextureFilterOptions.TFO_BILINEAR;
        uint defaultAnisotropy = 1;

        MaterialManager()
        {
        }

        public static MaterialManager Singleton
        {
            get { return singleton ?? (singleton = new MaterialManager()); }
        }

        public uint DefaultAnisotropy
        {
            get { return defaultAnisotropy; }
            set { defaultAnisotropy = value; }
        }

        public void SetDefaultTextureFiltering(TextureFilterOptions fo)
        {
            defaultFiltering = fo;
        }

        /// <summary>
        /// Reads the materials of a .material script: techniques, passes, texture units (name and
        /// texture) and the named parameters of the program references. "material A : B" starts from a copy of B.
        /// </summary>
        internal void _parseScript(string text, string group)
        {
            foreach (ScriptNode node in ScriptNode.Parse(text))
            {
                // An abstract material is registered here like any other and can be fetched by
                // name, whereas Ogre's script compiler makes no material of an abstract object and
                // uses it only as a parent to inherit from.
                int at = node.Keyword == "abstract" ? 1 : 0;
                if (node.Word(at) != "material" || node.Children == null)
                    continue;
                string name = node.Word(at + 1);
                if (name == null)
                    continue;
                MaterialPtr parent = null;
                int colon = node.Words.IndexOf(":");
                if (name.Length > 1 && name.EndsWith(":"))
                {
                    // "material A: B"
                    name = name.Substring(0, name.Length - 1);
                    colon = at + 1;
                }
                if (colon > 0 && colon + 1 < node.Words.Count)
                    parent = GetByName(node.Words[colon + 1]) as MaterialPtr;
                if (GetByName(name) != null)
                {
                    LogManager.Singleton.LogMessage("Material " + name + " already exists, skipped.");
                    continue;
                }
                MaterialPtr m = new MaterialPtr(name, group);
                if (parent != null)
                    foreach (Technique t in parent._material._techniques)
                        m._material._techniques.Add(t._clone(m._material));
                m._material._read(node);
                _add(m);
            }
        }
    }

    public class MaterialPtr : ResourcePtr
    {
        internal readonly Material _material;

        internal MaterialPtr(string name, string group)
            : base(name, group)
        {
            _material = new Material(this);
        }

        public static implicit operator Material(MaterialPtr p)
        {
            return p == null ? null : p._material;
        }

        public Technique GetTechnique(ushort index)
        {
            return _material.GetTechnique(index);
        }

        public Technique GetTechnique(string name)
        {
            return _material.GetTechnique(name);
        }

        public Material.TechniqueIterator GetTechniqueIterator()
        {
            return _material.GetTechniqueIterator();
        }

        /// <summary>A deep copy under a new name, in the same group.</summary>
        public MaterialPtr Clone(string newName)
        {
            MaterialPtr m = new MaterialPtr(newName, Group);
            foreach (Technique t in _material._techniques)
                m._material._techniques.Add(t._clone(m._material));
            MaterialManager.Singleton._add(m);
            if (IsLoaded)
                m.Load();
            return m;
        }

        /// <summary>Sets the alpha of every pass's diffuse colour (kept, as nothing is drawn).</summary>
        public void SetAlpha(float alpha)
        {
            foreach (Technique t in _material._techniques)
                foreach (Pass p in t._passes)
                    p._alpha = alpha;
        }
    }

    public class Material : Resource
    {
        internal readonly List<Technique> _techniques = new List<Technique>();

        internal Material(MaterialPtr ptr)
            : base(ptr)
        {
        }

        public Technique GetTechnique(ushort index)
        {
            if (index >= _techniques.Count)
                throw new ArgumentOutOfRangeException("index", "Material " + Name + " has no technique " + index);
            return _techniques[index];
        }

        public Technique GetTechnique(string name)
        {
            return _techniques.FirstOrDefault(t => t.Name == name);
        }

        public TechniqueIterator GetTechniqueIterator()
        {
            return new TechniqueIterator(_techniques.ToArray());
        }

        internal void _read(ScriptNode node)
        {
            int unnamed = 0;
            foreach (ScriptNode c in node.All)
            {
                if (c.Keyword != "technique" || c.Children == null)
                    continue;
                string name = c.Word(1);
                Technique t = name != null ? GetTechnique(name) : (unnamed < _techniques.Count ? _techniques[unnamed] : null);
                if (name == null)
                    unnamed++;
                if (t == null)
                {
                    t = new Technique(this, name ?? "");
                    _techniques.Add(t);
                }
                t._read(c);
            }
        }

        public class TechniqueIterator
        {
            readonly Technique[] items;
            int index = -1;

            internal TechniqueIterator(Technique[] items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Length)
                    index++;
                return index < items.Length;
            }

            public Technique Current
            {
                get { return index >= 0 && index < items.Length ? items[index] : null; }
            }
        }
    }

    public class Technique
    {
        readonly Material parent;
        internal readonly List<Pass> _passes = new List<Pass>();
        internal string _scheme = "Default";

        internal Technique(Material parent, string name)
        {
            this.parent = parent;
            Name = name;
        }

        public string Name { get; private set; }

        public Pass GetPass(ushort index)
        {
            if (index >= _passes.Count)
                throw new ArgumentOutOfRangeException("index", "Technique " + Name + " has no pass " + index);
            return _passes[index];
        }

        public Pass GetPass(string name)
        {
            return _passes.FirstOrDefault(p => p.Name == name);
        }

        public PassIterator GetPassIterator()
        {
            return new PassIterator(_passes.ToArray());
        }

        internal Technique _clone(Material newParent)
        {
            Technique t = new Technique(newParent, Name);
            t._scheme = _scheme;
            foreach (Pass p in _passes)
                t._passes.Add(p._clone(t));
            return t;
        }

        internal void _read(ScriptNode node)
        {
            int unnamed = 0;
            foreach (ScriptNode c in node.All)
            {
                if (c.Keyword == "scheme" && c.Word(1) != null)
                    _scheme = c.Word(1);
                if (c.Keyword != "pass" || c.Children == null)
                    continue;
                string name = c.Word(1);
                Pass p = name != null ? GetPass(name) : (unnamed < _passes.Count ? _passes[unnamed] : null);
                if (name == null)
                    unnamed++;
                if (p == null)
                {
                    // An unnamed pass is called by its index, as in Ogre.
                    p = new Pass(this, (ushort)_passes.Count, name ?? _passes.Count.ToString(CultureInfo.InvariantCulture));
                    _passes.Add(p);
                }
                p._read(c);
            }
        }

        public class PassIterator
        {
            readonly Pass[] items;
            int index = -1;

            internal PassIterator(Pass[] items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Length)
                    index++;
                return index < items.Length;
            }

            public Pass Current
            {
                get { return index >= 0 && index < items.Length ? items[index] : null; }
            }
        }
    }

    public class Pass
    {
        readonly Technique parent;
        readonly ushort index;
        internal readonly List<TextureUnitState> _units = new List<TextureUnitState>();
        internal string _fragmentProgram;
        internal string _vertexProgram;
        internal GpuProgramParametersSharedPtr _fragmentParams;
        internal GpuProgramParametersSharedPtr _vertexParams;
        internal SceneBlendType _sceneBlend = SceneBlendType.SBT_REPLACE;
        internal CompareFunction _alphaRejectFunction = CompareFunction.CMPF_ALWAYS_PASS;
        internal byte _alphaRejectValue;
        internal float _alpha = 1;

        internal Pass(Technique parent, ushort index, string name)
        {
            this.parent = parent;
            this.index = index;
            Name = name;
            DepthWriteEnabled = true;
        }

        public string Name { get; private set; }
        public ushort Index { get { return index; } }
        public bool DepthWriteEnabled { get; set; }

        public bool HasFragmentProgram { get { return _fragmentProgram != null; } }

        /// <summary>The fragment program's parameters (empty ones when the pass has no fragment program).</summary>
        public GpuProgramParametersSharedPtr GetFragmentProgramParameters()
        {
            // Without a fragment program this stub creates and keeps an empty, unnamed parameter
            // set, whereas Ogre throws for a pass that has no fragment program; a later
            // fragment_program_ref replaces the set because HasNamedParameters is false.
            return _fragmentParams ?? (_fragmentParams = new GpuProgramParametersSharedPtr(false));
        }

        public GpuProgramParametersSharedPtr GetVertexProgramParameters()
        {
            // As with the fragment parameters, a pass with no vertex program gets an empty
            // parameter set here, where Ogre throws.
            return _vertexParams ?? (_vertexParams = new GpuProgramParametersSharedPtr(false));
        }

        public TextureUnitState GetTextureUnitState(ushort index)
        {
            if (index >= _units.Count)
                throw new ArgumentOutOfRangeException("index", "Pass " + Name + " has no texture unit " + index);
            return _units[index];
        }

        public TextureUnitState GetTextureUnitState(string name)
        {
            return _units.FirstOrDefault(u => u.Name == name);
        }

        public TextureUnitStateIterator GetTextureUnitStateIterator()
        {
            return new TextureUnitStateIterator(_units.ToArray());
        }

        public void SetAlphaRejectSettings(CompareFunction func, byte value)
        {
            _alphaRejectFunction = func;
            _alphaRejectValue = value;
        }

        public void SetSceneBlending(SceneBlendType sbt)
        {
            _sceneBlend = sbt;
        }

        internal Pass _clone(Technique newParent)
        {
            Pass p = new Pass(newParent, index, Name);
            p.DepthWriteEnabled = DepthWriteEnabled;
            p._fragmentProgram = _fragmentProgram;
            p._vertexProgram = _vertexProgram;
            p._fragmentParams = _fragmentParams == null ? null : _fragmentParams._clone();
            p._vertexParams = _vertexParams == null ? null : _vertexParams._clone();
            p._sceneBlend = _sceneBlend;
            p._alphaRejectFunction = _alphaRejectFunction;
            p._alphaRejectValue = _alphaRejectValue;
            p._alpha = _alpha;
            foreach (TextureUnitState u in _units)
                p._units.Add(u._clone());
            return p;
        }

        internal void _read(ScriptNode node)
        {
            int unnamed = 0;
            foreach (ScriptNode c in node.All)
            {
                // Only texture units, program references, scene_blend and depth_write are read;
                // other pass attributes such as diffuse, lighting or cull_hardware are skipped,
                // while Ogre's material scripts apply them.
                switch (c.Keyword)
                {
                    case "texture_unit":
                        {
                            string name = c.Word(1);
                            TextureUnitState u = name != null ? GetTextureUnitState(name) : (unnamed < _units.Count ? _units[unnamed] : null);
                            if (name == null)
                                unnamed++;
                            if (u == null)
                            {
                                u = new TextureUnitState(name ?? "");
                                _units.Add(u);
                            }
                            u._read(c);
                        }
                        break;
                    case "fragment_program_ref":
                        _fragmentProgram = c.Word(1) ?? "";
                        if (_fragmentParams == null || !_fragmentParams.HasNamedParameters)
                            _fragmentParams = new GpuProgramParametersSharedPtr(true);
                        _fragmentParams._read(c);
                        break;
                    case "vertex_program_ref":
                        _vertexProgram = c.Word(1) ?? "";
                        if (_vertexParams == null || !_vertexParams.HasNamedParameters)
                            _vertexParams = new GpuProgramParametersSharedPtr(true);
                        _vertexParams._read(c);
                        break;
                    case "scene_blend":
                        // Only the five named blend types are read; a factor pair such as
                        // "scene_blend one one", which Ogre's scripts also accept, leaves the
                        // previous blend in place.
                        switch (c.Word(1))
                        {
                            case "alpha_blend": _sceneBlend = SceneBlendType.SBT_TRANSPARENT_ALPHA; break;
                            case "colour_blend": _sceneBlend = SceneBlendType.SBT_TRANSPARENT_COLOUR; break;
                            case "add": _sceneBlend = SceneBlendType.SBT_ADD; break;
                            case "modulate": _sceneBlend = SceneBlendType.SBT_MODULATE; break;
                            case "replace": _sceneBlend = SceneBlendType.SBT_REPLACE; break;
                        }
                        break;
                    case "depth_write":
                        DepthWriteEnabled = c.Word(1) != "off";
                        break;
                }
            }
        }

        public class TextureUnitStateIterator
        {
            readonly TextureUnitState[] items;
            int index = -1;

            internal TextureUnitStateIterator(TextureUnitState[] items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Length)
                    index++;
                return index < items.Length;
            }

            public TextureUnitState Current
            {
                get { return index >= 0 && index < items.Length ? items[index] : null; }
            }
        }
    }

    public class TextureUnitState
    {
        LayerBlendModeEx_NativePtr alphaBlend;

        internal TextureUnitState(string name)
        {
            Name = name;
            TextureName = "";
            // Ogre's default alpha blending: texture alpha times the current alpha.
            alphaBlend.operation = LayerBlendOperationEx.LBX_MODULATE;
            alphaBlend.source1 = LayerBlendSource.LBS_TEXTURE;
            alphaBlend.source2 = LayerBlendSource.LBS_CURRENT;
            alphaBlend.alphaArg1 = 1;
            alphaBlend.alphaArg2 = 1;
        }

        public string Name { get; private set; }
        public string TextureName { get; private set; }

        public LayerBlendModeEx_NativePtr AlphaBlendMode
        {
            get { return alphaBlend; }
        }

        public void SetTextureName(string name)
        {
            TextureName = name ?? "";
        }

        public void SetAlphaOperation(LayerBlendOperationEx op, LayerBlendSource source1, LayerBlendSource source2, float arg1, float arg2, float manualBlend)
        {
            alphaBlend.operation = op;
            alphaBlend.source1 = source1;
            alphaBlend.source2 = source2;
            alphaBlend.alphaArg1 = arg1;
            alphaBlend.alphaArg2 = arg2;
            alphaBlend.factor = manualBlend;
        }

        internal TextureUnitState _clone()
        {
            TextureUnitState u = new TextureUnitState(Name);
            u.TextureName = TextureName;
            u.alphaBlend = alphaBlend;
            return u;
        }

        internal void _read(ScriptNode node)
        {
            foreach (ScriptNode c in node.All)
                if ((c.Keyword == "texture" || c.Keyword == "anim_texture" || c.Keyword == "cubic_texture") && c.Word(1) != null)
                    TextureName = c.Word(1);
        }
    }
}
