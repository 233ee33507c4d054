namespace Restore.UIControls
{
	/// <summary>
	/// Reads values from an INI file, such as the restore Override.ini.
	/// </summary>
	public class IniFile
	{
		private string strPath;

		public IniFile(string INIPath)
		{
			strPath = INIPath;
		}

		/// <summary>
		/// A missing section or key gives "".
		/// </summary>
		public string IniReadValue(string Section, string Key)
		{
			return RestoreUIControl.GetIniFileString(strPath, Section, Key, "");
		}
	}
}
