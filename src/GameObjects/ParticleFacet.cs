/*
 * Wraps one Ogre particle system created by a location's scene manager and lets game code place,
 * move, start, stop, pick and save it. The system is attached to its own child node under the root
 * scene node. Both the system and that node take the facet's Id as their Ogre name. Show and Hide
 * switch every emitter and set the playing flag. Advance only steps the simulation while playing
 * or while particles remain. GetObjectData and the protected constructor save and rebuild the node
 * transform, emitter rates, flags and an optional bone attachment held in TagPoint. Members that
 * read sceneNode need a placed facet; every public constructor calls Place, but deserialization
 * only does so when "placed" was saved as true.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Text;
using Mogre;
using System.Runtime.Serialization;

namespace Ceville.GameObjects
{
    [DebuggerDisplay("ParticleFacet {id}")]
    [Serializable]
    public class ParticleFacet : BaseFacet, IWorldpositionFacet, ISerializable, IPickableFacet
    {
        /// <summary>
        /// Scene context that created the particle system and node; Dispose and DisposeSceneNode
        /// destroy them through the same SceneManager.
        /// </summary>
        Location location;
        /// <summary>
        /// Node that carries the particle system while it is not attached to a bone; null before
        /// placement and after DisposeSceneNode.
        /// </summary>
        SceneNode sceneNode;
        ParticleSystem particleSystem;
        string particleSystemName;
        /// <summary>
        /// Set only by Show and Hide; Visible and Playing report it, and Advance uses it to decide
        /// whether to update.
        /// </summary>
        bool playing = false;
        /// <summary>
        /// Stored and serialized only; nothing in this class reads it for rendering.
        /// </summary>
        bool semiTransparent = false;

        /// <summary>
        /// Filled when deserialization re-attaches the particle system to an entity bone;
        /// GetObjectData saves the attachment only while this is non-null.
        /// </summary>
        public TagPoint TagPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the Ogre particle system from the named template, places it and starts it. Any
        /// failure is written to the console and rethrown, so no half-built facet is returned.
        /// </summary>
        public ParticleFacet(string id, Location location, string particleSystemName, Vector3 position, Quaternion orientation)
            : base(id)
        {
            try
            {
                this.location = location;
                this.particleSystemName = particleSystemName;
                particleSystem = location.SceneManager.CreateParticleSystem(id, particleSystemName);
                particleSystem.CastShadows = false;
                // Place creates the node and calls Show, so a freshly constructed facet is already
                // emitting.
                Place(position, orientation);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during creation of ParticleFacet " + id + ": " + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Ensures the particle system hangs on this facet's own live node under the root, then
        /// sets the transform and restarts emission. On the first call sceneNode and
        /// ParentSceneNode are both null, so nothing is disposed and a new node is created.
        /// </summary>
        public void Place(Vector3 position, Quaternion orientation)
        {
            // If the system's parent differs from the facet's node, the facet's node is torn down
            // so that a fresh one is built and the system is attached to it below.
            if (sceneNode != particleSystem.ParentSceneNode)
            {
                DisposeSceneNode();
            }
            // A non-null wrapper with a zero NativePtr means the native node is gone, so it is
            // treated like null.
            if (sceneNode == null || sceneNode.NativePtr == IntPtr.Zero)
            {
                sceneNode = location.SceneManager.RootSceneNode.CreateChildSceneNode(Id);
                sceneNode.AttachObject(particleSystem);
            }
            sceneNode.Position = position;
            sceneNode.Orientation = orientation;
            // Placing always resumes emission, even for a facet that was hidden.
            Show();
        }

        /// <summary>
        /// Uses Location.ActiveLocation, so that location must already exist when this is called.
        /// </summary>
        public ParticleFacet(string id, string particleSystemName, Vector3 position, Quaternion orientation)
            : this(id, Location.ActiveLocation, particleSystemName, position, orientation)
        {
        }

        public ParticleFacet(string id, string particleSystemName)
            : this(id, Location.ActiveLocation, particleSystemName)
        {
        }

        /// <summary>
        /// Places the effect at the origin with identity orientation.
        /// </summary>
        public ParticleFacet(string id, Location location, string particleSystemName)
            : this(id, location, particleSystemName, Vector3.ZERO, Quaternion.IDENTITY)
        {
        }

        /// <summary>
        /// The node is destroyed first, which detaches the particle system before the system itself
        /// is destroyed and released.
        /// </summary>
        public override void Dispose()
        {
            DisposeSceneNode();
            if (particleSystem != null && particleSystem.NativePtr != IntPtr.Zero)
            {
                location.SceneManager.DestroyParticleSystem(particleSystem);
                particleSystem.Dispose();
                particleSystem = null;
            }
        }

        /// <summary>
        /// Detaching before destroying leaves the particle system alive, so a later Place can
        /// attach it to a new node.
        /// </summary>
        public void DisposeSceneNode()
        {
            if (sceneNode != null && sceneNode.NativePtr != IntPtr.Zero)
            {
                sceneNode.DetachAllObjects();
                // Destroys by name, which works because the node was created with the name Id.
                location.SceneManager.DestroySceneNode(Id);
                sceneNode.Dispose();
                sceneNode = null;
            }
        }

        /// <summary>
        /// Steps the system ahead by time seconds in increments of interval, for example to show a
        /// smoke effect already under way.
        /// </summary>
        public void FastForward(float time, float interval)
        {
            particleSystem.FastForward(time, interval);
        }

        #region facet

        public bool SemiTransparent
        {
            get
            {
                return semiTransparent;
            }
            set
            {
                semiTransparent = value;
            }
        }

        /// <summary>
        /// Reports the playing flag, not the node's visibility.
        /// </summary>
        public bool Visible
        {
            get 
            {
                return playing;
            }
        }

        public Vector3 Position
        {
            get
            {
                // Throws if the facet was never placed, because sceneNode is then null.
                return sceneNode.Position;
            }
            set
            {
                // Every live particle is shifted by the change, so the cloud keeps its shape.
                Vector3 delta = value - sceneNode.Position;
                for (uint i = 0; i < particleSystem.NumParticles; i++)
                {
                    // Example: moving from (0,0,0) to (2,0,0) adds (2,0,0) to each particle before
                    // the node moves.
                    particleSystem.GetParticle(i).position += delta;
                }
                sceneNode.Position = value;
            }
        }

        public Quaternion Orientation
        {
            get
            {
                return sceneNode.Orientation;
            }
            set
            {
                sceneNode.Orientation = value;
            }
        }

        /// <summary>
        /// Returns null instead of a wrapper whose native node has been destroyed.
        /// </summary>
        public SceneNode SceneNode
        {
            get
            {
                if (sceneNode == null || sceneNode.NativePtr == IntPtr.Zero)
                {
                    return null;
                }
                else
                {
                    return sceneNode;
                }
            }
        }


        public AxisAlignedBox BoundingBox
        {
            get
            {
                // Local box of the particle system; WorldBoundingBox gives the node's box in world
                // space.
                return particleSystem.BoundingBox;
            }
        }

        public AxisAlignedBox WorldBoundingBox
        {
            get 
            {
                return sceneNode._getWorldAABB();
            }
        }

        public Vector3 LookAtPoint
        {
            get
            {
                return WorldBoundingBox.Center;
            }
        }

        /// <summary>
        /// Returns the larger of the x and y half-sizes and ignores z; a half-size of (1,3,5) gives
        /// 3.
        /// </summary>
        public float Radius
        {
            get
            {
                Vector3 hs = particleSystem.BoundingBox.HalfSize;
                return System.Math.Max(hs.x, hs.y);
            }
        }

        /// <summary>
        /// Angle is in degrees and turns about the world Y axis.
        /// </summary>
        public void SetOrientation(float angle)
        {
            SetOrientation(Vector3.UNIT_Y, angle);
        }

        public void SetOrientation(Vector3 axis, float angle)
        {
            // Degree to Radian conversion, so 90 becomes about 1.571 radians.
            sceneNode.Orientation = new Quaternion(new Radian(new Degree(angle)), axis);
        }

        public ParticleSystem ParticleSystemInt
        {
            get
            {
                // Gives the raw system without the console warning that the ParticleSystem
                // property prints.
                return particleSystem;
            }
        }

        /// <summary>
        /// Deprecated.
        /// </summary>
        public ParticleSystem ParticleSystem
        {
            // Prints a warning on every read, then returns the same object as ParticleSystemInt.
            get
            {
                Console.WriteLine("Deprecation warning: Use of MeshFacet.Entity is deprecated. Please see if one of the other methods is suitable.");
                return ParticleSystemInt;
            }
        }

        /// <summary>
        /// Unlike SetOrientation, the angle here is already in radians and is added to the current
        /// rotation.
        /// </summary>
        public void Rotate(Vector3 axis, float radian)
        {
            sceneNode.Rotate(axis, new Radian(radian));
            sceneNode.Orientation.Normalise();
        }

        public void Scale(Vector3 scalar)
        {
            // Multiplies the current scale; SetScale replaces it.
            sceneNode.Scale(scalar);
        }

        public void SetScale(Vector3 scalar)
        {
            sceneNode.SetScale(scalar);
        }

        /// <summary>
        /// Shifts each live particle by the same offset as the node, as the Position setter does,
        /// so particles already emitted move with the effect.
        /// </summary>
        public void Translate(Vector3 translation)
        {
            for (uint i = 0; i < particleSystem.NumParticles; i++)
            {
                particleSystem.GetParticle(i).position += translation;
            }
            sceneNode.Translate(translation);
        }

        public void ParticleSystemSetEmitterEmissionRate(ushort index, float emissionRate)
        {
            // The index must name an existing emitter of the template.
            particleSystem.GetEmitter(index).EmissionRate = emissionRate;
        }

        public bool SceneNodeShowBoundingBox
        {
            get
            {
                return sceneNode.ShowBoundingBox;
            }
            // Writing before placement is ignored; reading before placement throws.
            set
            {
                if (sceneNode != null)
                {
                    sceneNode.ShowBoundingBox = value;
                }
            }
        }

        /// <summary>
        /// Re-enables every emitter and marks the facet as playing.
        /// </summary>
        public void Show()
        {
            for (ushort i = 0; i < particleSystem.NumEmitters; i++)
            {
                particleSystem.GetEmitter(i).Enabled = true;
            }
            playing = true;
        }

        /// <summary>
        /// Stops emission by zeroing each emitter's durations and repeat delays and disabling it,
        /// then sets the particle quota to zero. Particles already alive keep going until their
        /// time to live runs out.
        /// </summary>
        public void Hide()
        {
            for (ushort i = 0; i < particleSystem.NumEmitters; i++)
            {
                ParticleEmitter em = particleSystem.GetEmitter(i);
                em.Duration = 0;
                em.MaxDuration = 0;
                em.MinDuration = 0;
                em.RepeatDelay = 0;
                em.MaxRepeatDelay = 0;
                em.MinRepeatDelay = 0;
                em.Enabled = false;
            }
            particleSystem.ParticleQuota = 0;
            playing = false;
        }

        /// <summary>
        /// With force, every live particle's time to live is set to zero, so the next update
        /// removes them all.
        /// </summary>
        public void Hide(bool force)
        {
            Hide();
            if (force)
            {
                for (uint i = 0; i < particleSystem.NumParticles; i++)
                {
                    particleSystem.GetParticle(i).timeToLive = 0;
                }
            }
        }

        /// <summary>
        /// Skips the update only when stopped and empty, so particles that are fading out after
        /// Hide still animate. The step is capped at 0.3 s: a 1.2 s frame advances only 0.3 s.
        /// </summary>
        public void Advance(float time)
        {
            if (!playing && particleSystem.NumParticles == 0)
            {
                return;
            }
            particleSystem._update(System.Math.Min(time, 0.3f)); // deltatime max = 0.3
        }

        public bool Playing
        {
            get
            {
                return playing;
            }
            set
            {
                // Setting true calls Show and setting false calls Hide, so assigning the current
                // value still redoes that work.
                if (value)
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            }
        }

        public string Name
        {
            get
            {
                // Returns the template name the system was built from, not the facet Id.
                return particleSystemName;
            }
        }

        /// <summary>
        /// Hit-tests the ray against the node's world bounding box rather than individual
        /// particles. Distance is the ray parameter Ogre returns for that box.
        /// </summary>
        public bool Pick(Ray ray, float relX, float relY, out float distance)
        {
            if (sceneNode == null || sceneNode.NativePtr == IntPtr.Zero)
            {
                // An unplaced facet never hits and reports an infinite distance.
                distance = float.PositiveInfinity;
                return false;
            }
            else
            {
                Pair<bool, float> value = ray.Intersects(sceneNode._getWorldAABB());
                distance = value.second;
                return value.first;
            }
        }



        public void Enter()
        {

        }

        public void Leave()
        {

        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Rebuilds a facet from the keys written by GetObjectData.
        /// Location.CurrentlyLoadingLocation must be set before deserialization starts.
        /// </summary>
        protected ParticleFacet(SerializationInfo info, StreamingContext context)
            : base(info.GetString("id"))
        {
            this.location = Location.CurrentlyLoadingLocation;
            this.particleSystemName = info.GetString("particleSystemName");
            this.particleSystem = location.SceneManager.CreateParticleSystem(Id, particleSystemName);
            particleSystem.CastShadows = false;
            // Without saved placement no node is created, so node-based members stay unusable
            // until Place is called.
            if (info.GetBoolean("placed"))
            {
                Place(
                    (Vector3)info.GetValue("position", typeof(Vector3)),
                    (Quaternion)info.GetValue("orientation", typeof(Quaternion)));
                // Scale is applied after Place because Place is what creates the node.
                sceneNode.SetScale((Vector3)info.GetValue("scale", typeof(Vector3)));
            }
            float[] rates = (float[])info.GetValue("emitterEmissionRates", typeof(float[]));
            // Rates are restored by index, so the saved array may not be longer than the
            // template's emitter count.
            for (ushort i = 0; i < rates.Length; i++)
            {
                particleSystem.GetEmitter(i).EmissionRate = rates[i];
            }
            semiTransparent = info.GetBoolean("semiTransparent");
            // Runs after the rates are restored; the assignment calls Show or Hide, and Hide also
            // zeroes the particle quota.
            Playing = info.GetBoolean("playing");
            if (info.GetBoolean("attached"))
            {
                // The entity is looked up by its saved name, so it must already be in this scene
                // manager.
                Entity attachedEntity = location.SceneManager.GetEntity(info.GetString("attachedEntity"));
                this.TagPoint = attachedEntity.AttachObjectToBone(
                    info.GetString("attachedBone"),
                    particleSystem,
                    (Quaternion)info.GetValue("attachedOrientation", typeof(Quaternion)),
                    (Vector3)info.GetValue("attachedPosition", typeof(Vector3)));
                this.TagPoint.SetScale((Vector3)info.GetValue("attachedScale", typeof(Vector3)));
            }
        }

        /// <summary>
        /// Writes the keys that the protected constructor reads back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);
            info.AddValue("particleSystemName", particleSystemName);
            // Only checks that a reference is held, not whether the native node is still alive.
            if (sceneNode != null)
            {
                info.AddValue("placed", true);
                info.AddValue("position", sceneNode.Position);
                info.AddValue("orientation", sceneNode.Orientation);
                info.AddValue("scale", sceneNode.GetScale());
            }
            else
            {
                info.AddValue("placed", false);
            }
            float[] rates = new float[particleSystem.NumEmitters];
            for (ushort i = 0; i < rates.Length; i++)
            {
                rates[i] = particleSystem.GetEmitter(i).EmissionRate;
            }
            info.AddValue("emitterEmissionRates", rates);
            info.AddValue("semiTransparent", semiTransparent);
            info.AddValue("playing", playing);
            if (TagPoint != null)
            {
                info.AddValue("attached", true);
                info.AddValue("attachedEntity", TagPoint.ParentEntity.Name);
                // The bone name is taken from the tag point's parent node.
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

        #endregion
    }
}
