using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace iedigest
{
	partial class DumpSysInfo
	{
		/// <summary>
		/// The FileVersion string of the file's version resource, read through version.dll in the
		/// language that its translation table names first; "failed" where the file has no
		/// readable version. Where version.dll cannot be loaded, FileVersionInfo reads it.
		/// </summary>
		public static string GetFileVersion(string FileName)
		{
			try
			{
				uint Handle;
				int Size = GetFileVersionInfoSizeExW(FILE_VER_GET_NEUTRAL, FileName, out Handle);
				byte[] Data = new byte[Size];
				if (Size == 0 || !GetFileVersionInfoExW((int)FILE_VER_GET_NEUTRAL, FileName, Handle, Size, Data))
				{
					return "failed";
				}
				unsafe
				{
					short* Translation;
					IntPtr Buffer;
					uint Length;
					if (!VerQueryValue(Data, @"\VarFileInfo\Translation", out Translation, out Length)
						|| !VerQueryValue(Data, string.Format(@"\StringFileInfo\{0:X4}{1:X4}\FileVersion", Translation[0], Translation[1]), out Buffer, out Length))
					{
						return "failed";
					}
					return Marshal.PtrToStringAnsi(Buffer);
				}
			}
			catch (DllNotFoundException)
			{
				try
				{
					string Version = FileVersionInfo.GetVersionInfo(FileName).FileVersion;
					return string.IsNullOrEmpty(Version) ? "failed" : Version;
				}
				catch
				{
					return "failed";
				}
			}
		}
	}
}
