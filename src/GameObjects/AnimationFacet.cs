/*
 * Drives skeletal animation for one game object through an AnimationBlender built from the scene
 * manager of a Location and the entity of the object's MeshFacet. Advance passes elapsed time
 * straight to the blender. Setting Skeleton to a new name changes the mesh and rebuilds the
 * blender. Dispose releases the blender and Disposed reports whether it is gone. Serialization
 * stores the id and the blender; on load, the location is taken from
 * Location.CurrentlyLoadingLocation instead of being serialized.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using Ceville.Animation;
using Mogre;

namespace Ceville.GameObjects
{
    [Serializable]
    public sealed class AnimationFacet : BaseFacet, IAdvancingFacet, IMultiFacet, ISerializable
    {
        /// <summary>
        /// Not stored in the serialized data; the deserialization constructor sets it from
        /// Location.CurrentlyLoadingLocation.
        /// </summary>
        [NonSerialized()]
        private Location location;

        private AnimationBlender animationBlender;

        /// <summary>
        /// Binds to whichever location is active at the moment of construction.
        /// </summary>
        public AnimationFacet(string id)
            : this(id, Location.ActiveLocation)
        {}

        public AnimationFacet(string id, Location location)
            : base(id)
        {
            this.location = location;

            CreateAnimationsBlender();
        }

        /// <summary>
        /// Needs the game object with this Id to be registered and to carry a MeshFacet, because
        /// its entity is read here, and it must run after base(id) has set Id.
        /// </summary>
        private void CreateAnimationsBlender()
        {
            this.animationBlender = new AnimationBlender(location.SceneManager, GameObject.Get(this.Id).GetFacet<MeshFacet>().EntityInt);
        }

        public AnimationBlender AnimationBlender
        {
            get
            {
                return this.animationBlender;
            }
        }

        #region IAdvancingFacet Members

        public void Advance(float time)
        {
            this.animationBlender.Advance(time);
        }

        #endregion

        /// <summary>
        /// Gets or sets the skeleton for entity. Note that this re-creates 
        /// animation state if needed and THEREFORE ERASES any need for loading.
        /// </summary>
        public string Skeleton
        {
            get
            {
                return animationBlender.Entity.GetMesh().SkeletonName;
            }
            set
            {
                MeshPtr mesh = animationBlender.Entity.GetMesh();
                // An unchanged name returns early, so the blender is not rebuilt and its state is
                // kept.
                if (mesh.SkeletonName == value)
                {
                    return;
                }

                mesh.SkeletonName = value;
                //Animations need updating
                CreateAnimationsBlender();
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            if (animationBlender != null)
            {
                animationBlender.Dispose();
                animationBlender = null;
            }
        }

        /// <summary>
        /// True after Dispose, and also after a deserialization whose blender could not be read,
        /// since both leave the blender null.
        /// </summary>
        public bool Disposed
        {
            get { return animationBlender == null; }
        }

        #endregion

        #region De/Serialisation

        private AnimationFacet(SerializationInfo info, StreamingContext context)
            : base(info.GetString("id"))
        {
            // A failure here is only logged, so the facet is still built but its blender may stay
            // null.
            try
            {
                //this simply tracks scene manager - no need to keep in 
                //separate serialization object like in case of RailCam or ProtagonistCameraManager
                location = Location.CurrentlyLoadingLocation;

                //simply deserialize the animation blender
                animationBlender = (AnimationBlender)info.GetValue("blender", typeof(AnimationBlender));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during deserialization of MeshFacet: " + ex.ToString());
            }
        }

        /// <summary>
        /// The keys "id" and "blender" must match those read by the private deserialization
        /// constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);
            info.AddValue("blender", animationBlender);

        }

        #endregion
    }
}
