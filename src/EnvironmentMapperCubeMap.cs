/*
 * Renders the scene once from one world point into six square textures, one per cube face, and
 * saves each face as a PNG file. For each face index 0 to 5 the constructor builds a texture, a
 * manually updated multi render target bound to it, and a camera with its viewport. It then calls
 * _updateCameras to place and turn every camera, renders each target once, and writes the files.
 * CubeMapComponent maps each index to a face, which _getCubeMapPostfix turns into a name suffix
 * and _orientCamera into a view direction.
 */
using System;
using Mogre;
using Math = System.Math;

namespace Ceville {
    class EnvironmentMapperCubeMap
    {

        // crucial data

        PixelFormat mPixelFormat;
        SceneManager mSceneManager;
        string mMaterialName;
        MultiRenderTarget[] mEnvironmentMRT;
        RenderTexture[] mRenderTexture;
        /// <summary>
        /// Set to the current position in the constructor and again at the end of each
        /// _updateCameras run.
        /// </summary>
        Vector3 mLastWorldPosition;
        Vector3 mCurrentWorldPosition;
        Camera[] mCameras;

        public EnvironmentMapperCubeMap(Vector3 pWorldPosition, string pMaterialName, SceneManager pSceneManager, uint pTextureSize)
        {

            mPixelFormat = PixelFormat.PF_R8G8B8;
            mSceneManager = pSceneManager;
            mMaterialName = pMaterialName;

            mLastWorldPosition = pWorldPosition;
            mCurrentWorldPosition = pWorldPosition;

            // The three arrays are indexed by face index, so index i of each belongs to the same
            // cube face.
            mCameras = new Camera[6]; mEnvironmentMRT = new MultiRenderTarget[6]; mRenderTexture = new RenderTexture[6];

            Viewport _viewport = null;
            for (uint i = 0; i < 6; ++i)
            {

                /* --------------------------------------------------------------------------------------------------------------------
                 * Start creation of the environment mapping textures
                 * --------------------------------------------------------------------------------------------------------------------- */

                TexturePtr texture = TextureManager.Singleton.CreateManual(mMaterialName + _getCubeMapPostfix(i), ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME, TextureType.TEX_TYPE_2D, pTextureSize, pTextureSize, 0, mPixelFormat, (int)TextureUsage.TU_RENDERTARGET);
                // Each face texture is a 2D render target of pTextureSize by pTextureSize with no
                // mipmaps, named after the material plus the face suffix, e.g. "Water" gives
                // "Water_bk"; this takes its render target.
                mRenderTexture[i] = texture.GetBuffer().GetRenderTarget();

                // Texture, target and camera names all derive from the material name, so two
                // mappers with the same material name produce the same names.
                mEnvironmentMRT[i] = Ogre.Instance.root.RenderSystem.CreateMultiRenderTarget("MRT_EnvironmentMapping_" + pMaterialName + _getCubeMapPostfix(i));
                // With auto update off the target renders only when Update is called, as is done
                // once below.
                mEnvironmentMRT[i].IsAutoUpdated = false;
                mEnvironmentMRT[i].BindSurface(0, mRenderTexture[i]);

                /* Camera/viewport setting */
                mCameras[i] = mSceneManager.CreateCamera("EnvironmentCam_" + mMaterialName + "_" + i); mCameras[i].FOVy = new Radian((float)Math.PI / 2); mCameras[i].AspectRatio = 1; mCameras[i].NearClipDistance = 1;
                _viewport = mEnvironmentMRT[i].AddViewport(mCameras[i], 0);
                _viewport.SetClearEveryFrame(true);
                _viewport.BackgroundColour = ColourValue.Black;
                _viewport.ShadowsEnabled = false;
                _viewport.SkiesEnabled = true;
                _viewport.OverlaysEnabled = false;
                // Objects in these views render with the material scheme "render_" plus the
                // material name, e.g. "render_Water".
                _viewport.MaterialScheme = "render_" + mMaterialName;
                // Relative dimensions 0, 0, 1, 1 make the viewport fill the whole face texture.
                _viewport.SetDimensions(0, 0, 1, 1);
            }

            // Cameras must be placed and turned before the targets are updated, or the faces would
            // render before the cameras point at their faces.
            _updateCameras();



            for (uint i = 0; i < 6; ++i)
            {
                // Renders each face once, now that every camera faces its direction.
                mEnvironmentMRT[i].Update();
            }
            // write textures to file
            for (uint i = 0; i < 6; ++i)
            {
                // Writes names such as "Water_bk.png" as relative paths, so the files land
                // relative to the process working directory.
                mRenderTexture[i].WriteContentsToFile(mMaterialName + _getCubeMapPostfix(i) + ".png");
            }
        }

        /// <summary>
        /// Moves every camera to the current world position and re-orients it, then records that
        /// position as the last one.
        /// </summary>
        private void _updateCameras()
        {
            for (uint i = 0; i < 6; ++i)
            {
                /* Update camera position/orientation */
                mCameras[i].SetPosition(mCurrentWorldPosition.x, mCurrentWorldPosition.y, mCurrentWorldPosition.z);
                _orientCamera(i);
            }

            mLastWorldPosition.x = mCurrentWorldPosition.x;
            mLastWorldPosition.y = mCurrentWorldPosition.y;
            mLastWorldPosition.z = mCurrentWorldPosition.z;
        }

        // ---------------

        enum CubeMapComponent
        {
            /// <summary>
            /// The values are the array indices 0 to 5; _getCubeMapPostfix and _orientCamera cast a
            /// face index to this type, and an index of 6 or more reaches their default case and
            /// throws.
            /// </summary>
            Back = 0,
            Right = 1,
            Front = 2,
            Top = 3,
            Bottom = 4,
            Left = 5,
        }
        

        /// <summary>
        /// Returns the suffix for a face, e.g. index 1 (Right) gives "_rt"; it is used in the
        /// texture, target and file names.
        /// </summary>
        private string _getCubeMapPostfix(uint faceIndex)
        {
            switch ((CubeMapComponent)faceIndex) {
                case CubeMapComponent.Back:
                    return "_bk";
                case CubeMapComponent.Front:
                    return "_fr";
                case CubeMapComponent.Left:
                    return "_lf";
                case CubeMapComponent.Right:
                    return "_rt";
                case CubeMapComponent.Top:
                    return "_up";
                case CubeMapComponent.Bottom:
                    return "_dn";
                default:
                    throw new Exception("(_getCubeMapPostfix) component not supported");
            }
        }

        private void _orientCamera(uint faceIndex)
        {
            // Looking one unit along +z from the camera's own position gives every call the same
            // starting direction, the Back face, so the turns below start from it each time.
            mCameras[faceIndex].LookAt(mCurrentWorldPosition.x, mCurrentWorldPosition.y, mCurrentWorldPosition.z + 1);

            switch ((CubeMapComponent)faceIndex){
                case CubeMapComponent.Back:
                    break;
                case CubeMapComponent.Front:
                    // A half turn about Y from the +z start makes Front face -z; Left and Right
                    // take quarter turns about Y in opposite directions.
                    mCameras[faceIndex].Rotate(new Vector3(0, 1, 0), new Radian((float)Math.PI));
                    break;
                case CubeMapComponent.Left: 
                    mCameras[faceIndex].Rotate(new Vector3(0, 1, 0), new Radian(-(float)Math.PI / 2));
                    break;
                case CubeMapComponent.Right: 
                    mCameras[faceIndex].Rotate(new Vector3(0, 1, 0), new Radian((float)Math.PI / 2)); 
                    break;
                case CubeMapComponent.Top: 
                    mCameras[faceIndex].Rotate(new Vector3(0, 1, 0), new Radian((float)Math.PI));
                    // For Top and Bottom the half turn about Y comes before the quarter turn about
                    // X; rotations do not commute, so swapping them would point the camera
                    // elsewhere.
                    mCameras[faceIndex].Rotate(new Vector3(1, 0, 0), new Radian((float)Math.PI / 2));
                    break;
                case CubeMapComponent.Bottom: 
                    mCameras[faceIndex].Rotate(new Vector3(0, 1, 0), new Radian((float)Math.PI));
                    mCameras[faceIndex].Rotate(new Vector3(1, 0, 0), new Radian(-(float)Math.PI / 2));
                    break;
                default:
                    throw new Exception("(_orientCamera) component not supported");
            }
        }    
    }
}
