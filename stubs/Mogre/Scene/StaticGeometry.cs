// Stand-in for the Mogre renderer (Ogre3D for .NET): static geometry. Entities added to it are copied
// (their triangles placed in world space) when it is built, into regions of RegionDimensions size, so
// the entities themselves may be destroyed afterwards, as in Ogre.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>
    /// Only the flag is stored here; Ogre's StaticGeometry also passes a new value on to regions
    /// that are already built, which this stub does not.
    /// </summary>
    public class StaticGeometry : IDisposable
    {
        readonly string name;
        readonly SceneManager owner;
        readonly List<QueuedEntity> queued = new List<QueuedEntity>();
        readonly List<Region> regions = new List<Region>();
        Vector3 regionDimensions = new Vector3(1000, 1000, 1000);
        byte renderQueueGroup = 50;
        bool castShadows;
        bool visible = true;
        long ptr = ScenePtr.Next();

        class QueuedEntity
        {
            internal List<SubMeshData> SubMeshes;
            internal Matrix4 Transform;
            internal AxisAlignedBox WorldBounds;
        }

        internal StaticGeometry(string name, SceneManager owner)
        {
            this.name = name;
            this.owner = owner;
        }

        public string Name { get { return name; } }

        public Vector3 RegionDimensions
        {
            get { return regionDimensions; }
            set { regionDimensions = value; }
        }

        public bool CastShadows
        {
            get { return castShadows; }
            set { castShadows = value; }
        }

        public byte RenderQueueGroup
        {
            get { return renderQueueGroup; }
            set { renderQueueGroup = value; }
        }

        /// <summary>Queues the entity's mesh at that placement for the next Build.</summary>
        public void AddEntity(Entity ent, Vector3 position, Quaternion orientation, Vector3 scale)
        {
            QueuedEntity q = new QueuedEntity();
            q.SubMeshes = new List<SubMeshData>(ent.GetMesh()._subMeshes);
            q.Transform = new Matrix4();
            q.Transform.MakeTransform(position, scale, orientation);
            q.WorldBounds = ent.BoundingBox;
            q.WorldBounds.Transform(q.Transform);
            queued.Add(q);
        }

        /// <summary>(Re)builds the regions from everything queued; each entity goes to the region of its bounds' centre.</summary>
        public void Build()
        {
            foreach (Region r in regions)
                r._destroy();
            regions.Clear();
            Dictionary<string, Region> byKey = new Dictionary<string, Region>();
            foreach (QueuedEntity q in queued)
            {
                Vector3 c = q.WorldBounds.Center;
                string key = cell(c.x, regionDimensions.x) + "," + cell(c.y, regionDimensions.y) + "," + cell(c.z, regionDimensions.z);
                Region region;
                if (!byKey.TryGetValue(key, out region))
                {
                    region = new Region(name + ":" + regions.Count);
                    byKey.Add(key, region);
                    regions.Add(region);
                }
                region._add(q.SubMeshes, q.Transform, q.WorldBounds);
            }
        }

        static long cell(float v, float size)
        {
            return size > 0 ? (long)System.Math.Floor(v / size) : 0;
        }

        public RegionIterator GetRegionIterator()
        {
            return new RegionIterator(regions.ToArray());
        }

        /// <summary>The nearest hit of the ray on the triangles of the regions whose flags meet the mask.</summary>
        internal bool _raycast(Ray ray, uint mask, ref float best, ref Vector3 bestHit)
        {
            if (!visible || ptr == 0)
                return false;
            bool hit = false;
            foreach (Region r in regions)
                if ((r.VisibilityFlags & mask) != 0 && r._visible && r._raycast(ray, ref best, ref bestHit))
                    hit = true;
            return hit;
        }

        internal void _destroy()
        {
            foreach (Region r in regions)
                r._destroy();
            regions.Clear();
            queued.Clear();
            ptr = 0;
        }

        public void Dispose()
        {
            if (ptr != 0 && owner != null)
                owner._forgetStaticGeometry(this);
            _destroy();
        }

        /// <summary>A part of the static geometry: the triangles of its entities, in world space.</summary>
        public class Region : MovableObject
        {
            readonly List<Vector3> triangles = new List<Vector3>();
            AxisAlignedBox bounds;

            internal Region(string name)
                : base(name, null)
            {
            }

            internal void _add(List<SubMeshData> subMeshes, Matrix4 transform, AxisAlignedBox worldBounds)
            {
                foreach (SubMeshData sm in subMeshes)
                {
                    for (int i = 0; i + 2 < sm.Indices.Length; i += 3)
                    {
                        // Only triangle positions are kept, and only for raycasting. Ogre's
                        // regions keep the vertex data and materials and render them. These
                        // regions render nothing and ignore the entity's materials and LODs.
                        triangles.Add(transform * sm.Positions[sm.Indices[i]]);
                        triangles.Add(transform * sm.Positions[sm.Indices[i + 1]]);
                        triangles.Add(transform * sm.Positions[sm.Indices[i + 2]]);
                    }
                }
                bounds = SceneMath.Merge(bounds, SceneMath.Copy(worldBounds));
            }

            /// <summary>The bounds of its entities (in world space, a fresh box).</summary>
            public override AxisAlignedBox BoundingBox
            {
                get { return bounds != null ? SceneMath.Copy(bounds) : new AxisAlignedBox(0, 0, 0, 0, 0, 0); }
            }

            internal bool _raycast(Ray ray, ref float best, ref Vector3 bestHit)
            {
                if (bounds != null && !ray.Intersects(bounds).first)
                    return false;
                bool hit = false;
                Vector3 o = ray.Origin, d = ray.Direction;
                for (int i = 0; i + 2 < triangles.Count; i += 3)
                {
                    float t = SceneMath.RayTriangle(o, d, triangles[i], triangles[i + 1], triangles[i + 2]);
                    if (t >= 0 && t < best)
                    {
                        best = t;
                        bestHit = o + d * t;
                        hit = true;
                    }
                }
                return hit;
            }
        }

        /// <summary>The regions, for foreach.</summary>
        public class RegionIterator : IEnumerable
        {
            readonly Region[] items;

            internal RegionIterator(Region[] items)
            {
                this.items = items;
            }

            public IEnumerator GetEnumerator()
            {
                return items.GetEnumerator();
            }
        }
    }
}
