/*
 * Tests the facet registry behind GameObject. A facet built with an id is found on the object of
 * that id, both by its class and by its single-facet interface. Multi-facet interfaces gather
 * several facets, and the static AdvanceFacets passes a frame's time to every advancing facet. The
 * objects are reached through static lookups, so each test uses its own id and destroys its object
 * at the end.
 */
using System;
using Ceville.GameObjects;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
    public class FacetRegistryTests
    {
        // Declares the interfaces the way MeshFacet does: world position, pickable, multi facet.
        class MeshLike : BaseFacet, IWorldpositionFacet, IPickableFacet, IMultiFacet
        {
            public MeshLike(string id) : base(id) { }
            public Vector3 Position { get; set; }
            public Quaternion Orientation { get; set; }
            public Vector3 LookAtPoint { get { return Position; } }
            public float Radius { get { return 1; } }
            public bool Visible { get { return true; } }
            public AxisAlignedBox WorldBoundingBox { get { return null; } }
            public void Rotate(Vector3 axis, float radian) { }
            public void Scale(Vector3 scalar) { }
            public void Translate(Vector3 translation) { Position += translation; }
            public bool Pick(Ray ray, float relX, float relY, out float distance) { distance = 1; return true; }
            public bool SemiTransparent { get { return false; } }
            public void Enter() { }
            public void Leave() { }
        }

        class Ticker : BaseFacet, IAdvancingFacet
        {
            public float Total;
            public Ticker(string id) : base(id) { }
            public void Advance(float time) { Total += time; }
        }

        class Doubler : BaseFacet, IAdvancingFacet
        {
            public float Total;
            public Doubler(string id) : base(id) { }
            public void Advance(float time) { Total += 2 * time; }
        }

        [Fact]
        public void MeshLikeFacetHasItsOwnSlotAndIsAPickable()
        {
            // No registration call follows: constructing the facet is what puts it on the object
            // that GameObject.Get returns.
            MeshLike mesh = new MeshLike("registry_mesh");
            GameObject go = GameObject.Get("registry_mesh");

            Assert.Same(mesh, go.GetFacet<MeshLike>());
            Assert.Same(mesh, go.GetFacet<IWorldpositionFacet>());
            Assert.Contains(mesh, go.GetMultiFacets<IPickableFacet>());
            Assert.Contains(mesh, go.GetMultiFacets<IMultiFacet>());
            GameObject.Destroy("registry_mesh");
        }

        [Fact]
        public void AdvancingFacetsAreAdvancedAndAnObjectMayHoldSeveral()
        {
            Ticker first = new Ticker("registry_ticker");
            // A second facet on the same id: both advancers are kept, and the second does not
            // replace the first.
            Doubler second = new Doubler("registry_ticker");

            GameObject.AdvanceFacets(0.5f);
            GameObject.AdvanceFacets(0.25f);

            // 0.5 + 0.25 = 0.75 for the ticker, and twice that, 1.5, for the doubler. All of these
            // values are exact in binary floating point, so exact equality holds.
            Assert.Equal(0.75f, first.Total);
            Assert.Equal(1.5f, second.Total);
            GameObject.Destroy("registry_ticker");
        }

        [Fact]
        public void AnOverlayFacetsAdvancerGetsAFramesTimeOnce()
        {
            float total = 0;
            OverlayElement panel = OverlayManager.Singleton.CreateOverlayElement("Panel", "registry_overlay_panel");
            OverlayFacet overlay = new OverlayFacet("registry_overlay", panel, true);
            // The delegate adds up what it is given, so a total of 0.5 after one 0.5 s frame shows
            // it ran exactly once.
            overlay.Advancer = (facet, time) => total += time;

            GameObject.AdvanceFacets(0.5f);

            Assert.Equal(0.5f, total);
            GameObject.Destroy("registry_overlay");
        }
    }
}
