// Stand-in for Xceed Zip for .NET and its FileSystem core: disk files and folders, and reading
// (password) zip archives with their comments and progress events, over SharpZipLib.
using System;
using System.Collections;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Xceed.FileSystem
{
	/// <summary>
	/// Reads zip archives through SharpZipLib and copies entries and disk files with plain file
	/// streams. LicenseKey is stored but never checked here, whereas Xceed validates the key and
	/// throws when it is missing or invalid.
	/// </summary>
	public class Licenser
	{
		public static string LicenseKey;
	}

	public abstract class FileSystemItem
	{
		public abstract string FullName { get; }

		public FileAttributes Attributes
		{
			get { return File.GetAttributes(FullName); }
			set { File.SetAttributes(FullName, value); }
		}
	}

	public abstract class AbstractFile : FileSystemItem
	{
	}

	public abstract class AbstractFolder : FileSystemItem
	{
	}

	public class DiskFile : AbstractFile
	{
		private string strPath;
		public DiskFile(string strFullName) { strPath = strFullName; }
		public override string FullName { get { return strPath; } }
	}

	public class DiskFolder : AbstractFolder
	{
		private string strPath;
		public DiskFolder(string strFullName) { strPath = strFullName; }
		public override string FullName { get { return strPath; } }
	}

	public class ItemIsReadOnlyException : IOException
	{
		public ItemIsReadOnlyException(string message) : base(message) { }
	}

	public enum ItemExceptionAction { Abort, Ignore, Retry }

	public class ByteProgressionInfo
	{
		public long Processed;
		public long Total;
	}

	public class ByteProgressionEventArgs : EventArgs
	{
		public FileSystemItem TargetItem;
		public object UserData;
		public ByteProgressionInfo CurrentFileBytes = new ByteProgressionInfo();
	}

	public class ItemProgressionEventArgs : EventArgs
	{
		public FileSystemItem TargetItem;
		public object UserData;
	}

	public class ItemExceptionEventArgs : EventArgs
	{
		public FileSystemItem TargetItem;
		public object UserData;
		public Exception Exception;
		public ItemExceptionAction Action = ItemExceptionAction.Abort;
	}

	public delegate void ByteProgressionEventHandler(object sender, ByteProgressionEventArgs e);
	public delegate void ItemProgressionEventHandler(object sender, ItemProgressionEventArgs e);
	public delegate void ItemExceptionEventHandler(object sender, ItemExceptionEventArgs e);

	public class FileSystemEvents
	{
		public event ByteProgressionEventHandler ByteProgression;
		public event ItemProgressionEventHandler ItemProgression;
		public event ItemExceptionEventHandler ItemException;

		/// <summary>
		/// Copies one stream to the target file, raising the progress events; a failure goes to
		/// ItemException, whose handler may ask for a retry.
		/// </summary>
		internal void Copy(Func<Stream> source, FileSystemItem target, object userData, bool bReplace)
		{
			while (true)
			{
				try
				{
					if (ItemProgression != null)
						ItemProgression(this, new ItemProgressionEventArgs { TargetItem = target, UserData = userData });
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target.FullName)));
					if (File.Exists(target.FullName))
					{
						if (!bReplace)
							throw new IOException("The file " + target.FullName + " already exists.");
						if ((File.GetAttributes(target.FullName) & FileAttributes.ReadOnly) != 0)
							throw new ItemIsReadOnlyException("The file " + target.FullName + " is read-only.");
					}
					using (Stream input = source())
					using (Stream output = new FileStream(target.FullName, FileMode.Create, FileAccess.Write))
					{
						byte[] buffer = new byte[65536];
						int n;
						while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, n);
							if (ByteProgression != null)
							{
								ByteProgressionEventArgs args = new ByteProgressionEventArgs { TargetItem = target, UserData = userData };
								// Processed is set to this chunk's byte count and Total stays
								// zero, whereas Xceed reports the bytes of the current file
								// processed so far and that file's total size.
								args.CurrentFileBytes.Processed = n;
								ByteProgression(this, args);
							}
						}
					}
					return;
				}
				catch (Exception ex)
				{
					ItemExceptionEventArgs args = new ItemExceptionEventArgs { TargetItem = target, UserData = userData, Exception = ex };
					if (ItemException != null)
						ItemException(this, args);
					if (args.Action != ItemExceptionAction.Retry)
						throw;
				}
			}
		}
	}
}

namespace Xceed.Zip
{
	using Xceed.FileSystem;

	public class Licenser
	{
		public static string LicenseKey;
	}

	public class ZippedFile : AbstractFile
	{
		private ZipArchive archive;
		private ZipEntry entry;

		internal ZippedFile(ZipArchive zArchive, ZipEntry zEntry)
		{
			archive = zArchive;
			entry = zEntry;
		}

		public override string FullName { get { return entry.Name; } }
		public string Comment { get { return entry.Comment; } }

		public void CopyTo(FileSystemEvents events, object userData, AbstractFile destination, bool bReplace)
		{
			(events ?? new FileSystemEvents()).Copy(() => archive.Open(entry), destination, userData, bReplace);
		}
	}

	public class ZipArchive
	{
		private string strPath;

		public ZipArchive(AbstractFile zipFile)
		{
			strPath = zipFile.FullName;
		}

		public string DefaultDecryptionPassword { get; set; }

		public string Comment
		{
			get { using (ZipFile zf = new ZipFile(strPath)) { return zf.ZipFileComment; } }
		}

		internal Stream Open(ZipEntry entry)
		{
			ZipFile zf = new ZipFile(strPath);
			zf.IsStreamOwner = true;
			zf.Password = DefaultDecryptionPassword;
			MemoryStream ms = new MemoryStream();
			using (Stream s = zf.GetInputStream(zf.GetEntry(entry.Name)))
			{
				s.CopyTo(ms);
			}
			zf.Close();
			ms.Position = 0;
			return ms;
		}

		public AbstractFile[] GetFiles(bool bRecursive)
		{
			ArrayList files = new ArrayList();
			using (ZipFile zf = new ZipFile(strPath))
			{
				foreach (ZipEntry entry in zf)
				{
					if (entry.IsFile && (bRecursive || entry.Name.IndexOf('/') < 0))
						files.Add(new ZippedFile(this, entry));
				}
			}
			return (AbstractFile[])files.ToArray(typeof(AbstractFile));
		}

		/// <summary>
		/// Extracts every file into the folder, keeping the archive's folders when bRecursive.
		/// </summary>
		public void CopyFilesTo(AbstractFolder destination, bool bRecursive, bool bReplace, object fileFilters)
		{
			// fileFilters is ignored, so every file is extracted, whereas Xceed copies only the
			// files that match the filters given.
			foreach (ZippedFile file in GetFiles(bRecursive))
			{
				string strTarget = Path.Combine(destination.FullName, file.FullName.Replace('/', Path.DirectorySeparatorChar));
				file.CopyTo(null, null, new DiskFile(strTarget), bReplace);
			}
		}
	}
}
