// Stand-in for the Mogre renderer (Ogre3D for .NET): the scene manager with its name registries
// (Ogre's rules: a duplicate name throws, an unknown name throws on Get), scene settings, and the
// ray cast against entity triangles that gives the picking render target its hit point.
using System;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>
    /// Keeps the scene's named cameras, entities, lights, particle systems, static geometry and
    /// scene nodes in one dictionary per kind. Creating throws on a duplicate name, getting throws
    /// on a null or unknown name, and the Destroy methods take an object out of its dictionary
    /// before destroying it. Ambient light, shadow, fog and sky box settings are only stored; the
    /// sky box checks its material through MaterialManager. _raycastTriangles normalises the ray
    /// direction and keeps the nearest hit over the matching entities and the static geometry.
    /// _destroy tears everything down once and then sets ptr to zero, so a later Dispose does
    /// nothing.
    /// </summary>
    public enum SceneType
    {
        ST_GENERIC = 1,
    }

    /// <summary>
    /// Only two of Ogre's shadow techniques are defined, each with Ogre's value.
    /// </summary>
    public enum ShadowTechnique
    {
        SHADOWTYPE_NONE = 0x00,
        SHADOWTYPE_STENCIL_MODULATIVE = 0x12,
    }

    public enum FogMode
    {
        FOG_NONE = 0,
        FOG_EXP = 1,
        FOG_EXP2 = 2,
        FOG_LINEAR = 3,
    }

    public class RenderQueueGroup
    {
        bool shadowsEnabled = true;

        internal RenderQueueGroup()
        {
        }

        public bool ShadowsEnabled
        {
            get { return shadowsEnabled; }
            set { shadowsEnabled = value; }
        }
    }

    public class RenderQueue
    {
        readonly Dictionary<byte, RenderQueueGroup> groups = new Dictionary<byte, RenderQueueGroup>();

        internal RenderQueue()
        {
        }

        /// <summary>The group of that id, made when first asked for.</summary>
        public RenderQueueGroup GetQueueGroup(byte qid)
        {
            RenderQueueGroup g;
            if (!groups.TryGetValue(qid, out g))
            {
                g = new RenderQueueGroup();
                groups.Add(qid, g);
            }
            return g;
        }
    }

    public class SceneManager : IDisposable
    {
        readonly string typeName;
        readonly string name;
        internal readonly SceneNode _rootNode;
        readonly Dictionary<string, SceneNode> sceneNodes = new Dictionary<string, SceneNode>();
        readonly Dictionary<string, Camera> cameras = new Dictionary<string, Camera>();
        readonly Dictionary<string, Entity> entities = new Dictionary<string, Entity>();
        readonly Dictionary<string, Light> lights = new Dictionary<string, Light>();
        readonly Dictionary<string, ParticleSystem> particleSystems = new Dictionary<string, ParticleSystem>();
        readonly Dictionary<string, StaticGeometry> staticGeometries = new Dictionary<string, StaticGeometry>();
        readonly RenderQueue renderQueue = new RenderQueue();
        long ptr = ScenePtr.Next();
        ColourValue ambientLight = ColourValue.Black;
        ColourValue shadowColour = new ColourValue(0.25f, 0.25f, 0.25f);
        ShadowTechnique shadowTechnique = ShadowTechnique.SHADOWTYPE_NONE;
        bool shadowCasterRenderBackFaces = true;
        float shadowFarDistance;
        FogMode fogMode = FogMode.FOG_NONE;
        ColourValue fogColour = ColourValue.White;
        float fogDensity = 0.001f, fogStart, fogEnd = 1;
        bool skyBoxEnabled;
        string skyBoxMaterial;
        float skyBoxDistance;

        internal SceneManager(string typeName, string instanceName)
        {
            this.typeName = typeName;
            name = instanceName;
            _rootNode = new SceneNode(this, "Ogre/SceneRoot");
        }

        public string Name { get { return name; } }

        public SceneNode RootSceneNode { get { return _rootNode; } }

        public RenderQueue RenderQueue { get { return renderQueue; } }

        public ColourValue AmbientLight
        {
            get { return ambientLight; }
            set { ambientLight = value; }
        }

        public ColourValue ShadowColour
        {
            get { return shadowColour; }
            set { shadowColour = value; }
        }

        public ShadowTechnique ShadowTechnique
        {
            get { return shadowTechnique; }
            set { shadowTechnique = value; }
        }

        public bool ShadowCasterRenderBackFaces
        {
            get { return shadowCasterRenderBackFaces; }
            set { shadowCasterRenderBackFaces = value; }
        }

        public float ShadowFarDistance
        {
            get { return shadowFarDistance; }
            set { shadowFarDistance = value; }
        }

        public void SetFog(FogMode mode, ColourValue colour, float expDensity, float linearStart, float linearEnd)
        {
            fogMode = mode;
            fogColour = colour;
            fogDensity = expDensity;
            fogStart = linearStart;
            fogEnd = linearEnd;
        }

        /// <summary>Throws, as Ogre does, when enabling with a material that does not exist.</summary>
        public void SetSkyBox(bool enable, string materialName, float distance)
        {
            if (enable && MaterialManager.Singleton.GetByName(materialName) == null)
                throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Sky box material '" + materialName + "' not found. in SceneManager::setSkyBox");
            skyBoxEnabled = enable;
            skyBoxMaterial = materialName;
            skyBoxDistance = distance;
        }

        #region scene nodes

        internal SceneNode _createSceneNode(string nodeName)
        {
            if (sceneNodes.ContainsKey(nodeName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): A scene node with the name " + nodeName + " already exists in SceneManager::createSceneNode");
            SceneNode n = new SceneNode(this, nodeName);
            sceneNodes.Add(nodeName, n);
            return n;
        }

        public SceneNode GetSceneNode(string nodeName)
        {
            SceneNode n;
            if (nodeName == null || !sceneNodes.TryGetValue(nodeName, out n))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): SceneNode '" + nodeName + "' not found. in SceneManager::getSceneNode");
            return n;
        }

        public void DestroySceneNode(string nodeName)
        {
            SceneNode n = GetSceneNode(nodeName);
            sceneNodes.Remove(nodeName);
            n._destroy();
        }

        internal void _forgetSceneNode(SceneNode n)
        {
            SceneNode registered;
            if (sceneNodes.TryGetValue(n.Name, out registered) && registered == n)
                sceneNodes.Remove(n.Name);
        }

        #endregion

        #region cameras

        public Camera CreateCamera(string cameraName)
        {
            if (cameras.ContainsKey(cameraName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): A camera with the name " + cameraName + " already exists in SceneManager::createCamera");
            Camera c = new Camera(cameraName, this);
            cameras.Add(cameraName, c);
            return c;
        }

        public Camera GetCamera(string cameraName)
        {
            Camera c;
            if (cameraName == null || !cameras.TryGetValue(cameraName, out c))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find Camera with name " + cameraName + " in SceneManager::getCamera");
            return c;
        }

        public void DestroyCamera(Camera cam)
        {
            if (cam == null)
                return;
            _forget(cam);
            cam._destroy();
        }

        public void DestroyAllCameras()
        {
            destroyAll(cameras);
        }

        #endregion

        #region entities

        /// <summary>An entity of the mesh, loaded from `meshName.xml` when needed (throws when no group has it).</summary>
        public Entity CreateEntity(string entityName, string meshName)
        {
            if (entities.ContainsKey(entityName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): An object of type 'Entity' with name '" + entityName + "' already exists. in SceneManager::createMovableObject");
            MeshPtr mesh = MeshManager.Singleton._load(meshName);
            Entity e = new Entity(entityName, this, mesh);
            entities.Add(entityName, e);
            return e;
        }

        public Entity GetEntity(string entityName)
        {
            Entity e;
            if (entityName == null || !entities.TryGetValue(entityName, out e))
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Object named '" + entityName + "' does not exist. in SceneManager::getMovableObject");
            return e;
        }

        public void DestroyEntity(Entity ent)
        {
            if (ent == null)
                return;
            _forget(ent);
            ent._destroy();
        }

        public void DestroyAllEntities()
        {
            destroyAll(entities);
        }

        #endregion

        #region lights, particle systems, static geometry

        public Light CreateLight(string lightName)
        {
            if (lights.ContainsKey(lightName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): An object of type 'Light' with name '" + lightName + "' already exists. in SceneManager::createMovableObject");
            Light l = new Light(lightName, this);
            lights.Add(lightName, l);
            return l;
        }

        public void DestroyAllLights()
        {
            destroyAll(lights);
        }

        /// <summary>A particle system set up as the named template (throws when there is no such template).</summary>
        public ParticleSystem CreateParticleSystem(string systemName, string templateName)
        {
            if (particleSystems.ContainsKey(systemName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): An object of type 'ParticleSystem' with name '" + systemName + "' already exists. in SceneManager::createMovableObject");
            ParticleSystem template = ParticleSystemManager.Singleton._getTemplate(templateName);
            if (template == null)
                throw new Exception("OGRE EXCEPTION(5:ItemIdentityException): Cannot find required template '" + templateName + "' in ParticleSystemManager::createSystem");
            ParticleSystem ps = template._instantiate(systemName, this);
            particleSystems.Add(systemName, ps);
            return ps;
        }

        public void DestroyParticleSystem(ParticleSystem ps)
        {
            if (ps == null)
                return;
            _forget(ps);
            ps._destroy();
        }

        public void DestroyAllParticleSystems()
        {
            destroyAll(particleSystems);
        }

        /// <summary>Advances the particle systems that hang on a node or a bone (a rendered frame's time).</summary>
        internal void _updateParticleSystems(float time)
        {
            foreach (ParticleSystem ps in new List<ParticleSystem>(particleSystems.Values))
                if (ps.ParentSceneNode != null)
                    ps._update(time);
        }

        public StaticGeometry CreateStaticGeometry(string sgName)
        {
            if (staticGeometries.ContainsKey(sgName))
                throw new Exception("OGRE EXCEPTION(4:ItemIdentityException): StaticGeometry with name '" + sgName + "' already exists! in SceneManager::createStaticGeometry");
            StaticGeometry sg = new StaticGeometry(sgName, this);
            staticGeometries.Add(sgName, sg);
            return sg;
        }

        internal void _forgetStaticGeometry(StaticGeometry sg)
        {
            StaticGeometry registered;
            if (staticGeometries.TryGetValue(sg.Name, out registered) && registered == sg)
                staticGeometries.Remove(sg.Name);
        }

        public void DestroyAllStaticGeometry()
        {
            foreach (StaticGeometry sg in new List<StaticGeometry>(staticGeometries.Values))
                sg._destroy();
            staticGeometries.Clear();
        }

        /// <summary>Every movable object made through a factory: entities, lights and particle systems (not cameras).</summary>
        public void DestroyAllMovableObjects()
        {
            DestroyAllEntities();
            DestroyAllLights();
            DestroyAllParticleSystems();
        }

        // The stand-in makes none of these, so there is nothing to destroy.
        public void DestroyAllAnimationStates() { }
        public void DestroyAllAnimations() { }
        public void DestroyAllBillboardChains() { }
        public void DestroyAllBillboardSets() { }
        public void DestroyAllInstancedGeometry() { }
        public void DestroyAllManualObjects() { }
        public void DestroyAllRibbonTrails() { }

        #endregion

        /// <summary>Takes the object out of its registry (it is destroyed by the caller).</summary>
        internal void _forget(MovableObject obj)
        {
            if (obj is Camera)
                forget(cameras, (Camera)obj);
            else if (obj is Entity)
                forget(entities, (Entity)obj);
            else if (obj is Light)
                forget(lights, (Light)obj);
            else if (obj is ParticleSystem)
                forget(particleSystems, (ParticleSystem)obj);
        }

        static void forget<T>(Dictionary<string, T> registry, T obj) where T : MovableObject
        {
            T registered;
            if (registry.TryGetValue(obj.Name, out registered) && registered == obj)
                registry.Remove(obj.Name);
        }

        static void destroyAll<T>(Dictionary<string, T> registry) where T : MovableObject
        {
            foreach (T obj in new List<T>(registry.Values))
                obj._destroy();
            registry.Clear();
        }

        /// <summary>
        /// The nearest world-space hit of the ray on the triangles of the entities shown in this
        /// scene (attached, visible, with VisibilityFlags meeting the mask) and of its static geometry.
        /// </summary>
        internal bool _raycastTriangles(Ray ray, uint visibilityMask, out Vector3 hitWorldPosition)
        {
            float best = float.PositiveInfinity;
            Vector3 hit = Vector3.ZERO;
            bool found = false;
            Vector3 dir = ray.Direction;
            dir.Normalise();
            Ray unitRay = new Ray(ray.Origin, dir);
            foreach (Entity e in new List<Entity>(entities.Values))
                if ((e.VisibilityFlags & visibilityMask) != 0 && e._raycast(unitRay, ref best, ref hit))
                    found = true;
            foreach (StaticGeometry sg in new List<StaticGeometry>(staticGeometries.Values))
                if (sg._raycast(unitRay, visibilityMask, ref best, ref hit))
                    found = true;
            hitWorldPosition = hit;
            return found;
        }

        /// <summary>Destroys everything in the scene (Root.DestroySceneManager).</summary>
        internal void _destroy()
        {
            if (ptr == 0)
                return;
            DestroyAllCameras();
            DestroyAllMovableObjects();
            DestroyAllStaticGeometry();
            foreach (SceneNode n in new List<SceneNode>(sceneNodes.Values))
                n._destroy();
            sceneNodes.Clear();
            _rootNode._destroy();
            ptr = 0;
        }

        /// <summary>Destroys the scene, if Root has not already done so.</summary>
        public void Dispose()
        {
            _destroy();
        }
    }
}
