/*
 * Builds the main window in code and turns its controls into settings for the report and compare
 * jobs. All controls sit in one top-down FlowLayoutPanel at a fixed width. Both buttons first copy
 * the browser name, the hide option and the skip option into static fields of Program and Globals,
 * which the jobs read; the report then runs on the UI thread, while the compare hands two chosen
 * files to Compare on a BackgroundWorker together with the progress bar.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace iedigest
{
    /// <summary>
    /// The main window: the report's settings, "Create report", "Compare reports..." and the
    /// compare's progress bar.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Items are added in DataCollectorNames order, so an item's index is its bit in
        /// DataCollectorMatrix.
        /// </summary>
        private CheckedListBox DataCollectors = new CheckedListBox();
        private TextBox StartURL = new TextBox();
        private NumericUpDown IEWait = new NumericUpDown();
        private TextBox Browser = new TextBox();
        private CheckBox HideBrowser = new CheckBox();
        private CheckBox SkipKnownDifferences = new CheckBox();
        private ProgressBar CompareProgress = new ProgressBar();

        public MainForm()
        {
            Text = "IEDigest " + Program.AppVersion;
            ClientSize = new System.Drawing.Size(320, 440);

            foreach (string Name in CreateReport.DataCollectorNames)
            {
                // Every collector starts checked.
                DataCollectors.Items.Add(Name, true);
            }
            DataCollectors.CheckOnClick = true;
            DataCollectors.Height = 110;
            StartURL.Text = "about:blank";
            // The browser wait is limited to 1 to 10 seconds, 5 by default, and is passed on as
            // IEWait.
            IEWait.Minimum = 1;
            IEWait.Maximum = 10;
            IEWait.Value = 5;
            Browser.Text = Program.ProcessName;
            HideBrowser.Text = "Minimize browser while collecting modules";
            SkipKnownDifferences.Text = "Skip known differences";
            SkipKnownDifferences.Checked = true;
            Button CreateButton = new Button();
            CreateButton.Text = "Create report";
            CreateButton.Click += new EventHandler(CreateButton_Click);
            Button CompareButton = new Button();
            CompareButton.Text = "Compare reports...";
            CompareButton.Click += new EventHandler(CompareButton_Click);
            // Starts hidden; the control is handed to Compare in CompareButton_Click.
            CompareProgress.Visible = false;

            FlowLayoutPanel Panel = new FlowLayoutPanel();
            Panel.Dock = DockStyle.Fill;
            Panel.FlowDirection = FlowDirection.TopDown;
            Panel.Controls.AddRange(new Control[] { new Label { Text = "Data collectors" }, DataCollectors, new Label { Text = "Start URL" }, StartURL, new Label { Text = "Wait for the browser (seconds)" }, IEWait, new Label { Text = "Browser" }, Browser, HideBrowser, SkipKnownDifferences, CreateButton, CompareButton, CompareProgress });
            foreach (Control Item in Panel.Controls)
            {
                // 290 fits inside the 320-pixel client width.
                Item.Width = 290;
            }
            Controls.Add(Panel);
        }

        private void ApplySettings()
        {
            // The Browser box decides which program CreateReport.Start opens the saved report
            // with.
            Program.ProcessName = Browser.Text;
            Globals.IEHideDuringModuleCollection = HideBrowser.Checked;
            Globals.AppSettings.Compare.SkipKnownDifferences = SkipKnownDifferences.Checked;
        }

        private void CreateButton_Click(object sender, EventArgs e)
        {
            ApplySettings();
            CreateReport Report = new CreateReport();
            Report.Path = Program.Folder(null);
            Report.StartURL = StartURL.Text;
            Report.IEWait = (int)IEWait.Value;
            foreach (int Index in DataCollectors.CheckedIndices)
            {
                // Checking the first and fourth items gives 1 | 8 = 9.
                Report.DataCollectorMatrix |= 1 << Index;
            }
            // Runs synchronously, so the window does not respond until the report is saved and
            // opened.
            Report.Start();
        }

        private void CompareButton_Click(object sender, EventArgs e)
        {
            ApplySettings();
            OpenFileDialog Dialog = new OpenFileDialog();
            Dialog.Title = "Choose two reports";
            Dialog.Filter = "XML files (*.xml)|*.xml";
            Dialog.Multiselect = true;
            // Selecting one file or more than two just returns, with no message.
            if (Dialog.ShowDialog(this) != DialogResult.OK || Dialog.FileNames.Length != 2)
            {
                return;
            }
            BackgroundWorker Worker = new BackgroundWorker();
            Compare CompareTool = new Compare(CompareProgress, Worker);
            // Both files are loaded here on the UI thread before the worker starts, so malformed
            // XML throws an XmlException out of this click handler.
            Program.StartCompare(CompareTool, Dialog.FileNames[0], Dialog.FileNames[1], null);
            // Runs after Compare's own completion handler, which sets XMLSaveError.
            Worker.RunWorkerCompleted += delegate
            {
                if (CompareTool.CompareResult.XMLSaveError)
                {
                    MessageBox.Show("The difference report could not be saved to " + CompareTool.Path + CompareTool.FileName, "Compare failed", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            };
        }
    }
}
