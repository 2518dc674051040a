/*
 * Renders a planar reflection into an offscreen texture and points a named material at that
 * texture. The constructor creates a square render-target texture named after the facet id and a
 * camera mirrored and clipped by the plane. It attaches a viewport, then binds texture unit 0 of
 * the material's reflection_pass to the texture. Advance, unless paused or repeatedly failing,
 * calls UpdateOneFrame, which on every mUpdateFrames-th call copies the main camera's pose and FOV
 * and renders the target by hand. Serialization stores only constructor inputs, so loading
 * rebuilds the texture, camera and material binding in Location.ActiveLocation.
 */
using System;

using System.Runtime.Serialization;
using System.Security.Permissions;

using Mogre;


using PF = Mogre.PixelFormat;
using TexMgr = Mogre.TextureManager;
using TextType = Mogre.TextureType;
using TexUsage = Mogre.TextureUsage;

namespace Ceville.GameObjects
{
    [Serializable()]
    public class ReflectionFacet : BaseFacet, IAdvancingFacet, IActivationFacet, IMultiFacet, ISerializable
    {
        #region Fields

        Location mLocation;
        /// <summary>
        /// The reflection camera uses this one plane both for mirroring and for its near clip, and
        /// GetObjectData saves it.
        /// </summary>
        Plane mPlaneDef;

        /// <summary>
        /// Alternative to ProjectiveTexturing : provides source image for render to texture via offscreen render.
        /// </summary>
        TexturePtr mTexture;
        /// <summary>
        /// Automatic updates are turned off below, so this target is rendered only from
        /// UpdateOneFrame.
        /// </summary>
        RenderTexture mRenderTexture;
        Camera mReflectionCamera;

        /// <summary>
        /// Call counter kept modulo mUpdateFrames. A render happens each time it wraps to 0.
        /// </summary>
        int mCurrentFrameCount;
        /// <summary>
        /// Render interval in calls, where 1 renders on every call. It must not be zero, since it
        /// is the modulo divisor.
        /// </summary>
        int mUpdateFrames;

        string mReflectionMaterialName;

        bool mPaused;

        #endregion

        #region Constructor

        /// <summary>
        /// Defaults are the active location, an upward plane through the origin, a 1024-pixel
        /// texture and a render on every call.
        /// </summary>
        public ReflectionFacet(string id, string pReflectionMaterialName)
            : this(id, Location.ActiveLocation, Vector3.UNIT_Y, 0, 1024, pReflectionMaterialName, 1) { }

        public ReflectionFacet(string id, Vector3 pReflectionPlaneNormal, float pReflectionPlaneD, uint pTextureResolution, string pReflectionMaterialName, int pUpdateFrames)
            : this(id, Location.ActiveLocation, pReflectionPlaneNormal, pReflectionPlaneD, pTextureResolution, pReflectionMaterialName, pUpdateFrames) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">facet id</param>
        /// <param name="location">the location to which this facet belongs</param>
        public ReflectionFacet(string id, Location location, Vector3 pReflectionPlaneNormal, float pReflectionPlaneD, uint pTextureResolution, string pReflectionMaterialName, int pUpdateFrames)
            : base(id)
        {
            // Failures are logged and not rethrown, so the facet still exists with later fields
            // left null. Its UpdateOneFrame calls then throw and raise the failure count until
            // Advance stops calling them.
            try
            {
                mLocation = location;

                mCurrentFrameCount = 0;
                mUpdateFrames = pUpdateFrames;

                mReflectionMaterialName = pReflectionMaterialName;

                mPaused = false;

                mPlaneDef = new Plane();
                mPlaneDef.d = pReflectionPlaneD;
                mPlaneDef.normal = pReflectionPlaneNormal;

                // The texture is named by id in the location's resource group, has no mipmaps and
                // is a render target. The same name is bound at the material below and removed in
                // Dispose, so ids must not clash with other textures.
                mTexture = TexMgr.Singleton.CreateManual(id, location.Name, TextType.TEX_TYPE_2D, pTextureResolution, pTextureResolution, 0, PF.PF_R8G8B8, (int)TexUsage.TU_RENDERTARGET);
                mRenderTexture = mTexture.GetBuffer().GetRenderTarget();
                mRenderTexture.IsAutoUpdated = false;

                // The camera name comes from the id, so two facets with the same id in one scene
                // manager collide.
                mReflectionCamera = mLocation.SceneManager.CreateCamera("ReflectionCam_" + id);
                mReflectionCamera.FarClipDistance = CameraAbstract.DEFAULT_FAR_CLIPPING_DISTANCE;
                mReflectionCamera.AspectRatio = Ogre.Instance.FramebufferAspectRatio;
                // The view is mirrored about the plane, and the custom near clip plane drops
                // geometry on the far side of it.
                mReflectionCamera.EnableReflection(mPlaneDef);
                mReflectionCamera.EnableCustomNearClipPlane(mPlaneDef);

                // buil viewport
                Viewport vp = mRenderTexture.AddViewport(mReflectionCamera);
                // The viewport is cleared to blue on every render. Skies are drawn, shadows are
                // skipped, and materials render with their "reflection" scheme.
                vp.SetClearEveryFrame(true);
                vp.BackgroundColour = ColourValue.Blue;
                vp.SkiesEnabled = true;
                vp.ShadowsEnabled = false;
                vp.MaterialScheme = "reflection";

                // EDIT the reflection material given as the input to this facet, to make sure it reads the texture
                // from this rtt rather than the projective texture next time
                MaterialPtr matMain = (MaterialPtr)MaterialManager.Singleton.GetByName(pReflectionMaterialName);
                // The material must provide technique "reflection_technique" with pass
                // "reflection_pass". Otherwise this throws and the catch below logs it.
                Pass p = matMain.GetTechnique("reflection_technique").GetPass("reflection_pass");
                TextureUnitState texUnitState = p.GetTextureUnitState((ushort)0);
                texUnitState.SetTextureName(id);    // This shader uses the texture with the same name as this facet's ID.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during creation of Reflectionfacet: " + ex.ToString());
            }
        }

        #endregion

        #region public

        /// <summary>
        /// Destructor. Release any resources allocated by this ReflectionFacet 
        /// </summary>
        public override void Dispose()
        {
            //destroy our custom camera since that is not done automatically
            if (mReflectionCamera != null && mReflectionCamera.NativePtr != IntPtr.Zero)
            {
                // The camera is destroyed through the scene manager that created it before its
                // wrapper is disposed.
                mLocation.SceneManager.DestroyCamera(mReflectionCamera);
                mReflectionCamera.Dispose();
                mReflectionCamera = null;
            }

            if (mRenderTexture != null && mRenderTexture.NativePtr != IntPtr.Zero)
            {
                mRenderTexture.Dispose();
                mRenderTexture = null;
            }

            if (mTexture != null)
            {
                // The texture is removed from TextureManager under the same name it was created
                // with.
                TexMgr.Singleton.Remove(Id);
                mTexture.Dispose();
                mTexture = null;
            }
        }

        /// <summary>
        /// Active and Paused share one flag: Active is always the negation of Paused.
        /// </summary>
        public bool Active
        {
            get
            {
                return !mPaused;
            }
            set
            {
                mPaused = !value;
            }
        }

        public bool Paused
        {
            get
            {
                return mPaused;
            }
            set
            {
                mPaused = value;
            }
        }

        /// <summary>
        /// Counts consecutive failed UpdateOneFrame calls. At 2, Advance stops rendering. A direct,
        /// successful UpdateOneFrame resets it and lets Advance resume.
        /// </summary>
        int broken = 0;

        /// <summary>
        /// Advance function
        /// </summary>
        /// <param name="time">How much time has passed</param>
        public void Advance(float time)
        {
            // The elapsed time is ignored, because pacing is by call count only.
            if (mPaused || (broken >= 2))
                return;

            UpdateOneFrame();
        }

        public void UpdateOneFrame()
        {
            try
            {
                // With mUpdateFrames 3, the counter goes 1, 2, 0, so rendering happens on the 3rd,
                // 6th, 9th call, and so on.
                mCurrentFrameCount++;
                mCurrentFrameCount %= mUpdateFrames;
                if (mCurrentFrameCount != 0)
                    return;

                // Only update reflections on every n:th frame in order to gain performance and not flood renderqueue

                // update the mReflectionCamera position & orientation
                float camFov = 1f;
                Quaternion camOri = Quaternion.IDENTITY;
                Vector3 camPos = Vector3.ZERO;
                // Pose and FOV are read from the render window's current camera. The FOV is taken
                // as radians.
                Ogre.Instance.RenderWindowManager.GetCurrentCamera(out camPos, out camOri, out camFov);
                mReflectionCamera.FOVy = (Radian)camFov;
                mReflectionCamera.Position = camPos;
                mReflectionCamera.Orientation = camOri;

                mRenderTexture.Update();
                broken = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during ReflectionFacet.Advance: " + ex.ToString());
                broken++;
            }
        }

        /// <summary>
        /// Take screenshot of render texture for debug purposes
        /// </summary>
        /// <param name="pFilename">the file the screenshot will be output to</param>
        public void ScreenShot(string pFilename)
        {
            // Writes whatever the target held after its last render.
            mRenderTexture.WriteContentsToFile(pFilename);
        }

        /// <summary>
        /// Change position of reflected plane
        /// </summary>
        /// <param name="pNormal">A vector normal to plane surface</param>
        /// <param name="pD">Distance from origo</param>
        public void ChangePlaneParameters(Vector3 pNormal, float pD)
        {
            // The plane is changed in place and pushed to the camera again. Because GetObjectData
            // reads mPlaneDef, the new plane is what gets saved.
            mPlaneDef.normal = pNormal;
            mPlaneDef.d = pD;
            mReflectionCamera.EnableReflection(mPlaneDef);
            mReflectionCamera.EnableCustomNearClipPlane(mPlaneDef);
        }

        /// <summary>
        /// The material is looked up by name on every call. The constant must exist in the fragment
        /// program of reflection_pass.
        /// </summary>
        public void SetFPParameter(string pParameterName, Vector3 pParameter)
        {
            MaterialPtr _pMat = (MaterialPtr)MaterialManager.Singleton.GetByName(mReflectionMaterialName);
            GpuProgramParameters _pFParams;
            Pass _pass = _pMat.GetTechnique("reflection_technique").GetPass("reflection_pass");
            _pFParams = _pass.GetFragmentProgramParameters();
            _pFParams.SetNamedConstant(pParameterName, pParameter);
        }

        public void SetFPParameter(string pParameterName, float pParameter)
        {
            MaterialPtr _pMat = (MaterialPtr)MaterialManager.Singleton.GetByName(mReflectionMaterialName);
            GpuProgramParameters _pFParams;
            Pass _pass = _pMat.GetTechnique("reflection_technique").GetPass("reflection_pass");
            _pFParams = _pass.GetFragmentProgramParameters();
            _pFParams.SetNamedConstant(pParameterName, pParameter);
        }

        /// <summary>
        /// Same lookup as above, but the constant goes to the vertex program of reflection_pass.
        /// </summary>
        public void SetVPParameter(string pParameterName, Vector3 pParameter)
        {
            MaterialPtr _pMat = (MaterialPtr)MaterialManager.Singleton.GetByName(mReflectionMaterialName);
            GpuProgramParameters _pVParams;
            Pass _pass = _pMat.GetTechnique("reflection_technique").GetPass("reflection_pass");
            _pVParams = _pass.GetVertexProgramParameters();
            _pVParams.SetNamedConstant(pParameterName, pParameter);
        }

        public void SetVPParameter(string pParameterName, float pParameter)
        {
            MaterialPtr _pMat = (MaterialPtr)MaterialManager.Singleton.GetByName(mReflectionMaterialName);
            GpuProgramParameters _pVParams;
            Pass _pass = _pMat.GetTechnique("reflection_technique").GetPass("reflection_pass");
            _pVParams = _pass.GetVertexProgramParameters();
            _pVParams.SetNamedConstant(pParameterName, pParameter);
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Runs through the public constructor, which uses Location.ActiveLocation, so that
        /// location must be the target during loading. The pause flag and frame counter are not
        /// restored.
        /// </summary>
        protected ReflectionFacet(SerializationInfo info, StreamingContext context)
            : this(info.GetString("id"),
                   (Vector3)info.GetValue("reflectionPlaneNormal", typeof(Vector3)),
                   info.GetSingle("reflectionPlaneD"),
                   info.GetUInt32("textureResolution"),
                   info.GetString("reflectionMaterialName"),
                   info.GetInt32("updateFrames"))
        { }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);

            info.AddValue("reflectionPlaneNormal", mPlaneDef.normal);
            info.AddValue("reflectionPlaneD", mPlaneDef.d);
            // The texture is square, so its width is the resolution. If the texture was never
            // created, 512 is saved instead.
            info.AddValue("textureResolution", (mTexture == null) ? 512u : mTexture.Width);

            info.AddValue("reflectionMaterialName", mReflectionMaterialName);
            info.AddValue("updateFrames", mUpdateFrames);
        }

        #endregion
    }
}
