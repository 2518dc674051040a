// Stand-in for the Mogre renderer (Ogre3D for .NET): skeletal animations (node tracks of transform
// key frames) and the animation states that play them. Interpolation and blending follow Ogre's.
using System;
using System.Collections.Generic;

namespace Mogre
{
    public class Animation
    {
        public enum InterpolationMode
        {
            IM_LINEAR = 0,
            IM_SPLINE = 1,
        }

        public enum RotationInterpolationMode
        {
            RIM_LINEAR = 0,
            RIM_SPHERICAL = 1,
        }

        static InterpolationMode defaultInterpolationMode = InterpolationMode.IM_LINEAR;
        static RotationInterpolationMode defaultRotationInterpolationMode = RotationInterpolationMode.RIM_LINEAR;

        readonly string name;
        readonly float length;
        internal readonly SortedDictionary<ushort, NodeAnimationTrack> _tracks = new SortedDictionary<ushort, NodeAnimationTrack>();
        // Spline interpolation is done linearly in the stand-in, so only the rotation mode is kept.
        RotationInterpolationMode rotationInterpolationMode = defaultRotationInterpolationMode;

        internal Animation(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        /// <summary>The interpolation new animations start with.</summary>
        public static InterpolationMode DefaultInterpolationMode
        {
            get { return defaultInterpolationMode; }
            // The stored default is never read by any animation here, so IM_SPLINE still gives
            // linear translation and scale; in Ogre a new animation takes this mode, and IM_SPLINE
            // makes translation and scale follow a spline through the key frames.
            set { defaultInterpolationMode = value; }
        }

        public static RotationInterpolationMode DefaultRotationInterpolationMode
        {
            get { return defaultRotationInterpolationMode; }
            set { defaultRotationInterpolationMode = value; }
        }

        public string Name { get { return name; } }
        public float Length { get { return length; } }

        internal RotationInterpolationMode _rotationMode { get { return rotationInterpolationMode; } }

        public NodeAnimationTrack CreateNodeTrack(ushort handle)
        {
            if (_tracks.ContainsKey(handle))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): Node track with the specified handle " + handle + " already exists in Animation::createNodeTrack");
            NodeAnimationTrack t = new NodeAnimationTrack(this, handle);
            _tracks.Add(handle, t);
            return t;
        }

        public NodeAnimationTrack GetNodeTrack(ushort handle)
        {
            NodeAnimationTrack t;
            if (!_tracks.TryGetValue(handle, out t))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find node track with the specified handle " + handle + " in Animation::getNodeTrack");
            return t;
        }

        public NodeTrackIterator GetNodeTrackIterator()
        {
            return new NodeTrackIterator(new List<NodeAnimationTrack>(_tracks.Values));
        }

        /// <summary>Applies every track to the skeleton's bone of the same handle.</summary>
        internal void _apply(Skeleton skeleton, float timePos, float weight)
        {
            foreach (NodeAnimationTrack t in _tracks.Values)
            {
                if (t.Handle < skeleton._bones.Count && skeleton._bones[t.Handle] != null)
                    t._applyToNode(skeleton._bones[t.Handle], timePos, weight);
            }
        }

        public class NodeTrackIterator
        {
            readonly List<NodeAnimationTrack> items;
            int index = -1;

            internal NodeTrackIterator(List<NodeAnimationTrack> items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Count)
                    index++;
                return index < items.Count;
            }

            public NodeAnimationTrack Current
            {
                get { return index >= 0 && index < items.Count ? items[index] : null; }
            }
        }
    }

    /// <summary>The key frames of one node (bone) in an animation.</summary>
    public class NodeAnimationTrack
    {
        readonly Animation parent;
        readonly ushort handle;
        readonly List<TransformKeyFrame> keyFrames = new List<TransformKeyFrame>();
        Node associatedNode;
        bool useShortestRotationPath = true;

        internal NodeAnimationTrack(Animation parent, ushort handle)
        {
            this.parent = parent;
            this.handle = handle;
        }

        public ushort Handle { get { return handle; } }

        public Node AssociatedNode
        {
            get { return associatedNode; }
            set { associatedNode = value; }
        }

        public bool UseShortestRotationPath
        {
            get { return useShortestRotationPath; }
            set { useShortestRotationPath = value; }
        }

        public ushort NumKeyFrames { get { return (ushort)keyFrames.Count; } }

        /// <summary>A new key frame, kept in time order.</summary>
        public TransformKeyFrame CreateNodeKeyFrame(float timePos)
        {
            TransformKeyFrame kf = new TransformKeyFrame(timePos);
            int i = 0;
            while (i < keyFrames.Count && keyFrames[i].Time <= timePos)
                i++;
            keyFrames.Insert(i, kf);
            return kf;
        }

        public TransformKeyFrame GetNodeKeyFrame(ushort index)
        {
            if (index >= keyFrames.Count)
                throw new ArgumentOutOfRangeException("index");
            return keyFrames[index];
        }

        /// <summary>The key frames around a time and how far between them it is (Ogre's getKeyFramesAtTime).</summary>
        float keyFramesAtTime(float timePos, out TransformKeyFrame k1, out TransformKeyFrame k2)
        {
            float length = parent.Length;
            if (timePos > length && length > 0)
                timePos = timePos % length;
            int i = 0;
            while (i < keyFrames.Count && keyFrames[i].Time < timePos)
                i++;
            float t1, t2;
            if (i == keyFrames.Count)
            {
                // Past the last key frame: wrap round to the first.
                k2 = keyFrames[0];
                t2 = length + k2.Time;
                i = keyFrames.Count - 1;
            }
            else
            {
                k2 = keyFrames[i];
                t2 = k2.Time;
                if (i > 0 && timePos < k2.Time)
                    i--;
            }
            k1 = keyFrames[i];
            t1 = k1.Time;
            if (t1 == t2)
                return 0;
            return (timePos - t1) / (t2 - t1);
        }

        /// <summary>Adds this track's pose at the time, by the weight, to the node (Ogre's applyToNode).</summary>
        internal void _applyToNode(Node node, float timePos, float weight)
        {
            // Ogre's applyToNode also returns at once when the node is null; this stub has no such
            // check, so a null node throws here once a key frame exists and the weight is not
            // zero.
            if (keyFrames.Count == 0 || weight == 0)
                return;
            TransformKeyFrame k1, k2;
            float t = keyFramesAtTime(timePos, out k1, out k2);
            bool spherical = parent._rotationMode == Animation.RotationInterpolationMode.RIM_SPHERICAL;
            Vector3 translate;
            Quaternion rotation;
            Vector3 scale;
            if (t == 0)
            {
                translate = k1.Translate;
                rotation = k1.Rotation;
                scale = k1.Scale;
            }
            else
            {
                translate = k1.Translate + (k2.Translate - k1.Translate) * t;
                scale = k1.Scale + (k2.Scale - k1.Scale) * t;
                rotation = spherical
                    ? Quaternion.Slerp(t, k1.Rotation, k2.Rotation, useShortestRotationPath)
                    : SceneMath.Nlerp(t, k1.Rotation, k2.Rotation, useShortestRotationPath);
            }

            node._position = node._position + translate * weight;
            Quaternion rotate = spherical
                ? Quaternion.Slerp(weight, Quaternion.IDENTITY, rotation, useShortestRotationPath)
                : SceneMath.Nlerp(weight, Quaternion.IDENTITY, rotation, useShortestRotationPath);
            node._rotateLocal(rotate);
            if (scale != Vector3.UNIT_SCALE && weight != 1)
                scale = Vector3.UNIT_SCALE + (scale - Vector3.UNIT_SCALE) * weight;
            node._scale = SceneMath.Mul(node._scale, scale);
        }
    }

    public class TransformKeyFrame
    {
        readonly float time;

        internal TransformKeyFrame(float time)
        {
            this.time = time;
            Translate = Vector3.ZERO;
            Rotation = Quaternion.IDENTITY;
            Scale = Vector3.UNIT_SCALE;
        }

        public float Time { get { return time; } }
        public Vector3 Translate { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 Scale { get; set; }
    }

    /// <summary>The playing state of one animation on one entity.</summary>
    public class AnimationState
    {
        readonly string animationName;
        readonly AnimationStateSet parent;
        float timePos;
        float length;
        float weight;
        bool enabled;
        bool loop = true;

        internal AnimationState(string animationName, AnimationStateSet parent, float timePos, float length)
        {
            this.animationName = animationName;
            this.parent = parent;
            this.timePos = timePos;
            this.length = length;
            weight = 1;
        }

        public string AnimationName { get { return animationName; } }
        public float Length { get { return length; } }

        /// <summary>Wraps round when looping, else stays within 0 and the length.</summary>
        public float TimePosition
        {
            get { return timePos; }
            set
            {
                if (value == timePos)
                    return;
                timePos = value;
                if (loop)
                {
                    if (length > 0)
                    {
                        timePos = timePos % length;
                        if (timePos < 0)
                            timePos += length;
                    }
                }
                else
                {
                    if (timePos < 0)
                        timePos = 0;
                    else if (timePos > length)
                        timePos = length;
                }
                if (enabled)
                    parent._notifyDirty();
            }
        }

        public void AddTime(float offset)
        {
            TimePosition = timePos + offset;
        }

        public float Weight
        {
            get { return weight; }
            set
            {
                weight = value;
                if (enabled)
                    parent._notifyDirty();
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                parent._notifyDirty();
            }
        }

        public bool Loop
        {
            get { return loop; }
            set { loop = value; }
        }
    }

    /// <summary>The animation states of an entity, by animation name.</summary>
    public class AnimationStateSet
    {
        readonly SkeletonInstance owner;
        internal readonly SortedDictionary<string, AnimationState> _states = new SortedDictionary<string, AnimationState>(StringComparer.Ordinal);

        internal AnimationStateSet(SkeletonInstance owner)
        {
            this.owner = owner;
        }

        public AnimationState CreateAnimationState(string animName, float timePos, float length)
        {
            if (_states.ContainsKey(animName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): State for animation named '" + animName + "' already exists. in AnimationStateSet::createAnimationState");
            AnimationState s = new AnimationState(animName, this, timePos, length);
            _states.Add(animName, s);
            return s;
        }

        public void RemoveAnimationState(string name)
        {
            if (name != null && _states.Remove(name))
                _notifyDirty();
        }

        /// <summary>Iterates in name order, as Ogre's map of states does.</summary>
        public AnimationStateIterator GetAnimationStateIterator()
        {
            return new AnimationStateIterator(new List<AnimationState>(_states.Values));
        }

        internal void _notifyDirty()
        {
            if (owner != null)
                owner._dirty = true;
        }
    }

    public class AnimationStateIterator
    {
        readonly List<AnimationState> items;
        int index = -1;

        internal AnimationStateIterator(List<AnimationState> items)
        {
            this.items = items;
        }

        public bool MoveNext()
        {
            if (index < items.Count)
                index++;
            return index < items.Count;
        }

        public AnimationState Current
        {
            get { return index >= 0 && index < items.Count ? items[index] : null; }
        }
    }
}
