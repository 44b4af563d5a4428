using System;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class AllowListController
        {
            // The list tests, created once and kept for every later button update.
            private static Func<ListViewItem, bool> IsCheckItem2, IsSelectable, IsBlockable2, IsRemovable;
            private static Func<ListViewItem, string[]> ToFields;
        }
    }
}
