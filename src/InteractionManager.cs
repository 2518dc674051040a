/*
 * Resolves the clickable objects of one location against dictionaries defined by the game's Python
 * scripts and turns them into feedback text. The manager reads the script's status, boxes,
 * interactions and combinations dictionaries once at construction and shares them with every
 * Interactable it creates, so status writes land directly in the script's dictionary. An
 * Interactable wraps one raw dictionary and evaluates its conditional entries once, when it is
 * created. It answers field lookups by checking the matching conditional entries before the base
 * dictionary. GetFeedback ties these together: it builds Interactables, decides the interaction
 * type and formats a localized sentence using the Interactable's own name formatting.
 */
using System;
using System.Collections.Generic;
using IronPython.Runtime;
using IronPython.Runtime.Operations;
using IronPython.Runtime.Types;

namespace Ceville
{
    public class InteractionManager
    {
        /// <summary>
        /// Script-side status values keyed by id; GetStatus reads them with 0 as the default and
        /// SetStatus writes them.
        /// </summary>
        PythonDictionary statuses;
        /// <summary>
        /// Named interaction dictionaries that an interactable field can reference by a string id
        /// instead of holding a dictionary inline.
        /// </summary>
        PythonDictionary boxes;
        /// <summary>
        /// Raw definition dictionaries of all interactables, keyed by id.
        /// </summary>
        PythonDictionary interactions;
        /// <summary>
        /// Two-level table of combination definitions: the outer key is one id or type and the
        /// inner key is the other; see the private GetCombinable for how both orders are tried.
        /// </summary>
        PythonDictionary combinations;

        /// <summary>
        /// The location for which this interactionManager works
        /// </summary>
        private Location location;
        public Location Location { get { return location; } }

        public PythonDictionary usedOptions = new PythonDictionary();
        
        public InteractionManager(Location location)
        {
            this.location = location;
            // The variables are read once here, so the manager keeps the dictionary objects that
            // exist in the script scope at construction time.
            statuses = Python.Instance.scope.GetVariable<PythonDictionary>("status");
            boxes = Python.Instance.scope.GetVariable<PythonDictionary>("boxes");
            interactions = Python.Instance.scope.GetVariable<PythonDictionary>("interactions");
            // The combinations table is taken from the items attribute of the script's
            // combinations variable, not from the variable itself.
            combinations = (PythonDictionary)(PythonOps.GetBoundAttr(Python.CODE_CONTEXT, Python.Instance.scope.GetVariable<object>("combinations"), "items"));
        }

        /// <summary>
        /// Searches from most specific to most general: id with useWithId, then id's type with
        /// useWithId, then useWithId's type with id, then type with type; the first hit wins. Every
        /// attempt overwrites reversed, so its final value comes from the attempt that produced the
        /// result, or from the last one tried.
        /// </summary>
        public Interactable GetCombinable(string id, string useWithId, string interactableType, Interactable useWithInteractable, out bool reversed)
        {
            /// There are three case. It could override a defaul over a type or a type over the default, so test all combinations.
            Interactable foundInteractable = GetCombinable(useWithId, id, useWithId, id, out reversed);
            if (foundInteractable != null)
                return foundInteractable;
            // useWithInteractable must not be null once the id-to-id lookup misses; only its Type
            // is needed, for the two type-based fallbacks.
            string useWithType = useWithInteractable.Type;
            return 
                (GetCombinable(useWithId, interactableType, useWithId, id, out reversed) ??
                GetCombinable(useWithType, id, useWithId, id, out reversed)) ??
                GetCombinable(useWithType, interactableType, useWithId, id, out reversed);
        }

        /// <summary>
        /// Runs the same search as the public GetCombinable minus the type-with-type pairing, so a
        /// match that exists only between two types does not count as explicit.
        /// </summary>
        public bool IsExplicitlyCombinable(string id, Interactable interactable, string useWithId, Interactable useWithInteractable)
        {
            bool dummy;
            if (GetCombinable(useWithId, id, useWithId, id, out dummy) != null)
                return true;
            if (GetCombinable(useWithId, interactable.Type, useWithId, id, out dummy) != null)
                return true;
            if (GetCombinable(useWithInteractable.Type, id, useWithId, id, out dummy) != null)
                return true;
            return false;
        }

        /// <summary>
        /// Returns null both when the id has no entry and when its entry is not a dictionary; only
        /// the second case is logged.
        /// </summary>
        private PythonDictionary GetRawInteractable(string id)
        {
            object o = interactions.get(id, null);
            if (o != null && !(o as PythonDictionary != null))
            {
                Console.WriteLine("InteractionManager.GetRawInteractable('" + id + "'): Is no PythonDictionary, but " + (o == null ? "null" : o.GetType().ToString()));
                return null;
            }
            return o as PythonDictionary;
        }

        public bool IsInteractable(string id)
        {
            Interactable o = GetInteractable(id);
            return o != null && o.IsInteractable();
        }

        /// <summary>
        /// Interactables built here have no partner id, so their conditions are evaluated without a
        /// useWithId.
        /// </summary>
        public Interactable GetInteractable(string id)
        {
            return Interactable.GetInteractable(this, GetRawInteractable(id), id, null);
        }

        /// <summary>
        /// Returns the ids of all defined interactions, not Interactable objects.
        /// </summary>
        public ICollection<object> GetInteractables()
        {
            return interactions.keys();
        }

        /// <summary>
        /// Tries combinations[id][useWithId] first with reversed false; if that yields nothing, it
        /// tries combinations[useWithId][id] and sets reversed true. The real ids are passed
        /// through, so the created Interactable refers to the actual objects even when id or
        /// useWithId is a type name. For example, with id 'key' and useWithId 'door', a definition
        /// stored under combinations['door']['key'] is found on the second try and reports reversed
        /// true.
        /// </summary>
        private Interactable GetCombinable(string useWithId, string id, string realUseWithId, string realId, out bool reversed)
        {
            reversed = false;
            object o;
            if ((o = combinations.get(id, null)) != null)
            {
                Interactable interactable = Interactable.GetInteractable(this, (PythonDictionary) ((PythonDictionary) o).get(useWithId, null), realId, realUseWithId);
                if (interactable != null)
                    return interactable;
            }
            // reversed stays true even when this second lookup also fails and null is returned.
            reversed = true;
            if ((o = combinations.get(useWithId, null)) != null)
                return Interactable.GetInteractable(this, (PythonDictionary)((PythonDictionary)o).get(id, null), realId, realUseWithId);
            return null;
        }

        /// <summary>
        /// A missing box and a value that is not a dictionary are both logged and yield null.
        /// </summary>
        internal PythonDictionary GetBox(string gotoId)
        {
            object o = boxes.get(gotoId, null);
            if (!(o is PythonDictionary))
            {
                Console.WriteLine("Error in InteractionManager.GetBox('" + gotoId + "') - it's not a PythonDictionary, it's " + (o == null ? "null" : o.GetType().ToString()));
                return null;
            }
            return o as PythonDictionary;
        }

        /// <summary>
        /// Ids without a stored status count as 0; a stored value must be a boxed int for the cast
        /// to succeed.
        /// </summary>
        public int GetStatus(string id)
        {
            return (int)statuses.get(id, 0);
        }

        public void SetStatus(string id, int status)
        {
            // Writes into the script's own dictionary object, so conditions evaluated later that
            // read this dictionary see the new value.
            statuses[id] = status;
        }

        /// <summary>
        /// Builds the hover text for id, optionally used with useWithId, and reports in type which
        /// interaction would run. For a combination it uses the combination's feedback or the
        /// generic use-with text. Otherwise it uses use-style text if a use action or combining
        /// exists, else the look text, else an empty string. Returns null only when id has no
        /// interaction entry.
        /// </summary>
        public string GetFeedback(string id, string useWithId, string useType, out string type)
        {
            Interactable interactable = GetInteractable(id);
            if (interactable == null)
            {
                Console.WriteLine("Object " + id + " is in the railcam, but it has no entry in the interactions-dictionary and thus no feedback!");
                type = "default";
                return null;
            }
            // The interactable's own interaction field wins over every type chosen below; those
            // defaults only fill in when it is null.
            type = interactable.Interaction;
            string interactableType = interactable.Type;
            if (useWithId != null)
            {
                if (type == null)
                    type = "default";
                // An empty string means nothing is shown: either the item itself has no use, look
                // or combining action, or the target has no entry.
                if (!interactable.IsInteractable())
                    return string.Empty;
                Interactable withInteractable = GetInteractable(useWithId);
                if (withInteractable == null)
                    return string.Empty;
                bool dummy;
                Interactable combinable = GetCombinable(id, useWithId, interactableType, withInteractable, out dummy);

                string s = null;
                if (combinable != null)
                {
                    s = combinable.FeedbackString;
                }

                // Format argument 0 is the target and argument 1 the item, so a language string
                // can place both with name cases such as {0:D} or {1:A}. For 'key' used on 'door',
                // the door fills slot 0.
                return string.Format(s ?? Data.Lang("interact_use_with"), withInteractable, interactable);
            }

            // let's see if this Item is really in the game
            bool combining;
            int conditionalIndex;
            // combining is true here when the use field is the string 'combining'; the conditional
            // index is not needed.
            PythonDictionary dict = interactable.GetUse(out combining, out conditionalIndex);
            if (dict != null || combining)
            {
                // Inventory clicks use the feedback_inv field and all others the feedback field;
                // both go through status and language resolution.
                string useFeedback = useType == "use_inv" ? interactable.FeedbackInvString : interactable.FeedbackString;
                // Persons default to talk and everything else to use.
                if (type == null)
                    type = (interactableType == "person") ? "talk" : "use";
                if (useFeedback != null)
                    return string.Format(useFeedback, interactable);
                // Without custom feedback, the language key follows the interactable's type first
                // and the interaction type second, so a person gets interact_talk even if its
                // interaction is take.
                string langPath;
                if (interactableType == "person")
                    langPath = "interact_talk";
                else if (type == "take")
                    langPath = "interact_take";
                else if (type == "transit")
                    langPath = "interact_go";
                else
                    langPath = "interact_use";
                return string.Format(useFeedback ?? Data.Lang(langPath), interactable);
            }
            else
            {
                // Reached only when there is neither a use action nor combining; a look action
                // then yields the look text.
                dict = interactable.GetLook(out conditionalIndex);
                if (dict != null)
                {
                    if (type == null)
                        type = "look";
                    return string.Format(Data.Lang("interact_look"), interactable);
                }
            }            
            // type may still hold the interaction field, or null, at this point.
            return string.Empty;
        }

        /// <summary>
        /// An Interactable class that has methods to get the values for all Interactable fields for a certain interactionManager and interactableDictionary
        /// </summary>
        public class Interactable : System.IFormattable
        {
            /// <summary>
            /// Owner used for status and box lookups.
            /// </summary>
            private InteractionManager interactionManager;
            private string id;
            private PythonDictionary rawInteractable;
            private string useWithId;

            /// <summary>
            /// Conditional entries whose conditions held at construction, in ascending order of
            /// their position in the conditional tuple; null when none held.
            /// </summary>
            private PythonDictionary[] subInteractables;
            /// <summary>
            /// Parallel to subInteractables: the tuple position of each entry, reported back to
            /// callers as conditionalIndex.
            /// </summary>
            private int[] conditionIndices;
			
			/// <summary>
			/// Click type used by GetLook.
			/// </summary>
			public const string DEFAULT_INTERACTION = "look";

            /// <summary>
            /// conditionIndices are positions into the raw dictionary's conditional value; a single
            /// dictionary there is treated as a one-element tuple, matching GetConditionIndices.
            /// </summary>
            private Interactable(InteractionManager interactionManager, string id, PythonDictionary rawInteractable, List<int> conditionIndices, string useWithId)
            {
                this.interactionManager = interactionManager;
                this.id = id;
                this.useWithId = useWithId;
                this.rawInteractable = rawInteractable;
                if (conditionIndices != null && conditionIndices.Count > 0)
                {
                    subInteractables = new PythonDictionary[conditionIndices.Count];
                    this.conditionIndices = new int[conditionIndices.Count];
                    object o = rawInteractable.get("conditional");
                    if (o is PythonDictionary)
                        o = new PythonTuple(new object[] { o });
                    PythonTuple conditionalTuple = (PythonTuple)o;
                    // Filling from the end does not change the order: slot i always receives entry
                    // conditionIndices[i].
                    for (int i = conditionIndices.Count - 1; i >= 0; i--)
                    {
                        subInteractables[i] = (PythonDictionary)conditionalTuple[conditionIndices[i]];
                        this.conditionIndices[i] = conditionIndices[i];
                    }
                }

            }

            /// <summary>
            /// Returns null for a null raw dictionary, so callers can pass a failed lookup straight
            /// through. Conditions are evaluated only here, so a later status change takes effect
            /// only in a newly created Interactable.
            /// </summary>
            public static Interactable GetInteractable(InteractionManager interactionManager, PythonDictionary rawInteractable, string id, string useWithId)
            {
                if (rawInteractable == null)
                    return null;
                List<int> conditionIndices = GetConditionIndices(rawInteractable, id, useWithId);
                return new Interactable(interactionManager, id, rawInteractable, conditionIndices, useWithId);
            }

            /// <summary>
            /// returns all conditonals that evaluate positively for the given rawInteractable
            /// </summary>
            private static List<int> GetConditionIndices(PythonDictionary rawInteractable, string id, string useWithId)
            {
                object o = rawInteractable.get("conditional", null);
                if (o == null)
                    return null;
                // A lone dictionary, as when a Python one-tuple lacks its trailing comma, is
                // logged but still accepted; any other type disables conditionals.
                if (!(o is PythonTuple))
                {
                    Console.WriteLine("Error in interaction/combinations (" + id + ", " + useWithId + "): The conditional did not map to a Tuple - did you forget the comma at the end?");
                    if (!(o is PythonDictionary))
                        return null;
                    o = new PythonTuple(new object[] { o });
                }
                PythonTuple conditionalTuple = (PythonTuple)o;
                List<int> indices = new List<int>(conditionalTuple.__len__());
                for (int i = 0; i < conditionalTuple.__len__(); i++)
                {
                    PythonDictionary conditionalPart = (PythonDictionary)conditionalTuple[i];
                    try
                    {
                        // Placeholders are replaced with Python literals before evaluation; for
                        // example, 'status[$ID$] == 1' for id 'door' becomes status['door'] == 1.
                        string condition = (string)conditionalPart.get("condition", null);
                        condition = ReplaceMagicVariables(condition, true, id, useWithId, false, null) as string;
                        // A condition that raises, including one that is not a string, is logged
                        // and counts as false instead of aborting the remaining entries.
                        if (Python.Instance.EvaluateCached<bool>(condition))
                            indices.Add(i);
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine("Error when evaluating interactable condition of " + rawInteractable.__repr__(Python.CODE_CONTEXT) + "\r\n" + e.ToString());
                    }
                }
                // When no condition passes, the method returns null rather than an empty list, and
                // the constructor treats both the same way.
                if (indices.Count == 0)
                    return null;
                return indices;
            }

            /// <summary>
            /// Values that are not strings, and strings without '$', pass through unchanged. In
            /// script mode each tag is replaced by the Python repr of its value. Otherwise a string
            /// that contains a tag is replaced entirely by the raw value, which may be a non-string
            /// such as a bool; later tags are then skipped. For example, '$ISBACKGROUND$' outside a
            /// script returns the bool itself. $LINE$ is replaced only when lineIdentifier has a
            /// value.
            /// </summary>
            public static object ReplaceMagicVariables(object odata, bool inScript, string id, string useWithId, bool isBackgroundInteraction, int? lineIdentifier)
            {
                if ((odata as string) == null || !(odata as string).Contains("$"))
                    return odata;
                odata = ReplaceMagicVariable(odata, "$ID$", id, inScript);
                odata = ReplaceMagicVariable(odata, "$USEWITH$", useWithId, inScript);

                odata = ReplaceMagicVariable(odata, "$ISBACKGROUND$", isBackgroundInteraction, inScript);
                if (lineIdentifier.HasValue)
                    odata = ReplaceMagicVariable(odata, "$LINE$", lineIdentifier.Value, inScript);
                return odata;
            }

            private static object ReplaceMagicVariable(object odata, string tag, object value, bool inScript)
            {
                string data = odata as string;
                if (data == null)
                    return odata;
                // Outside a script, 'x $ID$' becomes just the id value, not 'x ' followed by the
                // id.
                if (!inScript)
                    return data.Contains(tag) ? value : odata;

                return data.Replace(tag, PythonOps.Repr(Python.CODE_CONTEXT, value));
            }

            /// <summary>
            /// Whether there's something that can be done to these type of objects
            /// </summary>
            public bool IsInteractable()
            {
                bool combining;
                int conditionalIndex;
                // Any of a use action, combining or a look action makes the object interactable;
                // GetLook throws if the look field is the string 'combining'.
                return GetUse(out combining, out conditionalIndex) != null || combining || GetLook(out conditionalIndex) != null;
            }

            /// <summary>
            /// Returns a different use/look dictionary, depending whether the conditional evaluates positive, and whether the inventory used is game state dependant
            /// </summary>
            /// <returns>the dictionary implementing the actual use/look/use_inv action</returns>
            public PythonDictionary GetLook(out int conditionalIndex)
            {
                bool combining;
                string dummy2;
                PythonDictionary look = GetInteraction(DEFAULT_INTERACTION, out combining, out conditionalIndex, out dummy2);
                // A look field set to 'combining' is rejected, because a look cannot start a
                // combination.
                if (combining)
                    throw new System.Exception("invalid combining look action");
                return look;
            }

            public PythonDictionary GetUse(out bool combining, out int conditionalIndex)
            {
                string dummy;
                return GetInteraction("use", out combining, out conditionalIndex, out dummy);
            }

            /// <summary>
            /// A field can hold a dictionary inline, the id of an entry in the boxes dictionary, or
            /// the string 'combining'. A missing use_inv means combining, so inventory clicks
            /// combine by default. boxId receives any string value, including 'combining'. A box id
            /// that cannot be resolved is logged and yields null.
            /// </summary>
            public PythonDictionary GetInteraction(string clickType, out bool combining, out int conditionalIndex, out string boxId)
            {
                combining = false;
                boxId = null;
                object o = GetValue(clickType, out conditionalIndex);
                if (o == null && clickType == "use_inv")
                {
                    combining = true;
                    return null;
                }
                if (o == null || !(o is string))
                    return (PythonDictionary)o;
                boxId = o as string;

                if (boxId != "combining")
                {
                    PythonDictionary box = interactionManager.GetBox(boxId);
                    if (box == null)
                        Console.WriteLine("Error: Referenced box '" + boxId + "' was not found!");
                    return box;
                }
                combining = true;
                return null;
            }

            private object GetValue(string key, out int conditionalIndex)
            {
                return GetValue(key, null, out conditionalIndex);
            }

            private object GetValue(string key, object defaultValue, out int conditionalIndex)
            {
                object result = GetRawValue(key, defaultValue, out conditionalIndex);
                return result;
            }

            /// <summary>
            /// Conditional entries override the base dictionary field by field. The first held
            /// entry that defines key wins, and its tuple position goes to conditionalIndex;
            /// otherwise conditionalIndex is -1 and the base value or defaultValue is returned. For
            /// example, with entries 0 and 2 held and only entry 2 defining look, look comes from
            /// entry 2 with index 2.
            /// </summary>
            private object GetRawValue(string key, object defaultValue, out int conditionalIndex)
            {
                if (subInteractables != null)
                {
                    for (int i = 0; i < subInteractables.Length; ++i)
                    {
                        object o = subInteractables[i].get(key, null);
                        if (o != null)
                        {
                            conditionalIndex = conditionIndices[i];
                            return o;
                        }
                    }
                }
                conditionalIndex = -1;
                return rawInteractable.get(key, defaultValue);
            }

            /// <summary>
            /// Nominative, accusative and dative names, chosen by the A and D format letters in
            /// ToString.
            /// </summary>
            private string NameNom
            {
                get { return GetLocalizedStatusField("name"); }
            }

            private string NameAcc
            {
                get { return GetLocalizedStatusField("name_acc"); }
            }

            private string NameDat
            {
                get { return GetLocalizedStatusField("name_dat"); }
            }

            /// <summary>
            /// Both feedback fields go through the same status and language resolution as the
            /// names.
            /// </summary>
            public string FeedbackString
            {
                get { return GetLocalizedStatusField(("feedback")); }
            }

            public string FeedbackInvString
            {
                get { return GetLocalizedStatusField(("feedback_inv")); }
            }

            /// <summary>
            /// The type of the interactable, can be used player (person, take), use (object) or conditional temperature (tv_temperature)
            /// </summary>
            public string Type
            {
                get
                {
                    int dummy;
                    // Entries without a type count as item.
                    return (string)GetValue(("type"), "item", out dummy);
                }
            }

            public string Interaction
            {
                get
                {
                    int dummy;
                    return (string)GetValue("interaction", null, out dummy);
                }
            }

            public string Character
            {
                get
                {
                    int dummy;
                    return (string)GetValue(("character"), null, out dummy);
                }
            }

            public object Position
            {
                get
                {
                    int dummy;
                    return GetValue(("position"), null, out dummy);
                }
            }

            public object Orientation
            {
                get
                {
                    int dummy;
                    return GetValue(("orientation"), null, out dummy);
                }
            }

            public int Status
            {
                get
                {
                    // Read from the manager's status dictionary on every access, unlike the
                    // conditional entries, which are fixed at construction.
                    return interactionManager.GetStatus(id);
                }
            }

            public bool PreinteractionExitCloseup
            {
                get
                {
                    int dummy;
                    object o = GetValue(("preinteraction_exit_closeup"), null, out dummy);
                    // Anything other than a bool True, including a missing value, counts as false.
                    return o is bool && (bool)o;
                }
            }

            /// <summary>
            /// Resolves a field that is either {language: text} or {status: {language: text}},
            /// checking the language form first. For example, with language en and status 1, {'en':
            /// 'door'} gives 'door', while {0: {'en': 'closed door'}, 1: {'en': 'open door'}} gives
            /// 'open door'. Any mismatch returns null; missing entries are logged only for the name
            /// field.
            /// </summary>
            private string GetLocalizedStatusField(string fieldname)
            {
                int dummy;
                object o = GetValue(fieldname, null, out dummy);
                if (o == null)
                    return null;
                int status = Status;
                // The language comes from the generic/language config entry, defaulting to en.
                string lang = Data.Config["generic", "language", "en"];
                if (!(o is PythonDictionary))
                {
                    Console.WriteLine("localized field " + fieldname + "was requested of language " + lang + " status " + status + ", but the value is no dictionary for " + id + "\r\n" + rawInteractable.__repr__(Python.CODE_CONTEXT));
                    return null;
                }

                PythonDictionary dict = (PythonDictionary)o;
                if ((o = dict.get(lang, null)) != null)
                    return (string)o;

                if ((o = dict.get(status, null)) == null)
                {
                    if (fieldname == "name")
                        Console.WriteLine("status dependant name was requested of language " + lang + " status " + status + ", but none was defined for " + id + "\r\n" + rawInteractable.__repr__(Python.CODE_CONTEXT));
                    return null;
                }
                if (!(o is PythonDictionary))
                {
                    Console.WriteLine("Status dependant localized field " + fieldname + "was requested of language " + lang + " status " + status + ", but the value is no dictionary for " + id + "\r\n" + rawInteractable.__repr__(Python.CODE_CONTEXT));
                    return null;
                }

                if ((o = ((PythonDictionary)o).get(lang, null)) == null)
                {
                    if (fieldname == "name")
                        Console.WriteLine("status dependant name was requested of language " + lang + " status " + status + ", but none was defined for " + id + "\r\n" + rawInteractable.__repr__(Python.CODE_CONTEXT));
                    return null;
                }

                return (string)o;
            }

            #region IFormattable Membres

            /// <summary>
            /// May return null when no nominative name resolves, unlike the formatted overload,
            /// which then returns an empty string.
            /// </summary>
            public override string ToString()
            {
                return NameNom;
            }

            public string ToString(string format)
            {
                return ToString(format, null);
            }

            /// <summary>
            /// Format letters combine: A picks the accusative and D the dative, with D winning if
            /// both appear; anything else, or a missing case, falls back to the nominative. u
            /// capitalizes a lowercase first letter. For example, '{0:Au}' with accusative 'the
            /// key' yields 'The key'.
            /// </summary>
            public string ToString(string format, IFormatProvider formatProvider)
            {
                if (format == null || format.Length == 0)
                    return NameNom;

                string result = null;
                if (format.Contains("A"))
                    result = NameAcc;
                if (format.Contains("D"))
                    result = NameDat;
                if (result == null)
                    result = NameNom;

                if (result == null)
                    return string.Empty;
                if (result.Length == 0 || !char.IsLower(result[0]) || !format.Contains("u"))
                    return result;

                return char.ToUpper(result[0]) + result.Substring(1);
            }

            #endregion
        }
    }
}
