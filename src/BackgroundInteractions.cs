/*
 * Keeps a table of background interactions, keyed by box id, and starts or stops them as the set
 * of active id strings changes. _ActivateOnlyIds compares the new ids with the previous set in
 * order. Only when they differ does it run each entry's ActivateIf, which starts an entry when all
 * of its ids are present and stops it otherwise. Deactivate(id) stops matching entries and marks
 * them, so later id changes skip them until UnMarkAll or an explicit Activate clears the mark.
 * Starting an entry needs the owning Location's ModeGame and interactionManager, and on load that
 * Location is taken from Location.CurrentlyLoadingLocation.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Ceville.Actions;

namespace Ceville
{
    [Serializable()]
    public class BackgroundInteractions : ISerializable
    {
        Location location;
        Dictionary<string, BackgroundInteraction> interactions = new Dictionary<string, BackgroundInteraction>();
        /// <summary>
        /// Holds the id sequence last accepted by _ActivateOnlyIds. It starts empty, so a first
        /// call with no ids counts as unchanged and returns early.
        /// </summary>
        IEnumerable<object> oldIds = new object[0];

        #region ISerializable Members

        [Serializable()]
        class BackgroundInteraction : ISerializable
        {
            string boxId;
            Interaction interaction;
            string[] ids;
            /// <summary>
            /// Set by the outer Deactivate(id). While it is true, _ActivateOnlyIds leaves this
            /// entry alone. Activate and Deactivate on the entry both reset it.
            /// </summary>
            public bool deactivatedDuringScriptedMode = false;

            public BackgroundInteraction(string boxId, string[] ids)
            {
                this.boxId = boxId;
                this.ids = ids;
                interaction = null;
            }

            public string BoxId
            {
                get { return boxId; }
            }

            public string[] Ids
            {
                get { return ids; }
            }

            public bool Active
            {
                // True only while an interaction object exists and has not ended. After Deactivate
                // drops the reference, this reads false.
                get { return interaction != null && !interaction.Ended; }
            }

            public void Activate(ModeGame modeGame, InteractionManager interactionManager)
            {
                deactivatedDuringScriptedMode = false;
                // A running interaction is kept rather than restarted, but the mark above has
                // already been cleared.
                if (interaction != null && !interaction.Ended)
                    return;

                interaction = new Interaction(modeGame, interactionManager, boxId, false);
                interaction.IsBackgroundInteraction = true;
                interaction.HasImplicitLineCheckpoints = false;
                // Implicit checkpoints were just disabled, so the first line needs an explicit
                // one. Without it the interaction is dropped and the entry stays inactive before
                // the exception propagates.
                if (!interaction.HasAnyLineCheckpoint)
                {
                    interaction = null;
                    throw new Exception("BackgroundInteraction with box " + boxId + " did not have a manual checkpoint in its first line.");
                }
                // Playback is handed to the scheduled "ActionPlayer" script with the interaction
                // as its argument, and the returned handle is kept on the interaction.
                interaction.ActionPlayer = Python.Instance.Schedule("ActionPlayer", new object[] { interaction });
            }

            /// <summary>
            /// All-of match, in which non-string entries in activeIds are ignored. Ids {"a","b"}
            /// against {"b","a","c"} activates, and against {"a"} it deactivates. An entry with no
            /// Ids always activates.
            /// </summary>
            public void ActivateIf(IEnumerable<object> activeIds, ModeGame modeGame, InteractionManager interactionManager)
            {
                bool activeSomething = true;
                foreach (string requestedId in Ids)
                {
                    bool foundActive = false;
                    foreach (object activeId in activeIds)
                    {
                        if (activeId is string)
                        {
                            string s = activeId as string;
                            if (s == requestedId)
                            {
                                foundActive = true;
                                break;
                            }
                        }
                    }

                    if (!foundActive)
                    {
                        activeSomething = false;
                        break;
                    }
                }
                if (activeSomething)
                    Activate(modeGame, interactionManager);
                else
                    Deactivate();
            }

            public void Deactivate()
            {
                deactivatedDuringScriptedMode = false;
                if (interaction == null || interaction.Ended)
                    return;

                // BreakHard stops it at once. Clearing the reference makes Active false, so the
                // next Activate builds a fresh Interaction.
                interaction.BreakHard();
                interaction = null;
            }

            public void FastForwardToCheckpoint()
            {
                // The soft break is sent even when the interaction has already ended, as long as
                // the reference is still held.
                if (interaction != null)
                    interaction.BreakSoft();
            }

            #region ISerializable Members

            protected BackgroundInteraction(SerializationInfo info, StreamingContext context)
            {
                boxId = info.GetString("boxId");
                ids = (string[])info.GetValue("ids", typeof(string[]));
                // A saved running entry is restarted from its start rather than resumed, and the
                // scripted-mode mark is not stored. This needs Location.CurrentlyLoadingLocation
                // to be set while deserializing.
                if (info.GetBoolean("active"))
                    Activate(Location.CurrentlyLoadingLocation.ModeSelector.GetMode<ModeGame>(), Location.CurrentlyLoadingLocation.interactionManager);
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("boxId", boxId);
                info.AddValue("ids", ids);
                info.AddValue("active", Active);
            }

            #endregion
        }

        #endregion

        internal BackgroundInteractions(Location location)
        {
            this.location = location;
        }

        public void Add(string boxId, params string[] ids)
        {
            // Dictionary.Add throws ArgumentException if boxId is already registered.
            interactions.Add(boxId, new BackgroundInteraction(boxId, ids));
        }

        public void Clear()
        {
            foreach (BackgroundInteraction interaction in interactions.Values)
            {
                // Every running entry is stopped before the table is emptied, so none keeps
                // playing without an owner.
                interaction.Deactivate();
            }
            interactions.Clear();
        }

        public void _ActivateOnlyIds(string id)
        {
            _ActivateOnlyIds(new string[] { id });
        }

        public void _ActivateOnlyIds(params string[] ids)
        {
            // A string[] converts to IEnumerable<object> through array covariance.
            _ActivateOnlyIds((IEnumerable<object>) ids);
        }

        public void _ActivateOnlyIds(IEnumerable<object> ids)
        {
            IEnumerator<object> enumNew = ids.GetEnumerator();
            IEnumerator<object> enumOld = oldIds.GetEnumerator();
            bool changed = false;

            // Elements are compared pairwise in order. Old {"a","b"} against new {"a","b"} is
            // unchanged, while new {"b","a"} is a change. New {"a"} leaves the loop unchanged, but
            // the old side still has "b", so the next check treats it as a change.
            while (enumNew.MoveNext())
            {
                if (!enumOld.MoveNext() || !((enumOld.Current).Equals(enumNew.Current)))
                {
                    changed = true;
                    break;
                }
            }
            if (!changed && !enumOld.MoveNext())
                return; // No change

            Console.Write("ActivateOnlyIds: ");
            foreach (string id in ids)
                Console.Write(id + ", ");
            Console.WriteLine();
            oldIds = ids;

            foreach (var p in interactions)
            {
                var i = p.Value;
                // Entries stopped through Deactivate(id) are skipped until their mark is cleared.
                if (!i.deactivatedDuringScriptedMode)
                    i.ActivateIf(ids, location.ModeSelector.GetMode<ModeGame>(), location.interactionManager);
            }
        }

        /// <summary>
        /// Only running entries whose Ids contain id are stopped. The result lists their box ids,
        /// or is null (not an empty list) when none matched.
        /// </summary>
        public IList<string> Deactivate(string id)
        {
            IList<string> result = null;
            foreach (BackgroundInteraction interaction in interactions.Values)
            {
                if (interaction.Active && Array.IndexOf(interaction.Ids, id) >= 0)
                {
                    interaction.Deactivate();
                    // Set after Deactivate, because Deactivate itself resets the mark.
                    interaction.deactivatedDuringScriptedMode = true;
                    if (result == null)
                        result = new List<string>();
                    result.Add(interaction.BoxId);
                }
            }
            return result;
        }

        /// <summary>
        /// This only clears marks and starts nothing. A following _ActivateOnlyIds with the same
        /// ids still returns early, because oldIds is unchanged.
        /// </summary>
        internal void UnMarkAll()
        {
            foreach (BackgroundInteraction interaction in interactions.Values)
            {
                interaction.deactivatedDuringScriptedMode = false;
            }
        }

        /// <summary>
        /// Starts the entry regardless of the current id set or its mark. An unknown box id is
        /// logged, not thrown.
        /// </summary>
        public void Activate(string boxId)
        {
            BackgroundInteraction interaction;
            if (!interactions.TryGetValue(boxId, out interaction))
            {
                Console.WriteLine("BackgroundInteractions.Continue: Background Interaction " + boxId + " not found!");
                return;
            }
            interaction.Activate(location.ModeSelector.GetMode<ModeGame>(), location.interactionManager);
        }

        /// <summary>
        /// Applies the all-ids test to one entry against the caller's ids, without touching oldIds
        /// or checking the mark.
        /// </summary>
        public void ActivateIf(string boxId, IEnumerable<object> activeIds)
        {
            BackgroundInteraction interaction;
            if (!interactions.TryGetValue(boxId, out interaction))
            {
                Console.WriteLine("BackgroundInteractions.Continue: Background Interaction " + boxId + " not found!");
                return;
            }
            interaction.ActivateIf(activeIds, location.ModeSelector.GetMode<ModeGame>(), location.interactionManager);
        }


        public void FastForwardToCheckpoint()
        {
            foreach (BackgroundInteraction interaction in interactions.Values)
            {
                interaction.FastForwardToCheckpoint();
            }
        }

        #region ISerializable Members

        protected BackgroundInteractions(SerializationInfo info, StreamingContext context)
        {
            // oldIds is not saved, so after loading, the next _ActivateOnlyIds compares against an
            // empty sequence.
            this.location = Location.CurrentlyLoadingLocation;
            interactions = (Dictionary<string, BackgroundInteraction>) info.GetValue("interactions", typeof(Dictionary<string, BackgroundInteraction>));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("interactions", interactions);
        }

        #endregion
    }
}
