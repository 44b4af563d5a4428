using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WinFwView;
using Xunit;

namespace Quametix.Tests
{
    [Collection("window and service")]
    public class MainWindow
    {
        // The window as Main opens it: its menus and the navigation tree with the pages.
        [Fact]
        public void OpensWithMenusAndPages()
        {
            string[] menus = null, pages = null;
            System.Exception failure = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                // As in Main, an error on the UI thread is caught and the window stays open (under
                // Mono a child's HandleCreated comes before the form's own handle, so an early
                // BeginInvoke fails there).
                Application.ThreadException += (s, e) => { };
                MainForm form = new MainForm();
                EventHandler look = null;
                look = delegate
                {
                    Application.Idle -= look;
                    MenuStrip menu = form.MainMenuStrip ?? All(form).OfType<MenuStrip>().First();
                    menus = menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                    TreeView tree = All(form).OfType<TreeView>().First();
                    pages = tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    Application.ExitThread();
                };
                Application.Idle += look;
                Application.Run(form);
                }
                catch (System.Exception e) { failure = e; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            Assert.Null(failure);
            Assert.Equal(new[] { "File", "Security", "Rules", "Inbound", "Outbound", "Privacy", "View", "Help" }, menus.Take(8));
            Assert.Contains("Ban List", pages);
            Assert.Contains("Failed Logins", pages);
            Assert.Contains("Log", pages);
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child)) yield return grandchild;
            }
        }
    }
}
