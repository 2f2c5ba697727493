/*
 * Drives the main window as a user would: checks only the second and sixth entries of the
 * collector list, clicks Create report, then reads the one new XML file on the desktop and
 * requires its Tools list to be exactly Warnings then Policies.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace iedigest.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void CreateReportButtonWritesTheCheckedCollectorsToTheDesktop()
        {
            string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Existing desktop reports are recorded first so the new report can be picked out
            // afterwards; Single fails if no file or more than one file appears.
            string[] Before = Directory.GetFiles(Desktop, "*.xml");
            using (MainForm Window = new MainForm())
            {
                Window.Show();
                // The list and button are looked up inside the window's first child control, not
                // on the form itself.
                Control[] Controls = Window.Controls[0].Controls.Cast<Control>().ToArray();
                CheckedListBox DataCollectors = Controls.OfType<CheckedListBox>().Single();
                for (int i = 0; i < DataCollectors.Items.Count; i++)
                {
                    DataCollectors.SetItemChecked(i, i == 1 || i == 5);
                }
                Controls.OfType<Button>().Single(Item => Item.Text == "Create report").PerformClick();
            }

            string Report = Directory.GetFiles(Desktop, "*.xml").Except(Before).Single();
            Assert.Equal(new[] { "Warnings", "Policies" }, Host.Load(Report).SelectNodes("//Tools/Tool").Cast<XmlNode>().Select(Item => Item.InnerText));
        }
    }
}
