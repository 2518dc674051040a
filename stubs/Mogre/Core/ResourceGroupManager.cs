// Stand-in for the Mogre renderer (Ogre3D for .NET): resource groups, their locations (folders and
// Zip archives) and the parsing of their scripts when a group is initialised.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Mogre
{
    /// <summary>Holds the delegate types of the resource group events.</summary>
    public class ResourceGroupListener
    {
        public delegate void ResourceGroupScriptingStartedHandler(string groupName, uint scriptCount);
        public delegate void ScriptParseStartedHandler(string scriptName);
        public delegate void ScriptParseEndedHandler(string scriptName);
        public delegate void ResourceGroupLoadStartedHandler(string groupName, uint resourceCount);
        public delegate void ResourceLoadStartedHandler(ResourcePtr resource);
        public delegate void ResourceLoadEndedHandler();
        public delegate void WorldGeometryStageStartedHandler(string description);
        public delegate void WorldGeometryStageEndedHandler();
    }

    public class ResourceGroupManager
    {
        static ResourceGroupManager singleton;

        /// <summary>A folder ("FileSystem") or an archive ("Zip") that resources are read from.</summary>
        class Location
        {
            public string Name;
            public bool IsZip;
            public bool Recursive;
            // Zip entry names (full paths inside the archive, '/' separated), read when the location is added.
            public string[] Entries;

            /// <summary>File names the location offers, as resource names (relative paths).</summary>
            public IEnumerable<string> List()
            {
                if (IsZip)
                    return Entries.Where(e => !e.EndsWith("/") && (Recursive || e.IndexOf('/') < 0));
                if (!Directory.Exists(Name))
                    return new string[0];
                return Directory.GetFiles(Name, "*", Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Select(f => f.Substring(Name.Length).TrimStart(Path.DirectorySeparatorChar, '/'));
            }

            /// <summary>Opens a resource by name (case does not matter, as on the game's Windows), or null.</summary>
            public Stream Open(string fileName)
            {
                string wanted = fileName.Replace('\\', '/');
                if (IsZip)
                {
                    string entry = Entries.FirstOrDefault(e => string.Equals(e, wanted, StringComparison.OrdinalIgnoreCase))
                        ?? (Recursive || wanted.IndexOf('/') < 0
                            ? Entries.FirstOrDefault(e => !e.EndsWith("/") && string.Equals(e.Substring(e.LastIndexOf('/') + 1), wanted, StringComparison.OrdinalIgnoreCase) && (Recursive || e.IndexOf('/') < 0))
                            : null);
                    if (entry == null)
                        return null;
                    using (ZipArchive zip = ZipFile.OpenRead(Name))
                    {
                        ZipArchiveEntry e = zip.GetEntry(entry);
                        if (e == null)
                            return null;
                        MemoryStream copy = new MemoryStream();
                        using (Stream s = e.Open())
                            s.CopyTo(copy);
                        copy.Position = 0;
                        return copy;
                    }
                }
                string path = Path.Combine(Name, wanted.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path))
                    return File.OpenRead(path);
                foreach (string rel in List())
                    if (string.Equals(rel.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase)
                        || (Recursive && string.Equals(Path.GetFileName(rel), wanted, StringComparison.OrdinalIgnoreCase)))
                        return File.OpenRead(Path.Combine(Name, rel));
                return null;
            }
        }

        class Group
        {
            public string Name;
            public readonly List<Location> Locations = new List<Location>();
            public bool Initialised;
        }

        // Groups in creation order; names are case-sensitive, as in Ogre.
        readonly List<Group> groups = new List<Group>();

        ResourceGroupManager()
        {
            CreateGroup(DEFAULT_RESOURCE_GROUP_NAME);
            CreateGroup("Internal");
            CreateGroup("Autodetect");
        }

        public static ResourceGroupManager Singleton
        {
            // The manager is made here on first use, even before any Root exists; in Ogre it is
            // the Root constructor that creates the resource group manager.
            get { return singleton ?? (singleton = new ResourceGroupManager()); }
        }

        public static string DEFAULT_RESOURCE_GROUP_NAME { get { return "General"; } }

        public event ResourceGroupListener.ResourceGroupScriptingStartedHandler ResourceGroupScriptingStarted;
        public event ResourceGroupListener.ScriptParseStartedHandler ScriptParseStarted;
        public event ResourceGroupListener.ScriptParseEndedHandler ScriptParseEnded;
        public event ResourceGroupListener.ResourceGroupLoadStartedHandler ResourceGroupLoadStarted;
        public event ResourceGroupListener.ResourceLoadStartedHandler ResourceLoadStarted;
        public event ResourceGroupListener.ResourceLoadEndedHandler ResourceLoadEnded;
        public event ResourceGroupListener.WorldGeometryStageStartedHandler WorldGeometryStageStarted;
        public event ResourceGroupListener.WorldGeometryStageEndedHandler WorldGeometryStageEnded;

        Group FindGroup(string name)
        {
            return groups.FirstOrDefault(g => g.Name == name);
        }

        Group GetGroup(string name)
        {
            Group g = FindGroup(name);
            if (g == null)
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find a group named " + name + " in ResourceGroupManager");
            return g;
        }

        Group CreateGroup(string name)
        {
            Group g = new Group { Name = name };
            groups.Add(g);
            return g;
        }

        public void AddResourceLocation(string name, string locType, string resGroup)
        {
            AddResourceLocation(name, locType, resGroup, false);
        }

        /// <summary>Adds a folder ("FileSystem") or an archive ("Zip"); the group is created when new.</summary>
        public void AddResourceLocation(string name, string locType, string resGroup, bool recursive)
        {
            Location loc = new Location { Name = name, Recursive = recursive };
            if (locType == "Zip")
            {
                loc.IsZip = true;
                using (ZipArchive zip = ZipFile.OpenRead(name))
                    loc.Entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
            }
            else if (locType == "FileSystem")
            {
                if (!Directory.Exists(name))
                    throw new Exception("OGRE EXCEPTION(6:FileNotFoundException): '" + name + "' is not a file or directory in FileSystemArchive::load");
            }
            else
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find an archive factory to deal with archive of type " + locType + " in ArchiveManager::load");
            Group g = FindGroup(resGroup) ?? CreateGroup(resGroup);
            if (g.Locations.Any(l => l.Name == name))
                return;
            g.Locations.Add(loc);
            LogManager.Singleton.LogMessage("Added resource location '" + name + "' of type '" + locType + "' to resource group '" + resGroup + "'");
        }

        // Script kinds in the order Ogre's script loaders run.
        static readonly string[] scriptPatterns = { ".material", ".compositor", ".fontdef", ".particle", ".overlay" };

        /// <summary>Parses the group's scripts (materials, compositors, fonts, particles, overlays), once.</summary>
        public void InitialiseResourceGroup(string name)
        {
            Group g = GetGroup(name);
            if (g.Initialised)
                return;
            LogManager.Singleton.LogMessage("Initialising resource group " + name);
            List<KeyValuePair<string, Location>> scripts = new List<KeyValuePair<string, Location>>();
            // Only these five script kinds are looked for. Ogre instead parses the patterns of
            // every registered script loader, in each loader's loading order.
            foreach (string ext in scriptPatterns)
                foreach (Location loc in g.Locations)
                    foreach (string file in loc.List().OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        if (file.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                            scripts.Add(new KeyValuePair<string, Location>(file, loc));
            // Marked first: listeners render frames while the scripts are parsed.
            g.Initialised = true;
            if (ResourceGroupScriptingStarted != null)
                ResourceGroupScriptingStarted(name, (uint)scripts.Count);
            foreach (KeyValuePair<string, Location> script in scripts)
            {
                string scriptName = Path.GetFileName(script.Key);
                if (ScriptParseStarted != null)
                    ScriptParseStarted(scriptName);
                string text;
                using (Stream s = script.Value.Open(script.Key))
                using (StreamReader reader = new StreamReader(s))
                    text = reader.ReadToEnd();
                try
                {
                    ParseScript(Path.GetExtension(script.Key).ToLowerInvariant(), text, name);
                }
                catch (Exception e)
                {
                    // Ogre logs a faulty script and goes on with the next one.
                    LogManager.Singleton.LogMessage("Error in script " + scriptName + ": " + e.Message);
                }
                if (ScriptParseEnded != null)
                    ScriptParseEnded(scriptName);
            }
        }

        static void ParseScript(string extension, string text, string group)
        {
            switch (extension)
            {
                case ".material": MaterialManager.Singleton._parseScript(text, group); break;
                case ".compositor": CompositorManager.Singleton._parseScript(text, group); break;
                case ".fontdef": FontManager.Singleton._parseScript(text, group); break;
                case ".particle": ParticleSystemManager.Singleton._parseScript(text, group); break;
                case ".overlay": OverlayManager.Singleton._parseScript(text, group); break;
            }
        }

        /// <summary>Loads every declared resource of the group, initialising it first when needed.</summary>
        public void LoadResourceGroup(string name)
        {
            Group g = GetGroup(name);
            if (!g.Initialised)
                InitialiseResourceGroup(name);
            uint count = 0;
            foreach (ResourceManager m in ResourceManager._managers)
                count += (uint)m._all.Count(r => r.Group == name && !r.IsLoaded);
            if (ResourceGroupLoadStarted != null)
                ResourceGroupLoadStarted(name, count);
            foreach (ResourceManager m in ResourceManager._managers)
                m._loadGroup(name, this);
        }

        public void UnloadResourceGroup(string name)
        {
            GetGroup(name);
            foreach (ResourceManager m in ResourceManager._managers)
                m._unloadGroup(name);
        }

        /// <summary>
        /// Removes the group's resources but keeps its locations, so it can be
        /// initialised again. A group that does not exist yet has nothing to clear.
        /// </summary>
        public void ClearResourceGroup(string name)
        {
            // An unknown group is passed over quietly here, unlike Ogre, whose clearResourceGroup
            // throws an ItemIdentityException ("Cannot find a group named ...").
            Group g = FindGroup(name);
            if (g == null)
                return;
            RemoveResources(name);
            g.Initialised = false;
        }

        /// <summary>Removes the group's resources and the group itself.</summary>
        public void DestroyResourceGroup(string name)
        {
            Group g = GetGroup(name);
            RemoveResources(name);
            if (name == DEFAULT_RESOURCE_GROUP_NAME)
            {
                g.Initialised = false;
                g.Locations.Clear();
            }
            else
                groups.Remove(g);
        }

        void RemoveResources(string name)
        {
            // Overlays are not resources: they stay, as in Ogre.
            foreach (ResourceManager m in ResourceManager._managers)
                m._removeGroup(name);
        }

        internal void _fireResourceLoadStarted(ResourcePtr r)
        {
            if (ResourceLoadStarted != null)
                ResourceLoadStarted(r);
        }

        internal void _fireResourceLoadEnded()
        {
            if (ResourceLoadEnded != null)
                ResourceLoadEnded();
        }

        /// <summary>
        /// Opens a resource file from the locations of a group (of any group when null), or gives
        /// null when it is not there. The caller closes the stream.
        /// </summary>
        internal Stream _openResource(string fileName, string groupOrNull)
        {
            foreach (Group g in groups.ToArray())
            {
                if (groupOrNull != null && g.Name != groupOrNull)
                    continue;
                foreach (Location loc in g.Locations.ToArray())
                {
                    Stream s = loc.Open(fileName);
                    if (s != null)
                        return s;
                }
            }
            return null;
        }

        /// <summary>The group whose locations hold that file, or null.</summary>
        internal string _findGroupOf(string fileName)
        {
            foreach (Group g in groups.ToArray())
                foreach (Location loc in g.Locations.ToArray())
                {
                    Stream s = loc.Open(fileName);
                    if (s != null)
                    {
                        s.Dispose();
                        return g.Name;
                    }
                }
            return null;
        }
    }
}
