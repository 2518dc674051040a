using System;
using System.Collections.Generic;
using System.IO;
using Mogre;
using Ceville.Sound;
using Ceville.GameObjects;

namespace Ceville
{

	/// <summary>
	/// Handles the render window with the 3d rendering, including proper handling of multiple
	/// viewports.
	/// </summary>
	public class RenderWindowManager : IDisposable
	{
		#region Const and static
		private const string COMPOSITOR_NAME_ALL_FULLSCREEN_EFFECTS = "Ceville/Compositor/All";
		private const string COMPOSITOR_NAME_MIN_FULLSCREEN_EFFECTS = "Ceville/Compositor/HighConstrast";
		#endregion

		public Mogre.RenderWindow window;

		private Mogre.SceneManager guiSceneManager;
		private Mogre.Camera guiCamera;

		private List<ViewportOverlayManager> overlayManagers = new List<ViewportOverlayManager>();
		private List<CameraAbstract> viewportCameras = new List<CameraAbstract>();
		private CameraAbstract currentCamera;
		private static float OldGammaExponent = 1.2f;
		private static float NewGammaExponent = 1.2f;

		
		/// <summary>
		/// Storing compositor to attach it to future viewport
		/// </summary>
		private string activeCompositor;

		/// <summary>
		/// Quick and dirty hack to suppress creation of the first viewport. Creating viewports
		/// in Mogre always seems to create a overlay manager. We need all new viewports to use the
		/// same one; in order to do this cleanly we would need to modify the Mogre interface.
		/// 
		/// Alternatively we could somehow tell the C++ code that our viewport is a new version of 
		/// an old one.
		/// 
		/// </summary>
		public bool suppressViewportCreationHack;
		private ViewportDefinition[] noViewports = new ViewportDefinition[0];
		private List<ViewportDefinition> deactivatedViewports;
		#region Properties

		public float LastFps
		{
			get
			{
				return window.LastFPS;
			}
		}

		public uint TriangleCount
		{
			get
			{
				return window.TriangleCount;
			}
		}


		public CameraAbstract CurrentCamera
		{
			get { return currentCamera; }
		}
		#endregion

		internal RenderWindowManager( Mogre.RenderWindow window, Mogre.SceneManager guiSceneManager)
		{
			this.window = window;
			this.guiSceneManager = guiSceneManager;
		}


		#region Setup

		/// <summary>
		/// Sets up viewports. This is done dynamically after a while, after the
		/// scene is created.
		/// </summary>
		internal void SetViewportSetup(IEnumerable<ViewportDefinition> viewportEnumerator)
		{
			// Fast path: if the window holds one full-window scene viewport plus the GUI viewport,
			// and the new setup is also a single full-window viewport, only the camera is swapped.
			// Compositors and overlay managers stay attached.
			if ( 
				!suppressViewportCreationHack && 
				window.NumViewports == 2
			) {
				var viewport0 = window.GetViewport(0);
				if(viewport0.Width == 1.0f &&
					viewport0.Height == 1.0f &&
					viewport0.Left == 0.0f &&
					viewport0.Top == 0.0f
				) {
					// The sequence is walked here and again in the rebuild loop, so it must be
					// re-enumerable.
					var enumerator = viewportEnumerator.GetEnumerator();
					enumerator.Reset();
					if( enumerator.MoveNext() )
					{
						var first = enumerator.Current;
					
						if(first.Left == 0.0f &&
						first.Top == 0.0f &&
						first.Right == 1.0f &&
						first.Bottom == 1.0f
						) {
							var camera = first.Camera;
							bool noviewports = ! enumerator.MoveNext();
							if( noviewports ) {
								viewportCameras[0].ClearAssociatedViewport();
								camera.SetAssociatedViewport( viewport0 );
								viewportCameras[0] = camera;
								return;
							}
						}
					}
				}
			}

			// From here the viewports are fully rebuilt: the GUI viewport is removed, the scene
			// viewports torn down, new ones created, and the GUI viewport added back last.
			suppressViewportCreationHack = false;
			Console.WriteLine("*Building Viewports* in frame " + Ogre.Instance.root.CurrentFrameNumber);

			// Assumes the GUI viewport is always the last one. After this, NumViewports counts
			// scene viewports only.
			window.RemoveViewport(window.NumViewports - 1); // removing gui viewport

			if(activeCompositor != null) 
			{
				for (ushort i = 0; i < window.NumViewports; i++)
				{
					// The compositor is disabled before its chain is removed.
					CompositorManager.Singleton.SetCompositorEnabled(window.GetViewport(i), activeCompositor, false);
					CompositorManager.Singleton.RemoveCompositorChain(window.GetViewport(i));
				}
				
			}

			foreach (var overlayManager in overlayManagers)
			{
				overlayManager.Dispose();
			}
			overlayManagers.Clear();

			// Destroying old viewports
			for (int i = window.NumViewports-1; i >= 0; --i)
			{
				Camera cam = window.GetViewport((ushort)i).Camera;
				if(cam != null) {
					cam.Dispose();
				}
				// viewportCameras is kept parallel to the scene viewports by index, so both must
				// have the same count here.
				viewportCameras[i].ClearAssociatedViewport();
				var viewport = window.GetViewport((ushort)i);

				window.RemoveViewport(i);
				viewport.Dispose();

			}
			viewportCameras.Clear();

			// Creating new viewports
			foreach (var viewport in viewportEnumerator)
			{
				viewport.AddViewport(window);
				viewportCameras.Add(viewport.Camera);
			}

			// Re-read on every rebuild, so a settings change takes effect the next time viewports
			// are built. The default is the full effect set.
			activeCompositor = Data.Config.Bool["graphic","compositors_enabled",true] ? 
				COMPOSITOR_NAME_ALL_FULLSCREEN_EFFECTS : 
				COMPOSITOR_NAME_MIN_FULLSCREEN_EFFECTS;
			
			for (ushort i = 0; i < window.NumViewports; i++)
			{
				// Only the first viewport gets an overlay manager, so overlayManagers holds at
				// most one entry.
				if (i == 0)
				{
					overlayManagers.Add( new ViewportOverlayManager(window.GetViewport(i)));
				}

				CompositorInstance compInstance = null;
				// attaching the compositor
				compInstance = CompositorManager.Singleton.AddCompositor(window.GetViewport(i), activeCompositor);

				// attaching event listeners
				compInstance.NotifyMaterialRender += new CompositorInstance.Listener.NotifyMaterialRenderHandler(
					compositor_NotifyMaterialRender);
				compInstance.NotifyMaterialSetup += new CompositorInstance.Listener.NotifyMaterialSetupHandler(
					compositor_NotifyMaterialSetup);
				compInstance.Enabled = true;
			}
			AddGuiViewport();
		}

		private void AddGuiViewport()
		{
			int n = this.window.NumViewports;
			// The z-order equals the current count, which places the GUI viewport above every
			// scene viewport.
			Viewport guiVp = this.window.AddViewport(GuiCamera, n, 0, 0, 1, 1);
			guiVp.OverlaysEnabled = true;
			// It is not cleared, so the scene viewports below stay visible and overlays are drawn
			// on top.
			guiVp.SetClearEveryFrame(false);
		}

		private Camera GuiCamera
		{
			get
			{
				// Created once, because the camera name must be unique in the GUI scene manager.
				if(guiCamera != null) {
					return guiCamera;
				}
				guiCamera = guiSceneManager.CreateCamera("guiCamera");
				// The far position, narrow field of view and 1 to 2 clip range leave almost no
				// geometry in view, so this camera contributes only overlays.
				guiCamera.Position = new Vector3(1000000, 1000000, 1000000);
				guiCamera.Direction = Vector3.ZERO;
				guiCamera.FOVy = new Radian(0.1f);
				guiCamera.NearClipDistance = 1.0f;
				guiCamera.FarClipDistance = 2.0f;
				guiCamera.CastShadows = false;
				return guiCamera;
			}
		}

		internal void DeactivateSceneViewports()
		{
			// Skips the last (GUI) viewport. Scene viewports then show the GUI camera's empty
			// view.
			for (ushort i = 0; i < window.NumViewports - 1; i++)
			{
				Viewport viewport = window.GetViewport(i);
				viewport.Camera = GuiCamera;
			}
		}

		private void compositor_NotifyMaterialSetup(uint pass_id, MaterialPtr mat)
		{
			// prepare the material for scene rendering in this compositor
			// Our first material has one technique with one pass that has a nice fragment program
			if (!mat.GetTechnique(0).GetPass(0).HasFragmentProgram)
				return;
			GpuProgramParametersSharedPtr fparams =
				mat.GetTechnique(0).GetPass(0).GetFragmentProgramParameters();
			if (!fparams.HasNamedParameters)
				return;

			using (var definitions = fparams.ConstantDefinitions.map)
			{
				if (!definitions.ContainsKey("uGammaExponent"))
					return;
			}

			// Sets the initial gamma when the material is prepared. The render callback only
			// reapplies it after the setting changes.
			fparams.SetNamedConstant("uGammaExponent", new Vector3(Data.Config.Float["graphic", "gamma_exponent", 1.2f], 0, 0));
		}


		/// <summary>
		/// This callback is emitted after our compositor is really done executing.
		/// We use it to run our gamma shader in the way we want.
		/// </summary>
		private void compositor_NotifyMaterialRender(uint pass_id, MaterialPtr mat)
		{
			// The old and new values are static, so the check is shared by all compositor
			// instances. With the config at its 1.2 default, this callback never writes.
			NewGammaExponent = Data.Config.Float["graphic", "gamma_exponent", 1.2f];
			if (OldGammaExponent == NewGammaExponent)
				return;
			if (!mat.GetTechnique(0).GetPass(0).HasFragmentProgram)
				return;

			GpuProgramParametersSharedPtr fparams =
				mat.GetTechnique(0).GetPass(0).GetFragmentProgramParameters();
			if (!fparams.HasNamedParameters)
				return;

			using (var definitions = fparams.ConstantDefinitions.map)
			{
				if (!definitions.ContainsKey("uGammaExponent"))
					return;
			}

			fparams.SetNamedConstant("uGammaExponent", new Vector3(NewGammaExponent, 0, 0));
			OldGammaExponent = NewGammaExponent;
			Console.WriteLine("Changed Gamma Exponent to : " + NewGammaExponent);
		} 
		#endregion

		internal bool GetCurrentCamera(out Vector3 position, out Quaternion orientation,out float FOVy)
		{
			Camera viewCamera;
			// Along with the fact that the GUI camera is indeed being populated
			// into 2nd slot this also ensures that we are not interferring with
			// camera in non-GamePlay[Scene] where no first viewport is created,
			// rather only GUI one. 
			if(window.NumViewports < 2 || (viewCamera = window.GetViewport( 0 ).Camera) == null) {
				position    = Vector3   .ZERO;
				orientation = Quaternion.IDENTITY;
				// Half pi, a 90 degree vertical field of view.
				FOVy        = 1.5707964f;
				return false;
			} else {
				position    = viewCamera.Position;
				orientation = viewCamera.Orientation;
				FOVy        = viewCamera.FOVy.ValueRadians;
				return true;
			}
		}


		/// <summary>
		/// Retrieves the current camera position, or zero if no 3d viewport exists.
		/// </summary>
		internal Vector3 CurrentCameraPosition
		{
			get
			{
				Camera viewCamera;
				// Along with the fact that the GUI camera is indeed being populated
				// into 2nd slot this also ensures that we are not interferring with
				// camera in non-GamePlay[Scene] where no first viewport is created,
				// rather only GUI one. 
				if(window.NumViewports < 2 || (viewCamera = window.GetViewport( 0 ).Camera) == null) {
					return Vector3.ZERO;
				} else {
					return viewCamera.Position;
				}
			}
		}

		internal bool StartPick(Picker picker, float mouseX, float mouseY)
		{
			// just check 3D viewport, last viewport is GUI viewport
			for (int i = 0; i < window.NumViewports - 1; ++i)
			{
				Viewport viewport=window.GetViewport((ushort)i);
				if (mouseY >= viewport.Top && mouseY < viewport.Top+viewport.Height &&
					mouseX>=viewport.Left && mouseX<viewport.Left+viewport.Width)
				{
					picker.StartPick(viewport.Camera, (mouseX-viewport.Left)/viewport.Width, (mouseY-viewport.Top)/viewport.Height);
					return true;
				}
			}
			return false;
		}

		internal Ray? MouseRay(float mouseX, float mouseY)
		{
			for (ushort i = 0; i < window.NumViewports - 1; ++i)
			{
				Viewport viewport = window.GetViewport(i);
				// Stops at the first viewport lacking a camera without checking later ones.
				if(viewport == null || viewport.Camera == null) {
					return null;
				} else if (mouseY >= viewport.Top && mouseY < viewport.Top + viewport.Height &&
						   mouseX >= viewport.Left && mouseX < viewport.Left + viewport.Width) {
					return viewport.Camera.GetCameraToViewportRay((mouseX - viewport.Left) / viewport.Width, 
																  (mouseY - viewport.Top) / viewport.Height);
				}
			}
			return null;
		}


		#region Per frame processing

		public void Advance( float time )
		{
			foreach (var overlayManager in overlayManagers)
			{
				overlayManager.Advance( time );
			}
		} 
		#endregion

		public void Dispose()
		{
			if(window != null) {
				window.Dispose();
				window = null;
			}
		}


		internal bool PickOverlay(SceneTextFacet sceneText, float relX, float relY, out float distance)
		{

			ushort i;
			// Because of the break, only the first viewport is tested, which matches
			// overlayManagers holding a single entry.
			for (i = 0; i < window.NumViewports - 1; ++i)
			{
					Viewport viewport = window.GetViewport(i);
					if (relY >= viewport.Top && relY < viewport.Top + viewport.Height &&
						relX >= viewport.Left && relX < viewport.Left + viewport.Width)
					{

						return overlayManagers[i].Pick(sceneText, 
							(relX - viewport.Left) / viewport.Width, (relY - viewport.Top) / viewport.Height, out distance);
					}
					break;
			}

			// The miss result uses the largest distance.
			distance = float.MaxValue;
			return false;
		}


		public void ScreenShot()
		{
			try
			{
				string baseFilename = "Screenshot";

				const string screenshotsDirName = "screenshots";

				// creating directory to store screenshots in
				string directory = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ceville"),screenshotsDirName);


				Directory.CreateDirectory(directory);

				// figuring out free filename
				string[] filenames = Directory.GetFiles(directory, baseFilename + "???.png");
				// The next number is one above the highest existing three-digit number; gaps are
				// not reused. For example, Screenshot000 and Screenshot007 lead to Screenshot008.
				int counter = 0;
				foreach (var filename in filenames)
				{
					string substring = Path.GetFileName(filename).Substring(baseFilename.Length, 3);
					int number;
					if (int.TryParse(substring, out number) && number >= counter)
					{
						counter = number + 1;
					}
				}

				window.WriteContentsToFile(Path.Combine(directory, baseFilename + counter.ToString("000") + ".png"));
			}
			catch (Exception)
			{
				Console.WriteLine("Error: Failed to take a screenshot.");
			}
		}

	
		/// <summary>
		/// Shakes the camera in the given direction.
		/// </summary>
		internal void ShakeCamera(Vector2 disp)
		{
			try {
				if(window.NumViewports == 0) {
					return;
				}
				Viewport viewport = window.GetViewport(0); 
				Camera camera = viewport.Camera;
				Vector3 Up = camera.Up;
				Vector3 Direction = camera.Direction;
				// Right is taken as Direction cross Up. disp.x moves along up and disp.y along
				// that right axis. The move is not undone here.
				Vector3 right = Direction.CrossProduct(Up);
				camera.Move(Up * disp.x + right * disp.y);
			} catch(Exception e) {
				Console.WriteLine("Error during ShakeCamera: "+e.ToString());
			}
		}

		public void ActivateOnlyGuiViewport()
		{
			// Repeated calls are ignored until ActivateAllViewports restores the saved setup.
			if(deactivatedViewports != null) {
				return;
			}
			deactivatedViewports = new List<ViewportDefinition>();
			// Saves each scene viewport's rectangle and camera, excluding the GUI viewport.
			for(int i = 0; i < window.NumViewports - 1; i++) 
			{
				Viewport viewport = window.GetViewport((ushort)i);
				deactivatedViewports.Add( 
					new ViewportDefinition 
					( 
						viewport.Left, viewport.Top, viewport.Width, viewport.Height,
						viewportCameras[i]
					 )
				);
			}
			// An empty setup fails the fast-path check, so this always rebuilds, leaving only the
			// GUI viewport.
			SetViewportSetup( noViewports );
		}
		

		public void ActivateAllViewports()
		{
			if(deactivatedViewports == null) {
				return;
			}
			SetViewportSetup(deactivatedViewports);
			deactivatedViewports = null;
		}

		#region Compositors to be (de-/)activated from scripts

		public bool Sepia
		{
			set
			{
				if(value) {
					// activeCompositor itself is unchanged, so switching off restores it.
					ChangeCompositor("Ceville/Compositor/Sepia", activeCompositor);
				} else {
					ChangeCompositor(activeCompositor, "Ceville/Compositor/Sepia");
				}
			}
		}


		public bool BlackAndWhite
		{
			set
			{
				if(value) {
					ChangeCompositor("Ceville/Compositor/B&W", activeCompositor);
				} else {
					ChangeCompositor(activeCompositor, "Ceville/Compositor/B&W");
				}
			}
		}


		private void ChangeCompositor(string activateCompositor, string deactivateCompositor)
		{
			for (ushort i = 0; i < window.NumViewports - 1; i++)
			{
				Viewport viewport = window.GetViewport(i);

				// Removing the whole chain leaves one compositor per viewport. The new instance
				// gets the same gamma listeners as in SetViewportSetup.
				CompositorManager.Singleton.SetCompositorEnabled(viewport, deactivateCompositor, false);
				CompositorManager.Singleton.RemoveCompositorChain(viewport);

				CompositorInstance compInstance = null;

				// attaching the compositor
				compInstance = CompositorManager.Singleton.AddCompositor(viewport, activateCompositor);

				// attaching event listeners
				compInstance.NotifyMaterialRender += new CompositorInstance.Listener.NotifyMaterialRenderHandler(
					compositor_NotifyMaterialRender);
				compInstance.NotifyMaterialSetup += new CompositorInstance.Listener.NotifyMaterialSetupHandler(
					compositor_NotifyMaterialSetup);
				compInstance.Enabled = true;
			}
		} 

		#endregion
	}
}
