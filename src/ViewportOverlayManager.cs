/*
 * Keeps text overlays for one viewport in step with the SceneTextContainer facets of game objects.
 * The constructor wraps any containers that already exist and subscribes to facet creation and
 * destruction events. A wrapped container whose host has an IWorldpositionFacet sits in
 * shownContainers; one without it waits in hostlessContainers, and position-facet events move
 * containers between the two. Newly created text facets are queued and wrapped at the start of the
 * next Advance. Each Advance projects changed containers to relative screen coordinates, passes
 * them in list order through a ScreenLineCoordinator in pixel units, and sets the final overlay
 * positions. The static DistributeText and GetWordWidth wrap strings into lines by an estimated
 * rendered width.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ceville.GameObjects;
using Mogre;
using Math = System.Math;

namespace Ceville
{
    public class ViewportOverlayManager : IDisposable
    {
        public static TextAreaOverlayElement debugOverlayFacet = null;

        #region Constants
        /// <summary>
        /// Incremented once per constructed manager so that the panel and text-area names built
        /// from instanceId differ between managers; the OverlayManager rejects duplicate element
        /// names.
        /// </summary>
        private static int instanceCounter = 0;
        /// <summary>
        /// Text height in pixels. CreateOverlay divides it by the configured screen height, for
        /// example 30 / 768 ≈ 0.039 in relative units, and it is also the line height given to the
        /// ScreenLineCoordinator.
        /// </summary>
        internal const float CHAR_HEIGHT_ABSOLUTE = 30;
        /// <summary>
        /// Space width in pixels, 0.6 of the character height (18 for a height of 30), also divided
        /// by the screen height when applied.
        /// </summary>
        internal const float SPACE_WIDTH_ABSOLUTE = CHAR_HEIGHT_ABSOLUTE * 0.6f;
        internal const string FONTNAME = "Phosphorus";
        /// <summary>
        /// Assigned to containers that cannot be placed, so their cached coordinates fall far
        /// outside the [0,1] screen range.
        /// </summary>
        private static Vector2 FAR_FAR_AWAY = new Vector2(-100000,-100000);
        #endregion

        /// <summary>
        /// Parent of every text area created by CreateOverlay; it is created in the constructor and
        /// detached in Dispose.
        /// </summary>
        private OverlayContainer panel;
        private int instanceId;
        private Viewport viewport;

        /// <summary>
        /// Containers whose host has a world-position facet; Advance places only these.
        /// </summary>
        private List<ViewportSceneTextContainer> shownContainers;
        /// <summary>
        /// Containers whose host has no world-position facet, keyed by game object id until
        /// PositionFacetCreation moves them to shownContainers.
        /// </summary>
        private Dictionary<String, ViewportSceneTextContainer> hostlessContainers;

        private ScreenLineCoordinator screenLineCoordinator;

        private Vector3 lastPosition;
        private Quaternion lastOrientation;
        /// <summary>
        /// -1 can never equal a real field of view, so the first Advance always counts as a camera
        /// change and positions every container.
        /// </summary>
        private float lastFOVy = -1;

        /// <summary>
        /// Text facets reported by the creation event. They are wrapped at the start of the next
        /// Advance, after the event has returned, rather than inside the handler.
        /// </summary>
        private List<SceneTextContainer> halfCreatedFacets = new List<SceneTextContainer>();

        #region Setup
        public ViewportOverlayManager(Viewport viewport)
        {
            instanceId = instanceCounter++;

            this.viewport = viewport;
            // The panel is sized and placed to match the viewport rectangle, so child text areas
            // in relative metrics are laid out inside it.
            panel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "VOM/P" + instanceId);
            panel.SetDimensions(viewport.Width, viewport.Height);
            panel.SetPosition(viewport.Left, viewport.Top);
            panel.Show();
            OverlayFacet.AddToDefaultOverlay(panel, 60);

            // The coordinator works in pixels of the configured screen size (default 1024x768),
            // with one line as tall as CHAR_HEIGHT_ABSOLUTE. CoordinatePosition therefore scales
            // relative coordinates by the same config values.
            screenLineCoordinator = new ScreenLineCoordinator((int)CHAR_HEIGHT_ABSOLUTE,
                Data.Config.Int["graphic", "width", 1024],
                Data.Config.Int["graphic", "height", 768]);

            shownContainers = new List<ViewportSceneTextContainer>();
            hostlessContainers = new Dictionary<string, ViewportSceneTextContainer>();

            // Need to setup text containers for objects that have been created before the ViewportOverlay has been created
            var currentContainerList = GameObject.GetFacets<SceneTextContainer>();
            // GetFacets can return null when no container exists yet, so that case is skipped.
            if (currentContainerList != null)
                foreach (SceneTextContainer container in currentContainerList.Values)
                    AddNewSceneTextContainer(container);

            // Registration comes after the existing containers are wrapped. A creation event
            // queues its facet, and that facet is wrapped in the next Advance.
            GameObject.RegisterFacetCreationEvent(typeof(SceneTextContainer), new GameObject.FacetListener(TextFacetCreation));
            GameObject.RegisterFacetCreationEvent(typeof(IWorldpositionFacet), new GameObject.FacetListener(PositionFacetCreation));
            GameObject.RegisterFacetDestructionEvent(typeof(SceneTextContainer), new GameObject.FacetListener(TextFacetDestruction));
            GameObject.RegisterFacetDestructionEvent(typeof(IWorldpositionFacet), new GameObject.FacetListener(PositionFacetDestruction));
        }

        /// <summary>
        /// Wraps one container and files it by whether its host currently has a world-position
        /// facet. Dictionary.Add throws if the same Id is already hostless.
        /// </summary>
        private void AddNewSceneTextContainer(SceneTextContainer sceneTextContainer)
        {
            ViewportSceneTextContainer vstc = new ViewportSceneTextContainer(this, sceneTextContainer);
            if (vstc.WorldPositionFacet == null)
                hostlessContainers.Add(vstc.SceneTextContainer.Id, vstc);
            else
                shownContainers.Add(vstc);
        }

        private void TextFacetCreation(GameObject gameObject, IFacet facet)
        {
            halfCreatedFacets.Add((SceneTextContainer)facet);
        }

        /// <summary>
        /// Looks for the wrapper first among hostless containers by game object id, then in
        /// shownContainers by facet identity; the last match wins. It then checks the pending
        /// queue. A facet found only in the queue has no overlays yet, so it is just dropped.
        /// </summary>
        private void TextFacetDestruction(GameObject gameObject, IFacet facet)
        {
            ViewportSceneTextContainer testToBeDestroyed = null;
            if (hostlessContainers.TryGetValue(gameObject.Id, out testToBeDestroyed))
                hostlessContainers.Remove(gameObject.Id);
            else
            {
                foreach (var vstc in shownContainers)
                    if (vstc.SceneTextContainer == facet)
                        testToBeDestroyed = vstc;
                if (testToBeDestroyed == null)
                {
                    if (!halfCreatedFacets.Remove((SceneTextContainer)facet))
                        Console.WriteLine("Destroyed SceneTextContainer facet " + gameObject.Id + " was not found in the ViewportOverlayManager structures - that shouldn't happen!");
                    return;
                }
                shownContainers.Remove(testToBeDestroyed);
            }
            // Texts are disposed here and again by the container's Dispose. The second call finds
            // _Overlay null and does nothing.
            foreach (var vst in testToBeDestroyed.Texts)
                vst.Dispose();
            testToBeDestroyed.Dispose();
        }

        /// <summary>
        /// Only acts when the object already has a hostless text container. The container becomes
        /// shown, and overlays whose text is non-empty reappear at their old positions until the
        /// next Advance places them.
        /// </summary>
        private void PositionFacetCreation(GameObject gameObject, IFacet facet)
        {
            ViewportSceneTextContainer container = null;
            if (!hostlessContainers.TryGetValue(gameObject.Id, out container))
                return;
            hostlessContainers.Remove(gameObject.Id);
            shownContainers.Add(container);
            container.WorldPositionFacet = (IWorldpositionFacet)facet;
            foreach (var vst in container.Texts)
                if (vst.Shown)
                    vst.Overlay.Show();
        }

        /// <summary>
        /// Reverses PositionFacetCreation. Clearing WorldPosition makes Update recompute position
        /// and size once a new position facet is attached. Dictionary.Add throws if the id is
        /// already hostless.
        /// </summary>
        private void PositionFacetDestruction(GameObject gameObject, IFacet facet)
        {
            ViewportSceneTextContainer testToBeDestroyed = null;
            foreach (var vstc in shownContainers)
                if (vstc.WorldPositionFacet == facet)
                    testToBeDestroyed = vstc;
            if (testToBeDestroyed == null)
                return;
            testToBeDestroyed.WorldPositionFacet = null;
            testToBeDestroyed.WorldPosition = null;
            foreach (var vst in testToBeDestroyed.Texts)
                if (vst.Shown)
                    vst.Overlay.Hide();
            hostlessContainers.Add(gameObject.Id, testToBeDestroyed);
            shownContainers.Remove(testToBeDestroyed);
        }
        #endregion

        /// <summary>
        /// Called once per frame. Queued facets are wrapped first, so containers created since the
        /// last frame are placed in this one.
        /// </summary>
        public void Advance(float time)
        {
            if (halfCreatedFacets.Count > 0)
            {
                foreach (var sceneTextContainer in halfCreatedFacets)
                    AddNewSceneTextContainer(sceneTextContainer);
                halfCreatedFacets.Clear();
            }
            Camera cam = viewport.Camera;

            {
                // Any change of camera orientation, position or vertical field of view invalidates
                // every projected screen position.
                bool positionReset = cam.Orientation != lastOrientation || cam.Position != lastPosition || cam.FOVy != lastFOVy;

                if (positionReset)
                    foreach (var vstc in shownContainers)
                        vstc.Position = null;

                // The coordinator starts empty each frame, and every shown container is passed to
                // it again in list order.
                screenLineCoordinator.Clear();
                float swidth = Data.Config.Float["graphic", "width", 1024];
                float sheight = Data.Config.Float["graphic", "height", 768];
                foreach (var vstc in shownContainers)
                {
                    // Update is evaluated first, so it runs for every container even when the
                    // camera moved. Position runs only when content changed or the camera moved;
                    // otherwise the cached screen positions from an earlier frame are coordinated
                    // again.
                    if (vstc.Update() || positionReset)
                        Position(vstc);
                    CoordinatePosition(vstc, screenLineCoordinator, swidth, sheight);
                }

                // The camera state is stored only after a reset, so the comparison is always
                // against the state used for the last full reposition.
                if (positionReset)
                {
                    lastFOVy = cam.FOVy.ValueRadians;
                    lastPosition = cam.Position;
                    lastOrientation = cam.Orientation;
                }
            }

        }

        /// <summary>
        /// Computes CachedPosition and EnsureCachedPosition, the relative top-left corners of the
        /// container's box for Size and EnsuredSize, with (0,0) at the top-left of the screen.
        /// Hosts without a bounding box are hidden and parked at FAR_FAR_AWAY.
        /// </summary>
        private void Position(ViewportSceneTextContainer vstc)
        {
            AxisAlignedBox bbox = vstc.WorldPositionFacet.WorldBoundingBox;
            if (bbox == null)
            {
                foreach (var container in vstc.Texts)
                    container.Overlay.Hide();
                vstc.CachedPosition = FAR_FAR_AWAY;
                vstc.EnsureCachedPosition = FAR_FAR_AWAY;
                return;
            }

            Vector3 pos = bbox.Center;
            // A center below -900000 cannot be placed as is. Only a clamped dialog container whose
            // host carries a NewInventoryFacet gets a substitute position, taken from the first
            // protagonist of the current group.
            if (pos.y < -900000)
            {
                if (vstc.SceneTextContainer.ClampToViewportDistance != null)
                    try
                    {
                        // Any exception during the protagonist lookup is logged, and the original
                        // position is kept, so the check at 207 hides the texts.
                        if (vstc.IsDialog && GameObject.Get(vstc.WorldPositionFacet.Id).GetFacet<NewInventoryFacet>() != null)
                        {
                            // The speech text for a protagonist is shown at that protagonist's position
                            var prot = GameObject.Get(Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Protagonists[0]);
                            bbox = prot.GetFacet<IWorldpositionFacet>().WorldBoundingBox;
                            pos = bbox.Center;
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Error when trying to find position of a protagonist");
                    }
            }

            // A non-positive dot product of the view direction and the vector to the point means
            // the point is not in front of the camera. Example: a camera at the origin looking
            // along (0,0,-1) and a point at (0,0,5) give -5, so the point counts as behind.
            bool behindCamera = viewport.Camera.Direction.DotProduct(pos - viewport.Camera.Position) <= 0;
            // && binds tighter than ||. Texts are hidden when they are behind the camera without a
            // clamp distance, or when the center is still below the threshold. Clamped texts
            // behind the camera stay on screen. Only EnsureCachedPosition is parked here;
            // CachedPosition keeps its previous value.
            if (behindCamera && vstc.SceneTextContainer.ClampToViewportDistance == null
                || pos.y < -900000)
            {
                foreach (var vst in vstc.Texts)
                    vst.Overlay.Hide();
                vstc.EnsureCachedPosition = FAR_FAR_AWAY;
                return;
            }
            // Averaging the four top corners gives the center of the box's top face. The block
            // below does the same for the bottom face.
            Vector3 targetLoc = Vector3.ZERO;
            targetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.FAR_LEFT_TOP);
            targetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.FAR_RIGHT_TOP);
            targetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.NEAR_LEFT_TOP);
            targetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.NEAR_RIGHT_TOP);
            targetLoc /= 4;

            Vector3 bottomTargetLoc = Vector3.ZERO;
            bottomTargetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.FAR_LEFT_BOTTOM);
            bottomTargetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.FAR_RIGHT_BOTTOM);
            bottomTargetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.NEAR_LEFT_BOTTOM);
            bottomTargetLoc += bbox.GetCorner(AxisAlignedBox.CornerEnum.NEAR_RIGHT_BOTTOM);
            bottomTargetLoc /= 4;

            // Only the first entry of the priority list is used; an empty list falls back to
            // ARROUND.
            SceneTextPositioning position =
                vstc.SceneTextContainer.SceneTextPositioningPriority.Length > 0 ?
                vstc.SceneTextContainer.SceneTextPositioningPriority[0] :
                SceneTextPositioning.ARROUND;

            Vector3 targetLocation;
            // Picks the world anchor between the top-face and bottom-face centers. Example: with
            // the top at y=2 and the bottom at y=0, OVERHEAD uses 2, NECK_DOWNWARDS uses 0.75·2 +
            // 0.25·0 = 1.5, and the default uses 1.
            switch (position)
            {
                case SceneTextPositioning.OVERHEAD:
                    targetLocation = targetLoc;
                    break;
                case SceneTextPositioning.NECK_DOWNWARDS:
                    targetLocation = 0.75f * targetLoc + 0.25f * bottomTargetLoc;
                    break;
                default:
                    targetLocation = 0.5f * targetLoc + 0.5f * bottomTargetLoc;
                    break;
            }

            Vector2 targetPosOnScreen = GetScreenspaceLabelPosition(targetLocation);

            // Turns the anchor into the box's top-left corner. OVERHEAD centers the box
            // horizontally with its bottom edge on the anchor, NECK_DOWNWARDS centers it with its
            // top edge on the anchor, and the default centers it on both axes. Example: size (0.2,
            // 0.1) at anchor (0.5, 0.3) under OVERHEAD gives (0.4, 0.2).
            switch (position)
            {
                case SceneTextPositioning.OVERHEAD:
                    targetPosOnScreen.x -= vstc.Size.x / 2;
                    targetPosOnScreen.y -= vstc.Size.y;
                    break;
                case SceneTextPositioning.NECK_DOWNWARDS:
                    targetPosOnScreen.x -= vstc.Size.x / 2;
                    break;
                default:
                    targetPosOnScreen -= vstc.Size / 2;
                    break;
            }

            // Behind the camera the projected point is not used as a location, only to pick a
            // side. x becomes 1-w or 0 and is then clamped to [0.2, 0.8]; y is clamped to [0.5,
            // 0.8]. Example: w=0.2 and x=0.7 give 0.8; h=0.1 and y=0.1 give 0 and then 0.5.
            if (behindCamera)
            {
                // First, bring it into the visible range that is not too close to the controls 
                targetPosOnScreen.x = Math.Max(0.2f, Math.Min(0.8f, targetPosOnScreen.x > 0.5f - vstc.Size.x / 2 ? 1 - vstc.Size.x : 0));
                targetPosOnScreen.y = Math.Max(0.5f, Math.Min(0.8f, targetPosOnScreen.y > 0.5f - vstc.Size.y / 2 ? 1 - vstc.Size.y : 0));

                // secondly, make sure that it is really visible, even if positioning is suboptimal
                if (targetPosOnScreen.x + vstc.Size.x > 1)
                    targetPosOnScreen.x = 1 - vstc.Size.x;
                if (targetPosOnScreen.y + vstc.Size.y > 1)
                    targetPosOnScreen.y = 1 - vstc.Size.y;
            }

            // Keeps the whole box at least clampDistance from every screen edge. Example: clamp
            // 0.05 and width 0.2 allow x in [0.05, 0.75]. If the box is wider than 1-2·clamp, the
            // upper bound is applied last and wins.
            if (vstc.SceneTextContainer.ClampToViewportDistance != null)
            {
                float clampDistance = vstc.SceneTextContainer.ClampToViewportDistance.Value;
                if (targetPosOnScreen.x < clampDistance)
                    targetPosOnScreen.x = clampDistance;
                if (targetPosOnScreen.y < clampDistance)
                    targetPosOnScreen.y = clampDistance;
                if (targetPosOnScreen.x > 1 - clampDistance - vstc.Size.x)
                    targetPosOnScreen.x = 1 - clampDistance - vstc.Size.x;
                if (targetPosOnScreen.y > 1 - clampDistance - vstc.Size.y)
                    targetPosOnScreen.y = 1 - clampDistance - vstc.Size.y;
            }

            {
                // A non-zero EnsuredSize repeats the anchoring, behind-camera and clamp steps with
                // the ensured box. The steps start from targetPosOnScreen after its Size-based
                // adjustments, so the ensured offsets apply on top of them.
                if (vstc.EnsuredSize != Vector2.ZERO)
                {
                    Vector2 ensureTargetPosOnScreen = targetPosOnScreen;
                    switch (vstc.SceneTextContainer.SceneTextPositioningPriority.Length > 0 ?
                        vstc.SceneTextContainer.SceneTextPositioningPriority[0] :
                        SceneTextPositioning.ARROUND)
                    {
                        case SceneTextPositioning.OVERHEAD:
                            ensureTargetPosOnScreen.x -= vstc.EnsuredSize.x / 2;
                            ensureTargetPosOnScreen.y -= vstc.EnsuredSize.y;
                            break;
                        case SceneTextPositioning.NECK_DOWNWARDS:
                            ensureTargetPosOnScreen.x -= vstc.EnsuredSize.x / 2;
                            break;
                        default:
                            ensureTargetPosOnScreen -= vstc.EnsuredSize / 2;
                            break;
                    }

                    if (behindCamera)
                    {
                        ensureTargetPosOnScreen.x = Math.Max(0.2f, Math.Min(0.8f, ensureTargetPosOnScreen.x > 0.5f - vstc.EnsuredSize.x / 2 ? 1 - vstc.EnsuredSize.x : 0));
                        ensureTargetPosOnScreen.y = Math.Max(0.5f, Math.Min(0.8f, ensureTargetPosOnScreen.y > 0.5f - vstc.EnsuredSize.y / 2 ? 1 - vstc.EnsuredSize.y : 0));

                        // secondly, make sure that it is really visible, even if positioning is suboptimal
                        if (ensureTargetPosOnScreen.x + vstc.EnsuredSize.x > 1)
                            ensureTargetPosOnScreen.x = 1 - vstc.EnsuredSize.x;
                        if (ensureTargetPosOnScreen.y + vstc.EnsuredSize.y > 1)
                            ensureTargetPosOnScreen.y = 1 - vstc.EnsuredSize.y;
                    }

                    if (vstc.SceneTextContainer.ClampToViewportDistance != null)
                    {
                        float clampDistance = vstc.SceneTextContainer.ClampToViewportDistance.Value;
                        if (ensureTargetPosOnScreen.x < clampDistance)
                            ensureTargetPosOnScreen.x = clampDistance;
                        if (ensureTargetPosOnScreen.y < clampDistance)
                            ensureTargetPosOnScreen.y = clampDistance;
                        if (ensureTargetPosOnScreen.x > 1 - clampDistance - vstc.EnsuredSize.x)
                            ensureTargetPosOnScreen.x = 1 - clampDistance - vstc.EnsuredSize.x;
                        if (ensureTargetPosOnScreen.y > 1 - clampDistance - vstc.EnsuredSize.y)
                            ensureTargetPosOnScreen.y = 1 - clampDistance - vstc.EnsuredSize.y;
                    }

                    vstc.EnsureCachedPosition = ensureTargetPosOnScreen;
                }
                else
                    vstc.EnsureCachedPosition = targetPosOnScreen;

                vstc.CachedPosition = targetPosOnScreen;
            }
        }

        /// <summary>
        /// Hands the union of the Size box and the EnsuredSize box to the coordinator in pixels.
        /// The returned pixel position is then used to stack each text of the container downward.
        /// </summary>
        private void CoordinatePosition(ViewportSceneTextContainer vstc, ScreenLineCoordinator screenLineCoordinator, float swidth, float sheight)
        {
            // Example for a non-dialog container at 1024 px width: cached x 0.4, ensured x 0.35
            // and widths 0.2 and 0.3 give (0.35 + 0.1)·1024 = 460 after truncation. maxWidth is
            // then 460 + (int)(0.3·1024) = 767. Dialog containers skip the half-width shift.
            int minWidth = (int)((Math.Min(vstc.CachedPosition.x, vstc.EnsureCachedPosition.x) + (vstc.IsDialog ? 0 : Math.Min(vstc.Size.x, vstc.EnsuredSize.x) / 2)) * swidth);
            int maxWidth = minWidth + (int)(Math.Max(vstc.Size.x, vstc.EnsuredSize.x) * swidth);

            // Requires the container to hold at least one scene text; the List indexer throws on
            // an empty list.
            string vstcText = vstc.SceneTextContainer.SceneTexts[0].Text;
            bool debug = false;
            if (debug) { Console.Write(vstcText + ": " + minWidth + "-" + maxWidth + "; "); }

            Vector2 targetPosOnScreen = screenLineCoordinator.Coordinate(
                minWidth,
                (int)(Math.Min(vstc.CachedPosition.y, vstc.EnsureCachedPosition.y) * sheight),
                maxWidth,
                (int)(Math.Max(vstc.Size.y, vstc.EnsuredSize.y) * sheight),
                debug);

            if (debug) Console.WriteLine();

            // Centers the Size box inside a larger ensured box. Example: ensured width 0.3 and
            // size width 0.2 shift x by 0.05, which is 51.2 px at 1024.
            float xCorrection = Math.Max(0, (vstc.EnsuredSize.x - vstc.Size.x) / 2);
            float yCorrection = Math.Max(0, (vstc.EnsuredSize.y - vstc.Size.y) / 2);

            foreach (var vst in vstc.Texts)
            {
                // Floor snaps the corner to whole pixels before converting back to relative
                // coordinates.
                float relX = (float)Math.Floor(targetPosOnScreen.x + xCorrection * swidth) / swidth;
                float relY = (float)Math.Floor(targetPosOnScreen.y + yCorrection * sheight) / sheight;

                vst.Overlay.SetPosition(relX, relY);
                if (vst.Shown)
                    vst.Overlay.Show();

                // Each text moves the next one down by its own height in pixels, so texts stack in
                // list order.
                targetPosOnScreen.y = targetPosOnScreen.y + vst.Size.y * sheight;

            }

        }

        /// <summary>
        /// View then projection maps the point to normalized device coordinates in [-1,1]. These
        /// are mapped to overlay space, where y grows downward: NDC (0,0) becomes (0.5,0.5) and NDC
        /// (1,1) becomes (1,0), the top-right corner.
        /// </summary>
        private Vector2 GetScreenspaceLabelPosition(Vector3 worldspacePosition)
        {
            Camera cam = viewport.Camera;

            Vector3 screenspacePosition = cam.ProjectionMatrix * (cam.ViewMatrix * worldspacePosition);

            return new Vector2(screenspacePosition.x * 0.5f + 0.5f, 1 - (screenspacePosition.y * 0.5f + 0.5f));

        }

        /// <summary>
        /// Creates an empty TextAreaOverlayElement in relative metrics and adds it to the panel.
        /// </summary>
        private TextAreaOverlayElement CreateOverlay(string id)
        {
            // The name includes the manager's instanceId and the caller's id, so equal ids in
            // different managers do not collide.
            TextAreaOverlayElement textArea =
                (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", "VOM/Ov/" + instanceId + '/' + id);
            textArea.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            // Both sizes are pixel values divided by the configured height, because the element
            // uses relative metrics. Example: 30/768 ≈ 0.039 character height and 18/768 ≈ 0.023
            // space width.
            textArea.SpaceWidth = SPACE_WIDTH_ABSOLUTE / Data.Config.Float["graphic", "height", 768];
            textArea.CharHeight = CHAR_HEIGHT_ABSOLUTE / Data.Config.Float["graphic", "height", 768];
            textArea.ColourBottom = new ColourValue(1, 1, 1, 0.6f);
            textArea.ColourTop = new ColourValue(1, 1, 1, 0.6f);
            textArea.SetAlignment(TextAreaOverlayElement.Alignment.Left);
            textArea.FontName = FONTNAME;
            panel.AddChild(textArea);
            return textArea;
        }

        /// <summary>
        /// Distributes the string 'text' into lines. Sets the widths and returns them in maps to the lines. Can be used to ensure a 
        /// text will fit into a fixed amount of space. To better control relative text sizes, explicitely take control on the '-
        /// symbol (carriage return), which will be stronlgy respected.
        /// </summary>

        public static void DistributeText(string text, string fontname, float charHeight, out List<string> lines, out List<float> widths, int maxLineCount)
        {
            // Uses 0.5, half the screen width, as the default line width limit.
            DistributeText(text, fontname, charHeight, out lines, out widths, maxLineCount, 0.5f);
        }
        /// <summary>
        /// Words are cut before each space, CR or LF, so every word after the first carries its
        /// separator. Words are appended until a word would push the line past maxRelLineWidth or
        /// starts with CR/LF, and then a new line begins. The result has at most maxLineCount
        /// lines, the last ending in " [...]" when text was cut off. Empty text yields empty lists;
        /// null text throws on Length.
        /// </summary>
        public static void DistributeText(string text, string fontname, float charHeight, out List<string> lines, out List<float> widths, int maxLineCount, float maxRelLineWidth)
        {
            lines = new List<string>();
            widths = new List<float>();
            if (text.Length == 0)
                return;
            float curWidth = 0;
            FontPtr f = (FontPtr)FontManager.Singleton.GetByName(fontname);
            int begin = 0;
            int end;
            StringBuilder curstring = new StringBuilder();
            while (true)
            {
                // The search starts at begin+1, so the separator that opens the current word is
                // not found again, and a leading separator in the text never splits the first
                // word.
                end = text.IndexOfAny(new char[] { ' ', '\r', '\n' }, begin + 1);

                if (end == -1)
                    end = text.Length;
                string curWord = text.Substring(begin, end - begin);
                float wordWidth = GetWordWidth(curWord, f, charHeight);

                if (curWidth + wordWidth > maxRelLineWidth || (text[begin] == '\r' || text[begin] == '\n'))
                {
                    // When this break would start line maxLineCount, the marker is appended to the
                    // current line and the loop stops. The final Add after the loop makes exactly
                    // maxLineCount lines.
                    if (lines.Count + 1 >= maxLineCount)
                    {
                        // Only break the text with [...] if actually text has been lost. One word more or less -
                        // so what if errors in word width computation are finally compensated when inserting the break [...]?
                        curstring.Append(" [...]");
                        curWidth += GetWordWidth(" [...]", f, charHeight);
                        break;
                    }
                    lines.Add(curstring.ToString());
                    widths.Add(curWidth);
                    curstring = new StringBuilder();
                    curWidth = 0;
                    // An empty trim array strips leading whitespace, including CR/LF. The width of
                    // the stripped prefix is subtracted, so a wrapped line does not start with its
                    // separator.
                    string curWord2 = curWord.TrimStart(new char[0]);
                    wordWidth -= GetWordWidth(curWord.Substring(0, curWord.Length - curWord2.Length), f, charHeight);
                    curWord = curWord2;
                }

                // For a CRLF pair, end moves onto the LF. The CR is dropped from the current word,
                // and the next word starts with the LF, which forces a line break.
                if (end + 1 < text.Length && text[end] == '\r' && text[end + 1] == '\n')
                    ++end;

                curstring.Append(curWord);
                curWidth += wordWidth;
                if (end == text.Length)
                    break;
                begin = end;
            }
            lines.Add(curstring.ToString());
            widths.Add(curWidth);
        }

        /// <summary>
        /// Computes the width of the text when rendered with Font font with charHeight charHeight in MOGRE Screen-space [0;1]x[0;1]
        /// In the computation also the ' ' character is considered, if at the beginning (corrding to loss of linewidth)
        /// of the end (corresponding an IndexOutOfBounce-exception) of the word
        /// </summary>
        public static float GetWordWidth(string word, Font font, float charHeight)
        {
            // Widths are scaled by the configured aspect ratio, so the result is a fraction of
            // screen width.
            float maxscreenheight = Data.Config.Float["graphic", "height", 768];
            float maxscreenwidth = Data.Config.Float["graphic", "width", 1024];

            if (word == null)
                return 0; // should actually not happen, but whatever.

            float wordWidth = 0;
            foreach (var camChar in word)
            {
                // Each character adds its glyph aspect ratio, or 0.41 for a space, times
                // charHeight·0.5·1.6, divided by width/height. Example: ratio 0.5, charHeight
                // 30/768 and 1024x768 give 0.5·0.039·0.8/1.333 ≈ 0.0117.
                wordWidth += ((camChar == ' ' ? 0.41f : font.GetGlyphAspectRatio(camChar)) * charHeight * (1 / 2f) * 1.6f) / (maxscreenwidth / maxscreenheight);
            }
            return wordWidth;
        }
        #region IDisposable Members

        /// <summary>
        /// Unsubscribes from all four facet events, disposes the wrappers in both maps and detaches
        /// the panel if its native object still exists. Any exception is logged and not rethrown.
        /// Queued facets in halfCreatedFacets have no overlays yet.
        /// </summary>
        public unsafe void Dispose()
        {
            try
            {
                Console.WriteLine("Start disposing VOM");
                Console.Out.Flush();
                GameObject.UnregisterFacetCreationEvent(typeof(SceneTextContainer), new GameObject.FacetListener(TextFacetCreation));
                GameObject.UnregisterFacetCreationEvent(typeof(IWorldpositionFacet), new GameObject.FacetListener(PositionFacetCreation));
                GameObject.UnregisterFacetDestructionEvent(typeof(SceneTextContainer), new GameObject.FacetListener(TextFacetDestruction));
                GameObject.UnregisterFacetDestructionEvent(typeof(IWorldpositionFacet), new GameObject.FacetListener(PositionFacetDestruction));

                foreach (var c in shownContainers)
                    c.Dispose();
                shownContainers.Clear();
                foreach (var c in hostlessContainers.Values)
                    c.Dispose();
                hostlessContainers.Clear();
                // The NativePtr check skips a panel whose native element is already gone; the
                // pointer comparison is why the method is unsafe.
                if (panel != null && panel.NativePtr != null)
                {
                    OverlayFacet.RemoveFromParentOverlay(panel);
                    panel = null;
                }

                Console.WriteLine("End disposing VOM");
                Console.Out.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during ViewportOverlayManager.Dispose: " + e.ToString());
            }
        }

        #endregion

        #region Picking
        /// <summary>
        /// Returns true or false whether the given coordinates hit the shown text of the given facet or not.
        /// </summary>
        internal bool Pick(SceneTextFacet facet, float relX, float relY, out float distance)
        {
            // Only containers with a stored WorldPosition are searched, and the first visible hit
            // is returned.
            foreach (var c in shownContainers)
                if (c.WorldPosition != null)
                    foreach (ViewportSceneText vst in c.Texts)
                        if (vst.Facet == facet)
                        {
                            var t = vst.Overlay;
                            if (t.IsVisible)
                                if (relY >= t.Top && relY < t.Top + vst.Size.y &&
                                    relX >= t.Left && relX < t.Left + vst.Size.x)
                                {
                                    // Negating ZOrder makes elements with a higher z-order report
                                    // a smaller distance.
                                    distance = -t.ZOrder;
                                    return true;
                                }
                        }

            distance = float.MaxValue;
            return false;
        }
        #endregion

        #region internal classes
        /// <summary>
        /// Pairs one SceneTextContainer with one ViewportSceneText per scene text, and caches its
        /// world position, combined sizes and projected screen corners between frames.
        /// </summary>
        private class ViewportSceneTextContainer : IDisposable
        {
            private ViewportOverlayManager vom;

            public SceneTextContainer SceneTextContainer;
            public List<ViewportSceneText> Texts;
            /// <summary>
            /// The clamp distance seen at the last full Update; a change forces sizes and positions
            /// to be recomputed.
            /// </summary>
            private float? clampDistance;

            public IWorldpositionFacet WorldPositionFacet;
            public Vector3? WorldPosition;
            public Vector2? Position;
            public Vector2 EnsureCachedPosition;
            public Vector2 CachedPosition;
            public Vector2 EnsuredSize;
            public Vector2 Size;

            /// <summary>
            /// Set once the texts have been hidden because the host is invisible or its position
            /// cannot be read, so later hidden frames return at once.
            /// </summary>
            private bool hackHidden;

            public ViewportSceneTextContainer(ViewportOverlayManager vom, SceneTextContainer sceneTextContainer)
            {
                this.vom = vom;
                SceneTextContainer = sceneTextContainer;
                Texts = new List<ViewportSceneText>();

                // WorldPositionFacet is null when the host has none, which files the wrapper as
                // hostless.
                WorldPositionFacet = GameObject.Get(sceneTextContainer.HostId).GetFacet<IWorldpositionFacet>();
                WorldPosition = null;
            }
            /// <summary>
            /// Updates the content of the texts in the TextContainer. When this happens, a new position also has to be computed. 
            /// Returns true is a recomputation of both position and size is nessesary, 
            /// false if the widths and heights have not changed while the position is still the same.
            /// </summary>
            public bool Update()
            {
                // Hostless containers never report a change.
                if (WorldPositionFacet == null)
                    return false;

                bool needToHide = !WorldPositionFacet.Visible;

                try
                {
                    // See if the world position is ok
                    if (!needToHide)
                    {
                        // Reading Position only probes whether the position facet still works; a
                        // thrown exception hides the texts.
                        Vector3 worldPosDummy = WorldPositionFacet.Position;
                    }
                }
                catch (Exception e)
                {
                    needToHide = true;
                    Console.WriteLine("VOM.Update-HACK: " + e.ToString());
                }

                // Clearing Text makes the next UpdateText rebuild the caption once the host is
                // visible again. Returning false avoids repositioning unless the camera moved.
                if (needToHide)
                {
                    if (hackHidden)
                        return false;
                    foreach (var vst in Texts)
                    {
                        vst.Text = string.Empty;
                        vst.Shown = false;
                        vst.Overlay.Hide();
                    }
                    hackHidden = true;
                    return false;
                }

                if (!WorldPositionFacet.Visible)
                {
                    if (hackHidden)
                        return false;
                    foreach (var vst in Texts)
                    {
                        vst.Text = string.Empty;
                        vst.Overlay.Hide();
                    }
                    hackHidden = true;
                    return true;
                }

                hackHidden = false;
                // A position is recomputed when none is stored yet or when the host has moved
                // since the last full Update.
                bool recomputePosition = WorldPosition == null || WorldPosition != WorldPositionFacet.Position;

                bool recomputeSize = false;
                // UpdateText is evaluated before the ternary, so every text is refreshed even
                // after one has already reported a change.
                foreach (var vst in Texts)
                    recomputeSize = vst.UpdateText() ? true : recomputeSize;



                // Returns early only when nothing moved, no text changed, no scene text was added
                // and the clamp distance is unchanged.
                if (!recomputePosition && !recomputeSize && Texts.Count == this.SceneTextContainer.SceneTexts.Count
                    && clampDistance == SceneTextContainer.ClampToViewportDistance)
                    return false;

                clampDistance = SceneTextContainer.ClampToViewportDistance;

                // New wrappers are created only for scene texts beyond the current count; each new
                // wrapper measures itself in its constructor.
                for (int i = Texts.Count; i < SceneTextContainer.SceneTexts.Count; i++)
                {
                    Texts.Add(new ViewportSceneText(vom, SceneTextContainer.SceneTexts[i], SceneTextContainer.Bullet));
                }

                WorldPosition = WorldPositionFacet.Position;

                // The combined Size is the widest text by the summed heights. Example: (0.2, 0.04)
                // and (0.3, 0.08) give (0.3, 0.12).
                float maxWidth = 0;
                float totalHeight = 0;
                foreach (var vst in Texts)
                {
                    maxWidth = Math.Max(maxWidth, vst.Size.x);
                    totalHeight += vst.Size.y;
                }
                Size = new Vector2(maxWidth, totalHeight);

                // EnsuredSize is combined the same way from each text's EnsureSize; it stays zero
                // when no text has ensured text.
                maxWidth = 0;
                totalHeight = 0;
                foreach (var vst in Texts)
                {
                    maxWidth = Math.Max(maxWidth, vst.EnsureSize.x);
                    totalHeight += vst.EnsureSize.y;
                }
                EnsuredSize = new Vector2(maxWidth, totalHeight);


                return true;
            }

            public bool IsDialog { get { return SceneTextContainer.IsDialog; } }

            #region IDisposable Members

            public void Dispose()
            {
                foreach (var vst in Texts)
                    vst.Dispose();
                Texts.Clear();
            }

            #endregion

        }

        /// <summary>
        /// Represents a line of text displayed in the viewport 
        /// </summary>
        private class ViewportSceneText : IDisposable
        {
            /// <summary>
            /// Computed once from the first-line bullet and shared by all instances; both bullet
            /// prefixes are measured with this width.
            /// </summary>
            static private float? BULLETWIDTH = null;

            private const string BULLET_FIRSTLINE = "> ";
            private const string BULLET_FOLLOWUP = "µ ";
            private ViewportOverlayManager vom;

            public SceneTextFacet Facet;
            private TextAreaOverlayElement _Overlay;
            public string Text;
            public string EnsureText;
            public bool Shown;
            private bool bullet;

            public Vector2 Size = Vector2.ZERO;
            public Vector2 EnsureSize = Vector2.ZERO;
            public Vector2 Position = Vector2.ZERO;

            public ViewportSceneText(ViewportOverlayManager vom, SceneTextFacet facet, bool bullet)
            {
                if (BULLETWIDTH == null)
                    BULLETWIDTH = ViewportOverlayManager.GetWordWidth(BULLET_FIRSTLINE,
                        (FontPtr)FontManager.Singleton.GetByName(FONTNAME), CHAR_HEIGHT_ABSOLUTE / Data.Config.Float["graphic", "height", 768]);

                this.vom = vom;
                this.Facet = facet;
                this.bullet = bullet;
                // Each text gets its own text area, named after the facet id, under the manager's
                // panel.
                _Overlay = vom.CreateOverlay(facet.Id);
                _Overlay.Colour = facet.Colour;
                UpdateText();
            }
            public TextAreaOverlayElement Overlay { get { return _Overlay; } }

            /// <summary>
            /// Checks whether the text of the SceneText given changed. If so, it updates it and sets the dimencions of the
            /// overlay to show as much of the text as possible. Either sets the overlay to visible or invisible, depending
            /// on whether text is displayed or not.
            /// </summary>
            public bool UpdateText()
            {
                // The colour is refreshed on every call, even when the text itself is unchanged.
                _Overlay.Colour = Facet.Colour;
                // Work is skipped only when both stored strings equal the facet's current Text.
                // Any other state rebuilds the caption and returns true.
                if (Text == Facet.Text && EnsureText == Facet.Text)
                    return false;

                Text = Facet.Text;
                EnsureText = Facet.EnsureText;

                // Text that is empty or whitespace only keeps the overlay hidden, and
                // CoordinatePosition does not show it.
                Shown = (Facet.Text.Trim().Length > 0);
                if (Shown)
                    _Overlay.Show();
                else
                    _Overlay.Hide();

                List<string> lines;
                List<float> widths;

                // Wraps to at most 20 lines at the default width limit of 0.5.
                ViewportOverlayManager.DistributeText(Text, _Overlay.FontName, _Overlay.CharHeight, out lines, out widths, 20);

                StringBuilder newString = new StringBuilder();
                Size = Vector2.ZERO;
                // Each line gets a bullet prefix if enabled and a CRLF ending. Height grows by one
                // CharHeight per line; width is the widest line plus the bullet width. Example:
                // three lines at 0.039 give a height of 0.117.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (bullet)
                        newString.Append(i == 0 ? BULLET_FIRSTLINE : BULLET_FOLLOWUP);
                    newString.Append(lines[i]);
                    newString.Append("\r\n");
                    Size.y += _Overlay.CharHeight;
                    Size.x = Math.Max(Size.x, widths[i] + (bullet ? BULLETWIDTH.Value : 0));
                }
                _Overlay.Caption = newString.ToString();
                // The overlay receives the measured size, while the Size kept for layout and
                // picking has its width divided by 0.8. Example: 0.4 becomes 0.5.
                _Overlay.SetDimensions(Size.x, Size.y);
                Size.x /= 0.8f;

                // The ensured text is measured the same way, but its caption is never shown; it
                // only reserves layout space. A null EnsureText leaves the size at zero.
                EnsureSize = Vector2.ZERO;
                if (EnsureText != null)
                {
                    ViewportOverlayManager.DistributeText(EnsureText, _Overlay.FontName, _Overlay.CharHeight, out lines, out widths, 20);
                    newString = new StringBuilder();
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (bullet)
                            newString.Append(i == 0 ? BULLET_FIRSTLINE : BULLET_FOLLOWUP);
                        newString.Append(lines[i]);
                        newString.Append("\r\n");
                        EnsureSize.y += _Overlay.CharHeight;
                        EnsureSize.x = Math.Max(EnsureSize.x, widths[i] + (bullet ? BULLETWIDTH.Value : 0));
                    }
                    EnsureSize.x /= 0.8f;
                }
                return true;
            }

            #region IDisposable Members

            /// <summary>
            /// Detaches the element from its parent if both native objects are still alive, then
            /// destroys it. Nulling _Overlay makes repeated calls do nothing.
            /// </summary>
            public unsafe void Dispose()
            {
                if (_Overlay != null && _Overlay.NativePtr != null)
                {
                    if (_Overlay.Parent != null && _Overlay.Parent.NativePtr != null)
                        _Overlay.Parent.RemoveChild(_Overlay.Name);
                    OverlayManager.Singleton.DestroyOverlayElement(_Overlay);
                    _Overlay = null;
                }
            }

            #endregion
        }
        #endregion
    }
}
