// Stand-in for the Mogre renderer (Ogre3D for .NET): GPU program parameters and the program managers.
// A pass's program parameters are the ones its material script names (param_named, param_named_auto).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mogre
{
    public class GpuProgramParameters
    {
        internal readonly bool _named;
        // Declared constant names, in script order.
        internal readonly List<string> _declared = new List<string>();
        internal readonly Dictionary<string, float[]> _values = new Dictionary<string, float[]>();

        internal GpuProgramParameters(bool named)
        {
            _named = named;
        }

        /// <summary>True for the parameters of a (high-level) program, which are addressed by name.</summary>
        public bool HasNamedParameters { get { return _named; } }

        public GpuNamedConstants ConstantDefinitions
        {
            get { return new GpuNamedConstants(this); }
        }

        public void SetNamedConstant(string name, float val)
        {
            Set(name, new[] { val });
        }

        public void SetNamedConstant(string name, Vector3 vec)
        {
            Set(name, new[] { vec.x, vec.y, vec.z });
        }

        public void SetNamedConstant(string name, Vector4 vec)
        {
            Set(name, new[] { vec.x, vec.y, vec.z, vec.w });
        }

        public void SetNamedConstant(string name, ColourValue colour)
        {
            Set(name, new[] { colour.r, colour.g, colour.b, colour.a });
        }

        // Values are kept even for names the script did not declare: nothing reads them back
        // into a shader, and the game sets some constants without checking first.
        void Set(string name, float[] values)
        {
            _values[name] = values;
        }

        internal void _read(ScriptNode node)
        {
            foreach (ScriptNode c in node.All)
            {
                if ((c.Keyword == "param_named" || c.Keyword == "param_named_auto") && c.Word(1) != null)
                {
                    string name = c.Word(1);
                    if (!_declared.Contains(name))
                        _declared.Add(name);
                    if (c.Keyword == "param_named")
                    {
                        List<float> values = new List<float>();
                        for (int i = 3; i < c.Words.Count; i++)
                        {
                            float f;
                            if (float.TryParse(c.Words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                                values.Add(f);
                        }
                        _values[name] = values.ToArray();
                    }
                }
            }
        }

        internal void _copyTo(GpuProgramParameters p)
        {
            p._declared.AddRange(_declared);
            foreach (KeyValuePair<string, float[]> v in _values)
                p._values[v.Key] = (float[])v.Value.Clone();
        }
    }

    /// <summary>A shared pointer used as the parameters themselves.</summary>
    public class GpuProgramParametersSharedPtr : GpuProgramParameters, IDisposable
    {
        internal GpuProgramParametersSharedPtr(bool named)
            : base(named)
        {
        }

        /// <summary>Releases this pointer; the parameters stay with their pass.</summary>
        public void Dispose()
        {
        }

        internal GpuProgramParametersSharedPtr _clone()
        {
            GpuProgramParametersSharedPtr p = new GpuProgramParametersSharedPtr(_named);
            _copyTo(p);
            return p;
        }
    }

    public class GpuNamedConstants
    {
        readonly GpuProgramParameters owner;

        internal GpuNamedConstants(GpuProgramParameters owner)
        {
            this.owner = owner;
        }

        /// <summary>A fresh view of the declared constants on each read (the game disposes it after use).</summary>
        public GpuConstantDefinitionMap map
        {
            get { return new GpuConstantDefinitionMap(owner._declared); }
        }
    }

    /// <summary>The declared constant names of a program's parameters.</summary>
    public class GpuConstantDefinitionMap : IDisposable
    {
        List<string> names;

        internal GpuConstantDefinitionMap(List<string> names)
        {
            this.names = new List<string>(names);
        }

        public bool IsEmpty { get { return names.Count == 0; } }

        public bool ContainsKey(string key)
        {
            return names.Contains(key);
        }

        public void Dispose()
        {
        }
    }

    public class GpuProgramManager : ResourceManager
    {
        static GpuProgramManager singleton;

        GpuProgramManager()
        {
        }

        public static GpuProgramManager Singleton
        {
            get { return singleton ?? (singleton = new GpuProgramManager()); }
        }
    }

    public class HighLevelGpuProgramManager : ResourceManager
    {
        static HighLevelGpuProgramManager singleton;

        HighLevelGpuProgramManager()
        {
        }

        public static HighLevelGpuProgramManager Singleton
        {
            get { return singleton ?? (singleton = new HighLevelGpuProgramManager()); }
        }
    }
}
