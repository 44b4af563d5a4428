using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class ShowWindowRunner
        {
            // The status bar's counts are brought up to date on the UI thread.
            private void RefreshStatusText()
            {
                Owner.UpdateStatusLabels();
            }
        }
    }
}
