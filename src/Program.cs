using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace iedigest
{
    /// <summary>
    /// The start: the main window without arguments, else one job from the command line.
    /// </summary>
    public static class Program
    {
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string ProcessName = "iexplore.exe";
        public static int IEVersion;
        public static string ProcessID;

        /// <summary>
        /// iedigest.exe [/report [folder] | /compare report1.xml report2.xml [folder]]. A job
        /// prints the path it wrote; /compare returns 1 where no difference report was written.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.Run(new MainForm());
                return 0;
            }

            Globals.ShowUI = false;
            if (args[0] == "/report")
            {
                CreateReport Report = new CreateReport();
                Report.Path = Folder(args.Length > 1 ? args[1] : null);
                Report.DataCollectorMatrix = 63;
                Report.Start();
                Console.WriteLine(Report.Path + Report.FileName);
                return 0;
            }
            if (args[0] == "/compare" && args.Length > 2)
            {
                // The worker's completion is posted to this thread, so it has run once the worker
                // is no longer busy.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                BackgroundWorker Worker = new BackgroundWorker();
                Compare CompareTool = new Compare(Worker);
                CompareTool.IsCmdProcess = true;
                StartCompare(CompareTool, args[1], args[2], args.Length > 3 ? args[3] : null);
                while (Worker.IsBusy)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                if (CompareTool.CompareResult.XMLSaveError || !System.IO.File.Exists(CompareTool.Path + CompareTool.FileName))
                {
                    return 1;
                }
                Console.WriteLine(CompareTool.Path + CompareTool.FileName);
                return 0;
            }
            Console.WriteLine("Usage: iedigest.exe [/report [folder] | /compare report1.xml report2.xml [folder]]");
            return 1;
        }

        /// <summary>
        /// The output folder, the desktop where none is given, always ending with a separator.
        /// </summary>
        public static string Folder(string Folder)
        {
            if (Folder == null)
            {
                Folder = new DumpSysInfo().DesktopPath;
            }
            if (!Folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                Folder += System.IO.Path.DirectorySeparatorChar;
            }
            return Folder;
        }

        /// <summary>
        /// Loads the two reports and starts comparing them into Compare_(date).xml in the folder.
        /// </summary>
        public static void StartCompare(Compare CompareTool, string File1, string File2, string Folder)
        {
            XmlDocument XMLRef1 = new XmlDocument();
            XmlDocument XMLRef2 = new XmlDocument();
            XMLRef1.Load(File1);
            XMLRef2.Load(File2);
            Globals.System1XMLSource = File1;
            Globals.System2XMLSource = File2;
            CompareTool.Path = Program.Folder(Folder);
            CompareTool.FileName = "Compare_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
            CompareTool.Start(XMLRef1, XMLRef2);
        }
    }
}
