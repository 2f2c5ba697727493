/*
 * Dumps registry subtrees into the report as a flat list: DumpKey recurses depth first, but every
 * key, at any depth, becomes a RegKey directly under the single RegDump element, parents before
 * children. A RegDump element must already exist in the document; CreateReport makes it before
 * calling CreateXML.
 */
using System;
using System.Xml;
using Microsoft.Win32;

namespace iedigest
{
    public static class DumpRegistry
    {
        /// <summary>
        /// Writes one RegKey element under //RegDump for each key under the keys of
        /// Globals.RegistryKeyIncludeList, depth first, leaving out the keys of
        /// Globals.RegistryKeyExcludeList with all below them.
        /// </summary>
        public static void CreateXML(XmlDocument MainXmlDoc)
        {
            XmlNode RegDumpNode = MainXmlDoc.SelectSingleNode("//RegDump");

            foreach (Globals.RegistryKeyStruct item in Globals.RegistryKeyIncludeList)
            {
                // An entry whose hive is not one of the three handled names, or whose key is
                // missing, gives null and is skipped without output.
                RegistryKey IncludeKey = Globals.CreateBaseKey(item.BaseKey, item.Key);
                if (IncludeKey != null)
                {
                    DumpKey(MainXmlDoc, RegDumpNode, IncludeKey, item.BaseKey + "\\" + item.Key);
                }
            }
        }

        /// <summary>
        /// Writes the key's values: Type is the RegistryValueKind name, the default value is named
        /// (Default), binary values are hex bytes and multi-strings are joined with ';'.
        /// </summary>
        private static void DumpKey(XmlDocument MainXmlDoc, XmlNode RegDumpNode, RegistryKey Key, string KeyName)
        {
            // Whole-path, case-insensitive match; returning here also skips the recursion, so
            // excluding HKEY_CURRENT_USER\A\B drops HKEY_CURRENT_USER\A\B\C as well.
            foreach (Globals.RegistryKeyStruct item in Globals.RegistryKeyExcludeList)
            {
                if (string.Equals(KeyName, item.BaseKey + "\\" + item.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            XmlNode RegKeyNode = RegDumpNode.AppendChild(MainXmlDoc.CreateElement("RegKey"));
            RegKeyNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = KeyName;

            foreach (string ValueName in Key.GetValueNames())
            {
                RegistryValueKind Kind = Key.GetValueKind(ValueName);
                // Keeps %VAR% references in expandable strings as stored instead of expanding
                // them.
                object Value = Key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string Text;
                switch (Kind)
                {
                    case RegistryValueKind.Binary:
                        // Bytes as hyphenated hex, e.g. { 1, 171 } becomes "01-AB".
                        Text = BitConverter.ToString((byte[])Value);
                        break;
                    case RegistryValueKind.MultiString:
                        // e.g. { "a", "b" } becomes "a;b".
                        Text = string.Join(";", (string[])Value);
                        break;
                    default:
                        // DWord and QWord come out as decimal text; a null value as an empty
                        // string.
                        Text = Convert.ToString(Value);
                        break;
                }

                XmlNode RegValueNode = RegKeyNode.AppendChild(MainXmlDoc.CreateElement("RegValue"));
                RegValueNode.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = ValueName == "" ? "(Default)" : ValueName;
                RegValueNode.Attributes.Append(MainXmlDoc.CreateAttribute("Type")).InnerText = Kind.ToString();
                // Drops characters XML cannot hold, such as a NUL inside a string value, which
                // would otherwise keep the document from being written.
                RegValueNode.InnerText = new String(Array.FindAll(Text.ToCharArray(), Globals.isValidXML));
            }

            foreach (string SubKeyName in Key.GetSubKeyNames())
            {
                // Child paths are built from the parent's full path so the exclude check sees the
                // same form as the list entries.
                DumpKey(MainXmlDoc, RegDumpNode, Key.OpenSubKey(SubKeyName), KeyName + "\\" + SubKeyName);
            }
        }
    }
}
