/*
 * Builds one XML report of the machine's browser setup and opens it. Start creates the IEDigest
 * root with a Version attribute, a Tools list and a DataCollectors element, then walks the bits of
 * DataCollectorMatrix in order; each set bit adds a Tool entry and a DataCollector/Data/<node>
 * skeleton. Bits 0 to 2 are filled here from one DumpSysInfo instance, and bits 3 to 5 are handed
 * to DumpRegistry, DumpAddOns and DumpPolicies, which write into XmlDoc themselves. The document
 * is then saved to Path + FileName and that file is passed to Program.ProcessName.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

namespace iedigest
{
    /// <summary>
    /// The report tool: runs the collectors chosen in DataCollectorMatrix into XmlDoc, saves it to
    /// Path + FileName and opens it with the browser.
    /// </summary>
    public class CreateReport : CreateMain
    {
        /// <summary>
        /// Collector names by bit (1, 2, 4, ...), and the element each one's entries stand in.
        /// </summary>
        public static readonly string[] DataCollectorNames = { "System Information", "Warnings", "File Information", "Registry Settings", "Add-Ons", "Policies" };
        /// <summary>
        /// Parallel to DataCollectorNames by index; DumpRegistry finds its node with the XPath
        /// //RegDump, so renaming an entry here breaks that lookup.
        /// </summary>
        private static readonly string[] DataNodeNames = { "SystemInformation", "Warnings", "FileInformation", "RegDump", "Add-Ons", "Policies" };

        public CreateReport()
        {
            ConfigurationFile = "iedigest.Resources.RegistryKeys.xml";
        }

        public void Start()
        {
            // DumpSysInfo first: it sets Globals.OSMajorVersion, which DumpAddOns reads.
            DumpSysInfo SysInfo = new DumpSysInfo();
            SysInfo.StartURL = StartURL;
            SysInfo.ProcessWait = IEWait;
            // Machine name, an underscore and the local time to the second; two reports started in
            // the same second on one machine get the same name, and the later Save overwrites the
            // earlier file.
            FileName = Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";

            XmlDoc = new XmlDocument();
            XmlNode Root = XmlDoc.AppendChild(XmlDoc.CreateElement("IEDigest"));
            Root.Attributes.Append(XmlDoc.CreateAttribute("Version")).InnerText = Program.AppVersion;
            XmlNode Tools = Root.AppendChild(XmlDoc.CreateElement("Tools"));
            XmlNode DataCollectors = Root.AppendChild(XmlDoc.CreateElement("DataCollectors"));

            for (int Bit = 0; Bit < DataCollectorNames.Length; Bit++)
            {
                // Bit n selects entry n: a matrix of 9 (1 + 8) runs only System Information and
                // Registry Settings, and 63 runs all six. Bits above 5 are never looked at.
                if ((DataCollectorMatrix & (1 << Bit)) == 0)
                {
                    continue;
                }
                Tools.AppendChild(XmlDoc.CreateElement("Tool")).InnerText = DataCollectorNames[Bit];
                XmlNode DataCollector = AddEntry(DataCollectors, "DataCollector", DataCollectorNames[Bit]);
                XmlNode Node = DataCollector.AppendChild(XmlDoc.CreateElement("Data")).AppendChild(XmlDoc.CreateElement(DataNodeNames[Bit]));
                XmlNode Entry;
                switch (Bit)
                {
                    case 0:
                        // Must run before the field loop below, which reads
                        // Globals.ProxyInformation.
                        SysInfo.SetGlobalProxyInformation();
                        foreach (DumpSysInfo.SystemInformation Item in SysInfo.GetSystemSettings())
                        {
                            // Each item becomes a Property holding one PropertyAttribute named
                            // Value; leading underscores are cut from the type, so "__X" is
                            // written as "X".
                            AddEntry(AddEntry(Node, "Property", Item.Type.TrimStart('_')), "PropertyAttribute", "Value").InnerText = Item.Value;
                        }
                        foreach (FieldInfo Field in typeof(Globals.ProxyInformationStruct).GetFields())
                        {
                            // Every public field of the struct becomes a Property by reflection,
                            // so a field added there shows up in the report; Convert.ToString
                            // writes a null field as an empty string.
                            AddEntry(AddEntry(Node, "Property", Field.Name), "PropertyAttribute", "Value").InnerText = Convert.ToString(Field.GetValue(Globals.ProxyInformation));
                        }
                        break;
                    case 1:
                        foreach (DumpSysInfo.SystemWarning Item in SysInfo.GetSystemWarnings())
                        {
                            Entry = AddEntry(Node, "Warning", Item.Name);
                            Entry.Attributes.Append(XmlDoc.CreateAttribute("RegistryKey")).InnerText = Item.RegistryKey;
                            Entry.Attributes.Append(XmlDoc.CreateAttribute("Value")).InnerText = Item.Value;
                            Entry.InnerText = Item.Description;
                        }
                        break;
                    case 2:
                        foreach (DumpSysInfo.FileInformation Item in SysInfo.IELoadedModules)
                        {
                            Entry = AddEntry(Node, "File", Item.FileName);
                            AddEntry(Entry, "FileAttribute", "FileVersion").InnerText = Item.FileVersion;
                            AddEntry(Entry, "FileAttribute", "FileLength").InnerText = Item.FileLength;
                            AddEntry(Entry, "FileAttribute", "FileDescription").InnerText = Item.FileDescription;
                            AddEntry(Entry, "FileAttribute", "ProductName").InnerText = Item.ProductName;
                            AddEntry(Entry, "FileAttribute", "Is3rdParty").InnerText = Item.Is3rdParty.ToString();
                        }
                        // The process ID is known once the modules have been read.
                        Node.Attributes.Append(XmlDoc.CreateAttribute("ProcessID")).InnerText = Program.ProcessID;
                        break;
                    case 3:
                        // CreateIncExRegKeyList gets the resource name set in the constructor just
                        // before DumpRegistry reads the Globals include and exclude lists.
                        CreateIncExRegKeyList(ConfigurationFile);
                        DumpRegistry.CreateXML(XmlDoc);
                        break;
                    case 4:
                        DumpAddOns.CreateXML(XmlDoc);
                        break;
                    case 5:
                        DumpPolicies.CreateXML(XmlDoc);
                        break;
                }
            }

            // Path must already end with a separator, as Program.Folder guarantees, because it is
            // joined to FileName without one.
            XmlDoc.Save(Path + FileName);
            // The path is quoted so a folder with spaces reaches the browser as one argument.
            Process.Start(new ProcessStartInfo(Program.ProcessName, "\"" + Path + FileName + "\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Appends an element with the given Name attribute and returns it.
        /// </summary>
        private XmlNode AddEntry(XmlNode Parent, string Element, string Name)
        {
            XmlNode Entry = Parent.AppendChild(XmlDoc.CreateElement(Element));
            Entry.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = Name;
            return Entry;
        }
    }
}
