using Mogre;
using System.Collections.Generic;
using System.Windows.Forms;
using Ceville.GameObjects;

namespace Ceville {
    /// <summary>
    /// A Mode handles mouse/keyboard input and defines the view(s) on the world.
    /// </summary>
    /// <remarks>
    /// Modes are selected and unselected by <see cref="ModeSelector"/>.
    /// Only the current mode of its ModeSelector publishes its viewport setup.
    /// </remarks>
    public abstract class Mode: System.IDisposable {
        /// <summary>
        /// Stores the creater of the Mode, who will be queried in responce to mouse/key events.
        /// </summary>
        private ModeSelector modeSelector;
        /// <summary>
        /// Stores the location of the mode, which is the object wherein it will look up everything.
        /// </summary>
        private Location location;
        /// <summary>
        /// Triggered from Location on next in-game frame tick.
        /// </summary>
        /// <remarks>
        /// The 1st parameter specifies how much time has passed, in seconds.
        /// </remarks>
        internal abstract void Update(float time);
        /// <summary>
        /// The purpose of this method is to dispose all objects created by this Mode that are not used anymore after switching to a new mode or none.
        /// </summary>
        public abstract void Dispose();
        /// <summary>
        /// Triggered when the mode is selected or when changing from one to another.
        /// </summary>
        /// <remarks>
        /// The base implementation publishes the viewport setup of this mode.
        /// </remarks>
        internal virtual void Enter() {
            // Publishes the stored layout, which is empty if no SetViewportSetup overload has run
            // yet; nothing is published unless the selector already reports this mode as current.
            PublishViewportSetup();
        }
        /// <summary>
        /// Triggered when this mode is unselected in favour of another.
        /// </summary>
        internal virtual void Leave() {}

        /// <summary>
        /// Replaced as a whole by each SetViewportSetup overload and republished on Enter, so it
        /// holds the latest layout even while the mode is inactive.
        /// </summary>
        protected List<ViewportDefinition> viewportSetup = new List<ViewportDefinition>();

        #region Abstract methods, game object

        /// <summary>
        /// Initializes the mode.
        /// </summary>
        /// <param name="modeSelector">Stores the creater of the Mode, who will be queried in responce to mouse/key events.</param>
        /// <param name="location">Stores the location of the mode, which is the object wherein it will look up everything.</param>
        internal Mode(ModeSelector modeSelector, Location location) {
            this.modeSelector = modeSelector;
            this.location = location;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns <see cref="location"/>.
        /// </summary>
        internal Location Location { get { return location; } }

        /// <summary>Returns <see cref="location"/>.interactionManager.</summary>
        internal InteractionManager InteractionManager { get { return location.interactionManager; } }

        #endregion

        #region Mouse/Keyboard handling

        internal virtual void MouseDown(System.Windows.Forms.MouseEventArgs e, IPickableFacet picked) { }
        internal virtual void MouseClick(MouseEventArgs e, IPickableFacet picked) { }
        internal virtual void MouseDoubleClick(MouseEventArgs e, IPickableFacet picked) { }
        internal virtual void MouseUp(MouseEventArgs e, IPickableFacet picked) { }
        internal virtual void MouseMove(System.Windows.Forms.MouseEventArgs e, int dX, int dY) { }
        internal virtual bool StartDrag(System.Windows.Forms.MouseEventArgs e, GameObject draggedObject) { return false; }
        internal virtual void MouseDrag(System.Windows.Forms.MouseEventArgs e, int dX, int dY, GameObject draggedObject) { }
        internal virtual void EndDrag(MouseEventArgs e, GameObject draggedObject) { }
        internal virtual void MouseWheel(System.Windows.Forms.MouseEventArgs e) { }
        internal virtual void KeyDown(System.Windows.Forms.KeyEventArgs e) {}
        internal virtual void KeyPress(KeyPressEventArgs e) {}
        internal virtual void KeyUp(System.Windows.Forms.KeyEventArgs e) {}
        internal virtual GameObject.GameObjectTestDelegate PickPredicate { get { return null; } }

        #endregion

        /// <summary>
        /// One camera whose bounds span the full 0 to 1 range on both axes, given as left, top,
        /// right, bottom.
        /// </summary>
        public void SetViewportSetup(CameraAbstract camera) {
            // Clearing first makes each call replace the previous layout instead of adding
            // viewports to it.
            viewportSetup.Clear();
            viewportSetup.Add(new ViewportDefinition(0, 0, 1, 1, camera));
            PublishViewportSetup();
        }
        /// <summary>
        /// Bounds use the same left, top, right, bottom order and 0 to 1 range as the single-camera
        /// overload; e.g. 0,0,0.5,1 and 0.5,0,1,1 would place the two cameras side by side.
        /// </summary>
        public void SetViewportSetup(float left1, float top1, float right1, float bottom1, CameraAbstract camera1, float left2, float top2, float right2, float bottom2, CameraAbstract camera2) {
            viewportSetup.Clear();
            viewportSetup.Add(new ViewportDefinition(left1, top1, right1, bottom1, camera1));
            viewportSetup.Add(new ViewportDefinition(left2, top2, right2, bottom2, camera2));
            PublishViewportSetup();
        }
        public void SetViewportSetup(float left1, float top1, float right1, float bottom1, CameraAbstract camera1, float left2, float top2, float right2, float bottom2, CameraAbstract camera2, float left3, float top3, float right3, float bottom3, CameraAbstract camera3) {
            viewportSetup.Clear();
            viewportSetup.Add(new ViewportDefinition(left1, top1, right1, bottom1, camera1));
            viewportSetup.Add(new ViewportDefinition(left2, top2, right2, bottom2, camera2));
            viewportSetup.Add(new ViewportDefinition(left3, top3, right3, bottom3, camera3));
            PublishViewportSetup();
        }

        /// <summary>
        /// A layout set on a mode that is not current is only stored here; it reaches the render
        /// window when Enter runs after the mode has become current.
        /// </summary>
        private void PublishViewportSetup() {
            // Casting both sides to object forces a reference comparison, so an overloaded == on
            // Mode cannot change which instance counts as current.
            if ((object)modeSelector.CurrentMode == (object)this) {
                Ogre.Instance.RenderWindowManager.SetViewportSetup(viewportSetup);
            }
        }
    }
}
