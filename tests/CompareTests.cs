/*
 * Checks the /compare job end to end on small hand-written reports. Each test writes two report
 * files into a fresh folder, runs the command with that folder as output and queries the
 * difference report whose path the command printed. That report splits each collector into Xml
 * Both, Xml1 Only and Xml2 Only sections, which the assertions read by XPath. The last test drives
 * Compare the way Program.Main does, to read CompareResult directly.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace iedigest.Tests
{
    public class CompareTests
    {
        /// <summary>
        /// Values are name/value pairs spliced in unescaped, so an odd count throws
        /// IndexOutOfRangeException and text with quotes or ampersands must be passed already
        /// escaped, as It&amp;apos;s is below.
        /// </summary>
        private static string Key(string Name, params string[] Values)
        {
            string Xml = "<RegKey Name='" + Name + "'>";
            for (int i = 0; i < Values.Length; i += 2)
            {
                Xml += "<RegValue Name='" + Values[i] + "' Type='String'>" + Values[i + 1] + "</RegValue>";
            }
            return Xml + "</RegKey>";
        }

        /// <summary>
        /// Writes a report with System Information, Registry Settings and, where given, Policies.
        /// </summary>
        private static string Report(string Folder, string Name, string RegKeys, string Policies = null)
        {
            // Both reports share the System Information property 64Bit=yes, so it never differs;
            // the Policies collector and its Tool entry are present only when Policies is given.
            string Xml = "<IEDigest Version='1.0.0.0'><Tools><Tool>System Information</Tool><Tool>Registry Settings</Tool>" + (Policies == null ? "" : "<Tool>Policies</Tool>") + "</Tools><DataCollectors>"
                + "<DataCollector Name='System Information'><Data><SystemInformation><Property Name='64Bit'><PropertyAttribute Name='Value'>yes</PropertyAttribute></Property></SystemInformation></Data></DataCollector>"
                + "<DataCollector Name='Registry Settings'><Data><RegDump>" + RegKeys + "</RegDump></Data></DataCollector>"
                + (Policies == null ? "" : "<DataCollector Name='Policies'><Data><Policies>" + Policies + "</Policies></Data></DataCollector>")
                + "</DataCollectors></IEDigest>";
            File.WriteAllText(Path.Combine(Folder, Name), Xml);
            return Path.Combine(Folder, Name);
        }

        private static XmlDocument CompareReports(string RegKeys1, string RegKeys2, string Policies1 = null)
        {
            string Folder = Host.NewFolder();
            string Printed;
            // Only the first report gets Policies; the test expects 0, and the printed text is
            // used as the path of the difference report.
            Assert.Equal(0, Host.Run(out Printed, "/compare", Report(Folder, "1.xml", RegKeys1, Policies1), Report(Folder, "2.xml", RegKeys2), Folder));
            Assert.True(File.Exists(Path.Combine(Folder, "iedigestdf.xslt")));
            Assert.True(Host.Opened(Printed));
            return Host.Load(Printed);
        }

        [Fact]
        public void CompareCommandWritesTheDifferences()
        {
            XmlDocument Difference = CompareReports(
                Key("Same", "A", "1") + Key("Changed", "A", "1", "B", "2") + Key("Only1", "X", "1"),
                Key("Same", "A", "1") + Key("Changed", "A", "1", "B", "3", "C", "4", "It&apos;s", "5") + Key("Only2", "Y", "1"));

            // A changed key appears twice in the Both section, once for each system.
            Assert.Equal(new[] { "Changed", "Changed" }, Host.Attributes(Difference, "//DataCollector[@Name='Xml Both Registry Settings']//RegKey", "Name"));
            XmlNode Changed1 = Difference.SelectSingleNode("//RegKey[@System='1both']");
            XmlNode Changed2 = Difference.SelectSingleNode("//RegKey[@System='2both']");
            // Only differing values are kept: A=1 is in both and dropped; a value missing on one
            // side gets Type and text "-", and the escaped It&apos;s reads back as It's.
            Assert.Equal(new[] { "B|String|2", "C|-|-", "It's|-|-" }, Changed1.ChildNodes.Cast<XmlNode>().Select(Item => Item.Attributes["Name"].Value + "|" + Item.Attributes["Type"].Value + "|" + Item.InnerText));
            Assert.Equal(new[] { "B|String|3", "C|String|4", "It's|String|5" }, Changed2.ChildNodes.Cast<XmlNode>().Select(Item => Item.Attributes["Name"].Value + "|" + Item.Attributes["Type"].Value + "|" + Item.InnerText));
            Assert.Equal(new[] { "Only1" }, Host.Attributes(Difference, "//DataCollector[@Name='Xml1 Only Registry Settings']//RegKey", "Name"));
            Assert.Equal(new[] { "Only2" }, Host.Attributes(Difference, "//DataCollector[@Name='Xml2 Only Registry Settings']//RegKey", "Name"));
            Assert.Empty(Difference.SelectNodes("//RegKey[@Name='Same'] | //Property"));
        }

        [Fact]
        public void KnownDifferencesAreSkippedOnlyWhenAsked()
        {
            // Three keys with one value of 1 each; Recovery\Active lies below an entry of
            // Globals.RegistryCompareExludeList.
            string Keys1 = Key(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", "Window_Placement", "1")
                + Key("Updates", "LastUpdateTime", "1")
                + Key(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Recovery\Active", "Tab", "1");
            string Keys2 = Keys1.Replace(">1<", ">2<");
            try
            {
                Globals.AppSettings.Compare.SkipKnownDifferences = true;
                Assert.Empty(CompareReports(Keys1, Keys2).SelectNodes("//RegKey"));

                Globals.AppSettings.Compare.SkipKnownDifferences = false;
                // With skipping off, 3 keys × 2 systems gives 6 RegValue entries in the Both
                // section.
                Assert.Equal(6, CompareReports(Keys1, Keys2).SelectNodes("//DataCollector[@Name='Xml Both Registry Settings']//RegKey/RegValue").Count);
            }
            finally
            {
                // The setting is static and shared by every test, so it is put back to its
                // default.
                Globals.AppSettings.Compare.SkipKnownDifferences = true;
            }
        }

        [Fact]
        public void OnlyTheCollectorsOfBothReportsAreCompared()
        {
            XmlDocument Difference = CompareReports(Key("A", "V", "1"), Key("A", "V", "2"), "<Policy Name='P'><PolicyAttribute Name='RegValue'>1</PolicyAttribute></Policy>");

            // The first report's Policies data has no counterpart, so no Policies sections appear;
            // each shared collector gets three sections, Registry Settings first.
            Assert.Equal(new[] { "Xml Both Registry Settings", "Xml1 Only Registry Settings", "Xml2 Only Registry Settings", "Xml Both System Information", "Xml1 Only System Information", "Xml2 Only System Information" }, Host.Attributes(Difference, "//DataCollector", "Name"));
        }

        [Fact]
        public void CompareCommandFailsWhereTheFolderIsMissing()
        {
            string Folder = Host.NewFolder();
            string Printed;
            // The output folder does not exist, so no difference report can be written and the
            // command returns 1.
            Assert.Equal(1, Host.Run(out Printed, "/compare", Report(Folder, "1.xml", Key("A", "V", "1")), Report(Folder, "2.xml", Key("A", "V", "2")), Path.Combine(Folder, "missing")));
        }

        [Fact]
        public void AnEntryWithoutANameCountsAsASaveError()
        {
            string Folder = Host.NewFolder();
            string RegKey = "<RegKey Key='A'><RegValue Name='V' Type='String'>1</RegValue></RegKey>";
            // The worker's completion is posted to this thread and only runs while DoEvents pumps
            // messages, so the loop waits until it has run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            BackgroundWorker Worker = new BackgroundWorker();
            Compare CompareTool = new Compare(Worker);
            Program.StartCompare(CompareTool, Report(Folder, "1.xml", RegKey), Report(Folder, "2.xml", RegKey.Replace(">1<", ">2<")), Folder);
            while (Worker.IsBusy)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Assert.True(CompareTool.CompareResult.XMLSaveError);
        }
    }
}
