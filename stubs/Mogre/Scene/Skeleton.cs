// Stand-in for the Mogre renderer (Ogre3D for .NET): skeletons (read from Ogre's XML skeleton format),
// each entity's own skeleton instance, and the skeleton manager. The enabled animation states of an
// entity are applied to its bones (weights, average or cumulative blending) before a bone is read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Mogre
{
    /// <summary>
    /// Builds skeletons from Ogre's XML skeleton format: bones by handle and name, their parent
    /// links, their bind pose, and the animations with one node track per bone and its keyframes. A
    /// SkeletonInstance copies the master's bones and hierarchy but shares its animation
    /// dictionary. When _dirty is set, _applyAnimation resets the bones that are not manually
    /// controlled and applies each enabled state. In average mode, weights that total more than 1
    /// are scaled down; for example, weights of 1 and 3 become 0.25 and 0.75. The applying flag
    /// stops the method from re-entering itself. SkeletonManager loads each skeleton once from its
    /// XML file and caches it.
    /// </summary>
    public enum SkeletonAnimationBlendMode
    {
        ANIMBLEND_AVERAGE = 0,
        ANIMBLEND_CUMULATIVE = 1,
    }

    /// <summary>Bones by handle and name, their hierarchy and bind pose, and the animations.</summary>
    public class Skeleton
    {
        internal readonly string _name;
        internal readonly List<Bone> _bones = new List<Bone>();
        internal readonly Dictionary<string, Bone> _bonesByName = new Dictionary<string, Bone>();
        // Shared between a skeleton and its instances, as Ogre's instances use their master's animations.
        internal SortedDictionary<string, Animation> _animations = new SortedDictionary<string, Animation>(StringComparer.Ordinal);
        SkeletonAnimationBlendMode blendMode = SkeletonAnimationBlendMode.ANIMBLEND_AVERAGE;

        internal Skeleton(string name)
        {
            _name = name;
        }

        public SkeletonAnimationBlendMode BlendMode
        {
            get { return blendMode; }
            set { blendMode = value; }
        }

        public ushort NumBones { get { return (ushort)_bones.Count; } }

        /// <summary>The first bone without a parent.</summary>
        public Bone RootBone
        {
            get
            {
                foreach (Bone b in _bones)
                    if (b != null && b._parent == null)
                        return b;
                return null;
            }
        }

        public Bone GetBone(ushort handle)
        {
            if (handle >= _bones.Count || _bones[handle] == null)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Index out of bounds in Skeleton::getBone");
            return _bones[handle];
        }

        public Bone GetBone(string name)
        {
            Bone b;
            if (name == null || !_bonesByName.TryGetValue(name, out b))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Bone named '" + name + "' not found. in Skeleton::getBone");
            return b;
        }

        public Animation CreateAnimation(string name, float length)
        {
            if (_animations.ContainsKey(name))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): An animation with the name " + name + " already exists in Skeleton::createAnimation");
            Animation a = new Animation(name, length);
            _animations.Add(name, a);
            return a;
        }

        public Animation GetAnimation(string name)
        {
            Animation a;
            if (name == null || !_animations.TryGetValue(name, out a))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): No animation entry found named " + name + " in Skeleton::getAnimation");
            return a;
        }

        public void RemoveAnimation(string name)
        {
            if (name == null || !_animations.Remove(name))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): No animation entry found named " + name + " in Skeleton::removeAnimation");
        }

        /// <summary>
        /// Ogre also throws for a handle of 256 or more; this stub has no such check.
        /// </summary>
        internal Bone _createBone(string name, ushort handle)
        {
            if (_bonesByName.ContainsKey(name))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): A bone with the name " + name + " already exists in Skeleton::createBone");
            if (handle < _bones.Count && _bones[handle] != null)
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): A bone with the handle " + handle + " already exists in Skeleton::createBone");
            Bone b = new Bone(this, handle, name);
            while (_bones.Count <= handle)
                _bones.Add(null);
            _bones[handle] = b;
            _bonesByName.Add(name, b);
            return b;
        }

        /// <summary>Only an instance has animation states to apply.</summary>
        internal virtual void _applyAnimation()
        {
        }

        /// <summary>Reads Ogre's XML skeleton format.</summary>
        internal static Skeleton _read(string name, Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            XmlElement root = doc.DocumentElement;
            Skeleton s = new Skeleton(name);
            if (root.GetAttribute("blendmode") == "cumulative")
                s.blendMode = SkeletonAnimationBlendMode.ANIMBLEND_CUMULATIVE;
            XmlElement bones = root["bones"];
            if (bones != null)
            {
                foreach (XmlElement e in bones.GetElementsByTagName("bone"))
                {
                    Bone b = s._createBone(e.GetAttribute("name"), (ushort)SceneMath.Attr(e, "id", s._bones.Count));
                    b._position = SceneMath.XYZ(e["position"], 0);
                    b._orientation = SceneMath.XmlRotation(e["rotation"]);
                    b._scale = SceneMath.XmlScale(e["scale"]);
                }
            }
            XmlElement hierarchy = root["bonehierarchy"];
            if (hierarchy != null)
            {
                foreach (XmlElement e in hierarchy.GetElementsByTagName("boneparent"))
                    s.GetBone(e.GetAttribute("parent"))._addChild(s.GetBone(e.GetAttribute("bone")));
            }
            foreach (Bone b in s._bones)
                if (b != null)
                    b._setInitialState();
            XmlElement animations = root["animations"];
            if (animations != null)
            {
                foreach (XmlElement ae in animations.GetElementsByTagName("animation"))
                {
                    Animation anim = s.CreateAnimation(ae.GetAttribute("name"), SceneMath.Attr(ae, "length", 0));
                    foreach (XmlElement te in ae.GetElementsByTagName("track"))
                    {
                        Bone b = s.GetBone(te.GetAttribute("bone"));
                        NodeAnimationTrack track = anim.CreateNodeTrack(b.Handle);
                        track.AssociatedNode = b;
                        foreach (XmlElement ke in te.GetElementsByTagName("keyframe"))
                        {
                            TransformKeyFrame kf = track.CreateNodeKeyFrame(SceneMath.Attr(ke, "time", 0));
                            kf.Translate = SceneMath.XYZ(ke["translate"], 0);
                            kf.Rotation = SceneMath.XmlRotation(ke["rotate"]);
                            kf.Scale = SceneMath.XmlScale(ke["scale"]);
                        }
                    }
                }
            }
            return s;
        }
    }

    /// <summary>An entity's own copy of its mesh's skeleton: its own bones and pose, the master's animations.</summary>
    public class SkeletonInstance : Skeleton
    {
        ushort nextTagHandle;
        bool applying;
        internal bool _dirty = true;
        // The owning entity's animation states.
        internal AnimationStateSet _states;

        internal SkeletonInstance(Skeleton master)
            : base(master._name)
        {
            _animations = master._animations;
            BlendMode = master.BlendMode;
            foreach (Bone mb in master._bones)
            {
                if (mb == null)
                    continue;
                Bone b = _createBone(mb._name, mb._handle);
                b._position = mb._initialPosition;
                b._orientation = mb._initialOrientation;
                b._scale = mb._initialScale;
                b._setInitialState();
            }
            foreach (Bone mb in master._bones)
                if (mb != null && mb._parent != null)
                    _bones[((Bone)mb._parent)._handle]._addChild(_bones[mb._handle]);
            // Tag point handles follow Ogre's: after the bone handle range.
            nextTagHandle = 256;
        }

        internal TagPoint _createTagPointOnBone(Bone bone, Quaternion offsetOrientation, Vector3 offsetPosition)
        {
            TagPoint tp = new TagPoint(this, nextTagHandle++);
            bone._addChild(tp);
            tp._position = offsetPosition;
            tp._orientation = offsetOrientation;
            tp._scale = Vector3.UNIT_SCALE;
            tp._setInitialState();
            return tp;
        }

        /// <summary>
        /// When an animation state changed since the last time: puts the bones that are not manually
        /// controlled back to their bind pose, then applies every enabled state with its weight
        /// (scaled down to a total of 1 when blending by average), as Ogre does on its next frame.
        /// </summary>
        internal override void _applyAnimation()
        {
            if (!_dirty || applying)
                return;
            AnimationStateSet states = _states;
            _dirty = false;
            applying = true;
            try
            {
                foreach (Bone b in _bones)
                    if (b != null && !b._manuallyControlled)
                        b._resetToInitialState();
                if (states == null)
                    return;
                List<AnimationState> enabled = new List<AnimationState>();
                float totalWeights = 0;
                foreach (AnimationState st in states._states.Values)
                {
                    if (st.Enabled)
                    {
                        enabled.Add(st);
                        totalWeights += st.Weight;
                    }
                }
                float weightFactor = 1;
                if (BlendMode == SkeletonAnimationBlendMode.ANIMBLEND_AVERAGE && totalWeights > 1)
                    weightFactor = 1 / totalWeights;
                foreach (AnimationState st in enabled)
                {
                    Animation anim;
                    if (_animations.TryGetValue(st.AnimationName, out anim))
                        anim._apply(this, st.TimePosition, st.Weight * weightFactor);
                }
            }
            finally
            {
                applying = false;
            }
        }
    }

    /// <summary>The registry entry of a loaded skeleton.</summary>
    internal class SkeletonPtr : ResourcePtr
    {
        internal Skeleton _skeleton;

        internal SkeletonPtr(string name, string group)
            : base(name, group)
        {
        }

        protected override void LoadImpl()
        {
            Stream s = ResourceGroupManager.Singleton._openResource(Name + ".xml", Group) ?? ResourceGroupManager.Singleton._openResource(Name + ".xml", null);
            if (s == null)
                throw new Exception("OGRE EXCEPTION(6:FileNotFoundException): Cannot locate resource " + Name + " in resource group " + Group + " or any other group. in ResourceGroupManager::openResource");
            using (s)
                _skeleton = Skeleton._read(Name, s);
        }
    }

    /// <summary>Skeletons by name; `y.skeleton` is read from `y.skeleton.xml`.</summary>
    public class SkeletonManager : ResourceManager
    {
        static SkeletonManager singleton;

        SkeletonManager()
        {
        }

        /// <summary>
        /// The manager is made here on first use, whereas Ogre's is made by Root.
        /// </summary>
        public static SkeletonManager Singleton
        {
            get
            {
                if (singleton == null)
                    singleton = new SkeletonManager();
                return singleton;
            }
        }

        /// <summary>The skeleton of that name, loaded from the group (or any group) when needed; throws when there is no file.</summary>
        internal Skeleton _load(string name, string group)
        {
            SkeletonPtr p = GetByName(name) as SkeletonPtr;
            if (p == null || p.IsNull)
            {
                if (p != null)
                    Remove(name);
                p = new SkeletonPtr(name, group);
                p.Load();
                _add(p);
            }
            else if (!p.IsLoaded)
                p.Load();
            return p._skeleton;
        }
    }
}
