using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.AccessControl;

namespace App
{
    // The app's status colours in one place; every name says what the
    // colour means, not where it was first used.
    static class Palette
    {
        public static readonly Color GoodColor = Color.FromArgb(0, 120, 0);
        public static readonly Color BadColor = Color.FromArgb(170, 0, 0);
        public static readonly Color WarnColor = Color.FromArgb(120, 70, 0);
        public static readonly Color NeutralColor = Color.Gray;
    }
}
