/*
 * Saves and loads game state as a sequence of binary-serialized values in numbered savegame
 * directories, and lists those savegames for menus. Each savegame file holds, in order, the
 * version, title, time, seconds played, location, act data, globals and status. The loading
 * constructor and MakeStub read that same order back, and SavegameBinder limits which types a read
 * may create. GetSavegamePath maps an id to a directory: ids 10 to 300 go under a relative "save"
 * directory and all others under the user's documents folder. AutoSave rotates through ids 0 to 9,
 * and GetFreeSavegameId picks new ids above 300.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using IronPython;
using IronPython.Runtime;
using Microsoft.Scripting;
using Mogre;

namespace Ceville
{
	class GameData
	{
		/// <summary>
		/// Written first into each savegame; a file with any other value is refused by the loading
		/// constructor and skipped by MakeStub.
		/// </summary>
		public const int CURRENT_VERSION = 1;

		public const string SAVEGAME_FILENAME = "gamestate.dat";

		public const string SAVEGAME_SCREENSHOT_FILENAME = "thumbnail.png";

		/// <summary>
		/// Savegame IDs equal or greater to this number, but not greater to 
		/// MAX_SAVEGAME_GLOBAL_ID will be used for global savegames, if
		/// in game directory.
		/// </summary>
		private const int MIN_SAVEGAME_GLOBAL_ID = 10;

		/// <summary>
		/// Savegame IDs greater than this number are stored in the
		/// user's savegame directory.
		/// </summary>
		private const int MAX_SAVEGAME_GLOBAL_ID = 300;

		/// <summary>
		/// Savegame IDs equal or less than this and equal or greater than
		/// MIN_AUTOSAVE_ID will be handled by round-robin. 
		/// </summary>
		private const int MAX_AUTOSAVE_ID = 9;

		/// <summary>
		/// Savegame IDs equal or less than this and equal or greater than
		/// MIN_AUTOSAVE_ID will be handled by round-robin. 
		/// </summary>
		private const int MIN_AUTOSAVE_ID = 0;


		/// <summary>
		/// Reads a savegame into the types a game saves and no others: the game's own, Mogre's,
		/// primitives, and the listed library types (generic arguments and array elements too).
		/// </summary>
		internal class SavegameBinder : SerializationBinder
		{
			private static readonly string[] LIBRARY_TYPES = {
				"System.Object", "System.String", "System.DateTime", "System.Decimal", "System.Nullable`1", "System.Numerics.BigInteger",
				"System.Collections.Generic.List`1", "System.Collections.Generic.Dictionary`2",
				"System.Collections.Generic.KeyValuePair`2", "System.Collections.Generic.GenericEqualityComparer`1",
				"System.Collections.Generic.ObjectEqualityComparer`1", "System.OrdinalComparer",
				"IronPython.Runtime.PythonDictionary", "IronPython.Runtime.PythonList", "IronPython.Runtime.PythonTuple",
				"IronPython.Runtime.Bytes", "IronPython.Runtime.EmptyDictionaryStorage", "IronPython.Runtime.StringDictionaryStorage",
				"IronPython.Runtime.CommonDictionaryStorage", "IronPython.Runtime.CommonDictionaryStorage+NullValue",
				"IronPython.Runtime.Types.CustomInstanceDictionaryStorage" };

			/// <summary>
			/// Resolves the type named in the stream, throwing if it can't be found, and refuses
			/// any type IsSaved rejects, so deserialization stops before that type is created.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, true);
				if (!IsSaved(type))
					throw new SerializationException("A savegame does not hold " + type.FullName);
				return type;
			}

			/// <summary>
			/// Arrays are checked by element type, and generic types by every argument and then by
			/// their definition. Types from the game's or Mogre's assembly pass outright; otherwise
			/// only primitives and LIBRARY_TYPES entries from the core library, BigInteger's
			/// assembly or IronPython's assembly pass. For example, Dictionary&lt;string,
			/// byte[]&gt; passes: string is listed, byte[] reduces to the primitive byte, and the
			/// definition Dictionary`2 is listed.
			/// </summary>
			private static bool IsSaved(Type type)
			{
				if (type.IsArray)
					return IsSaved(type.GetElementType());
				if (type.IsGenericType)
				{
					foreach (Type argument in type.GetGenericArguments())
						if (!IsSaved(argument))
							return false;
					type = type.GetGenericTypeDefinition();
				}
				if (type.Assembly == typeof(GameData).Assembly || type.Assembly == typeof(Vector3).Assembly)
					return true;
				if (type.Assembly != typeof(object).Assembly && type.Assembly != typeof(System.Numerics.BigInteger).Assembly &&
					type.Assembly != typeof(PythonDictionary).Assembly)
					return false;
				return type.IsPrimitive || Array.IndexOf(LIBRARY_TYPES, type.FullName) >= 0;
			}
		}

		public int version;
		public string savegameTitle;
		/// <summary>
		/// After a load this holds the time the session began rather than the stored time, so Save
		/// can add the time since then to secondsPlayed.
		/// </summary>
		public DateTime savegameTime;
		public long secondsPlayed;
		public string location = null;
		public Dictionary<string, byte[]> actData = null;
		public PythonDictionary globals = null;
		public PythonDictionary status = null;

		/// <summary>
		/// Load a savegame
		/// </summary>
		/// <param name="savegameId"></param>
		public GameData(int savegameId)
		{
			// Reads the eight values in the order Save writes them. A missing file, a wrong
			// version or a disallowed type throws to the caller, and the stream is closed either
			// way.
			string directory = GetSavegamePath(savegameId);
			var gamestateFilename = Path.Combine(directory, SAVEGAME_FILENAME);
			var f1 = new FileStream(gamestateFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new SavegameBinder();
				version = (int)formatter.Deserialize(f1);
				if (version != CURRENT_VERSION )
				{
					throw new Exception(
						"Incorrect savegame version (" + version + ", " + 
						CURRENT_VERSION + " expected) when loading " + savegameId);
				}
				savegameTitle = (string)formatter.Deserialize(f1);
				savegameTime = (DateTime)formatter.Deserialize(f1);
				// Replacing the stored time with the load time makes the next Save count only the
				// time played since loading.
				savegameTime = DateTime.Now;
				secondsPlayed = (long)formatter.Deserialize(f1);
				location = (string)formatter.Deserialize(f1);
				actData = (Dictionary<string, byte[]>)formatter.Deserialize(f1);
				globals = (PythonDictionary)formatter.Deserialize(f1);
				status = (PythonDictionary)formatter.Deserialize(f1);
			}
			finally
			{
				f1.Close();
			}
		}

		/// <summary>
		/// Starts a new game with an empty act data table, no globals or status, and a play clock
		/// of zero measured from now.
		/// </summary>
		public GameData(string initLocation)
		{
			version = CURRENT_VERSION;
			savegameTime = DateTime.Now;
			savegameTitle = null;
			secondsPlayed = 0;
			location = initLocation;
			actData = new Dictionary<string, byte[]>();
			globals = null;
			status = null;
		}

		private static string GetSavegameBasePath()
		{
			return Path.Combine(
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					"Ceville"),
				"save");
		}

		public static string GetSavegamePath(int savegameId)
		{
			var baseDir = GetSavegameBasePath();
			// Ids 10 to 300 resolve relative to the current working directory. For example, 42
			// gives save/42, while 7 or 301 go under Ceville/save in the documents folder.
			if (savegameId <= MAX_SAVEGAME_GLOBAL_ID &&
				savegameId >= MIN_SAVEGAME_GLOBAL_ID )
				baseDir = "save";

			return Path.Combine(baseDir, savegameId.ToString());
		}

		/// <summary>
		/// Header of a savegame as shown in menus; an id of -1 marks the placeholder for a new
		/// save.
		/// </summary>
		public struct Stub
		{
			public int id;
			public int version;
			public string savegameTitle;
			public DateTime savegameTime;
			public long secondsPlayed;
			public string location;
			public string thumbnail;
		}

		/// <summary>
		/// Get a list of savegame stubs. If isLoad is false only
		/// a stub describing a new savegame will be returned.
		/// </summary>
		/// <param name="isLoad"></param>
		/// <returns></returns>
		internal static List<Stub> GetAllSavegameStubs(bool isLoad)
		{
			// Stays null until one of the passes below needs it, and is replaced by an empty list
			// at the end if none did.
			var list = null as List<Stub>;

			// First, the local ones
			try
			{
				string basePath = GetSavegameBasePath();

				if (Directory.Exists(basePath))
				{
					// Only directories named by an integer are read, and ids 10 to 300 are left to
					// the second pass, so each id comes from one place.
					var dirs = Directory.GetDirectories(basePath);

					list = new List<Stub>(dirs.Length);

					foreach (var dir in dirs)
					{
						var idString = Path.GetFileName(dir);
						int id;
						if (!Int32.TryParse(idString, out id))
							continue;

						// Global savegames are treated separately
						if (id <= MAX_SAVEGAME_GLOBAL_ID && id >= MIN_SAVEGAME_GLOBAL_ID)
							continue;

						var stub = MakeStub(dir, id);
						if (stub != null)
							list.Add(stub.Value);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when evaluating local savegames: " + e.ToString());
			}

			if ( isLoad )
			{
				// Second, if the game is run on the savegames directory, then
				// this will show savegames with IDs 10-300.
				try
				{
					string basePath = "save";

					if (Directory.Exists(basePath))
					{
						var dirs = Directory.GetDirectories("save");

						if (list == null)
							list = new List<Stub>(dirs.Length);
						else
							list.Capacity = list.Count + dirs.Length;

						foreach (var dir in dirs)
						{
							var idString = Path.GetFileName(dir);
							int id;
							if (!Int32.TryParse(idString, out id))
								continue;

							// Global savegames are treated separately
							if (id < MIN_SAVEGAME_GLOBAL_ID || id > MAX_SAVEGAME_GLOBAL_ID)
								continue;

							var stub = MakeStub(dir, id);
							if (stub != null)
								list.Add(stub.Value);
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Error when evaluating global savegames: " + e.ToString());
				}
			}
			else
			{
				if (list == null)
					list = new List<Stub>(1);

				// For a new savegame, the id will not be set here, but
				// rather by saving
				var newStub = new Stub();
				newStub.id = -1;
				newStub.version = 1;
				// The latest possible time puts this entry first after the newest-first sort
				// below.
				newStub.savegameTime = DateTime.MaxValue;
				newStub.savegameTitle = Data.Lang("menu_save_title_new_game");
				newStub.secondsPlayed = 0;
				newStub.location = null;
				newStub.thumbnail = null;

				list.Add(newStub);
			}


			if (list == null)
				list = new List<Stub>(0);

			// Compares s2 to s1, so the list runs from newest to oldest.
			list.Sort(
				(Stub s1, Stub s2) =>
				{
					return s2.savegameTime.CompareTo(s1.savegameTime);
				}
			);


			return list;
		}

		/// <summary>
		/// Reads only the five header values, stopping before the act data. Returns null if the
		/// file is missing, holds another version, or any read fails. The thumbnail path is set
		/// whether or not the image exists.
		/// </summary>
		public static Stub? MakeStub(string directory, int id)
		{
			try
			{
				string gamestateFilename = Path.Combine(directory, SAVEGAME_FILENAME);
				if (!File.Exists(gamestateFilename))
					return null;

				using (var f1 = new FileStream(gamestateFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Binder = new SavegameBinder();

					var stub = new Stub();
					stub.id = id;
					stub.version = (int)formatter.Deserialize(f1);
					if (stub.version != CURRENT_VERSION)
						return null;

					stub.savegameTitle = (string)formatter.Deserialize(f1);
					stub.savegameTime = (DateTime)formatter.Deserialize(f1);
					stub.secondsPlayed = (long)formatter.Deserialize(f1);
					stub.location = (string)formatter.Deserialize(f1);

					stub.thumbnail = Path.Combine(directory, SAVEGAME_SCREENSHOT_FILENAME);
					return stub;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when examining savegame id " + id + ": " + e.ToString());
				return null;
			}
		}

		public static int GetFreeSavegameId()
		{
			string path = GetSavegameBasePath();

			// Starting at 300 keeps new ids above the global range, so they land in the documents
			// folder. For example, directories 5, 312 and abc give 313, and an empty or missing
			// folder gives 301.
			int maxId = MAX_SAVEGAME_GLOBAL_ID;
			if (Directory.Exists(path))
			{
				var files = Directory.GetDirectories(path);
				foreach (var file in files)
				{
					var idString = Path.GetFileName(file);
					int id;
					if (!Int32.TryParse(idString, out id))
						continue;

					if (id > maxId)
						maxId = id;
				}
			}

			return maxId + 1;
		}

		internal void Save(int savegameId, string title, bool storeThumbnail)
		{
			var directory = GetSavegamePath(savegameId);

			Directory.CreateDirectory(directory);

			// FileMode.Create truncates an existing file, so a save replaces the old one whole.
			var f1 = new FileStream(Path.Combine(directory, SAVEGAME_FILENAME), FileMode.Create, FileAccess.Write);
			try
			{
				BinaryFormatter formatter = new BinaryFormatter();

				var date = DateTime.Now;
				// Adds the time since savegameTime to the earlier total. For example, a game
				// loaded at 10:00 with 600 seconds and saved at 10:30 gives 1800 + 600 = 2400.
				var seconds = (long)date.Subtract(savegameTime).TotalSeconds + secondsPlayed;

				formatter.Serialize(f1, version);
				// The title falls back to the current title and then to the id as text.
				formatter.Serialize(f1, title ?? savegameTitle ?? savegameId.ToString());
				formatter.Serialize(f1, date);
				formatter.Serialize(f1, seconds);
				formatter.Serialize(f1, location);
				formatter.Serialize(f1, actData);
				formatter.Serialize(f1, globals);
				formatter.Serialize(f1, status);
			}
			finally
			{
				f1.Close();
			}

			var thumbFile = Path.Combine(directory, SAVEGAME_SCREENSHOT_FILENAME);
			try
			{
				if (storeThumbnail)
					MainClass.SaveScreenshot(thumbFile);
				else
					File.Delete(thumbFile);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when taking screenshot for savegame: " + e.ToString());
				// Removes any thumbnail the failed capture left, so no earlier image stays with
				// this savegame.
				File.Delete(thumbFile);
			}
		}

		internal static void Delete(int savegameId)
		{
			var directory = GetSavegamePath(savegameId);
			Directory.CreateDirectory(directory);

			// Removes both savegame files, then removes the directory only if no other files
			// remain in it; errors are logged rather than thrown.
			try
			{
				if (!Directory.Exists(directory))
					return;

				File.Delete(Path.Combine(directory, SAVEGAME_FILENAME));
				File.Delete(Path.Combine(directory, SAVEGAME_SCREENSHOT_FILENAME));

				if (Directory.GetFiles(directory).Length == 0)
					Directory.Delete(directory);
			}
			catch (Exception e)
			{
				Console.WriteLine("Could not delete savegame id " + savegameId + ": " + e.ToString());
			}
		}

		public void AutoSave(int? dontUseThisId, bool makeAScreenShot)
		{
			// Uses the first slot from 0 to 9, other than dontUseThisId, that has no directory; if
			// every slot exists, it overwrites the one with the oldest readable time. A screenshot
			// is taken only when both the argument and the screenshot_on_autosave setting are
			// true.
			var title = Data.Lang("autosave");

			// Locate the autosaves, and find the oldest one

			var stubs = new List<Stub>(MIN_SAVEGAME_GLOBAL_ID);

			try
			{
				for (int i = 0; i <= MAX_AUTOSAVE_ID; i++)
				{
					if ( dontUseThisId != null && dontUseThisId.Value == i )
						continue;

					var directory = GetSavegamePath(i);

					if (!Directory.Exists(directory))
					{
						Save(i, title, 
							makeAScreenShot && 
							Data.Config.Bool["generic", "screenshot_on_autosave", false]
							);
						// Returning here means the oldest-slot search below runs only when all
						// slots are taken.
						return;
					}

					var stub = MakeStub(directory, i);
					if (stub != null)
						stubs.Add(stub.Value);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when evaluating savegames: " + e.ToString());
			}

			// Finds the earliest savegameTime, which is the oldest autosave; if no stub was
			// readable, slot 0 is used.
			var latestTime = DateTime.MaxValue;
			int latestId = 0;
			foreach (var stub in stubs)
			{
				if (stub.savegameTime < latestTime)
				{
					latestTime = stub.savegameTime;
					latestId = stub.id;
				}
			}
			Save(latestId, title, 
				makeAScreenShot &&
				Data.Config.Bool["generic", "screenshot_on_autosave", false]
				);
		}
	}
}
