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
    // A VPN session.
    public class VpnSession
    {
        public string User;           // Windows user name of the VPN logon
        public string Domain;
        public string VpnIp;          // Framed IP address
        public string Device;         // NAS identifier
        public string Interface;      // NAS port
        public string PublicIp;       // calling station id  (user's public IP)
        public string Auth;           // authentication type
        public string Tunnel;         // Tunnel-Client-Endpoint
        public long   Seconds;        // session duration in seconds
        public System.DateTime Start = System.DateTime.MinValue;   // connection start
        public System.DateTime PublicSeen;                         // when this address was last seen
        public long   BytesIn;
        public long   BytesOut;

        // Duration of a connection in days / hours / minutes.
        public string Duration
        {
            get
            {
                TimeSpan d = TimeSpan.FromSeconds(Seconds);
                return (d.Days > 0 ? d.Days + " d " : "") + d.Hours + " h " + d.Minutes.ToString("00") + " min";
            }
        }
    }
}
