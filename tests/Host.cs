using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iedigest.Tests
{
    /// <summary>
    /// Helpers for tests that run on the stand-in host (stubs/run).
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Runs the program's command line and returns its exit code and what it printed.
        /// </summary>
        public static int Run(out string Printed, params string[] Arguments)
        {
            StringWriter Output = new StringWriter();
            TextWriter Console = System.Console.Out;
            System.Console.SetOut(Output);
            try
            {
                return Program.Main(Arguments);
            }
            finally
            {
                System.Console.SetOut(Console);
                Printed = Output.ToString().Trim();
            }
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static XmlDocument Load(string FileName)
        {
            XmlDocument Document = new XmlDocument();
            Document.Load(FileName);
            return Document;
        }

        public static string[] Attributes(XmlNode Node, string XPath, string Attribute)
        {
            return Node.SelectNodes(XPath).Cast<XmlNode>().Select(Item => Item.Attributes[Attribute].Value).ToArray();
        }
    }
}
