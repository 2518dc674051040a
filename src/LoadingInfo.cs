using System;
using System.Windows.Forms;
using Mogre;

namespace Ceville {
    /// <summary>
    /// Monitors resource loading progress.
    /// </summary>
    /// <remarks>
    /// Use events to get a rought indication of how far far we are loading resources.
    /// Done in a module so that Ogre does not need to know about ceville data folders etc.
    /// </remarks>
    public class LoadingInfo {
        /// <summary>
        /// Bar width in pixels at 100 %; SetPercent(0.5) gives 415.
        /// </summary>
        public static int MAX_LOADING_BAR_WIDTH = 830;
        public enum State {
            LoadSharedResources,
            Deserializing,
            LoadLocationResources,
            LoadGameState,
            LoadMeshes,
            LoadSkeletons,
            LoadMisc,
        }
        private RenderWindowManager renderWindowManager;
		private float mProgressBarMaxSize;
		private float mProgressBarInc;
		private OverlayElement bar;
        private TextAreaOverlayElement text;

		// Number of stages we need to do (if you have your own stages, you need to change this)
		private uint mNumGroupsInit = 1;
		// Number of stages we need to do (if you have your own stages, you need to change this)
		private uint mNumGroupsLoad = 1;
		// Percentage of processing that is spent loading rather than initializing
		private float mInitProportion = 0.7f;
        
        public LoadingInfo(RenderWindowManager renderWindowManager) {
            this.renderWindowManager = renderWindowManager;
        }

		public void Start() {
			// Both elements must already exist in a loaded overlay, and Start must run before
			// SetPercent or any Text assignment, which use them.
			bar = OverlayManager.Singleton.GetOverlayElement("Ceville/fGUI/loading/body");
            text = (TextAreaOverlayElement)OverlayManager.Singleton.GetOverlayElement("Ceville/fGUI/loading/text");
			// The bar starts empty at width 0.
			SetPercent(0);
            text.Caption = "";
			
			// Resource Count listener
			ResourceGroupManager.Singleton.ResourceGroupScriptingStarted += new ResourceGroupListener.ResourceGroupScriptingStartedHandler(ResourceGroupScriptingStarted);
			ResourceGroupManager.Singleton.ScriptParseStarted += new ResourceGroupListener.ScriptParseStartedHandler(ScriptParseStarted);
			ResourceGroupManager.Singleton.ScriptParseEnded += new ResourceGroupListener.ScriptParseEndedHandler(ScriptParseEnded);
			ResourceGroupManager.Singleton.ResourceGroupLoadStarted += new ResourceGroupListener.ResourceGroupLoadStartedHandler(ResourceGroupLoadStarted);
			ResourceGroupManager.Singleton.ResourceLoadStarted += new ResourceGroupListener.ResourceLoadStartedHandler(ResourceLoadStarted);
			ResourceGroupManager.Singleton.ResourceLoadEnded += new ResourceGroupListener.ResourceLoadEndedHandler(ResourceLoadEnded);
			ResourceGroupManager.Singleton.WorldGeometryStageStarted += new ResourceGroupListener.WorldGeometryStageStartedHandler(WorldGeometryStageStarted);
			ResourceGroupManager.Singleton.WorldGeometryStageEnded += new ResourceGroupListener.WorldGeometryStageEndedHandler(WorldGeometryStageEnded);
		}

		private void SetPercent(float ratio) {
			float width = ratio * MAX_LOADING_BAR_WIDTH;
			bar.Width = width;
			// Shifting left by half the width keeps the bar centred on x 0 of its parent: width
			// 415 gives left -207.5.
			bar.Left = -width / 2;
		}
		
		/// <summary>
		/// Moves the bar to a stage: stage n (from 0) of the enum fills (n + 1) / count of it, so
		/// the stages of a savegame's load fill it from left to right.
		/// </summary>
		public void SetState(State state) {
			SetPercent(((int)state + 1) / (float)Enum.GetValues(typeof(State)).Length);
		}

		public string Text {
			set {
                text.Caption = value;
                // Renders one frame so the new caption is drawn right away; each handler that sets
                // Text therefore costs a full frame render.
                Ogre.Instance.RenderOneFrame();
			}
		}

		/// <summary>
		/// Removing a newly created delegate works because delegates compare equal by target and
		/// method. Call once per Start; otherwise the handlers stay attached and keep rendering
		/// frames on later loads.
		/// </summary>
		public void Finish() {
			ResourceGroupManager.Singleton.ResourceGroupScriptingStarted -= new ResourceGroupListener.ResourceGroupScriptingStartedHandler(ResourceGroupScriptingStarted);
			ResourceGroupManager.Singleton.ScriptParseStarted -= new ResourceGroupListener.ScriptParseStartedHandler(ScriptParseStarted);
			ResourceGroupManager.Singleton.ScriptParseEnded -= new ResourceGroupListener.ScriptParseEndedHandler(ScriptParseEnded);
			ResourceGroupManager.Singleton.ResourceGroupLoadStarted -= new ResourceGroupListener.ResourceGroupLoadStartedHandler(ResourceGroupLoadStarted);
			ResourceGroupManager.Singleton.ResourceLoadStarted -= new ResourceGroupListener.ResourceLoadStartedHandler(ResourceLoadStarted);
			ResourceGroupManager.Singleton.ResourceLoadEnded -= new ResourceGroupListener.ResourceLoadEndedHandler(ResourceLoadEnded);
			ResourceGroupManager.Singleton.WorldGeometryStageStarted -= new ResourceGroupListener.WorldGeometryStageStartedHandler(WorldGeometryStageStarted);
			ResourceGroupManager.Singleton.WorldGeometryStageEnded -= new ResourceGroupListener.WorldGeometryStageEndedHandler(WorldGeometryStageEnded);
		}

		private void ResourceGroupScriptingStarted(string groupName, uint scriptCount) {
			// Calculate how long each script will take with respect to the allocated bar space
			mProgressBarInc = mProgressBarMaxSize * mInitProportion / (float)scriptCount;
			mProgressBarInc /= (float)mNumGroupsInit;
			Console.WriteLine("ResourceGroupScriptingStarted " + groupName + " " + scriptCount);
			Text = String.Format(Data.Lang("loading_resource_group_scripts"), groupName);
		}
		private void ScriptParseStarted(string scriptName) {
			Console.WriteLine("ScriptParseStarted " + scriptName);
			Text = String.Format(Data.Lang("loading_script"), scriptName);
		}
		private void ScriptParseEnded(string scriptName) {
			Console.WriteLine("ScriptParseEnded " + scriptName);
			Text = String.Format(Data.Lang("loading_script"), scriptName);
		}
		private void ResourceGroupLoadStarted(string groupName, uint resourceCount) {
			// Calculate how long each resource will take with respect to the allocated bar space
			mProgressBarInc = mProgressBarMaxSize * (1 - mInitProportion) / (float)resourceCount;
			mProgressBarInc /= (float)mNumGroupsLoad;
			Console.WriteLine("ResourceGroupLoadStarted " + groupName + " " + resourceCount);
			Text = String.Format(Data.Lang("loading_resource_group"), groupName);
		}
		private void ResourceLoadStarted(ResourcePtr resource) {
			Console.WriteLine("ResourceLoadStarted " + resource.Name);
			Text = resource.Name;
		}
		private void ResourceLoadEnded() {
			Console.WriteLine("ResourceLoadEnded");
		}
		private void WorldGeometryStageStarted(string description) {
			Console.WriteLine("WorldGeometryStageStarted " + description);
			Text = description;
		}
		private void WorldGeometryStageEnded() {
			Console.WriteLine("WorldGeometryStageEnded");
		}
    }
}
