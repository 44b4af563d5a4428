using System;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.Management;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView
{
    // A domain account that is allowed to log in via VPN.
    public class VpnAllowed
    {
        public string User;     // sAMAccountName
        public string Name;     // displayName
        public string Upn;      // user@domain
        public bool   Disabled;
        public bool   Locked;
        public DateTime? LastLogon;     // lastLogonTimestamp (replicated AD)
        public DateTime? PwdSet;
    }
}
