/*
 * Groups protagonist ids with an optional inventory and registers itself with the location's
 * ProtagonistGroups, whose CurrentGroup decides whether that inventory is shown or hidden. Show,
 * Hide and Destroy check that condition and throw when it does not hold. Dispose marks the group
 * as destroyed by nulling its protagonist list. Serialization stores the ids, the owning
 * ProtagonistGroups, name, inventory and global access handles, and deserialization binds each
 * handle to the group through Python.Instance.
 */
using System;
using Ceville.GameObjects;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ceville
{
    #region ProtagonistGroup

    [Serializable]
    public class ProtagonistGroup : IDisposable, ISerializable
    {
        private ProtagonistGroups protagonistGroups;
        private Inventory inventory;
        private string[] globalAccessHandles;
        public string Name
        {
            set;
            get;
        }

        /// <summary>
        /// Allowed only once per group; a second call throws. The handles are saved with the group
        /// and bound to it again on deserialization.
        /// </summary>
        public void SetGlobalAccessHandles(params string[] globalAccessHandles)
        {
            if (this.globalAccessHandles != null)
                throw new Exception("Error during SetGlobalAccessHandles - was already called for this group!");
            this.globalAccessHandles = globalAccessHandles;
        }

        public ProtagonistGroups ProtagonistGroups
        {
            get { return protagonistGroups; }
        }

        private List<string> protagonists = new List<string>();
        /// <summary>
        /// Registers with the location's groups first and calls Show only if that registration made
        /// this the current group, since Show throws otherwise.
        /// </summary>
        public ProtagonistGroup(Location location, params string[] protagonists)
        {
            this.protagonistGroups = location.ProtagonistGroups;
            protagonistGroups.AddGroup(this);
            this.protagonists.AddRange(protagonists);

            if (protagonistGroups.CurrentGroup == this)
                Show();
        }

        public System.Collections.Generic.IList<string> Protagonists
        {
            get
            {
                return protagonists;
            }
        }

        /// <summary>
        /// Shows or hides the new inventory to match whether this is the current group, then asks
        /// the groups to refresh their pictures, even when the inventory is null.
        /// </summary>
        public void SetInventory(Inventory inventory)
        {
            this.inventory = inventory;
            if (inventory != null)
            {
                if (protagonistGroups.CurrentGroup == this)
                {
                    inventory.Show();
                }
                else
                {
                    inventory.Hide();
                }
            }
            protagonistGroups.UpdateGroupPictures();
        }

        public Inventory Inventory
        {
            get { return inventory; }
            set { SetInventory(value); }
        }

        /// <summary>
        /// Returns silently for an already disposed group (protagonists is null) and refuses the
        /// current group. Disposes the inventory before deregistering.
        /// </summary>
        public void Destroy()
        {
            if (protagonists == null)
                return;
            if (protagonistGroups.CurrentGroup == this)
                throw new Exception("Invalid call: Can only be destroyed if this is not the current group");

            Dispose();
            protagonistGroups.RemoveGroup(this);
        }

        public void Hide()
        {
            if (protagonistGroups.CurrentGroup == this)
                throw new Exception("Invalid call: Can only be hidden if this is not the current group");

            if (inventory != null)
                inventory.Hide();
        }

        public void Show()
        {
            if (protagonistGroups.CurrentGroup != this)
                throw new Exception("Invalid call: Can only be shown if this is the current group");

            if (inventory != null)
                inventory.Show();
        }

        public void Dispose()
        {
            if (inventory != null)
            {
                inventory.Dispose();
                inventory = null;
            }
            // Nulling the list makes later Destroy calls no-ops; Protagonists then returns null.
            protagonists = null;
        }

        /// <summary>
        /// The status is kept by ProtagonistGroups, not in this object.
        /// </summary>
        public bool Active
        {
            get { return protagonistGroups.GetStatus(this); }
            set { protagonistGroups.SetStatus(this, value); }
        }


        #region ISerializable Member

        /// <summary>
        /// Does not call AddGroup; the group relies on the deserialized ProtagonistGroups
        /// reference. Each stored handle is passed to Python.Instance.Set together with this group.
        /// </summary>
        private ProtagonistGroup(SerializationInfo info, StreamingContext context)
        {
            protagonists = (List<string>)info.GetValue("protagonists", typeof(List<string>));
            protagonistGroups = (ProtagonistGroups)info.GetValue("protagonistGroups", typeof(ProtagonistGroups));
            Name = info.GetString("name");
            inventory = (Inventory)info.GetValue("inventory", typeof(Inventory));
            globalAccessHandles = (string[])info.GetValue("globalAccessHandles", typeof(string[]));
            if (globalAccessHandles != null)
                foreach (string globalAccessHandle in globalAccessHandles)
                    Python.Instance.Set(globalAccessHandle, this);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("protagonists", protagonists);
            info.AddValue("protagonistGroups", protagonistGroups);
            info.AddValue("name", Name);
            info.AddValue("inventory", inventory);
            info.AddValue("globalAccessHandles", globalAccessHandles);
        }

        #endregion
    }
    #endregion
}
