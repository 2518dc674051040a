/*
 * Puts one mesh entity into a location's scene and exposes it as a placeable, pickable facet of
 * the game object that shares its id. The entity is created at construction, but a scene node
 * named after the id exists only between Place and Hide or Dispose. The facet is listed as
 * world-position and pickable only while that node exists. Two boxes are kept apart: the picking
 * box in boundingBox, used by Pick and the world box, and the clipping bounds written into the
 * mesh itself, which a static per-file cache resets for each new entity. Saving goes through
 * GetObjectData and the serialization constructor, and bone attachments are completed later by
 * FinishDeserialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Mogre;
using Math = System.Math;

namespace Ceville.GameObjects
{
	[Serializable()]
    [DebuggerDisplay("MeshFacet {id}")]
    public class MeshFacet : BaseFacet, IWorldpositionFacet, IPickableFacet, IMultiFacet, ISerializable
    {
        /// <summary>
        /// First bounds seen for each mesh file. Clipping edits write into the mesh, so each new
        /// entity of that file starts from these stored bounds instead of inheriting another
        /// facet's edits.
        /// </summary>
        private static Dictionary<string, AxisAlignedBox> originalBoundingBoxes = new Dictionary<string, AxisAlignedBox>();
        /// <summary>
        /// Counts facets built by the public constructor and is shown in the loading text;
        /// deserialized facets do not advance it.
        /// </summary>
        internal static int MESH_LOADING_COUNTER = 0;

        /// <summary>
        /// Set when this entity hangs from another entity's bone; GetObjectData saves the
        /// attachment only while this is non-null.
        /// </summary>
        public TagPoint TagPoint { get; set; }

        /// <summary>
        /// Builds the entity and then places it, which creates the node and lists the facet. The
        /// other overloads default to the active location or skip placement.
        /// </summary>
        public MeshFacet(string id, Location location, string meshfile, Vector3 position, Quaternion orientation)
            : this(id, location, meshfile)
        {
            Place(position, orientation);
        }

        public MeshFacet(string id, string meshfile, Vector3 position, Quaternion orientation)
            : this(id, Location.ActiveLocation, meshfile, position, orientation)
        {
        }

        public MeshFacet(string id, string meshfile)
            : this(id, Location.ActiveLocation, meshfile)
        {
        }

        private Location location;
        private SceneNode sceneNode;
        private Entity entity;
        private string meshFile;
        private bool __visible = true;
        private AxisAlignedBox boundingBox;

        private bool semiTransparent;
        /// <summary>
        /// Main constructor: creates the entity in the given location under the facet id and copies
        /// the entity's bounds as the initial picking box. The facet starts unplaced, so it is
        /// taken off the world-position and pickable lists of the game object with the same id
        /// until Place adds it back.
        /// </summary>
        public MeshFacet(string id, Location location, string meshfile)
            : base(id)
        {
            meshfile = meshfile.Trim();
            
            MainClass.SetLoadingText(string.Format(Data.Lang("loading_mesh"), ++MESH_LOADING_COUNTER));
            this.location = location;
            meshFile = meshfile;
            entity = location.SceneManager.CreateEntity(id, meshfile);
            
            AxisAlignedBox original;
            if (originalBoundingBoxes.TryGetValue(meshfile, out original)) // reset original (maybe changed) bb
            {
                entity.GetMesh()._setBounds(original);
            }
            else
            {
                originalBoundingBoxes.Add(meshfile, entity.GetMesh().Bounds);
            }
            // Read after the bounds reset, so the picking box follows the restored mesh bounds
            // rather than edited ones.
            boundingBox = entity.BoundingBox;
            GameObject.Get(id).RemoveFacet(this, typeof (IWorldpositionFacet));
            GameObject.Get(id).RemoveFacet(this, typeof (IPickableFacet));
        }

        /// <summary>
        /// Destroys the node by its id name, then the entity, and nulls both. The IsDisposed checks
        /// let a second call, or an already disposed object, pass without work.
        /// </summary>
        public override void Dispose()
        {
            if (sceneNode != null && sceneNode.IsDisposed == false)
            {
                sceneNode.DetachAllObjects();
                location.SceneManager.DestroySceneNode(Id);
				sceneNode.Dispose();
            }
            sceneNode = null;
            if (entity != null && entity.IsDisposed == false)
            {
                location.SceneManager.DestroyEntity(entity);
                entity.Dispose();
            }
            entity = null;
        }

        public bool SemiTransparent
        {
            get { return semiTransparent; }
            set { semiTransparent = value; }
        }

        /// <summary>
        /// True only while placed. The __Visible flag is separate, so a placed mesh whose flag is
        /// off still reports true.
        /// </summary>
        public bool Visible
        {
            get { return sceneNode != null; }
        }

        /// <summary>
        /// Position and Orientation need a placed node and fail with a null reference otherwise.
        /// </summary>
        public Vector3 Position
        {
            get { return sceneNode.Position; }
            set { sceneNode.Position = value; }
        }

        public Quaternion Orientation
        {
            get { return sceneNode.Orientation; }
            set { sceneNode.Orientation = value; }
        }

        public AxisAlignedBox BoundingBox
        {
            get { return boundingBox; }
        }

        /// <summary>
        /// Transforms all eight corners of the picking box and adds the animated root bone's
        /// offset, rotated by the node orientation, to the enclosing box. Example: box
        /// (-1,0,-1)-(1,2,1) turned 180° about Y stays (-1,0,-1)-(1,2,1). Returns null when unplaced.
        /// </summary>
        public AxisAlignedBox WorldBoundingBox
        {
            get
            {
                if (sceneNode == null) return null;
                Matrix4 trans = sceneNode._getFullTransform();
                Vector3 rootbonemove = Vector3.ZERO;
                if (entity.Skeleton != null)
                {
                    rootbonemove = sceneNode.Orientation.ToRotationMatrix()*
                        (entity.Skeleton.RootBone.WorldPosition - entity.Skeleton.RootBone.InitialPosition);
                }
                // Copied first because Transform changes the box it is called on; transforming
                // boundingBox directly would overwrite the local picking box.
                AxisAlignedBox world = new AxisAlignedBox(
                    boundingBox.Minimum.x, boundingBox.Minimum.y, boundingBox.Minimum.z,
                    boundingBox.Maximum.x, boundingBox.Maximum.y, boundingBox.Maximum.z);
                world.Transform(trans);
                AxisAlignedBox ret = new AxisAlignedBox(
                    world.Minimum.x + rootbonemove.x,
                    world.Minimum.y + rootbonemove.y,
                    world.Minimum.z + rootbonemove.z,
                    world.Maximum.x + rootbonemove.x,
                    world.Maximum.y + rootbonemove.y,
                    world.Maximum.z + rootbonemove.z);
                return ret;
            }
        }

        /// <summary>
        /// Transforms the min and max corners and returns their midpoint, the box centre. Unlike
        /// WorldBoundingBox, this throws when unplaced.
        /// </summary>
        public Vector3 LookAtPoint
        {
            get
            {
                if (sceneNode == null)
                {
                    throw new InvalidOperationException("SceneNode is null");
                }
                Matrix4 trans = sceneNode._getFullTransform();
                Vector3 rootbonemove = Vector3.ZERO;
                if (entity.Skeleton != null)
                {
                    rootbonemove = sceneNode.Orientation.ToRotationMatrix() *
                        (entity.Skeleton.RootBone.WorldPosition - entity.Skeleton.RootBone.InitialPosition);
                }
                // Because the full transform is affine, the midpoint of the two transformed
                // corners equals the transformed local centre. Example: box (-1,0,-1)-(1,2,1) on a
                // node at (10,0,0), with no rotation, scale or root motion, gives (10,1,0).
                Vector3 worldMin = trans * boundingBox.Minimum + rootbonemove;
                Vector3 worldMax = trans * boundingBox.Maximum + rootbonemove;
                return (worldMin + worldMax)/2.0f;
            }
        }

        /// <summary>
        /// Largest of the x and y half sizes of the local picking box; z and node scale are
        /// ignored. Example: half size (1, 3, 0.5) gives 3.
        /// </summary>
        public float Radius
        {
            get
            {
                Vector3 halfSize = boundingBox.HalfSize;
                return Math.Max(halfSize.x, halfSize.y);
            }
        }

        /// <summary>
        /// The angle is in degrees about the Y axis and replaces the current orientation rather
        /// than adding to it. Example: 90 gives a quarter turn.
        /// </summary>
        public void SetOrientation(
            float angle
            )
        {
            SetOrientation(Vector3.UNIT_Y, angle);
        }

        /// <summary>
        /// Converts degrees to radians through Degree and Radian and needs a placed node.
        /// </summary>
        public void SetOrientation(
            Vector3 axis,
            float angle
            )
        {
            sceneNode.Orientation = new Quaternion(new Radian(new Degree(angle)), axis);
        }

        public Entity Entity
        {
            get { return EntityInt; }
        }

        internal Entity EntityInt
        {
            get { return entity; }
        }

        public SceneNode SceneNode
        {
            get { return SceneNodeInt; }
        }

        /// <summary>
        /// Returns null both when unplaced and when the native node is already disposed, so callers
        /// can test a single value.
        /// </summary>
        public SceneNode SceneNodeInt
        {
            get 
            { 
                if (sceneNode == null || sceneNode.IsDisposed) return null; 
                return sceneNode; 
            }
        }

        /// <summary>
        /// Unlike SetOrientation, takes radians and turns relative to the current orientation.
        /// </summary>
        public void Rotate(
            Vector3 axis,
            float radian
            )
        {
            sceneNode.Rotate(axis, new Radian(radian));
            sceneNode.Orientation.Normalise();
        }
        
        public void Scale(
            Vector3 scalar
            )
        {
            sceneNode.Scale(scalar);
        }
        
        public void SetScale(
            Vector3 scalar
            )
        {
            sceneNode.SetScale(scalar);
        }
        
        public Vector3 GetScale()
        {
            return sceneNode.GetScale();
        }
        
        public void Translate(
            Vector3 translation
            )
        {
            sceneNode.Translate(translation);
        }

        /// <summary>
        /// Does nothing when unplaced. Unlists the facet first so no picking or positioning reaches
        /// it, then destroys the node. The entity survives, so Place can attach it again.
        /// </summary>
        public void Hide()
        {
            if (sceneNode == null) return;
            GameObject.Get(Id).RemoveFacet(this, typeof(IWorldpositionFacet));
            GameObject.Get(Id).RemoveFacet(this, typeof(IPickableFacet));

            sceneNode.DetachAllObjects();
            location.SceneManager.DestroySceneNode(Id);
            sceneNode.Dispose();
            sceneNode = null;
        }

        /// <summary>
        /// Only the first call after construction or Hide creates the id-named child node, attaches
        /// the entity and lists the facet; later calls just move and turn the existing node.
        /// </summary>
        public void Place(Vector3 position, Quaternion orientation)
        {
            if (sceneNode == null)
            {
                sceneNode = location.SceneManager.RootSceneNode.CreateChildSceneNode(Id);
                sceneNode.AttachObject(entity);
                GameObject.Get(Id).AddFacet(this, typeof(IWorldpositionFacet));
                GameObject.Get(Id).AddFacet(this, typeof(IPickableFacet));
            }
            
            sceneNode.Position = position;
            sceneNode.Orientation = orientation;
        }

        /// <summary>
        /// Unpickable facets miss with infinite distance. The hit test uses WorldBoundingBox, the
        /// transformed picking box, not the mesh geometry.
        /// </summary>
        public bool Pick(Ray ray, float relX, float relY, out float distance)
        {
            if (unpickable)
            {
                distance = float.PositiveInfinity;
                return false;
            }
            if (sceneNode == null) // should not happen (pickables must simply removed on hide)
            {
                distance = float.PositiveInfinity;
                GameObject.Get(Id).RemoveFacet(this, typeof(IPickableFacet));
                Console.WriteLine("A defect pickable '" + Id + "' was stored - pickable was just removed.");
                return false;
            }

            Pair<bool, float> intersection = ray.Intersects(WorldBoundingBox);
            distance = intersection.second;
            return intersection.first;
        }

        public void Enter() { }
        public void Leave() { }

        /// <summary>
        /// Changes only the picking box and leaves the mesh bounds used for clipping as they are,
        /// unlike TranslatePickingBB and ScalePickingBB, which copy the new box into the mesh too.
        /// </summary>
        public void SetPickingBB(
            float f1,
            float f2,
            float f3,
            float f4,
            float f5,
            float f6)
        {
            boundingBox = new AxisAlignedBox(f1, f2, f3, f4, f5, f6);
        }

        public void SetPickingBB(
            AxisAlignedBox ab)
        {
            boundingBox = ab;
        }

        /// <summary>
        /// Shifts the picking box, writes it into the mesh bounds as well, refreshes the node's
        /// bounds and prints the result as a script-style SetPickingBB call. It needs a placed node
        /// for the refresh. Example: (0,0,0)-(2,2,2) moved by (1,0,0) becomes (1,0,0)-(3,2,2).
        /// </summary>
        internal void TranslatePickingBB(
            Vector3 translation)
        {
            boundingBox = new AxisAlignedBox(
                boundingBox.Minimum.x + translation.x,
                boundingBox.Minimum.y + translation.y,
                boundingBox.Minimum.z + translation.z,
                boundingBox.Maximum.x + translation.x,
                boundingBox.Maximum.y + translation.y,
                boundingBox.Maximum.z + translation.z
                );
            entity.GetMesh()._setBounds(boundingBox);
            sceneNode._updateBounds();
            Console.WriteLine("Pos('" + Id + "').SetPickingBB(" +
                boundingBox.Minimum.x + ", " +
                boundingBox.Minimum.y + ", " +
                boundingBox.Minimum.z + ", " +
                boundingBox.Maximum.x + ", " +
                boundingBox.Maximum.y + ", " +
                boundingBox.Maximum.z + 
                ")");
        }

        /// <summary>
        /// Scales the picking box about its own centre. All six arguments are evaluated from the
        /// old box before the assignment, so the centre stays fixed. Example: (0,0,0)-(2,2,2) with
        /// scale (2,1,1) has centre x 1 and becomes (-1,0,0)-(3,2,2).
        /// </summary>
        internal void ScalePickingBB(
            Vector3 scale)
        {
            boundingBox = new AxisAlignedBox(
                (boundingBox.Minimum.x - boundingBox.Center.x) * scale.x + boundingBox.Center.x,
                (boundingBox.Minimum.y - boundingBox.Center.y) * scale.y + boundingBox.Center.y,
                (boundingBox.Minimum.z - boundingBox.Center.z) * scale.z + boundingBox.Center.z,
                (boundingBox.Maximum.x - boundingBox.Center.x) * scale.x + boundingBox.Center.x,
                (boundingBox.Maximum.y - boundingBox.Center.y) * scale.y + boundingBox.Center.y,
                (boundingBox.Maximum.z - boundingBox.Center.z) * scale.z + boundingBox.Center.z
                );
            entity.GetMesh()._setBounds(boundingBox);
            sceneNode._updateBounds();
            Console.WriteLine("Pos('" + Id + "').SetPickingBB(" +
                boundingBox.Minimum.x + ", " +
                boundingBox.Minimum.y + ", " +
                boundingBox.Minimum.z + ", " +
                boundingBox.Maximum.x + ", " +
                boundingBox.Maximum.y + ", " +
                boundingBox.Maximum.z +
                ")");
        }

        /// <summary>
        /// Moves only the mesh bounds. The picking box is untouched, the node is not refreshed
        /// here, and the log line prints as SetClippingBB.
        /// </summary>
        internal void TranslateClippingBB(
            Vector3 translation)
        {
            AxisAlignedBox newbb = entity.GetMesh().Bounds;
            newbb.Transform(Matrix4.GetTrans(translation));
            entity.GetMesh()._setBounds(newbb);
            Console.WriteLine("Pos('" + Id + "').SetClippingBB(" +
                newbb.Minimum.x + ", " +
                newbb.Minimum.y + ", " +
                newbb.Minimum.z + ", " +
                newbb.Maximum.x + ", " +
                newbb.Maximum.y + ", " +
                newbb.Maximum.z +
                ")");
        }

        /// <summary>
        /// AxisAlignedBox.Scale multiplies both corners, so this scales about the local origin, not
        /// about the centre as ScalePickingBB does. Example: (1,0,0)-(3,2,2) with scale 2 becomes
        /// (2,0,0)-(6,4,4).
        /// </summary>
        internal void ScaleClippingBB(
            Vector3 scale)
        {
            AxisAlignedBox newbb = entity.GetMesh().Bounds;
            newbb.Scale(scale);
            entity.GetMesh()._setBounds(newbb);
            Console.WriteLine("Pos('" + Id + "').SetClippingBB(" +
                newbb.Minimum.x + ", " +
                newbb.Minimum.y + ", " +
                newbb.Minimum.z + ", " +
                newbb.Maximum.x + ", " +
                newbb.Maximum.y + ", " +
                newbb.Maximum.z +
                ")");
        }

        /// <summary>
        /// Clipping box last set by the float overload of SetClippingBB or saved by
        /// BoundingBoxTestDisabled, and restored when that test is turned back on.
        /// </summary>
        private AxisAlignedBox myAABB;
        /// <summary>
        /// Also records the box in myAABB, so disabling and re-enabling the bounding box test
        /// returns to it. The node is refreshed only when placed.
        /// </summary>
        public void SetClippingBB(
            float f1,
            float f2,
            float f3,
            float f4,
            float f5,
            float f6)
        {
            myAABB = new AxisAlignedBox(f1, f2, f3, f4, f5, f6);
            entity.GetMesh()._setBounds(myAABB);
            if (sceneNode != null)
            {
                sceneNode._update(true, true);
            }
        }

        /// <summary>
        /// Writes the mesh bounds without touching myAABB.
        /// </summary>
        public void SetClippingBB(
            AxisAlignedBox ab)
        {
            entity.GetMesh()._setBounds(ab);
            if (sceneNode != null)
            {
                sceneNode._update(true, true);
            }
        }

        private bool hasHugeAABB;
        /// <summary>
        /// Box extending 20000 units in every direction, installed in place of the mesh bounds
        /// while the bounding box test is disabled.
        /// </summary>
        private static readonly AxisAlignedBox hugeAABB = new AxisAlignedBox(-20000f, -20000f, -20000f, 20000f, 20000f, 20000f);
        /// <summary>
        /// Turning it on saves the current mesh bounds into myAABB and installs the huge box.
        /// Turning it off restores myAABB, or the current bounds if none was ever saved. The early
        /// return on an unchanged value keeps a second "on" from saving the huge box as myAABB.
        /// </summary>
        public bool BoundingBoxTestDisabled
        {
            get { return hasHugeAABB; }
            set
            {
                if (value == hasHugeAABB)
                {
                    return;
                }
                if (myAABB == null || value)
                {
                    myAABB = entity.GetMesh().Bounds;
                }
                entity.GetMesh()._setBounds(value ? hugeAABB : myAABB);
                if (sceneNode != null)
                {
                    sceneNode._update(true, true);
                }

                hasHugeAABB = value;
            }
        }

        /// <summary>
        /// The setter stores the flag and forwards it to the node in one step, so it needs a placed
        /// node; the flag is saved only while placed.
        /// </summary>
        public bool __Visible
        {
            get { return __visible; }
            set { sceneNode.SetVisible(__visible = value);}
        }

        public string __Material
        {
            set { entity.SetMaterialName(value); }
        }

        /// <summary>
        /// The delayed attachment fields hold a bone attachment read during deserialization until
        /// FinishDeserialization applies it.
        /// </summary>
        private bool unpickable;
        private string delayedAttachmentEntityId;
        private string delayedAttachmentBone;
        private Quaternion delayedAttachmentOrientation;
        private Vector3 delayedAttachmentPosition;
        private Vector3 delayedAttachmentScale;

        public bool Unpickable
        {
            get { return unpickable; }

            set { unpickable = value; }
        }

        public bool EntityCastShadows
        {
            get { return entity.CastShadows; }
            set { entity.CastShadows = value; }
        }

        public void EntitySetMaterialName(string value)
        {
            entity.SetMaterialName(value);
        }

        public Bone EntitySkeletonGetBone(string bonename)
        {
            return entity.Skeleton.GetBone(bonename);
        }

        public void EntitySubEntitySetVisible(uint index, bool value)
        {
            entity.GetSubEntity(index).SetVisible(value);
        }

        public void EntitySubEntitySetMaterialName(uint index, string value)
        {
            entity.GetSubEntity(index).MaterialName = value;
        }

        /// <summary>
        /// The setter skips unplaced facets, but the getter needs a node.
        /// </summary>
        public bool SceneNodeShowBoundingBox
        {
            get { return sceneNode.ShowBoundingBox; }
            set { if (sceneNode != null) sceneNode.ShowBoundingBox = value; }
        }

        /// <summary>
        /// Rebuilds the facet in Location.CurrentlyLoadingLocation rather than the active one,
        /// reading the keys written by GetObjectData. Any exception is logged and swallowed, so a
        /// failed load leaves a partly built facet.
        /// </summary>
        protected MeshFacet(SerializationInfo info, StreamingContext context)
            : base(info.GetString("id"))
        {
            try
            {
                location = Location.CurrentlyLoadingLocation;

                meshFile = info.GetString("meshfile").Trim();
                entity = location.SceneManager.CreateEntity(Id, meshFile);
                AxisAlignedBox original;
                if (originalBoundingBoxes.TryGetValue(meshFile, out original)) // reset original (maybe changed) bb
                {
                    entity.GetMesh()._setBounds(original);
                }
                else
                {
                    originalBoundingBoxes.Add(meshFile, entity.GetMesh().Bounds);
                }

                // load stored properties
                boundingBox = (AxisAlignedBox)info.GetValue("pickingBB", typeof(AxisAlignedBox));
                // The saved clipping bounds override the cached original bounds set just above.
                entity.GetMesh()._setBounds((AxisAlignedBox)info.GetValue("clippingBB", typeof(AxisAlignedBox)));

                // A placed facet gets a new id-named node with its saved position, orientation,
                // scale and visibility; an unplaced one is unlisted, as in the main constructor.
                if (info.GetBoolean("placed"))
                {
                    sceneNode = location.SceneManager.RootSceneNode.CreateChildSceneNode(Id);
                    sceneNode.AttachObject(entity);
                    sceneNode.Position = (Vector3) info.GetValue("position", typeof (Vector3));
                    sceneNode.Orientation = (Quaternion) info.GetValue("orientation", typeof (Quaternion));
                    sceneNode.SetScale((Vector3) info.GetValue("scale", typeof (Vector3)));
                    __visible = info.GetBoolean("visible");
                    sceneNode.SetVisible(__visible);
                }
                else
                {
                    GameObject.Get(Id).RemoveFacet(this, typeof(IWorldpositionFacet));
                    GameObject.Get(Id).RemoveFacet(this, typeof(IPickableFacet));
                }

                semiTransparent = info.GetBoolean("semiTransparent");
                hasHugeAABB = info.GetBoolean("hasHugeAABB");
                myAABB = (AxisAlignedBox)info.GetValue("myAABB", typeof(AxisAlignedBox));
                unpickable = info.GetBoolean("unpickable");
                entity.CastShadows = info.GetBoolean("castShadows");

                // restore sub entity settings
                bool[] subEntityVisibility = (bool[])info.GetValue("subEntityVisibility", typeof (bool[]));
                string[] subEntityMaterials= (string[])info.GetValue("subEntityMaterials", typeof (string[]));
                // Both arrays were written with one entry per sub-entity, so the visibility
                // array's length also indexes the materials.
                for (uint i = 0; i < subEntityVisibility.Length; i++)
                {
                    SubEntity subEntity = entity.GetSubEntity(i);
                    subEntity.SetVisible(subEntityVisibility[i]);
                    subEntity.MaterialName = subEntityMaterials[i];
                }

                // remember attachment (if any) to have the entity tagpoints restored first
                if (info.GetBoolean("attached"))
                {
                    delayedAttachmentEntityId = info.GetString("attachedEntity");
                    delayedAttachmentBone = info.GetString("attachedBone");
                    delayedAttachmentOrientation = (Quaternion)info.GetValue("attachedOrientation", typeof(Quaternion));
                    delayedAttachmentPosition = (Vector3)info.GetValue("attachedPosition", typeof(Vector3));
                    delayedAttachmentScale = (Vector3)info.GetValue("attachedScale", typeof(Vector3));
                }
                else
                {
                    delayedAttachmentEntityId = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during deserialization of MeshFacet: " + e.ToString());
            }
        }

        /// <summary>
        /// Must run after every entity the attachment may refer to has been loaded, since it looks
        /// the parent up by name. Attaches to the saved bone, restores the tag point's scale and
        /// clears the id, so further calls do nothing.
        /// </summary>
        internal void FinishDeserialization()
        {
            if (delayedAttachmentEntityId == null) return;
            Entity otherEntity = location.SceneManager.GetEntity(delayedAttachmentEntityId);
            TagPoint = otherEntity.AttachObjectToBone(
                delayedAttachmentBone,
                entity,
                delayedAttachmentOrientation,
                delayedAttachmentPosition
                );
            TagPoint.SetScale(delayedAttachmentScale);
            delayedAttachmentEntityId = null;
        }

        /// <summary>
        /// Writes the keys the serialization constructor reads. clippingBB is the mesh's current
        /// bounds, so while the bounding box test is disabled it holds the huge box and the real
        /// box travels in myAABB.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);
            info.AddValue("meshfile", meshFile);

            info.AddValue("pickingBB", boundingBox);
            info.AddValue("clippingBB", entity.GetMesh().Bounds);

            if (sceneNode != null)
            {
                info.AddValue("placed", true);
                info.AddValue("position", sceneNode.Position);
                info.AddValue("orientation", sceneNode.Orientation);
                info.AddValue("scale", sceneNode.GetScale());
                info.AddValue("visible", __visible);
            }
            else
            {
                info.AddValue("placed", false);
            }

            info.AddValue("semiTransparent", semiTransparent);
            info.AddValue("hasHugeAABB", hasHugeAABB);
            info.AddValue("myAABB", myAABB);
            info.AddValue("unpickable", unpickable);
            info.AddValue("castShadows", entity.CastShadows);

            bool[] subEntityVisibility = new bool[entity.NumSubEntities];
            string[] subEntityMaterials = new string[entity.NumSubEntities];
            for (uint i = 0; i < subEntityVisibility.Length; i++)
            {
                SubEntity subEntity = entity.GetSubEntity(i);
                subEntityVisibility[i] = subEntity.IsVisible;
                subEntityMaterials[i] = subEntity.MaterialName;
            }
            info.AddValue("subEntityVisibility", subEntityVisibility);
            info.AddValue("subEntityMaterials", subEntityMaterials);

            // The attachment is stored by the parent entity's name and the name of the tag point's
            // parent, which is the bone it hangs from.
            if (TagPoint != null)
            {
                info.AddValue("attached", true);
                info.AddValue("attachedEntity", TagPoint.ParentEntity.Name);
                info.AddValue("attachedBone", TagPoint.Parent.Name);
                info.AddValue("attachedPosition", TagPoint.Position);
                info.AddValue("attachedOrientation", TagPoint.Orientation);
                info.AddValue("attachedScale", TagPoint.GetScale());
            }
            else
            {
                info.AddValue("attached", false);
            }
        }
    }
}
