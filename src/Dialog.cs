/*
 * Loads every XML file in the dialogue folder of a location into Box objects keyed by id, each
 * holding its Lines in one language and its Goto links to other boxes. The constructor drives the
 * work: for each file it loads an optional add-on document and passes both to readXML. readXML
 * builds the boxes, merges add-on scripts into lines, counts words and then computes, for each
 * box, the fewest gotos needed to reach a box that has none. Once every file is read, the
 * constructor orders each box's gotos by that distance, using the indexer to find targets in any
 * file.
 */
namespace Ceville
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Diagnostics;
    using System.Text;

	public class Dialog
	{
		string language;
		string location;
		/// <summary>
		/// Boxes from all loaded files, keyed by their id attribute; the indexer reads from this
		/// map.
		/// </summary>
		public Dictionary<string, Box> boxes;
        /// <summary>
        /// Running total of non-empty space-separated words over every stored line of every file;
        /// it is only printed after loading.
        /// </summary>
        private int wordCounter;

        /// <summary>
        /// Characters CleanId replaces: those Path.GetInvalidFileNameChars reports, plus period,
        /// space and backslash.
        /// </summary>
        private static char[] forbiddenCharacters = new List<char>(Path.GetInvalidFileNameChars()) {
            '.', ' ', '\\'
        }.ToArray();

		public Dialog(string location, string language)
            : this(location, language, false)
        {
        }

        /// <summary>
        /// With keepInTextComments set, bracketed remarks stay in line text; the two-argument form
        /// strips them. Directory.GetFiles throws if the dialogue folder does not exist.
        /// </summary>
        public Dialog(string location, string language, bool keepInTextComments)
		{
			this.language = language;
			this.location = location;
			boxes = new Dictionary<string, Box>();

			string[] files = Directory.GetFiles(Path.Combine(location, "dialogue"), "*.xml");

			foreach (string filename in files) {
				XmlDocument doc = new XmlDocument();
				XmlDocument doc2 = new XmlDocument();
				// Without a resolver, external DTDs and entities referenced by the files are not
				// fetched.
				doc.XmlResolver = null;
				doc2.XmlResolver = null;
				doc.Load(
					new StreamReader(
						filename,
						System.Text.Encoding.UTF8));
				// The add-on file has the same path with ".add" in place of the last extension. If
				// it is missing, doc2 stays empty, its DocumentElement is null and no add-on scripts
				// are merged.
				string filename2 = filename.Substring(
                        0,
                        filename.LastIndexOf(".")) +
                    ".add";
				if (File.Exists(filename2)) {
					doc2.Load(
						new StreamReader(
							filename2,
							System.Text.Encoding.UTF8));
				}
				// Every file goes into the same boxes map, so an id that appears in two files is
				// reported and only the first box is kept.
				readXML(doc, doc2, language, keepInTextComments);
			}
            // The number printed is the word total described at wordCounter, summed over all
            // files.
            Console.WriteLine("DIALOG LINES: " + wordCounter);

			// Now sort all gotos by their importance for reaching the end
			foreach (Dialog.Box b in boxes.Values) {
				// Sorting waits until all files are loaded so that gotos pointing into other files
				// can be looked up. Targets with no route to an end keep Int32.MaxValue and so
				// sort ahead of reachable ones.
				List<Dialog.Goto> gotos = b.Gotos;
				// sort gotos so that the child with the longest DistanceToExit comes first
				gotos.Sort(
                    delegate(Dialog.Goto goto1, Dialog.Goto goto2)
					{
						// Negating CompareTo reverses the order: targets at distances 3, 0 and 5
						// come out as 5, 3, 0.
						return -(this[goto1.GotoId].DistanceToExit.
							CompareTo(this[goto2.GotoId].DistanceToExit));
					});
			}
		}

        /// <summary>
        /// Copies id one character at a time, turning each forbidden character into '+', so
        /// "intro.a b" becomes "intro+a+b". The length never changes, and ids that differ only in
        /// forbidden characters give the same result.
        /// </summary>
        public static string CleanId(string id)
        {
            StringBuilder builder = new StringBuilder(id.Length);
            foreach (Char c in id)
            {
                if (System.Array.IndexOf(forbiddenCharacters, c) >= 0)
                {
                    builder.Append('+');
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

		/// <summary>
		/// Returns null for an unknown id instead of throwing, so callers must check the result.
		/// </summary>
		public Box this[string boxId]
		{
			get {
				Box result;
				if (boxes.TryGetValue(boxId, out result)) {
					return result;
				}
				return null;
			}
		}

		/// <summary>
		/// Scans only the direct children of doc and returns the first one whose attribute equals
		/// id exactly. A null doc yields null. Add-on boxes must therefore sit directly under the
		/// add file's root element.
		/// </summary>
		public XmlNode getNodeByAttribute(
            string attribute,
            string id,
            XmlNode doc)
		{
			if (doc != null) {
				XmlNode sc = doc.FirstChild;
				while (sc != null) {
					if (sc.Attributes != null &&
                        sc.Attributes[attribute] != null &&
                        sc.Attributes[attribute].Value.
                            Equals(id)) {
						return sc;
					}
					sc = sc.NextSibling;
				}
			}
			return null;
		}

		/// <summary>
		/// Box ids, the reverse goto map and the queue are local to this call, so distances only
		/// flow along gotos inside one file: a box whose only way out leads into another file keeps
		/// Int32.MaxValue.
		/// </summary>
		private void readXML(
            XmlDocument doc,
            XmlDocument doc2,
            string language,
            bool keepInTextComments)
		{
            // For "de" the plain feedback attribute is read; any other code selects an upper-cased
            // suffix, so "en" reads feedback_EN.
            string langSuffix =
                language.Equals("de", StringComparison.CurrentCultureIgnoreCase) ?
                "" : ("_" + language.ToUpper());

            Dictionary<string, List<string>> incomingGotos;
            LinkedList<Box> noGotoBoxes;

            incomingGotos = new Dictionary<string, List<string>>();
			noGotoBoxes = new LinkedList<Box>();
			
            XmlNode elem = null;
			// Only top-level nodes are searched, and the first one named Dialogue is used.
			XmlNode child = doc.FirstChild;
			while (child != null) {
                if (child.Name == "Dialogue") {
                    elem = child;
                    break;
                }
                child = child.NextSibling;
            }
			if (elem == null) {
				throw new Exception("No node 'Dialogue' found.");
			}
			child = elem.FirstChild;
			while (child != null) {
				// Any other node, XML comments (named #comment) included, is reported and skipped.
				if (!"box".Equals(child.Name)) {
					System.Console.WriteLine(
                        "A non-box was found beneath the root node: " + child.Name);
					child = child.NextSibling;
					continue;
				}

				// Every box needs an id attribute; all others are optional.
				string id = child.Attributes["id"].Value;
				string character = child.Attributes["character"] != null ?
                    child.Attributes["character"].Value : null;
                string script = child.Attributes["script"] != null ?
                    child.Attributes["script"].Value : null;
                // Only the exact value "1" marks a box repetitive; "true" or "yes" count as false.
                bool repetetive = child.Attributes["repetetive"] != null ?
                    child.Attributes["repetetive"].Value == "1" :
                    false;
                // A feedback attribute that is empty or only whitespace yields null, not an empty
                // string.
                string feedback = child.Attributes["feedback" + langSuffix] != null && child.Attributes["feedback" + langSuffix].Value.Trim().Length > 0 ?
                    child.Attributes["feedback" + langSuffix].Value : null;

                // Null when there is no add file or no add-on box with this id; getNodeByAttribute
                // then returns null for every line of this box.
                XmlNode boxScript = getNodeByAttribute("id", id, doc2.DocumentElement);
					
				Box box = new Box(id, character, script, feedback, repetetive);
				XmlNode boxChild = child.FirstChild;
				while (boxChild != null) {
					// A line element without children fails this test, reaches the warning branch
					// below and adds no line.
					if (boxChild.Name.Equals("line") &&
                        boxChild.HasChildNodes) {
						// boxChild is a line definition.
						string lineId =
                            boxChild.Attributes["id"].Value;
						string lineScript = boxChild.Attributes["script"] !=
                            null ?
							boxChild.Attributes["script"].Value : null;
						XmlNode sc_line = getNodeByAttribute(
                            "id",
                            lineId,
                            boxScript);
						if (sc_line != null &&
                            sc_line.Attributes["script"] != null) {
							// Add-on script text is appended with no separator; when the line had
							// no script, concatenating null gives just the add-on text.
							lineScript +=
                                sc_line.Attributes["script"].Value;
						}

						XmlNode localizationNode = boxChild.FirstChild;
						while (localizationNode != null) {
							// Only the first child named after the language is used, as the break
							// below ends the search; a line with no such child adds nothing to the
							// box.
							if (localizationNode.Name.Equals(
                                            language,
                                            StringComparison.
                                                CurrentCultureIgnoreCase)) {
								// localizationNode is well, the one we 
                                // were looking for.
								string lineText =
                                    localizationNode.InnerText;
								string lineAudioID =
                                    localizationNode.
                                        Attributes["audio_id"] != null ?
											localizationNode.Attributes["audio_id"].
                                                Value :
                                                null;
								string localizedScript =
                                    localizationNode.
                                        Attributes["script"] != null ?
											localizationNode.Attributes["script"].Value :
                                            null;
								// Unlike the single match above, every add-on child matching the
								// language is appended, in document order.
								if (sc_line != null) {
									XmlNode sc_line_l =
                                        sc_line.FirstChild;
									while (sc_line_l != null) {
										if (sc_line_l.Name.Equals(
                                                language,
                                                StringComparison.
                                                    CurrentCultureIgnoreCase) &&
                                            sc_line_l.Attributes[
                                                "script"] !=
                                                null) {
											localizedScript +=
                                                sc_line_l.
                                                    Attributes["script"].
                                                    Value;
										}
										sc_line_l =
                                            sc_line_l.NextSibling;
									}
								}
								
								// Eliminate in-text comments
								if (!keepInTextComments) {
									// Removes each span from the first '[' through the first ']' after it.
									// "Hi [laughs] there" becomes "Hi  there", and the inner
									// double space is left.
									while (
                                        lineText.Contains("[") &&
                                        lineText.IndexOf("]", lineText.IndexOf("[")) >= 0) {
										string cutOut =
                                            lineText.Substring(
                                                0,
                                                lineText.
                                                    IndexOf("["));
										if (lineText.Length >
                                            lineText.IndexOf("]", lineText.IndexOf("["))) {
											cutOut += lineText.
                                                Substring(
                                                    lineText.
                                                        IndexOf("]", lineText.IndexOf("[")) +
                                                    1);
										}
										lineText = cutOut;
									}
									// Reached when a '[' has no later ']' or a ']' stands alone;
									// that text is kept as it is and only reported.
									if (lineText.Contains("[") ||
                                        lineText.Contains("]")) {
										System.Console.
                                            WriteLine(
                                                "Line Error (Contains unclosed comment); " +
												lineText);
									}
									lineText = lineText.Trim();
                                }

                                {
                                    // Words are counted after bracket removal, or with the
                                    // bracketed words when keepInTextComments is set. Runs of
                                    // spaces split into empty pieces, which the length check
                                    // skips.
                                    string[] words = lineText.Split(new char[] { ' ' });
                                    foreach (string word in words)
                                    {
                                        if (word.Length > 0)
                                        {
                                            this.wordCounter++;
                                        }
                                    }
                                }
                                // A missing or blank audio_id is derived from the cleaned box id
                                // and the line id: box "intro.1" with line "4" gives "intro+1#4".
                                if (
                                    lineAudioID == null ||
                                    lineAudioID.Trim().Length == 0
                                ) {
                                    lineAudioID =
                                        CleanId(box.Id) + '#' + lineId;
                                } else {
                                    lineAudioID = lineAudioID.Trim();
                                }
                                box.AddLine(new Line(lineId, lineAudioID, lineText, lineScript, localizedScript));
								break;
							}
							localizationNode =
                                localizationNode.NextSibling;
						}
					} else if (boxChild.Name.Equals("goto")) {
						// boxChild is a goto definition
						string gotoTarget =
                            boxChild.Attributes["goto_id"].Value;
						// Trailing semicolons are trimmed, so "flag==1;;" becomes "flag==1".
						string condition =
                            boxChild.Attributes["condition"] != null
                            ? boxChild.Attributes["condition"].
                                Value.TrimEnd(new char[] {';'})
                            : null;
						box.AddGoto(
                            new Goto(gotoTarget, condition));
							
						// Records the reverse edge from target to source box id for the distance
						// pass. A box with two gotos to one target is listed twice, which only
						// repeats work there.
						List<string> incoming;
						if (
                            !incomingGotos.TryGetValue(
                                gotoTarget,
                                out incoming)
                        ) {
							incomingGotos.Add(
                                gotoTarget,
                                incoming = new List<string>());
						}
						incoming.Add(box.Id);
					} else {
						System.Console.WriteLine(
                            "Warning: Box id '" + id +
                            "' has a child called '" + boxChild.Name +
                            "' which we can't handle.");
					}
					boxChild = boxChild.NextSibling;
				}

				// Now the box is completed. We will add it to our Box
                // list and wait for the
				// gotos to be processed.
				try {
					// Dictionary.Add throws on an id already present; the exception is printed and
					// the box stored earlier under that id stays.
					boxes.Add(box.Id, box);
				} catch (Exception e) {
                    Console.WriteLine("Could not add " + box.Id);
					Console.WriteLine(e.ToString());
                }
				// Boxes without gotos are the end points: distance 0, and the seeds of the
				// backward pass.
				if (box.Gotos.Count == 0) {
					box.DistanceToExit = 0;
					noGotoBoxes.AddLast(box);
				}
				child = child.NextSibling;
			}

			// Now we set the connected boxes to reflect the real depth
            // to the end

			{
				// Propagate distances backwards from each box without a goto,
				//  decreasing the path length of all boxes pointing to it
				bool has_changed = false;
				// Breadth-first walk over reverse edges: each box taken from the front offers
				// every predecessor its own distance plus one and requeues it if that is shorter.
				// For A to B to C with C goto-less, C gets 0, B 1 and A 2. Only boxes with a
				// finite distance enter the queue, so the +1 cannot overflow.
				while (noGotoBoxes.Count > 0 && !has_changed) {
					has_changed = true;
					Box current = noGotoBoxes.First.Value;
					List<string> incoming;
					if (
                        !incomingGotos.TryGetValue(
                            current.Id,
                            out incoming)) {
						// A box that no goto in this file points to ends its branch.
						noGotoBoxes.RemoveFirst();
						has_changed = false;
						continue;
					}
					foreach (string predecessor in incoming) {
						Box changedBox = this[predecessor];
						if (changedBox.DistanceToExit > current.DistanceToExit + 1) {
							changedBox.DistanceToExit = current.DistanceToExit + 1;
							noGotoBoxes.AddLast(changedBox);
						}
					}
					has_changed = false;
					noGotoBoxes.RemoveFirst();
				}
            }
        }

		/// <summary>
		/// The debugger shows id, character and the first line's text, followed by how many more
		/// lines there are.
		/// </summary>
		[DebuggerDisplay("Box {id,nq} {character,nq}: {lines.Count>0?lines[0].text+(lines.Count>1?(lines.Count-1)+\" more\":\"\"):\"<no lines>\"}")]
		public class Box
		{
            private string id;
			private string character;
            private string script;
            private string feedback;
            private bool repetetive;
            /// <summary>
            /// Int32.MaxValue marks a box from which no chain of gotos within its file reaches a
            /// box without gotos.
            /// </summary>
            private int distanceToExit = Int32.MaxValue;

			public Box(string ID, string CHARACTER, string SCRIPT, string feedback, bool REPETETIVE)
			{
				id = ID;
				character = CHARACTER;
				script = SCRIPT;
				this.feedback = feedback;
				repetetive = REPETETIVE;
				lines = new List<Line>();
				gotos = new List<Dialog.Goto>();
			}

			public string Id { get { return id; } }
			public string Character { get { return character; } }
			public string Script {
				get { return script; }
				set { script = value; }
			}
			public string Feedback { get { return feedback; } }
			public int DistanceToExit {
				get { return distanceToExit; }
				set {distanceToExit = value;}
			}
			
			public bool Repetetive { get { return repetetive; } }
			
			/// <summary>
			/// Returns the live list, so the constructor's sort changes the box itself.
			/// </summary>
			public List<Goto> Gotos { get { return gotos; } }
			public List<Line> Lines { get { return lines; } }


			private List<Goto> gotos;
			private List<Line> lines;

			internal void AddLine (Line l)
			{
				lines.Add (l);
			}

			internal void AddGoto (Goto g)
			{
				gotos.Add (g);
			}
		}

		/// <summary>
		/// Holds one line in the chosen language: its text, audio id, line script and
		/// language-specific script, each already joined with any add-on script text.
		/// </summary>
		[DebuggerDisplay("Line {id,nq} {text}")]
		public class Line
		{
			private string id;
			private string audio_id;
			private string text;
			private string script;
            private string localizedScript;

			public string Id {
				get { return id; }
			}
			public string AudioId {
				get { return audio_id; }
			}
			public string Text {
				get { return text; }
			}
			public string Script {
				get { return script; }
			}
            public string LocalizedScript {
                get { return localizedScript; }
            }

			public Line (string ID, string AUDIO_ID, string TEXT, string SCRIPT, string localizedScript)
			{
				id = ID;
				audio_id = AUDIO_ID;
				text = TEXT;
				script = SCRIPT;
                this.localizedScript = localizedScript;
			}
		}

		/// <summary>
		/// A link to the box whose id is GotoId; Condition is null when the element had no
		/// condition attribute.
		/// </summary>
		[DebuggerDisplay("Goto {goto_id} if {condition}")]
		public class Goto
		{
			private string goto_id;
			private string condition;

			public string GotoId {
				get { return goto_id; }
			}
			public string Condition {
				get { return condition; }
			}

			public Goto (string GOTO_ID, string CONDITION)
			{
				goto_id = GOTO_ID;
				condition = CONDITION;
			}
		}
	}
}
