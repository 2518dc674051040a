/*
 * Manages protagonist groups in an enabled list, a disabled list and a current group, which is the
 * first group added and can only be switched to an enabled group. Adding, removing, enabling,
 * disabling or switching groups ends by rebuilding the small portraits, which show each enabled
 * group other than the current one, provided it has an inventory. Hide flags for the inventory
 * dialog and the manual suppress those portraits, and setting either flag refreshes the groups of
 * the active location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ceville.GameObjects;
using System.Collections;

namespace Ceville
{
    [Serializable]
    public class ProtagonistGroups
    {
        public void UpdateInventoryPosition()
        {
            if (currentGroup != null && currentGroup.Inventory != null)
                currentGroup.Inventory.DoUpdate();
        }

        private ProtagonistGroup currentGroup;

        public ProtagonistGroup CurrentGroup
        {
            get { return currentGroup; }
        }

        internal bool hideInventoryDialog = false;
        /// <summary>
        /// Shared by all instances, unlike hideInventoryDialog, so hiding the manual suppresses
        /// portraits in every setup.
        /// </summary>
        internal static bool hideManual = false;

        internal bool HideInventoryDialog
        {
            set
            {
                hideInventoryDialog = value;
                UpdateShowHide();
            }
        }

        internal static bool HideManual
        {
            set
            {
                hideManual = value;
                UpdateShowHide();
            }
        }

        /// <summary>
        /// Works on the active location's groups rather than on the instance whose flag changed,
        /// stops quietly at the first missing link and logs errors instead of throwing.
        /// </summary>
        static void UpdateShowHide()
        {
            try
            {
                Location loc = Location.ActiveLocation; if (loc == null) return;
                ProtagonistGroups grps = loc.ProtagonistGroups; if (grps == null) return;
                ProtagonistGroup curgrp = grps.CurrentGroup; if (curgrp == null) return;
                Inventory inv = curgrp.Inventory; if (inv == null) return;
                inv.UpdateShowHide();
                grps.UpdateGroupPictures();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during ProtagonistGroups.UpdateShowHide(): " + e.ToString());
            }
        }

        List<ProtagonistGroup> protagonistGroups = new List<ProtagonistGroup>();
        List<ProtagonistGroup> disabledGroups = new List<ProtagonistGroup>();

        public void AddGroup(ProtagonistGroup group)
        {
            // The group must already refer to this setup through its ProtagonistGroups property.
            if (this != group.ProtagonistGroups)
                throw new Exception("Invalid Call: Given group is already part of a group setup. Which shouldn't happen.");
            if (protagonistGroups.Contains(group))
                throw new Exception("Invalid Call: Given group is already part of this group setup");
            protagonistGroups.Add(group);
            if (currentGroup == null)
                currentGroup = group;
            UpdateGroupPictures();
        }

        public void RemoveGroup(ProtagonistGroup group)
        {
            // The current group cannot be removed; any other group is destroyed and dropped from
            // whichever list holds it.
            if (currentGroup == group)
                throw new Exception("Invalid call: Can only be destroyed if this is not the current group");
            group.Destroy();
            protagonistGroups.Remove(group);
            disabledGroups.Remove(group);
            UpdateGroupPictures();
        }

        public void ActivateGroup(ProtagonistGroup group)
        {
            if (group == currentGroup)
                return;
            // Only enabled groups can be activated; a disabled or unknown group throws.
            if (!protagonistGroups.Contains(group))
                throw new Exception("Group is not active!");
            ProtagonistGroup oldGroup = currentGroup;
            currentGroup = group;
            oldGroup.Hide();
            group.Show();
            UpdateGroupPictures();
        }

        public void UpdateGroupPictures() 
        {
            // Clear all previously existing small portraits by hiding them all
            IDictionary facets = GameObject.GetFacets<NewProtagonistFacet>();
            if (facets != null)
            {
                foreach (NewProtagonistFacet facet in facets.Values)
                    facet.Hide();
            }
            // With either hide flag set, every portrait stays hidden.
            if (hideInventoryDialog || hideManual)
                return;
            int count = 0;
            foreach (ProtagonistGroup group in protagonistGroups)
            {
                try
                {
                    if (group == currentGroup || group.Inventory == null)
                        continue;
                    // Portraits are keyed by group name, falling back to the inventory name, and
                    // the facet is created on first use; count advances only for shown portraits,
                    // so with groups A (current), B and C, B takes slot 0 and C slot 1.
                    string name = "portrait_" + (group.Name ?? group.Inventory.Name);
                    GameObject groupgo = GameObject.Get(name);
                    NewProtagonistFacet facet = groupgo.GetFacet<NewProtagonistFacet>();
                    if (facet == null)
                        facet = new NewProtagonistFacet(name);
                    facet.Show(count++);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error when showing small character portrait of " + group.Inventory.Name + "\r\n" + e.ToString());
                }
            }
        }

        public void SetStatus(ProtagonistGroup group, bool status)
        {
            // The current group may not change status, but a call asking for the status it already
            // has returns quietly.
            if (group == currentGroup)
            {
                if ((status && protagonistGroups.Contains(group)) || (!status && disabledGroups.Contains(group)))
                    return;
                else
                    throw new Exception("Can not change status of current group!");
            }
            // status true moves a group from disabled to enabled and false moves it back; a group
            // missing from the source list is left as it is and no portraits are redrawn.
            List<ProtagonistGroup> origin = status ? disabledGroups : protagonistGroups;
            List<ProtagonistGroup> target = !status ? disabledGroups : protagonistGroups;
            if (!origin.Remove(group))
                return;
            target.Add(group);
            UpdateGroupPictures();
        }

        public bool GetStatus(ProtagonistGroup group)
        {
            if (disabledGroups.Contains(group))
                return false;
            if (protagonistGroups.Contains(group))
                return true;
            // A group in neither list, such as one never added or already removed, throws.
            throw new Exception("Given group has no status!");
        }

        public ProtagonistGroup GetCycledProtagonistGroup(bool forward)
        {
            if (protagonistGroups.Count <= 1)
                return CurrentGroup;

            int currentIndex = protagonistGroups.IndexOf(currentGroup);
            // Adding Count keeps the value non-negative before the modulo, e.g. three groups with
            // the current group at index 0 and forward false give (0 - 1 + 3) % 3 = 2, which wraps
            // to the last group.
            return protagonistGroups[(currentIndex + (forward ? 1 : -1) + protagonistGroups.Count) % protagonistGroups.Count];
        }

        internal void Dispose() { }
    }
}
