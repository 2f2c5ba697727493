/*
 * Tests DumpSysInfo against the live registry and real files. The proxy and warning tests write
 * values under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE, call the collector, then reset the values
 * in a finally block; writing under HKEY_LOCAL_MACHINE needs administrator rights. Proxy results
 * land in the shared static Globals.ProxyInformation, so each assertion reads what the latest call
 * wrote.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace iedigest.Tests
{
    public class DumpSysInfoTests
    {
        [Fact]
        public void GetFileVersionReadsTheVersionResourceOrFails()
        {
            // The core library's own file has a version resource, expected as four dotted numbers.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", DumpSysInfo.GetFileVersion(typeof(object).Assembly.Location));
            // A file without a version resource and a file that does not exist both give "failed".
            Assert.Equal("failed", DumpSysInfo.GetFileVersion("/usr/bin/env"));
            Assert.Equal("failed", DumpSysInfo.GetFileVersion("/no/such/file.dll"));
        }

        /// <summary>
        /// A detect time whose FILETIME has the top bit of its low half set.
        /// </summary>
        private static readonly DateTime Detected = new DateTime(2026, 12, 14, 15, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Writes in order, with BinaryWriter's little-endian layout: 0x46 and 12 as 4-byte
        /// integers (12 is read back as CurrentSettingsVersion "0000000C (12)"), ProxyFlag, the
        /// proxy, bypass and auto-config strings each as a 4-byte length and its one-byte ASCII
        /// characters, AutoProxyDiscoveryFlags, a 4-byte zero, the 8-byte FILETIME of Detected and
        /// 28 zero bytes.
        /// </summary>
        private static byte[] ConnectionSettings(int ProxyFlag, int AutoProxyDiscoveryFlags)
        {
            MemoryStream Stream = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Stream);
            Writer.Write(0x46);
            Writer.Write(12);
            Writer.Write(ProxyFlag);
            foreach (string Text in new[] { "proxy.test:3128", "<local>;*.test", "http://config.test/proxy.pac" })
            {
                Writer.Write(Text.Length);
                Writer.Write(Text.ToCharArray());
            }
            Writer.Write(AutoProxyDiscoveryFlags);
            Writer.Write(0);
            Writer.Write(Detected.ToFileTimeUtc());
            Writer.Write(new byte[28]);
            return Stream.ToArray();
        }

        [Fact]
        public void ProxyInformationIsReadFromTheConnectionBlob()
        {
            // CreateSubKey opens the key or creates it; the old value is kept to be written back
            // afterwards.
            RegistryKey Connections = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
            object Saved = Connections.GetValue("DefaultConnectionSettings");
            try
            {
                // 0x07 has three bits set and 0x01 one; the expected strings give the hex value
                // and then the set flag names in alphabetical order.
                Connections.SetValue("DefaultConnectionSettings", ConnectionSettings(0x07, 0x01));
                new DumpSysInfo().SetGlobalProxyInformation();
                Assert.Equal("0000000C (12)", Globals.ProxyInformation.CurrentSettingsVersion);
                Assert.Equal("0x07 (AUTO_PROXY_URL,DIRECT,PROXY)", Globals.ProxyInformation.ProxyFlagString);
                Assert.Equal("proxy.test:3128", Globals.ProxyInformation.Proxy);
                Assert.Equal("<local>;*.test", Globals.ProxyInformation.ProxyBypass);
                Assert.Equal("http://config.test/proxy.pac", Globals.ProxyInformation.AutoConfigUrl);
                Assert.Equal("0x01 (USER_SET)", Globals.ProxyInformation.AutoProxyDiscoveryFlagsString);
                // The detect time is expected in local time as short date plus long time, so the
                // expected text is built with the same calls under the running machine's culture
                // and time zone.
                Assert.Equal(Detected.ToLocalTime().ToShortDateString() + " " + Detected.ToLocalTime().ToLongTimeString(), Globals.ProxyInformation.LastKnownDetectTime);

                // Without the PROXY and AUTO_PROXY_URL flags their strings are not in use.
                Connections.SetValue("DefaultConnectionSettings", ConnectionSettings(0x09, 0x0D));
                new DumpSysInfo().SetGlobalProxyInformation();
                Assert.Equal("0x09 (AUTO_DETECT,DIRECT)", Globals.ProxyInformation.ProxyFlagString);
                Assert.Equal("not in use", Globals.ProxyInformation.Proxy);
                Assert.Equal("not in use", Globals.ProxyInformation.ProxyBypass);
                Assert.Equal("not in use", Globals.ProxyInformation.AutoConfigUrl);
                Assert.Equal("0x0D (DETECTION_RUN,MIGRATED,USER_SET)", Globals.ProxyInformation.AutoProxyDiscoveryFlagsString);
            }
            finally
            {
                Connections.SetValue("DefaultConnectionSettings", Saved);
            }
        }

        private static string[] Warnings()
        {
            // Each warning is flattened to "Name Description", so StartsWith("Name ") matches a
            // warning by its full name.
            return new DumpSysInfo().GetSystemWarnings().Cast<DumpSysInfo.SystemWarning>().Select(Item => Item.Name + " " + Item.Description).ToArray();
        }

        [Fact]
        public void WarningsAreRaisedForTheValuesThatTheRegistrySets()
        {
            RegistryKey Zoom = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Zoom");
            RegistryKey Settings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            RegistryKey JScript = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\CLSID\{f414c260-6ac0-11cf-b6d1-00aa00bbbb58}\InprocServer32");
            RegistryKey Components = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Active Setup\Installed Components");
            // Before is read with the machine's current values; its assertions expect a ZoomFactor
            // warning and none of the other three.
            string[] Before = Warnings();
            try
            {
                Zoom.SetValue("ZoomFactor", 100000);
                Settings.SetValue("MaxConnectionsPerServer", 16);
                // Sets the default value of the InprocServer32 key, whose file name then appears
                // in the warning text.
                JScript.SetValue("", @"C:\Tools\otherscript.dll");
                Components.SetValue("NoIE4StubProcessing", "y");
                string[] After = Warnings();

                Assert.Contains(Before, Item => Item.StartsWith("ZoomFactor "));
                Assert.DoesNotContain(After, Item => Item.StartsWith("ZoomFactor "));
                Assert.DoesNotContain(Before, Item => Item.StartsWith("MaxConnectionsPerServer "));
                Assert.Contains(After, Item => Item.StartsWith("MaxConnectionsPerServer "));
                Assert.DoesNotContain(Before, Item => Item.Contains("Non default script engine"));
                Assert.Contains(After, Item => Item.Contains("otherscript.dll has been referenced instead of JSCRIPT.DLL"));
                Assert.DoesNotContain(Before, Item => Item.StartsWith("NoIE4StubProcessing "));
                Assert.Contains(After, Item => Item.StartsWith("NoIE4StubProcessing "));
            }
            finally
            {
                // Writes fixed values rather than the ones read before the test: ZoomFactor 125000
                // and the jscript.dll path, and deletes the two values the test added.
                Zoom.SetValue("ZoomFactor", 125000);
                Settings.DeleteValue("MaxConnectionsPerServer");
                JScript.SetValue("", @"C:\Windows\System32\jscript.dll");
                Components.DeleteValue("NoIE4StubProcessing");
            }
        }
    }
}
