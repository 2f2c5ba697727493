/*
 * Reads a list of registry keys from an embedded XML resource and, for the add-on statistics key
 * among them, treats each subkey as a class ID. For each class ID it resolves the registered
 * server file and appends one Add-On element to the Add-Ons node of the caller's document, with
 * name, GUID, module, file version, company and an isMicrosoft flag. CreateXML first calls
 * CreateAddOnsList, which refills the shared static KeyList, and then iterates that list. It
 * finally reorders the Add-On elements alphabetically by name. The caller's document must already
 * contain an Add-Ons element.
 */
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
        /// <summary>
        /// Combined with the "iedigest.Resources." prefix in CreateXML to form the manifest
        /// resource name.
        /// </summary>
        private const string XMLKeyFile = "AddOnsKeys.xml";

        /// <summary>
        /// Holds RegistryKeyStruct items built from the resource; it is static and rebuilt by every
        /// CreateAddOnsList call.
        /// </summary>
        private static ArrayList KeyList = new ArrayList();

        /// <summary>
        /// Builds one entry per key element: the parent element's name becomes the base key and the
        /// element text becomes the key path.
        /// </summary>
        private static void CreateAddOnsList(string Path)
        {
            Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Path);

            // Cleared before loading so repeated CreateXML calls do not accumulate duplicate
            // entries.
            KeyList.Clear();

            XmlDocument xDoc = new XmlDocument();
            using (resourceStream)
                xDoc.Load(resourceStream);

            // "//key" matches key elements at any depth, but only each one's immediate parent name
            // is used.
            XmlNodeList AddOnsNode = xDoc.SelectNodes("//key");

            foreach (XmlNode node in AddOnsNode)
            {
                KeyList.Add(new Globals.RegistryKeyStruct(node.ParentNode.Name, node.InnerText));
            }
        }

		public static void CreateXML(XmlDocument MainXmlDoc)
		{
			// Reset for every subkey at the top of the loop; set only when an InProcServer32 or
			// LocalServer32 default value supplies the file path.
			bool ServerFileFound = false;

			XmlNode AddOnsNode, AddOnNode, FileInfoNode, FileNode, FileAttributeNode;

			RegistryKey AddOnsKey, tmpKey, ClsidKey = null, Wow6432ClsidKey;

            // Gets one name per created Add-On element, so every name later sorted has at least
            // one matching element.
            ArrayList DisplayOrderList = new ArrayList();

            CreateAddOnsList("iedigest.Resources." + XMLKeyFile);

			// If the document has no Add-Ons element this is null, and the first AppendChild on it
			// throws NullReferenceException.
			AddOnsNode = MainXmlDoc.SelectSingleNode("//Add-Ons");

            foreach (Globals.RegistryKeyStruct item in KeyList)
            {
                // The comparison is exact and case-sensitive; resource entries with any other key
                // path fall through and are ignored.
                switch (item.Key)
                {
                    case @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats":
                        // A null result is treated as an absent key and the entry produces
                        // nothing.
                        AddOnsKey = Globals.CreateBaseKey(item.BaseKey, item.Key);

                        if (AddOnsKey != null)
                        {
                            string[] TmpKeyName = AddOnsKey.GetSubKeyNames();

                            string AddOnGuid, AddOnName;

                            for (int i = 0; i < TmpKeyName.Length; i++)
                            {
                                ServerFileFound = false;
                                AddOnGuid = TmpKeyName[i];

                                // A TreatAs redirect replaces the GUID with its default value; the
                                // Wow6432Node view is checked only when the native view has no
                                // TreatAs key, and a TreatAs key without a default value keeps the
                                // original GUID.
                                tmpKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"CLSID\" + AddOnGuid + @"\TreatAs");
                                
                                if (tmpKey != null)
                                {
                                    AddOnGuid = (tmpKey.GetValue("") ?? AddOnGuid).ToString();
                                }
                                else
                                {
                                    tmpKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + AddOnGuid + @"\TreatAs");

                                    if (tmpKey != null)
                                    {
                                        AddOnGuid = (tmpKey.GetValue("") ?? AddOnGuid).ToString();
                                    }
                                }

                                // Kept when neither CLSID view has a default value and no managed
                                // Assembly value is found.
                                AddOnName = "(value not set)";

                                ClsidKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"CLSID\" + AddOnGuid);
                                
                                // The 32-bit registry view is consulted only on 64-bit systems.
                                if (Globals.Is64Bit)
                                {
                                    Wow6432ClsidKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + AddOnGuid);
                                }
                                else
                                {
                                    Wow6432ClsidKey = null; 
                                }

                                // Class IDs registered in neither view get no element and no entry
                                // in DisplayOrderList.
                                if (ClsidKey != null || Wow6432ClsidKey != null)
                                {
                                    AddOnNode = AddOnsNode.AppendChild(MainXmlDoc.CreateElement("Add-On"));
                                    FileInfoNode = AddOnNode.AppendChild(MainXmlDoc.CreateElement("FileInformation"));

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("AddOnGUID")).InnerText = AddOnGuid;

                                    // Falls back to the 32-bit key so the server lookups below
                                    // read from whichever view exists.
                                    if (ClsidKey == null)
                                    {
                                        ClsidKey = Wow6432ClsidKey;
                                    }

                                    if (ClsidKey.GetValue("") != null)
                                    {
                                        AddOnName = ClsidKey.GetValue("").ToString();
                                    }
                                    else if (Wow6432ClsidKey != null && Wow6432ClsidKey.GetValue("") != null)
                                    {
                                        AddOnName = Wow6432ClsidKey.GetValue("").ToString();
                                    }

                                    // The file is searched in this order: InProcServer32 default
                                    // value, then LocalServer32 default value, then a managed
                                    // "Assembly" value. Only the first two set ServerFileFound, so
                                    // only they get a version lookup.
                                    RegistryKey InProcServerKey = ClsidKey.OpenSubKey(@"InProcServer32");

                                    // Sentinel compared by string equality below; it survives to
                                    // the output when no server path or Assembly value is found.
                                    string FileName = "(failed)";

                                    if (InProcServerKey != null)
                                    {
                                        if (InProcServerKey.GetValue("") != null)
                                        {
                                            FileName = InProcServerKey.GetValue("").ToString();
                                            ServerFileFound = true;
                                        }
                                    }

                                    if (FileName == "(failed)")
                                    {
                                        RegistryKey LocalServerKey = ClsidKey.OpenSubKey(@"LocalServer32");

                                        if (LocalServerKey != null)
                                        {
                                            if (LocalServerKey.GetValue("") != null)
                                            {
                                                FileName = LocalServerKey.GetValue("").ToString();
                                                ServerFileFound = true;
                                            }
                                        }
                                    }

                                    if (FileName == "(failed)" && InProcServerKey != null)
                                    {
                                        if (InProcServerKey.GetValue("Assembly") != null)
                                        {
                                            AddOnName = InProcServerKey.GetValue("Assembly").ToString().Split(',')[0];
                                            FileName = "(Assembly - skipped)";
                                        }
                                    }

                                    // Removes literal "&quot;" sequences from the registry path.
                                    FileName = FileName.Replace("&quot;", "");

                                    // Every character that Path.GetInvalidPathChars reports is
                                    // stripped, so later Path and FileVersionInfo calls receive
                                    // none of them.
                                    string regexSearch = new string(Path.GetInvalidPathChars());
                                    Regex r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));

                                    FileName = r.Replace(FileName, "");

                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = AddOnName;

                                    DisplayOrderList.Add(AddOnName);

                                    // Only the file part is kept, so "C:\dir\x.dll" becomes
                                    // "x.dll"; the sentinels have no directory and pass through
                                    // unchanged.
                                    AddOnNode.Attributes.Append(MainXmlDoc.CreateAttribute("ModuleName")).InnerText = Path.GetFileName(FileName);

                                    FileNode = FileInfoNode.AppendChild(MainXmlDoc.CreateElement("File"));
                                    FileNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = FileName;

                                    FileAttributeNode = FileNode.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileName";
                                    FileAttributeNode.InnerText = FileName;

                                    FileAttributeNode = FileNode.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileVersion";
                                    // Versions are read only for paths from InProcServer32 or
                                    // LocalServer32; the Assembly and failed cases record
                                    // "failed".
                                    if (ServerFileFound)
                                    {
                                        // On major version above 5 the lookup is delegated to
                                        // DumpSysInfo.GetFileVersion; otherwise FileVersionInfo is
                                        // used and any exception is recorded as "failed".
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

                                        // Turns literal "&#x0;" sequences into dots, then drops
                                        // every character that Globals.isValidXML rejects.
                                        FileAttributeNode.InnerText = FileAttributeNode.InnerText.Replace("&#x0;", ".");

                                        FileAttributeNode.InnerText = new String(Array.FindAll<Char>(FileAttributeNode.InnerText.ToCharArray(), Globals.isValidXML));
                                    }
                                    else
                                    {
                                        FileAttributeNode.InnerText = "failed";
                                    }

                                    FileAttributeNode = FileNode.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                    FileAttributeNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "CompanyName";
                                    // Runs regardless of ServerFileFound; for sentinel names or
                                    // missing files GetVersionInfo throws and "failed" is
                                    // recorded.
                                    try
                                    {
                                        FileAttributeNode.InnerText = FileVersionInfo.GetVersionInfo(FileName).CompanyName;
                                    }
                                    catch
                                    {
                                        FileAttributeNode.InnerText = "failed";
                                    }

                                    // Defaults to "true" and becomes "false" only when
                                    // CheckFor3rdParty returns true; an exception while reading
                                    // the file keeps "true".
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

                // Sorted with the default comparer, giving the order in which elements are moved
                // to the end.
                DisplayOrderList.Sort();

                // Each name moves the first matching Add-On element to the end, so after all
                // passes the elements stand in sorted order: names B, A sort to A, B; moving A
                // gives B, A, then moving B gives A, B.
                foreach (string item in DisplayOrderList)
                {
                    tmpNode1 = null;
                    foreach (XmlNode node in AddOnsNode.SelectNodes("Add-On"))
                    {
                        // Duplicate names still work: once the first duplicate has moved to the
                        // end, the next search finds the one still earlier in document order.
                        // Add-On elements that existed before this call have no list entry and
                        // stay in front.
                        if (node.Attributes["Name"] != null && node.Attributes["Name"].Value == item)
                        {
                            tmpNode1 = node;
                            break;
                        }
                    }
                    // Cloning, appending the clone and removing the original moves the element to
                    // the end; tmpNode1 is never null here because every listed name came from an
                    // appended element.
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
