using System;
using System.IO;
using System.Reflection;
using System.Xml;

using System.Xml.XPath;
using System.Collections;
using System.Security.Cryptography;

using System.Xml.Xsl;
using Microsoft.Win32;


namespace iedigest
{
	public static class DumpPolicies
	{		
		/// <summary>
		/// Only these three hive names are recognised; a key path naming none of them leaves the
		/// hive unmatched and that key is skipped.
		/// </summary>
		private const string HKCU = "HKEY_CURRENT_USER";
		private const string HKLM = "HKEY_LOCAL_MACHINE";
		private const string HKCR = "HKEY_CLASSES_ROOT";		
		
        /// <summary>
        /// Reads the policy template embedded in the assembly and adds one Policy element under
        /// //Policies for each listed value present in the registry, then reorders those elements
        /// by DisplayName.
        /// </summary>
        public static void CreateXML(XmlDocument MainXmlDoc)
		{
			XmlNodeList l_xmlSettings, l_xmlChilds;

			XmlNode l_xmlPolicy, l_xmlPolicyAttribute, l_xmlPolicies;

            ArrayList DisplayOrderList = new ArrayList();
            bool isIe = false;


			string l_hive = "", l_key, l_value, l_valueName, l_name, l_sdesc;

            const string resourceName = "iedigest.Resources.gpreportTemplate.xml";

            Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

			XmlDocument l_xmlTemplate = new XmlDocument();
            using (resourceStream)
                l_xmlTemplate.Load(resourceStream);

			l_xmlPolicies = MainXmlDoc.SelectSingleNode("//Policies");

			l_xmlSettings = l_xmlTemplate.SelectNodes("//Regkey");
			foreach(XmlNode l_xmlSetting in l_xmlSettings)
			{
				// if its a regkey that contains values
				if(l_xmlSetting.HasChildNodes)
				{
					// get the original name of the RegKey
					l_key = l_xmlSetting.Attributes[0].Value;

					// The checks run in this order, so a path containing several hive names takes
					// the last match: HKCU over HKCR over HKLM. l_hive stays empty when none matches.
					l_hive = "";
					if(l_key.Contains(HKLM))
					{
						l_hive = HKLM;
					}
					if(l_key.Contains(HKCR))
					{
						l_hive = HKCR;
					}
					if(l_key.Contains(HKCU))
					{
						l_hive = HKCU;
					}

					// strip the registry path to the relative part
					l_key = l_key.Remove(0, l_key.IndexOf("\\") + 1);
					
					// IE or other policies
					isIe = (l_key.Contains("Internet Explorer") || l_key.Contains("Internet Settings"));

					RegistryKey l_regkey;

					switch(l_hive)
					{
						case HKCR:
							// try to get the registry key
							l_regkey = Registry.ClassesRoot.OpenSubKey(l_key);
							break;
						case HKLM:
							// try to get the registry key
                            try
                            {
                                // OpenSubKey can throw when access is denied; the catch turns that
                                // into null, so the key is skipped rather than ending the report.
                                l_regkey = Registry.LocalMachine.OpenSubKey(l_key);
                            }
                            catch
                            {
                                l_regkey = null;
                                break;
                            }
   							break;
						case HKCU:
							// try to get the registry key
							l_regkey = Registry.CurrentUser.OpenSubKey(l_key);
							break;
						default:
							l_regkey = null;
							break;
					}

					if(l_regkey != null)
					{
						// process child nodes that contain values
						l_xmlChilds = l_xmlSetting.ChildNodes;
						foreach(XmlNode l_xmlChild in l_xmlChilds)
						{
							// Template children carry, by position, the value name, the policy
							// name and the description. A policy name of "0" is never reported.
							l_name = l_xmlChild.Attributes[1].Value;

							if(l_name != "0" && l_regkey.GetValue(l_xmlChild.Attributes[0].Value) != null)
							{
								// get the registry key which should be set 
								l_value = l_regkey.GetValue(l_xmlChild.Attributes[0].Value).ToString();
								l_valueName = l_xmlChild.Attributes[0].Value;
								l_sdesc = l_xmlChild.Attributes[2].Value;

								// write data to XML file
								l_xmlPolicy = l_xmlPolicies.AppendChild(MainXmlDoc.CreateElement("Policy"));
								l_xmlPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText=l_name;
								l_xmlPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("DisplayName")).InnerText=l_sdesc;
								l_xmlPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("RegistryKey")).InnerText=l_hive + "\\" + l_key;
								l_xmlPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("RegValueName")).InnerText=l_valueName;
								l_xmlPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("isIE")).InnerText=isIe.ToString();	
	
								l_xmlPolicyAttribute = l_xmlPolicy.AppendChild(MainXmlDoc.CreateElement("PolicyAttribute"));
								l_xmlPolicyAttribute.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText="RegValue";
								l_xmlPolicyAttribute.InnerText=l_value;

                                DisplayOrderList.Add(l_sdesc);
							}
						}
						l_regkey.Close();
					}
				}
			}

            // and at last display them ordered
            XmlNode tmpNode1, tmpNode2;

            DisplayOrderList.Sort();

            // Each pass moves the first Policy with the next sorted name to the end, so the
            // elements end up in sorted order. With duplicate names, the copy not yet moved is
            // found first, so every entry is still moved once.
            foreach (string item in DisplayOrderList)
            {
                tmpNode1 = null;
                foreach (XmlNode node in l_xmlPolicies.SelectNodes("Policy"))
                {
                    if (node.Attributes["DisplayName"] != null && node.Attributes["DisplayName"].Value == item)
                    {
                        tmpNode1 = node;
                        break;
                    }
                }
                // Every name in the list has a matching element, because a name is added only
                // after its Policy element is appended.
                tmpNode2 = tmpNode1.Clone();
                l_xmlPolicies.AppendChild(tmpNode2);
                l_xmlPolicies.RemoveChild(tmpNode1);
            }	
		}

		
	}
}
