/*
 * Drives a rail camera by blending predefined cameras: the ground point of the followed target is
 * located inside a quad of four cameras, its bilinear coordinates are recovered, and position,
 * orientation and field of view are interpolated from the quad's corners. The definitions come
 * from the Python dictionary 'rail_camera', organised as setups whose subsetups hold cameras and
 * quads; Context picks the setup and SetCamera picks the subsetup and quad on each positional
 * update. When the chosen subsetup changes, Advance blends from a snapshot of the old view to the
 * new one over SUB_INTERPOLATION_TIME. Layered parameter lookups, an optional on-screen
 * visualization of camera triggers and a writer that saves edited cameras back into rail_camera.py
 * all share the same current setup, subsetup and quad fields.
 */
using System;
using System.Collections.Generic;
using Mogre;
using IronPython.Runtime;
using Ceville.GameObjects;
using System.Diagnostics;
using System.IO;
using System.Collections;

namespace Ceville
{
    /// <summary>
    /// Keeps the current setup, subsetup and quad as state between frames; callers feed positions
    /// through AdvanceProtagonistCamera or Advance, and results reach the base camera only through
    /// SetCamera(PythonDictionary).
    /// </summary>
    public class CameraInterpolation : CameraAbstract
    {
        /// <summary>
        /// Length of the blend from the old subsetup's view to the new one, in the same units as
        /// the time passed to Advance; with steps of 0.5 a blend lasts four steps.
        /// </summary>
        public const float SUB_INTERPOLATION_TIME = 2f;

        /// <summary>
        /// Used for its folder name when rewriting rail_camera.py, for its protagonist groups and
        /// as the owner of visualization meshes.
        /// </summary>
        private Location location;

        /// <summary>
        /// Snapshot of the displayed camera taken when the subsetup changes; it is the fixed start
        /// of the blend Advance runs toward showCam.
        /// </summary>
        private PythonDictionary lastSubCam = new PythonDictionary();
        private PythonDictionary data; //local copy of the rail_camera definition
        private string context; //name of the current setup
        private string subcontext; //name of the current subsetup (as opposed to the one declared in the subsetup, which is either same, or the default subsetup...)
        private PythonDictionary setup; //iterator to current setup (data)
        private PythonDictionary subsetup; //iterator to current subsetup (data)
        /// <summary>
        /// Also the key into subsetup['quads'], whose value holds the per-quad parameters read by
        /// GetParameter and GetAggregatedParameter.
        /// </summary>
        private PythonTuple quad; //iterator to vertex tuple of current quad (subsetup)
        /// <summary>
        /// Scratch results of the two edge blends in SetCamera, reused on every call.
        /// </summary>
        private PythonDictionary tempCam1 = new PythonDictionary();
        private PythonDictionary tempCam2 = new PythonDictionary();
        /// <summary>
        /// Camera computed from the current position before any subsetup blend; Advance applies it
        /// directly once no blend is running.
        /// </summary>
        private PythonDictionary showCam = new PythonDictionary();
        /// <summary>
        /// Output of the blend between lastSubCam and showCam while a subsetup change is in
        /// progress.
        /// </summary>
        private PythonDictionary interCam = new PythonDictionary();
        /// <summary>
        /// Elapsed time of the current subsetup blend; positive infinity ends a blend at once.
        /// </summary>
        private float lastSubInterpolation;
        /// <summary>
        /// Length of the current blend; 0 means no blend, since 0 &gt;= 0 makes Advance apply
        /// showCam directly.
        /// </summary>
        private float lastSubInterpolationTime;

        /// <summary>
        /// The setup and subsetup whose closeup is being ignored; they are set and cleared
        /// together, and a non-null ignoreCloseupSetup is what IgnoreCloseup reports as true.
        /// </summary>
        private PythonDictionary ignoreCloseupSetup;
        private PythonDictionary ignoreCloseupSubSetup;
        /// <summary>
        /// Subsetup forced through the Manual property; while set, SetCamera uses it instead of
        /// searching by position.
        /// </summary>
        private PythonDictionary manualSubSetup;

        /// <summary>
        /// True while trigger boxes and labels are shown; changed through Visualize.
        /// </summary>
        private bool visualized;
        /// <summary>
        /// One-shot request consumed by the next Advance, which ends any running blend.
        /// </summary>
        private bool suppressCurrentInterpolation = false;

        /// <summary>
        /// Last camera dictionary applied to the base camera, so it refers to showCam or interCam;
        /// Position, Orientation and FOVy read from it and subsetup changes snapshot it into
        /// lastSubCam.
        /// </summary>
        private PythonDictionary hyperCam;

        /// <summary>
        /// Group the target was last computed for; a change makes AdvanceProtagonistCamera jump to
        /// the new target instead of trailing it.
        /// </summary>
        private ProtagonistGroup lastProtagonistGroup;
        /// <summary>
        /// Lagging target point whose x and z feed the rail camera; it stays within 3 units of the
        /// live target.
        /// </summary>
        private Vector3 lastTarget;

        /// <summary>
        /// Corner rotation found for each quad by GetRot. Keyed by the quad's corner trigger points
        /// and emptied on Reset.
        /// </summary>
        private Dictionary<PythonTuple, int> rots = new Dictionary<PythonTuple, int>();

        /// <summary>
        /// Keeps the location for later file and group access, then loads the camera data through
        /// Reset.
        /// </summary>
        public CameraInterpolation(Location location)
            : base(location)
        {
            this.location = location;
            Reset();
        }

        /// <summary>
        /// Reloads 'rail_camera' from Python and returns every selection, blend and override to its
        /// empty state; the previous setup name is kept if it still exists, otherwise the first
        /// dictionary-valued setup is chosen, and any exception switches to a built-in single-quad
        /// definition.
        /// </summary>
        public void Reset()
        {
            // Rotations are cached by trigger points of the old data, so they are rebuilt for the
            // reloaded definition.
            rots.Clear();
            // Must run before setup is cleared, because HideVisualization walks the current
            // setup's cameras; visualized itself stays true, so the Context setter later shows the
            // new setup.
            if (visualized) HideVisualization();

            // Remembered so the same setup name can be reselected after reloading.
            string lastContext = context;

            // Cleared first so that assigning Context = lastContext below is not skipped by the
            // setter's equality check.
            context = null;
            subcontext = null;
            setup = null;
            subsetup = null;
            quad = null;
            // Emptied so the Context setter does not call Advance with a camera built from the old
            // data.
            showCam.clear();
            if (hyperCam != null) hyperCam.clear();
            lastSubInterpolation = 0;
            lastSubInterpolationTime = 0;
            ignoreCloseupSetup = null;
            ignoreCloseupSubSetup = null;
            manualSubSetup = null;

            try
            {
                // Any exception raised while reading 'rail_camera' or selecting a setup is caught
                // below and replaced by the fallback definition.
                data = Python.Instance.Get<PythonDictionary>("rail_camera");
                if (data.__contains__(lastContext))
                {
                    // Previous railcam setup in new location is the same name as old setup, --> use that
                    this.Context = lastContext;
                }
                else
                {
                    /* iterate over all rail camera setups by the order they are defined in the file */
                    foreach (object context in data.keys())
                    {
                        object setup = data[context];

                        // Only dictionary values under string keys count as setups; other
                        // top-level entries are skipped here but remain visible to the top-level
                        // parameter lookups.
                        if (setup is PythonDictionary && context is string)
                        {
                            this.Context = context as string;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Builds a minimal definition: setup 'default' with one subsetup named 'default',
                // one quad over cameras 1 to 4, and four cameras sharing one pose that differ only
                // in their trigger points.
                Console.WriteLine("Error during Railcam Reset. Will use a fallback");
                //Fallback for invalid rail_camera.py.
                PythonDictionary content = new PythonDictionary();
                PythonDictionary defaultSetup = new PythonDictionary();
                PythonDictionary defaultSubsetup = new PythonDictionary();
                PythonTuple subsetups = new PythonTuple(defaultSubsetup);
                PythonDictionary quads = new PythonDictionary();
                PythonDictionary cameras = new PythonDictionary();
                PythonDictionary[] cams = new PythonDictionary[] { new PythonDictionary(), new PythonDictionary(), new PythonDictionary(), new PythonDictionary() };

                content["default"] = defaultSetup;
                defaultSetup["subsetups"] = subsetups;

                defaultSubsetup["name"] = "default";
                defaultSubsetup["light"] = "default";
                defaultSubsetup["navigation"] = "default";
                defaultSubsetup["visible"] = new PythonTuple();

                defaultSubsetup["quads"] = quads;
                // The quad key lists camera ids 1, 2, 3 and 4, matching the keys given to the
                // cameras below.
                quads[new PythonTuple(new int[] { 1, 2, 3, 4 })] = new PythonDictionary();

                defaultSubsetup["cameras"] = cameras;

                // Triggers come from i / 2 and i % 2, so i = 0..3 give (0,0), (0,1), (1,0) and
                // (1,1), stored under ids 1..4.
                for (int i = 0; i < 4; ++i)
                {
                    cams[i]["pos"] = new Vector3(-135.2946f, 289.8327f, 2413.816f);
                    cams[i]["quat"] = new Quaternion(0.4635891f, -0.05244686f, 0.8748645f, 0.123426f);
                    cams[i]["fov"] = 1.00702f;
                    cams[i]["trigger"] = new Vector2(i / 2, i % 2);
                    cams[i]["z"] = 100f;
                    cameras[i + 1] = cams[i];
                }
                data = content;
                // context was cleared above, so this assignment always passes the setter's
                // equality check and performs the full switch.
                this.Context = "default";
            }
        }

        /// <summary>
        /// Name of the active setup; a new name switches setup and drops subsetup, quad, blend,
        /// closeup and manual state, while a name without a dictionary value is only reported to
        /// the console and changes nothing.
        /// </summary>
        public string Context
        {
            get { return context; }
            set
            {
                // Reassigning the current name does nothing, so subsetup and blend state survive.
                if (this.context == value) return;

                // An unknown name yields null here, which the check below treats like a
                // non-dictionary value.
                object setup = data.get(value, null);

                if ((setup == null) || (!(setup is PythonDictionary)))
                {
                    Console.WriteLine("Could not change railcam context to '" + value + "': No such railcam setup.");
                    return;
                }

                // Hidden before setup changes, because HideVisualization destroys the meshes of
                // whatever setup is current.
                if (this.visualized) HideVisualization();

                this.context = value;
                this.setup = setup as PythonDictionary;
                this.subsetup = null;
                this.subcontext = null;
                this.quad = null;
                this.lastSubInterpolation = 0;
                this.lastSubInterpolationTime = 0;
                this.ignoreCloseupSetup = null;
                this.ignoreCloseupSubSetup = null;
                this.manualSubSetup = null;

                // Builds trigger boxes for the new setup; the Advance(0) that follows takes the
                // no-blend branch because both blend timers were just set to 0, and runs only once
                // showCam has been filled by an earlier SetCamera.
                if (this.visualized) ShowVisualization();

                /* show camera _immediately_ (no interpolation)... */
                if (showCam.__len__() > 0)
                    Advance(0);
            }
        }
        /// <summary>
        /// Name of the subsetup chosen by the last SetCamera, read from its 'name' entry; null
        /// after a context switch until a position is processed.
        /// </summary>
        public string Subcontext { get { return subcontext; } }

        /// <summary>
        /// Write-only switch that shows or destroys trigger boxes for the current setup; assigning
        /// the current value again does nothing.
        /// </summary>
        public bool Visualize
        {
            set
            {
                if (visualized == value) return;
                visualized = value;
                if (visualized) ShowVisualization();
                else HideVisualization();
            }
        }

        /// <summary>
        /// Returns the cameras dictionary of the subsetup owning the camera whose visualization
        /// mesh has the given id, or null; only cameras given a 'mesh' entry by ShowVisualization
        /// can match.
        /// </summary>
        internal PythonDictionary GetSubContextCameras(string visualizationId)
        {
            PythonTuple subsetups = (PythonTuple)setup["subsetups"];
            foreach (PythonDictionary subsetup in subsetups)
            {
                PythonDictionary cameras = (PythonDictionary)subsetup["cameras"];
                foreach (object key in cameras.keys())
                {
                    PythonDictionary cam = cameras[key] as PythonDictionary;
                    MeshFacet where = (MeshFacet)cam["mesh"];
                    if (where == null) continue;
                    if (where.Id == visualizationId)
                        return cameras;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetSubContextCameras but returns the matching camera dictionary itself,
        /// which is the object held inside data, so changes to it are what WriteCameraDefinition
        /// later writes.
        /// </summary>
        internal PythonDictionary GetCamera(string visualizationId)
        {
            PythonTuple subsetups = (PythonTuple)setup["subsetups"];
            foreach (PythonDictionary subsetup in subsetups)
            {
                PythonDictionary cameras = (PythonDictionary)subsetup["cameras"];
                foreach (object key in cameras.keys())
                {
                    PythonDictionary cam = cameras[key] as PythonDictionary;
                    MeshFacet where = (MeshFacet)cam["mesh"];
                    if (where == null) continue;
                    if (where.Id == visualizationId)
                        return cam;
                }
            }
            return null;
        }

        /// <summary>
        /// These read the last camera applied by SetCamera(PythonDictionary), so they include any
        /// running subsetup blend.
        /// </summary>
        public Vector3 Position { get { return (Vector3)hyperCam["pos"]; } }
        public Quaternion Orientation { get { return (Quaternion)hyperCam["quat"]; } }
        public float FOVy { get { return (float)hyperCam["fov"]; } }





        #region CameraDefinition.Write Helpers

        /// <summary>
        /// Rewrites rail_camera.py in the location's folder: lines are copied to a .tmp file, and
        /// each block between '#CAMERAS setup/subsetup' and its '#/CAMERAS setup/subsetup' end tag
        /// is replaced by the cameras now in memory; on success the original becomes .bak and the
        /// .tmp takes its name.
        /// </summary>
        internal void WriteCameraDefinition()
        {
            string inputPath = System.IO.Path.Combine(this.location.Name, "rail_camera.py");
            string outputPath = System.IO.Path.Combine(this.location.Name, "rail_camera.py.tmp");
            StreamReader src = new StreamReader(inputPath);
            StreamWriter dst = new StreamWriter(outputPath, false);
            // Subsetups already written; a second marker for the same subsetup raises an error,
            // and after copying, every subsetup in memory that never appeared is reported.
            HashSet<PythonDictionary> processed = new HashSet<PythonDictionary>();
            try
            {
                string line;
                while ((line = src.ReadLine()) != null)
                {
                    dst.WriteLine(line);
                    // The marker line has already been copied above, so the regenerated block
                    // follows it.
                    if (line.StartsWith("#CAMERAS "))
                    {
                        // The text after '#CAMERAS ' must split on '/' into exactly a setup name
                        // and a subsetup name, e.g. '#CAMERAS hall/entry'.
                        string[] setupsubsetup = line.Substring("#CAMERAS ".Length).Split(new char[] { '/' });
                        if (setupsubsetup.Length != 2) throw new Exception("Invalid camera tag: '" + line + "'");
                        PythonDictionary setup = data[setupsubsetup[0]] as PythonDictionary;
                        PythonDictionary subsetup = null;
                        foreach (PythonDictionary ss in (setup["subsetups"] as PythonTuple))
                        {
                            if (((string)ss["name"]) != setupsubsetup[1]) continue;
                            subsetup = ss;
                            break;
                        }
                        // With an unknown subsetup nothing is skipped, so the old camera block in
                        // the file is copied through unchanged.
                        if (subsetup == null)
                        {
                            Console.WriteLine("Note: Camera setup in current rail_camera.py not found in memory: " + setupsubsetup[0] + "/" + setupsubsetup[1]);
                        }
                        else
                        {
                            string end_tag = "#/CAMERAS " + setupsubsetup[0] + "/" + setupsubsetup[1];

                            while ((line = src.ReadLine()) != null && line.Trim() != end_tag) ; // Skip old ones, write new ones...
                            // Reaching end of file without the end tag aborts the rewrite through
                            // the catch below.
                            if (line == null) throw new Exception("End tag not found: '" + end_tag + "'");

                            // Writes a Python dictionary literal with one entry per camera; the
                            // text for pos, quat and trigger depends on the string form of those
                            // Mogre values after the 'Mogre.' prefix.
                            dst.WriteLine("        'cameras':");
                            dst.WriteLine("        {");

                            PythonDictionary cameras = subsetup["cameras"] as PythonDictionary;
                            PythonList cams = new PythonList(Python.CODE_CONTEXT, cameras.keys());
                            // Camera ids are sorted with Python ordering, so the written block
                            // keeps the same order between saves.
                            cams.sort(Python.CODE_CONTEXT, new Dictionary<string, object>());

                            foreach (object camId in cams)
                            {
                                PythonDictionary cam = cameras[camId] as PythonDictionary;
                                dst.WriteLine("          " + camId + ":");
                                dst.WriteLine("          {");
                                // Only pos, quat, fov, trigger and z are written; runtime entries
                                // such as 'mesh' stay out of the file.
                                dst.WriteLine("            'pos':Mogre." + cam["pos"] + ",");
                                dst.WriteLine("            'quat':Mogre." + cam["quat"] + ",");
                                dst.WriteLine("            'fov':" + cam["fov"] + ",");
                                dst.WriteLine("            'trigger':Mogre." + cam["trigger"] + ",");
                                dst.WriteLine("            'z':" + cam["z"] + ",");
                                dst.WriteLine("          },");

                            }
                            dst.WriteLine("        }");
                            // The end tag is written back so the next save finds the block again.
                            dst.WriteLine(end_tag);
                            // The duplicate check follows the write, and its exception aborts the
                            // save through the catch below.
                            if (!processed.Add(subsetup)) throw new Exception("Dupliate subsetup: " + setupsubsetup[0] + "/" + setupsubsetup[1]);
                        }
                    }
                }
                // Both streams are closed here because the files are renamed below.
                dst.Close();
                src.Close();

                // Checks every setup in data for subsetups that no marker covered and prints a
                // note for each.
                foreach (object settingsObject in this.data.values())
                {
                    if (settingsObject is PythonDictionary)
                    {
                        PythonDictionary settings = settingsObject as PythonDictionary;
                        foreach (PythonDictionary subsetup in (settings["subsetups"] as PythonTuple))
                        {
                            if (!processed.Contains(subsetup))
                            {
                                Console.WriteLine("SubSetup " + subsetup["name"] + " appears to have been removed! Please verify by pressing 'y': ");
                            }
                        }
                    }
                }
                // Keeps one backup: an older .bak is deleted, the current file becomes .bak and
                // the .tmp file becomes rail_camera.py.
                File.Delete(inputPath + ".bak");
                File.Move(inputPath, inputPath + ".bak");
                File.Move(outputPath, inputPath);
            }
            catch (Exception e)
            {
                // An exception raised before the renames leaves rail_camera.py as it was; both
                // streams are closed here.
                Console.WriteLine("Error during WriteCameraDefinition: " + e.ToString());
                dst.Close();
                src.Close();
            }
        }

        #endregion



        #region Subcontext handling

        /* Returns true if the quad given by 'enclosingQuad' (don't bother if null; just check 'newSubsetup != null')
         * is enclosing and is either the first enclosing one, or a closeup. */
        private bool CheckInsideSubsetup(PythonDictionary subSetup, Vector2 ppp, ref PythonTuple enclosingQuad, ref PythonDictionary newSubsetup)
        {
            // A non-closeup subsetup is searched only while no quad has been found, so the first
            // ordinary subsetup with an enclosing quad keeps it; a closeup is always searched and
            // returns true on a hit, ending the caller's loop. Within an ordinary subsetup later
            // enclosing quads overwrite earlier ones, and false is returned so later subsetups may
            // still supply a closeup.
            bool closeup = IsCloseup(subSetup);
            if (!closeup && enclosingQuad != null) return closeup;
            PythonDictionary cameras = (PythonDictionary)subSetup["cameras"];
            // Each quad key is a tuple of four camera ids whose trigger points form its corners.
            foreach (PythonTuple quad in ((PythonDictionary)subSetup["quads"]).keys())
            {
                Vector2 c1 = (Vector2)((PythonDictionary)cameras.get(quad[0]))["trigger"];
                Vector2 c2 = (Vector2)((PythonDictionary)cameras.get(quad[1]))["trigger"];
                Vector2 c3 = (Vector2)((PythonDictionary)cameras.get(quad[2]))["trigger"];
                Vector2 c4 = (Vector2)((PythonDictionary)cameras.get(quad[3]))["trigger"];

                // Splits the quad along the diagonal from the first to the third corner into two
                // triangles, so the corners must be listed in order around the quad.
                if (
                    Mogre.Math.PointInTri2D(ppp, c1, c2, c3) ||
                    Mogre.Math.PointInTri2D(ppp, c1, c3, c4)
                )
                {
                    enclosingQuad = quad;
                    newSubsetup = subSetup;
                    if (closeup) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when 'closeup' is present and reads as true according to Is.
        /// </summary>
        private static bool IsCloseup(PythonDictionary subSetup)
        {
            bool? b = Is(subSetup, "closeup");
            return b != null && (bool)b;
        }

        /// <summary>
        /// Three-way flag reader: null when the dictionary, the name or the entry is missing, true
        /// for a boolean true or a string equal to 'true' ignoring case (e.g. 'True'), and false
        /// for anything else, such as 'yes' or 1.
        /// </summary>
        private static bool? Is(PythonDictionary subSetup, string name)
        {
            if (subSetup == null || name == null) return null;
            object closeupObject = subSetup.get(name, null);
            if (closeupObject == null) return null;
            bool? b = (closeupObject is bool && (bool)closeupObject) ||
                    ((closeupObject is string) && ("true".Equals(closeupObject as string, StringComparison.CurrentCultureIgnoreCase)));
            return b;
        }

        /// <summary>
        /// Reading reports whether a closeup is being ignored; setting true records the current
        /// setup and subsetup as the ignored pair and leaves manual mode, setting false forgets the
        /// pair, and setting true before any subsetup is chosen only prints a message.
        /// </summary>
        public bool IgnoreCloseup
        {
            get
            {
                return ignoreCloseupSetup != null;
            }
            set
            {
                if (value)
                {
                    if (setup == null || subsetup == null)
                    {
                        Console.WriteLine("Can not ignore closeup if no camera setup was chosen");
                        return;
                    }
                    // SetCamera compares this pair by reference, so it holds only while the same
                    // setup object stays active.
                    ignoreCloseupSetup = setup;
                    ignoreCloseupSubSetup = subsetup;
                    manualSubSetup = null;
                }
                else
                {
                    ignoreCloseupSetup = null;
                    ignoreCloseupSubSetup = null;
                }
            }
        }

        /// <summary>
        /// Write-only; the flag is cleared by the next Advance once it has ended the running blend.
        /// </summary>
        public bool SuppressCurrentInterpolation
        {
            set
            {
                this.suppressCurrentInterpolation = value;
            }
        }

        /// <summary>
        /// Forces the subsetup with the given name and drops any ignored closeup; a name matching
        /// no subsetup of the current setup turns manual mode off, since the field is cleared
        /// before the search.
        /// </summary>
        public string Manual
        {
            set
            {
                if (setup == null)
                {
                    Console.WriteLine("Can not set manual subsetup with if no camera setup was chosen");
                    return;
                }
                this.manualSubSetup = null;
                foreach (PythonDictionary ss in (PythonTuple)setup["subsetups"])
                {
                    if (((string)ss["name"]) != value) continue;
                    manualSubSetup = ss;
                    ignoreCloseupSetup = null;
                    ignoreCloseupSubSetup = null;
                    break;
                }
            }
        }

        /// <summary>
        /// An explicit 'ignorable' entry decides; without one, a subsetup counts as ignorable
        /// exactly when it is a closeup.
        /// </summary>
        public bool Ignorable
        {
            get
            {
                bool? ig = Is(subsetup, "ignorable");
                return ((ig != null && (bool)ig) || (ig == null && IsCloseup(subsetup)));
            }
        }

        /// <summary>
        /// Chooses subsetup and quad for the ground point (x, y) and fills showCam. The manual
        /// subsetup wins if set; otherwise a closeup quad enclosing the point, then the first
        /// ordinary subsetup with an enclosing quad, skipping an ignored closeup and 'manual'
        /// subsetups other than the current one. With no enclosing quad, the nearest quad edge is
        /// used and the camera is blended along it.
        /// </summary>
        private void SetCamera(float x, float y)
        {
            PythonDictionary cameras = null;
            // Starts as the current subsetup's cameras, which are needed first to clear the
            // markers of the previous quad.
            if (subsetup != null) cameras = (PythonDictionary)subsetup.get("cameras");

            if (visualized)
            {
                // Strips the '*' markers from the previous quad's corner labels; TrimEnd removes
                // every trailing '*' and leaves unmarked labels alone, so this also covers the two
                // markers set in the edge case.
                if (quad != null)
                {
                    var t1 = GameObject.Get(((MeshFacet)((PythonDictionary)cameras.get(quad[0]))["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t1.Text = t1.Text.TrimEnd('*');
                    var t2 = GameObject.Get(((MeshFacet)((PythonDictionary)cameras.get(quad[1]))["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t2.Text = t2.Text.TrimEnd('*');
                    var t3 = GameObject.Get(((MeshFacet)((PythonDictionary)cameras.get(quad[2]))["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t3.Text = t3.Text.TrimEnd('*');
                    var t4 = GameObject.Get(((MeshFacet)((PythonDictionary)cameras.get(quad[3]))["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t4.Text = t4.Text.TrimEnd('*');
                }
                SceneTextFacet debugBox = GameObject.Get("__CR/debugBox").GetFacet<SceneTextFacet>();
                if (debugBox == null)
                {
                    MeshFacet mFacet = new MeshFacet("__CR/debugBox", "box.mesh", Vector3.ZERO, Quaternion.IDENTITY);
                    mFacet.SetScale(new Vector3(0.4f, 0.4f, 0.4f));
                    mFacet.__Material = "ground_walkablemesh";
                    debugBox = new SceneTextFacet("__CR/debugBox", "cam");
                    debugBox.container.ClampToViewportDistance = 0;
                }
                debugBox.Text = "cam";
            }
            // newSubsetup starts as the current subsetup and newQuad as null; the searches below
            // overwrite them.
            Vector2 P = new Vector2(x, y);
            PythonDictionary newSubsetup = subsetup;
            PythonTuple newQuad = null;
            // While a closeup is ignored, the ignore is dropped once the setup has changed, no
            // subsetup is active, or the point has left every quad of the ignored subsetup, so
            // entering that closeup again re-triggers it.
            if (ignoreCloseupSetup != null)
            {
                if (setup != ignoreCloseupSetup || subsetup == null)
                {
                    ignoreCloseupSetup = null;
                    ignoreCloseupSubSetup = null;
                }
                else
                {
                    CheckInsideSubsetup(ignoreCloseupSubSetup, P, ref newQuad, ref newSubsetup);
                    if (newQuad == null)
                    {
                        ignoreCloseupSetup = null;
                        ignoreCloseupSubSetup = null;
                    }
                    else
                    {
                        // Still inside the ignored subsetup: the probe's results are discarded so
                        // the normal search starts fresh and skips that subsetup.
                        newQuad = null;
                        newSubsetup = subsetup;
                    }
                }
            }
            // Manual mode takes the first key of the subsetup's quads regardless of position;
            // CalcParameters clamps f and e to 0..1, so points outside that quad give parameters
            // pinned to its border.
            if (manualSubSetup != null)
            {
                newSubsetup = manualSubSetup;
                newQuad = (PythonTuple)System.Linq.Enumerable.First(((PythonDictionary)manualSubSetup["quads"]).keys());
            }
            else
                foreach (PythonDictionary ss in (PythonTuple)setup["subsetups"])
                {
                    // The ignored closeup is never re-entered by the search while the ignore
                    // lasts.
                    if (ignoreCloseupSubSetup == ss)
                        continue;
                    // Subsetups flagged 'manual' are reachable only through Manual, except the
                    // current one, which may keep itself.
                    if (ss != subsetup)
                    {
                        bool? m = Is(ss, "manual");
                        if (m != null && (bool)m) continue;
                    }
                    // True means a closeup quad encloses the point and nothing later can override
                    // it.
                    bool inside = CheckInsideSubsetup(ss, P, ref newQuad, ref newSubsetup);
                    if (inside) break;
                }

            if (newQuad != null)
            {
                // On a subsetup change the displayed camera is copied into lastSubCam (hyperCam
                // blended with itself at 0) before showCam is overwritten, and a new blend of
                // SUB_INTERPOLATION_TIME starts from it; no blend starts when there was no
                // subsetup.
                if (newSubsetup != this.subsetup && this.subsetup != null)
                {
                    Interpolate(hyperCam, hyperCam, 0, ref lastSubCam);
                    lastSubInterpolation = 0;
                    lastSubInterpolationTime = SUB_INTERPOLATION_TIME;
                }
                // Corners must come from the new subsetup's cameras, since quad ids refer to
                // cameras of their own subsetup.
                if (newSubsetup != this.subsetup && newSubsetup != null) cameras = (PythonDictionary)newSubsetup.get("cameras");

                PythonDictionary[] nodes = new PythonDictionary[4];
                nodes[0] = (PythonDictionary)cameras.get(newQuad[0]);
                nodes[1] = (PythonDictionary)cameras.get(newQuad[1]);
                nodes[2] = (PythonDictionary)cameras.get(newQuad[2]);
                nodes[3] = (PythonDictionary)cameras.get(newQuad[3]);

                // rot selects which corner plays P1 in CalcParameters, the others following
                // cyclically.
                int rot = GetRot(newQuad, nodes);

                float f, e;
                // (f, e) = (0,0) is corner rot+2, (1,0) corner rot+3, (0,1) corner rot+1 and (1,1)
                // corner rot; the first two blends run along e on opposite edges and the last
                // blends those along f, so each corner camera is reproduced exactly at its corner.
                CalcParameters(new Vector2(x, y), nodes, rot, out f, out e);
                Interpolate(nodes[(3 + rot) % 4], nodes[(0 + rot) % 4], e, ref tempCam1);
                Interpolate(nodes[(2 + rot) % 4], nodes[(1 + rot) % 4], e, ref tempCam2);
                Interpolate(tempCam2, tempCam1, f, ref showCam);

                // Places helper boxes U, V, X and Y on the quad edges at linear fractions f and e
                // of the corner mesh positions and marks the four corner labels with '*'.
                if (visualized)
                {
                    IWorldpositionFacet U = GameObject.Get("__CR/U").GetFacet<IWorldpositionFacet>();
                    if (U == null)
                    {
                        U = new MeshFacet("__CR/U", "box.mesh", Vector3.ZERO, Quaternion.IDENTITY);
                        ((MeshFacet)U).SetScale(new Vector3(0.2f, 0.2f, 0.2f));
                        ((MeshFacet)U).__Material = "ground_walkablemesh";
                        new SceneTextFacet("__CR/U", "U");
                    }
                    IWorldpositionFacet V = GameObject.Get("__CR/V").GetFacet<IWorldpositionFacet>();
                    if (V == null)
                    {
                        V = new MeshFacet("__CR/V", "box.mesh", Vector3.ZERO, Quaternion.IDENTITY);
                        ((MeshFacet)V).SetScale(new Vector3(0.2f, 0.2f, 0.2f));
                        ((MeshFacet)V).__Material = "ground_walkablemesh";
                        new SceneTextFacet("__CR/V", "V");
                    }
                    IWorldpositionFacet X = GameObject.Get("__CR/X").GetFacet<IWorldpositionFacet>();
                    if (X == null)
                    {
                        X = new MeshFacet("__CR/X", "box.mesh", Vector3.ZERO, Quaternion.IDENTITY);
                        ((MeshFacet)X).SetScale(new Vector3(0.2f, 0.2f, 0.2f));
                        ((MeshFacet)X).__Material = "ground_walkablemesh";
                        new SceneTextFacet("__CR/X", "X");
                    }
                    IWorldpositionFacet Y = GameObject.Get("__CR/Y").GetFacet<IWorldpositionFacet>();
                    if (Y == null)
                    {
                        Y = new MeshFacet("__CR/Y", "box.mesh", Vector3.ZERO, Quaternion.IDENTITY);
                        ((MeshFacet)Y).SetScale(new Vector3(0.2f, 0.2f, 0.2f));
                        ((MeshFacet)Y).__Material = "ground_walkablemesh";
                        new SceneTextFacet("__CR/Y", "Y");
                    }

                    // Example: f = 0.25 puts U a quarter of the way from corner rot+2 toward
                    // corner rot+3.
                    U.Position = (float)f * ((MeshFacet)nodes[(3 + rot) % 4]["mesh"]).Position + (1 - (float)f) * ((MeshFacet)nodes[(2 + rot) % 4]["mesh"]).Position;
                    V.Position = (float)f * ((MeshFacet)nodes[(0 + rot) % 4]["mesh"]).Position + (1 - (float)f) * ((MeshFacet)nodes[(1 + rot) % 4]["mesh"]).Position;
                    X.Position = (float)e * ((MeshFacet)nodes[(0 + rot) % 4]["mesh"]).Position + (1 - (float)e) * ((MeshFacet)nodes[(3 + rot) % 4]["mesh"]).Position;
                    Y.Position = (float)e * ((MeshFacet)nodes[(1 + rot) % 4]["mesh"]).Position + (1 - (float)e) * ((MeshFacet)nodes[(2 + rot) % 4]["mesh"]).Position;

                    var t1 = GameObject.Get(((MeshFacet)nodes[0]["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t1.Text += '*';
                    var t2 = GameObject.Get(((MeshFacet)nodes[1]["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t2.Text += '*';
                    var t3 = GameObject.Get(((MeshFacet)nodes[2]["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t3.Text += '*';
                    var t4 = GameObject.Get(((MeshFacet)nodes[3]["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t4.Text += '*';
                }
                // Commits the choice; subcontext follows the new subsetup's 'name'.
                this.quad = newQuad;
                this.subsetup = newSubsetup;
                this.subcontext = subsetup["name"] as string;
                return;
            }

            { //Not inside any quad: find the nearest one.
                // Searches all quads of subsetups without a boolean true 'closeup' entry; each
                // quad contributes its four edges, and the closest edge sets quad, subsetup and
                // position along it. The record starts at float.MaxValue, so any finite distance
                // replaces it.
                Pair<PythonDictionary, PythonDictionary> nearestTwinCams = null;
                float? nearestDist = float.MaxValue;
                float nearestPoint = -1;
                PythonTuple nearestQuad = null;
                foreach (PythonDictionary ss in (PythonTuple)setup["subsetups"])
                {
                    object closeupObject = ss.get("closeup", null);
                    if (closeupObject != null && closeupObject is bool && (bool)closeupObject == true) continue;
                    cameras = ss["cameras"] as PythonDictionary;
                    foreach (PythonTuple quadIndices in (ss["quads"] as PythonDictionary).keys())
                    {
                        foreach (Pair<PythonDictionary, PythonDictionary> pair in new Pair<PythonDictionary, PythonDictionary>[]
                            { 
                                new Pair<PythonDictionary, PythonDictionary>(cameras[quadIndices[0]] as PythonDictionary, cameras[quadIndices[1]] as PythonDictionary),
                                new Pair<PythonDictionary, PythonDictionary>(cameras[quadIndices[1]] as PythonDictionary, cameras[quadIndices[2]] as PythonDictionary),
                                new Pair<PythonDictionary, PythonDictionary>(cameras[quadIndices[2]] as PythonDictionary, cameras[quadIndices[3]] as PythonDictionary),
                                new Pair<PythonDictionary, PythonDictionary>(cameras[quadIndices[3]] as PythonDictionary, cameras[quadIndices[0]] as PythonDictionary)
                            })
                        {
                            // Pair.Equals ignores order, so an edge equal to the current record,
                            // such as one shared by neighbouring quads, is not measured again.
                            if (pair.Equals(nearestTwinCams)) continue;
                            float parameter;
                            // parameter is the fraction along the edge, from pair.One toward
                            // pair.Two, of the point closest to P.
                            float dist = Distance(P, (Vector2)pair.One["trigger"], (Vector2)pair.Two["trigger"], out parameter);
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearestTwinCams = pair;
                                nearestQuad = quadIndices;
                                nearestPoint = parameter;
                                newSubsetup = ss;
                            }
                        }
                    }
                }
                // Same snapshot and blend start as in the enclosed case when the nearest edge
                // belongs to another subsetup.
                if (newSubsetup != this.subsetup && this.subsetup != null)
                {
                    Interpolate(hyperCam, hyperCam, 0, ref lastSubCam);
                    lastSubInterpolation = 0;
                    lastSubInterpolationTime = SUB_INTERPOLATION_TIME;
                }

                // Only the two edge cameras contribute, weighted by the projection fraction as
                // eased by Interpolate.
                Interpolate(nearestTwinCams.One, nearestTwinCams.Two, nearestPoint, ref showCam);
                if (visualized)
                {
                    var t1 = GameObject.Get(((MeshFacet)nearestTwinCams.One["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t1.Text += '*';
                    var t2 = GameObject.Get(((MeshFacet)nearestTwinCams.Two["mesh"]).Id).GetFacet<SceneTextFacet>();
                    t2.Text += '*';
                    GameObject.Get("__CR/debugBox").GetFacet<SceneTextFacet>().Text = "cam (edge)";
                }
                // quad is the full quad owning the edge, so parameter lookups and the next marker
                // cleanup use all four of its corners.
                this.quad = nearestQuad;
                this.subsetup = newSubsetup;
                this.subcontext = subsetup["name"] as string;
            }
        }

        /// <summary>
        /// Inverts the bilinear map P = P3 + f(P4-P3) + e(P2-P3) + ef(P1-P2+P3-P4), returning f and
        /// e clamped to 0..1. Requiring R + fS to be parallel to T + fU, i.e. their 2D cross
        /// product to vanish, gives a f² + b f + c = 0; e then follows from either component.
        /// </summary>
        private static void CalcParameters(Vector2 P, PythonDictionary[] nodes, int rot, out float f, out float e)
        {
            Vector2 P1 = (Vector2)nodes[(0 + rot) % 4]["trigger"];
            Vector2 P2 = (Vector2)nodes[(1 + rot) % 4]["trigger"];
            Vector2 P3 = (Vector2)nodes[(2 + rot) % 4]["trigger"];
            Vector2 P4 = (Vector2)nodes[(3 + rot) % 4]["trigger"];
            Vector2 R = P - P3;
            Vector2 S = P3 - P4;
            Vector2 T = P2 - P3;
            Vector2 U = P1 - P2 + S;
            float a = S.y * U.x - U.y * S.x;
            float b = R.y * U.x + S.y * T.x - T.y * S.x - U.y * R.x;
            float c = R.y * T.x - T.y * R.x;

            float x1, x2;

            // When |a| <= 0.01, as for a parallelogram where U is zero, the equation is solved as
            // linear. Example: P1=(1,1), P2=(0,1), P3=(0,0), P4=(1,0), P=(0.25,0.75) give U=(0,0),
            // a=0, b=1, c=-0.25, so f=0.25; O=(0,1), so e=0.75.
            if (a <= 0.01 && a >= -0.01)
            {
                f = -c / b;
            }
            else
            {
                // A negative discriminant is raised to 0 so the square root stays defined, and of
                // the two roots the one nearer 0.5 is taken.
                x1 = b * b - 4 * a * c; if (x1 < 0) x1 = 0;
                float q = Mogre.Math.Sqrt(x1);
                x1 = (-b + q) / (2 * a);
                x2 = (-b - q) / (2 * a);
                f = System.Math.Abs(x1 - 0.5) < System.Math.Abs(x2 - 0.5) ? x1 : x2;
            }
            if (f > 1) f = 1; if (f < 0) f = 0;
            Vector2 O = T + f * U;
            // Divides by the larger component of O to avoid a divisor near zero; for a vertical O
            // only the y components are used.
            e = System.Math.Abs(O.x) > System.Math.Abs(O.y) ? (R.x + f * S.x) / O.x : (R.y + f * S.y) / O.y;
            if (e > 1) e = 1; if (e < 0) e = 0;

        }

        /* Tries to find the correct rotation of the quad to be used. Caches 'rot' in 'rots' for faster subsequent execution. */
        private int GetRot(PythonTuple quad, PythonDictionary[] nodes)
        {
            int rot;
            // The cache key is the tuple of the four trigger points, so quads with identical
            // corner triggers share one entry.
            PythonTuple key = new PythonTuple(new object[] { nodes[0]["trigger"], nodes[1]["trigger"], nodes[2]["trigger"], nodes[3]["trigger"] });
            if (rots.TryGetValue(key, out rot)) return rot;

            rot = 0;
            for (; rot < 4; ++rot)
            {
                float f, e;
                Vector2 A = (Vector2)nodes[0]["trigger"];
                Vector2 B = (Vector2)nodes[1]["trigger"];
                Vector2 C = (Vector2)nodes[2]["trigger"];
                Vector2 D = (Vector2)nodes[3]["trigger"];
                // The bilinear map sends (0.5, 0.5) to the average of the four corners for any
                // rotation, so a rotation is accepted when inverting that average yields f and e
                // within 0.1 of 0.5; rotations are tried from 0 and the first passing one is
                // cached.
                CalcParameters((new Vector2(A.x + B.x + C.x + D.x, A.y + B.y + C.y + D.y)) * 0.25f, nodes, rot, out f, out e);
                if ((System.Math.Abs(e - 0.5) < 0.1) && (System.Math.Abs(f - 0.5) < 0.1))
                {
                    rots.Add(key, rot);
                    return rot;
                }
            }
            // If no rotation passes, 0 is used and also cached, so the message appears once per
            // quad until Reset.
            Console.WriteLine("Error in CameraInterpolation quad " + quad + ": no possible rot found");
            rots.Add(key, 0);
            return 0;
        }

        #endregion

        /// <summary>
        /// Per-frame entry with a ground position: chooses subsetup and quad for (x, z), then
        /// advances any subsetup blend by time and applies the result.
        /// </summary>
        internal void Advance(float time, float x, float z)
        {
            SetCamera(x, z);
            this.Advance(time);
        }

        /// <summary>
        /// True while a subsetup blend is still running and a closeup is being ignored.
        /// </summary>
        internal bool IsInterpolatingIgnoredCloseup { get { return lastSubInterpolation < lastSubInterpolationTime && IgnoreCloseup; } }

        /// <summary>
        /// Applies showCam directly when no blend is running; otherwise adds time to the elapsed
        /// blend time and applies the eased mix of lastSubCam and showCam. Example: 0.5 into a
        /// blend of length 2 gives p = 0.25, which Interpolate eases to about 0.146.
        /// </summary>
        internal void Advance(float time)
        {
            // Infinite elapsed time makes the check below treat the blend as finished; the flag is
            // then consumed.
            if (suppressCurrentInterpolation)
            {
                lastSubInterpolation = float.PositiveInfinity;
                suppressCurrentInterpolation = false;
            }
            // With both timers at 0 after a reset or context switch, 0 >= 0 holds and showCam is
            // applied unblended.
            if (lastSubInterpolation >= lastSubInterpolationTime)
            {
                SetCamera(showCam);
                return;
            }
            lastSubInterpolation += time;
            // p may exceed 1 on the last step; Interpolate clamps it, so that frame lands exactly
            // on showCam.
            float p = lastSubInterpolation / lastSubInterpolationTime;
            Interpolate(lastSubCam, showCam, p, ref interCam);
            SetCamera(interCam);
        }

        /// <summary>
        /// Collects every value for name from the current quad's parameters, then the subsetup, the
        /// setup and the top-level data. If the first collected element is '$OVERRIDE$' after a
        /// level, collection stops and the list is returned without it; e.g. a quad value
        /// ('$OVERRIDE$', 'a') yields ['a']. Only the first element is checked, so a marker takes
        /// effect only at the highest level that contributes values.
        /// </summary>
        internal IList<object> GetAggregatedParameter(string name)
        {
            List<object> aggregate = new List<object>();

            // Mods to current quad overrule current subsetup [cameras, quad]
            if (subsetup != null) GetConditionalParameter((PythonDictionary)((PythonDictionary)subsetup["quads"])[quad], name, aggregate);
            // 'Override' flag allows to clear all lower levels...
            if (aggregate.Count > 0 && ("$OVERRIDE$".Equals(aggregate[0]))) return aggregate.GetRange(1, aggregate.Count - 1);

            // Mods to current subsetup overrule setup [light, move/nav, visible]
            GetConditionalParameter(subsetup, name, aggregate);
            // 'Override' flag allows to clear all lower levels...
            if (aggregate.Count > 0 && ("$OVERRIDE$".Equals(aggregate[0]))) return aggregate.GetRange(1, aggregate.Count - 1);

            // Mods to current setup overrule rest [cameras]
            GetConditionalParameter(setup, name, aggregate);
            // 'Override' flag allows to clear all lower levels...
            if (aggregate.Count > 0 && ("$OVERRIDE$".Equals(aggregate[0]))) return aggregate.GetRange(1, aggregate.Count - 1);

            // This is the data that is valid, when the cutscene starts.
            GetConditionalParameter(data, name, aggregate);

            // Without an override, values from all four levels are returned, highest level first.
            return aggregate;
        }

        /// <summary>
        /// Returns the first value found for name, searching the quad's parameters, then subsetup,
        /// setup and top-level data; it expects SetCamera to have chosen a subsetup and quad, since
        /// the quad lookup indexes subsetup directly.
        /// </summary>
        internal object GetParameter(string name)
        {
            object o;
            o = GetConditionalParameter((PythonDictionary)((PythonDictionary)subsetup["quads"])[quad], name, null);
            if (o != null) return o; // Camera [, quad]
            o = GetConditionalParameter(subsetup, name, null);
            if (o != null) return o; // Light, Move/Nav, Visible
            o = GetConditionalParameter(setup, name, null);
            if (o != null) return o; // (cameras)
            o = GetConditionalParameter(data, name, null);
            if (o != null) return o;
            return null;
        }
 
        /// <summary>
        /// Looks only at the current subsetup; null when none is chosen or nothing applies.
        /// </summary>
        internal object GetSubsetupParameter(string name)
        {
            return GetConditionalParameter(subsetup, name, null);
        }

        /// <summary>
        /// Follows the average position of the current protagonist group: the target trails the
        /// live average by at most 3 units, jumps when the group changes, and its x and z drive
        /// Advance.
        /// </summary>
        public void AdvanceProtagonistCamera(float time)
        {
            if (this.location.ProtagonistGroups.CurrentGroup == null || this.location.ProtagonistGroups.CurrentGroup.Protagonists.Count == 0)
                return; // no active protagonist group, or group empty...

            Vector3 target = Vector3.ZERO;
            int count = 0;
            foreach (string protagonistId in this.location.ProtagonistGroups.CurrentGroup.Protagonists)
            {
                // count includes each protagonist of the group, so the sum is divided by the group
                // size.
                count++;
                MeshFacet lf = GameObject.Get(protagonistId).GetFacet<MeshFacet>();
                if (lf != null && lf.SceneNodeInt != null)
                {
                    Vector3 position = lf.Position;

                    // With a live scene node, the skeleton root bone's world position, rotated by
                    // the mesh orientation, is added to the mesh position, so the target follows
                    // the root bone.
                    Vector3 positionInt = lf.Orientation.ToRotationMatrix() * (lf.EntityInt.Skeleton.RootBone.WorldPosition);
                    target = target + position + positionInt;
                }
                else
                {
                    // A protagonist without a mesh facet ends the whole update for this frame.
                    if (lf == null)
                    {
                        Console.WriteLine("Protagonist " + protagonistId + " has no entity!");
                        return;
                    }

                    // Without its own scene node, the entity's parent node position is used, plus
                    // the tag point's world position when there is one.
                    SceneNode sceneNode = lf.EntityInt.ParentSceneNode;
                    TagPoint tagPoint = lf.TagPoint;

                    if (tagPoint == null)
                    {
                        // empty tag...
                        target = target + sceneNode.Position;
                    }
                    else
                    {
                        target = target + sceneNode.Position + tagPoint.WorldPosition;
                    }
                }
            }

            // Averages the summed positions; e.g. two protagonists at x = 0 and x = 4 give x = 2.
            target = target / (float)count;

            // A group change resets the trailing target to the new average at once.
            if (this.lastProtagonistGroup != location.ProtagonistGroups.CurrentGroup)
            {
                /* don't change target impetuously after group change */
                this.lastTarget = target;
                this.lastProtagonistGroup = this.location.ProtagonistGroups.CurrentGroup;
            }
            else
            {
                /* move target towards camera's original target */
                Vector3 delta = target - lastTarget;
                // Normalise makes delta a unit vector and returns its former length; beyond 3
                // units the target is pulled to exactly 3 units behind the live point, e.g.
                // lastTarget (0,0,0) and target (5,0,0) give lastTarget (2,0,0).
                float oldDistance = delta.Normalise();
                if (oldDistance > 3)
                    this.lastTarget = target - 3 * delta;
            }
            // World x and z are the rail camera's trigger coordinates, matching how
            // ShowVisualization places trigger boxes.
            Advance(time, lastTarget.x, lastTarget.z);
        }

        /// <summary>
        /// Resolves one entry of a definition dictionary: a dictionary value is a one-item
        /// conditional list, a non-tuple value is unconditional and returned, and a tuple is walked
        /// in order, plain elements always applying and dictionary elements applying when their
        /// 'condition' evaluates true, yielding their 'item'. Without aggregate the first applying
        /// item is returned; otherwise each is appended and aggregate returned, and with neither
        /// the result is null, which GetParameter reads as not found.
        /// </summary>
        private Object GetConditionalParameter(PythonDictionary dictionary, string name, List<Object> aggregate)
        {
            if (dictionary == null) return null;
            // A missing entry gives null, which takes the unconditional branch and is returned
            // without being added.
            object raw = dictionary.get(name);
           
            // Handle single conditional entry (probably the common case)
            if (raw is PythonDictionary) raw = new Object[] { raw };
            // Single unconditional entry is returned... (should not happen within PythonTuples (i.e. conditional list))
            else if (!(raw is PythonTuple)) { if (aggregate != null) if (raw != null) aggregate.Add(raw); return raw; }

            /* raw is a conditional list...*/
            IList<object> conditionalList = raw as IList<object>;
            foreach (object o in conditionalList)
            {
                object item;
                if (o is PythonDictionary)
                {
                    // Listelement is a guarded item...
                    PythonDictionary conditionalItem = o as PythonDictionary;
                    // Fetch the condition of item
                    object condition = conditionalItem.get("condition", null);
                    if (condition == null || !(condition is string))
                    {
                        Console.WriteLine("Error in rail cam definition: Conditional entry did not contain a condition. Accepting it as 'True'. Just remove the surrounding dictionary if that is what you want." + raw);
                    }
                    // if condition evaluates to 'False', skip this item and continue with next...
                    if (!Python.Instance.EvaluateCached<bool>(condition as string)) continue;
                    // get guarded value....
                    item = conditionalItem.get("item");
                }
                // Is given as unconditional value...
                else
                    item = o;
                // Either return value or aggregate list
                if (aggregate == null) return item;
                // An item that is a list contributes its elements one by one rather than as a
                // single value.
                if (item is IList<object>)
                    aggregate.AddRange((IList<object>)item);
                else
                    aggregate.Add(item);
                // And continue with next possibly guarded value...
            }
            // There was either no value in the list, or all items had a false condition
            return aggregate;
        }

        /// <summary>
        /// Creates a small box at (trigger.x, z, trigger.y) for every camera of every subsetup in
        /// the current setup, labels it with the first three letters of the subsetup name plus the
        /// camera id, and stores it in the camera's 'mesh' entry, which the mesh-id lookups, the
        /// '*' markers and HideVisualization rely on; any error is only logged.
        /// </summary>
        private void ShowVisualization()
        {
            try
            {
                PythonTuple subsetups = (PythonTuple)setup["subsetups"];
                foreach (PythonDictionary subsetup in subsetups)
                {
                    PythonDictionary cameras = (PythonDictionary)subsetup["cameras"];
                    foreach (object key in cameras.keys())
                    {
                        PythonDictionary cam = cameras[key] as PythonDictionary;
                        Vector2 triggerNSEW = (Vector2)cam["trigger"];
                        // Mesh ids join '$c', setup name, subsetup name and camera id, e.g.
                        // '$chall_entry_3'.
                        MeshFacet where = new MeshFacet("$c" + context + "_" + subsetup["name"] + "_" + key, location, "box.mesh", new Vector3(triggerNSEW.x, (float)Python.AsFloat(cam["z"]), triggerNSEW.y), Quaternion.IDENTITY);
                        where.__Material = "ground_walkablemesh";
                        where.SetScale(new Vector3(0.3f, 0.3f, 0.3f));
                        cam["mesh"] = where;
                        new SceneTextFacet(where.Id, ((string)subsetup["name"]).Substring(0, 3) + key.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during CameraInterpolation.ShowVisualization.\r\n" + e.ToString());
            }
        }

        /// <summary>
        /// Destroys the box of every camera in the current setup that has a 'mesh' entry; an error
        /// for one camera is logged and the loop goes on, and nothing happens when no setup is
        /// chosen.
        /// </summary>
        private void HideVisualization()
        {
            if (setup == null) return;
            try
            {
                PythonTuple subsetups = (PythonTuple)setup["subsetups"];
                foreach (PythonDictionary subsetup in subsetups)
                {
                    PythonDictionary cameras = (PythonDictionary)subsetup["cameras"];
                    foreach (object key in cameras.keys())
                    {
                        try
                        {
                            PythonDictionary cam = cameras[key] as PythonDictionary;
                            MeshFacet where = (MeshFacet)cam.get("mesh", null);
                            if (where == null) continue;
                            GameObject.Destroy(where.Id);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Error during CameraInterpolation.HideVisualization (1).\r\n" + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during CameraInterpolation.HideVisualization (2).\r\n" + e.ToString());
            }
        }


        /// <summary>
        /// Writes the blend of two cameras at p into result: fov, trigger and position per
        /// component and orientation by shortest-path Slerp, all with the eased weight, so p = 0
        /// copies in1 and p = 1 copies in2. While visualized it also blends 'z', writing 0 if
        /// either side lacks it, since SetCamera places the debug box at that height.
        /// </summary>
        private void Interpolate(PythonDictionary in1, PythonDictionary in2, float p, ref PythonDictionary result)
        {
            Vector2 v21 = (Vector2)in1["trigger"], v22 = (Vector2)in2["trigger"];
            Vector3 v31 = (Vector3)in1["pos"], v32 = (Vector3)in2["pos"];
            result["fov"] = interpolate(Python.AsFloat(in1["fov"]), Python.AsFloat(in2["fov"]), p);
            result["trigger"] = new Vector2(
                interpolate(v21.x, v22.x, p),
                interpolate(v21.y, v22.y, p)
            );
            result["pos"] = new Vector3(
                interpolate(v31.x, v32.x, p),
                interpolate(v31.y, v32.y, p),
                interpolate(v31.z, v32.z, p)
            );
            result["quat"] = Quaternion.Slerp(interpolate(0, 1, p), (Quaternion)in1["quat"], (Quaternion)in2["quat"], true);
            if (visualized)
            {
                if (!in1.__contains__("z") || !in2.__contains__("z"))
                {
                    result["z"] = 0;
                    return;
                }
                result["z"] = interpolate(Python.AsFloat(in1["z"]), Python.AsFloat(in2["z"]), p);
            }
        }

        /// <summary>
        /// Applies a camera dictionary to the base camera and remembers it as hyperCam; while
        /// visualized the debug box moves to the camera's trigger point at its 'z' height.
        /// </summary>
        private void SetCamera(PythonDictionary cam)
        {
            hyperCam = cam;
            if (visualized)
            {
                IWorldpositionFacet debugBox = GameObject.Get("__CR/debugBox").GetFacet<IWorldpositionFacet>();
                debugBox.Position = new Vector3(((Vector2)cam["trigger"]).x, (float)Python.AsFloat(cam["z"]), ((Vector2)cam["trigger"]).y);
            }
            base.Position = (Vector3)cam["pos"];
            base.Orientation = (Quaternion)cam["quat"];
            base.FOVy = (float)cam["fov"];
        }

        #region Math-Helpers

        /// <summary>
        /// Distance from point to the segment lineStart-lineEnd, with interpolationParameter the
        /// 0..1 fraction of the closest point. Example: segment (0,0)-(4,0), point (1,3): c1 = 4,
        /// c2 = 16, parameter 0.25, closest point (1,0), distance 3.
        /// </summary>
        private float Distance(Vector2 point, Vector2 lineStart, Vector2 lineEnd, out float interpolationParameter)
        {
            Vector2 v = lineEnd - lineStart;
            Vector2 w = point - lineStart;

            float c1, c2;
            // A projection before the start, including any point on a zero-length segment where c1
            // is 0, snaps to lineStart.
            if ((c1 = w.DotProduct(v)) <= 0)
            {
                interpolationParameter = 0;
                return Distance(point, lineStart);
            }
            // A projection at or past the end snaps to lineEnd.
            if ((c2 = v.DotProduct(v)) <= c1)
            {
                interpolationParameter = 1;
                return Distance(point, lineEnd);
            }

            interpolationParameter = c1 / c2;
            Vector2 Pb = lineStart + interpolationParameter * v;
            return Distance(point, Pb);
        }

        private float Distance(Vector2 point1, Vector2 point2)
        {
            return (point2 - point1).Length;
        }

        /// <summary>
        /// Eases a blend between f1 and f2: p is clamped to 0..1 and reshaped by a half sine so
        /// change starts and ends slowly; p = 0.5 stays 0.5, while p = 0.25 becomes about 0.146.
        /// </summary>
        private float interpolate(float f1, float f2, float p)
        {
            if (p > 1) p = 1; if (p < 0) p = 0;
            p = 0.5f * Mogre.Math.Sin(p * Mogre.Math.PI - Mogre.Math.PI * 0.5f) + 0.5f;
            return (f2 - f1) * p + f1;
        }

        /// <summary>
        /// Unordered pair used for quad edges: both values must be non-null, equality ignores order
        /// (also against a pair with swapped type arguments), and the hash adds both hashes so it
        /// agrees with that equality.
        /// </summary>
        [DebuggerDisplay("Pair {A}, {B}")]
        private class Pair<A, B>
        {
            private A one; private B two;
            public Pair(A one, B two)
            {
                if (one == null || two == null) throw new ArgumentNullException();
                this.one = one; this.two = two;
            }
            public A One { get { return one; } }
            public B Two { get { return two; } }

            public override bool Equals(object obj)
            {
                A one; B two;
                if (obj is Pair<A, B>) 
                { 
                    one = (obj as Pair<A, B>).One; two = (obj as Pair<A, B>).Two; 
                } 
                else if (obj is Pair<B, A>) 
                { 
                    one = (obj as Pair<B, A>).Two; two = (obj as Pair<B, A>).One; 
                }
                else 
                    return false;

                // Edge (a, b) equals edge (b, a), e.g. cameras 2 and 3 of one quad match cameras 3
                // and 2 of its neighbour.
                return (one.Equals(this.one) && two.Equals(this.two)) || (one.Equals(this.two) && two.Equals(this.one));
            }

            public override int GetHashCode()
            {
                return one.GetHashCode() + two.GetHashCode();
            }
        }

        #endregion
    }
}
