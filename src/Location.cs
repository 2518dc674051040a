/*
 * Loads one game level and keeps the state that belongs to it: the resource group, scene manager,
 * pathfinder, picker, Python scripts, interactions, camera shots and a static-geometry "level"
 * built from scene.cfg. Loaded locations are cached by lowercased name in a static dictionary, and
 * one of them at a time is the active location, which receives the forwarded mouse, key, update
 * and pick calls through its mode selector. Setting Context switches the single scene light, fog
 * and shadow colour to an entry of a shared, lazily built table of lighting contexts. It then
 * pushes modulation, depth-of-field and bloom constants into every material's fragment programs.
 * Camera shots are read from and written to a text format, and a save game is a BinaryFormatter
 * stream whose fixed field order SaveLocationState and LoadLocationState must both follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;
using Ceville.GameObjects;
using Ceville.Sound;
using Mogre;
using System.Runtime.InteropServices;

namespace Ceville {
    public class Location : IDisposable {
        /// <summary>
        /// Separates the camera nodes of one shot in camera_shots.txt; ParseCameraNodes splits on
        /// it and SerializeCameraShot writes its first character, so both directions stay in step.
        /// </summary>
        public static readonly char[] SPLIT_CHARS_NODE = new char[] { ',' };
        /// <summary>
        /// Separates the numeric fields inside one camera node; ParseNode splits on it and
        /// SerializeCameraNode writes its first character between fields.
        /// </summary>
        public static readonly char[] SPLIT_CHARS_PARAMETER = new char[] { '|' };
        /// <summary>
        /// Visibility flags given both to each level mesh entity before it is baked and to each
        /// region of the built static geometry, so the level always carries this one mask value.
        /// </summary>
        public static uint SG_VISIBILITY_MASK = 256u;
        
        #region static fields
        /// <summary>
        /// The one location that input and per-frame updates are routed to; Activate sets it and
        /// Deactivate clears it only if it still points at the deactivated instance.
        /// </summary>
        private static Location activeLocation = null;
        /// <summary>
        /// Assigned at the start of the constructor, before any script runs, and again in Activate,
        /// so during loading this already refers to the instance being built even though Load has
        /// not cached it yet.
        /// </summary>
        public static Location CurrentlyLoadingLocation = null;
        #endregion

        #region fields
        public string Name { get { return name; } }
        /// <summary>
        /// Up to three characters the name is returned as is; "a1_town" maps to "a1"; any other
        /// name gives its first two characters plus the fourth, skipping the third. Example:
        /// "a2_oasis" gives "a2" plus 'o', that is "a2o".
        /// </summary>
        public string ShortName {
            get {
                // The guard keeps name[3] below from running on names shorter than four
                // characters.
                if (name.Length <= 3) return name;
                if (name == "a1_town") return "a1";
                else return name.Substring(0, 2) + name[3];
            }
        }

        /// <summary>
        /// Write-once: the setter throws once groups exist. The constructor creates them only when
        /// asked, which leaves this null so LoadLocationState can assign the deserialized groups.
        /// </summary>
        public ProtagonistGroups ProtagonistGroups {
            get { return protagonistGroups; }
            set {
                if (protagonistGroups != null)
                    throw new Exception("Can only set Protagonist group on deserialization");
                protagonistGroups = value;
            }
        }

        public static Location ActiveLocation { get { return activeLocation; } }


        /// <summary>
        /// Maps a shot name to its ordered camera nodes; ResetCameraShots refills it from
        /// camera_shots.txt and SaveCameraShots writes it back in the same format.
        /// </summary>
        internal Dictionary<string, List<CameraSpline.CameraNode>> CameraShots = new Dictionary<string, List<CameraSpline.CameraNode>>();

        private SceneManager sceneManager;
        private Picker picker;
        private ModeSelector modeSelector;
        /// <summary>
        /// Persistent locations are passed over by UnloadUnusedLocations, even when it is asked to
        /// unload all.
        /// </summary>
        private bool persistant;
        private string name;
        public Ceville.Pathfinding.Pathfinder Pathfinder;
        public CameraInterpolation RailCam;

        /// <summary>
        /// Key into mLightContexts for the current lighting; SetComp looks its wrapper up, so a
        /// context must be set before SetComp is called.
        /// </summary>
        private string currentContext;
        /// <summary>
        /// Static and built on the first Context change of any location, so all locations share the
        /// same wrapper objects, and edits made by SetComp stay in them for later context switches.
        /// </summary>
        private static Dictionary<string, LightContextWrapper> mLightContexts;
        /// <summary>
        /// These start as NaN because NaN compares unequal to every float, so the first
        /// SetLightModulationFactors call always counts each value as changed and walks the
        /// materials.
        /// </summary>
        private float oldLightmapModulationFactor = float.NaN;
        private float oldVertexLightModulationFactor = float.NaN;
        private float oldDOFInfluence = float.NaN;
        private float oldDOFNearDistance = float.NaN;
        private float oldBloomFactor = float.NaN;
        
        private ProtagonistGroups protagonistGroups;
        public InteractionManager interactionManager;
        public BackgroundInteractions BackgroundInteractions;

        /// <summary>
        /// Cache of constructed locations keyed by lowercased name; Load reads and fills it, Unload
        /// disposes and removes entries.
        /// </summary>
        private static Dictionary<string, Location> loadedLocations = new Dictionary<string, Location>();
        #endregion

        /// <summary>
        /// Builds a location in a fixed order: mark as loading, clear game objects, load the
        /// resource group, then (for ordinary names only) scene manager, pathfinder, optional
        /// groups, camera shots, picker, Python start-up, fade overlay, status, optional particles,
        /// rail camera, shared dialogue, location script, location dialogue, interactions and
        /// finally static geometry.
        /// </summary>
        private Location(string locationName, bool persistant, bool createProtagonistgroup, bool loadParticles, IronPython.Runtime.PythonDictionary status) {
            // Set before anything below runs, so constructors and scripts called during loading
            // can find this instance through the static field.
            CurrentlyLoadingLocation = this;
            // The four names "menu", "shared", "test" and "menu_scene" keep the existing game
            // objects; every other name clears them before its own objects are created.
            if (!locationName.Equals("menu") && !locationName.Equals("shared") && !locationName.Equals("test") && !locationName.Equals("menu_scene"))
                GameObject.Clear();
            
            this.persistant = persistant;
            name = locationName;

            // "shared" and "menu_scene" report loading shared resources; every other name,
            // including "menu" and "test", reports loading location resources.
            MainClass.SetLoadingState(locationName == "shared" || locationName == "menu_scene" ?
                LoadingInfo.State.LoadSharedResources : LoadingInfo.State.LoadLocationResources);

            // The Ogre resource group carries the same name as the location, which is also the
            // folder used by the Path.Combine calls below.
            Ogre.Instance.LoadResourceGroup(locationName);
            // For these four names loading ends here, so sceneManager, picker, Pathfinder, RailCam
            // and the interaction objects stay null; members that use them need a location that
            // got past this point.
            if (locationName.Equals("menu") || locationName.Equals("shared") || locationName.Equals("test") || locationName.Equals("menu_scene"))
                return;

            // The scene manager has to exist before the picker and the static geometry below, both
            // of which are built on it.
            CreateSceneManager();

            // The pathfinder is given the location name and "navigation.ini"; LoadLocationState
            // later restores its Context and CurrentContextConfiguration.
            Pathfinder = new Ceville.Pathfinding.Pathfinder(locationName, "navigation.ini");

            // When false, protagonistGroups stays null so the write-once ProtagonistGroups setter
            // can accept deserialized groups afterwards.
            if (createProtagonistgroup) protagonistGroups = new ProtagonistGroups();

            // fill cameraShots
            ResetCameraShots();
            
            // ResetCameraShots above rethrows any read error, so a location without a readable
            // camera_shots.txt never reaches this point.
            picker = new Picker(Ogre.Instance.RenderSystem, sceneManager);
            
            Mogre.LogManager.Singleton.LogMessage("Initialize Python");
            // init and postinit run before every Python.Instance.Load call below, so all scripts
            // of this location load into an initialized interpreter.
            Python.Instance.init();
            Python.Instance.postinit();
            try {
                // A missing overlay or other failure only prints a message; loading continues
                // without the black overlay being shown.
                Mogre.Overlay o = Mogre.OverlayManager.Singleton.GetByName("Ceville/GUI/black");
                o.Show();
            }
            catch (Exception) {
                Console.WriteLine("Error when showing the fade-to-black");
            }

            // The status dictionary becomes the script variable "status" before any location
            // script is loaded; when null, no variable is set here.
            if (status != null)
                Python.Instance.Set("status", status);

            // LoadLocationState passes false, so restored save games skip particles.py at this
            // point.
            if (loadParticles)
                LoadParticles();

            Mogre.LogManager.Singleton.LogMessage("Load rail cam");
            // rail_camera.py is loaded before CameraInterpolation is created with this location.
            Python.Instance.Load(Path.Combine(locationName, "rail_camera.py"));
            RailCam = new CameraInterpolation(this);

            Mogre.LogManager.Singleton.LogMessage("Load shared dialog & scripts");
            // Shared dialogue scripts are loaded in the order Ogre.Sorted gives for the "*.som"
            // matches, before the location's own script.
            foreach (string file in Ogre.Sorted(Directory.GetFiles(
                Path.Combine("shared", "dialogue"), "*.som"))) {
                if (file.EndsWith(".add.som", StringComparison.OrdinalIgnoreCase)) continue;   // yes, the file extension for additional compile info is .add.som
                if (Path.GetExtension(file) == ".xml") continue;
                // Files whose name starts with a dot are skipped, so hidden files in the folder
                // are not run.
                if (Path.GetFileName(file).StartsWith(".")) continue;
                Python.Instance.Load(file);
            }

            Mogre.LogManager.Singleton.LogMessage("Load location script");
            // Order of loading is shared dialogue, then this script.py, then this location's own
            // dialogue folder.
            Python.Instance.Load(Path.Combine(locationName, "script.py"));

            Mogre.LogManager.Singleton.LogMessage("Load location's dialog & scripts");
            try {
                // Same filters as the shared folder; a missing "dialogue" folder is reported and
                // the exception is rethrown, which aborts construction and leaves the location out
                // of the cache.
                foreach (string file in Ogre.Sorted(Directory.GetFiles(Path.Combine(name, "dialogue"), "*.som"))) {
                    if (file.EndsWith(".add.som", StringComparison.OrdinalIgnoreCase)) continue;   // yes, the file extension for additional compile info is .add.som
                    if (Path.GetExtension(file) == ".xml") continue;
                    if (Path.GetFileName(file).StartsWith(".")) continue;
                    Python.Instance.Load(file);
                }
            }
            catch (DirectoryNotFoundException e) {
                Console.WriteLine("Directory not found: " + Path.Combine(name, "dialogue") + "\r\n" + e.ToString());
                throw e;
            }

            //init interactions after scripting
            interactionManager = new InteractionManager(this);
            // LoadLocationState replaces this object with a deserialized one, while the
            // interaction manager built above only gets its usedOptions replaced.
            BackgroundInteractions = new BackgroundInteractions(this);

            MainClass.SetLoadingText(Data.Lang("loading_static_geometry"));
            // Runs last because CreateStaticGeometry destroys every entity of the scene manager
            // after baking the level meshes.
            CreateStaticGeometry();
        }

        /// <summary>
        /// Loads particles.py from this location's folder into the shared Python instance; the
        /// constructor calls it only when loadParticles is true.
        /// </summary>
        internal void LoadParticles() {
            Mogre.LogManager.Singleton.LogMessage("Load particles");
            Python.Instance.Load(Path.Combine(name, "particles.py"));
        }

        /// <summary>
        /// Bakes every mesh listed in scene.cfg into one static geometry named "level" with shadows
        /// off, then destroys the source entities, since the built geometry no longer needs them.
        /// DestroyAllEntities removes every entity in the scene manager, not just level ones, so
        /// this must run before other entities are created.
        /// </summary>
        internal void CreateStaticGeometry() {
            StaticGeometry sg = sceneManager.CreateStaticGeometry("level");
            sg.RenderQueueGroup = (byte) 20;
            // Shadows are turned off for the whole render queue group 20, which also affects
            // anything else placed in that group.
            sceneManager.RenderQueue.GetQueueGroup(sg.RenderQueueGroup).ShadowsEnabled = false;
            sg.CastShadows = false;
            // Regions are 100 units on each axis, so the level is split into cubes of that size
            // when built; each region later receives the visibility mask.
            sg.RegionDimensions = new Vector3(100f, 100f, 100f);
            LoadAllLevelMeshes(name, sceneManager, sg);
            sg.Build();
            // After Build the static geometry holds its own copy of the mesh data, so the source
            // entities can be destroyed without the level vanishing.
            sceneManager.DestroyAllEntities();

            // Regions only exist after Build, which is why the mask is applied to them here rather
            // than before.
            foreach (StaticGeometry.Region region in sg.GetRegionIterator()) {
                region.VisibilityFlags = SG_VISIBILITY_MASK;
            }
        }

        /// <summary>
        /// Creates a generic scene manager named "SceneManager_" plus the location name; the
        /// graphic/shadows_enabled setting, true when absent, picks stencil modulative shadows or
        /// none.
        /// </summary>
        internal void CreateSceneManager() {
            sceneManager = Ogre.Instance.CreateSceneManager(SceneType.ST_GENERIC, "SceneManager_" + name);
            if (Data.Config.Bool["graphic", "shadows_enabled", true])
                sceneManager.ShadowTechnique = ShadowTechnique.SHADOWTYPE_STENCIL_MODULATIVE;
            else
                sceneManager.ShadowTechnique = ShadowTechnique.SHADOWTYPE_NONE;
            sceneManager.ShadowFarDistance = 500.0f; //to limit shadow draw distance
            // Back faces of casters are not rendered into the shadow volumes.
            sceneManager.ShadowCasterRenderBackFaces = false;
        }

        /// <summary>
        /// Each scene.cfg line holds a mesh name and up to ten numbers: position x y z, orientation
        /// w x y z and scale x y z. Missing groups keep defaults; e.g. "rock.mesh 10 0 5" gives
        /// position (10,0,5), identity orientation and unit scale. Without the file the method
        /// prints a message and adds nothing.
        /// </summary>
        private static void LoadAllLevelMeshes(string locationName, SceneManager sceneManager, StaticGeometry sg, params string[] ignorelist) {
            string scenelist_fn = Path.Combine(locationName, "scene.cfg");
            if (!File.Exists(scenelist_fn)) {
                Console.WriteLine("scene.cfg not found");
                return;
            }

            using (StreamReader reader = new StreamReader(scenelist_fn)) {
                string line;
                // The counter gives each entity a unique name, "static_level_0", "static_level_1"
                // and so on; it increases even if CreateEntity then fails.
                int count = 0;
                while ((line = reader.ReadLine()) != null) {
                    try {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        if (line.StartsWith("#")) continue;

                        // Fields are split on single spaces, so two spaces in a row give an empty
                        // field that fails float parsing.
                        string[] p = line.Split(' ');

                        Vector3 position = Vector3.ZERO;
                        Quaternion orientation = Quaternion.IDENTITY;
                        Vector3 scale = Vector3.UNIT_SCALE;
                        // A parse failure is only printed; values parsed before it are kept, later
                        // groups keep their defaults, and the mesh is still added.
                        try {
                            if (p.Length >= 4)
                                position = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture));
                            // Orientation goes to the Quaternion constructor in file order, which
                            // Ogre takes as w, x, y, z.
                            if (p.Length >= 8)
                                orientation = new Quaternion(float.Parse(p[4], CultureInfo.InvariantCulture), float.Parse(p[5], CultureInfo.InvariantCulture), float.Parse(p[6], CultureInfo.InvariantCulture), float.Parse(p[7], CultureInfo.InvariantCulture));
                            if (p.Length >= 11)
                                scale = new Vector3(float.Parse(p[8], CultureInfo.InvariantCulture), float.Parse(p[9], CultureInfo.InvariantCulture), float.Parse(p[10], CultureInfo.InvariantCulture));
                        }
                        catch (Exception e) { Console.WriteLine("Error during Location.LoadAllLevelMeshes: Could not parse data\r\n" + e.ToString()); }

                        // p[0] is the mesh name; a line with fewer than four fields still creates
                        // the entity at the origin.
                        Entity entity = sceneManager.CreateEntity("static_level_" + count++, p[0]);
                        entity.VisibilityFlags = SG_VISIBILITY_MASK;
                        sg.AddEntity(entity, position, orientation, scale);
                        entity.CastShadows = false;
                    }
                    catch (Exception e) {
                        Console.WriteLine("Error during Location.LoadAllLevelMeshes: Could not load mesh from '" + line + "'\r\n" + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// A name without extension gets ".py" appended, e.g. "intro" becomes "intro.py", and is
        /// loaded from the active location's folder, so a location must be active when this is
        /// called.
        /// </summary>
        public static void LoadScript(string scriptname) {
            if (Path.GetExtension(scriptname).Length == 0)
                scriptname += ".py";
            Python.Instance.Load(Path.Combine(activeLocation.name, scriptname));
        }
        /// <summary>
        /// Setting a new name rebuilds the lighting from the shared context table; setting the
        /// current name returns at once. currentContext is assigned before the lookup, so an
        /// unknown name throws KeyNotFoundException after it has already been stored.
        /// </summary>
        public string Context {
            get { return currentContext; }
            set {
                if (currentContext == value)
                    return;

                currentContext = value;

                // The table is filled once and shared by every location, so later locations reuse
                // the same wrapper objects.
                if (mLightContexts == null) {
                    mLightContexts = new Dictionary<string, LightContextWrapper>();

                    // Each wrapper starts from the LightContextWrapper constructor defaults; only
                    // the fields assigned here differ from them.
                    LightContextWrapper wrapper1 = new LightContextWrapper();
                    wrapper1.LightName = "a0_light_throne";
                    // must equal setCompositorParameters(wrapper, 1.1, 130, 1.0);
                    SetCompositorParameters(wrapper1, 1.1f, 130f, 1.0f, 0.6f);
                    wrapper1.LightType = Light.LightTypes.LT_POINT;
                    wrapper1.LightPosition = new Vector3(-5000.0f, 5000.0f, 0);
                    wrapper1.LightDirection = new Vector3(2.0f, -2.0f, 0);
                    wrapper1.LightDiffuseColour = new ColourValue(0.7f, 0.7f, 0.55f);
                    wrapper1.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    // The dictionary key is the context name callers set; LightName only names the
                    // light that the setter creates.
                    mLightContexts.Add("throne", wrapper1);
                    LightContextWrapper wrapper2 = new LightContextWrapper();
                    wrapper2.LightName = "a0_light_dining";
                    wrapper2.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.1, 130, 1.0);
                    SetCompositorParameters(wrapper2, 1.1f, 130f, 1.0f, 0.6f);
                    wrapper2.LightPosition = new Vector3(-29.7f, 98.0f, -1.2f);
                    wrapper2.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapper2.LightDiffuseColour = new ColourValue(1.0f, 0.9f, 0.44f);
                    wrapper2.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("dining", wrapper2);
                    LightContextWrapper wrapper3 = new LightContextWrapper();
                    wrapper3.LightName = "a0_light_kitchen";
                    // must equal setCompositorParameters(wrapper, 1.0, 200, 1.0);
                    SetCompositorParameters(wrapper3, 1.0f, 200f, 1.0f, 0.6f);
                    wrapper3.LightType = Light.LightTypes.LT_POINT;
                    wrapper3.LightPosition = new Vector3(-59.8f, 16.3f, 204.5f);
                    wrapper3.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapper3.LightDiffuseColour = new ColourValue(1.0f, 0.67f, 0.44f);
                    wrapper3.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("kitchen", wrapper3);
                    LightContextWrapper wrapper4 = new LightContextWrapper();
                    wrapper4.LightName = "a0_light_corridor";
                    wrapper4.LightType = Light.LightTypes.LT_POINT;
                    // "hall" gets no SetCompositorParameters call, so it keeps the constructor
                    // values: DOF influence 1.0, near distance 70, bloom 1.0 and character
                    // influence 0.8.
                    wrapper4.LightPosition = new Vector3(80.0f, 54.7f, 459.8f);
                    wrapper4.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapper4.LightDiffuseColour = new ColourValue(1.0f, 0.9f, 0.44f);
                    wrapper4.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("hall", wrapper4);
                    LightContextWrapper wrapper5 = new LightContextWrapper();
                    wrapper5.LightName = "a0_light_torture";
                    wrapper5.LightType = Light.LightTypes.LT_POINT;
                    wrapper5.LightPosition = new Vector3(429.4f, 3.95f, 568.6f);
                    // must equal setCompositorParameters(wrapper, 1.0, 130, 70)
                    SetCompositorParameters(wrapper5, 1.0f, 130f, 70f, 0.6f);
                    wrapper5.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapper5.LightDiffuseColour = new ColourValue(1.0f, 0.9f, 0.44f);
                    wrapper5.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("torture", wrapper5);
                    LightContextWrapper wrapperCastle = new LightContextWrapper();
                    // Only this context and none of the others sets a fog mode; with FOG_EXP2 Ogre
                    // uses the density, while the linear start and end only matter for linear fog.
                    wrapperCastle.FogMode = FogMode.FOG_EXP2;
                    wrapperCastle.FogColour = new ColourValue(0.8f, 0.8f, 0.4f);
                    wrapperCastle.FogDensity = 0.0004f;
                    wrapperCastle.FogLinearStart = 500;
                    wrapperCastle.FogLinearEnd = 2000;
                    wrapperCastle.LightName = "a0_light_castle";
                    // must equal setCompositorParameters(wrapper, 1.1, 130, 1.0);
                    SetCompositorParameters(wrapperCastle, 1.1f, 130f, 1.0f, 0.6f);
                    wrapperCastle.LightType = Light.LightTypes.LT_POINT;
                    wrapperCastle.LightPosition = new Vector3(0.0f, 10000.0f, -5000.0f);
                    wrapperCastle.LightDirection = new Vector3(0, -10.0f, 5.0f);
                    wrapperCastle.LightDiffuseColour = new ColourValue(0.7f, 0.6f, 0.5f);
                    wrapperCastle.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("castle", wrapperCastle);
                    LightContextWrapper wrapper6 = new LightContextWrapper();
                    wrapper6.LightName = "a0_light_well";
                    wrapper6.LightType = Light.LightTypes.LT_POINT;
                    wrapper6.LightPosition = new Vector3(723.5f, -43.75f, 482.3f);
                    wrapper6.LightDirection = new Vector3(0.0f, -1.0f, 0.0f);
                    // must equal setCompositorParameters(wrapper, 1.1, 130, 1.0);
                    SetCompositorParameters(wrapper6, 1.1f, 130f, 1.0f, 0.6f);
                    wrapper6.LightDiffuseColour = new ColourValue(0.3f, 0.3f, 0.4f);
                    wrapper6.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("undergroundwell", wrapper6);
                    LightContextWrapper wrapper7 = new LightContextWrapper();
                    wrapper7.LightName = "a1_prison";
                    wrapper7.LightType = Light.LightTypes.LT_POINT;
                    wrapper7.LightPosition = new Vector3(-8000.0f, 10000.0f, -4000.0f);
                    // must equal setCompositorParameters(wrapper, 1.1, 130);
                    SetCompositorParameters(wrapper7, 1.1f, 130f, null, 0.6f);
                    wrapper7.LightDirection = new Vector3(8.0f, -10.0f, 4.0f);
                    wrapper7.LightDiffuseColour = new ColourValue(0.6f, 0.5f, 0.5f);
                    wrapper7.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("prison", wrapper7);
                    LightContextWrapper wrapperA1Int = new LightContextWrapper();
                    // Fog colour, density and range are set, but FogMode stays FOG_NONE from the
                    // constructor, so SetFog in the setter still turns fog off for these contexts.
                    wrapperA1Int.FogDensity = 0.0004f;
                    wrapperA1Int.FogLinearStart = 500;
                    wrapperA1Int.FogLinearEnd = 2000;
                    // must equal setCompositorParameters(wrapper, 1.1, 140);
                    SetCompositorParameters(wrapperA1Int, 1.1f, 140f, null, 0.6f);
                    wrapperA1Int.LightName = "a1_light_city";
                    wrapperA1Int.LightType = Light.LightTypes.LT_POINT;
                    wrapperA1Int.LightPosition = new Vector3(2000.0f, 10000.0f, 10000.0f);
                    wrapperA1Int.LightDirection = new Vector3(-2.0f, -10.0f, -10.0f);
                    wrapperA1Int.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA1Int.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    // One wrapper object is stored under three keys, so SetComp in any of these
                    // contexts changes the values of all three.
                    mLightContexts.Add("prison_plaza", wrapperA1Int);
                    mLightContexts.Add("fairy_out", wrapperA1Int);
                    mLightContexts.Add("theatre_plaza", wrapperA1Int);
                    LightContextWrapper wrapperA1Dark = new LightContextWrapper();
                    wrapperA1Dark.FogDensity = 0.0004f;
                    wrapperA1Dark.FogLinearStart = 500;
                    wrapperA1Dark.FogLinearEnd = 2000;
                    wrapperA1Dark.LightName = "a1_light_city";
                    // must equal setCompositorParameters(wrapper, 1.1, 140);
                    SetCompositorParameters(wrapperA1Dark, 1.1f, 140f, null, 0.6f);
                    wrapperA1Dark.LightType = Light.LightTypes.LT_POINT;
                    wrapperA1Dark.LightPosition = new Vector3(4000.0f, 20000.0f, 2000.0f);
                    wrapperA1Dark.LightDirection = new Vector3(-2.0f, -10.0f, 1.0f);
                    wrapperA1Dark.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA1Dark.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("city_gates", wrapperA1Dark);
                    LightContextWrapper wrapperA1City = new LightContextWrapper();
                    wrapperA1City.FogDensity = 0.0004f;
                    wrapperA1City.FogLinearStart = 500;
                    wrapperA1City.FogLinearEnd = 4000;
                    wrapperA1City.LightName = "a1_light_map";
                    wrapperA1City.LightType = Light.LightTypes.LT_POINT;
                    wrapperA1City.LightPosition = new Vector3(2000.0f, 10000.0f, 10000.0f);
                    wrapperA1City.LightDirection = new Vector3(-2.0f, -10.0f, -10.0f);
                    wrapperA1City.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f); ;
                    wrapperA1City.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("map", wrapperA1City);
                    LightContextWrapper wrapperA1Fairy = new LightContextWrapper();
                    // No direction is assigned here; for a point light Ogre does not use the
                    // direction.
                    wrapperA1Fairy.LightName = "a1_fairy_int";
                    wrapperA1Fairy.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.1, 130);
                    SetCompositorParameters(wrapperA1Fairy, 1.1f, 130f, null, 0.4f);
                    wrapperA1Fairy.LightPosition = new Vector3(1472.504f, 474.7257f, 1539.344f);
                    wrapperA1Fairy.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA1Fairy.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("fairy_int", wrapperA1Fairy);
                    LightContextWrapper wrapperA1Theatre = new LightContextWrapper();
                    wrapperA1Theatre.LightName = "a1_theatre";
                    // must equal setCompositorParameters(wrapper, 1.0, 140);
                    SetCompositorParameters(wrapperA1Theatre, 1.0f, 140f, null, 0.6f);
                    wrapperA1Theatre.LightType = Light.LightTypes.LT_POINT;
                    wrapperA1Theatre.LightPosition = new Vector3(1352.776f, 567.1019f, 13.01005f);
                    wrapperA1Theatre.LightDirection = new Vector3(0.0f, -1.0f, 0);
                    wrapperA1Theatre.LightDiffuseColour = new ColourValue(0.6f, 0.6f, 0.5f);
                    wrapperA1Theatre.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("theatre", wrapperA1Theatre);
                    LightContextWrapper wrapperA1Backstage = new LightContextWrapper();
                    wrapperA1Backstage.LightName = "a1_theatre_scaffold";
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA1Backstage, 1.0f, 130f, null, 0.6f);
                    wrapperA1Backstage.LightType = Light.LightTypes.LT_POINT;
                    wrapperA1Backstage.LightPosition = new Vector3(1352.776f, 567.1019f, 13.01005f);
                    wrapperA1Backstage.LightDirection = new Vector3(0.0f, -1.0f, 0);
                    wrapperA1Backstage.LightDiffuseColour = new ColourValue(0.6f, 0.6f, 0.5f);
                    wrapperA1Backstage.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("theatre_scaffold", wrapperA1Backstage);
                    LightContextWrapper wrapperA1Scaffold = new LightContextWrapper();
                    wrapperA1Scaffold.LightName = "a1_theatre_backstage";
                    wrapperA1Scaffold.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA1Scaffold, 1.0f, 130f, null, 0.4f);
                    wrapperA1Scaffold.LightPosition = new Vector3(0.0f, 20000.0f, -8000.0f);
                    wrapperA1Scaffold.LightDirection = new Vector3(0.0f, -10.0f, 4.0f);
                    wrapperA1Scaffold.LightDiffuseColour = new ColourValue(0.5f, 0.5f, 0.6f);
                    wrapperA1Scaffold.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("theatre_backstage", wrapperA1Scaffold);
                    LightContextWrapper wrapperA2Interior = new LightContextWrapper();
                    wrapperA2Interior.LightName = "a2_council_int";
                    wrapperA2Interior.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2Interior, 1.0f, 130f, null, 0.6f);
                    wrapperA2Interior.LightPosition = new Vector3(6000.0f, 20000.0f, 4000.0f);
                    wrapperA2Interior.LightDirection = new Vector3(-3.0f, -10.0f, -2.0f);
                    wrapperA2Interior.LightDiffuseColour = new ColourValue(0.6f, 0.6f, 0.5f);
                    wrapperA2Interior.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("council_int", wrapperA2Interior);
                    LightContextWrapper wrapperA2Day = new LightContextWrapper();
                    wrapperA2Day.LightName = "a2_elvenclearing";
                    wrapperA2Day.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2Day, 1.0f, 130f, null, 0.6f);
                    wrapperA2Day.LightPosition = new Vector3(0f, 10000.0f, 10000.0f);
                    wrapperA2Day.LightDirection = new Vector3(0f, -1.0f, -1.0f);
                    wrapperA2Day.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f); ;
                    wrapperA2Day.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("elvenclearing", wrapperA2Day);
                    // "elvenclearing" and "onmachine" share one wrapper object, like the three
                    // keys above.
                    mLightContexts.Add("onmachine", wrapperA2Day);
                    LightContextWrapper wrapperA2Night = new LightContextWrapper();
                    wrapperA2Night.LightName = "a2_graveyard";
                    wrapperA2Night.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2Night, 1.0f, 130f, null, 0.6f);
                    wrapperA2Night.LightPosition = new Vector3(-5000f, 10000.0f, 5000.0f);
                    wrapperA2Night.LightDirection = new Vector3(5f, -10.0f, -5.0f);
                    wrapperA2Night.LightDiffuseColour = new ColourValue(0.45f, 0.55f, 0.55f);
                    wrapperA2Night.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("graveyard", wrapperA2Night);
                    LightContextWrapper wrapperA2aDaytime = new LightContextWrapper();
                    wrapperA2aDaytime.LightName = "a2_oasis";
                    wrapperA2aDaytime.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2aDaytime, 1.0f, 130f, null, 0.6f);
                    wrapperA2aDaytime.LightPosition = new Vector3(-5000f, 10000.0f, 5000.0f);
                    wrapperA2aDaytime.LightDirection = new Vector3(5f, -10.0f, -5.0f);
                    wrapperA2aDaytime.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA2aDaytime.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("oasis", wrapperA2aDaytime);
                    LightContextWrapper wrapperA2cDaytime = new LightContextWrapper();
                    wrapperA2cDaytime.LightName = "a2_dwarves";
                    wrapperA2cDaytime.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2cDaytime, 1.0f, 130f, null, 0.6f);
                    wrapperA2cDaytime.LightPosition = new Vector3(-5000f, 10000.0f, 5000.0f);
                    wrapperA2cDaytime.LightDirection = new Vector3(5f, -10.0f, -5.0f);
                    wrapperA2cDaytime.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA2cDaytime.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("dwarves", wrapperA2cDaytime);
                    LightContextWrapper wrapperA2cDaytimeDarkStaircase = new LightContextWrapper();
                    // Several wrappers use the same light name; this is fine because the setter
                    // destroys all lights before creating the one for the new context.
                    wrapperA2cDaytimeDarkStaircase.LightName = "a2_dwarves";
                    wrapperA2cDaytimeDarkStaircase.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2cDaytimeDarkStaircase, 1.0f, 130f, null, 0.6f);
                    wrapperA2cDaytimeDarkStaircase.LightPosition = new Vector3(-6000f, 20000.0f, 0.0f);
                    wrapperA2cDaytimeDarkStaircase.LightDirection = new Vector3(3f, -10.0f, 0.0f);
                    wrapperA2cDaytimeDarkStaircase.LightDiffuseColour = new ColourValue(0.6f, 0.6f, 0.7f); ;
                    wrapperA2cDaytimeDarkStaircase.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("dwarves_entryhall", wrapperA2cDaytimeDarkStaircase);
                    LightContextWrapper wrapperA2cDaytimeDarkFloor = new LightContextWrapper();
                    wrapperA2cDaytimeDarkFloor.LightName = "a2_dwarves";
                    wrapperA2cDaytimeDarkFloor.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2cDaytimeDarkFloor, 1.0f, 130f, null, 0.6f);
                    wrapperA2cDaytimeDarkFloor.LightPosition = new Vector3(-6000f, 20000.0f, 0.0f);
                    wrapperA2cDaytimeDarkFloor.LightDirection = new Vector3(3f, -10.0f, 0.0f);
                    wrapperA2cDaytimeDarkFloor.LightDiffuseColour = new ColourValue(0.6f, 0.6f, 0.7f);
                    wrapperA2cDaytimeDarkFloor.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("dwarves_conference", wrapperA2cDaytimeDarkFloor);
                    LightContextWrapper wrapperA2cDaytimeDarkFloor2 = new LightContextWrapper();
                    wrapperA2cDaytimeDarkFloor2.LightName = "a2_standingstones";
                    wrapperA2cDaytimeDarkFloor2.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA2cDaytimeDarkFloor2, 1.0f, 130f, null, 0.6f);
                    wrapperA2cDaytimeDarkFloor2.LightPosition = new Vector3(-5000f, 10000.0f, 5000.0f);
                    wrapperA2cDaytimeDarkFloor2.LightDirection = new Vector3(5f, -10.0f, -5.0f);
                    wrapperA2cDaytimeDarkFloor2.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA2cDaytimeDarkFloor2.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("standingstones", wrapperA2cDaytimeDarkFloor2);
                    LightContextWrapper wrapperA3Brightest = new LightContextWrapper();
                    wrapperA3Brightest.LightName = "a3_light_throne";
                    wrapperA3Brightest.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA3Brightest, 1.0f, 130f, null, 0.6f);
                    wrapperA3Brightest.LightPosition = new Vector3(10000.0f, 10000.0f, 0);
                    wrapperA3Brightest.LightDirection = new Vector3(-2f, -2f, 0.0f);
                    wrapperA3Brightest.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA3Brightest.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gthrone", wrapperA3Brightest);
                    LightContextWrapper wrapperA3Bright = new LightContextWrapper();
                    wrapperA3Bright.LightName = "a3_light_throne";
                    wrapperA3Bright.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA3Bright, 1.0f, 130f, null, 0.6f);
                    SetCompositorParameters(wrapperA3Bright, 1.0f, 130f, null, 0.6f);
                    wrapperA3Bright.LightPosition = new Vector3(10000.0f, 10000.0f, 0);
                    wrapperA3Bright.LightDirection = new Vector3(-2f, -2f, 0.0f);
                    wrapperA3Bright.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA3Bright.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gwen", wrapperA3Bright);
                    LightContextWrapper wrapperA3Castle2 = new LightContextWrapper();
                    wrapperA3Castle2.LightName = "a3_light_dining";
                    wrapperA3Castle2.LightType = Light.LightTypes.LT_POINT;
                    wrapperA3Castle2.LightPosition = new Vector3(-29.7f, 98.0f, -1.2f);
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA3Castle2, 1.0f, 130f, null, 0.6f);
                    wrapperA3Castle2.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapperA3Castle2.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperA3Castle2.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gdining", wrapperA3Castle2);
                    LightContextWrapper wrapperA3Castle = new LightContextWrapper();
                    wrapperA3Castle.LightName = "a3_light_kitchen";
                    wrapperA3Castle.LightType = Light.LightTypes.LT_POINT;
                    wrapperA3Castle.LightPosition = new Vector3(-59.8f, 16.3f, 204.5f);
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperA3Castle, 1.0f, 130f, null, 0.6f);
                    wrapperA3Castle.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapperA3Castle.LightDiffuseColour = new ColourValue(1.0f, 0.67f, 0.44f);
                    wrapperA3Castle.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gkitchen", wrapperA3Castle);
                    LightContextWrapper wrapperTorture = new LightContextWrapper();
                    wrapperTorture.LightName = "a3_light_torture";
                    wrapperTorture.LightType = Light.LightTypes.LT_POINT;
                    wrapperTorture.LightPosition = new Vector3(429.4f, 3.95f, 568.6f);
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperTorture, 1.0f, 130f, null, 0.6f);
                    wrapperTorture.LightDirection = new Vector3(0, -1.0f, 0);
                    wrapperTorture.LightDiffuseColour = new ColourValue(1.0f, 0.9f, 0.44f);
                    wrapperTorture.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gtorture", wrapperTorture);
                    LightContextWrapper wrapperUndergroundWell = new LightContextWrapper();
                    wrapperUndergroundWell.LightName = "a3_light_undergroundwell";
                    wrapperUndergroundWell.LightType = Light.LightTypes.LT_POINT;
                    wrapperUndergroundWell.LightPosition = new Vector3(723.5f, -43.75f, 482.3f);
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperUndergroundWell, 1.0f, 130f, null, 0.6f);
                    wrapperUndergroundWell.LightDirection = new Vector3(0.0f, -1.0f, 0.0f);
                    wrapperUndergroundWell.LightDiffuseColour = new ColourValue(0.3f, 0.3f, 0.4f);
                    wrapperUndergroundWell.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gundergroundwell", wrapperUndergroundWell);
                    LightContextWrapper wrapperGarden = new LightContextWrapper();
                    wrapperGarden.LightName = "a3_light_castle";
                    wrapperGarden.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperGarden, 1.0f, 130f, null, 0.6f);
                    wrapperGarden.LightPosition = new Vector3(0.0f, 10000.0f, -5000.0f);
                    wrapperGarden.LightDirection = new Vector3(0, -10.0f, 5.0f);
                    wrapperGarden.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperGarden.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("ggarden", wrapperGarden);
                    LightContextWrapper wrapperWell = new LightContextWrapper();
                    wrapperWell.LightName = "a3_light_castle";
                    wrapperWell.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 130);
                    SetCompositorParameters(wrapperWell, 1.0f, 130f, null, 0.6f);
                    wrapperWell.LightPosition = new Vector3(0.0f, 10000.0f, -5000.0f);
                    wrapperWell.LightDirection = new Vector3(0, -10.0f, 5.0f);
                    wrapperWell.LightDiffuseColour = new ColourValue(0.9f, 0.8f, 0.7f);
                    wrapperWell.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("gwell", wrapperWell);
                    LightContextWrapper wrapperA3Flamelock = new LightContextWrapper();
                    wrapperA3Flamelock.LightName = "a3p";
                    wrapperA3Flamelock.LightType = Light.LightTypes.LT_POINT;
                    // must equal setCompositorParameters(wrapper, 1.0, 70);
                    SetCompositorParameters(wrapperA3Flamelock, 1.0f, 70f, null, 0.6f);
                    wrapperA3Flamelock.LightPosition = new Vector3(5000.0f, 10000.0f, -5000.0f);
                    wrapperA3Flamelock.LightDirection = new Vector3(-5f, -10.0f, 5.0f);
                    wrapperA3Flamelock.LightDiffuseColour = new ColourValue(0.3f, 0.5f, 0.3f);
                    wrapperA3Flamelock.LightSpecularColour = new ColourValue(1.0f, 1.0f, 1.0f);
                    mLightContexts.Add("chamber", wrapperA3Flamelock);
                }

                // Get Wrapper for location Context
                LightContextWrapper wrapper = mLightContexts[value];
                // Every light of the scene manager is removed first, so exactly one light exists
                // afterwards and the new name cannot clash with one left from the previous
                // context.
                sceneManager.DestroyAllLights();
                Light light = sceneManager.CreateLight(wrapper.LightName);
                // This single light is the only light that casts shadows after a context switch.
                light.CastShadows = true;
                light.Type = wrapper.LightType;
                light.Direction = wrapper.LightDirection;
                light.Position = wrapper.LightPosition;
                light.DiffuseColour = wrapper.LightDiffuseColour;
                light.SpecularColour = wrapper.LightSpecularColour;

                // Shadow colour and ambient light come from the wrapper; unless a context changes
                // them they are the constructor defaults, with black ambient.
                sceneManager.ShadowColour = wrapper.ShadowColour;
                sceneManager.AmbientLight = wrapper.LightAmbientColour;
                // Applies the wrapper's fog; for contexts left at FOG_NONE the density and range
                // values have no visible effect.
                sceneManager.SetFog(wrapper.FogMode, wrapper.FogColour, wrapper.FogDensity, wrapper.FogLinearStart, wrapper.FogLinearEnd);

                // Pushes the wrapper's modulation, depth-of-field and bloom values into material
                // shader constants; see SetLightModulationFactors for when that walk is skipped.
                SetLightModulationFactors(wrapper);
            }
        }

        /// <summary>
        /// Data record of one lighting context: the light, shadow, ambient and fog settings plus
        /// shader values. Instances live only in the shared mLightContexts table.
        /// </summary>
        private class LightContextWrapper {
            public LightContextWrapper() {
                // Nothing in this file assigns other values to the two modulation factors, so
                // every context carries 2.0 for both.
                LightmapModulationFactor = 2.0f;
                VertexLightModulationFactor = 2.0f;
                ShadowColour = new ColourValue(0.6f, 0.6f, 0.7f);
                LightAmbientColour = new ColourValue(0.0f, 0.0f, 0.0f);
                FogMode = FogMode.FOG_NONE;
                FogColour = new ColourValue(0.7f, 0.7f, 0.6f);
                FogDensity = 0.0008f;
                FogLinearStart = 500f;
                FogLinearEnd = 2000f;
                // DOF and bloom values start from the static defaults that SetComp also compares
                // against when it prints.
                DOFInfluence = LightContextWrapper.DOF_INFLUENCE_DEFAULT;
                DOFNearDistance = LightContextWrapper.DOF_NEAR_DISTANCE_DEFAULT;
                BloomFactor = LightContextWrapper.DOF_BLOOM_DEFAULT;
                DOFInfluenceCharacter = LightContextWrapper.DOF_INFLUENCE_CHARACTER_DEFAULT;
            }

            public float LightmapModulationFactor;
            public float VertexLightModulationFactor;
            public string LightName;
            public Light.LightTypes LightType;
            public Vector3 LightPosition;
            public Vector3 LightDirection;
            public ColourValue LightDiffuseColour;
            public ColourValue LightSpecularColour;
            public ColourValue ShadowColour;
            public ColourValue LightAmbientColour;
            public ColourValue FogColour;
            public FogMode FogMode;
            public float FogDensity;
            public float FogLinearStart;
            public float FogLinearEnd;
            public float DOFInfluence;
            public float DOFNearDistance;
            public float BloomFactor;
            public float DOFInfluenceCharacter;

            /// <summary>
            /// Defaults copied into every new wrapper; SetComp prints null for any value equal to
            /// them, matching the null arguments used in the Context setter.
            /// </summary>
            public static float DOF_INFLUENCE_DEFAULT = 1.0f;
            public static float DOF_NEAR_DISTANCE_DEFAULT = 70f;
            public static float DOF_BLOOM_DEFAULT = 1.0f;
            public static float DOF_INFLUENCE_CHARACTER_DEFAULT = 0.8f;
        }

        /// <summary>
        /// Applies the specified compositor/shader parameters using a convenient condensed scripting API.
        /// If a value is not specified (null), it will be ignored (ie. only set to the new value if it had a value).
        /// </summary>
        /// <param name="inf">
        /// The influence of the depth of field effect.
        /// </param>
        /// <param name="dist">
        /// The near distance of the depth of field effect.
        /// </param>
        /// <param name="bloom">
        /// The influence of the bloom effect.
        /// </param>
        /// <param name="infc">
        /// The influence of the depth of field effect on characters.
        /// </param>
        public void SetComp([Optional] float? inf, [Optional] float? dist, [Optional] float? bloom, [Optional] float? infc) {
            // Uses the wrapper of the current context, so Context must have been set earlier; with
            // no context the table is null or the key is null and the lookup throws.
            LightContextWrapper wrapper = mLightContexts[currentContext];
            if (inf != null) 
                wrapper.DOFInfluence = inf.Value;
            if (dist != null) 
                wrapper.DOFNearDistance = dist.Value;
            if (bloom != null) 
                wrapper.BloomFactor = bloom.Value;            
            if (infc != null) 
                wrapper.DOFInfluenceCharacter = infc.Value;

            // Prints the wrapper's values in the form used in the Context setter, writing null for
            // defaults. Example: after SetComp(1.1f, 130f, null, 0.6f) in "throne" it prints
            // "SetCompositorParameters(wrapper, 1.1f, 130f, null, 0.6f); //throne".
            Console.WriteLine("SetCompositorParameters(wrapper, " + (wrapper.DOFInfluence == LightContextWrapper.DOF_INFLUENCE_DEFAULT ? "null" : wrapper.DOFInfluence + "f") + ", " + (wrapper.DOFNearDistance == LightContextWrapper.DOF_NEAR_DISTANCE_DEFAULT ? "null" : wrapper.DOFNearDistance + "f") + ", " + (wrapper.BloomFactor == LightContextWrapper.DOF_BLOOM_DEFAULT ? "null" : wrapper.BloomFactor + "f") + ", " + (wrapper.DOFInfluenceCharacter == LightContextWrapper.DOF_INFLUENCE_CHARACTER_DEFAULT ? "null" : wrapper.DOFInfluenceCharacter + "f") + "); //" + currentContext);
			 
			
            // Applies the edited values to the materials right away, without switching contexts.
            SetLightModulationFactors(wrapper);
        }
		
        /// <summary>
        /// This four-argument form always sets the character DOF influence back to its 0.8 default.
        /// </summary>
        private void SetCompositorParameters(LightContextWrapper lightContextWrapper, float? inf, float? dist, float? bloom)
        {
            this.SetCompositorParameters(lightContextWrapper, inf, dist, bloom, LightContextWrapper.DOF_INFLUENCE_CHARACTER_DEFAULT);
        }
		
		/// <summary>
		/// Each non-null argument overwrites the matching wrapper field; a null argument leaves
		/// that field as it was.
		/// </summary>
		private void SetCompositorParameters(LightContextWrapper lightContextWrapper, float? inf, float? dist, float? bloom, float? infc) {
			if (inf != null) 
				lightContextWrapper.DOFInfluence = inf.Value;
			if (dist != null) 
				lightContextWrapper.DOFNearDistance = dist.Value;
			if (bloom != null) 
				lightContextWrapper.BloomFactor = bloom.Value;            
			if (infc != null) 
				lightContextWrapper.DOFInfluenceCharacter = infc.Value;
		}
        /// <summary>
        /// Material names that get DOFInfluenceCharacter instead of DOFInfluence for uDOFInfluence;
        /// the match is on the exact material name.
        /// </summary>
        private static HashSet<string> characterMaterials = new HashSet<string> {
                "character_base",
                "ceville", 
                "ceville_staff",
                "ceville_hat",
                "ceville_feather",
                "ambrosius", 
                "ambrosius_cloak",
                "lilly",
                "lilly2",
                "lilly2_slingshot",
                "cook",
                "basilius",
                "basilius_staff",
                "guard01",
                "guard02",
                "shield01",
                "halberd01",
                "farmer_male01",
                "farmer_female01",
                "ceville_carmila", 
                "chollo",
                "actor",
                "actor_with_tomato",
                "actor_changed_dress",
                "carmila",
                "carmila_wings",
                "carmila_hat",
                "carmila_staff",
                "carmila_prison",
                "zombie_pirate", 
                "demon", 
                "knight",
                "knight_cloak",
                "knight_feather",
                "animals_horse",
                "prisoner",
                "prisoner_wheel",
                "prisoner_props_prisonwrench", 
                "prisoner_rope01",
                "councilman",
                "heroine",
                "heroine_weapons",
                "elvengirl",
                "dwarf_coucil",
                "druid",
                "druid_staff",
                "djinn",
                "monkey",
                "goblin01",
                "troll",
                "dwarf_assistant",
                "mole",
                "cook_hat",
                "hamster_fat",
                "hamster_muscle",
                "gwendolyn",
                "props_broom01",
                "basilius_demon",
                "basilius_demon_hair"
            };
        
        /// <summary>
        /// Walks every material, technique and pass and sets fragment program constants that exist
        /// in that pass: the modulation factors anywhere, and the DOF and bloom values only in pass
        /// 0 of a technique named "99". Only the two modulation fields are stored back at the end,
        /// so the three DOF comparisons always see NaN and each call does the walk.
        /// </summary>
        private void SetLightModulationFactors(LightContextWrapper newLightWrapper) {
            // Each flag compares the last pushed value with the new one; on the first call the
            // stored NaN makes all of them true.
            bool lightmapModulationFactorChanged = this.oldLightmapModulationFactor != newLightWrapper.LightmapModulationFactor;
            bool vertexLightModulationFactorChanged = this.oldVertexLightModulationFactor != newLightWrapper.VertexLightModulationFactor;
            bool dofInfluenceChanged = this.oldDOFInfluence != newLightWrapper.DOFInfluence;
            bool dofNearDistanceChanged = this.oldDOFNearDistance != newLightWrapper.DOFNearDistance;
            bool dofBloomChanged = this.oldBloomFactor != newLightWrapper.BloomFactor;

            // When nothing changed the material walk is skipped entirely, which is what repeated
            // context switches with equal values rely on.
            if (lightmapModulationFactorChanged || vertexLightModulationFactorChanged || dofInfluenceChanged || dofNearDistanceChanged || dofBloomChanged) {
                Console.WriteLine("Setting light modulation factors");
                
                ResourceManager.ResourceMapIterator it = MaterialManager.Singleton.GetResourceIterator();
                while (it.MoveNext()) {
                    MaterialPtr m = (MaterialPtr) it.Current;
                    Material.TechniqueIterator ti = m.GetTechniqueIterator();
                    while (ti.MoveNext()) {
                        Technique.PassIterator pi = ti.Current.GetPassIterator();
                        string tiCurrentName = ti.Current.Name;
                        while (pi.MoveNext()) {
                            if (pi.Current.HasFragmentProgram) {
                                GpuProgramParametersSharedPtr fpp = pi.Current.GetFragmentProgramParameters();
                                // Passes whose fragment program has no named parameters are
                                // skipped, since constants are set by name below.
                                if (fpp.HasNamedParameters) {
                                    GpuConstantDefinitionMap def = fpp.ConstantDefinitions.map;
                                    try {
                                        // A continue from inside this try still runs the finally
                                        // block, so def is disposed on every path.
                                        if (def.IsEmpty) continue;

                                        // The vertex light factor is only checked when the
                                        // lightmap branch did not apply, so a pass with both
                                        // constants gets just the lightmap factor while that
                                        // factor has changed.
                                        if (lightmapModulationFactorChanged && def.ContainsKey("uModulationFactorLightmap"))
                                            fpp.SetNamedConstant("uModulationFactorLightmap", newLightWrapper.LightmapModulationFactor);

                                        else if (vertexLightModulationFactorChanged && def.ContainsKey("uModulationFactorVertexlight"))
                                            fpp.SetNamedConstant("uModulationFactorVertexlight", newLightWrapper.VertexLightModulationFactor);

                                        // technique 99 contains the depth of field post-processing shader 
                                        if (tiCurrentName == "99" && pi.Current.Index == 0) {
                                            // Example: for a material named "cook" the character
                                            // influence, 0.6 for most contexts, is written; any
                                            // other material gets DOFInfluence, such as 1.1 for
                                            // "throne".
                                            if (dofInfluenceChanged && def.ContainsKey("uDOFInfluence"))
                                                fpp.SetNamedConstant("uDOFInfluence", characterMaterials.Contains(m.Name) ? newLightWrapper.DOFInfluenceCharacter : newLightWrapper.DOFInfluence);
                                            if (dofNearDistanceChanged && def.ContainsKey("uDOFNearDistance"))
                                                fpp.SetNamedConstant("uDOFNearDistance", newLightWrapper.DOFNearDistance);
                                            if (dofBloomChanged && def.ContainsKey("uBloomFactor"))
                                                fpp.SetNamedConstant("uBloomFactor", newLightWrapper.BloomFactor);
                                        }
                                    }
                                    finally {
                                        if (def != null) def.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }

                Console.WriteLine("Done setting light modulation factors");
                // Recording the pushed values is what lets the next call skip unchanged modulation
                // factors.
                this.oldLightmapModulationFactor = newLightWrapper.LightmapModulationFactor;
                this.oldVertexLightModulationFactor = newLightWrapper.VertexLightModulationFactor;
            }
        }
        
        /// <summary>
        /// Makes this the active location: the previous one is deactivated, which disposes its mode
        /// selector, and a fresh ModeSelector is created on every call. Activating the already
        /// active location disposes its own selector first and then builds a new one. Returns this
        /// so a call can chain into ModeSelector.
        /// </summary>
        internal Location Activate(bool menuOnly) {
            if (activeLocation != null) activeLocation.Deactivate();
            CurrentlyLoadingLocation = activeLocation = this;
            modeSelector = new ModeSelector(this, menuOnly);
            return this;
        }
        /// <summary>
        /// Disposes the mode selector and clears the active location only if it is this one; a
        /// second call finds both already cleared and does nothing.
        /// </summary>
        internal Location Deactivate() {
            if (modeSelector != null) {
                modeSelector.Dispose();
                modeSelector = null;
            }
            if (activeLocation == this) {
                activeLocation = null;
            }
            return this;
        }

        public SceneManager SceneManager { get { return sceneManager; } }
        public ModeSelector ModeSelector { get { return modeSelector; } }

        /// <summary>
        /// Each static handler does nothing while no location is active; otherwise it forwards to
        /// the active location's mode selector, which Activate always creates.
        /// </summary>
        internal static void MouseDown(System.Windows.Forms.MouseEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.MouseDown(e); }
        internal static void MouseClick(System.Windows.Forms.MouseEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.MouseClick(e); }
        internal static void MouseDoubleClick(System.Windows.Forms.MouseEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.MouseDoubleClick(e); }
        internal static void MouseUp(System.Windows.Forms.MouseEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.MouseUp(e); }
        internal static void MouseMove(System.Windows.Forms.MouseEventArgs e, int dX, int dY) { if (activeLocation != null) activeLocation.modeSelector.MouseMove(e, dX, dY); }
        internal static void MouseWheel(System.Windows.Forms.MouseEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.MouseWheel(e); }
        internal static void KeyDown(System.Windows.Forms.KeyEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.KeyDown(e); }
        internal static void KeyPress(System.Windows.Forms.KeyPressEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.KeyPress(e); }
        internal static void KeyUp(System.Windows.Forms.KeyEventArgs e) { if (activeLocation != null) activeLocation.modeSelector.KeyUp(e); }
        internal static void Update(float time) { if (activeLocation != null) activeLocation.modeSelector.Update(time); }
        /// <summary>
        /// Routes the end of a pick to the active location; OnEndPick itself handles the cases with
        /// no picker or no pending pick.
        /// </summary>
        internal static void EndPick() { if (activeLocation != null) activeLocation.OnEndPick(); }

        /// <summary>
        /// Returns the cached instance when one exists, in which case persistant,
        /// createProtagonistGroups, loadParticles and status are not used. Example: Load("A1_Town",
        /// ...) and later Load("a1_town", ...) return the same object. Loading does not activate
        /// the location.
        /// </summary>
        public static Location Load(string locationName, bool persistant, bool createProtagonistGroups, bool loadParticles, IronPython.Runtime.PythonDictionary status) {
            Console.WriteLine("Load location " + locationName);
			locationName=locationName.ToLower();
            Location newLocation;
            if (!loadedLocations.TryGetValue(locationName, out newLocation)) {
                // The location is cached only after its constructor returns, so a failed
                // construction leaves no entry behind.
                newLocation = new Location(locationName, persistant, createProtagonistGroups, loadParticles, status);
                loadedLocations.Add(locationName, newLocation);
            }
            return newLocation;
        }

        internal static void UnloadUnusedLocations() { UnloadUnusedLocations(false, null); }
        /// <summary>
        /// Unloads each non-persistent location, skipping the active one unless unloadAll is true.
        /// The location whose name equals keepResourceGroup is disposed but keeps its Ogre resource
        /// group.
        /// </summary>
        internal static void UnloadUnusedLocations(bool unloadAll, string keepResourceGroup) {
            bool found;
            // Unload removes from the dictionary being enumerated, which would invalidate the
            // enumerator, so each removal breaks out and the scan restarts until a full pass
            // removes nothing.
            do {
                found = false;
                foreach (var i in loadedLocations) {
                    if (!i.Value.persistant && (unloadAll || activeLocation != i.Value)) {
                        Unload(i.Key, i.Key == keepResourceGroup);
                        found = true;
                        break;
                    }
                }
            } while (found);
        }
        /// <summary>
        /// An unknown name is ignored; otherwise the location is disposed before its cache entry is
        /// removed.
        /// </summary>
        public static void Unload(string name, bool keepResourceGroup) {
            if (!loadedLocations.ContainsKey(name)) return;

            loadedLocations[name].Dispose(keepResourceGroup);
            loadedLocations.Remove(name);
        }

        /// <summary>
        /// The parameterless form also unloads the location's resource group.
        /// </summary>
        public void Dispose() { Dispose(false); }
        /// <summary>
        /// Tears down in order: the scene manager's contents, the resource group unless kept,
        /// picker, mode selector, protagonist groups, then the scene manager itself. Each field is
        /// nulled, so a second call only repeats the resource group unload.
        /// </summary>
        public void Dispose(bool keepResourceGroup) {
            if (sceneManager != null) {
                sceneManager.DestroyAllAnimationStates();
                sceneManager.DestroyAllAnimations();
                sceneManager.DestroyAllBillboardChains();
                sceneManager.DestroyAllBillboardSets();
                sceneManager.DestroyAllCameras();
                sceneManager.DestroyAllEntities();
                sceneManager.DestroyAllInstancedGeometry();
                sceneManager.DestroyAllLights();
                sceneManager.DestroyAllManualObjects();
                sceneManager.DestroyAllMovableObjects();
                sceneManager.DestroyAllParticleSystems();
                sceneManager.DestroyAllRibbonTrails();
                sceneManager.DestroyAllStaticGeometry();
            }

            // keepResourceGroup lets a location be disposed while its loaded resources stay
            // available under the same group name.
            if (!keepResourceGroup)
                Ogre.Instance.UnloadResourceGroup(name);

            if (picker != null) {
                picker.Dispose();
                picker = null;
            }
            if (modeSelector != null) {
                modeSelector.Dispose();
                modeSelector = null;
            }
            if (protagonistGroups != null) {
                protagonistGroups.Dispose();
                protagonistGroups = null;
            }
            // The scene manager goes last because the picker was created on it and is released
            // above.
            if (sceneManager != null) {
                Ogre.Instance.DestroySceneManager(sceneManager);
                sceneManager.Dispose();
                sceneManager = null;
            }
        }

        /// <summary>
        /// Receives the scene point found by a pick.
        /// </summary>
        internal delegate void EndPickHandler(Vector3 point);
        private event EndPickHandler endPickEvent;
        /// <summary>
        /// Starts a render-window pick only when none is pending; callers arriving while one is
        /// pending just subscribe and get the same result.
        /// </summary>
        internal void StartPick(EndPickHandler handler, float relX, float relY) {
            if (!picker.PickPending)
                Ogre.Instance.RenderWindowManager.StartPick(picker, relX, relY);
            endPickEvent += handler;
        }
        /// <summary>
        /// Delivers a finished pick: without a picker it does nothing; without a pending pick it
        /// drops stale subscribers; with no subscribers it clears the pending flag.
        /// </summary>
        private void OnEndPick() {
            if (picker == null) return;

            if (!picker.PickPending) {
                if (endPickEvent != null) {
                    endPickEvent = null;
                    Console.WriteLine("OnEndPick called with subscribers, but no pending picking request!");
                }
                return;
            }
            if (endPickEvent == null) {
                Console.WriteLine("OnEndPick called with pick pending, but no subscribers!");
                picker.PickPending = false;
                return;
            }
            // A zero result returns with the subscribers kept, so they are called on a later
            // EndPick that hits the scene.
            Vector3 result = picker.EndPick();
            if (result == Vector3.ZERO) return; // we did not hit the occluded scene geometry; try again

            // All handlers are called once with the point and then removed; a handler that
            // subscribes again while being called is removed by the next line too.
            endPickEvent(result);
            endPickEvent = null;
        }

        /// <summary>
        /// Clears all shots, then reads lines of the form "name = node,node,..." from
        /// camera_shots.txt in the location folder. A missing file or a duplicate shot name, which
        /// Dictionary.Add rejects, is printed and rethrown, leaving the shots read so far in place.
        /// </summary>
        public void ResetCameraShots() {
            CameraShots.Clear();
            string filename = Path.Combine(name, "camera_shots.txt");
            try {
                StreamReader reader = new StreamReader(filename);
                string node;
                int linecount = 0;
                while ((node = reader.ReadLine()) != null) {
                    ++linecount;
                    node = node.Trim();
                    if (node.Length == 0) continue;

                    // Splitting on '=' means neither a shot name nor its nodes may contain '=';
                    // any count of parts other than two skips the line.
                    string[] name_nodes = node.Split(new char[] { '=' });
                    if (name_nodes.Length != 2) { Console.WriteLine("ERROR: " + filename + " line " + linecount + ": not a key-value-pair: '" + node + "'"); continue; }

                    string shotName = name_nodes[0].Trim();
                    // Nodes that fail to parse are dropped, so a shot can end up shorter than its
                    // line or empty.
                    var nodes = ParseCameraNodes(filename, name_nodes[1], linecount);
                    CameraShots.Add(shotName, nodes);
                }

                reader.Close();
            }
            catch (Exception e) {
                Console.WriteLine("Error reading " + filename + "\r\n" + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Splits on ',' dropping empty entries, parses each trimmed node and keeps the ones that
        /// parse. Example: "2|0|10|-50|1|0|0|0|0.8,,3|..." yields at most two nodes.
        /// </summary>
        public static List<CameraSpline.CameraNode> ParseCameraNodes(string definitionFile, string nodesString, int linecount) {
            string[] nodes_strings = nodesString.Split(SPLIT_CHARS_NODE, StringSplitOptions.RemoveEmptyEntries);
            var cameraNodes = new List<CameraSpline.CameraNode>(nodes_strings.Length);
            foreach (string nodeString in nodes_strings) {
                var node = ParseNode(definitionFile, nodeString.Trim(), linecount);
                if (node != null) cameraNodes.Add(node);
            }
            return cameraNodes;
        }
        /// <summary>
        /// Accepts 9 or 13 '|' parts but reads only the first nine: time, position x y z,
        /// orientation w x y z, and vertical field of view in radians. Example:
        /// "2|0|10|-50|1|0|0|0|0.8" gives time 2, position (0,10,-50), identity orientation and
        /// FOVy 0.8.
        /// </summary>
        public static CameraSpline.CameraNode ParseNode(string definitionFile, string nodeString, int linecount) {
            var parameters = nodeString.Split(SPLIT_CHARS_PARAMETER);
            if (parameters.Length != 9 && parameters.Length != 13) {
                Console.WriteLine("ERROR: " + definitionFile + " line " + linecount + ": Invalid node, needs 9 or 13 parts: '" + nodeString + "'");
                return null;
            }

            try {
                CameraSpline.CameraNode cn = new CameraSpline.CameraNode();
                cn.PanningTime = float.Parse(parameters[0].Trim(), CultureInfo.InvariantCulture);
                // Errors in position or orientation are handled inside ParsePositionOrientation,
                // which falls back to zero and identity, so only a bad time or field of view makes
                // this node null.
                ParsePositionOrientation(parameters.GetEnumerator(), 1, out cn.Position,
                    out cn.Orientation);
                cn.FOVy = new Radian(float.Parse(parameters[8].Trim(), CultureInfo.InvariantCulture));
                return cn;
            }
            catch (Exception) { Console.WriteLine("ERROR: " + definitionFile + " line " + linecount + ": Could not parse element of node: '" + nodeString + "'"); return null; }
        }
        /// <summary>
        /// Skips start elements, then reads three position values and four orientation values. With
        /// an array enumerator and start 1, the loop moves onto element 0, so the next MoveNext
        /// lands on element 1, the position x.
        /// </summary>
        public static void ParsePositionOrientation(System.Collections.IEnumerator enumerator, int start, out Vector3 position, out Quaternion orientation) {
            try {
                for (int i = 0; i < start; ++i) enumerator.MoveNext();

                enumerator.MoveNext();
                string posX = (string)enumerator.Current;
                enumerator.MoveNext();
                string posY = (string)enumerator.Current;
                enumerator.MoveNext();
                string posZ = (string)enumerator.Current;
                position = new Vector3(float.Parse(posX, CultureInfo.InvariantCulture), float.Parse(posY, CultureInfo.InvariantCulture), float.Parse(posZ, CultureInfo.InvariantCulture));

                enumerator.MoveNext();
                posX = (string)enumerator.Current;
                enumerator.MoveNext();
                posY = (string)enumerator.Current;
                enumerator.MoveNext();
                posZ = (string)enumerator.Current;
                enumerator.MoveNext();
                string posW = (string)enumerator.Current;

                // The four values go to the Quaternion constructor in read order, which Ogre takes
                // as w, x, y, z, matching the w-first order SerializeCameraNode writes.
                orientation = new Quaternion(float.Parse(posX, CultureInfo.InvariantCulture), float.Parse(posY, CultureInfo.InvariantCulture), float.Parse(posZ, CultureInfo.InvariantCulture), float.Parse(posW, CultureInfo.InvariantCulture));
                // Normalising gives a unit rotation even when the stored values drift from length
                // one.
                orientation.Normalise();
            }
            catch (Exception e) {
                // Reset puts the enumerator back before the first element so the same seven fields
                // can be collected for the log message; array enumerators support Reset.
                enumerator.Reset();
                for (int i = 0; i < start; ++i) enumerator.MoveNext();
                StringBuilder sb = new StringBuilder();
                // The seven fields are joined without separators in the logged text.
                for (int i = 0; i < 7; ++i) { enumerator.MoveNext(); sb.Append(enumerator.Current); }

                LogManager.Singleton.LogMessage(LogMessageLevel.LML_CRITICAL, "LevelDefinition: Parameter '" + sb.ToString() + "' could not be parsed to a Vector3 and Quaternion. " + Environment.NewLine + e.ToString());
                position = Vector3.ZERO;
                orientation = Quaternion.IDENTITY;
            }
        }

        /// <summary>
        /// Overwrites camera_shots.txt in the location folder with one line per shot, in dictionary
        /// enumeration order.
        /// </summary>
        public void SaveCameraShots() {
            string filename = Path.Combine(name, "camera_shots.txt");
            StreamWriter writer = new StreamWriter(filename);

            foreach (var i in CameraShots)
                SerializeCameraShot(writer, i.Key, i.Value);

            writer.Close();
        }
        /// <summary>
        /// Writes "name=node,node,...\r\n"; an empty list gives "name=\r\n", which ResetCameraShots
        /// reads back as a shot with no nodes, since empty entries are removed when splitting.
        /// </summary>
        public static void SerializeCameraShot(TextWriter sb, string name, IList<CameraSpline.CameraNode> cameraNodes) {
            sb.Write(name);
            char stringSplitChars = '=';
            if (cameraNodes.Count > 0)
                foreach (var i in cameraNodes) {
                    sb.Write(stringSplitChars);
                    // The first node follows '='; every later node is preceded by the node
                    // separator ','.
                    stringSplitChars = SPLIT_CHARS_NODE[0];
                    SerializeCameraNode(sb, i);
                }
            else sb.Write(stringSplitChars);
            sb.Write("\r\n");
        }
        /// <summary>
        /// Writes the nine-field node form that ParseNode reads: time, position, orientation in w x
        /// y z order and FOVy in radians, all in invariant culture so decimal points survive any
        /// system locale.
        /// </summary>
        public static void SerializeCameraNode(TextWriter sb, CameraSpline.CameraNode cameraNode) {
            sb.Write(cameraNode.PanningTime.ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Position[0].ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Position[1].ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Position[2].ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Orientation.w.ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Orientation.x.ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Orientation.y.ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.Orientation.z.ToString(CultureInfo.InvariantCulture));
            sb.Write(SPLIT_CHARS_PARAMETER[0]);
            sb.Write(cameraNode.FOVy.ValueRadians.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the stream in exactly the order SaveLocationState writes it, so any field added to
        /// one side must be added at the same place in the other. The location is loaded without
        /// groups, activated in game mode and then filled in. If it is already cached with
        /// protagonist groups, the write-once setter throws.
        /// </summary>
        public static Location LoadLocationState(byte[] gameState, IronPython.Runtime.PythonDictionary status) {
            Mogre.LogManager.Singleton.LogMessage("Deserialize");
            MainClass.SetLoadingState(LoadingInfo.State.Deserializing);
            // The stream is opened read-only over the given bytes.
            MemoryStream ms = new MemoryStream(gameState, false);
            BinaryFormatter bf = new BinaryFormatter();
            // Type lookup during deserialization goes through GameData.SavegameBinder.
            bf.Binder = new GameData.SavegameBinder();
            // version number
            int i = (int)bf.Deserialize(ms);
            // location de-serialization
            string locationname = (string)bf.Deserialize(ms);
            // Loaded as non-persistent, without protagonist groups and without particles; status
            // is passed to the constructor only when the location is not cached yet.
            Location location = Load(locationname, false, false, false, status);
            // Both flags are set before activation and the mode switch; the explicit
            // ForceFadeDefault calls come after deserialization has finished.
            SongManager.IgnoreNextForceFadeCall = true;
            AmbientManager.IgnoreNextForceFadeCall = true;
            // Activate returns the location, so SetMode acts on the mode selector it has just
            // created.
            location.Activate(false).ModeSelector.SetMode(typeof(ModeGame));
            MainClass.SetLoadingText(Data.Lang("loading_savegame"));
            MainClass.SetLoadingState(LoadingInfo.State.LoadGameState);
            // io+sh de-serialization
            location.ProtagonistGroups = (ProtagonistGroups)bf.Deserialize(ms);
            // the following states need to be finally deserialized before re-initialisation of interactions
            // pathfinding de-serialization
            location.RailCam.Context = (string)bf.Deserialize(ms);
            // Goes through the Context setter, which rebuilds the light and fog and pushes shader
            // values for the saved context.
            location.Context = (string)bf.Deserialize(ms);
            location.Pathfinder.Context = (string)bf.Deserialize(ms);
            // The interaction manager built by the constructor is kept and only its usedOptions
            // dictionary is replaced.
            location.interactionManager.usedOptions = (IronPython.Runtime.PythonDictionary)bf.Deserialize(ms);
            // BackgroundInteractions is replaced outright by the deserialized object.
            location.BackgroundInteractions = (BackgroundInteractions)bf.Deserialize(ms);
            location.Pathfinder.CurrentContextConfiguration = (List<KeyValuePair<string, string>>)bf.Deserialize(ms);
            // Python-Data de-serialization (add slots here)
            Python.Instance.Set("team", bf.Deserialize(ms));
            // The saved __dict__ of the script "data" object is handed back together with the
            // current "data" object.
            Python.Instance.Call("SetActSettingsData", Python.Instance.Get<object>("data"), bf.Deserialize(ms));
            object triggerAreas = bf.Deserialize(ms);
            object triggers = bf.Deserialize(ms);
            // Trigger areas and triggers are read in the order they were written and passed to the
            // "Actions" scope together.
            Python.Instance.Call("SetTriggerData", "Actions", triggerAreas, triggers);

            MainClass.SetLoadingState(LoadingInfo.State.LoadMeshes);
            // Mesh facets need FinishDeserialization after being read; the other facet collections
            // below are read to keep the stream position in step with the save order.
            System.Collections.ICollection rootFacets = (System.Collections.ICollection)bf.Deserialize(ms);
            foreach (MeshFacet facet in rootFacets) {
                facet.FinishDeserialization();
            }

            MainClass.SetLoadingState(LoadingInfo.State.LoadSkeletons);
            // Skeleton, look, newprot, reflection, particle and colour collections follow in the
            // same order StoreFacets writes them.
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //anim
            
            MainClass.SetLoadingState(LoadingInfo.State.LoadMisc);
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //look
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //newprot
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //reflection
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //particle
            rootFacets = (System.Collections.ICollection)bf.Deserialize(ms); //colour
            // Runtime Scripting de-serialization
            Python.Instance.TryCall("Deserialize", null, true, bf.Deserialize(ms));
            // The last slot is the script data, passed to the script function "Deserialize" before
            // the stream is closed.
            ms.Close();

            Mogre.LogManager.Singleton.LogMessage("Done Deserialize");
            // The music and ambient fades run only after the whole save game has been restored.
            SongManager.ForceFadeDefault();
            AmbientManager.ForceFadeDefault();
            return location;
        }
        /// <summary>
        /// Writes the save game in a fixed order: version, name, groups, context strings,
        /// interactions, pathfinder configuration, script data, seven facet collections and runtime
        /// script data. LoadLocationState reads the same order.
        /// </summary>
        public byte[] SaveLocationState() {
            // Scripts get a chance to prepare their state before anything is written.
            Python.Instance.TryCall("PrepareSerialization", null, true);
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            // The version is written as an int, since the loader casts the first object to int.
            uint version = 0;
            bf.Serialize(ms, (int)version); // version
            // location serialization
            bf.Serialize(ms, name);
            // io+sh serialization
            bf.Serialize(ms, protagonistGroups);
            // the following states need to be cleaned up (i.e. serialized in a final state)
            // before the game crashes (e.g. pygame script flow redirection)
            // pathfinding serialization
            bf.Serialize(ms, RailCam.Context);
            // Writes currentContext through the property, so an unset context is stored as null.
            bf.Serialize(ms, Context);
            bf.Serialize(ms, Pathfinder.Context);
            bf.Serialize(ms, interactionManager.usedOptions);
            bf.Serialize(ms, BackgroundInteractions);
            bf.Serialize(ms, Pathfinder.CurrentContextConfiguration);
            // Python-Data serialization (add slots here)
            bf.Serialize(ms, Python.Instance.Get<string>("team"));
            // The attribute dictionary of the script "data" object is stored rather than the
            // object itself, matching what the loader passes to SetActSettingsData.
            object dataContextFieldStorage = IronPython.Runtime.Operations.PythonOps.GetBoundAttr(Python.CODE_CONTEXT, Python.Instance.Get<object>("data"), "__dict__");
            bf.Serialize(ms, dataContextFieldStorage);
            // Trigger areas come before triggers, the order the loader reads them.
            bf.Serialize(ms, Python.Instance.Get<object>("triggerAreas", "Actions"));
            bf.Serialize(ms, Python.Instance.Get<object>("triggers", "Actions"));
            // facet serialization
            StoreFacets(bf, ms, "mesh");
            // Facet types must keep this order: mesh, anim, look, newprot, reflection, particle,
            // colour, matching the reads in LoadLocationState.
            StoreFacets(bf, ms, "anim");
            StoreFacets(bf, ms, "look");
            StoreFacets(bf, ms, "newprot");
            StoreFacets(bf, ms, "reflection");
            StoreFacets(bf, ms, "particle");
            StoreFacets(bf, ms, "colour");
            // Runtime Scripting serialization
            object runtimeSerialization = Python.Instance.TryCall("Serialize", null, true);
            // Script data must be null or a Dictionary<string, object>; any other type aborts
            // saving. Null is written as int 0, so the loader always finds a value in this slot.
            if (runtimeSerialization != null && !(runtimeSerialization is Dictionary<string, object>))
                throw new Exception("Error during savegame creation: Script serliazation failed (" + (runtimeSerialization == null ? "null" : runtimeSerialization.GetType().ToString()) + ")");
            else
                bf.Serialize(ms, (runtimeSerialization != null ? runtimeSerialization : (int)0));
            // Finish serialization
            ms.Capacity = (int)ms.Length;
            // Trimming Capacity to Length makes the buffer returned by GetBuffer exactly as long
            // as the written data.
            return ms.GetBuffer();
        }
        /// <summary>
        /// Writes the facets of one type as an array; a null collection becomes an empty array, so
        /// the loader always finds a collection in this slot.
        /// </summary>
        private void StoreFacets(IFormatter formatter, Stream stream, string typename) {
            ICollection<IFacet> rootFacets = GameObject.GetFacets(typename);
            // Copying into a new array means the stored collection is a snapshot independent of
            // the collection GameObject returns.
            IFacet[] rootFacetsArr = (rootFacets == null) ? (new IFacet[]{ }) : new List<IFacet>(rootFacets).ToArray();
            formatter.Serialize(stream, rootFacetsArr);
        }
    }
}
