using System;
using Mogre;

namespace Ceville.Menu
{
    /// <summary>
    /// Hands out clones of a base material, so each menu element can have its own texture and
    /// alpha, and takes them back once the element using them is gone.
    /// </summary>
    static class MogreMaterialTrustee
    {
        /// <summary>
        /// Shared by all clones so their names stay unique, e.g. "Ceville/GUI/Inventory/Clone0".
        /// </summary>
        private static int cloneCount = 0;

        public static MaterialPtr ClonedMaterial(string baseMaterial)
        {
            MaterialPtr material = (MaterialPtr)MaterialManager.Singleton.GetByName(baseMaterial);
            return material.Clone(baseMaterial + "/Clone" + cloneCount++);
        }

        /// <summary>
        /// The clone is removed from the material manager, so its name is no longer known.
        /// </summary>
        public static void ReturnMaterial(MaterialPtr material)
        {
            MaterialManager.Singleton.Remove(material.Name);
        }
    }
}
