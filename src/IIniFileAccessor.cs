namespace Ceville
{
	/// <summary>
	/// A typed view of an IniFile's values: read with a default, write, and read a pending change.
	/// </summary>
	public interface IIniFileAccessor<T>
	{
		T this[string section, string key, T defaultValue] { get; }
		T this[string section, string key] { set; }
		T GetModified(string section, string key, T defaultValue);
	}
}
