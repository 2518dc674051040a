// Stand-in for the Mogre renderer (Ogre3D for .NET): movable objects, entities and sub-entities.
// An entity is an instance of a mesh (read from Ogre's XML mesh format) with its own skeleton pose.
using System;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>Something that can hang on a scene node or a tag point.</summary>
    public class MovableObject : IDisposable
    {
        static uint defaultVisibilityFlags = 0xFFFFFFFF;

        internal string _name;
        internal SceneManager _manager;
        internal SceneNode _parentNode;
        internal TagPoint _parentTagPoint;
        internal bool _visible = true;
        internal long _ptr = ScenePtr.Next();
        bool castShadows = true;
        uint visibilityFlags = defaultVisibilityFlags;

        internal MovableObject(string name, SceneManager manager)
        {
            _name = name;
            _manager = manager;
        }

        /// <summary>The visibility flags new objects start with.</summary>
        public static uint DefaultVisibilityFlags
        {
            get { return defaultVisibilityFlags; }
            set { defaultVisibilityFlags = value; }
        }

        public string Name { get { return _name; } }
        public IntPtr NativePtr { get { return new IntPtr(_ptr); } }
        public bool IsDisposed { get { return _ptr == 0; } }

        public bool CastShadows
        {
            get { return castShadows; }
            set { castShadows = value; }
        }

        public uint VisibilityFlags
        {
            get { return visibilityFlags; }
            set { visibilityFlags = value; }
        }

        /// <summary>The scene node it hangs on; for an object on a tag point, the parent entity's node.</summary>
        public SceneNode ParentSceneNode
        {
            get
            {
                if (_parentTagPoint != null)
                    return _parentTagPoint._parentEntity != null ? _parentTagPoint._parentEntity.ParentSceneNode : null;
                return _parentNode;
            }
        }

        /// <summary>The bounds in the object's own space (a fresh box).</summary>
        public virtual AxisAlignedBox BoundingBox
        {
            get { return new AxisAlignedBox(0, 0, 0, 0, 0, 0); }
        }

        /// <summary>The world transform: from its scene node, or through the tag point it hangs on. Null when not in a scene.</summary>
        internal Matrix4 _worldTransform()
        {
            if (_parentTagPoint != null)
                return _parentTagPoint._worldTransform();
            if (_parentNode != null && !_parentNode.IsDisposed && _parentNode._isInSceneGraph())
                return _parentNode._getFullTransform();
            return null;
        }

        /// <summary>The bounds transformed into world space; null when not in a scene.</summary>
        internal AxisAlignedBox _worldBoundingBox()
        {
            Matrix4 world = _worldTransform();
            if (world == null)
                return null;
            AxisAlignedBox box = BoundingBox;
            box.Transform(world);
            return box;
        }

        internal void _detachFromParent()
        {
            if (_parentNode != null)
                _parentNode._detachObject(this);
            if (_parentTagPoint != null && _parentTagPoint._parentEntity != null)
                _parentTagPoint._parentEntity._detachFromBone(this);
        }

        /// <summary>Called when its scene manager destroys it.</summary>
        internal virtual void _destroy()
        {
            if (_ptr == 0)
                return;
            _detachFromParent();
            _ptr = 0;
        }

        /// <summary>Destroys the object through its scene manager (nothing more when already destroyed).</summary>
        public void Dispose()
        {
            if (_ptr != 0 && _manager != null)
                _manager._forget(this);
            _destroy();
        }
    }

    /// <summary>An instance of a mesh in a scene.</summary>
    public class Entity : MovableObject
    {
        readonly MeshPtr mesh;
        readonly List<SubEntity> subEntities = new List<SubEntity>();
        readonly List<TagPoint> tagPoints = new List<TagPoint>();
        SkeletonInstance skeleton;
        AnimationStateSet animationStates;
        int meshSkeletonState;

        internal Entity(string name, SceneManager manager, MeshPtr mesh)
            : base(name, manager)
        {
            this.mesh = mesh;
            for (int i = 0; i < mesh._subMeshes.Count; i++)
                subEntities.Add(new SubEntity(mesh._subMeshes[i]));
            buildSkeleton();
        }

        /// <summary>(Re)builds the skeleton instance and the animation states from the mesh's skeleton.</summary>
        void buildSkeleton()
        {
            meshSkeletonState = mesh._skeletonState;
            foreach (TagPoint tp in tagPoints.ToArray())
                if (tp._childObject != null)
                    _detachFromBone(tp._childObject);
            disposeBones();
            skeleton = null;
            animationStates = null;
            Skeleton master = mesh._getSkeleton();
            if (master == null)
                return;
            skeleton = new SkeletonInstance(master);
            animationStates = new AnimationStateSet(skeleton);
            skeleton._states = animationStates;
            foreach (Animation anim in master._animations.Values)
                animationStates.CreateAnimationState(anim.Name, 0, anim.Length);
        }

        /// <summary>The bones of the skeleton instance go with it.</summary>
        void disposeBones()
        {
            if (skeleton == null)
                return;
            foreach (Bone b in skeleton._bones)
                if (b != null)
                    b._ptr = 0;
        }

        void checkSkeleton()
        {
            if (meshSkeletonState != mesh._skeletonState)
                buildSkeleton();
        }

        public MeshPtr GetMesh()
        {
            return mesh;
        }

        /// <summary>The mesh bounds (a fresh box).</summary>
        public override AxisAlignedBox BoundingBox
        {
            get { return mesh.Bounds; }
        }

        public uint NumSubEntities { get { return (uint)subEntities.Count; } }

        public SubEntity GetSubEntity(uint index)
        {
            if (index >= subEntities.Count)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Index out of bounds. in Entity::getSubEntity");
            return subEntities[(int)index];
        }

        public void SetMaterialName(string name)
        {
            foreach (SubEntity se in subEntities)
                se.MaterialName = name;
        }

        public bool HasSkeleton
        {
            get { checkSkeleton(); return skeleton != null; }
        }

        /// <summary>The entity's own pose of the mesh's skeleton, or null without one.</summary>
        public SkeletonInstance Skeleton
        {
            get { checkSkeleton(); return skeleton; }
        }

        /// <summary>The animation states, or null when the mesh has no skeleton.</summary>
        public AnimationStateSet AllAnimationStates
        {
            get { checkSkeleton(); return animationStates; }
        }

        /// <summary>Skinning is done in software here.</summary>
        public bool IsHardwareAnimationEnabled
        {
            get { return false; }
        }

        public TagPoint AttachObjectToBone(string boneName, MovableObject movable, Quaternion offsetOrientation, Vector3 offsetPosition)
        {
            if (movable._parentNode != null || movable._parentTagPoint != null)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Object already attached to a sceneNode or a Bone in Entity::attachObjectToBone");
            if (!HasSkeleton)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): This entity's mesh has no skeleton to attach object to. in Entity::attachObjectToBone");
            Bone bone = skeleton.GetBone(boneName);
            TagPoint tp = skeleton._createTagPointOnBone(bone, offsetOrientation, offsetPosition);
            tp._parentEntity = this;
            tp._childObject = movable;
            movable._parentTagPoint = tp;
            tagPoints.Add(tp);
            return tp;
        }

        internal void _detachFromBone(MovableObject movable)
        {
            TagPoint tp = movable._parentTagPoint;
            if (tp == null || !tagPoints.Remove(tp))
                return;
            movable._parentTagPoint = null;
            tp._childObject = null;
            tp._parentEntity = null;
            if (tp._parent != null)
                tp._parent._removeChild(tp);
            tp._ptr = 0;
        }

        /// <summary>The triangles of the visible sub-entities, in world space, when the entity is shown in a scene.</summary>
        internal bool _raycast(Ray ray, ref float best, ref Vector3 bestHit)
        {
            if (!_visible || IsDisposed)
                return false;
            Matrix4 world = _worldTransform();
            if (world == null)
                return false;
            bool hit = false;
            Vector3 o = ray.Origin, d = ray.Direction;
            foreach (SubEntity se in subEntities)
            {
                if (!se.IsVisible)
                    continue;
                SubMeshData sm = se._subMesh;
                Vector3[] v = sm.Positions;
                int[] idx = sm.Indices;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    float t = SceneMath.RayTriangle(o, d, world * v[idx[i]], world * v[idx[i + 1]], world * v[idx[i + 2]]);
                    if (t >= 0 && t < best)
                    {
                        best = t;
                        bestHit = o + d * t;
                        hit = true;
                    }
                }
            }
            return hit;
        }

        internal override void _destroy()
        {
            if (_ptr == 0)
                return;
            foreach (TagPoint tp in tagPoints.ToArray())
                if (tp._childObject != null)
                    _detachFromBone(tp._childObject);
            disposeBones();
            base._destroy();
        }
    }

    /// <summary>The part of an entity made from one sub-mesh: its material and visibility.</summary>
    public class SubEntity
    {
        internal readonly SubMeshData _subMesh;
        string materialName;
        bool visible = true;

        internal SubEntity(SubMeshData subMesh)
        {
            _subMesh = subMesh;
            materialName = subMesh.MaterialName;
        }

        public string MaterialName
        {
            get { return materialName; }
            set { materialName = value; }
        }

        public bool IsVisible { get { return visible; } }

        public void SetVisible(bool visible)
        {
            this.visible = visible;
        }

        /// <summary>
        /// The technique its material would render with (the first of the default scheme). A missing
        /// material falls back to "BaseWhite", as in Ogre; null when that is missing too.
        /// </summary>
        public Technique Technique
        {
            get
            {
                MaterialPtr m = (MaterialManager.Singleton.GetByName(materialName) ?? MaterialManager.Singleton.GetByName("BaseWhite")) as MaterialPtr;
                if (m == null)
                    return null;
                Technique first = null;
                Material.TechniqueIterator it = m.GetTechniqueIterator();
                while (it.MoveNext())
                {
                    if (first == null)
                        first = it.Current;
                    if (it.Current._scheme == "Default")
                        return it.Current;
                }
                return first;
            }
        }
    }
}
