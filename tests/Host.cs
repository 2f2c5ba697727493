using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// A browser that writes the arguments of its last start, one a line, to its own path
        /// plus ".args", and stays up through the module collector's wait.
        /// </summary>
        private static readonly string Browser = RecordingBrowser();

        /// <summary>
        /// Runs the program's command line with the recording browser and returns its exit code
        /// and what it printed.
        /// </summary>
        public static int Run(out string Printed, params string[] Arguments)
        {
            StringWriter Output = new StringWriter();
            TextWriter Console = System.Console.Out;
            System.Console.SetOut(Output);
            Program.ProcessName = Browser;
            try
            {
                return Program.Main(Arguments);
            }
            finally
            {
                System.Console.SetOut(Console);
                Program.ProcessName = "iexplore.exe";
                Printed = Output.ToString().Trim();
            }
        }

        /// <summary>
        /// A new folder, with a space in its name.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iedigest " + Guid.NewGuid())).FullName;
        }

        private static string RecordingBrowser()
        {
            string Browser = Path.Combine(NewFolder(), "iexplore.exe");
            File.WriteAllText(Browser, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\nsleep 2\n");
            Process.Start("chmod", "+x \"" + Browser + "\"").WaitForExit();
            return Browser;
        }

        /// <summary>
        /// True where the recording browser was last started, within five seconds, with the file
        /// as its one argument.
        /// </summary>
        public static bool Opened(string FileName)
        {
            return SpinWait.SpinUntil(() => File.Exists(Browser + ".args") && File.ReadAllText(Browser + ".args") == FileName + "\n", 5000);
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
