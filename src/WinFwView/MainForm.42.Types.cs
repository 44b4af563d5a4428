using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinFwView {
  public partial class MainForm : Form {
    // The shell's TaskbarList object; used through IShellBridge (ITaskbarList3) for the
    // taskbar button's overlay dot.
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TrayNotifier {
    }
  }
}
