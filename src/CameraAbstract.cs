/*
 * Keeps a cached pose (position, orientation, vertical field of view) for a scene-manager camera
 * and mirrors writes to that camera while one is attached. AddViewport creates a camera from the
 * cached pose, adds it to a render target as a new viewport, then copies the camera's values back
 * into the fields. The property setters write the field and forward to the camera when present,
 * while Pitch, Yaw and MoveRelative act on the camera and read the result back.
 * ClearAssociatedViewport drops the camera but keeps the cached pose, which SetAssociatedViewport
 * later pushes into another viewport's camera.
 */
using System;
using Mogre;

namespace Ceville
{
	public class CameraAbstract : IDisposable
	{
		/// <summary>
		/// Null until AddViewport or SetAssociatedViewport runs and again after
		/// ClearAssociatedViewport; Pitch, Yaw, MoveRelative, Direction and PolygonMode dereference
		/// it directly, so they need a camera attached.
		/// </summary>
		private Camera cameraThatDoesntBelongToMe = null;
		/// <summary>
		/// Shared by every instance and post-incremented per camera, so names come out as "&lt;full
		/// type name&gt;_0", "&lt;full type name&gt;_1" and so on, giving each CreateCamera call
		/// its own name.
		/// </summary>
		private static int cameraCount = 0;
		
		/// <summary>
		/// Assigned only in AddViewport; the Up getter falls back to it when no camera is attached.
		/// </summary>
		private Vector3 up;
		private Location location;
		/// <summary>
		/// Starting pose for the first camera made; AddViewport replaces these with what the new
		/// camera reports.
		/// </summary>
		private Vector3 position = new Vector3(944.1809f, 3911.022f, 107.3269f);
		private Quaternion orientation = new Quaternion(0.5780432f, -0.4254115f, 0.558797f, 0.415494f);
		private Radian fovY = new Radian(0.7853982f);
		/// <summary>
		/// Read by MakeCamera at each creation, so changing it affects only cameras created
		/// afterwards.
		/// </summary>
		public static float DEFAULT_FAR_CLIPPING_DISTANCE = 5000f;
		
		internal CameraAbstract(Location location)
		{
			this.location = location;
		}

		
		internal void AddViewport(RenderTarget renderTarget, float left, float top, float right, float bottom)
		{
			Camera cam = MakeCamera(location, GetType());
			// Relative viewport width over height, scaled by the framebuffer ratio: left 0, right
			// 0.5, top 0, bottom 1 gives 0.5 times that ratio.
			cam.AspectRatio = (right - left) / (bottom - top) * Ogre.Instance.FramebufferAspectRatio;
			// The current viewport count is passed as the Z-order, so each added viewport gets a
			// Z-order above the existing ones; width and height come from the edge coordinates.
			var vp = renderTarget.AddViewport(cam, renderTarget.NumViewports, left, top, right - left, bottom - top);
			vp.OverlaysEnabled = false;
			vp.BackgroundColour = new ColourValue(0,0,1,1);//Blue;
			
			cameraThatDoesntBelongToMe = cam;
			
			// Read back so the fields match the camera, including Up, which is captured nowhere
			// else.
			position = cam.Position;
			orientation = cam.Orientation;
			fovY = cam.FOVy;
			up = cam.Up;
		}

		private Camera MakeCamera(Location location, Type type)
		{
			Mogre.Camera c = location.SceneManager.CreateCamera(String.Concat(type.ToString(), '_',cameraCount ++));
			c.NearClipDistance = 5;
			c.FarClipDistance = DEFAULT_FAR_CLIPPING_DISTANCE;
			c.Position = position;
			c.Orientation = orientation;
			c.FOVy = fovY;
			
			return c;
		}

		#region synchronized Camera Attributes

		protected Vector3 Position
		{
			get { return position; }
			set
			{
				position = value;
				// The field is written first, so the value survives while detached and is pushed
				// into the next camera by SetAssociatedViewport.
				if (cameraThatDoesntBelongToMe != null)
					cameraThatDoesntBelongToMe.Position = value;
			}
		}
		
		protected Quaternion Orientation
		{
			get { return orientation; }
			set
			{
				orientation = value;
				if (cameraThatDoesntBelongToMe != null)
					cameraThatDoesntBelongToMe.Orientation = value;
			}
		}
		
		protected Radian FOVy
		{
			get { return fovY; }
			set
			{
				fovY = value;
				if (cameraThatDoesntBelongToMe != null)
					cameraThatDoesntBelongToMe.FOVy = value;
			}
		}

		protected Vector3 Up
		{
			get
			{
				// Live value from the camera when attached; otherwise the value captured at the
				// last AddViewport.
				if (cameraThatDoesntBelongToMe != null)
					return cameraThatDoesntBelongToMe.Up;
				else
				{
					System.Console.WriteLine("CameraAbstract.Up was queried while we didn't have a camera anymore");
					return up;
				}
			}
		}

		#endregion synchronized Camera Attributes

		protected void Pitch(Radian radian)
		{
			cameraThatDoesntBelongToMe.Pitch(radian);
			// Reading the orientation back keeps the cached pose current, so it survives
			// ClearAssociatedViewport.
			this.orientation = cameraThatDoesntBelongToMe.Orientation;
		}
		
		protected void Yaw(Radian radian)
		{
			cameraThatDoesntBelongToMe.Yaw(radian);
			this.orientation = cameraThatDoesntBelongToMe.Orientation;
		}

		protected void MoveRelative(Vector3 v)
		{
			cameraThatDoesntBelongToMe.MoveRelative(v);
			// MoveRelative moves along the camera's own axes; the resulting world position is
			// cached.
			position = cameraThatDoesntBelongToMe.Position;
		}

		protected Vector3 Direction
		{
			get { return cameraThatDoesntBelongToMe.Direction; }
		}

		protected PolygonMode PolygonMode
		{
			get { return cameraThatDoesntBelongToMe.PolygonMode; }
			set { cameraThatDoesntBelongToMe.PolygonMode = value; }
		}

		internal void ClearAssociatedViewport()
		{
			// Only the reference is dropped; the cached pose stays for a later
			// SetAssociatedViewport.
			cameraThatDoesntBelongToMe = null;
		}
		
		/// <summary>
		/// Adopts the viewport's camera without copying its state into the fields. The camera
		/// takes the pose held in the fields, as a camera made by AddViewport does.
		/// </summary>
		internal void SetAssociatedViewport(Viewport existVp)
		{
			cameraThatDoesntBelongToMe = existVp.Camera;
			// The camera is already set here, so each property assignment forwards the cached
			// value to it.
			Position = position;
			Orientation = orientation;
			FOVy = fovY;
		}

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}
}
