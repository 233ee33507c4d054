/*
 * Holds one restore item as a property bag with almost no logic. The long constructor fills the
 * item's own catalog fields, and AddBaseInfo fills the b-prefixed copies for the base version a
 * patch depends on. The other properties hold status, retry, location, plug-in and SQL details,
 * plus progress counters that the two Total properties read. Nothing here checks values or the
 * order of calls, so a patch item lacks base details until AddBaseInfo runs.
 */
using System;

namespace Restore.UIControls
{
	/// <summary>
	/// One catalog item to restore, with its base (full) version when it is a patch. Status holds
	/// the RBReport.eRestoreStatus number the restore engine reaches: 0 queued, 1 downloading,
	/// 2 downloaded, 3 extracting, 4 done, 5 error.
	/// </summary>
	public class cRestore
	{
		public cRestore()
		{
			// Leaves every other property at its default (null, 0, false or DateTime.MinValue) for
			// the caller to fill in.
			RealRestore = true;
		}

		/// <summary>
		/// A false value makes a placeholder that the tree holds for folder nodes.
		/// </summary>
		public cRestore(bool bReal)
		{
			RealRestore = bReal;
		}

		/// <summary>
		/// Fills only the item's own fields; the b-prefixed base fields keep their defaults until
		/// AddBaseInfo is called.
		/// </summary>
		public cRestore(long lngRcdID, string strFileName, string strExt, string strSubFolder, long lngSNID, DateTime dtStamp, string strAttrib, string strOrigName, int intStoreMethod, string strStoreName, int intEncryptMethod, string strPlugIn, string strFile, double dblOrigSize, double dblPrepSize, long lngPatchType, string strPatchName, bool bPatchFound, string strBasePatchName)
		{
			RealRestore = true;
			RcdID = lngRcdID;
			FileName = strFileName;
			Ext = strExt;
			SubFolder = strSubFolder;
			SNID = lngSNID;
			DateStamp = dtStamp;
			Attrib = strAttrib;
			StoreMethod = intStoreMethod;
			StoreName = strStoreName;
			EncryptMethod = intEncryptMethod;
			PlugIn = strPlugIn;
			File = strFile;
			OrigSize = dblOrigSize;
			PrepSize = dblPrepSize;
			PatchType = lngPatchType;
			PatchName = strPatchName;
			bPatchExists = bPatchFound;
			BasePatchName = strBasePatchName;
		}

		/// <summary>
		/// Records the base (full) version a patch is rebuilt from.
		/// </summary>
		public void AddBaseInfo(long lngRcdID, string strFileName, string strExt, string strSubFolder, long lngSNID, DateTime dtStamp, string strAttrib, string strOrigName, int intStoreMethod, string strStoreName, int intEncryptMethod, double dblOrigSize, double dblPrepSize, bool bExists)
		{
			bRcdID = lngRcdID;
			bFileName = strFileName;
			bExt = strExt;
			bSubFolder = strSubFolder;
			bSNID = lngSNID;
			bDateStamp = dtStamp;
			bAttrib = strAttrib;
			bStoreMethod = intStoreMethod;
			bStoreName = strStoreName;
			bEncryptMethod = intEncryptMethod;
			bOrigSize = dblOrigSize;
			bPrepSize = dblPrepSize;
			// Kept apart from bPatchExists, which the constructor sets for the item itself, so the
			// item and its base can each be present or absent.
			bBaseExists = bExists;
		}

		/// <summary>
		/// True for every constructor except cRestore(false).
		/// </summary>
		public bool RealRestore { get; set; }
		public long RcdID { get; set; }
		public string FileName { get; set; }
		public string Ext { get; set; }
		public string SubFolder { get; set; }
		public long SNID { get; set; }
		public DateTime DateStamp { get; set; }
		public string Attrib { get; set; }
		public int StoreMethod { get; set; }
		public string StoreName { get; set; }
		public int EncryptMethod { get; set; }
		public string PlugIn { get; set; }
		public string File { get; set; }
		public double OrigSize { get; set; }
		public double PrepSize { get; set; }
		public long PatchType { get; set; }
		public string PatchName { get; set; }
		public bool bPatchExists { get; set; }
		public string BasePatchName { get; set; }
		public bool bPathID { get; set; }
		public long LongPathID { get; set; }
		public string FullPFolder { get; set; }
		public string DependentFolder { get; set; }
		public bool HasDependentFile { get; set; }
		public bool DependentFileExists { get; set; }
		public string DependentFilename { get; set; }
		public string SQLInstance { get; set; }
		public string SQLUser { get; set; }
		public string SQLPass { get; set; }
		public string ExchangeItem { get; set; }

		/// <summary>
		/// These mirror the unprefixed properties of the same name but describe the base version;
		/// only AddBaseInfo sets them as a group.
		/// </summary>
		public long bRcdID { get; set; }
		public string bFileName { get; set; }
		public string bExt { get; set; }
		public string bSubFolder { get; set; }
		public long bSNID { get; set; }
		public DateTime bDateStamp { get; set; }
		public string bAttrib { get; set; }
		public int bStoreMethod { get; set; }
		public string bStoreName { get; set; }
		public int bEncryptMethod { get; set; }
		public double bOrigSize { get; set; }
		public double bPrepSize { get; set; }
		public bool bBaseExists { get; set; }

		/// <summary>
		/// 0 until the host has filled in the catalog details, 1 when it has, 2 when that failed.
		/// </summary>
		public int HasFullInformation { get; set; }
		public int Status { get; set; }
		public string SubStatus { get; set; }
		public int DownloadRetryCount { get; set; }
		public bool StopDownload { get; set; }
		public bool ExtractinProgress { get; set; }
		public bool LocalFile { get; set; }
		public bool CSFile { get; set; }
		public bool BaseLocalFile { get; set; }
		public bool BaseCSFile { get; set; }
		public string LocalPath { get; set; }
		public string CloudPath { get; set; }

		/// <summary>
		/// Progress counters that Status does not update; the two Total properties below read them.
		/// </summary>
		public double DownloadCompleted { get; set; }
		public double ExtractCompleted { get; set; }
		public double bExtractCompleted { get; set; }

		public double TotalDownload
		{
			get { return DownloadCompleted; }
		}

		public double TotalExtract
		{
			// Adds the item's and the base's extract progress, so 300 and 200 give 500.
			// TotalDownload returns DownloadCompleted alone and has no base share.
			get { return ExtractCompleted + bExtractCompleted; }
		}
	}
}
