// Stand-in for the Mogre renderer (Ogre3D for .NET): resources, resource pointers and the resource manager base.
// Only the members the game calls; a resource is a named entry in its manager's registry.
using System;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>A shared pointer to a resource. One instance per resource: managers hand out the registered one.</summary>
    public class ResourcePtr : IDisposable
    {
        static long nextHandle = 1;

        readonly string name;
        readonly string group;
        long handle;
        bool loaded;
        internal ResourceManager _manager;

        internal ResourcePtr(string name, string group)
        {
            this.name = name;
            this.group = group;
            handle = System.Threading.Interlocked.Increment(ref nextHandle);
        }

        public string Name { get { return name; } }
        public string Group { get { return group; } }
        public bool IsLoaded { get { return loaded; } }
        public bool IsNull { get { return handle == 0; } }
        public IntPtr NativePtr { get { return new IntPtr(handle); } }
        public bool IsDisposed { get { return handle == 0; } }

        public void Load()
        {
            if (loaded || IsNull)
                return;
            LoadImpl();
            loaded = true;
        }

        public void Unload()
        {
            if (!loaded)
                return;
            UnloadImpl();
            loaded = false;
        }

        /// <summary>Work done when the resource is loaded (reading its file, for instance).</summary>
        protected virtual void LoadImpl() { }

        /// <summary>Work done when the resource is unloaded.</summary>
        protected virtual void UnloadImpl() { }

        /// <summary>
        /// Releases this pointer. While the resource is still registered with its manager the
        /// manager keeps it alive, as Ogre's shared pointers do; once removed, it is gone.
        /// </summary>
        public void Dispose()
        {
            if (_manager != null)
                return;
            _destroy();
        }

        /// <summary>Called when the resource leaves its manager for good.</summary>
        internal virtual void _destroy()
        {
            Unload();
            handle = 0;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>The resource itself as Mogre exposes it behind a pointer (Material, Font).</summary>
    public class Resource
    {
        internal readonly ResourcePtr _ptr;

        internal Resource(ResourcePtr ptr)
        {
            _ptr = ptr;
        }

        public string Name { get { return _ptr.Name; } }
    }

    /// <summary>A registry of resources by name. Names are case-sensitive, as in Ogre.</summary>
    public class ResourceManager
    {
        static readonly List<ResourceManager> managers = new List<ResourceManager>();

        readonly Dictionary<string, ResourcePtr> resources = new Dictionary<string, ResourcePtr>();
        // Registration order, for a stable iteration.
        readonly List<ResourcePtr> ordered = new List<ResourcePtr>();

        internal ResourceManager()
        {
            lock (managers)
                managers.Add(this);
        }

        /// <summary>Every manager created so far (the resource group manager clears groups through them).</summary>
        internal static IEnumerable<ResourceManager> _managers
        {
            get { lock (managers) return managers.ToArray(); }
        }

        /// <summary>The resource of that name, or null when there is none.</summary>
        public ResourcePtr GetByName(string name)
        {
            ResourcePtr r;
            if (name != null && resources.TryGetValue(name, out r))
                return r;
            return null;
        }

        public void Remove(string name)
        {
            ResourcePtr r;
            if (name == null || !resources.TryGetValue(name, out r))
                return;
            resources.Remove(name);
            ordered.Remove(r);
            r._manager = null;
        }

        /// <summary>
        /// Ogre unloads the resources nobody but the manager holds. The stand-in does not count
        /// references, so every resource counts as referenced and stays as it is.
        /// </summary>
        public void UnloadUnreferencedResources(bool reloadableOnly)
        {
        }

        public ResourceMapIterator GetResourceIterator()
        {
            return new ResourceMapIterator(ordered.ToArray());
        }

        /// <summary>Registers a resource; a duplicate name throws, as in Ogre.</summary>
        internal void _add(ResourcePtr r)
        {
            if (resources.ContainsKey(r.Name))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): Resource with the name " + r.Name + " already exists.");
            resources.Add(r.Name, r);
            ordered.Add(r);
            r._manager = this;
        }

        internal IEnumerable<ResourcePtr> _all
        {
            get { return ordered.ToArray(); }
        }

        /// <summary>Removes and destroys every resource of a group.</summary>
        internal void _removeGroup(string group)
        {
            foreach (ResourcePtr r in ordered.ToArray())
            {
                if (r.Group == group)
                {
                    Remove(r.Name);
                    r._destroy();
                }
            }
        }

        /// <summary>Loads every resource of a group, telling the listener of each.</summary>
        internal void _loadGroup(string group, ResourceGroupManager listener)
        {
            foreach (ResourcePtr r in ordered.ToArray())
            {
                if (r.Group == group && !r.IsLoaded)
                {
                    listener._fireResourceLoadStarted(r);
                    r.Load();
                    listener._fireResourceLoadEnded();
                }
            }
        }

        internal void _unloadGroup(string group)
        {
            foreach (ResourcePtr r in ordered.ToArray())
                if (r.Group == group)
                    r.Unload();
        }

        public class ResourceMapIterator
        {
            readonly ResourcePtr[] items;
            int index = -1;

            internal ResourceMapIterator(ResourcePtr[] items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                if (index < items.Length)
                    index++;
                return index < items.Length;
            }

            public ResourcePtr Current
            {
                get { return index >= 0 && index < items.Length ? items[index] : null; }
            }
        }
    }
}
