/*
 * Checks the material clones handed out by MogreMaterialTrustee. A base material script is written
 * to a fresh temp folder and loaded as its own resource group, so the base exists only for this
 * test. Two clones are then taken from it and one is given back.
 */
using System.IO;
using Ceville.Menu;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
    public class MaterialTrusteeTests
    {
        [Fact]
        public void ClonesAreHandedOutUnderOwnNamesAndTakenBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "trustee_" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "base.material"),
                "material Trustee/Base\n{\n technique\n {\n  pass\n  {\n   texture_unit DecalTexture\n   {\n    texture blank.png\n   }\n  }\n }\n}\n");
            ResourceGroupManager.Singleton.AddResourceLocation(folder, "FileSystem", "trustee_test");
            ResourceGroupManager.Singleton.InitialiseResourceGroup("trustee_test");

            MaterialPtr first = MogreMaterialTrustee.ClonedMaterial("Trustee/Base");
            MaterialPtr second = MogreMaterialTrustee.ClonedMaterial("Trustee/Base");

            // The clones must differ in name, keep the base's texture unit and be registered with
            // the MaterialManager.
            Assert.NotEqual(first.Name, second.Name);
            Assert.NotNull(first.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture"));
            Assert.NotNull(MaterialManager.Singleton.GetByName(first.Name));

            MogreMaterialTrustee.ReturnMaterial(first);

            // Returning a clone removes only that clone: the other clone and the base are still
            // found by name.
            Assert.Null(MaterialManager.Singleton.GetByName(first.Name));
            Assert.NotNull(MaterialManager.Singleton.GetByName(second.Name));
            Assert.NotNull(MaterialManager.Singleton.GetByName("Trustee/Base"));
        }
    }
}
