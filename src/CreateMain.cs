/*
 * Holds the settings that report classes share; Compare inherits it and places its output at Path
 * + FileName. It also loads the global registry include and exclude lists from an embedded
 * configuration document.
 */
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Zip;
using System.Management;

namespace iedigest
{
    public class CreateMain
    {
        public XmlDocument XmlDoc
        {
            get;
            set;
        }
        public string ConfigurationFile
        {
            get;
            set;
        }
        public string FileName
        {
            get;
            set;
        }
        /// <summary>
        /// Compare appends FileName to this directly, so it must end in a directory separator.
        /// </summary>
        public string Path
        {
            get;
            set;
        }
        public ArrayList Include
        {
            get;
            set;
        }
        public ArrayList Exclude
        {
            get;
            set;
        }
        public string StartURL
        {
            get;
            set;
        }
        public int IEWait
        {
            get;
            set;
        }
        public int DataCollectorMatrix
        {
            get;
            set;
        }

        public struct FileInformation
        {
            public string ProcessID;
            public string FileName;
            public string FileVersion;
            public string FileLength;
            public string FileDescription;
            public string ProductVersion;
            public string ProductName;

            public FileInformation(string ProcessID, string FileName, string FileVersion, string FileLength, string FileDescription, string ProductVersion, string ProductName)
            {
                this.ProcessID = ProcessID;
                this.FileName = FileName;
                this.FileVersion = FileVersion;
                this.FileLength = FileLength;
                this.FileDescription = FileDescription;
                this.ProductVersion = ProductVersion;
                this.ProductName = ProductName;
            }
        }

        /// <summary>
        /// The resource name comes from the parameter, not from the ConfigurationFile property, and
        /// is read from this assembly's embedded resources.
        /// </summary>
        public void CreateIncExRegKeyList(string ConfigurationFile)
        {
            Stream MyAssemblyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ConfigurationFile);
            
            // Both lists are cleared first, so repeated calls replace the lists instead of adding
            // duplicates.
            Globals.RegistryKeyIncludeList.Clear();
            Globals.RegistryKeyExcludeList.Clear();
            
            XmlDocument MyXMLInputDoc = new XmlDocument();
            using (MyAssemblyStream)
                MyXMLInputDoc.Load(MyAssemblyStream);
            // Each key element is stored with its parent's name and its own text, and its
            // grandparent picks the list: <include><A><key>B</key></A></include> adds (A, B) to
            // the include list. Keys under any other grandparent are ignored.
            XmlNodeList AllNodes = MyXMLInputDoc.SelectNodes("//key");
            foreach (XmlNode MyNode in AllNodes)
            {
                Globals.RegistryKeyStruct RegKey = new Globals.RegistryKeyStruct(MyNode.ParentNode.Name, MyNode.InnerText);
                switch (MyNode.ParentNode.ParentNode.Name)
                {
                    case "include":
                        Globals.RegistryKeyIncludeList.Add(RegKey);
                        break;
                    case "exclude":
                        Globals.RegistryKeyExcludeList.Add(RegKey);
                        break;
                }
            }
            return;
        }

    }
}
