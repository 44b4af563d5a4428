/*
 * Records detected scan and knock sources, plus per-IP, per-port probe tallies. ScanInfo keeps
 * only a UTC timestamp, with Time converting to and from local time. Its Line property turns the
 * flags into one message, checking Knock first, then Trap, then falling back to a port scan.
 */
using System;
using System.Linq;
using App;
using WebFilter;

namespace WinFwView
{
    // =============================================================
    // One detected scan / knock source.
    // =============================================================
    public class ScanInfo
    {
        public DateTime Utc;        // probe time (when the scan hit our machine)
        /// <summary>
        /// Setting Time writes Utc, so Utc is the only stored value.
        /// </summary>
        public DateTime Time { get { return DateTimeConvert.ToLocal(Utc); } set { Utc = DateTimeConvert.ToUtc(value); } }
        public string Ip;
        public int Ports;           // service ports hit
        public bool Slow;           // slow scan
        public string Duration;
        public string Action;
        public bool Banned;         // on the banned list
        public bool Trap;           // touched a trap port
        public bool Alarm;
        public bool Knock;          // repeated probing (a "knock")
        public int Attempts;        // knock attempts on blocked ports
        /// <summary>
        /// Only the port-scan form checks for an empty PortList, which drops the parentheses. The
        /// knock and trap forms always print it.
        /// </summary>
        public string PortList = "";
        public bool Lan { get { return NetworkInfo.IsPrivateAddress(Ip); } }

        public string Line
        {
            get
            {
                // Knock wins over Trap, so a source with both set is reported as knocking.
                if (Knock)
                    return "Repeated knocking from " + Ip + "  -  " + Attempts + " blocked attempts in " + Duration
                        + " (" + PortList + ")  (" + Action + ")";
                if (Trap)
                    return "Trap port hit from " + Ip + "  -  " + PortList + "  (" + Action + ")";
                // Example: Slow with Ports 5 and Duration "3 min" gives "Slow port scan from ... 5
                // service ports hit over 3 min".
                return (Slow ? "Slow port scan from " : "Port scan from ") + Ip + "  -  "
                    + Ports + " service ports hit" + (Slow ? " over " + Duration : "")
                    + (String.IsNullOrEmpty(PortList) ? "" : " (" + PortList + ")") + "  (" + Action + ")";
            }
        }
    }

    public class ProbeGroup
    {
        public string Ip;
        public int Port;
        public int Count;
        public DateTime FirstUtc, LastUtc;
    }
}
