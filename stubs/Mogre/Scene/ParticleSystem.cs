// Stand-in for the Mogre renderer (Ogre3D for .NET): particle systems, their emitters and particles,
// and the manager of the templates read from `.particle` scripts. Particles are simulated (emission,
// motion along their direction, time to live) so that counts and bounds behave; a system that hangs in
// a scene advances with every rendered frame (Root.RenderOneFrame); nothing is drawn, and affectors
// are not applied.
using System;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>One particle. Its position is in world space, as with Ogre's default (not local-space) systems.</summary>
    public class Particle
    {
        public Vector3 position;
        public float timeToLive;
        internal Vector3 _direction;
    }

    public class ParticleEmitter
    {
        internal string _type;
        internal Vector3 _position = Vector3.ZERO;
        internal Vector3 _direction = Vector3.UNIT_X;
        internal float _angle;
        internal float _minVelocity = 1, _maxVelocity = 1;
        internal float _minTtl = 5, _maxTtl = 5;
        internal float _width, _height, _depth;
        float emissionRate = 10;
        bool enabled = true;
        float minDuration, maxDuration, durationRemain;
        float minRepeatDelay, maxRepeatDelay, repeatDelayRemain;
        float remainder;

        internal ParticleEmitter(string type)
        {
            _type = type;
        }

        internal ParticleEmitter _clone()
        {
            ParticleEmitter e = (ParticleEmitter)MemberwiseClone();
            e.remainder = 0;
            return e;
        }

        /// <summary>Particles per second.</summary>
        public float EmissionRate
        {
            get { return emissionRate; }
            set { emissionRate = value; }
        }

        /// <summary>Turning it on starts its duration; turning it off starts its repeat delay.</summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                if (value)
                    durationRemain = maxDuration > 0 ? ParticleSystem._range(minDuration, maxDuration) : 0;
                else
                    repeatDelayRemain = maxRepeatDelay > 0 ? ParticleSystem._range(minRepeatDelay, maxRepeatDelay) : 0;
            }
        }

        /// <summary>Seconds it emits once enabled; 0 is for ever.</summary>
        public float Duration
        {
            set { MinDuration = value; MaxDuration = value; }
        }

        public float MinDuration
        {
            set { minDuration = value; durationRemain = enabled && maxDuration > 0 ? ParticleSystem._range(minDuration, maxDuration) : 0; }
        }

        public float MaxDuration
        {
            set { maxDuration = value; durationRemain = enabled && maxDuration > 0 ? ParticleSystem._range(minDuration, maxDuration) : 0; }
        }

        /// <summary>Seconds before it turns itself on again after its duration ran out; 0 is never.</summary>
        public float RepeatDelay
        {
            set { MinRepeatDelay = value; MaxRepeatDelay = value; }
        }

        public float MinRepeatDelay
        {
            set { minRepeatDelay = value; }
        }

        public float MaxRepeatDelay
        {
            set { maxRepeatDelay = value; }
        }

        /// <summary>How many particles to emit in this step (and advances the duration and repeat delay).</summary>
        internal int _emissionCount(float dt)
        {
            if (!enabled)
            {
                if (repeatDelayRemain > 0)
                {
                    repeatDelayRemain -= dt;
                    if (repeatDelayRemain <= 0)
                        Enabled = true;
                }
                return 0;
            }
            remainder += emissionRate * dt;
            int count = (int)remainder;
            remainder -= count;
            if (durationRemain > 0)
            {
                durationRemain -= dt;
                if (durationRemain <= 0)
                    Enabled = false;
            }
            return count;
        }

        /// <summary>Sets a new particle's position (local to the system) and velocity.</summary>
        internal void _initParticle(Particle p)
        {
            Vector3 offset = Vector3.ZERO;
            // Every emitter type other than Point gets a box-shaped offset from width, height and
            // depth in this stub, whereas Ogre's Ellipsoid, Cylinder, Ring and HollowEllipsoid
            // emitters spread their particles over those shapes instead.
            if (_type != "Point")
                offset = new Vector3((ParticleSystem._range(-0.5f, 0.5f)) * _width, ParticleSystem._range(-0.5f, 0.5f) * _height, ParticleSystem._range(-0.5f, 0.5f) * _depth);
            p.position = _position + offset;
            Vector3 dir = _direction;
            if (_angle != 0)
            {
                // A random deviation of up to the angle: about a random axis at right angles to the direction.
                Vector3 perp = System.Math.Abs(dir.x) < 0.9f ? dir.CrossProduct(Vector3.UNIT_X) : dir.CrossProduct(Vector3.UNIT_Y);
                perp.Normalise();
                perp = new Quaternion(new Radian(ParticleSystem._range(0, 2 * Math.PI)), dir) * perp;
                dir = new Quaternion(new Radian(ParticleSystem._range(0, _angle * Math.PI / 180)), perp) * dir;
            }
            p._direction = dir * ParticleSystem._range(_minVelocity, _maxVelocity);
            p.timeToLive = ParticleSystem._range(_minTtl, _maxTtl);
        }
    }

    public class ParticleSystem : MovableObject
    {
        static readonly Random random = new Random();

        internal string _templateName;
        internal string _resourceGroup;
        internal string _material;
        internal float _defaultWidth = 100, _defaultHeight = 100;
        internal readonly List<ParticleEmitter> _emitters = new List<ParticleEmitter>();
        readonly List<Particle> particles = new List<Particle>();
        uint quota = 10;
        bool poolCreated;

        internal ParticleSystem(string name, SceneManager manager)
            : base(name, manager)
        {
        }

        internal static float _range(float min, float max)
        {
            lock (random)
                return min + (max - min) * (float)random.NextDouble();
        }

        /// <summary>A new system set up like this template.</summary>
        internal ParticleSystem _instantiate(string name, SceneManager manager)
        {
            ParticleSystem ps = new ParticleSystem(name, manager);
            ps._templateName = _name;
            ps._resourceGroup = _resourceGroup;
            ps._material = _material;
            ps._defaultWidth = _defaultWidth;
            ps._defaultHeight = _defaultHeight;
            ps.quota = quota;
            foreach (ParticleEmitter e in _emitters)
                ps._emitters.Add(e._clone());
            return ps;
        }

        public string ResourceGroupName { get { return _resourceGroup; } }

        public uint NumParticles { get { return (uint)particles.Count; } }

        public ushort NumEmitters { get { return (ushort)_emitters.Count; } }

        /// <summary>The most particles alive at once. As in Ogre, it cannot shrink once the pool exists (after the first update).</summary>
        public uint ParticleQuota
        {
            get { return quota; }
            set
            {
                uint poolSize = poolCreated ? quota : 0;
                if (poolSize < value)
                    quota = value;
            }
        }

        public Particle GetParticle(uint index)
        {
            if (index >= particles.Count)
                throw new ArgumentOutOfRangeException("index");
            return particles[(int)index];
        }

        public ParticleEmitter GetEmitter(ushort index)
        {
            if (index >= _emitters.Count)
                throw new ArgumentOutOfRangeException("index");
            return _emitters[index];
        }

        /// <summary>Advances by time in steps of interval, as if it had been running.</summary>
        public void FastForward(float time, float interval)
        {
            if (interval <= 0)
                return;
            for (float t = 0; t < time; t += interval)
                _update(interval);
        }

        /// <summary>Ages and moves the particles, removes the dead ones and lets the emitters emit.</summary>
        public void _update(float timeElapsed)
        {
            poolCreated = true;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.timeToLive -= timeElapsed;
                if (p.timeToLive <= 0)
                    particles.RemoveAt(i);
                else
                    p.position = p.position + p._direction * timeElapsed;
            }
            Matrix4 world = _worldTransform();
            Quaternion worldOrientation = Quaternion.IDENTITY;
            if (world != null)
            {
                Quaternion q = new Quaternion();
                q.FromRotationMatrix(world.Extract3x3Matrix());
                worldOrientation = SceneMath.Normalised(q);
            }
            foreach (ParticleEmitter e in _emitters)
            {
                int count = e._emissionCount(timeElapsed);
                for (int i = 0; i < count && particles.Count < quota; i++)
                {
                    Particle p = new Particle();
                    e._initParticle(p);
                    if (world != null)
                    {
                        p.position = world * p.position;
                        p._direction = worldOrientation * p._direction;
                    }
                    particles.Add(p);
                }
            }
        }

        /// <summary>A fresh box around the particles, in the system's own space, padded by half the particle size.</summary>
        public override AxisAlignedBox BoundingBox
        {
            get
            {
                if (particles.Count == 0)
                    return new AxisAlignedBox(0, 0, 0, 0, 0, 0);
                Matrix4 world = _worldTransform();
                Matrix4 toLocal = world != null ? world.Inverse() : null;
                float pad = System.Math.Max(_defaultWidth, _defaultHeight) * 0.5f;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
                foreach (Particle p in particles)
                {
                    Vector3 v = toLocal != null ? toLocal * p.position : p.position;
                    min = new Vector3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
                    max = new Vector3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
                }
                return new AxisAlignedBox(min.x - pad, min.y - pad, min.z - pad, max.x + pad, max.y + pad, max.z + pad);
            }
        }

        /// <summary>Reads one "particle_system" block of a script.</summary>
        internal void _read(ScriptNode node)
        {
            foreach (ScriptNode n in node.All)
            {
                // Only these keywords are read in this stub; others that Ogre's particle_system
                // block accepts, such as renderer, billboard_type, cull_each and affector blocks,
                // are skipped without effect.
                switch (n.Keyword)
                {
                    case "quota": quota = (uint)SceneMath.Parse(n.Word(1)); break;
                    case "material": _material = n.Word(1); break;
                    case "particle_width": _defaultWidth = SceneMath.Parse(n.Word(1)); break;
                    case "particle_height": _defaultHeight = SceneMath.Parse(n.Word(1)); break;
                    case "emitter":
                        ParticleEmitter e = new ParticleEmitter(n.Word(1) ?? "Point");
                        readEmitter(e, n);
                        _emitters.Add(e);
                        break;
                }
            }
        }

        static void readEmitter(ParticleEmitter e, ScriptNode node)
        {
            foreach (ScriptNode n in node.All)
            {
                float f = 0;
                if (n.Words.Count == 2)
                    float.TryParse(n.Word(1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);
                // Emitter keywords not listed here, such as colour, colour_range_start and
                // colour_range_end, are applied by Ogre's emitters but are ignored in this stub.
                switch (n.Keyword)
                {
                    case "emission_rate": e.EmissionRate = f; break;
                    case "angle": e._angle = f; break;
                    case "time_to_live": e._minTtl = e._maxTtl = f; break;
                    case "time_to_live_min": e._minTtl = f; break;
                    case "time_to_live_max": e._maxTtl = f; break;
                    case "velocity": e._minVelocity = e._maxVelocity = f; break;
                    case "velocity_min": e._minVelocity = f; break;
                    case "velocity_max": e._maxVelocity = f; break;
                    case "duration": e.Duration = f; break;
                    case "duration_min": e.MinDuration = f; break;
                    case "duration_max": e.MaxDuration = f; break;
                    case "repeat_delay": e.RepeatDelay = f; break;
                    case "repeat_delay_min": e.MinRepeatDelay = f; break;
                    case "repeat_delay_max": e.MaxRepeatDelay = f; break;
                    case "width": e._width = f; break;
                    case "height": e._height = f; break;
                    case "depth": e._depth = f; break;
                    case "position":
                    case "direction":
                        if (n.Words.Count >= 4)
                        {
                            Vector3 v = new Vector3(SceneMath.Parse(n.Word(1)), SceneMath.Parse(n.Word(2)), SceneMath.Parse(n.Word(3)));
                            if (n.Keyword == "position")
                                e._position = v;
                            else
                            {
                                v.Normalise();
                                e._direction = v;
                            }
                        }
                        break;
                }
            }
        }
    }

    /// <summary>Holds the particle system templates, by name.</summary>
    public class ParticleSystemManager
    {
        static ParticleSystemManager singleton;

        readonly Dictionary<string, ParticleSystem> templates = new Dictionary<string, ParticleSystem>();
        // Definition order, for a stable iteration.
        readonly List<string> order = new List<string>();

        ParticleSystemManager()
        {
        }

        public static ParticleSystemManager Singleton
        {
            get
            {
                if (singleton == null)
                    singleton = new ParticleSystemManager();
                return singleton;
            }
        }

        /// <summary>Reads the "particle_system" templates of a `.particle` script into the group.</summary>
        internal void _parseScript(string scriptText, string groupName)
        {
            foreach (ScriptNode n in ScriptNode.Parse(scriptText))
            {
                if (n.Keyword != "particle_system" || n.Word(1) == null)
                    continue;
                string name = n.Word(1);
                if (templates.ContainsKey(name))
                {
                    // Ogre's script compiler reports the duplicate and goes on with the next one.
                    LogManager.Singleton.LogMessage("ParticleSystem template with name '" + name + "' already exists.");
                    continue;
                }
                ParticleSystem template = new ParticleSystem(name, null);
                template._resourceGroup = groupName;
                template._read(n);
                templates.Add(name, template);
                order.Add(name);
            }
        }

        internal ParticleSystem _getTemplate(string name)
        {
            ParticleSystem t;
            return name != null && templates.TryGetValue(name, out t) ? t : null;
        }

        public void RemoveTemplate(string name)
        {
            if (name == null || !templates.Remove(name))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find particle system template '" + name + "' in ParticleSystemManager::removeTemplate");
            order.Remove(name);
        }

        /// <summary>Iterates over a snapshot, so templates may be removed while iterating.</summary>
        public ParticleSystemTemplateIterator GetTemplateIterator()
        {
            List<KeyValuePair<string, ParticleSystem>> items = new List<KeyValuePair<string, ParticleSystem>>();
            foreach (string name in order)
                items.Add(new KeyValuePair<string, ParticleSystem>(name, templates[name]));
            return new ParticleSystemTemplateIterator(items);
        }

        public class ParticleSystemTemplateIterator
        {
            readonly List<KeyValuePair<string, ParticleSystem>> items;
            int index = -1;

            internal ParticleSystemTemplateIterator(List<KeyValuePair<string, ParticleSystem>> items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Count)
                    index++;
                return index < items.Count;
            }

            public ParticleSystem Current
            {
                get { return index >= 0 && index < items.Count ? items[index].Value : null; }
            }

            public string CurrentKey
            {
                get { return index >= 0 && index < items.Count ? items[index].Key : null; }
            }
        }
    }
}
