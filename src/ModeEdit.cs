/*
 * Editor mode with a free-flying manual camera and direct editing of picked objects. KeyDown and
 * KeyUp only record flags (movement direction, rotate, scale, axis digits, picking box, vertical
 * move), and MouseDrag and Update read them, so the keys must be held before and during a drag. A
 * left drag moves, rotates or scales the dragged object's world-position facet or its picking box.
 * A middle drag does the same for a tag point registered through Attached and prints its
 * parameters. StartDrag saves a transform snapshot that Ctrl+Z restores. Update moves the camera
 * and advances Python time, nearly stopped while actions are paused.
 */
using System;
using System.Windows.Forms;
using Mogre;
using Ceville.GameObjects;
using Ceville.Animation;

namespace Ceville
{
    public class ModeEdit : Mode
    {

        /// <summary>
        /// Drags use this factor while Shift is held. In Update the roles are reversed: the camera
        /// moves at this factor without Shift and at full speed with it.
        /// </summary>
        internal const float SLOWDOWN_FACTOR = 0.05f;
        internal const float MOVE_SPEED = 1000;
        internal const float ROTATE_SPEED = 0.01f;
        internal const float SCALE_FACTOR = 0.02f;
        internal const float DRAG_SPEED = 0.06f;
        public CameraManual cameraManual;
        public CameraSpline cameraSpline;


        private Keys modifier;

        private Vector3 translate = Vector3.ZERO;

        private AnimationBlender attachedCharacter;
        private TagPoint attachedTagPoint;

        private bool rotate;
        private bool scale;
        private bool pickingBB;
        private bool translateZ;

        private bool pressed1, pressed2, pressed3;
        internal ModeEditCamerasForm cameraEditForm = null;

        /// <summary>
        /// XOR of the static flag and "has no ParticleFacet": with pickParticles false, only
        /// objects without a ParticleFacet pass (false ^ true); with it true, only particle objects
        /// pass.
        /// </summary>
        private GameObject.GameObjectTestDelegate pickPredicate = delegate(GameObject go)
        {
            //filter a particle effect
            return ModeEdit.pickParticles ^ (go.GetFacet<ParticleFacet>() == null);
        };

        /// <summary>
        /// Static, so the predicate delegate can read it and its value is shared by every ModeEdit.
        /// </summary>
        public static bool pickParticles = false;

        /// <summary>
        /// Toggled by Backspace; when false, Update advances Python by float.Epsilon instead of the
        /// frame time.
        /// </summary>
        bool runActions = true;

        /// <summary>
        /// T cycles this through bilinear, trilinear and anisotropic, starting after anisotropic.
        /// </summary>
        private TextureFilterOptions currentTextureFilter = TextureFilterOptions.TFO_ANISOTROPIC;

        private Vector3 destination = Vector3.ZERO;

        internal ModeEdit(ModeSelector modeSelector, Location location)
            : base(modeSelector, location)
        {
            cameraManual = new CameraManual(Location.ActiveLocation);
            cameraEditForm = new ModeEditCamerasForm(Location.ActiveLocation);

        }

        /// <summary>
        /// The manual camera takes over the current camera pose before the viewport switches to it,
        /// so the view does not jump.
        /// </summary>
        internal override void Enter()
        {
            Vector3 position;
            Quaternion orientation;
            float fovy;

            if (Ogre.Instance.RenderWindowManager.GetCurrentCamera(out position, out orientation, out fovy))
            {
                cameraManual.Set(position, orientation, fovy);
            }
            ResetViewportSetup();
            base.Enter();
        }

        internal override void Leave()
        {
            base.Leave();
        }

        internal override GameObject.GameObjectTestDelegate PickPredicate
        {
            get
            {
                return pickPredicate;
            }
        }

        public void Attached(AnimationBlender character, TagPoint tagPoint)
        {
            attachedCharacter = character;
            attachedTagPoint = tagPoint;
        }

        internal override void KeyDown(KeyEventArgs e)
        {
            // Modifiers are stored on every key event; MouseDrag and Update read them for Shift
            // and Ctrl.
            this.modifier = e.Modifiers;
            switch (e.KeyCode)
            {
                // Keys.ControlKey is the Ctrl key itself and Keys.Menu is Alt; the flags last
                // until the matching KeyUp.
                case Keys.ControlKey: translateZ = true; break;
                case Keys.Menu: rotate = true; break;
                case Keys.Space: scale = true; break;
                case Keys.Back: runActions = !runActions; break;
                case Keys.F1:
                    {
                        //camera spline specific           
                        SetViewportSetup(cameraEditForm.cameraSpline);
                        break;
                    }
                case Keys.F2:
                    {
                        //camera rail specific           
                        SetViewportSetup(Location.ActiveLocation.RailCam);
                        break;
                    }
                case Keys.F3:
                    {
                        // Like Enter, the manual camera is first set to the current camera pose,
                        // then made the viewport camera.
                        Vector3 position;
                        Quaternion orientation;
                        float fovy;
                        if (Ogre.Instance.RenderWindowManager.GetCurrentCamera(out position, out orientation, out fovy))
                        {
                            cameraManual.Set(position, orientation, fovy);
                        }
                        SetViewportSetup(cameraManual);
                        break;
                    }
                case Keys.F4:
                    {
                        if (cameraEditForm.Visible)
                        {

                            cameraEditForm.Hide();
                        }
                        else
                        {
                            cameraEditForm.Show();
                        }

                        break;
                    }
                //pseudo fps controller
                case Keys.W:
                    // Each component holds a direction sign that Update scales by speed and time;
                    // of two opposite keys the last pressed wins.
                    translate.z = -1;
                    break;
                case Keys.S:
                    translate.z = 1;
                    break;
                case Keys.A:
                    translate.x = -1;
                    break;
                case Keys.D:
                    translate.x = 1;
                    break;
                case Keys.Q:
                    translate.y = 1;
                    break;
                case Keys.Y:
                    translate.y = -1;
                    break;
                case Keys.P:
                    pickingBB = true;
                    break;

                // Digit flags choose the rotation axis (1 gives X, 2 gives Z, otherwise Y) and
                // which axes a scale drag leaves at 1.
                case Keys.D1:
                    pressed1 = true;
                    break;
                case Keys.D2:
                    pressed2 = true;
                    break;
                case Keys.D3:
                    pressed3 = true;
                    break;
                case Keys.D4:
                    pressed1 = true;
                    break;
                case Keys.R:
                    cameraManual.ToggleWireframe();
                    break;
                //Handling Texture filtering //
                case Keys.T:
                    {

                        // Only these three values are ever assigned here, so the default branch is
                        // reached only if the field is set some other way.
                        switch (currentTextureFilter)
                        {
                            case TextureFilterOptions.TFO_BILINEAR:
                                currentTextureFilter = TextureFilterOptions.TFO_TRILINEAR;
                                break;
                            case TextureFilterOptions.TFO_TRILINEAR:
                                currentTextureFilter = TextureFilterOptions.TFO_ANISOTROPIC;
                                break;
                            case TextureFilterOptions.TFO_ANISOTROPIC:
                                currentTextureFilter = TextureFilterOptions.TFO_BILINEAR;
                                break;
                            default:
                                throw new Exception("invalid texture filtering option set!");
                        }
                        MaterialManager.Singleton.SetDefaultTextureFiltering(currentTextureFilter);
                        // Anisotropy is raised to 8 only in anisotropic mode and kept at 1
                        // otherwise.
                        MaterialManager.Singleton.DefaultAnisotropy = ((currentTextureFilter != TextureFilterOptions.TFO_ANISOTROPIC) ? 1u : 8u);
                        break;
                    }
                // Arrow keys step Python time by hand: Right and Left by 0.1, Down and Up by
                // 1/1.5, about 0.667.
                case Keys.Right: Python.Instance.Advance(0.1f); break;
                case Keys.Down: Python.Instance.Advance(1 / 1.5f); break;
                case Keys.Left: Python.Instance.Advance(-0.1f); break;
                case Keys.Up: Python.Instance.Advance(-1 / 1.5f); break;
                case Keys.Enter:
                    // A camera node is added from the current pose only while the camera form is
                    // shown.
                    if (cameraEditForm.Visible)
                    {
                        Vector3 position;
                        Quaternion orientation;
                        float fovy;
                        Ogre.Instance.RenderWindowManager.GetCurrentCamera(out position, out orientation, out fovy);
                        cameraEditForm.InsertCameraNode(position, orientation, fovy);
                    }
                    break;
                case Keys.Z:
                    // Ctrl+Z restores the snapshot taken by the last StartDrag; the snapshot is
                    // kept, so pressing it again restores the same transform.
                    if ((modifier & Keys.Control) != 0)
                    {
                        if (undoPosFac != null)
                        {
                            undoPosFac.Position = undoPosition;
                            undoPosFac.Orientation = undoOrientation;
                            if (undoPosFac is MeshFacet)
                            {
                                (undoPosFac as MeshFacet).SetScale(undoScale);
                            }
                        }
                    }
                    break;
            }
            // Every key down is also handed to the Python function KeyDownModeEdit with the event
            // and the modifiers; its exceptions are logged so input handling goes on.
            try
            {
                Python.Instance.TryCall("KeyDownModeEdit", null, true, new object[] { e, modifier });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error when executing KeyDownModeEdit:" + ex.Message);
            }
        }

        internal override void KeyUp(KeyEventArgs e)
        {
            this.modifier = e.Modifiers;
            switch (e.KeyCode)
            {
                case Keys.ControlKey: translateZ = false; break;
                case Keys.Menu: rotate = false; break;
                case Keys.Space: scale = false; break;
                //pseudo fps controller
                case Keys.A:
                case Keys.D:
                    translate.x = 0;
                    break;
                case Keys.W:
                case Keys.S:
                    translate.z = 0;
                    break;
                case Keys.Q:
                case Keys.Y:
                    translate.y = 0;
                    break;
                case Keys.P:
                    pickingBB = false;
                    break;

                case Keys.D1:
                    pressed1 = false;
                    break;
                case Keys.D2:
                    pressed2 = false;
                    break;
                case Keys.D3:
                    pressed3 = false;
                    break;
                case Keys.D4:
                    pressed1 = false;
                    break;
                case Keys.R:
                case Keys.X:
                    break;
            }
        }

        internal override void MouseMove(MouseEventArgs e, int dX, int dY)
        {
            // Right-button look: each pixel turns by 0.01, so a 10-pixel move to the right yaws by
            // -0.1.
            if ((e.Button & MouseButtons.Right) != 0)
            {
                try
                {
                    cameraManual.Yaw(-dX * ModeEdit.ROTATE_SPEED);
                    cameraManual.Pitch(-dY * ModeEdit.ROTATE_SPEED);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ARGH!" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Undo snapshot filled by StartDrag and applied on Ctrl+Z.
        /// </summary>
        GameObjects.IWorldpositionFacet undoPosFac = null;
        Mogre.Vector3 undoPosition;
        Mogre.Quaternion undoOrientation;
        Mogre.Vector3 undoScale;
        internal override bool StartDrag(MouseEventArgs e, GameObject draggedObject)
        {
            GameObjects.IWorldpositionFacet positonFacet = null;
            if (draggedObject != null)
                positonFacet = draggedObject.GetFacet<GameObjects.IWorldpositionFacet>();
            // A drag starts only for left, middle or extra buttons on an object with a position
            // facet whose Id does not begin with "__".
            bool b = ((e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle || e.Button == MouseButtons.XButton1 || e.Button == MouseButtons.XButton2) && positonFacet != null && !draggedObject.Id.StartsWith("__"));
            // The snapshot is taken whenever a position facet exists, even when the drag itself is
            // refused.
            if (positonFacet != null)
            {
                try
                {
                    undoPosFac = positonFacet;
                    undoPosition = positonFacet.Position;
                    undoOrientation = positonFacet.Orientation;
                    // Only a MeshFacet has its scale read; for any other facet the unit scale is
                    // stored and Ctrl+Z does not apply it.
                    undoScale = positonFacet is MeshFacet ? (positonFacet as MeshFacet).SceneNodeInt.GetScale() : Vector3.UNIT_SCALE;
                }
                catch
                {
                    // If reading the transform fails, the snapshot is dropped and Ctrl+Z does
                    // nothing.
                    undoPosFac = null;
                }
            }
            return b;
        }

        internal override void MouseDrag(MouseEventArgs e, int dX, int dY, GameObjects.GameObject draggedObject)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Shift slows every drag to 5%.
                float speedFactor = ((modifier & Keys.Shift) != 0 ? SLOWDOWN_FACTOR : 1);
                GameObjects.IWorldpositionFacet worldPositionGameObjectFacet = draggedObject.GetFacet<GameObjects.IWorldpositionFacet>();
                if (rotate)
                {
                    // With Alt held, dX rotates about X with key 1, about Z with key 2 and about Y
                    // otherwise; 20 pixels gives 20 × 0.01 = 0.2 at full speed.
                    worldPositionGameObjectFacet.Rotate(
                        pressed1 ? Vector3.UNIT_X :
                        pressed2 ? Vector3.UNIT_Z :
                            Vector3.UNIT_Y,
                        speedFactor * ROTATE_SPEED * dX);
                }
                else if (scale)
                {
                    // A uniform factor 1 - dY × 0.02 × speed: dragging down 5 pixels gives 0.9 and
                    // dragging up grows the object. Digits then put two axes back to 1, so key 1
                    // scales only z, key 2 only x and key 3 only y.
                    Vector3 scaleVec = (Vector3.UNIT_SCALE * (1 - dY * speedFactor * SCALE_FACTOR));

                    if (pressed1) { scaleVec.x = 1; scaleVec.y = 1; }
                    if (pressed2) { scaleVec.z = 1; scaleVec.y = 1; }
                    if (pressed3) { scaleVec.x = 1; scaleVec.z = 1; }

                    // With P held, the picking box of a MeshFacet is changed instead of the
                    // object; other facets are left alone.
                    if (pickingBB)
                    {
                        if (worldPositionGameObjectFacet is GameObjects.MeshFacet)
                            (worldPositionGameObjectFacet as GameObjects.MeshFacet).ScalePickingBB(scaleVec);
                    }
                    else
                    {
                        worldPositionGameObjectFacet.Scale(scaleVec);
                    }
                }
                else
                {
                    Vector3 direction = cameraManual.Direction;
                    // The up axis follows the sign of the camera's up.y, so the drag direction on
                    // screen stays the same when the camera is upside down.
                    Vector3 upGoal = Vector3.UNIT_Y * (cameraManual.Up.y >= 0 ? +1 : -1);

                    Vector3 forward;

                    if (translateZ)
                    {
                        // With Ctrl held, only world Y changes; dragging up (negative dY) raises
                        // the object while the camera is upright.
                        forward = new Vector3(0, dY, 0) * (upGoal.y >= 0 ? -1 : 1);
                    }
                    else
                    {
                        Vector3 directionXZ = direction;
                        directionXZ.y = 0;
                        // The view direction is flattened onto the ground plane; looking straight
                        // up or down leaves zero, so UNIT_X is used instead of normalising a zero
                        // vector.
                        if (directionXZ == Vector3.ZERO) directionXZ = Vector3.UNIT_X;
                        else directionXZ.Normalise();
                        Vector3 right = upGoal.CrossProduct(directionXZ);

                        // Dragging down moves the object against the flattened view, toward the
                        // camera. Looking along -Z with up +Y, right = Y × (-Z) = -X, so -dX ×
                        // right = +dX along X and a rightward drag moves the object to the
                        // screen's right.
                        forward = (dY * directionXZ * (cameraManual.Up.y >= 0 ? -1 : 1));
                        forward += (dX * right) * (-1);
                    }

                    // Distance per pixel is 10 × 0.06 = 0.6 at full speed and 0.03 with Shift;
                    // this local hides the field of the same name.
                    Vector3 translate = speedFactor * 10 * DRAG_SPEED * forward;
                    if (pickingBB)
                    {
                        if (worldPositionGameObjectFacet is GameObjects.MeshFacet)
                            (worldPositionGameObjectFacet as GameObjects.MeshFacet).TranslatePickingBB(translate);
                    }
                    else
                    {
                        worldPositionGameObjectFacet.Translate(translate);
                    }
                }
            }
            if (e.Button == MouseButtons.Middle)
            {
                // Runs only after Attached has set a character and tag point.
                if (attachedCharacter != null)
                {
                    float speedFactor = ((modifier & Keys.Shift) != 0 ? SLOWDOWN_FACTOR : 1);
                    if (rotate)
                    {
                        // Multiplying on the right rotates the tag point about an axis of its own
                        // frame.
                        attachedTagPoint.Orientation = attachedTagPoint.Orientation * new Quaternion(new Radian(speedFactor * ROTATE_SPEED * dX),
                                                        pressed1 ? Vector3.UNIT_X :
                                                        pressed2 ? Vector3.UNIT_Z :
                                                            Vector3.UNIT_Y);
                    }
                    else if (scale)
                    {
                        Vector3 scaleVec = (Vector3.UNIT_SCALE * (1 - dY * speedFactor * SCALE_FACTOR));

                        if (pressed1) { scaleVec.x = 1; scaleVec.y = 1; }
                        if (pressed2) { scaleVec.z = 1; scaleVec.y = 1; }
                        if (pressed3) { scaleVec.x = 1; scaleVec.z = 1; }

                        // The tag point's existing scale is multiplied by the vector.
                        attachedTagPoint.Scale(scaleVec);
                    }
                    else
                    {

                        Vector3 direction = cameraManual.Direction;
                        Vector3 upGoal = Vector3.UNIT_Y * (cameraManual.Up.y >= 0 ? +1 : -1);

                        Vector3 forward;

                        if (translateZ)
                        {
                            forward = new Vector3(0, dY, 0) * (upGoal.y >= 0 ? -1 : 1);
                        }
                        else
                        {
                            Vector3 directionXZ = direction;
                            directionXZ.y = 0;
                            if (directionXZ == Vector3.ZERO) directionXZ = Vector3.UNIT_X;
                            else directionXZ.Normalise();
                            Vector3 right = upGoal.CrossProduct(directionXZ);

                            forward = (dY * directionXZ * (cameraManual.Up.y >= 0 ? -1 : 1));
                            forward += (dX * right) * (-1);
                        }

                        // The target is a world position: the tag point's current world position
                        // plus the drag offset.
                        Vector3 translate = attachedTagPoint.WorldPosition + speedFactor * 10 * DRAG_SPEED * forward;

                        // The character's game object is found by its entity name.
                        var attachedToFacet = GameObject.Get(attachedCharacter.Entity.Name).GetFacet<IWorldpositionFacet>();

                        // The target is turned into the parent's local space by walking up the
                        // parent chain, composing each inverse orientation and subtracting each
                        // position, then applying the attached object's inverse orientation and
                        // offset.
                        var newParent = attachedTagPoint.Parent;
                        var accumulatedTransform = newParent.Orientation.Inverse();
                        var accumulatedTranslation = -(accumulatedTransform * newParent.Position);
                        while (newParent.Parent != null)
                        {
                            newParent = newParent.Parent;
                            accumulatedTransform *= newParent.Orientation.Inverse();
                            accumulatedTranslation -= accumulatedTransform * newParent.Position;
                        }
                        accumulatedTransform *= attachedToFacet.Orientation.Inverse();
                        accumulatedTranslation += accumulatedTransform * (translate - attachedToFacet.Position);

                        attachedTagPoint.Position = accumulatedTranslation;
                    }
                    // Advancing by the smallest positive float updates the blender while its
                    // animation time barely moves.
                    attachedCharacter.Advance(float.Epsilon);
                    // After each middle-drag step, the tag point's current parameters are printed
                    // to the console as AddAttachmentParameters(...) call text.
                    Console.WriteLine("AddAttachmentParameters('" + attachedCharacter.Entity.Name + "', '" + attachedTagPoint.ChildObject.Name + "', '" + attachedTagPoint.Parent.Name + "', Mogre." + attachedTagPoint.Position + ", Mogre." + attachedTagPoint.Orientation + ")");
                }

            }
        }

        internal override void MouseWheel(MouseEventArgs e)
        {
            // Each wheel event multiplies or divides the FOV by 1.05 whatever the size of Delta:
            // 1.0 becomes 1.05 for a positive delta and about 0.952 for a negative one, and a zero
            // delta leaves it unchanged.
            cameraManual.FOVy = (float)(cameraManual.FOVy * System.Math.Pow(1.05, System.Math.Sign(e.Delta)));
        }

        public void ResetViewportSetup()
        {
            SetViewportSetup(cameraManual);
        }

        public override void Dispose()
        {
            cameraManual.Dispose();
        }

        bool isDoubleClick = false;
        internal override void MouseDown(MouseEventArgs e, GameObjects.IPickableFacet picked)
        {
            isDoubleClick = false;
        }
        internal override void MouseDoubleClick(MouseEventArgs e, GameObjects.IPickableFacet picked)
        {
            isDoubleClick = true;
        }

        private void Execute(string action)
        {
            if (action != null)
            {
                Python.Instance.Execute(action);
            }
        }
        internal override void MouseUp(MouseEventArgs e, GameObjects.IPickableFacet picked)
        {
        }

        /// <summary>
        /// Each frame refreshes the object under the mouse, advances the rail camera, moves the
        /// manual camera and then advances Python.
        /// </summary>
        internal override void Update(float time)
        {
            Location.ModeSelector.UpdateObjectBeneathMouse(false);

            Location.ActiveLocation.RailCam.AdvanceProtagonistCamera(time);

            if (translate != Vector3.ZERO)
                cameraManual.MoveRelative(((modifier & Keys.Shift) != 0 ? 1 : SLOWDOWN_FACTOR) * MOVE_SPEED * time * translate);

            // While paused, Python is advanced by float.Epsilon rather than by zero.
            Python.Instance.Advance(runActions ? time : float.Epsilon);
        }

        void TestHandler(Vector3 point)
        {
        }

        void TestHandlerRun(Vector3 point)
        {
        }
    }
}
