/*
 * Wraps one Mogre Root as the process-wide renderer, embedded in a host window given by its
 * handle. The constructor derives aspect ratios and GUI stretch factors from the config, selects
 * the Direct3D9 render system, collects its video modes and sets its options, then initialises
 * Ogre without creating a window. FinishInit must run next: it creates the render window on the
 * stored handle and the GUI scene manager. After that, RenderOneFrame and SwapBuffers share
 * frameCount and primeBuffer, and the device-lost handler also sets primeBuffer. The rest loads
 * and unloads resource groups from directories, and static helpers write alpha or colour into
 * overlay material shader constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using System.Drawing;
using Mogre;

namespace Ceville
{
	public class Ogre : IDisposable
	{
		/// <summary>
		///		Access to the root object of Ogre.
		///		This should only be used internally.
		/// </summary>
		internal Mogre.Root root = null;
		/// <summary>
		/// Each entry is {width, height, bit depth}. AddPossibleVideoMode fills the list from the
		/// render system's option strings, and the constructor then sorts it with ArrayComparison.
		/// </summary>
		internal List<int[]> videoModes = new List<int[]>();
		/// <summary>
		/// Names of groups loaded early by PreLoadResourceGroup. The next LoadResourceGroup call
		/// for that name removes it and returns, so a preload absorbs exactly one later load.
		/// </summary>
		HashSet<string> preloadedResourceGroups = new HashSet<string>();

		RenderWindowManager renderWindowManager;
		float framebufferAspectRatio;
		/// <summary>
		/// Kept at or below 1 for resolutions under 1024x768. Above that it grows toward the full
		/// resolution ratio by the gui.scale fraction. It is multiplied into both stretch values.
		/// </summary>
		float guiScaleFactor;
		float xStretch, yStretch;
		
		/// <summary>
		/// Set once by InitInstance and read through Instance, which returns null until then.
		/// </summary>
		static Ogre instance = null;
		IntPtr myWindowPointer;
		
		/// <summary>
		/// Incremented by both SwapBuffers and RenderOneFrame. Its parity is compared with
		/// primeBuffer to decide which swaps are skipped.
		/// </summary>
		uint frameCount = 0;
		uint primeBuffer = 0;
		
		public float FramebufferAspectRatio { get { return framebufferAspectRatio; } }
		public float Width { get { return Data.Config.Float["graphic", "width", 1024]; } }
		public float Height { get { return Data.Config.Float["graphic", "height", 768]; } }
		
		public float XStretch { get { return xStretch; } }
		public float YStretch { get { return yStretch; } }

		public static Ogre Instance 
		{ 
			get 
			{ 
				return instance; 
			} 
		}
		
		/// <summary>
		/// A second call throws, so the Root and its render system are created once per process.
		/// </summary>
		internal static Ogre InitInstance( IntPtr hWnd )
		{
			if ( instance != null )
				throw new Exception( "Can only instanciate Ogre once!" );
			return instance = new Ogre( hWnd );
		}
		
		Ogre( IntPtr hWnd )
		{
			if ( root != null ) 
				return; //we already got an instance

			myWindowPointer = hWnd;

			System.Drawing.Size screen = System.Windows.Forms.SystemInformation.PrimaryMonitorSize;
			float screenAspectRatio = (float)screen.Width / (float)screen.Height;
			
			bool foundRenderSystem = false;

			//calculate monitor to use
			float monitorAspect = screenAspectRatio;
			// A configured aspect_ratio replaces the primary monitor's measured ratio.
			monitorAspect = Data.Config.Float["graphic", "aspect_ratio", monitorAspect];
			float requestedAspectRatio = (1f * Data.Config.Float["graphic", "width", 1024]) / (1f * Data.Config.Float["graphic", "height", 768]);
			// In full screen the display takes the requested resolution's shape. In a window the
			// monitor's shape is assumed instead.
			float targetAspectRatio = Data.Config.Bool["graphic", "full_screen", true]
				? requestedAspectRatio
				: monitorAspect;
			
			// Example: 1280x1024 gives min(1.25, 1.333) = 1.25. With gui.scale 0.5 (clamped to
			// 0..1) the factor becomes 1 + 0.5 * 0.25 = 1.125. At 800x600 the stretch is 0.78 and
			// is used directly.
			float stretch = System.Math.Min( (1f * Data.Config.Float["graphic", "width", 1024]) / 1024f, (1f * Data.Config.Float["graphic", "height", 768]) / 768f );
			guiScaleFactor = stretch < 1
				? stretch
				: 1 + System.Math.Min( 1, System.Math.Max( 0, Data.Config.Float["gui", "scale", 0] ) ) * (stretch - 1);

			// Taken when gui.stretch is configured, or when gui.scale is 0 or absent (its default
			// is 0).
			if ( Data.Config.Has( "gui", "stretch" ) || Data.Config.Float["gui", "scale", 0] == 0 )
			{
				//we have it as a config option, so use it
				float widthToHeight = Data.Config.Float["gui", "stretch", 0];
				// Stretch is measured against 4:3. Example: 1920x1080 is 1.778, and 1.778 / 1.333
				// = 1.333. With gui.stretch 1 that gives xStretch 1.333 and yStretch 1, because
				// max(1, 0.75) = 1. With gui.stretch 0 both stay 1.
				xStretch = 1 + widthToHeight * (System.Math.Max( 1, requestedAspectRatio / (4.0f/3.0f) ) - 1);
				yStretch = 1 + widthToHeight * (System.Math.Max( 1, (4.0f/3.0f) / requestedAspectRatio ) - 1);
			}
			else
			{
				//auto-calculate a stretch that preserves the aspect ratio
				float stretchFactor = targetAspectRatio / monitorAspect;
				// Example: full screen 1280x1024 (1.25) on a 1.778 monitor gives 0.703, so
				// yStretch = 1 / 0.703 ≈ 1.42 and xStretch = 1.
				if ( stretchFactor > 1 )
				{
					xStretch = stretchFactor;
					yStretch = 1;
				}
				else
				{
					xStretch = 1;
					yStretch = 1 / stretchFactor;
				}
			}
			xStretch *= guiScaleFactor;
			yStretch *= guiScaleFactor;
			// In a window the target equals the monitor ratio, so the result is the requested
			// ratio. In full screen the target equals the requested ratio, so the result is the
			// monitor ratio.
			framebufferAspectRatio = monitorAspect * requestedAspectRatio / targetAspectRatio;

			// Values outside [4/3, 1.6] are clamped. Example: 1.778 becomes 1.6, and 1.25 becomes
			// 1.333.
			if (framebufferAspectRatio > 1.6f || framebufferAspectRatio < (4.0f/3.0f)) 
			{
				Console.WriteLine("Warning: the requested resolution results in an aspect ratio of " + framebufferAspectRatio + ", which is outside the supported range of [1.33, 1.6]. To not disrupt the gaming experience it had to be adjusted, which will result in an image distortion.");
				framebufferAspectRatio = System.Math.Max(4.0f/3.0f, System.Math.Min(1.6f, framebufferAspectRatio));
			}

			Console.WriteLine("Monitor aspect ratio:" + monitorAspect + "\r\n"
				+ "Framebuffer aspect ratio: " + framebufferAspectRatio);

			// CREATE OUR OGRE ROOT
			string logsPath = Path.Combine( Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ), "Ceville" ), "logs" );
			// Created before the Root so that Ogre can open its log file in this directory.
			Directory.CreateDirectory( logsPath );
			// plugins.cfg is read from the executable's folder. The empty second argument names no
			// config file, so every option is set in code below.
			root = new Mogre.Root(
				Path.Combine( Path.GetDirectoryName( System.Windows.Forms.Application.ExecutablePath ), "plugins.cfg" ),
				String.Empty,
				Path.Combine( Directory.GetParent( Environment.CurrentDirectory ).FullName, Path.Combine( logsPath, "_log.log" ) ) );

			// Registered before any rendering so that every frame, including frames during
			// loading, gets a zeroed time delta.
			root.FrameStarted += new Mogre.FrameListener.FrameStartedHandler( FrameStarted );

			// The first renderer named exactly "Direct3D9 Rendering Subsystem" is chosen. If there
			// is none, the constructor throws.
			foreach ( Mogre.RenderSystem renderSystem in root.GetAvailableRenderers() )
			{
				if ( renderSystem.Name == "Direct3D9 Rendering Subsystem" )
				{
					root.RenderSystem = renderSystem;
					foundRenderSystem = true;
					break;
				}
			}

			if ( !foundRenderSystem )
			{
				throw new Exception( "Render system 'Direct3D9 Rendering Subsystem' not found" );
			}

			// hack in D3D fullscreen resolution
			if ( root.RenderSystem.Name == "Direct3D9 Rendering Subsystem" )
			{
				ConfigOptionMap options = root.RenderSystem.GetConfigOptions();
				ConfigOption_NativePtr videoModeOption = options["Video Mode"];
				// Mode strings have the form "W x H @ B-bit colour". Unparsable or too-small
				// entries are dropped by AddPossibleVideoMode.
				foreach ( string mode in videoModeOption.possibleValues )
				{
					AddPossibleVideoMode( mode );
				}
				videoModes.Sort( ArrayComparison );

				// dump info
				foreach ( KeyValuePair<string, ConfigOption_NativePtr> entry in options )
				{
					Console.WriteLine( "== " + entry.Key + " ==" );
					Console.WriteLine( "Immutable: " + entry.Value.immutable );

					foreach ( String value in entry.Value.possibleValues )
					{
						Console.WriteLine( "* " + value );
					}
				}

				root.RenderSystem.SetConfigOption( "Anti aliasing", "NonMaskable 4" );
				// set options
				root.RenderSystem.SetConfigOption( "Video Mode", Data.Config.Int["graphic", "width", 1024] + " x " + Data.Config.Int["graphic", "height", 768] + " @ " + Data.Config.Int["graphic", "color_depth", 32] + "-bit colour" );
				root.RenderSystem.SetConfigOption( "Anti aliasing", "NonMaskable 4" );
				// Reads the option back to log the value the render system actually holds.
				Console.WriteLine( "Anti aliasing set to " + root.RenderSystem.GetConfigOptions()["Anti aliasing"].currentValue );
			}
			else if ( root.RenderSystem.Name == "OpenGL Rendering Subsystem" )
			{
				root.RenderSystem.SetConfigOption( "Video Mode", Data.Config.Int["graphic", "width", 1024] + " x " + Data.Config.Int["graphic", "height", 768] );
				root.RenderSystem.SetConfigOption( "Colour Depth", Data.Config["graphic", "color_depth", "32"] );
				if ( Data.Config.Bool["graphic", "full_screen", true] )
					root.RenderSystem.SetConfigOption( "Display Frequency", Data.Config["graphic", "display_frequency", "60"] );
				else
					root.RenderSystem.SetConfigOption( "Display Frequency", "N/A" );
				root.RenderSystem.SetConfigOption( "FSAA", "0" );
				root.RenderSystem.SetConfigOption( "RTT Preferred Mode", "FBO" );
			}

			root.RenderSystem.SetConfigOption( "Full Screen",
				Data.Config.Bool["graphic", "full_screen", true] ? "Yes" : "No" );

			// VSync is only set for full screen. Windowed mode leaves the render system's default
			// in place.
			if ( Data.Config.Bool["graphic", "full_screen", true] )
				root.RenderSystem.SetConfigOption( "VSync",
					Data.Config.Bool["graphic", "vsync", true] ? "Yes" : "No" );

			// false means no automatic window. The window is created in FinishInit on the external
			// handle.
			root.Initialise( false );

			MaterialManager.Singleton.SetDefaultTextureFiltering( TextureFilterOptions.TFO_ANISOTROPIC );
			MaterialManager.Singleton.DefaultAnisotropy = 8;

			// Objects created after this point get this visibility mask unless they set their own.
			MovableObject.DefaultVisibilityFlags = 0x01;
		}
		
		/// <summary>
		/// Must follow the constructor. The window is embedded in the handle passed to
		/// InitInstance, with its size and full-screen mode taken from the same config keys the
		/// constructor used.
		/// </summary>
		internal void FinishInit()
		{
			NameValuePairList pairList = new NameValuePairList();
			pairList["externalWindowHandle"] = myWindowPointer.ToString();

			pairList["FSAA"] = "Level 4";
			Mogre.RenderWindow win = root.CreateRenderWindow(
				Data.Lang( "window_title" ),
				(uint)Data.Config.Int["graphic", "width", 1024],
				(uint)Data.Config.Int["graphic", "height", 768],
				Data.Config.Bool["graphic", "full_screen", true],
				pairList );

			renderWindowManager = new RenderWindowManager( win, CreateSceneManager( SceneType.ST_GENERIC, "guiSceneManager" ) );

			//// RESET FRAME TIMES
			root.ClearEventTimes();

			root.RenderSystem.EventOccurred += RenderSystem_EventOccurred;
		}

		/// <summary>
		/// On "DeviceLost" it sets primeBuffer to the parity opposite the current frameCount.
		/// Example: frameCount 4 (even) gives primeBuffer 1. The next swap at count 4 proceeds, and
		/// the swap at count 5 is skipped unless forced.
		/// </summary>
		void RenderSystem_EventOccurred( string eventName, Const_NameValuePairList parameters )
		{
			if ( eventName == "DeviceLost" ) {
				Console.WriteLine( "Device Lost: count " + frameCount + ", root " + root.CurrentFrameNumber + ", prime " + primeBuffer );
				// pretend we're about to flip
				if ( (frameCount % 2) == 0 ) {
					// currently on prime, so optimise out next prime
					primeBuffer = 1;
				} else {
					// currently on non-prime, so optimise out next non-prime
					primeBuffer = 0;
				}
			}
		}

		/// <summary>
		/// A swap is skipped when frameCount's parity equals primeBuffer and force is false. A
		/// skipped swap does not advance frameCount.
		/// </summary>
		public void SwapBuffers( bool force )
		{
			if ( (frameCount % 2 == primeBuffer) ) {
				if ( force ) {
					// optimising out, so we need to flip the optimised out counter
					primeBuffer = unchecked( (uint)(~1) ) * primeBuffer + 1;
				} else {
					return;
				}
			}
			renderWindowManager.window.SwapBuffers( false );
			++frameCount;
		}
		/// <summary>
		/// Orders modes by width, then height, then bit depth. Both arrays need at least three
		/// entries.
		/// </summary>
		private int ArrayComparison( int[] a, int[] b )
		{
			int r = a[0].CompareTo( b[0] );
			if ( r != 0 ) return r;
			r = a[1].CompareTo( b[1] );
			if ( r != 0 ) return r;
			return a[2].CompareTo( b[2] );
		}

		/// <summary>
		/// Example: "1280 x 1024 @ 32-bit colour" splits into "1280 ", " 1024 " and " 32".
		/// int.TryParse accepts the surrounding spaces and gives {1280, 1024, 32}. If 'x', '@' or
		/// '-' is missing, IndexOf returns -1, Substring throws, and the mode is only logged.
		/// </summary>
		private void AddPossibleVideoMode( string value )
		{
			try
			{
				int xPos = value.IndexOf( 'x' );
				int atPos = value.IndexOf( '@' );
				int bitsPos = value.IndexOf( '-' );

				string width = value.Substring( 0, xPos );
				string height = value.Substring( xPos + 1, atPos - xPos - 1 );
				string bits = value.Substring( atPos + 1, bitsPos - atPos - 1 );

				int[] values = new int[3];
				int res;
				// Widths below 800 are rejected, and so are widths wider than the primary monitor
				// unless limit_to_desktop_resolution is false. Heights follow the same rule with
				// 600.
				if (
					int.TryParse( width, out res ) &&
					res >= 800 &&
					(!Data.Config.Bool["graphic", "limit_to_desktop_resolution", true] || res <= System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width) ) {
					values[0] = res;
				} else {
					return;
				}
				if (
					int.TryParse( height, out res ) &&
					res >= 600 &&
					(!Data.Config.Bool["graphic", "limit_to_desktop_resolution", true] || res <= System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height) ) {
					values[1] = res;
				} else {
					return;
				}
				if (
					int.TryParse( bits, out res ) &&
					res >= 16 ) {
					values[2] = res;
				} else {
					return;
				}
				videoModes.Add( values );
			}
			catch ( Exception )
			{
				Console.WriteLine( "Error when parsing video mode " + value );
			}

		}

		/// <summary>
		/// Returning true keeps Ogre rendering. Zeroing the delta means listeners that use elapsed
		/// time see no time pass.
		/// </summary>
		bool FrameStarted( FrameEvent evt )
		{
			// prevent the simulator occuring during resource loading
			// by zeroing out the frame time since the last simulation
			evt.timeSinceLastFrame = 0;

			return true;
		}

		/// <summary>
		/// Loads the group now and marks it, so the normal load later becomes a no-op once.
		/// </summary>
		internal void PreLoadResourceGroup( string groupName )
		{
			LoadResourceGroup( groupName );
			preloadedResourceGroups.Add( groupName );
		}

		internal void LoadResourceGroup( string groupName )
		{
			if ( preloadedResourceGroups.Contains( groupName ) )
			{
				// the group has been preloaded - just skip it
				preloadedResourceGroups.Remove( groupName );
				return;
			}

			// The group name doubles as a directory path, relative to the current directory unless
			// it is rooted.
			string d = groupName;

			try
			{
				HashSet<string> done = new HashSet<string>();

				// Order matters because done holds paths without extensions. A .dat archive wins
				// over a .zip of the same base, and an archive "a\b.zip" makes the directory "a\b"
				// be skipped.
				foreach ( string file in Sorted( System.IO.Directory.GetFiles( d, "*.dat", SearchOption.AllDirectories ) ) )
				{
					LoadResource( "Zip", file, groupName, done, d );
				}

				foreach ( string file in Sorted( System.IO.Directory.GetFiles( d, "*.zip", SearchOption.AllDirectories ) ) )
				{
					LoadResource( "Zip", file, groupName, done, d );
				}

				// Every nested directory is added as its own FileSystem location, except paths
				// containing "\.svn".
				foreach ( string subDir in Sorted( System.IO.Directory.GetDirectories( d, "*", SearchOption.AllDirectories ) ) )
				{
					if ( !subDir.Contains( "\\.svn" ) )
					{
						LoadResource( "FileSystem", subDir, groupName, done, d );
					}
				}

				ResourceGroupManager.Singleton.InitialiseResourceGroup( groupName );
			}
			catch ( Exception e )
			{
				// A missing directory or failed initialisation only logs. Alpha setup below still
				// runs.
				Console.WriteLine( "Could not initialize resource group " + groupName + " - no resources found?\r\n" + e.ToString() );
				// it's okay, we'll ignore it
			}

			MaterialAlphaAdder.AddAlpha4AllMaterials();
		}

		/// <summary>
		/// Sorts the array in place with the default comparer and returns the same array, so
		/// enumeration order is stable.
		/// </summary>
		public static T[] Sorted<T>( T[] array )
		{
			Array.Sort( array );
			return array;
		}

		/// <summary>
		/// Failure to destroy the group is logged and rethrown. Particle templates are only removed
		/// after a successful destroy.
		/// </summary>
		internal void UnloadResourceGroup( string name )
		{
			try
			{
				ResourceGroupManager.Singleton.DestroyResourceGroup( name );
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Could not initialize resource group " + name + " - no resources found?\r\n" + e.ToString() );
				throw e;
			}

			// SHOULD BE RESOURCE GROUP MANAGER's JOB!
			ParticleSystemManager.ParticleSystemTemplateIterator psIter = ParticleSystemManager.Singleton.GetTemplateIterator();
			// Removes every particle system template whose group name matches the unloaded group.
			while ( psIter.MoveNext() )
			{
				if ( psIter.Current.ResourceGroupName == name )
				{
					ParticleSystemManager.Singleton.RemoveTemplate( psIter.CurrentKey );
				}
			}
		}

		/// <summary>
		/// The managers are unloaded in sequence inside one try. An exception stops the remaining
		/// managers and is only logged.
		/// </summary>
		internal void UnloadUnusedResources()
		{
			try
			{
				// SHOULD BE RESOURCE GROUP MANAGER's JOB!. Unfortunately, it can't use wildcards.
				MeshManager.Singleton.UnloadUnreferencedResources( true );
				CompositorManager.Singleton.UnloadUnreferencedResources( true );
				MaterialManager.Singleton.UnloadUnreferencedResources( true );
				TextureManager.Singleton.UnloadUnreferencedResources( true );
				SkeletonManager.Singleton.UnloadUnreferencedResources( true );
				HighLevelGpuProgramManager.Singleton.UnloadUnreferencedResources( true );
				//	this may be too much, since we don't load *.vert and *.frag through resource manager
				GpuProgramManager.Singleton.UnloadUnreferencedResources( true );
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Error when unloading unused resources : " + e.ToString() );
			}
		}

		/// <summary>
		/// The name is recorded in done before the variant filters run, so a filtered-out variant
		/// still blocks any later entry with the same extensionless path.
		/// </summary>
		private void LoadResource( string type, string name, string groupName, HashSet<string> done, string fullPath )
		{
			try
			{
				string fileExtension = Path.GetExtension( name );
				string fileName = name.Substring( 0, name.Length - fileExtension.Length );
				if ( done.Contains( fileName ) )
					return;

				done.Add( fileName );

				// "[~" marks a fidelity variant and "[@" a language variant. Example: with
				// fidelity "hi", a name containing "[~hi" is kept and one containing only "[~lo"
				// is skipped. Names without a tag are always kept.
				if ( name.Contains( "[~" ) && !name.Contains( "[~" + Data.Config["graphic", "fidelity", "hi"] ) )
					return;
				if ( name.Contains( "[@" ) && !name.Contains( "[@" + Data.Config["generic", "language", "en"] ) )
					return;


				ResourceGroupManager.Singleton.AddResourceLocation( name, type, groupName );
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Error when loading resource " + name + ": " + e.ToString() );
				// we can live with that
			}
		}

		internal void ClearABuffer()
		{
			// A mask with all bits set selects every buffer type for clearing.
			root.RenderSystem.ClearFrameBuffer( uint.MaxValue, ColourValue.Black );
		}

		internal void RenderOneFrame()
		{
			RenderOneFrame( false );
		}

		/// <summary>
		/// Renders a frame
		/// </summary>
		/// <param name="clear">If true, the framebuffer is cleared before rendering the frame.</param>
		internal void RenderOneFrame( bool clear )
		{
			// Also clears when the window has more than two viewports, even if clear is false.
			if ( clear || renderWindowManager.window.NumViewports > 2 )
				root.RenderSystem.ClearFrameBuffer( uint.MaxValue, ColourValue.Black );
			try
			{
				root.RenderOneFrame();
				// Rendered frames advance the same counter SwapBuffers checks, which shifts which
				// swap parity is skipped.
				++frameCount;
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Error during RenderOneFrame in frame " + Instance.root.CurrentFrameNumber + "\r\n" + e.ToString() );
				throw e;
			}
		}

		internal void ClearEventTimes()
		{
			root.ClearEventTimes();
		}

		#region IDisposable Members

		/// <summary>
		/// The window manager is disposed before the Root it depends on. Both fields are nulled, so
		/// a second call does nothing. Errors from the Root are logged and swallowed.
		/// </summary>
		public void Dispose()
		{
			if ( renderWindowManager != null )
			{
				renderWindowManager.Dispose();
				renderWindowManager = null;
			}
			if ( root != null )
			{
				try
				{
					root.Dispose();
				}
				catch ( Exception )
				{
					Console.WriteLine( "Error while disposing the Ogre root object" );
					// whatever, we're quitting anyway
				}
				root = null;
			}
		}

		#endregion

		public RenderWindowManager RenderWindowManager
		{
			get { return renderWindowManager; }
		}

		internal RenderSystem RenderSystem
		{
			get { return root.RenderSystem; }
		}

		internal SceneManager CreateSceneManager( SceneType sceneType, string instanceName )
		{
			return root.CreateSceneManager( sceneType, instanceName );
		}

		internal void DestroySceneManager( SceneManager sceneManager )
		{
			root.DestroySceneManager( sceneManager );
		}

		public static void SetAlpha( string overlayId, float alpha )
		{
			SetAlpha( overlayId, alpha, false );
		}
		
		public static void SetAlpha( string overlayId, float alpha, bool autoShowHide )
		{
			OverlayElement el = OverlayManager.Singleton.GetOverlayElement( overlayId );
			SetAlpha( el.GetMaterial(), alpha );
			if ( alpha <= 0 && el.IsVisible )
				el.Hide();
			if ( alpha >= 0 && !el.IsVisible )
				el.Show();
			
		}

		/// <summary>
		/// Writes (1, 1, 1, alpha) into uColourModulationFactor of pass 0 of technique 0's fragment
		/// program. The material must have such a program and constant. The colour setters write
		/// the same constant, so each overwrites the other.
		/// </summary>
		public static void SetAlpha( MaterialPtr material, float alpha )
		{
			GpuProgramParametersSharedPtr fpp = 
				material.GetTechnique( 0 ).GetPass( 0 ).GetFragmentProgramParameters();
			fpp.SetNamedConstant( "uColourModulationFactor", new Vector4( 1, 1, 1, alpha ));
		}
		
		/// <summary>
		/// Returns the parameter object, so callers can call the fpp overloads of SetAlpha or
		/// SetColour repeatedly without looking up the overlay again.
		/// </summary>
		public static GpuProgramParametersSharedPtr GetAlphaFPP( string overlayId )
		{
			OverlayElement el = OverlayManager.Singleton.GetOverlayElement( overlayId );
			return el.GetMaterial().GetTechnique( 0 ).GetPass( 0 ).GetFragmentProgramParameters();
		}

		/// <summary>
		/// The cast assumes the name resolves to a material with a technique 0, pass 0 and a
		/// fragment program.
		/// </summary>
		public static GpuProgramParametersSharedPtr GetMaterialAlphaFPP( string material )
		{
			return 
				((MaterialPtr)MaterialManager.Singleton.GetByName(material))
				.GetTechnique( 0 ).GetPass( 0 ).GetFragmentProgramParameters();
		}
		
		public static void SetAlpha( GpuProgramParametersSharedPtr fpp, float alpha )
		{
			fpp.SetNamedConstant( "uColourModulationFactor", new Vector4( 1, 1, 1, alpha ) );
		}
		
		public static void SetColour( String overlayId, ColourValue colour )
		{
			OverlayElement el = OverlayManager.Singleton.GetOverlayElement( overlayId );
			SetColour( el.GetMaterial(), colour, null );
		}

		public static void SetColour( MaterialPtr material, ColourValue colour, LayerBlendOperationEx? blendOperation )
		{
			GpuProgramParametersSharedPtr fpp =
				material.GetTechnique( 0 ).GetPass( 0 ).GetFragmentProgramParameters();
			fpp.SetNamedConstant( "uColourModulationFactor", colour );
		}

		public static void SetColour( GpuProgramParametersSharedPtr fpp, ColourValue colour )
		{
			fpp.SetNamedConstant( "uColourModulationFactor", colour );
		}

		/// <summary>
		/// Requires InitInstance and FinishInit to have run, since it goes through the singleton's
		/// window manager.
		/// </summary>
		public static void GetCurrentCamera( out Vector3 position, out Quaternion orientation, out float fovY )
		{
			Instance.RenderWindowManager.GetCurrentCamera( out position, out orientation, out fovY );
		}

		/// <summary>
		/// Sets both the active flag and visibility from the same value.
		/// </summary>
		public void ActiveWindow( bool value )
		{
			renderWindowManager.window.IsActive = value;
			renderWindowManager.window.SetVisible( value );
		}

		/// <summary>
		/// Lists every static and instance field and property, public or not, via reflection. Each
		/// value is read separately, so a failing getter records its exception text instead of
		/// stopping the dump. Pointer values are shown as "(void*)" plus their integer address, and
		/// everything is printed as one block, including the header when o is null.
		/// </summary>
		public static unsafe void Dump( object o, String name )
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.Append( "== " + name + " ==\r\n" );
				Type t = o.GetType();

				sb.Append( "Type: " + t.Name );
				sb.Append( "\r\n\r\nFields:" );
				try
				{
					System.Reflection.FieldInfo[] fields = t.GetFields(
						System.Reflection.BindingFlags.Static
						| System.Reflection.BindingFlags.Instance
						| System.Reflection.BindingFlags.FlattenHierarchy
						| System.Reflection.BindingFlags.NonPublic
						| System.Reflection.BindingFlags.Public );
					if ( fields.Length > 0 )
					{
						foreach ( System.Reflection.FieldInfo i in fields )
						{
							object value;
							try
							{
								value = i.GetValue( o );
								if ( value is System.Reflection.Pointer )
									value = "(void*)" + ( (int)System.Reflection.Pointer.Unbox( (System.Reflection.Pointer)value ) );
							}
							catch ( Exception e )
							{
								value = "Exception: " + e.ToString();
							}
							sb.Append( "\r\n " + i.ToString() + " = " + value );
						}
					}
					else
						sb.Append( "\r\n None" );
				}
				catch ( Exception e )
				{
					Console.WriteLine( "Error during object dump: " + e.ToString() );
				}

				sb.Append( "\r\n\r\nProperties:" );
				try
				{
					System.Reflection.PropertyInfo[] properties = t.GetProperties(
						System.Reflection.BindingFlags.Static
						| System.Reflection.BindingFlags.Instance
						| System.Reflection.BindingFlags.FlattenHierarchy
						| System.Reflection.BindingFlags.NonPublic
						| System.Reflection.BindingFlags.Public );
					if ( properties.Length > 0 )
					{
						foreach ( System.Reflection.PropertyInfo i in properties )
						{
							object value;
							try
							{
								value = i.GetValue( o, null );
								if ( value is System.Reflection.Pointer )
									value = "(void*)" + ( (int)System.Reflection.Pointer.Unbox( (System.Reflection.Pointer)value ) );
							}
							catch ( Exception e )
							{
								value = "Exception: " + e.ToString();
							}
							sb.Append( "\r\n " + i.ToString() + " = " + value );
						}
					}
					else
						sb.Append( "\r\n None" );
				}
				catch ( Exception e )
				{
					Console.WriteLine( "Error during object dump: " + e.ToString() );
				}
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Error during object dump: " + e.ToString() );
			}
			sb.Append( "\r\n\r\n" );
			Console.WriteLine( sb.ToString() );
		}
	}
}
