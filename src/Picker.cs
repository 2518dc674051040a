/*
 * Finds what lies under the mouse by rendering into a 1x1 float RGBA texture through a second
 * camera. That camera has a very narrow field of view and points along the game camera's mouse
 * ray. StartPick aims that camera and switches the render target on so the next frame renders it.
 * EndPick then reads the single pixel back, returns its first three channels as a vector and
 * switches rendering off again. PickPending exposes that on/off flag between the two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mogre;

namespace Ceville
{
    class Picker : IDisposable
    {
        //a whole pixel
        const float PICKING_ANGLE = 0.0000001f;

        TexturePtr texture;
        HardwarePixelBuffer mPickingBuffer;
        RenderTexture mPickingMap;
        MultiRenderTarget mMRT;
        Camera mPickingCamera;

        /// <summary>
        /// Running totals used to print the average read-back time in milliseconds.
        /// </summary>
        long tickSum, count;
        
        /// <summary>
        /// Texture and render target names are prefixed with the scene manager's name. Automatic
        /// updating stays off until StartPick is called.
        /// </summary>
        internal Picker(RenderSystem renderSystem, SceneManager sceneManager)
        {
            texture = (TextureManager.Singleton.CreateManual(
                sceneManager.Name + "/PickerTexture",
                sceneManager.Name,
                TextureType.TEX_TYPE_2D, 1, 1, 0, PixelFormat.PF_FLOAT32_RGBA, (int)TextureUsage.TU_RENDERTARGET));
            HardwarePixelBufferSharedPtr buffer = texture.GetBuffer();
            mPickingBuffer = buffer.Target;
            mPickingMap = mPickingBuffer.GetRenderTarget();

            mMRT = renderSystem.CreateMultiRenderTarget(sceneManager.Name + "/PickerMRT");
            mMRT.BindSurface(0, mPickingMap);
            mMRT.IsAutoUpdated = false;

            mPickingCamera = sceneManager.CreateCamera("PickingCamera");
            // With a near-zero field of view, the single pixel covers only the direction under the
            // cursor.
            mPickingCamera.FOVy = new Radian(PICKING_ANGLE);
            mPickingCamera.AspectRatio = 1.0f;

            Viewport mPickingViewport = mMRT.AddViewport(mPickingCamera);
            // Only objects whose visibility flags match this mask are drawn into the picking
            // target.
            mPickingViewport.SetVisibilityMask((uint)Location.SG_VISIBILITY_MASK);
            mPickingViewport.SetClearEveryFrame(true);
            mPickingViewport.ShadowsEnabled = (false);
            mPickingViewport.SkiesEnabled = (false);
            mPickingViewport.OverlaysEnabled = (false);
            // Makes objects render with their techniques for this material scheme instead of their
            // normal ones.
            mPickingViewport.MaterialScheme = "render_depth_only";
        }

        /// <summary>
        /// Copies the game camera's world position, near clip distance and the mouse ray direction;
        /// mouseX and mouseY go straight to GetCameraToViewportRay. The result is only ready after
        /// a frame has rendered, when EndPick is called.
        /// </summary>
        internal void StartPick(Camera mGameCamera, float mouseX, float mouseY)
        {
            //base the picking camera on the game camera
            mPickingCamera.Position = mGameCamera.DerivedPosition;
            mPickingCamera.Direction = (mGameCamera.GetCameraToViewportRay(mouseX, mouseY).Direction);
            mPickingCamera.NearClipDistance = mGameCamera.NearClipDistance;
            mMRT.IsAutoUpdated = true;
        }

        internal bool PickPending
        {
            get { return mMRT.IsAutoUpdated; }
            set { mMRT.IsAutoUpdated = value; }
        }

        /// <summary>
        /// The managed array is pinned with fixed so that Ogre can copy the pixel straight into it.
        /// On failure the exception is printed and the zero vector is returned. Either way
        /// automatic updating is switched off.
        /// </summary>
        unsafe internal Vector3 EndPick()
        {
            long tickStart = Environment.TickCount;
            Vector3 pick;
            try
            {
                float[] pData = new float[4];
                fixed (float* pPixel = pData)
                {
                    //read pixels from the picking buffer
                    mPickingBuffer.BlitToMemory(new PixelBox(1, 1, 1, PixelFormat.PF_FLOAT32_RGBA, new IntPtr(pPixel)));
                }

                //map them onto our output position
                pick.x = pData[0];
                pick.y = pData[1];
                pick.z = pData[2];
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                pick = Vector3.ZERO;
            }
            mMRT.IsAutoUpdated = false;
            tickSum += Environment.TickCount - tickStart;
            ++count;
            // The average uses integer division: reads of 5, 6 and 8 ms give 19 / 3 = 6.
            Console.WriteLine("now: " + (Environment.TickCount - tickStart) + " average: " + tickSum / count + " # " + pick.x + ", " + pick.y + ", " + pick.z);
            return pick;
        }

        #region IDisposable Members

        /// <summary>
        /// Removes the texture from the TextureManager by name before releasing the rest; a second
        /// call fails because texture is already null.
        /// </summary>
        public void Dispose()
        {
            TextureManager.Singleton.Remove(texture.Name);
            texture.Dispose();
            texture = null;
            if (mMRT != null)
            {
                mMRT.Dispose();
                mMRT = null;
            }
            if (mPickingCamera != null)
            {
                mPickingCamera.Dispose();
                mPickingCamera = null;
            }
            if (mPickingMap != null)
            {
                mPickingMap.Dispose();
                mPickingMap = null;
            }
            if (mPickingBuffer != null)
            {
                mPickingBuffer.Dispose();
                mPickingBuffer = null;
            }
        }

        #endregion
    }
}
