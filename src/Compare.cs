/*
 * Compares two XML reports collector by collector, writes the differences to an XML report next to
 * a copied stylesheet, and then opens that report. Start finds the collectors that both reports
 * contain and records one CompareDataCollectorObject per shared collector in DataCollectorList. It
 * then hands both documents to a BackgroundWorker. On the worker, CompareNodes first deletes from
 * both input documents the entries that are equal on each side. bw_DoWork then moves entries whose
 * Name matches into an "Xml Both" collector and puts the leftovers in "Xml1 Only" and "Xml2 Only"
 * collectors of an embedded template. bw_RunWorkerCompleted either flags a failed save or opens
 * the saved file.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace iedigest
{
    public class Compare : CreateMain
    {
        public bool IsCmdProcess
        {
            get;
            set;
        }

        /// <summary>
        /// Counters for a compare run plus a save-error flag; within this class only XMLSaveError
        /// is written, by bw_RunWorkerCompleted when the worker fails or cannot save.
        /// </summary>
        public struct CompareResultStruct
        {
            public bool XMLSaveError;
            public int Warnings;
            public int CheckedKeys;
            public int KeyDifferences;
            public int CheckedFiles;
            public int FileDifferences;
            public int CheckedSysInfo;
            public int SysInfoDifferences;

            public CompareResultStruct(bool XMLSaveError, int Warnings, int CheckedKeys, int KeyDifferences, int CheckedFiles, int FileDifferences, int CheckedSysInfo, int SysInfoDifferences)
            {
                this.XMLSaveError = XMLSaveError;
                this.Warnings = Warnings;
                this.CheckedKeys = CheckedKeys;
                this.KeyDifferences = KeyDifferences;
                this.CheckedFiles = CheckedFiles;
                this.FileDifferences = FileDifferences;
                this.CheckedSysInfo = CheckedSysInfo;
                this.SysInfoDifferences = SysInfoDifferences;
            }
        }

        /// <summary>
        /// Filled by Start and read three times by bw_DoWork: to total the items for progress, to
        /// prune with CompareNodes, and to build the output. The order of entries sets the order of
        /// collectors in the report.
        /// </summary>
        private ArrayList DataCollectorList = new ArrayList();
        /// <summary>
        /// Packs both input documents into the single argument that RunWorkerAsync accepts;
        /// bw_DoWork takes it back from e.Argument.
        /// </summary>
        private class ThreadObject
        {
            public XmlDocument Ref1
            {
                get;
                set;
            }
            public XmlDocument Ref2
            {
                get;
                set;
            }
        }
        /// <summary>
        /// One collector to compare: MainNode is the XPath of the container element and Node is the
        /// XPath of its items, always MainNode plus one more step in Start. The three strings
        /// become the Name attributes of the both, report-1-only and report-2-only collectors in
        /// the output.
        /// </summary>
        protected struct CompareDataCollectorObject
        {
            public string MainNode;
            public string Node;
            public string DataCollectorObjectXmlBoth;
            public string DataCollectorObjectXml1Only;
            public string DataCollectorObjectXml2Only;

            public CompareDataCollectorObject(string MainNode, string Node, string DataCollectorObjectXmlBoth, string DataCollectorObjectXml1Only, string DataCollectorObjectXml2Only)
            {
                this.MainNode = MainNode;
                this.Node = Node;
                this.DataCollectorObjectXmlBoth = DataCollectorObjectXmlBoth;
                this.DataCollectorObjectXml1Only = DataCollectorObjectXml1Only;
                this.DataCollectorObjectXml2Only = DataCollectorObjectXml2Only;
            }
        }

        /// <summary>
        /// The difference report; bw_DoWork loads it from the embedded template, so every node
        /// placed in it is created by it or imported into it.
        /// </summary>
        private XmlDocument XmlCmpOutput = new XmlDocument();
        /// <summary>
        /// Static, so all Compare instances share the worker passed to the most recently run
        /// constructor.
        /// </summary>
        public static BackgroundWorker CompareThread;
        public CompareResultStruct CompareResult = new CompareResultStruct();
        private ProgressBar MyProgressBar;
        /// <summary>
        /// Running percentage, raised by MyStep for each report-1 item that CompareNodes visits,
        /// across all collectors; with 250 items each step is 0.4.
        /// </summary>
        private float MyProgress;
        private float MyStep;
        /// <summary>
        /// Chosen by the constructor; when false, MyProgressBar is never set or touched and no
        /// ProgressChanged handler is attached.
        /// </summary>
        private bool ShowProgressBar;

        public Compare(ProgressBar ProgressBarObject, BackgroundWorker Worker)
        {
            CompareThread = Worker;
            MyProgressBar = ProgressBarObject;
            ShowProgressBar = true;
        }

        public Compare(BackgroundWorker Worker)
        {
            CompareThread = Worker;
            ShowProgressBar = false;
        }

        /// <summary>
        /// Only queues the comparison: it returns once the worker is started, and the outcome
        /// arrives later through bw_RunWorkerCompleted and CompareResult. Tool names are matched on
        /// exact inner text.
        /// </summary>
        public void Start(XmlDocument XMLRef1, XmlDocument XMLRef2)
        {
            XmlNodeList XMLRef1NodeList;
            XmlNodeList XMLRef2NodeList;

            // Bits: 1 System Information, 2 Warnings, 4 File Information, 8 Registry Settings, 16
            // Add-Ons, 32 Policies; a report listing Registry Settings and Policies gets 40.
            int Ref1BitMask = 0, Ref2BitMask = 0;

            XMLRef1NodeList = XMLRef1.SelectNodes("//Tool");
            foreach (XmlNode node in XMLRef1NodeList)
            {
                if (node.InnerText == "System Information")
                    Ref1BitMask = Ref1BitMask | 1;
                if (node.InnerText == "Warnings")
                    Ref1BitMask = Ref1BitMask | 2;
                if (node.InnerText == "File Information")
                    Ref1BitMask = Ref1BitMask | 4;
                if (node.InnerText == "Add-Ons")
                    Ref1BitMask = Ref1BitMask | 16;
                if (node.InnerText == "Registry Settings")
                    Ref1BitMask = Ref1BitMask | 8;
                if (node.InnerText == "Policies")
                    Ref1BitMask = Ref1BitMask | 32;
            }

            XMLRef2NodeList = XMLRef2.SelectNodes("//Tool");
            foreach(XmlNode node in XMLRef2NodeList)
            {
                if (node.InnerText == "System Information")
                    Ref2BitMask = Ref2BitMask | 1;
                if (node.InnerText == "Warnings")
                    Ref2BitMask = Ref2BitMask | 2;
                if (node.InnerText == "File Information")
                    Ref2BitMask = Ref2BitMask | 4;
                if (node.InnerText == "Add-Ons")
                    Ref2BitMask = Ref2BitMask | 16;
                if (node.InnerText == "Registry Settings")
                    Ref2BitMask = Ref2BitMask | 8;
                if (node.InnerText == "Policies")
                    Ref2BitMask = Ref2BitMask | 32;
            }

            // A collector is compared only when its bit is set in both masks; with Ref1 at 40 and
            // Ref2 at 8, only Registry Settings is queued.
            if ((Ref1BitMask & 4) == 4 && (Ref2BitMask & 4) == 4)
            {
                DataCollectorList.Add(new CompareDataCollectorObject
                ("//DataCollector[contains(@Name,'File Information')]/Data/FileInformation",
                 "//DataCollector[contains(@Name,'File Information')]/Data/FileInformation/File",
                 "Xml Both File Information", "Xml1 Only File Information", "Xml2 Only File Information"));
            }

            if ((Ref1BitMask & 16) == 16 && (Ref2BitMask & 16) == 16)
            {
                DataCollectorList.Add(new CompareDataCollectorObject
                ("//DataCollector[contains(@Name,'Add-Ons')]/Data/Add-Ons",
                 "//DataCollector[contains(@Name,'Add-Ons')]/Data/Add-Ons/Add-On",
                 "Xml Both AddOn Information", "Xml1 Only AddOn Information", "Xml2 Only AddOn Information"));
            }

            if ((Ref1BitMask & 32) == 32 && (Ref2BitMask & 32) == 32)
            {
                DataCollectorList.Add(new CompareDataCollectorObject
                ("//DataCollector[contains(@Name,'Policies')]/Data/Policies",
                 "//DataCollector[contains(@Name,'Policies')]/Data/Policies/Policy",
                 "Xml Both Policy Information", "Xml1 Only Policy Information", "Xml2 Only Policy Information"));
            }

            if ((Ref1BitMask & 8) == 8 && (Ref2BitMask & 8) == 8)
            {
                DataCollectorList.Add(new CompareDataCollectorObject
                ("//DataCollector[contains(@Name,'Registry Settings')]/Data/RegDump",
                 "//DataCollector[contains(@Name,'Registry Settings')]/Data/RegDump/RegKey",
                 "Xml Both Registry Settings", "Xml1 Only Registry Settings", "Xml2 Only Registry Settings"));
            }

            // Count the reports taken on a 64 bit system
            int Is64BitCount = 0;
            // System Information is queued last and also reads each report's 64Bit property;
            // exactly one "yes" leaves the count at 1.
            if ((Ref1BitMask & 1) == 1 && (Ref2BitMask & 1) == 1)
            {
                DataCollectorList.Add(new CompareDataCollectorObject
                ("//DataCollector[contains(@Name,'System Information')]/Data/SystemInformation",
                 "//DataCollector[contains(@Name,'System Information')]/Data/SystemInformation/Property",
                 "Xml Both System Information", "Xml1 Only System Information", "Xml2 Only System Information"));
                if (XMLRef1.SelectSingleNode("//DataCollectors/DataCollector/Data/SystemInformation/Property[@Name='64Bit']").InnerText == "yes")
                    Is64BitCount++;
                if (XMLRef2.SelectSingleNode("//DataCollectors/DataCollector/Data/SystemInformation/Property[@Name='64Bit']").InnerText == "yes")
                    Is64BitCount++;
            }


            // With no shared collector, the method stops before the worker or its handlers are
            // touched, so CompareResult stays unchanged; the message depends on
            // Globals.CompareToDefault.
            if (DataCollectorList.Count == 0)
            {
                if (Globals.CompareToDefault)
                {
                    MessageBox.Show("Compare to IE defaults failed. Report 1 is probably missing registry collector", "Compare failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                else
                {
                    MessageBox.Show("No data collectors found. Double check XML file.", "Compare fault",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                return;
            }

            // A count of 1 means one report is 64-bit and the other is not; 0 or 2 gives no
            // warning, and the warning appears only when Globals.ShowUI is set.
            if (Is64BitCount == 1 && Globals.ShowUI)
            {
                MessageBox.Show("You are trying to compare x86 and a x64 log file. Please expect a lot of differences!", "Compare warning",
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            if (ShowProgressBar)
                MyProgressBar.Visible = true;

            ThreadObject MyThreadObject = new ThreadObject();
            MyThreadObject.Ref1 = XMLRef1;
            MyThreadObject.Ref2 = XMLRef2;
            // Handlers are attached on every Start call. WorkerReportsProgress must be true before
            // the run, because ReportProgress throws InvalidOperationException otherwise.
            CompareThread.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoWork);
            CompareThread.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            if (ShowProgressBar)
                CompareThread.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bw_ProgressChanged);
            CompareThread.WorkerReportsProgress = true;
            CompareThread.RunWorkerAsync(MyThreadObject);
        }

        /// <summary>
        /// Runs on the worker thread in a fixed order: total the items, prune equal entries, build
        /// the output, save, then copy the stylesheet. e.Result is false when the save fails and
        /// true after the stylesheet is copied.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            ThreadObject MyThreadObject = e.Argument as ThreadObject;
            // Only report-1 items are counted, because CompareNodes reports progress once per
            // report-1 item.
            int NodesToCompare = 0;
            foreach (CompareDataCollectorObject DCO in DataCollectorList)
                NodesToCompare = NodesToCompare + MyThreadObject.Ref1.SelectNodes(DCO.Node).Count;
            // With no items the step is infinite, but it is never added, because CompareNodes then
            // iterates nothing.
            if (ShowProgressBar)
                MyStep = 100F / NodesToCompare;
            // Pruning must come first, so that what remains in Ref1 and Ref2 for the output is
            // only the entries that differ.
            foreach (CompareDataCollectorObject DCO in DataCollectorList)
                CompareNodes(MyThreadObject, DCO.MainNode, DCO.Node);

            // The template must contain the IEDigest, MainInfo/System1/Source,
            // MainInfo/System2/Source, DataCollectors and Title nodes selected below.
            string ResourceFile = "iedigest.Resources.difference.xml";
            Stream MyAssemblyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceFile);
            using (MyAssemblyStream)
                XmlCmpOutput.Load(MyAssemblyStream);
            // Add program version
            XmlCmpOutput.SelectSingleNode("//IEDigest").Attributes.Append(XmlCmpOutput.CreateAttribute("Version")).InnerText = Program.AppVersion;

            XmlNode DataCollector, DataCollectorRef1Only, DataCollectorRef2Only, DataCollectors, XMLNode1, XMLNode2, MyNode, SelNode1, SelNode2, CloneNode;
            DataCollectors = XmlCmpOutput.SelectSingleNode("//DataCollectors");
            MyNode = XmlCmpOutput.SelectSingleNode("//MainInfo/System1/Source");
            MyNode.InnerText = Globals.System1XMLSource;
            MyNode = XmlCmpOutput.SelectSingleNode("//MainInfo/System2/Source");
            MyNode.InnerText = Globals.System2XMLSource;
            foreach (CompareDataCollectorObject DCO in DataCollectorList)
            {
                // Reduce the xpaths to their last element, searched anywhere in the document.
                string MainNode = "//" + DCO.MainNode.Substring(DCO.MainNode.LastIndexOf('/') + 1);
                // For example, ".../Data/FileInformation/File" becomes "//File" and the main path
                // becomes "//FileInformation".
                string Node = "//" + DCO.Node.Substring(DCO.Node.LastIndexOf('/') + 1);
                // Three collectors are appended in the order Both, Xml1 Only, Xml2 Only; only the
                // Both one gets the container element (for example FileInformation) under Data at
                // this point.
                DataCollector = XmlCmpOutput.CreateElement("DataCollector");
                DataCollector.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = DCO.DataCollectorObjectXmlBoth;
                DataCollector.AppendChild(XmlCmpOutput.CreateElement("Data")).AppendChild(XmlCmpOutput.CreateElement(MainNode.Replace("//", "")));
                DataCollectors.AppendChild(DataCollector);
                DataCollectors.AppendChild(XmlCreateDataCollector(DCO.DataCollectorObjectXml1Only, MainNode.Replace("//", "")));
                DataCollectors.AppendChild(XmlCreateDataCollector(DCO.DataCollectorObjectXml2Only, MainNode.Replace("//", "")));

                // Deep copies of the pruned containers, owned by the output document, so their
                // items can be moved into its collectors.
                XMLNode1 = XmlCmpOutput.ImportNode(MyThreadObject.Ref1.SelectSingleNode(DCO.MainNode), true);
                XMLNode2 = XmlCmpOutput.ImportNode(MyThreadObject.Ref2.SelectSingleNode(DCO.MainNode), true);

                // The xpath is really broad so it will also match in the wrong subcollectors and we have to be extra careful selecting the right one.
                DataCollector = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DCO.DataCollectorObjectXmlBoth + "']/Data/" + MainNode.Replace("//", ""));
                // The only-collectors receive whole leftover containers after matching, so their
                // Data stays empty until then.
                DataCollectorRef1Only = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DCO.DataCollectorObjectXml1Only + "']/Data");
                DataCollectorRef2Only = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DCO.DataCollectorObjectXml2Only + "']/Data");

                // Pairs each report-1 item with the first report-2 item that has the same Name
                // attribute; items with no partner stay where they are.
                foreach (XmlNode N in XMLNode1.SelectNodes(Node))
                {
                    bool RegKeyRemoved = false;
                    foreach (XmlNode M in XMLNode2.SelectNodes(Node))
                    {
                        if (N.Attributes["Name"].Value == M.Attributes["Name"].Value)
                        {
                            // With SkipKnownDifferences on, a key whose first attribute contains
                            // BaseKey\Key of any exclusion entry is removed from both sides, so it
                            // appears in no collector. Because this is a substring test, the entry
                            // also covers longer key names.
                            if (N.Name == "RegKey" && M.Name == "RegKey" && Globals.AppSettings.Compare.SkipKnownDifferences)
                            {
                                foreach (Globals.RegistryKeyStruct regKey in Globals.RegistryCompareExludeList)
                                {
                                    if (N.Attributes[0].Value.Contains(regKey.BaseKey + "\\" + regKey.Key))
                                    {
                                        RegKeyRemoved = true;
                                        XMLNode1.RemoveChild(N);
                                        XMLNode2.RemoveChild(M);
                                        break;
                                    }
                                }
                            }
                            // A removed pair is neither tagged nor placed; the search moves on to
                            // the next report-1 item.
                            if (RegKeyRemoved)
                                break;
                            // Add attribute used by stylesheets
                            N.Attributes.Append(XmlCmpOutput.CreateAttribute("System")).InnerText = "1both";
                            M.Attributes.Append(XmlCmpOutput.CreateAttribute("System")).InnerText = "2both";

                            if (N.Name == "RegKey")
                            {
                                XmlNode NewNode;
                                // Each child of N that has no child with the same element name and
                                // Name in M gets a placeholder in M, with Type and text "-". The
                                // loop below does the same the other way, so both keys end up with
                                // the same set of names.
                                foreach (XmlNode N2 in N.ChildNodes)
                                {
                                    // check if Reg value exist in both sides. If not create new node with value not found.
                                    if (M.SelectSingleNode(N2.Name + "[@Name=" + XPathLiteral(N2.Attributes[0].InnerText) + "]") == null)
                                    {
                                        NewNode = XmlCmpOutput.CreateElement(N2.Name);
                                        NewNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = N2.Attributes[0].InnerText;
                                        NewNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Type")).InnerText = "-";
                                        NewNode.InnerText = "-";
                                        M.AppendChild(NewNode);
                                    }
                                }
                                foreach (XmlNode M2 in M.ChildNodes)
                                {
                                    // check if Reg value exist in both sides. If not create new node with value not found.
                                    if (N.SelectSingleNode(M2.Name + "[@Name=" + XPathLiteral(M2.Attributes[0].InnerText) + "]") == null)
                                    {
                                        NewNode = XmlCmpOutput.CreateElement(M2.Name);
                                        NewNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = M2.Attributes[0].InnerText;
                                        NewNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Type")).InnerText = "-";
                                        NewNode.InnerText = "-";
                                        N.AppendChild(NewNode);
                                    }
                                }
                                // Sort Nodes
                                ArrayList MyArrayList = new ArrayList();
                                // Sorting by value name and moving each value to the end, in name
                                // order, puts both keys in the same order.
                                foreach (XmlNode NN in N.SelectNodes("RegValue"))
                                    MyArrayList.Add(NN.Attributes["Name"].InnerText);
                                // Zero or one value needs no ordering.
                                if (MyArrayList.Count > 1)
                                {
                                    MyArrayList.Sort();
                                    foreach (string MyString in MyArrayList)
                                    {
                                        SelNode1 = N.SelectSingleNode("RegValue[@Name=" + XPathLiteral(MyString) + "]");
                                        CloneNode = SelNode1.Clone();
                                        N.AppendChild(CloneNode);
                                        N.RemoveChild(SelNode1);

                                        SelNode2 = M.SelectSingleNode("RegValue[@Name=" + XPathLiteral(MyString) + "]");
                                        CloneNode = SelNode2.Clone();
                                        M.AppendChild(CloneNode);
                                        M.RemoveChild(SelNode2);
                                    }
                                }

                            }

                            // AppendChild moves the pair out of the imported containers, so what
                            // stays behind there is exactly the items without a partner; break
                            // keeps only the first partner.
                            DataCollector.AppendChild(N);
                            DataCollector.AppendChild(M);
                            break;
                        }
                    }
                }
                // The nodes left over exist in one report only.
                DataCollectorRef1Only.AppendChild(XMLNode1);
                DataCollectorRef2Only.AppendChild(XMLNode2);
            }

            // Remove known values of no value from difference log
            ArrayList RegVectors = new ArrayList();
            RegVectors.Add("//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\TabbedBrowsing\\NewTabPage']/RegValue[@Name='MFV']");
            RegVectors.Add("//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main\\WindowsSearch']/RegValue[@Name='UpgradeTime']");
            RegVectors.Add("//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections']/RegValue[@Name='SavedLegacySettings']");
            RegVectors.Add("//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main']/RegValue[@Name='Window_Placement']");
            RegVectors.Add("//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\ApprovedExtensionsMigration']/RegValue[@Name='Timestamp']");

            // Each path is removed twice because both copies of the key, from report 1 and report
            // 2, match it; one SelectSingleNode call finds only the first.
            if (Globals.AppSettings.Compare.SkipKnownDifferences)
            {
                // Remove In both side
                foreach (string RegVectorItem in RegVectors)
                {
                    XmlNode FindID, FindParent;
                    FindID = XmlCmpOutput.SelectSingleNode(RegVectorItem);
                    if (FindID != null)
                    {
                        FindParent = FindID.ParentNode;
                        FindID.ParentNode.RemoveChild(FindID);
                        // A key that loses its last value is dropped too, so no empty RegKey is
                        // left in the report.
                        if (FindParent.HasChildNodes == false)
                            FindParent.ParentNode.RemoveChild(FindParent);
                    }
                    FindID = XmlCmpOutput.SelectSingleNode(RegVectorItem);
                    if (FindID != null)
                    {
                        FindParent = FindID.ParentNode;
                        FindID.ParentNode.RemoveChild(FindID);
                        if (FindParent.HasChildNodes == false)
                            FindParent.ParentNode.RemoveChild(FindParent);
                    }
                }

                // Remove in nodes list of no value
                XmlNodeList UpdateTime = XmlCmpOutput.SelectNodes("//RegValue[contains(@Name,'LastUpdateTime')]");
                foreach (XmlNode N in UpdateTime)
                {
                    XmlNode MyParent;
                    MyParent = N.ParentNode;
                    MyParent.RemoveChild(N);
                    if (MyParent.HasChildNodes == false)
                        MyParent.ParentNode.RemoveChild(MyParent);
                }
            }

            // Save the file
            try
            {
                // The file goes to Path + FileName joined as is, so Path must end in a separator.
                // Any exception in setting the title or saving makes the result false and skips
                // the stylesheet copy.
                XmlCmpOutput.SelectSingleNode("//Title").InnerText = "IEDigest V" + Program.AppVersion + " - Compare Report";
                XmlCmpOutput.Save(Path + FileName);
            }
            catch
            {
                e.Result = false;
                return;
            }

            // Copy IEDigestdf.xslt to the same folder
            string AssemblyResource = "iedigest.Resources.iedigestdf.xslt";
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(AssemblyResource);
            FileStream fs = new FileStream(Path + "iedigestdf.xslt", FileMode.Create);
            byte[] buffer = new byte[4096];
            int i;
            try
            {
                while ((i = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, i);
                }
            }
            finally
            {
                fs.Close();
                s.Close();
            }
            e.Result = true;
        }

        /// <summary>
        /// Returns a detached DataCollector with a Name attribute and an empty Data child; the
        /// caller appends it to the document.
        /// </summary>
        private XmlNode XmlCreateDataCollector(string CollectorName, string CollectorFirstNodeName)
        {
            CollectorFirstNodeName = CollectorFirstNodeName.Substring(CollectorFirstNodeName.LastIndexOf('/') + 1);
            XmlNode ReturnDataCollector = XmlCmpOutput.CreateElement("DataCollector");
            ReturnDataCollector.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = CollectorName;
            ReturnDataCollector.AppendChild(XmlCmpOutput.CreateElement("Data"));
            return ReturnDataCollector;
        }

        /// <summary>
        /// Prunes both input documents in place: report-1 and report-2 items with the same first
        /// attribute value lose every child that is equal on both sides, and an item is removed
        /// from its container once it has no children left.
        /// </summary>
        private void CompareNodes(ThreadObject MyThreadObject, string MainNodeName, string NodeName)
        {
            XmlNodeList Node1, Node2;

            // Get main nodes for file information and setup for removal of same nodes
            XmlNode MainNode1 = MyThreadObject.Ref1.SelectSingleNode(MainNodeName);
            XmlNode MainNode2 = MyThreadObject.Ref2.SelectSingleNode(MainNodeName);

            // Select all subnodes in data collection under the main node
            Node1 = MyThreadObject.Ref1.SelectNodes(NodeName);
            foreach (XmlNode N in Node1)
            {
                // Progress accumulates across all collectors; with 400 items in total, each item
                // adds 0.25 and the last brings it to 100.
                if (ShowProgressBar)
                {
                    // Process next node is 100/iteration
                    MyProgress += MyStep;
                    CompareThread.ReportProgress(Convert.ToInt32(MyProgress));
                }
                // Re-selected for each N, because earlier removals change report 2.
                Node2 = MyThreadObject.Ref2.SelectNodes(NodeName);
                foreach (XmlNode M in Node2)
                {
                    // Match the nodes on their first attribute
                    if (N.Attributes[0].Value == M.Attributes[0].Value)
                    {
                        // Individual differencies of subnodes
                        {
                            // If equal there is no subnodes. Check for them separately
                            if (!N.HasChildNodes)
                            {
                                if (M.HasChildNodes)
                                    break;
                                // If M hasn't chidren remove it too
                                if (!N.HasChildNodes)
                                    MainNode1.RemoveChild(N);
                                if (M.HasChildNodes)
                                    break;
                                MainNode2.RemoveChild(M);
                            }
                            else
                            {
                                // Index1 advances only when no pair was removed, because a removal
                                // shifts the next child into the same index. Example: N [x,y] and
                                // M [y]: x finds no partner, so Index1 becomes 1; y matches, and
                                // both are removed.
                                int Index1 = 0;
                                bool ChildRemoved = false;
                                while (Index1 < N.ChildNodes.Count)
                                {
                                    if (!M.HasChildNodes)
                                        break;
                                    for (int Index2 = 0; Index2 < M.ChildNodes.Count; Index2++)
                                    {
                                        bool IsChildEqual = true;
                                        int AttribIndex = 0;
                                        if (!N.HasChildNodes)
                                            break;
                                        // Children are compared attribute by attribute in position
                                        // order, the i-th of N's child against the i-th of M's,
                                        // plus their inner text.
                                        foreach (XmlAttribute Attrib in N.ChildNodes.Item(Index1).Attributes)
                                        {
                                            if (Attrib.Value != M.ChildNodes.Item(Index2).Attributes[AttribIndex++].Value)
                                                IsChildEqual = false;
                                        }
                                        if (N.ChildNodes.Item(Index1).InnerText != M.ChildNodes.Item(Index2).InnerText)
                                            IsChildEqual = false;
                                        if (IsChildEqual)
                                        {
                                            N.RemoveChild(N.ChildNodes.Item(Index1));
                                            ChildRemoved = true;
                                            M.RemoveChild(M.ChildNodes.Item(Index2));
                                            break;
                                        }
                                    }
                                    if (ChildRemoved)
                                        ChildRemoved = false;
                                    else
                                        Index1++;
                                }

                                // An emptied item is removed on its own side only. In the example
                                // above, N keeps x while M is removed, so the key later lands in
                                // Xml1 Only holding just x.
                                if (!N.HasChildNodes)
                                    MainNode1.RemoveChild(N);
                                if (M.HasChildNodes)
                                    break;
                                MainNode2.RemoveChild(M);
                            }
                            // Only the first report-2 item with the same first attribute is
                            // compared.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The text as an XPath string literal; in concat() where it holds both kinds of quote.
        /// </summary>
        private static string XPathLiteral(string Text)
        {
            if (!Text.Contains("'"))
                return "'" + Text + "'";
            if (!Text.Contains("\""))
                return "\"" + Text + "\"";
            return "concat('" + Text.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// BackgroundWorker raises this through the synchronization context of the thread that
        /// called RunWorkerAsync, so with a WinForms caller it runs on the UI thread and can set
        /// the bar.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MyProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Error is checked first, because reading Result of a worker that threw raises an
        /// exception. On success the report is opened with Program.ProcessName, and the path is
        /// quoted so that spaces survive.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that threw has no result and counts as a failed save.
            if (e.Error != null || (bool)e.Result == false)
            {
                CompareResult.XMLSaveError = true;
                return;
            }
            Process MyProcess = new Process();
            MyProcess.StartInfo.FileName = Program.ProcessName;
            MyProcess.StartInfo.UseShellExecute = true;
            MyProcess.StartInfo.Arguments = "\"" + Path + FileName + "\"";
            MyProcess.Start();
        }
    }
}
