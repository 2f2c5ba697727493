using System.Collections;
using System.Xml;
using Microsoft.Win32;

namespace iedigest
{
    /// <summary>
    /// State shared by the collectors, the compare and the main window.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// A registry key as the name of its hive and the path below it.
        /// </summary>
        public struct RegistryKeyStruct
        {
            public string BaseKey;
            public string Key;

            public RegistryKeyStruct(string BaseKey, string Key)
            {
                this.BaseKey = BaseKey;
                this.Key = Key;
            }
        }

        /// <summary>
        /// The fields of the DefaultConnectionSettings blob, filled by SetGlobalProxyInformation.
        /// </summary>
        public struct ProxyInformationStruct
        {
            public string Version;
            public string CurrentSettingsVersion;
            public int ProxyFlag;
            public string ProxyFlagString;
            public string Proxy;
            public string ProxyBypass;
            public string AutoConfigUrl;
            public int AutoProxyDiscoveryFlags;
            public string AutoProxyDiscoveryFlagsString;
            public string LastKnownGoodAutoConfigUrl;
            public string LastKnownDetectTime;
        }

        public class CompareSettings
        {
            public bool SkipKnownDifferences = true;
        }

        public class Settings
        {
            public CompareSettings Compare = new CompareSettings();
        }

        public static Settings AppSettings = new Settings();
        public static ProxyInformationStruct ProxyInformation = new ProxyInformationStruct();

        public static ArrayList RegistryKeyIncludeList = new ArrayList();
        public static ArrayList RegistryKeyExcludeList = new ArrayList();

        /// <summary>
        /// Keys whose values change on every run and carry no configuration; with
        /// SkipKnownDifferences the compare drops them and all below them.
        /// </summary>
        public static ArrayList RegistryCompareExludeList = new ArrayList
        {
            new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Internet Explorer\Recovery"),
            new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Internet Explorer\VersionManager"),
            new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\Cache\Extensible Cache"),
            new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Wpad")
        };

        public static bool Is64Bit = DumpSysInfo.Is64BitIntern();
        public static int OSMajorVersion;
        public static bool IEIs64Bit;
        public static bool IEHarden;
        public static bool IEHideDuringModuleCollection;
        public static bool CompareToDefault;
        public static bool ShowUI = true;
        public static string System1XMLSource;
        public static string System2XMLSource;

        /// <summary>
        /// Opens a key read-only under the hive named HKEY_CLASSES_ROOT, HKEY_CURRENT_USER or
        /// HKEY_LOCAL_MACHINE; null where the hive or the key is missing.
        /// </summary>
        public static RegistryKey CreateBaseKey(string BaseKey, string Key)
        {
            switch (BaseKey)
            {
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot.OpenSubKey(Key);
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser.OpenSubKey(Key);
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine.OpenSubKey(Key);
            }
            return null;
        }

        /// <summary>
        /// True for the characters an XML document may hold; used with Array.FindAll.
        /// </summary>
        public static bool isValidXML(char Character)
        {
            return XmlConvert.IsXmlChar(Character);
        }
    }
}
