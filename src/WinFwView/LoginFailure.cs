using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.AccessControl;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    // One failed remote logon, as the service reported it.
    public class LoginFailure
    {
        public DateTime Utc;
        public string Ip;
        public string Service;
        public string User;
        public int Count;
        public bool Banned;

        // Times are kept as UTC; this property is in local time.
        public DateTime Time { get { return DateTimeConvert.ToLocal(Utc); } set { Utc = DateTimeConvert.ToUtc(value); } }
        public string Line { get { return "Failed login from " + Ip + "  -  " + Service + (string.IsNullOrEmpty(User) ? "" : ", user " + User) + "  (" + Count + " in " + ProtectionSettings.LoginWindowHours + " h" + (Action.Length > 0 ? ", " + Action : "") + ")"; } }
        public bool Ignored { get { return NotAnAttack(Ip); } }

        // Private addresses and the own allow list are not counted as attacks.
        public static bool NotAnAttack(string ip)
        {
            return !string.IsNullOrEmpty(ip) && (NetworkInfo.IsPrivateAddress(ip) || ScanExceptionList.IsAddressAllowed(ip));
        }

        public string Action = "";
        public string Workstation = "";
        public string Detail = "";
    }

    // A ListView with double buffering and helpers to follow new rows.
    public class DoubleBufferedListView : ListView
    {
        [DllImport("user32.dll")] static extern int SendMessage(IntPtr h, int m, int w, int l);

        [StructLayout(LayoutKind.Sequential)] struct ScrollInfo { public int Size, Mask, Min, Max; public uint Page; public int Position, Track; }
        [DllImport("user32.dll")] static extern bool GetScrollInfo(IntPtr h, int bar, ref ScrollInfo si);

        public DoubleBufferedListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void ScrollToBottom()
        {
            // WM_VSCROLL with SB_BOTTOM.
            if (IsHandleCreated && Items.Count > 0) SendMessage(Handle, 0x115, 7, 0);
        }

        // Is the newest row in view? A list without scroll info counts as at
        // the end - nothing to miss.
        public bool IsAtBottom()
        {
            if (!IsHandleCreated || Items.Count == 0) return true;
            ScrollInfo si = new ScrollInfo();
            si.Size = Marshal.SizeOf(typeof(ScrollInfo));
            si.Mask = 7;
            if (!GetScrollInfo(Handle, 1, ref si)) return true;
            if (si.Max <= (int)si.Page) return true;
            return si.Position + (int)si.Page >= si.Max - 1;
        }
    }
}
