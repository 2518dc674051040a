// Stand-in for the Mogre renderer (Ogre3D for .NET): the scene graph nodes (Node, SceneNode, Bone, TagPoint).
// Transforms are real: a node's derived transform combines its parents' as Ogre's does.
using System;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>A transform in a hierarchy: position, orientation and scale relative to the parent.</summary>
    public class Node : IDisposable
    {
        static long unnamedCount;

        internal string _name;
        internal Node _parent;
        internal readonly List<Node> _children = new List<Node>();
        internal Vector3 _position = Vector3.ZERO;
        internal Quaternion _orientation = Quaternion.IDENTITY;
        internal Vector3 _scale = Vector3.UNIT_SCALE;
        internal Vector3 _initialPosition = Vector3.ZERO;
        internal Quaternion _initialOrientation = Quaternion.IDENTITY;
        internal Vector3 _initialScale = Vector3.UNIT_SCALE;
        internal long _ptr = ScenePtr.Next();

        internal Node(string name)
        {
            _name = name ?? "Unnamed_" + System.Threading.Interlocked.Increment(ref unnamedCount);
        }

        /// <summary>Brings the node up to date before it is read (bones apply their animations).</summary>
        internal virtual void _prepare()
        {
        }

        public string Name { get { return _name; } }
        public IntPtr NativePtr { get { return new IntPtr(_ptr); } }
        public bool IsDisposed { get { return _ptr == 0; } }

        public Node Parent
        {
            get { return _parent; }
        }

        public Vector3 Position
        {
            get { _prepare(); return _position; }
            set { _position = value; }
        }

        public Quaternion Orientation
        {
            get { _prepare(); return _orientation; }
            set { _orientation = SceneMath.Normalised(value); }
        }

        public Vector3 InitialPosition { get { return _initialPosition; } }
        public Quaternion InitialOrientation { get { return _initialOrientation; } }
        public Vector3 InitialScale { get { return _initialScale; } }

        /// <summary>The derived position: in world space for scene nodes, in skeleton space for bones.</summary>
        public Vector3 WorldPosition
        {
            get { return _derivedPosition(); }
        }

        public Vector3 GetScale()
        {
            _prepare();
            return _scale;
        }

        public void SetScale(Vector3 scale)
        {
            _scale = scale;
        }

        /// <summary>Multiplies the scale component-wise.</summary>
        public void Scale(Vector3 scale)
        {
            _scale = SceneMath.Mul(_scale, scale);
        }

        /// <summary>Moves along the parent's axes.</summary>
        public void Translate(Vector3 d)
        {
            _position = _position + d;
        }

        /// <summary>Rotates about an axis of the node's own space.</summary>
        public void Rotate(Vector3 axis, Radian angle)
        {
            _rotateLocal(new Quaternion(angle, axis));
        }

        internal void _rotateLocal(Quaternion q)
        {
            _orientation = SceneMath.Normalised(_orientation * SceneMath.Normalised(q));
        }

        /// <summary>Ogre refreshes the cached derived transforms here; the stand-in derives them when read.</summary>
        public void _update(bool updateChildren, bool parentHasChanged)
        {
        }

        /// <summary>A fresh matrix: the derived transform (scale, then rotation, then translation).</summary>
        public Matrix4 _getFullTransform()
        {
            Matrix4 m = new Matrix4();
            m.MakeTransform(_derivedPosition(), _derivedScale(), _derivedOrientation());
            return m;
        }

        internal Quaternion _derivedOrientation()
        {
            _prepare();
            if (_parent == null)
                return _orientation;
            return _parent._derivedOrientation() * _orientation;
        }

        internal Vector3 _derivedScale()
        {
            _prepare();
            if (_parent == null)
                return _scale;
            return SceneMath.Mul(_parent._derivedScale(), _scale);
        }

        internal Vector3 _derivedPosition()
        {
            _prepare();
            if (_parent == null)
                return _position;
            return _parent._derivedOrientation() * SceneMath.Mul(_parent._derivedScale(), _position) + _parent._derivedPosition();
        }

        internal void _addChild(Node child)
        {
            if (child._parent != null)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Node '" + child._name + "' already was a child of '" + child._parent._name + "'. in Node::addChild");
            _children.Add(child);
            child._parent = this;
        }

        internal void _removeChild(Node child)
        {
            if (_children.Remove(child))
                child._parent = null;
        }

        internal void _setInitialState()
        {
            _initialPosition = _position;
            _initialOrientation = _orientation;
            _initialScale = _scale;
        }

        internal void _resetToInitialState()
        {
            _position = _initialPosition;
            _orientation = _initialOrientation;
            _scale = _initialScale;
        }

        public virtual void Dispose()
        {
            _ptr = 0;
        }
    }

    /// <summary>A node of a scene manager's graph; movable objects hang on it.</summary>
    public class SceneNode : Node
    {
        internal SceneManager _creator;
        internal readonly List<MovableObject> _objects = new List<MovableObject>();
        bool showBoundingBox;

        internal SceneNode(SceneManager creator, string name)
            : base(name)
        {
            _creator = creator;
        }

        public bool ShowBoundingBox
        {
            get { return showBoundingBox; }
            set { showBoundingBox = value; }
        }

        public SceneNode CreateChildSceneNode(string name)
        {
            SceneNode child = _creator._createSceneNode(name);
            _addChild(child);
            return child;
        }

        public void AttachObject(MovableObject obj)
        {
            if (obj._parentNode != null || obj._parentTagPoint != null)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Object already attached to a SceneNode or a Bone in SceneNode::attachObject");
            _objects.Add(obj);
            obj._parentNode = this;
        }

        public void DetachAllObjects()
        {
            foreach (MovableObject obj in _objects)
                obj._parentNode = null;
            _objects.Clear();
        }

        internal void _detachObject(MovableObject obj)
        {
            if (_objects.Remove(obj))
                obj._parentNode = null;
        }

        /// <summary>Shows or hides the attached objects, and those of the child nodes.</summary>
        public void SetVisible(bool visible)
        {
            foreach (MovableObject obj in _objects)
                obj._visible = visible;
            foreach (Node child in _children)
            {
                SceneNode sn = child as SceneNode;
                if (sn != null)
                    sn.SetVisible(visible);
            }
        }

        /// <summary>Ogre merges the bounds of the objects into the node's here; the stand-in does it when read.</summary>
        public void _updateBounds()
        {
        }

        /// <summary>
        /// A fresh box around the world bounds of the attached objects and of the child nodes. With
        /// nothing in it, a box of no size at the node's derived position.
        /// </summary>
        public AxisAlignedBox _getWorldAABB()
        {
            AxisAlignedBox box = _worldBounds();
            if (box != null)
                return box;
            Vector3 p = _derivedPosition();
            return new AxisAlignedBox(p.x, p.y, p.z, p.x, p.y, p.z);
        }

        internal AxisAlignedBox _worldBounds()
        {
            AxisAlignedBox result = null;
            foreach (MovableObject obj in _objects)
                result = SceneMath.Merge(result, obj._worldBoundingBox());
            foreach (Node child in _children)
            {
                SceneNode sn = child as SceneNode;
                if (sn != null)
                    result = SceneMath.Merge(result, sn._worldBounds());
            }
            return result;
        }

        /// <summary>Whether this node hangs (through its parents) on its scene manager's root node.</summary>
        internal bool _isInSceneGraph()
        {
            Node n = this;
            while (n._parent != null)
                n = n._parent;
            return _creator != null && n == _creator._rootNode;
        }

        /// <summary>Detaches the objects and children and leaves the parent, as Ogre's destroySceneNode does.</summary>
        internal void _destroy()
        {
            if (_ptr == 0)
                return;
            DetachAllObjects();
            if (_parent != null)
                _parent._removeChild(this);
            foreach (Node child in _children.ToArray())
                _removeChild(child);
            _ptr = 0;
        }

        /// <summary>Destroys the node through its scene manager (nothing more when already destroyed).</summary>
        public override void Dispose()
        {
            if (_ptr != 0 && _creator != null)
                _creator._forgetSceneNode(this);
            _destroy();
        }
    }

    /// <summary>A bone of a skeleton. Its derived transform is in the skeleton's (the entity's) space.</summary>
    public class Bone : Node
    {
        internal readonly Skeleton _creator;
        internal readonly ushort _handle;
        internal bool _manuallyControlled;

        internal Bone(Skeleton creator, ushort handle, string name)
            : base(name)
        {
            _creator = creator;
            _handle = handle;
        }

        public ushort Handle { get { return _handle; } }

        /// <summary>A manually controlled bone is not put back to its bind pose before the animations are applied.</summary>
        public void SetManuallyControlled(bool manuallyControlled)
        {
            _manuallyControlled = manuallyControlled;
        }

        internal override void _prepare()
        {
            if (_creator != null)
                _creator._applyAnimation();
        }
    }

    /// <summary>A point on a bone that carries a movable object (Entity.AttachObjectToBone).</summary>
    public class TagPoint : Bone
    {
        internal Entity _parentEntity;
        internal MovableObject _childObject;

        internal TagPoint(Skeleton creator, ushort handle)
            : base(creator, handle, null)
        {
        }

        public Entity ParentEntity { get { return _parentEntity; } }
        public MovableObject ChildObject { get { return _childObject; } }

        /// <summary>
        /// The world transform of the carried object: the parent entity's node transform followed
        /// by this point's transform in skeleton space. Null when the entity is not in a scene.
        /// </summary>
        internal Matrix4 _worldTransform()
        {
            if (_parentEntity == null)
                return null;
            Matrix4 entityWorld = _parentEntity._worldTransform();
            if (entityWorld == null)
                return null;
            return entityWorld * _getFullTransform();
        }
    }
}
