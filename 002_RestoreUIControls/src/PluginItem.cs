namespace Restore.UIControls
{
	/// <summary>
	/// One archive of a VSS plug-in restore chain: the archive, the folder it is unpacked to and
	/// how the writer is to treat it.
	/// </summary>
	public class PluginItem
	{
		public PluginItem(string strFilename, string strBackupType, bool bHasMoreRestore, bool bComponentMode)
		{
			Filename = strFilename;
			BackupType = strBackupType;
			HasMoreRestore = bHasMoreRestore;
			ComponentMode = bComponentMode;
		}

		public string Filename { get; set; }
		public string Folder { get; set; }
		public string BackupType { get; set; }
		public bool HasMoreRestore { get; set; }
		public bool ComponentMode { get; set; }
	}
}
