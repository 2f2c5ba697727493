using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Text.RegularExpressions;
using System.Xml.Xsl;
using System.Xml.XPath;


using Microsoft.Win32;

using System.Security.Cryptography;

using System.Resources;

namespace iedigest
{
	public static class DumpAddOns
	{
        private const string XMLKeyFile = "AddOnsKeys.xml";

        private static ArrayList KeyList = new ArrayList();

        /// <summary>
        /// Each &lt;key&gt; element gives a subkey path as its text and the base key as its parent
        /// element's name. The list is cleared first, so repeated calls do not pile up entries.
        /// </summary>
        private static void CreateAddOnsList(string Path)
        {
            Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Path);

            KeyList.Clear();

            XmlDocument xDoc = new XmlDocument();
            using (resourceStream)
                xDoc.Load(resourceStream);

            XmlNodeList AddOnsNode = xDoc.SelectNodes("//key");

            foreach (XmlNode node in AddOnsNode)
            {
                KeyList.Add(new Globals.RegistryKeyStruct(node.ParentNode.Name, node.InnerText));
            }
        }

		/// <summary>
		/// Lists the browser extensions found under the Ext\Stats key, with file, version,
		/// publisher and a vendor flag, then reorders the Add-On elements by Name.
		/// </summary>
		public static void CreateXML(XmlDocument MainXmlDoc)
		{
			bool AddOnCreated = false;

			XmlNode AddOnsNode, AddOnNode, FileInfoNode, FileNode, FileAttributeNode;

			RegistryKey AddOnsKey, tmpKey, ProcessKey = null, DomainKey;

            ArrayList DisplayOrderList = new ArrayList();

            CreateAddOnsList("iedigest.Resources.AddOnsKeys.xml");

			AddOnsNode = MainXmlDoc.SelectSingleNode("//Add-Ons");

            foreach (Globals.RegistryKeyStruct item in KeyList)
            {
                // Only the Ext\Stats entry is processed; other keys from the resource list are
                // read but produce nothing.
                switch (item.Key)
                {
                    case @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats":
                        AddOnsKey = Globals.CreateBaseKey(item.BaseKey, item.Key);

                        if (AddOnsKey != null)
                        {
                            // Each subkey name is used as a CLSID to look up the extension's COM
                            // registration.
                            string[] TmpKeyName = AddOnsKey.GetSubKeyNames();

                            string AddOnFile, AddOnName;

                            for (int i = 0; i < TmpKeyName.Length; i++)
                            {
                                AddOnCreated = false;
                                AddOnFile = TmpKeyName[i];

                                // A TreatAs key redirects to another CLSID; its default value
                                // replaces the one looked up. The 32-bit view under Wow6432Node is
                                // tried only when the native view has no TreatAs key.
                                tmpKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"CLSID\" + AddOnFile + @"\TreatAs");
                                
                                if (tmpKey != null)
                                {
                                    AddOnFile = (tmpKey.GetValue("") ?? AddOnFile).ToString();
                                }
                                else
                                {
                                    tmpKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + AddOnFile + @"\TreatAs");

                                    if (tmpKey != null)
                                    {
                                        AddOnFile = (tmpKey.GetValue("") ?? AddOnFile).ToString();
                                    }
                                }

                                AddOnName = "(value not set)";

                                ProcessKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"CLSID\" + AddOnFile);
                                
                                // The Wow6432Node registration is looked up only on 64-bit
                                // systems; on 32-bit systems only the native view is used.
                                if (Globals.Is64Bit)
                                {
                                    DomainKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + AddOnFile);
                                }
                                else
                                {
                                    DomainKey = null; 
                                }

                                if (ProcessKey != null || DomainKey != null)
                                {
                                    AddOnNode = AddOnsNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("Add-On"));
                                    FileInfoNode = AddOnNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("FileInformation"));

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("AddOnGUID")).InnerText = AddOnFile;

                                    // When only the 32-bit registration exists, it supplies the
                                    // name and server keys.
                                    if (ProcessKey == null)
                                    {
                                        ProcessKey = DomainKey;
                                    }

                                    if (ProcessKey.GetValue("") != null)
                                    {
                                        AddOnName = ProcessKey.GetValue("").ToString();
                                    }
                                    else if (DomainKey != null && DomainKey.GetValue("") != null)
                                    {
                                        AddOnName = DomainKey.GetValue("").ToString();
                                    }

                                    // The file is searched in this order: InProcServer32 default
                                    // value, then LocalServer32 default value, then a managed
                                    // "Assembly" value. Only the first two set AddOnCreated, so
                                    // only they get a version lookup.
                                    RegistryKey ServerKey32 = ProcessKey.OpenSubKey(@"InProcServer32");

                                    string FileName = "(failed)";

                                    if (ServerKey32 != null)
                                    {
                                        if (ServerKey32.GetValue("") != null)
                                        {
                                            FileName = ServerKey32.GetValue("").ToString();
                                            AddOnCreated = true;
                                        }
                                    }

                                    if (FileName == "(failed)")
                                    {
                                        RegistryKey ServerKey64 = ProcessKey.OpenSubKey(@"LocalServer32");

                                        if (ServerKey64 != null)
                                        {
                                            if (ServerKey64.GetValue("") != null)
                                            {
                                                FileName = ServerKey64.GetValue("").ToString();
                                                AddOnCreated = true;
                                            }
                                        }
                                    }

                                    if (FileName == "(failed)" && ServerKey32 != null)
                                    {
                                        if (ServerKey32.GetValue("Assembly") != null)
                                        {
                                            string Assembly = ServerKey32.GetValue("Assembly").ToString();
                                            AddOnName = Assembly.Split(',')[0];
                                            FileName = "(Assembly - skipped)";
                                        }
                                    }

                                    // Quotes and invalid path characters are removed so that
                                    // Path.GetFileName and the version lookups get a usable path.
                                    FileName = FileName.Replace("&quot;", "");

                                    string regexSearch = new string(Path.GetInvalidPathChars());
                                    Regex r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));

                                    FileName = r.Replace(FileName, "");

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = AddOnName;

                                    DisplayOrderList.Add(AddOnName);

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("ModuleName")).InnerText = Path.GetFileName(FileName);

                                    FileNode = FileInfoNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("File"));
                                    FileNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = FileName;

                                    FileAttributeNode = FileNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileName";
                                    FileAttributeNode.InnerText = FileName;

                                    FileAttributeNode = FileNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileVersion";
                                    if (AddOnCreated)
                                    {
                                        // Versions above 5 go through DumpSysInfo.GetFileVersion;
                                        // older ones read FileVersionInfo directly and write
                                        // "failed" if that throws.
                                        if (Globals.OSMajorVersion > 5)
                                        {
                                            FileAttributeNode.InnerText = DumpSysInfo.GetFileVersion(FileName);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                FileAttributeNode.InnerText = FileVersionInfo.GetVersionInfo(FileName).FileVersion;
                                            }
                                            catch
                                            {
                                                FileAttributeNode.InnerText = "failed";
                                            }
                                        }

                                        // Encoded NUL characters become dots, then any characters
                                        // isValidXML rejects are dropped, so the version text can
                                        // be written to XML.
                                        FileAttributeNode.InnerText = FileAttributeNode.InnerText.Replace("&#x0;", ".");

                                        FileAttributeNode.InnerText = new String(Array.FindAll<Char>(FileAttributeNode.InnerText.ToCharArray(), Globals.isValidXML));
                                    }
                                    else
                                    {
                                        FileAttributeNode.InnerText = "failed";
                                    }

                                    FileAttributeNode = FileNode.AppendChild((XmlNode)MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "CompanyName";
                                    try
                                    {
                                        FileAttributeNode.InnerText = FileVersionInfo.GetVersionInfo(FileName).CompanyName;
                                    }
                                    catch
                                    {
                                        FileAttributeNode.InnerText = "failed";
                                    }

                                    // Defaults to true; it becomes false only when
                                    // CheckFor3rdParty accepts the company name, so a failed
                                    // version read leaves it true.
                                    string isMicrosoft = "true";

                                    try
                                    {
                                        if (DumpSysInfo.CheckFor3rdParty(FileVersionInfo.GetVersionInfo(FileName).CompanyName))
                                        {
                                            isMicrosoft = "false";
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("isMicrosoft")).InnerText = isMicrosoft;   
                                }
                            }
                        }

                        break;
                }
            }

           
                // and at last display them ordered
                XmlNode tmpNode1, tmpNode2;

                DisplayOrderList.Sort();

                // Same reordering as for policies: each sorted name moves its first matching
                // Add-On element to the end, so the children end up sorted by Name.
                foreach (string item in DisplayOrderList)
                {
                    tmpNode1 = null;
                    foreach (XmlNode node in AddOnsNode.SelectNodes("Add-On"))
                    {
                        if (node.Attributes["Name"] != null && node.Attributes["Name"].Value == item)
                        {
                            tmpNode1 = node;
                            break;
                        }
                    }
                    tmpNode2 = tmpNode1.Clone();
                    AddOnsNode.AppendChild(tmpNode2);
                    AddOnsNode.RemoveChild(tmpNode1);
                }	
		}
      

        public static void GetAddOnSettings(string Clsid)
        {
        }

    }
}
