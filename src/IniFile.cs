/*
 * Loads a text file of `[section]` headers and `key=value` lines, read as ISO-8859-1, into a
 * committed map of section to key to value. A separate pending map holds values from Modify until
 * WriteToDisk merges them over the committed ones and rewrites the whole file. Defaults loads a
 * second file but only fills in sections and keys that are still missing. Typed accessors (Int,
 * Float, Bool, StringArray) parse committed strings on demand and cache the results. The indexer
 * setter and Unset clear those caches for the touched key so later reads parse again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;

namespace Ceville
{
	public class IniFile : IIniFileAccessor<string>
	{
		/// <summary>
		/// Used as the target path by WriteToDisk as well as the source for the constructor's load.
		/// </summary>
		string filename;
		Dictionary<string, Dictionary<string, string>> sectionToKeyToValue;
		/// <summary>
		/// Pending values from Modify. The three-argument indexer, Has and the typed accessors'
		/// indexer do not see them; only GetModified and WriteToDisk do.
		/// </summary>
		Dictionary<string, Dictionary<string, string>> modifiedSectionToKeyToValue;
		/// <summary>
		/// One accessor per target type, created lazily by As and kept for the life of this object.
		/// </summary>
		Dictionary<Type, IGenericAccessor> accessors = new Dictionary<Type, IGenericAccessor>();
		
		bool changed;

		public IniFile(string filename)
		{
			this.filename = filename;
			this.sectionToKeyToValue = new Dictionary<string, Dictionary<string, string>>();
			this.modifiedSectionToKeyToValue = new Dictionary<string,Dictionary<string,string>>();

			// Mode 0 reports duplicate sections and merges them, and reports duplicate keys and
			// keeps the first value. A missing file only prints a message and leaves both maps
			// empty.
			Load(filename, 0);
		}

		/// <summary>
		/// Modes 0, 1 and 2 are handled. Any other value throws at the first non-blank, non-comment
		/// line, so an empty file accepts it silently.
		/// </summary>
		void Load(string filename, byte duplicateHandlingMethod)
		{
			if (!File.Exists(filename))
			{
				Console.WriteLine("{0} not found", filename);
				return;
			}
			StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("ISO-8859-1"));
			string line;
			Dictionary<string, string> currentSectionDict = null;
			int lineNumber = 0;
			while ((line = sr.ReadLine()) != null)
			{
				lineNumber++;
				// Trimming first means indented headers and `#` comment lines are still
				// recognised. A `#` after a value stays part of that value.
				line = line.Trim();
				if (line == string.Empty) continue;
				if (line.StartsWith("#")) continue;
				bool isSection = line.StartsWith("[") && line.EndsWith("]");
				// Content before any header goes into a section named by the empty string.
				// Non-header lines then fall through to be parsed as keys, so a file starting with
				// `a=1` stores `a` there.
				if (isSection || currentSectionDict == null)
				{
					// `[x]` gives `x`; `[]` gives the empty name, which is the same section as
					// content before any header.
					string sectionName = isSection?line.Substring(1, line.Length - 2):string.Empty;
					switch (duplicateHandlingMethod)
					{
						case 0: // Duplicates are reported and merged into the existing section.
							try
							{
								sectionToKeyToValue.Add(sectionName, currentSectionDict = new Dictionary<string, string>());
							}
							catch (ArgumentException)
							{
								Console.Error.WriteLine("Invalid format of `" + filename + "`, line " + lineNumber + ": duplicate section '" + sectionName + "'");
								currentSectionDict = sectionToKeyToValue[sectionName];
							}
						break;

						case 1: // Duplicate keys and values are ignored.
						case 2: // Duplicate keys and values each overwrite any previous.
							if (!sectionToKeyToValue.ContainsKey(sectionName))
							{
								sectionToKeyToValue.Add(sectionName, currentSectionDict = new Dictionary<string, string>());
							}
							else
							{
								currentSectionDict = sectionToKeyToValue[sectionName];
							}
						break;

						default: throw new Exception("Invalid duplicateHandlingMethod: "+duplicateHandlingMethod);
					}
					if (isSection) continue;
				}
				string key, value;
				// Splits at the first `=` only: `a=b=c` gives key `a` and value `b=c`, and a line
				// with no `=` becomes a key with an empty value.
				int idx = line.IndexOf('=');
				if (idx < 0)
				{
					key = line;
					value = string.Empty;
				}
				else
				{
					key = line.Substring(0, idx).Trim();
					value = line.Substring(idx + 1).Trim();
				}
				switch (duplicateHandlingMethod)
				{
					case 0: // Duplicates are reported and ignored.
						try
						{
							currentSectionDict.Add(key, value);
						}
						catch (ArgumentException)
						{
							Console.Error.WriteLine("Invalid format of `" + filename + "`, line " + lineNumber + ": duplicate key '" + key + "', value is ignored.");
						}
					break;

					case 1: // Duplicate keys and values are ignored.
						if (!currentSectionDict.ContainsKey(key))
						{
							currentSectionDict[key] = value;
						}
					break;

					case 2: // Duplicate keys and values each overwrite any previous.
						currentSectionDict[key] = value;
					break;

					default: throw new Exception("Invalid duplicateHandlingMethod: " + duplicateHandlingMethod);
				}
			}
			sr.Close();
		}

		public void Defaults(string filename)
		{
			// read and add missing sections / keys from file
			Load(filename, 1); // default section is lowest priority, duplicates are never overwritten.
		}

		public void WriteToDisk()
		{
			// changed is set only by the indexer setter and Unset, and Modified only by pending entries.
			// Loading defaults sets neither, so defaults alone are never written.
			if (!changed && !Modified)
			{
				return;
			}
			// Merges into a copy so the committed map is not altered. Neither `changed` nor the
			// pending entries are cleared here, so every later call writes the file again.
			Dictionary<string, Dictionary<string, string>> sectionToKeyToValue = new Dictionary<string, Dictionary<string, string>>();
			foreach (KeyValuePair<string, Dictionary<string, string>> kvp in this.sectionToKeyToValue)
			{
				Dictionary<string, string> dict = new Dictionary<string, string>(kvp.Value);
				sectionToKeyToValue.Add(kvp.Key, dict);
			}
			foreach (KeyValuePair<string, Dictionary<string, string>> kvp in modifiedSectionToKeyToValue)
			{
				Dictionary<string, string> dict;
				if (!sectionToKeyToValue.TryGetValue(kvp.Key, out dict))
				{
					sectionToKeyToValue.Add(kvp.Key, dict = new Dictionary<string,string>());
				}
				foreach (KeyValuePair<string, string> kvp2 in kvp.Value)
				{
					dict[kvp2.Key] = kvp2.Value;
				}
			}
			// Rewrites the file from the maps alone, dropping the source file's comments and
			// duplicates. The unnamed section is written as `[]`, which Load reads back as that
			// same section.
			StreamWriter sw = new StreamWriter(filename, false, Encoding.GetEncoding("ISO-8859-1"));
			try
			{
				foreach (KeyValuePair<string, Dictionary<string, string>> kvp in sectionToKeyToValue)
				{
					sw.Write('[');
					sw.Write(kvp.Key);
					sw.WriteLine(']');

					foreach (KeyValuePair<string, string> kvp2 in kvp.Value)
					{
						sw.Write(kvp2.Key);
						sw.Write('=');
						sw.WriteLine(kvp2.Value);
					}
					sw.WriteLine();
				}
			}
			finally
			{
				sw.Close();
			}
		}

		/// <summary>
		/// Returns the committed value only; pending values from Modify are ignored.
		/// </summary>
		public string this[string section, string key, string defaultValue]
		{
			get
			{
				Dictionary<string, string> dict;
				if (!sectionToKeyToValue.TryGetValue(section, out dict))
				{
					return defaultValue;
				}
				string value;
				if (!dict.TryGetValue(key, out value))
				{
					return defaultValue;
				}
				return value;
			}
		}

		/// <summary>
		/// Lookup order is pending, then committed, then `defaultValue`.
		/// </summary>
		public string GetModified(string section, string key, string defaultValue)
		{
			Dictionary<string, string> dict;
			string value;
			if (modifiedSectionToKeyToValue.TryGetValue(section, out dict)
				&& dict.TryGetValue(key, out value))
			{
				return value;
			}
			if (!sectionToKeyToValue.TryGetValue(section, out dict))
			{
				return defaultValue;
			}
			if (!dict.TryGetValue(key, out value))
			{
				return defaultValue;
			}
			return value;
		}

		public bool Has(string section, string key)
		{
			Dictionary<string, string> dict;
			return sectionToKeyToValue.TryGetValue(section, out dict) && dict.ContainsKey(key);
		}

		/// <summary>
		/// Creates the section if it is missing, so it can be written as an empty header. Caches
		/// are cleared even when no key was removed.
		/// </summary>
		public void Unset(string section, string key)
		{
			Dictionary<string, string> dict;
			if (!sectionToKeyToValue.TryGetValue(section, out dict))
			{
				sectionToKeyToValue.Add(section, dict = new Dictionary<string,string>());
			}
			if (dict.Remove(key))
			{
				changed = true;
			}
			foreach (IGenericAccessor accessor in accessors.Values)
			{
				accessor.ClearCachedValue(section, key);
			}
		}

		public string this[string section, string key]
		{
			set
			{
				Dictionary<string, string> dict;
				if (!sectionToKeyToValue.TryGetValue(section, out dict))
				{
					sectionToKeyToValue.Add(section, dict = new Dictionary<string, string>());
				}
				string oldValue;
				// Setting a key to its current value returns early, leaving `changed` false and
				// every cache intact.
				if (dict.TryGetValue(key, out oldValue) && value == oldValue)
				{
					return;
				}
				changed = true;
				dict[key] = value;
				foreach (IGenericAccessor accessor in accessors.Values)
				{
					accessor.ClearCachedValue(section, key);
				}
			}
		}

		/// <summary>
		/// A value equal to the committed one cancels any pending entry. For example, with
		/// committed `5`, Modify(`5`) removes the pending key and Modify(`6`) stores it. The empty
		/// section map this may leave behind does not count toward Modified.
		/// </summary>
		public void Modify(string section, string key, string value)
		{
			Dictionary<string, string> dict;
			if (!modifiedSectionToKeyToValue.TryGetValue(section, out dict))
			{
				modifiedSectionToKeyToValue.Add(section, dict = new Dictionary<string, string>());
			}
			if (this[section, key, null] == value)
			{
				dict.Remove(key);
				return;
			}
			string oldValue;
			if (dict.TryGetValue(key, out oldValue) && value == oldValue)
			{
				return;
			}
			dict[key] = value;
		}

		public bool Modified
		{
			get
			{
				foreach (Dictionary<string, string> kvp in modifiedSectionToKeyToValue.Values)
				{
					if (kvp.Count > 0) return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The parser is used only when the accessor for type T is first created; later calls
		/// return the cached instance.
		/// </summary>
		IIniFileAccessor<T> As<T>(Accessor<T>.Parser parser)
		{
			IGenericAccessor accessor;
			if (accessors.TryGetValue(typeof(T), out accessor))
			{
				return accessor as IIniFileAccessor<T>;
			}
			accessors.Add(typeof(T), accessor = new Accessor<T>(this, parser));
			return accessor as IIniFileAccessor<T>;
		}

		public IIniFileAccessor<int> Int
		{
			get
			{
				IGenericAccessor accessor;
				if (accessors.TryGetValue(typeof(int), out accessor))
				{
					return accessor as IIniFileAccessor<int>;
				}
				// int.Parse uses the current culture, while Float parses with the invariant
				// culture.
				return As<int>(delegate(string s) { return int.Parse(s); });
			}
		}

		public IIniFileAccessor<float> Float
		{
			get
			{
				IGenericAccessor accessor;
				if (accessors.TryGetValue(typeof(float), out accessor))
				{
					return accessor as IIniFileAccessor<float>;
				}
				return As<float>(delegate(string s) { return float.Parse(s, CultureInfo.InvariantCulture); });
			}
		}

		public IIniFileAccessor<bool> Bool
		{
			get
			{
				IGenericAccessor accessor;
				if (accessors.TryGetValue(typeof(bool), out accessor))
				{
					return accessor as IIniFileAccessor<bool>;
				}
				return As<bool>(delegate(string s) { return bool.Parse(s); });
			}
		}

		public IIniFileAccessor<string[]> StringArray
		{
			get
			{
				IGenericAccessor accessor;
				if (accessors.TryGetValue(typeof(string[]), out accessor))
				{
					return accessor as IIniFileAccessor<string[]>;
				}
				// `a, b,,c` splits into `a`, `b`, `c`, so elements cannot contain spaces or
				// commas. The typed setter joins elements with `,`.
				return As<string[]>(delegate(string s) { return s.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries); });
			}
		}
		
		/// <summary>
		/// Caches parsed committed values per section and key. Missing keys and parse failures are
		/// not cached, so they are looked up and reported again on each read.
		/// </summary>
		class Accessor<T> : IIniFileAccessor<T>, IGenericAccessor
		{
			internal delegate T Parser(string s);

			IniFile parent;
			Parser parser;
			Dictionary<string, Dictionary<string, T>> parsedData;

			internal Accessor(IniFile parent, Parser parser)
			{
				this.parent = parent;
				this.parser = parser;
				parsedData = new Dictionary<string, Dictionary<string, T>>();
			}

			/// <summary>
			/// The first successful read of a key parses it through TryGetFromParent and stores it.
			/// Later reads return the cached value until the parent's setter or Unset clears it.
			/// </summary>
			public T this[string section, string key, T defaultValue]
			{
				get
				{
					Dictionary<string, T> dict;
					T value;
					if (!parsedData.TryGetValue(section, out dict))
					{
						if (!TryGetFromParent(section, key, out value))
						{
							return defaultValue;
						}
						parsedData.Add(section, dict = new Dictionary<string, T>());
						dict.Add(key, value);
						return value;
					}
					else
					{
						if (!dict.TryGetValue(key, out value))
						{
							if (!TryGetFromParent(section, key, out value)) return defaultValue;
							dict.Add(key, value);
							return value;
						}
					}
					return value;
				}
			}

			/// <summary>
			/// Pending values are parsed on every call and never cached. A parse failure returns
			/// `default(T)`, not `defaultValue`.
			/// </summary>
			public T GetModified(string section, string key, T defaultValue)
			{
				Dictionary<string, string> dict;
				string value;
				T parsedValue;
				if (parent.modifiedSectionToKeyToValue.TryGetValue(section, out dict)
					&& dict.TryGetValue(key, out value))
				{
					try
					{
						parsedValue = (T)parser(value);
					}
					catch (Exception)
					{
						Console.Error.WriteLine("Could not parse modified [" + section + "][" + key + "] '" + value + "' to type " + typeof(T));
						return default(T);
					}
					return parsedValue;
				}
				return this[section, key, defaultValue];
			}

			bool TryGetFromParent(string section, string key, out T parsedValue)
			{
				Dictionary<string, string> dict;
				if (!parent.sectionToKeyToValue.TryGetValue(section, out dict))
				{
					parsedValue = default(T);
					return false;
				}
				string value;
				if (!dict.TryGetValue(key, out value))
				{
					parsedValue = default(T);
					return false;
				}
				try
				{
					parsedValue = (T)parser(value);
				}
				catch (Exception)
				{
					// On failure the caller gets `false` and falls back to its `defaultValue`.
					Console.Error.WriteLine("Could not parse [" + section + "][" + key + "] '" + value + "' to type " + typeof(T));
					parsedValue = default(T);
					return false;
				}
				return true;
			}

			public T this[string section, string key]
			{
				set
				{
					string[] array = (object)value as string[];
					// Writes the invariant-culture string form, so `1.5f` is stored as `1.5` and
					// Float parses it back. Assigning through the parent first clears this key in
					// every accessor's cache.
					parent[section, key] = array != null ? string.Join(",", array) : Convert.ToString(value, CultureInfo.InvariantCulture);
					Dictionary<string, T> dict;
					// The typed value is re-cached only if this section is already cached;
					// otherwise the next read parses the stored string.
					if (!parsedData.TryGetValue(section, out dict))
					{
						return;
					}
					dict[key] = value;
				}
			}

			public void ClearCachedValue(string section, string key)
			{
				Dictionary<string, T> dict;
				if (!parsedData.TryGetValue(section, out dict))
				{
					return;
				}
				dict.Remove(key);
			}
		}

		/// <summary>
		/// Lets IniFile clear caches in accessors of any T without knowing the type.
		/// </summary>
		interface IGenericAccessor
		{
			void ClearCachedValue(string section, string key);
		}
	}
}
