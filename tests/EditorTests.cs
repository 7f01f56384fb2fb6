/*
 * Creates the task's editor from the DtsTask attribute's UITypeName, as the designer does, and
 * checks its type and its 16-pixel icon. It then initializes the editor with a TaskHost and drives
 * the editor's modal view through Edit twice. A change confirmed with OK has to reach the task,
 * and a change dismissed with Cancel has to leave the task unchanged.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evdelia.SqlServer.Dts.Tasks.Compression;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;
using Xunit;

namespace Evdelia.SqlServer.Dts.Tasks.Tests
{
    /// <summary>
    /// Opens the task's editor as the designer does. Needs a display (xvfb-run).
    /// </summary>
    public class EditorTests
    {
        [Fact]
        public void Editor_NamedByTheAttribute_WritesGridEditsToTheTaskOnOkOnly()
        {
            var task = new CompressFileTask();
            var taskHost = new TaskHost(task);
            var attribute = (DtsTaskAttribute)Attribute.GetCustomAttribute(typeof(CompressFileTask), typeof(DtsTaskAttribute));
            var ui = (IDtsTaskUI)Activator.CreateInstance(Type.GetType(attribute.UITypeName, true));
            Assert.IsType<CompressFileTaskUI>(ui);
            using (Stream icon = typeof(CompressFileTask).Assembly.GetManifestResourceStream(attribute.IconResource))
            {
                Assert.Equal(16, new Icon(icon).Width);
            }
            ui.Initialize(taskHost, new ServiceContainer());

            // The editor's grid has to show 9 settings over all its categories, and an edit
            // confirmed with OK has to reach the task.
            Assert.Equal(9, Edit(ui, "SourceFile", "/data/a.csv", "OK"));
            Assert.Equal("/data/a.csv", task.SourceFile);

            Edit(ui, "CompressionType", CompressionType.Deflate, "Cancel");
            // After Cancel the task keeps its default compression type, GZip.
            Assert.Equal(CompressionType.GZip, task.CompressionType);
        }

        /// <summary>
        /// Shows the editor's view as a modal dialog, sets one setting through its property grid,
        /// presses the named button, and returns how many settings the grid showed.
        /// </summary>
        private static int Edit(IDtsTaskUI ui, string setting, object value, string button)
        {
            int settings = 0;
            using (var view = (Form)ui.GetView())
            {
                // ShowDialog blocks until the dialog closes, so all the work happens in Shown,
                // which runs on the dialog's own message loop. The button click has to close the
                // dialog, or ShowDialog never returns.
                view.Shown += (sender, e) =>
                {
                    PropertyGrid grid = view.Controls.OfType<PropertyGrid>().Single();
                    GridItem root = grid.SelectedGridItem;
                    // SelectedGridItem can be any item, so the loop climbs to the root. The root's
                    // children are categories, and the settings are one level below them.
                    while (root.Parent != null)
                    {
                        root = root.Parent;
                    }
                    GridItem[] items = root.GridItems.Cast<GridItem>().SelectMany(category => category.GridItems.Cast<GridItem>()).ToArray();
                    settings = items.Length;
                    // The value is set through the grid's property descriptor, as a user edit
                    // would be. The button pressed next decides whether the task receives it.
                    items.Single(item => item.Label == setting).PropertyDescriptor.SetValue(grid.SelectedObject, value);
                    view.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                };
                view.ShowDialog();
            }
            return settings;
        }
    }
}
