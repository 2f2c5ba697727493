/*
 * Gathers a diagnostic snapshot of a Windows machine's Internet Explorer setup for display or
 * export. It reads OS, browser and user facts, runs a fixed set of registry and file checks that
 * turn suspicious settings into warnings, launches the configured browser process to list the
 * modules it loads, and decodes the per-user proxy connection blob into Globals.ProxyInformation.
 * The constructor calls GetSystemSettings first, which fills OSMajorVersion and IEMajorVersion.
 * Every later check branches on those two fields. Results come back as ArrayLists of the nested
 * structs, and several steps also write shared state in Globals and Program.
 */
using System;
using System.Collections.Generic; // List<string>
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Principal;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.IO;
using Microsoft.Win32;

namespace iedigest
{
	partial class DumpSysInfo
	{
		/// <summary>
		/// One name/value row of the system summary built by GetSystemSettings, such as "_OS
		/// Version" with the OS version string.
		/// </summary>
		public struct SystemInformation
		{
			public string Type;
			public string Value;
			
			public SystemInformation(string Type, string Value)
			{
				this.Type = Type;
				this.Value = Value;
			}
		}
		
		/// <summary>
		/// One finding from GetSystemWarnings. RegistryKey and Name say where it was found; "n/a"
		/// is used when the check was not a registry lookup. Value is what was read there, and
		/// Description is the display text, with #b markers around the headline.
		/// </summary>
		public struct SystemWarning
		{
			public string RegistryKey;
			public string Name;
			public string Value;
			public string Description;
			
            public SystemWarning(string RegistryKey, string Name, string Value, string Description)
			{
				this.RegistryKey = RegistryKey;
				this.Name = Name;
				this.Value = Value;
				this.Description = Description;
			}
		}
		
		/// <summary>
		/// Describes one module loaded by the inspected browser process. Every text field is a
		/// string, so failed lookups can be stored as "n/a". Is3rdParty drives the colour coding
		/// via CheckFor3rdParty.
		/// </summary>
		public struct FileInformation
		{
			public string ProcessID;
			public string FileName;
			public string FileVersion;
			public string FileLength;
			public string FileDescription;
			public string ProductName;
			public bool Is3rdParty;
			
			public FileInformation(string ProcessID, string FileName, string FileVersion, string FileLength, string FileDescription, string ProductName, bool Is3rdParty)
			{
				this.ProcessID = ProcessID;
				this.FileName = FileName;
				this.FileVersion = FileVersion;
				this.FileLength = FileLength;
				this.FileDescription = FileDescription;
				this.ProductName = ProductName;
				this.Is3rdParty = Is3rdParty;
			}
		}
		
		/// <summary>
		/// Flag value for the GetFileVersionInfo*ExW imports, which take a flags argument.
		/// </summary>
		public const uint FILE_VER_GET_NEUTRAL = 0x00000002;
		/// <summary>
		/// Passed to EnumProcessModulesEx so that both 32-bit and 64-bit modules of the target
		/// process are listed, not only those matching this process's bitness.
		/// </summary>
		public const uint LIST_MODULES_ALL = 0x03;
		/// <summary>
		/// Access mask used by the static GetProcessModules when opening the target process to
		/// enumerate its modules.
		/// </summary>
		public const uint PROCESS_ALL_ACCESS = 0x001F0000 | 0x00100000 | 0xFFF;
		
		/// <summary>
		/// Major Windows version from Environment.OSVersion, set by GetSystemSettings; values above
		/// 5 select the Vista-and-later code paths throughout the class.
		/// </summary>
		private int OSMajorVersion;
		/// <summary>
		/// Integer part of the IE version, set by GetSystemSettings before any warning check or
		/// process launch reads it.
		/// </summary>
		private int IEMajorVersion;
	
		// P/Invokes to version.dll
		[System.Runtime.InteropServices.DllImport("version.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern bool GetFileVersionInfoExW(int dwFlags, string lptstrFilename, uint dwHandle, int dwLen, byte[] lpData);
		/// <summary>
		/// The size query that pairs with GetFileVersionInfoExW: callers first learn the buffer
		/// length here, then allocate and fill it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("version.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern int GetFileVersionInfoSizeExW(uint dwFlags, string lptstrFilename, out uint handle);
		/// <summary>
		/// Overload that returns a pointer to a block inside the version buffer, for string values.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("version.dll")]
		public static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out IntPtr lplpBuffer, out uint len);
		/// <summary>
		/// Unsafe overload of the same export that hands back the block as a pointer to 16-bit
		/// values.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("version.dll")]
		public static extern unsafe bool VerQueryValue(byte[] pBlock, string pSubBlock, out short* pValue, out uint len);
		
		// P/Invokes to psapi.dll
		[System.Runtime.InteropServices.DllImport("psapi.dll")]
		public static extern bool EnumProcessModulesEx(IntPtr hProcess, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U4)] IntPtr[] lphModule, int cb, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] out int lpcbNeeded, uint dwFilterFlag);
		
		/// <summary>
		/// Writes the full path of one module of another process into the StringBuilder and returns
		/// the copied length; zero means failure.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("psapi.dll")]
		public static extern uint GetModuleFileNameEx(System.IntPtr hProcess, System.IntPtr hModule, [System.Runtime.InteropServices.Out] System.Text.StringBuilder lpBaseName, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int nSize);
		
		/// <summary>
		/// Pre-Vista variant without a filter flag; used when OSMajorVersion is 5 or lower.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("psapi.dll")]
		public static extern bool EnumProcessModules(System.IntPtr hProcess, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U4)] IntPtr[] lphModule, int cb, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] out int lpcbNeeded);
		
		// P/Invokes to user32
		[System.Runtime.InteropServices.DllImport("User32.dll")]
		public static extern int GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
		
		// P/Invokes to kernel32
		[System.Runtime.InteropServices.DllImport("kernel32")]
		public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
		
		// P/Invokes jsproxy.dll
		[DllImport("jsproxy.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		static extern bool InternetInitializeAutoProxyDll(
		  Int32 dwReserved,
		  string lpszDownloadedTempFile,
		  string lpszMime,
		  object lpAutoProxyCallbacks,
		  object lpAutoProxyScriptBuffer
		);

		/// <summary>
		/// Asks the proxy script loaded by InternetInitializeAutoProxyDll which proxy to use for a
		/// URL and host; the answer comes back through the out StringBuilder.
		/// </summary>
		[DllImport("jsproxy.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		static extern bool InternetGetProxyInfo(
		  [MarshalAs(UnmanagedType.LPStr)]
		  string url,
		  Int32 urllength,
		  [MarshalAs(UnmanagedType.LPStr)]
		  string hostname,
		  Int32 hostnamelength,
		  out StringBuilder pointer,
		  out Int32 pointerlength
		);

        /// <summary>
        /// Passed as the command-line argument when GetProcessModules launches an iexplore process.
        /// </summary>
        public string StartURL { get; set; }
		/// <summary>
		/// Seconds to wait after launching the process before reading its modules.
		/// GetProcessModules clamps it to 1–10 and writes the clamped value back.
		/// </summary>
		public int ProcessWait { get; set; }

		/// <summary>
		/// Running GetSystemSettings here guarantees OSMajorVersion and IEMajorVersion are set
		/// before any other member uses them; its returned list is discarded.
		/// </summary>
		public DumpSysInfo()
		{
			GetSystemSettings();
		}
		
		/// <summary>
		/// Builds the warning list in three stages. First, a table of registry entries is checked
		/// for mere presence. Then individual checks compare specific values, file paths and subkey
		/// counts. Last comes a WMI probe. Side effect: when ESC is active it sets
		/// Globals.IEHarden, so callers that need that flag must run this first.
		/// </summary>
		public ArrayList GetSystemWarnings()
		{
			ArrayList SystemWarnings = new ArrayList();
			ArrayList SearchSystemWarnings = new ArrayList();
			String Value = "";
			String Key = "";
			// Local switch that is never changed here; while false, each check adds its warning
			// only when the condition holds. When true, every condition short-circuits to true.
			bool ShowAll = false;

			// Entries in this table carry a null Value; the loop below replaces it with what
			// ReadRegistry finds, and only entries that exist are reported.
			SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", "tabprocgrowth", null, "#bTabprocgrowth has been set#b\r\n Check http://blogs.msdn.com/b/askie/archive/2009/03/09/opening-a-new-tab-may-launch-a-new-process-with-internet-explorer-8-0.aspx"));
		    SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPer1_0Server", null, "#bMaxConnectionsPer1_0Server has been set#b\r\n Check http://blogs.msdn.com/b/jpsanders/archive/2009/06/29/understanding-connection-limits-and-new-proxy-connection-limits-in-wininet-and-internet-explorer.aspx"));
		    SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPerProxy", null, "#bMaxConnectionsPerProxy has been set#b\r\n Check http://blogs.msdn.com/b/jpsanders/archive/2009/06/29/understanding-connection-limits-and-new-proxy-connection-limits-in-wininet-and-internet-explorer.aspx"));
		    SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPerServer", null, "#bMaxConnectionsPerServer has been set#b\r\n Check http://blogs.msdn.com/b/jpsanders/archive/2009/06/29/understanding-connection-limits-and-new-proxy-connection-limits-in-wininet-and-internet-explorer.aspx"));

			// Urlmon/Wininet logging values are only looked for when IE is older than version 9.
			if (IEMajorVersion < 9 || ShowAll)//IE6, 7, 8
			{
				SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "UrlmonControl", null, "#bUrlmon Logging has been enabled#b\r\nThis will probably affect performance and stabability if used with debug version of Urlmon"));
				SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "WininetControl", null, "#bWininet Logging has been enabled#b\r\nThis will probably affect performance and stabability if used with debug version of Wininet"));
			}

			// Security_HKLM_only is only relevant when the OS is 64-bit, since it splits settings
			// between x86 and x64 processes.
			if (IsOS64Bit)
			{
				SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "Security_HKLM_only", null, "#bSecurity_HKLM_only has been set#b\r\nSecurity_HKLM_only has been set on x64-system. This policy will result in different security IE-Security-Settings, in case you use an x86-process or an x64-process!"));
			}
			// A null Name makes ReadRegistry test only whether the key exists, returning "found"
			// when it does, so this entry reports the mere presence of the shadow key.
			SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\Install\Software\Microsoft\Windows\CurrentVersion\Internet Settings", null, null, "#bFound Terminal Server shadow key entries#b\r\nMight cause issues, in case that unwanted keys and behaviors exist there (e.g. IEESC for Admins that then apply for new users as well)"));
            SearchSystemWarnings.Add(new DumpSysInfo.SystemWarning(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Terminal Server\Install\Software\Microsoft\Windows\CurrentVersion\Internet Settings", null, null, "#bFound Terminal Server shadow key entries (WOW6432Node)#b\r\nMight cause issues, in case that unwanted keys and behaviors exist there (e.g. IEESC for Admins that then apply for new users as well)"));

			//Check for Warnings (based on registry)
			foreach (DumpSysInfo.SystemWarning item in SearchSystemWarnings)
			{
				// ReadRegistry returns null when the key or value is absent, so a non-null result
				// means the setting is present, whatever its content.
				Value = ReadRegistry(item.RegistryKey, item.Name);

				if (Value != null || ShowAll)
				{
					// A new struct is added rather than item, so the reported warning carries the
					// value actually read.
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(item.RegistryKey, item.Name, Value, item.Description));
				}
			}
			
			//In case IE9 is installed, this key should not be there (caused by "Cannot install IE7 on Vista platform")
			if (IEMajorVersion > 6 || ShowAll) //IE7, 8, 9
			{
				// The empty name reads the key's default value; the warning fires when that path
				// does not contain "ieframe.dll" in exactly that lowercase spelling.
				Key = "HKCR\\TypeLib\\{EAB22AC0-30C1-11CF-A7EB-0000C05BAE0B}\\1.1\\0\\win32";
				Value = ReadRegistry(Key, "");
				if (Value != null || ShowAll)
				{						
					if (Value.IndexOf("ieframe.dll") == -1 || ShowAll)
					{
						SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bPossibly wrong registration for IEFRAME.DLL detected#b\r\nCheck http://support.microsoft.com/kb/2539060"));
					}
				}
			}

            //MS13-091
            if (IEMajorVersion > 8 || ShowAll) //IE9, 10, 11
            {
                Key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_USE_LEGACY_JSCRIPT";
                // Null name again means an existence test: the key being present at all is the
                // warning condition.
                Value = ReadRegistry(Key, null);
                if (Value != null || ShowAll)
                {
                    SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bFEATURE_USE_LEGACY_JSCRIPT detected#b\r\nInternet Explorer and possibly other applications as well are using old Java Script engine and hence might face decreased performance"));
                }
            }

            //CVE-2013-3313
            Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components";
			Value = ReadRegistry(Key, "NoIE4StubProcessing");
			// Only the literal string "y" counts as set; any other value or absence produces no
			// warning.
			if (Value == "y" || ShowAll)
			{
				SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "NoIE4StubProcessing", Value, "#bNoIE4StubProcessing#b\r\nCheck http://support.microsoft.com/kb/2642824"));
			}
			
			//Check script engine for JScript
			Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\{f414c260-6ac0-11cf-b6d1-00aa00bbbb58}\InprocServer32";
			Value = ReadRegistry(Key, "");
			if (Value != null || ShowAll)
			{
				// Lowercasing makes the DLL-name match case-insensitive, so a path such as
				// C:\Windows\System32\JScript.dll passes.
				if (!Value.ToLower().Contains("jscript.dll") || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bNon default script engine detected#b\r\n" + Value + " has been referenced instead of JSCRIPT.DLL"));
				}
			}
			
			//Check script engine for VBScript
			Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\{B54F3741-5B07-11cf-A4B0-00AA004A55E8}\InprocServer32";
			Value = ReadRegistry(Key, "");
			if (Value != null || ShowAll)
			{
				if (!Value.ToLower().Contains("vbscript.dll") || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bNon default script engine detected#b\r\n" + Value + " has been referenced instead of VBSCRIPT.DLL"));
				}
			}
			
			//TypeLib key check
			Key = @"HKCR\Interface\{332C4427-26CB-11D0-B483-00C04FD90119}\TypeLib";
			// The TypeLib default value is checked for the expected GUID text anywhere in it, so
			// braces around the GUID do not matter.
			Value = ReadRegistry(Key, "");
			if (Value != null || ShowAll)
			{
				if(Value.IndexOf("3050F1C5-98B5-11CF-BB82-00AA00BDCE0B") == -1  || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bPossibly wrong TypeLib registration#b\r\nExpected value at HKCR\\Interface\\{332C4427-26CB-11D0-B483-00C04FD90119}\\TypeLib is '3050F1C5-98B5-11CF-BB82-00AA00BDCE0B'. You might experience blank tabs or windows after navigation. When SAP-Software is installed, check http://www.winvistatips.com/re-ie-hyperlinks-opens-blank-window-after-sap-update-t420442.html"));
				}
			}

			//TypeLib file check
			Key = @"HKEY_CLASSES_ROOT\TypeLib\{3050F1C5-98B5-11CF-BB82-00AA00BDCE0B}\4.0\0\win32";
			Value = ReadRegistry(Key, "");
			// File.Exists returns false for a null or missing path, so an absent TypeLib key also
			// produces this warning, with a null Value.
			if(!File.Exists(Value) || ShowAll)
			{
				SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", Value, "#bMSTHML.TLB path possibly wrong#b\r\nCheck if path at HKCR\\TypeLib\\{3050F1C5-98B5-11CF-BB82-00AA00BDCE0B}\\4.0\\0\\win32 points to MSHTML.TLB"));
			}

			//Check if Protected Mode (IEHarden) is enabled
			Key = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap";
			Value = ReadRegistry(Key, "IEHarden");
			if (Value == "1" || ShowAll)
			{
				// Besides adding the warning, this records ESC state globally for later use by
				// other parts of the program.
				Globals.IEHarden = true;
				SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "IEHarden", Value, "#bIE Enhanced Security Configuration is active#b"));
			}

			//Check if Proxy Settings per User are disabled
			Key = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
			// Policy value 0 means proxy settings apply machine-wide. It is only reported on
			// 64-bit systems, as judged by Globals.Is64Bit, because there x86 and x64 processes
			// then see different settings.
			Value = ReadRegistry(Key, "proxySettingsPeruser");
			if (Value == "0" || ShowAll)
			{
				if (Globals.Is64Bit || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key + "!proxySettingsPeruser", "proxySettingsPeruser", Value, "#bProxy settings per user disabled on x64 system#b\r\nThis policy will result in different Proxy-Settings, in case you use an x86-process or an x64-process!"));
				}
			}

			//Check if ZoomFactor is anything other than 100 Percent
			if (IEMajorVersion > 6 || ShowAll) //IE7, 8, 9
			{
				Key = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Internet Explorer\Zoom";
				Value = ReadRegistry(Key, "ZoomFactor");
				//If the Value is anything other than 100000, then add
				if( Value != null && Value != "100000" || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key + "!ZoomFactor", "ZoomFactor", Value, "Zoom is not set to 100%. Might cause layout or performance issues."));
				}
			}

			//Check for more than 5 zones
			Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones";
			// Counts the zone subkeys directly; more than five, e.g. the usual 0–4 plus one custom
			// zone, triggers the warning. HKCU and HKLM are checked separately.
			RegistryKey myKey = Registry.CurrentUser;
			RegistryKey regsubkey = myKey.OpenSubKey(Key);
			if (regsubkey.SubKeyCount > 5 || ShowAll)
			{
				SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", "n/a", "#bFound more than 5 security zones in HKCU#b\r\nThis is not supported and might cause issues"));
			}
			Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones";
			myKey = Registry.LocalMachine;
			regsubkey = myKey.OpenSubKey(Key);
			if (regsubkey.SubKeyCount > 5 || ShowAll)
			{
				SystemWarnings.Add(new DumpSysInfo.SystemWarning(Key, "", "n/a", "#bFound more than 5 security zones in HKLM#b\r\nThis is not supported and might cause issues"));
			}

			//Check if other files exist (IEXPLORE.EXE.LOCAL)
			Key = @"C:\Program Files (x86)\Internet Explorer\";
			// The two standard IE install folders on drive C: are checked for an
			// iexplore.exe.local redirection file; other drives are not looked at.
			if(Directory.Exists(Key) || ShowAll)
			{
				string[] files = System.IO.Directory.GetFiles(Key, "iexplore.exe.local");
				if (files.Length > 0 || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning("n/a", "n/a", "n/a", "#bFound IEXPLORE.EXE.LOCAL#b\r\nPath: C:\\Program Files (x86)\\Internet Explorer\\"));
				}
			}

			Key = @"C:\Program Files\Internet Explorer\";
			if (Directory.Exists(Key) || ShowAll)
			{
				string[] files = System.IO.Directory.GetFiles(Key, "iexplore.exe.local");
				if (files.Length > 0 || ShowAll)
				{
					SystemWarnings.Add(new DumpSysInfo.SystemWarning("n/a", "n/a", "n/a", "#bFound IEXPLORE.EXE.LOCAL#b\r\nPath: C:\\Program Files\\Internet Explorer\\"));
				}
			}

			//Check if WMI is not enabled on machine
			if(GetChildProcessID(0) == -1 || ShowAll)
			{
				SystemWarnings.Add(new DumpSysInfo.SystemWarning("n/a", "n/a", "n/a", "WMI call for WIN32_Process failed. Using frame process ID"));
			}


			return SystemWarnings;
		}
		
		/// <summary>
		/// Besides building the summary rows, this method initialises OSMajorVersion and
		/// IEMajorVersion and publishes them to Globals.OSMajorVersion and Program.IEVersion. It
		/// must run before GetDefaultBrowser, since that reads OSMajorVersion; the field is
		/// assigned before the call.
		/// </summary>
		public ArrayList GetSystemSettings()
		{
			ArrayList SystemSettings = new ArrayList();
			
			OSMajorVersion = Environment.OSVersion.Version.Major;
			
			Globals.OSMajorVersion = OSMajorVersion;
			
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_OS Version", System.Environment.OSVersion.VersionString));
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_OS Name", GetOSProductName()));
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_Default browser", GetDefaultBrowser()));
			
			string iever = GetIEVersion();
			// Takes the text before the first dot. For example "11.0.9600.17843 Update: 11.0.5"
			// yields 11; the update suffix is ignored because the first dot belongs to the base
			// version.
			IEMajorVersion = Convert.ToInt32(iever.Substring(0, iever.IndexOf(".")));
			Program.IEVersion = IEMajorVersion;

			
			// GetIEVersion is read a second time; the displayed string includes any update and KB
			// suffix.
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_IE Version", GetIEVersion()));
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_Computer name", System.Environment.MachineName));
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_User", UserName));
			// Reports the EnableLUA policy value only; it does not check whether this process is
			// elevated.
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_UAC enabled", bUACEnabled() ? "yes" : "no"));
			SystemSettings.Add(new DumpSysInfo.SystemInformation("_64Bit", IsOS64Bit ? "yes" : "no"));
			//Date
			SystemSettings.Add(new DumpSysInfo.SystemInformation("Date", System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString()));

			return SystemSettings;
		}
		
		/// <summary>
		/// On Vista and later, reads the per-user .htm UserChoice ProgId and maps the known IE
		/// ProgIds and one packaged-app ProgId to names. Any other ProgId is shown raw with a note.
		/// A missing key or ProgId keeps the "Internet Explorer" default. On older systems, the
		/// HKCR .htm default value is compared with "htmlfile".
		/// </summary>
		private string GetDefaultBrowser()
		{
			String DefaultBrowser = "Internet Explorer";
		    String regName = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.htm\UserChoice";
		    RegistryKey key = Registry.CurrentUser.OpenSubKey(regName);
		    
		    if (OSMajorVersion > 5)
		    {
		    	if (key != null) {
			        object progid = key.GetValue("ProgId");
			        if (progid != null) {
			            switch(progid.ToString()) {
			                case "htmlfile":
			                    DefaultBrowser = "Internet Explorer";
			                    break;
			                case "IE.AssocFile.HTM":
			                    DefaultBrowser = "Internet Explorer";
			                    break;
			                case "AppX4hxtad77fbk3jkkeerkrm0ze94wjf3s9":
			                    DefaultBrowser = "Microsoft Edge";
			                    break;
			                default:
			                    DefaultBrowser = progid.ToString() + " [user choice for .htm(l)]";
			                    break;
			            }
			        }
		    	}
		    }
		    else
		    {
		    	//OS = XP 
		    	regName = @".htm";
		    	key = Registry.ClassesRoot.OpenSubKey(regName);
		    	// Anything other than "htmlfile" is reported only as "3rd party", since the class
		    	// name alone does not identify the browser.
		    	if (key.GetValue("").ToString() != "htmlfile") {
			        DefaultBrowser = "3rd party";
		    	}
		    }
		    return DefaultBrowser;
        }
		
		/// <summary>
		/// Reads the marketing name, such as "Windows 10 Pro", from the HKLM CurrentVersion key.
		/// </summary>
		private string GetOSProductName()
		{
			string regName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		    RegistryKey key = Registry.LocalMachine.OpenSubKey(regName);
		    return key.GetValue("ProductName").ToString();
		}
		
		/// <summary>
		/// Prefers svcVersion, which newer IE versions write, and appends "Update:
		/// &lt;svcUpdateVersion&gt;" and then the KB number in parentheses when those values exist.
		/// Without svcVersion it falls back to the Version value.
		/// </summary>
		private string GetIEVersion()
		{
			string Version;
			RegistryKey key;
			string regName = @"SOFTWARE\Microsoft\Internet Explorer";
		    key = Registry.LocalMachine.OpenSubKey(regName);
		    if (key.GetValue("svcVersion") != null)
		    {
		    	Version = key.GetValue("svcVersion").ToString();
		    	if(key.GetValue("svcUpdateVersion") != null)
		    	{
		    		Version += " Update: " + key.GetValue("svcUpdateVersion").ToString();
		    		if(key.GetValue("svcKBNumber") != null)
		    		{
		    			Version += " (" + key.GetValue("svcKBNumber").ToString() + ")";
		    		}
		    	}
		    }
		    else
		    {
		    	Version = key.GetValue("Version").ToString();
		    }
		    
		    return Version;
		}
		
		public string UserName
		{
			get
			{
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(identity);
				return principal.Identity.Name;
			}
		}
		
		/// <summary>
		/// Reports the operating system's bitness via Environment.Is64BitOperatingSystem, which is
		/// true on 64-bit Windows even when this process runs as 32-bit.
		/// </summary>
		public bool IsOS64Bit
		{
			get {
				return DumpSysInfo.Is64BitIntern();
			}
		}
		
		public static bool Is64BitIntern()
		{
			return Environment.Is64BitOperatingSystem;
		}
		
		// Returns path to desktop of current user
		public string DesktopPath
		{
			get {
	      		return System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			}
		}
		
		/// <summary>
		/// Each read launches a browser process and waits, so this property is slow and has side
		/// effects; read it once and keep the result.
		/// </summary>
		public ArrayList IELoadedModules
		{
			get {
				return GetProcessModules();
			}
		}
		
		/// <summary>
		/// Launches Program.ProcessName, waits, switches to a child iexplore process if WMI finds
		/// one, records that PID and its bitness globally, then lists its modules. Each module
		/// becomes a FileInformation with XML-invalid characters stripped. The launched process's
		/// main window is closed at the end.
		/// </summary>
		private ArrayList GetProcessModules()
		{
	
			// A single struct is reused for all modules; because it is a value type, each
			// ArrayList.Add boxes a separate copy, so later changes do not alter entries already
			// added.
			FileInformation myFileInformation = new FileInformation();
			
			ArrayList returnValue = new ArrayList();
			int iDumpPID;
			
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = Program.ProcessName;
			myProcess.StartInfo.UseShellExecute = true;
			
			if (myProcess.StartInfo.FileName.ToLower().Contains("iexplore"))
			{
				
				myProcess.StartInfo.Arguments = StartURL;
				
				if (Globals.IEHideDuringModuleCollection)
				{
		    		myProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
				}
				
				if(IEMajorVersion > 7)
				{
					// For IE 8 and later, -nomerge gives the new window its own session so it is
					// not merged into an already running IE process; this replaces the plain URL
					// argument set above.
					myProcess.StartInfo.Arguments ="-nomerge " + StartURL; //force separated windows
				}

			}
	
	        myProcess.Start();
			iDumpPID = myProcess.Id;
			
			// Clamp the wait to 1–10 seconds so a bad setting can neither skip the wait nor hang
			// the tool.
			if (ProcessWait > 10) {  ProcessWait = 10; }
			if (ProcessWait < 1) {  ProcessWait = 1; }
			
			// Sleeps in 100 ms steps while pumping the UI message loop; ProcessWait 3 gives 30
			// iterations, about 3 seconds, with the form still responsive.
			for (int i = 0; i < ProcessWait * 10; i++)
			{
				System.Threading.Thread.Sleep(100);
				Application.DoEvents();
			}

			
			// IE 8 and later spawn tab processes. If WMI finds an iexplore child of the launched
			// PID, that child's modules are inspected instead; 0 or -1 keep the launched PID.
			int childPID = GetChildProcessID(iDumpPID);
			if(childPID > 0)
			{
				iDumpPID = childPID;
			}
			
	
			Program.ProcessID = iDumpPID.ToString();
			
			// Must be set before the static GetProcessModules runs, because that method reads
			// Globals.IEIs64Bit to decide whether System32 paths become SysWOW64. A main module
			// under a " (x86)" folder means a 32-bit IE.
			Globals.IEIs64Bit = !System.Diagnostics.Process.GetProcessById(iDumpPID).MainModule.FileName.Contains(" (x86)");
			
	
			List<string> list = GetProcessModules((uint)iDumpPID, OSMajorVersion);
			
			
			
			FileVersionInfo myFileVersionInfo;
			FileInfo myFileInfo;

			foreach (string item in list)
			{
				try
				{
					myFileVersionInfo = FileVersionInfo.GetVersionInfo(item);
					myFileInfo = new System.IO.FileInfo(item);
					
					myFileInformation.FileName = myFileVersionInfo.FileName;
					// Every text field is filtered through Globals.isValidXML so the values can
					// later be written to XML without invalid characters.
					myFileInformation.FileName = new String(Array.FindAll(myFileInformation.FileName.ToCharArray(), Globals.isValidXML));
					
					// On Vista and later the version string comes from GetFileVersion; older
					// systems use FileVersionInfo.FileVersion.
					if (OSMajorVersion > 5)
					{
						myFileInformation.FileVersion = GetFileVersion(item);
					}
					else
					{
						myFileInformation.FileVersion = myFileVersionInfo.FileVersion;
					}
					
					// Turns each "&#x0;" entity in the version text into a dot before the
					// character filter runs.
					myFileInformation.FileVersion = myFileInformation.FileVersion.Replace("&#x0;", ".");
					myFileInformation.FileVersion = new String(Array.FindAll(myFileInformation.FileVersion.ToCharArray(), Globals.isValidXML));
					

					myFileInformation.FileLength = myFileInfo.Length.ToString();
					myFileInformation.FileLength = new String(Array.FindAll(myFileInformation.FileLength.ToCharArray(), Globals.isValidXML));
					
					myFileInformation.FileDescription = myFileVersionInfo.FileDescription;
					myFileInformation.FileDescription = new String(Array.FindAll(myFileInformation.FileDescription.ToCharArray(), Globals.isValidXML));
					
					myFileInformation.ProductName = myFileVersionInfo.ProductName;
					myFileInformation.ProductName = new String(Array.FindAll(myFileInformation.ProductName.ToCharArray(), Globals.isValidXML));
					
					// CompanyName decides the third-party flag; if this or any earlier step in the
					// try throws, the catch records the module path with "n/a" fields and marks it
					// third-party.
					myFileInformation.Is3rdParty = CheckFor3rdParty(myFileVersionInfo.CompanyName);
					
					myFileInformation.ProcessID = iDumpPID.ToString();
					
					returnValue.Add(myFileInformation);
				}
				catch (System.Exception)
				{
					myFileInformation.FileName = item;
					myFileInformation.FileVersion = "n/a";
					myFileInformation.FileLength = "n/a";
					myFileInformation.ProductName = "n/a";
					myFileInformation.Is3rdParty=true;
					myFileInformation.FileDescription = "n/a";
					returnValue.Add(myFileInformation);
				}
			}

			// The process may already be gone; CloseMainWindow only asks it to close and does not
			// kill it.
			if (!myProcess.HasExited)
			{
				myProcess.CloseMainWindow();
			}
			
			return returnValue;
		}
		
		// Checks if the CompanyName string is Microsoft or not
		// used for Color coding the external .dlls 
        public static bool CheckFor3rdParty(String CompanyName) 
        {
		    // Any company name starting with "Microsoft", with or without one leading space,
		    // counts as first-party, as does the literal "failed"; everything else is third-party.
		    return !(CompanyName.StartsWith("Microsoft") || CompanyName.StartsWith(" Microsoft") || CompanyName == "failed");
		}
        /// <summary>
        /// Queries WMI for IEXPLORE.EXE processes and picks a PID in three tiers: the first whose
        /// parent is ParentProcessID; else ParentProcessID itself if it is such a process; else the
        /// first iexplore found. It returns 0 when none exist and -1 if the WMI call throws.
        /// </summary>
        private static int GetChildProcessID(int ParentProcessID)
        {
        	string Query = string.Format("select ProcessId, ParentProcessId from Win32_Process where Name='{0}'", "IEXPLORE.EXE");

		    uint iDumpPID = 0;
			try{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Query))
			    using (ManagementObjectCollection processList = searcher.Get())
			    {
			        foreach (ManagementObject item in processList)
			        {
			            // The WMI values are unsigned; the int parameter is widened for the
			            // comparison, so a negative parent ID never matches.
			            if ((uint)item["ParentProcessId"] == ParentProcessID)
			            {
			                iDumpPID = (uint)item["ProcessId"];
			                break;
			            }
			        }
			        // No child found, so check whether the given PID is itself an iexplore
			        // process, as with a single-process IE.
			        if (iDumpPID == 0)
			        {
			            foreach (ManagementObject item in processList)
			            {
			        		if (ParentProcessID!= (uint)item["ProcessId"])
			        		{
			        			continue;
			        		}
			        		else
			        		{
			        			iDumpPID = (uint)ParentProcessID;
			        		}
			        		break;
			            }
			        	if (iDumpPID == 0)
			        	{
				            // Last resort: any running iexplore process, so callers still get some
				            // PID when the parent link is unknown.
				            foreach (ManagementObject item in processList)
				            {
				                iDumpPID = (uint)item["ProcessId"];
				                break;
				            }
			        	}
			        }
			    }
				}catch(Exception){
					return -1;
				}
			    return (int)iDumpPID;
        }
		
        /// <summary>
        /// Opens the process, asks for its module handles with the usual two calls, resolves each
        /// handle to a lowercase path, and adjusts System32/SysWOW64 spelling. The result is
        /// sorted. Any failure yields an empty or partial list, never an exception.
        /// </summary>
        public static List<string> GetProcessModules(uint processID, int OSVersion)
        {
            List<string> lstModules = new List<string>();
            string strModuleName = "";
        	try {
        	
	            IntPtr hProcess = OpenProcess(PROCESS_ALL_ACCESS, false, processID);
	            if (hProcess != IntPtr.Zero)
	            {
	                // The first call passes an empty buffer of size 0 only to learn the byte count
	                // required in iCbNeeded.
	                IntPtr[] ipHandles = new IntPtr[0];
	                int iCbNeeded = 0;
	
	                try
	                {
	                	if (OSVersion > 5)
	                	{
	                		EnumProcessModulesEx(hProcess, ipHandles, 0, out iCbNeeded, LIST_MODULES_ALL);
	                		// Bytes are turned into handle slots: 800 bytes on a 64-bit process
	                		// (8-byte IntPtr) give 100 handles. Modules loaded between the two
	                		// calls are not picked up.
	                		ipHandles = new IntPtr[iCbNeeded / IntPtr.Size];
	                		EnumProcessModulesEx(hProcess, ipHandles, ipHandles.Length * IntPtr.Size, out iCbNeeded, LIST_MODULES_ALL);
	                	}
	                	else
	                	{
	                		EnumProcessModules(hProcess, ipHandles, 0, out iCbNeeded);
	                		ipHandles = new IntPtr[iCbNeeded / IntPtr.Size];
	                		EnumProcessModules(hProcess, ipHandles, ipHandles.Length * IntPtr.Size, out iCbNeeded);
	                	}

	                   
	                }
	                catch (EntryPointNotFoundException)
	                {
	                    // Returns the empty list when psapi lacks the entry point, e.g.
	                    // EnumProcessModulesEx on systems that do not export it.
	                    return lstModules;
	                }
	
	                for (int i = 0; i < ipHandles.Length; i++)
	                {
	                    // Each path is read into a 256-character buffer; a zero return means the
	                    // handle could not be resolved and the module is skipped.
	                    StringBuilder strParameter = new StringBuilder(256);
	
	                    if (GetModuleFileNameEx(hProcess, ipHandles[i], strParameter, strParameter.Capacity) != 0)
	                    {
	                        strModuleName = strParameter.ToString().ToLower();
	                        // For a 32-bit IE, System32 paths reported by the API are mapped to
	                        // SysWOW64, where the 32-bit DLLs live on 64-bit Windows.
	                        if (Globals.IEIs64Bit == false)
	                    	{
	                        	strModuleName = strModuleName.Replace("system32", "SysWOW64"); 
	                    	}
	                        // Gives the SysWOW64 segment a uniform spelling whether it came from
	                        // the API or the substitution above.
	                        strModuleName = strModuleName.Replace("syswow64", "SysWOW64"); 
	                        //try other way, in Case \SYSTEM32\ was replaced by SYSWOW64
	                        if (!System.IO.File.Exists(strModuleName))
	                        {
	                            strModuleName = strParameter.ToString().ToLower();
	                        }
	                        lstModules.Add(strModuleName);
	                    }
	                }
	
	
	                // Sorting gives an alphabetical list that does not depend on load order.
	                lstModules.Sort();
	            }
        	}
        	catch (Exception)
        	{
        		
        	}
            // The outer catch swallows any error, so callers receive whatever was collected,
            // possibly nothing.
            return lstModules;
        }
        
        public bool UACEnabledOS
        {
        	//Checks if this Windows version is UAC enabled OS (Vista and higher)
        	get
        	{
        		// True for Windows Vista (major version 6) and later, where UAC exists.
        		return OSMajorVersion > 5;
        	}
        }
        
        public bool bUACEnabled()
        {
        	//Checks if UAC (User Account Control) is enabled
			string key =@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
			// Only the exact string "1" means enabled; a missing value reads as null and gives
			// false.
			return ReadRegistry(key, "EnableLUA") == "1";
        }
        
        /// <summary>
        /// Decodes the binary DefaultConnectionSettings value of the current user into
        /// Globals.ProxyInformation. Fields are read at a running offset: fixed header dwords, then
        /// length-prefixed strings, then flags and a FILETIME. Any exception, such as a missing key
        /// or a short blob, is swallowed, leaving the fields filled so far.
        /// </summary>
        public void SetGlobalProxyInformation()
        {
			
        	//0x00 00 00 46 	NumberOfSavedSettings
        	//00 00 00 05 	CurrentSettingsNumber
        	//0x00 00 00 09 	SettingsSize
        	//00 00 00 0f 	Flags: AUTO_PROXY_URL, AUTO_DETECT
        	//00 00 00 00 	ProxyServerLength
        	//00 00 00 09 	ProxyOverrideLength
        	//00 00 00 19 	AutoProxyServiceUrlLength
        	//00 00 00 0d 	AutoDiscoveryFlags  ALWAYS_DETECT | DETECTION_RUN

            string key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
            // Four-byte scratch buffer reused for every header dword.
            byte[] digits = new byte[4];
            string version;

			byte[] defaultConnectionSettings;

			RegistryKey myKey = Registry.CurrentUser;
			RegistryKey regsubkey = myKey.OpenSubKey(key);
            
            try
            {
                // Flags keep the raw bytes as stored; the blob must be REG_BINARY for the cast to
                // succeed.
                defaultConnectionSettings = (byte[])regsubkey.GetValue("DefaultConnectionSettings", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                Array.Copy(defaultConnectionSettings, 0, digits, 0, 4);
                // Reversing the little-endian bytes yields the big-endian hex text. Bytes 46 00 00
                // 00 become "00000046", stored as "00000046 (70)".
                Array.Reverse(digits);
                version = BitConverter.ToString(digits).Replace("-", "");
                version = version + " (" + int.Parse(version, System.Globalization.NumberStyles.HexNumber) + ")";
                Globals.ProxyInformation.Version = version;
    			
                Array.Copy(defaultConnectionSettings, 4, digits, 0, 4);
                Array.Reverse(digits);
                version = BitConverter.ToString(digits).Replace("-", "");
                version = version + " (" + int.Parse(version, System.Globalization.NumberStyles.HexNumber) + ")";
                Globals.ProxyInformation.CurrentSettingsVersion = version;

    			version = "";
                
    			Array.Copy(defaultConnectionSettings, 8, digits, 0, 4);
                // The flags dword is converted without reversing, since BitConverter already reads
                // the stored little-endian order on this platform.
                Globals.ProxyInformation.ProxyFlag = BitConverter.ToInt32(digits, 0);
                if ((Globals.ProxyInformation.ProxyFlag & 0x08) == 0x08)
    			{
                	version = "AUTO_DETECT,";
    			}
                if ((Globals.ProxyInformation.ProxyFlag & 0x04) == 0x04)
    			{
                	version = version + "AUTO_PROXY_URL,";
    			}
                if ((Globals.ProxyInformation.ProxyFlag & 0x01) == 0x01)
    			{
                	version = version + "DIRECT,";
    			}
                if ((Globals.ProxyInformation.ProxyFlag & 0x02) == 0x02)
    			{
                	version = version + "PROXY,";
    			}
                // Drops the trailing comma from the last flag name appended.
                version = version.Remove(version.Length-1);
                Globals.ProxyInformation.ProxyFlagString = "0x" + Globals.ProxyInformation.ProxyFlag.ToString("X").PadLeft(2, '0') + " (" + version + ")";
                
                
                //Proxy Information
                version = "";
                Array.Copy(defaultConnectionSettings, 12, digits, 0, 4);
                Array.Reverse(digits);
                // Proxy server string length, decoded the same way as the header dwords; the
                // string itself starts at offset 16.
                int intLength = int.Parse(BitConverter.ToString(digits).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                byte[] proxyserverdwords = new byte[intLength];
                Array.Copy(defaultConnectionSettings, 16, proxyserverdwords, 0, intLength);
                // The proxy text is only shown when the PROXY flag (0x02) is set; otherwise it is
                // replaced by "not in use" even if bytes are present.
                if ((Globals.ProxyInformation.ProxyFlag & 0x02) == 0x02)
    			{
                	Globals.ProxyInformation.Proxy = ByteArrayToString(proxyserverdwords);
    			}
                else
                {
                	Globals.ProxyInformation.Proxy = "not in use";
                }
                
                //ProxyBypass
                int intOffset = intLength + 16;
                // The bypass list's length dword follows the proxy string: with a 9-byte proxy it
                // sits at offset 25 and its text starts at 29.
                Array.Copy(defaultConnectionSettings, intOffset, digits, 0, 4);
                Array.Reverse(digits);
                intLength = int.Parse(BitConverter.ToString(digits).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                proxyserverdwords = new byte[intLength];
                Array.Copy(defaultConnectionSettings, intOffset+4, proxyserverdwords, 0, intLength);
                if ((Globals.ProxyInformation.ProxyFlag & 0x02) == 0x02)
    			{
                	Globals.ProxyInformation.ProxyBypass = ByteArrayToString(proxyserverdwords);
    			}
                else
                {
                	Globals.ProxyInformation.ProxyBypass = "not in use";
                }
                
                //AutoConfigUrl
                intOffset = intOffset + intLength + 4;
                // The auto-config URL's length dword comes after the bypass text; the URL is shown
                // only when AUTO_PROXY_URL (0x04) is set.
                Array.Copy(defaultConnectionSettings, intOffset , digits, 0, 4);
                Array.Reverse(digits);
                intLength = int.Parse(BitConverter.ToString(digits).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                proxyserverdwords = new byte[intLength];
                Array.Copy(defaultConnectionSettings, intOffset+4, proxyserverdwords, 0, intLength);
                if ((Globals.ProxyInformation.ProxyFlag & 0x04) == 0x04)
    			{
                	Globals.ProxyInformation.AutoConfigUrl = ByteArrayToString(proxyserverdwords);
    			}
                else
                {
                	Globals.ProxyInformation.AutoConfigUrl = "not in use";
                }
                
                //AutoProxyFlag
                intOffset = intOffset + intLength + 4;
                // The auto-detect flags dword follows the auto-config URL and, like the proxy
                // flags, is read without reversing.
                Array.Copy(defaultConnectionSettings, intOffset , digits, 0, 4);
                Globals.ProxyInformation.AutoProxyDiscoveryFlags = BitConverter.ToInt32(digits, 0);
                
                //0x00 00 00 05 === means, that autodiscovery was done and autoproxy is true!!!
                
    			//Check for AutoProxyFlags
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x02) == 0x02)
    			{
                	version = "ALWAYS_DETECT,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x20) == 0x20)
    			{
                	version = version + "CACHE_INIT_RUN,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x04) == 0x04)
    			{
                	version = version + "DETECTION_RUN,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x40) == 0x40)
    			{
                	version = version + "DETECTION_SUSPECT,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x10) == 0x10)
    			{
                	version = version + "DONT_CACHE_PROXY_RESULT,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x08) == 0x08)
    			{
                	version = version + "MIGRATED,";
    			}
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 0x01) == 0x01)
    			{
                	version = version + "USER_SET,";
    			}
                // Unlike the proxy flags, none of these bits may be set, so the trailing comma is
                // only removed when text exists.
                if (version.Length > 0)
                {
                	version = version.Remove(version.Length-1);
                }
                Globals.ProxyInformation.AutoProxyDiscoveryFlagsString = "0x" + Globals.ProxyInformation.AutoProxyDiscoveryFlags.ToString("X").PadLeft(2, '0') + " (" + version + ")";
                
                //LastKnownGoodAutoConfigUrl
                intOffset = intOffset + 4;
                // The last-known-good auto-config URL is stored whatever the flags say.
                Array.Copy(defaultConnectionSettings, intOffset, digits, 0, 4);
                Array.Reverse(digits);
                intLength = int.Parse(BitConverter.ToString(digits).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                proxyserverdwords = new byte[intLength];
                Array.Copy(defaultConnectionSettings, intOffset+4, proxyserverdwords, 0, intLength);
                Globals.ProxyInformation.LastKnownGoodAutoConfigUrl = ByteArrayToString(proxyserverdwords);

                //LastKnownDetectTime
                intOffset = intOffset + intLength + 4;
                // After that URL comes an 8-byte FILETIME, low dword first, then high dword.
                proxyserverdwords = new byte[8];
                Array.Copy(defaultConnectionSettings, intOffset, proxyserverdwords, 0, 8);
                
                System.Runtime.InteropServices.ComTypes.FILETIME source;
                source = new System.Runtime.InteropServices.ComTypes.FILETIME();
                source.dwHighDateTime = BitConverter.ToInt32(proxyserverdwords,4);
                source.dwLowDateTime = BitConverter.ToInt32(proxyserverdwords, 0);
                // Casting the low half to uint stops a value with its top bit set from
                // sign-extending and corrupting the high half.
                long fileTime = ((long)source.dwHighDateTime << 32) + (uint)source.dwLowDateTime;
                // FromFileTime converts from UTC 100-nanosecond ticks to local time.
                DateTime end = DateTime.FromFileTime(fileTime);
                
                Globals.ProxyInformation.LastKnownDetectTime = end.ToShortDateString() + " " + end.ToLongTimeString();
                
			}
			catch
			{
			}
			return;
	
        }
        
        /// <summary>
        /// Decodes bytes as 7-bit ASCII; any byte above 127 becomes '?'.
        /// </summary>
        private string ByteArrayToString(byte[] arr)
        {
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetString(arr);
        }

        /// <summary>
        /// Loads a local "wpad.dat" file, relative to the current directory, into the jsproxy
        /// engine. It then asks for the proxy of a fixed test URL and host, returning the result
        /// text; the BOOL results of both calls are not checked.
        /// </summary>
        public string GetProxy()
        {
            StringBuilder pointer = new StringBuilder(80);
            // The buffer is empty at this point, so the length passed along starts at zero.
            int pointerlength = pointer.Length;

            string url = @"http://www.msn.de";
            string hostname = @"www.msn.de";
            string wpadUrl = @"wpad.dat";

            Int32 reserved = 0;


            InternetInitializeAutoProxyDll(
              reserved,
              wpadUrl,
              null,
              null,
              null
            );

            InternetGetProxyInfo(
              url,
              url.Length,
              hostname,
              hostname.Length,
              out pointer,
              out pointerlength
            );
            return pointer.ToString();
        }
        
		/// <summary>
		/// Key must start with a hive prefix and a backslash: HKEY_CURRENT_USER/HKCU,
		/// HKEY_LOCAL_MACHINE/HKLM or HKEY_CLASSES_ROOT/HKCR. Any other prefix returns null. Name
		/// null tests key existence and returns "found"; Name "" reads the default value; otherwise
		/// the named value is returned as text, or null.
		/// </summary>
		public string ReadRegistry(string Key, string Name)
		{
			Microsoft.Win32.RegistryKey topKey = null;
			switch (Key.Substring(0, Key.IndexOf("\\")))
			{
				case "HKEY_CURRENT_USER":
				case "HKCU":
					topKey = Microsoft.Win32.Registry.CurrentUser;
					break;
				case "HKEY_LOCAL_MACHINE":
				case "HKLM":
					topKey = Microsoft.Win32.Registry.LocalMachine;
					break;
				case "HKEY_CLASSES_ROOT":
				case "HKCR":
					topKey = Microsoft.Win32.Registry.ClassesRoot;
					break;
				default:
					return null;
			}
			// Strips the hive prefix: "HKCU\Software\X" becomes "Software\X" for OpenSubKey.
			Key = Key.Substring(Key.IndexOf("\\") + 1);
			Microsoft.Win32.RegistryKey regsubkey = topKey.OpenSubKey(Key);
			if (regsubkey != null && Name == null)
			{
				regsubkey.Close();
				return "found";
			}
			
			if (regsubkey != null)
			{
				try
				{
					// Environment references such as %SystemRoot% are returned unexpanded; a
					// missing value makes ToString throw, and the catch turns that into null.
					Name = regsubkey.GetValue(Name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
				}
				catch
				{
					Name = null;
				}
				regsubkey.Close();
			}
			else
			{
				Name = null;
			}
			// Name doubles as the result variable: the value text, null, or, for existence checks,
			// already returned above as "found".
			return Name;
		}
		
	}
}
