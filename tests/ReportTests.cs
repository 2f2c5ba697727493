/*
 * Tests the report end to end and collector by collector, against registry keys, the configuration
 * file and the recording browser. They share process-wide state, such as the Globals include and
 * exclude lists and keys written under the current user and classes root, which is why the
 * assembly turns off parallel tests. Each test that writes registry data removes it in a finally
 * block. A collector test builds an empty root element, calls that collector's CreateXML on it and
 * queries the result with XPath.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace iedigest.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportCommandWritesAllSixCollectors()
        {
            string Folder = Host.NewFolder();
            string Printed;
            // The report command with a target folder must return 0 and print the path of the file
            // it wrote.
            Assert.Equal(0, Host.Run(out Printed, "/report", Folder));

            // The expected path is the folder, a slash, the machine name, then an eight-digit
            // group and a six-digit group joined by underscores, ending in .xml.
            Assert.Matches("^" + Folder + "/" + Environment.MachineName + @"_\d{8}_\d{6}\.xml$", Printed);
            // Waits up to five seconds for the browser to have been started with exactly this path
            // as its one argument.
            Assert.True(Host.Opened(Printed));
            XmlDocument Report = Host.Load(Printed);
            // Tool entries must list every collector name in the same order as DataCollectorNames.
            Assert.Equal(CreateReport.DataCollectorNames, Report.SelectNodes("//Tools/Tool").Cast<XmlNode>().Select(Item => Item.InnerText));
            // Each remaining assertion needs at least one known entry in a different collector's
            // section, so a collector that writes nothing fails here.
            Assert.NotNull(Report.SelectSingleNode("//SystemInformation/Property[@Name='64Bit']/PropertyAttribute[@Name='Value']"));
            Assert.NotNull(Report.SelectSingleNode("//SystemInformation/Property[@Name='Proxy']/PropertyAttribute[.='proxy.example.test:8080']"));
            Assert.NotNull(Report.SelectSingleNode("//Warnings/Warning[@Name='tabprocgrowth']"));
            Assert.NotNull(Report.SelectSingleNode("//FileInformation/File[contains(@Name,'libc')]/FileAttribute[@Name='FileLength']"));
            Assert.NotNull(Report.SelectSingleNode("//RegDump/RegKey/RegValue[@Name='tabprocgrowth'][@Type='DWord']"));
            Assert.NotNull(Report.SelectSingleNode("//Add-Ons/Add-On[@Name='Sample Toolbar']"));
            Assert.NotNull(Report.SelectSingleNode("//Policies/Policy[@Name='RestrictHomePage']"));
        }

        [Fact]
        public void IncludeAndExcludeListsComeFromTheConfiguration()
        {
            CreateReport Report = new CreateReport();
            Report.CreateIncExRegKeyList(Report.ConfigurationFile);
            // The test requires 4 and 3 entries even after a second call, so a call must not add
            // to the entries from an earlier one.
            Report.CreateIncExRegKeyList(Report.ConfigurationFile);

            Assert.Equal(4, Globals.RegistryKeyIncludeList.Count);
            Assert.Contains(new Globals.RegistryKeyStruct("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Internet Explorer"), Globals.RegistryKeyIncludeList.Cast<Globals.RegistryKeyStruct>());
            Assert.Equal(3, Globals.RegistryKeyExcludeList.Count);
            Assert.Contains(new Globals.RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Internet Explorer\TypedURLs"), Globals.RegistryKeyExcludeList.Cast<Globals.RegistryKeyStruct>());
        }

        [Fact]
        public void RegistrySettingsLeaveOutExcludedKeysAndWriteEachKind()
        {
            // The test key holds one value of each registry kind, plus a string with a control
            // character, to check how each is written.
            const string TestKey = @"Software\Microsoft\Internet Explorer\IEDigestTest";
            RegistryKey Key = Registry.CurrentUser.CreateSubKey(TestKey);
            Key.SetValue("", "default");
            Key.SetValue("Binary", new byte[] { 1, 171 });
            Key.SetValue("Multi", new[] { "a", "b" });
            Key.SetValue("Expand", @"%TEMP%\x", RegistryValueKind.ExpandString);
            Key.SetValue("Number", 7);
            Key.SetValue("Control", "a\u0001b");
            // A subkey under the excluded TypedURLs key checks that exclusion also covers keys
            // below it.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\TypedURLs\Below").SetValue("url2", "http://typed.test/");
            try
            {
                CreateReport Report = new CreateReport();
                // The include and exclude lists must be loaded before DumpRegistry runs, since
                // they live in Globals.
                Report.CreateIncExRegKeyList(Report.ConfigurationFile);
                XmlDocument Document = new XmlDocument();
                Document.LoadXml("<RegDump />");
                DumpRegistry.CreateXML(Document);

                string[] Keys = Host.Attributes(Document, "//RegKey", "Name");
                Assert.DoesNotContain(Keys, Name => Name.IndexOf("TypedURLs", StringComparison.OrdinalIgnoreCase) >= 0);
                Assert.Contains(Keys, Name => Name.EndsWith(@"Internet Explorer\zoom"));
                XmlNode Test = Document.SelectSingleNode("//RegKey[contains(@Name,'iedigesttest')]");
                // Values are reduced to Name|Type|Text and sorted, so the order in which they are
                // enumerated does not matter.
                string[] Values = Test.ChildNodes.Cast<XmlNode>().Select(Item => Item.Attributes["Name"].Value + "|" + Item.Attributes["Type"].Value + "|" + Item.InnerText).OrderBy(Item => Item).ToArray();
                Assert.Equal(new[] { "(Default)|String|default", "Binary|Binary|01-AB", "Control|String|ab", @"Expand|ExpandString|%TEMP%\x", "Multi|MultiString|a;b", "Number|DWord|7" }, Values);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestKey);
                // Only the added subkey is removed, so TypedURLs itself stays.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Internet Explorer\TypedURLs\Below");
            }
        }

        [Fact]
        public void AddOnsFollowTreatAsAndEachServerKindSortedByName()
        {
            string Stats = @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\";
            // The first CLSID redirects through TreatAs to the second, the third has a local
            // server, and the fourth is a managed add-on named only by its Assembly value.
            string[] Clsids = { "{00000000-0000-0000-0000-000000000001}", "{00000000-0000-0000-0000-000000000002}", "{00000000-0000-0000-0000-000000000003}", "{00000000-0000-0000-0000-000000000004}" };
            string MicrosoftFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Collections.Immutable.dll");
            string MonoFile = typeof(object).Assembly.Location;
            // The second CLSID gets no Stats entry, so it can be reached only through the TreatAs
            // link.
            foreach (int i in new[] { 0, 2, 3 })
            {
                Registry.CurrentUser.CreateSubKey(Stats + Clsids[i]);
            }
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[0] + @"\TreatAs").SetValue("", Clsids[1]);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[1]).SetValue("", "Redirected");
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[1] + @"\InprocServer32").SetValue("", MicrosoftFile);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[2]).SetValue("", "Local");
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[2] + @"\LocalServer32").SetValue("", MonoFile);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[3]).SetValue("", "Unused name");
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsids[3] + @"\InprocServer32").SetValue("Assembly", "Managed.AddOn, Version=1.0.0.0, Culture=neutral");
            try
            {
                Globals.OSMajorVersion = 6;
                XmlDocument Document = new XmlDocument();
                Document.LoadXml("<Add-Ons />");
                DumpAddOns.CreateXML(Document);

                // Names come out sorted. Missing Helper and Sample Toolbar come from registry data
                // this test does not create. The first CLSID is listed under its target's name,
                // and the fourth under the first part of its Assembly value instead of its default
                // value.
                Assert.Equal(new[] { "Local", "Managed.AddOn", "Missing Helper", "Redirected", "Sample Toolbar" }, Host.Attributes(Document, "//Add-On", "Name"));
                XmlNode Redirected = Document.SelectSingleNode("//Add-On[@Name='Redirected']");
                // The GUID reported is the TreatAs target, not the CLSID found under Stats.
                Assert.Equal(Clsids[1], Redirected.Attributes["AddOnGUID"].Value);
                Assert.Equal("true", Redirected.Attributes["isMicrosoft"].Value);
                Assert.Equal(MicrosoftFile, Redirected.SelectSingleNode(".//File/@Name").Value);
                Assert.Matches(@"^\d+\.\d+", Redirected.SelectSingleNode(".//FileAttribute[@Name='FileVersion']").InnerText);
                XmlNode Local = Document.SelectSingleNode("//Add-On[@Name='Local']");
                Assert.Equal(MonoFile, Local.SelectSingleNode(".//File/@Name").Value);
                Assert.Equal("false", Local.Attributes["isMicrosoft"].Value);
                XmlNode Managed = Document.SelectSingleNode("//Add-On[@Name='Managed.AddOn']");
                // For an add-on backed by an assembly, the file is written as a placeholder name
                // and its version as "failed".
                Assert.Equal("(Assembly - skipped)", Managed.SelectSingleNode(".//File/@Name").Value);
                Assert.Equal("failed", Managed.SelectSingleNode(".//FileAttribute[@Name='FileVersion']").InnerText);
            }
            finally
            {
                foreach (string Clsid in Clsids)
                {
                    // Passing false lets cleanup go on for the second CLSID, which never had a
                    // Stats key.
                    Registry.CurrentUser.DeleteSubKeyTree(Stats + Clsid, false);
                    Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid);
                }
            }
        }

        [Fact]
        public void PoliciesReportPresentValuesSortedButNeverPolicyZero()
        {
            const string Main = @"Software\Policies\Microsoft\Internet Explorer\Main";
            const string Restrictions = @"Software\Policies\Microsoft\Internet Explorer\Restrictions";
            Registry.CurrentUser.CreateSubKey(Main).SetValue("Start Page", "http://home.test/");
            Registry.CurrentUser.CreateSubKey(Main).SetValue("DisableFirstRunCustomize", 2);
            Registry.CurrentUser.CreateSubKey(Restrictions).SetValue("NoBrowserOptions", 1);
            try
            {
                XmlDocument Document = new XmlDocument();
                Document.LoadXml("<Policies />");
                // Values set here under the current user are joined by policies already under the
                // local machine key.
                DumpPolicies.CreateXML(Document);

                // Display names are sorted. DisableFirstRunCustomize appears twice, once per hive,
                // with the current-user entry first.
                Assert.Equal(new[] { "Disable changing home page settings", "Prevent access to Internet Options", "Prevent running First Run wizard", "Prevent running First Run wizard" }, Host.Attributes(Document, "//Policy", "DisplayName"));
                Assert.Empty(Document.SelectNodes("//Policy[@Name='0']"));
                Assert.Equal(new[] { @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Main" }, Host.Attributes(Document, "//Policy[@Name='DisableFirstRunCustomize']", "RegistryKey"));
                // The first match in document order is the current-user policy, so its value 2 is
                // read.
                Assert.Equal("2", Document.SelectSingleNode("//Policy[@Name='DisableFirstRunCustomize']/PolicyAttribute[@Name='RegValue']").InnerText);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Main);
                Registry.CurrentUser.DeleteSubKeyTree(Restrictions);
            }
        }
    }
}
