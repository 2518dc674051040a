/*
 * Holds a rectangle given by left, top, right and bottom edges together with a camera, and
 * AddViewport asks that camera to add a viewport with those edges to a render target.
 */
using Mogre;
using Ceville.GameObjects;

namespace Ceville {
    public class ViewportDefinition
    {
        private float top;
        private float left;
        private float bottom;
        private float right;       

        private CameraAbstract camera;

        /// <summary>
        /// Arguments arrive in left, top, right, bottom order, the same order AddViewport passes
        /// them on.
        /// </summary>
        internal ViewportDefinition(float left, float top, float right, float bottom, CameraAbstract camera)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
            this.camera = camera;
        }

        internal float Left
        {
            get { return left; }
        }

        internal float Top
        {
            get { return top; }
        }

        internal float Right
        {
            get { return right; }
        }

        internal float Bottom
        {
            get { return bottom; }
        }

        internal CameraAbstract Camera
        {
            get { return camera; }
        }

        internal void AddViewport(RenderTarget renderTarget)
        { 
            camera.AddViewport(renderTarget, left, top, right, bottom);
        }
    }
}
