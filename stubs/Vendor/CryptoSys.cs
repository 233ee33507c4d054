// Stand-ins for the client's crypto libraries: RBSysLibNet82.cCryptoSys (file and string
// encryption, unzip), DESBytes (hex-encoded DES fields) and the CryptoSys API conversions. The
// schemes are this stand-in's own (System.Security.Cryptography); the backup-agent and
// backup-server stand-ins use the Encrypt members here as their inverse.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace RBSysLibNet82
{
	public class cCryptoSys
	{
		private static readonly byte[] Salt = Encoding.ASCII.GetBytes("cCryptoSys");

		private static ICryptoTransform Aes(string strKey, bool bEncrypt)
		{
			using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(strKey ?? "", Salt, 1000))
			{
				RijndaelManaged aes = new RijndaelManaged();
				aes.Key = kdf.GetBytes(32);
				aes.IV = kdf.GetBytes(16);
				return bEncrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
			}
		}

		private static readonly byte[] Magic = Encoding.ASCII.GetBytes("cCryptoSys file\0");

		/// <summary>
		/// Encrypted files start with a known block, so that a wrong key is told apart.
		/// </summary>
		private static void Encrypt(string strIn, string strOut, ICryptoTransform t)
		{
			using (FileStream fIn = File.OpenRead(strIn))
			using (FileStream fOut = File.Create(strOut))
			using (CryptoStream cs = new CryptoStream(fOut, t, CryptoStreamMode.Write))
			{
				cs.Write(Magic, 0, Magic.Length);
				fIn.CopyTo(cs);
			}
		}

		private static void Decrypt(string strIn, string strOut, ICryptoTransform t)
		{
			using (FileStream fIn = File.OpenRead(strIn))
			using (CryptoStream cs = new CryptoStream(fIn, t, CryptoStreamMode.Read))
			{
				byte[] head = new byte[Magic.Length];
				if (cs.Read(head, 0, head.Length) != head.Length || Convert.ToBase64String(head) != Convert.ToBase64String(Magic))
					throw new CryptographicException("Wrong key or damaged file");
				using (FileStream fOut = File.Create(strOut))
					cs.CopyTo(fOut);
			}
		}

		/// <summary>
		/// Encrypt method 0 of the catalog: 0 when done, else an error code with the message.
		/// </summary>
		public int DecryptFile(string strIn, string strOut, string strKey, ref string strError)
		{
			try
			{
				Decrypt(strIn, strOut, Aes(strKey, false));
				return 0;
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				if (File.Exists(strOut))
					File.Delete(strOut);
				return 1;
			}
		}

		public void EncryptFile(string strIn, string strOut, string strKey)
		{
			Encrypt(strIn, strOut, Aes(strKey, true));
		}

		/// <summary>
		/// Encrypt methods 2 and up: iType is the algorithm (method - 2), the password is hex.
		/// Returns false when done, true on error.
		/// </summary>
		public bool DecryptFile(ref short iType, ref string strIn, ref string strOut, ref bool bOption1, ref string strHexPassword, ref bool bOption2)
		{
			try
			{
				Decrypt(strIn, strOut, Aes(iType + ":" + strHexPassword, false));
				return false;
			}
			catch (Exception)
			{
				if (File.Exists(strOut))
					File.Delete(strOut);
				return true;
			}
		}

		public void EncryptFile(short iType, string strIn, string strOut, string strHexPassword)
		{
			Encrypt(strIn, strOut, Aes(iType + ":" + strHexPassword, true));
		}

		public string StringToHex(ref string strIn)
		{
			return CryptoSysAPI.Cnv.ToHex(strIn);
		}

		/// <summary>
		/// The string transform of settings and of the server login: hex text.
		/// </summary>
		public string stringEncrypt(string strIn, string strKey)
		{
			byte[] data = Encoding.UTF8.GetBytes(strIn);
			return BitConverter.ToString(Aes("s:" + strKey, true).TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
		}

		public string stringDecrypt(string strIn, string strKey)
		{
			byte[] data = CryptoSysAPI.Cnv.FromHex(strIn);
			return Encoding.UTF8.GetString(Aes("s:" + strKey, false).TransformFinalBlock(data, 0, data.Length));
		}

		/// <summary>
		/// Reflects each printable character (33..126) about a key-dependent point, so applying it
		/// twice gives the text back.
		/// </summary>
		public string DxxDecrypt(string strIn, string strKey)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < strIn.Length; i++)
			{
				char c = strIn[i];
				int k = (strKey.Length > 0) ? strKey[i % strKey.Length] : 0;
				sb.Append((c >= 33 && c <= 126) ? (char)(33 + ((k - (c - 33)) % 94 + 94) % 94) : c);
			}
			return sb.ToString();
		}

		public bool Unzip(string strZip, string strDir, string strPassword, ref string strName, ref string strComment, ref string strError)
		{
			return Extract(strZip, strDir, strPassword, false, ref strName, ref strComment, ref strError);
		}

		public bool Unzip_Nopath(string strZip, string strDir, string strPassword, ref string strName, ref string strComment, ref string strError)
		{
			return Extract(strZip, strDir, strPassword, true, ref strName, ref strComment, ref strError);
		}

		private bool Extract(string strZip, string strDir, string strPassword, bool bNoPath, ref string strName, ref string strComment, ref string strError)
		{
			try
			{
				using (ZipFile zf = new ZipFile(strZip))
				{
					zf.Password = strPassword;
					strComment = zf.ZipFileComment;
					foreach (ZipEntry entry in zf)
					{
						if (!entry.IsFile)
							continue;
						strName = bNoPath ? Path.GetFileName(entry.Name) : entry.Name.Replace('/', Path.DirectorySeparatorChar);
						string strTarget = Path.Combine(strDir, strName);
						Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
						using (Stream s = zf.GetInputStream(entry))
						using (FileStream fOut = File.Create(strTarget))
						{
							s.CopyTo(fOut);
						}
						if (entry.Comment != null)
							strComment = entry.Comment;
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				return false;
			}
		}
	}
}

namespace DESBytes
{
	/// <summary>
	/// DES fields stored as hex text under this stand-in's own key.
	/// </summary>
	public class clsDESBytesClass
	{
		private const string Key = "DESBytes";

		public string DecryptBYTES(ref string strHex)
		{
			return CryptoSysAPI.Cnv.StringFromHex(CryptoSysAPI.Des.Decrypt(strHex, CryptoSysAPI.Cnv.ToHex(Key))).TrimEnd('\0');
		}

		public string EncryptBYTES(string strIn)
		{
			return CryptoSysAPI.Des.Encrypt(CryptoSysAPI.Cnv.ToHex(strIn), CryptoSysAPI.Cnv.ToHex(Key));
		}
	}
}

namespace CryptoSysAPI
{
	public class Cnv
	{
		public static string ToHex(string strIn)
		{
			return BitConverter.ToString(Encoding.GetEncoding(28591).GetBytes(strIn)).Replace("-", "");
		}

		public static byte[] FromHex(string strHex)
		{
			byte[] data = new byte[strHex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(strHex.Substring(i * 2, 2), 16);
			return data;
		}

		public static string StringFromHex(string strHex)
		{
			return Encoding.GetEncoding(28591).GetString(FromHex(strHex));
		}
	}

	/// <summary>
	/// DES in ECB mode on hex text; the data is zero-padded to whole blocks and the first eight
	/// key bytes are used.
	/// </summary>
	public class Des
	{
		private static string Run(string strHexData, string strHexKey, bool bEncrypt)
		{
			byte[] key = new byte[8];
			Array.Copy(Cnv.FromHex(strHexKey), key, Math.Min(8, strHexKey.Length / 2));
			byte[] data = Cnv.FromHex(strHexData);
			Array.Resize(ref data, (data.Length + 7) / 8 * 8);
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			des.Mode = CipherMode.ECB;
			des.Padding = PaddingMode.None;
			ICryptoTransform t = bEncrypt ? des.CreateEncryptor(key, null) : des.CreateDecryptor(key, null);
			return BitConverter.ToString(t.TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
		}

		public static string Decrypt(string strHexData, string strHexKey)
		{
			return Run(strHexData, strHexKey, false);
		}

		public static string Encrypt(string strHexData, string strHexKey)
		{
			return Run(strHexData, strHexKey, true);
		}
	}
}
