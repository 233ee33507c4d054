// Stand-in for the RBReports library: the restore status numbers the restore engine stores in
// cRestore.Status.
namespace RBReports
{
	public class RBReport
	{
		public enum eRestoreStatus
		{
			Initializing = 0,
			FTPDownload = 1,
			FTPDownloadCompleted = 2,
			ArchiveExtract = 3,
			RestoreCompleted = 4,
			Error = 5,
			ErrorProcessed = 6
		}
	}
}
