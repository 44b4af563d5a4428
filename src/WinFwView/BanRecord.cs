/*
 * Plain data record for one banned IP, with its ban details and attempt tracking.
 */
using System;

using System.Windows.Forms;
using WebFilter;
namespace WinFwView
{
    public class BanRecord
    {
        public string Ip;
        /// <summary>
        /// A null Expires never expires; otherwise it is converted to UTC before comparing with the
        /// current time.
        /// </summary>
        public bool Expired { get { return Expires.HasValue && DateTime.UtcNow > DateTimeConvert.ToUtc(Expires.Value); } }
        public DateTime Banned;
        public DateTime? Expires;
        public string Reason;
        public bool Auto;
        public int Offense = 1;

        public int Attempts;
        public DateTime? LastAttempt;
        public bool UnderAttack;
    }
}
