/*
 * Builds the traffic detection settings from saved values and writes them back. Current starts
 * from DetectionSettings defaults and, only when Adjustable is true, overlays each saved value
 * after clamping it to a fixed range. SaveSettings writes those values under the same keys, so a
 * save followed by a read returns the same settings, apart from clamping and rounding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App;
using App.Controls;
using Firewall;

namespace WebFilter
{
    /// <summary>
    /// The network-traffic detection settings, read from and written to the saved settings.
    /// </summary>
    internal static class TrafficSettings
    {
        /// <summary>
        /// Created lazily by the first SaveSettings call and reused after that.
        /// </summary>
        private static Func<double, string> numberFormat;

        public static bool Adjustable { get { return LicenseManager.HasFeature("server"); } }

        /// <summary>
        /// Reads a saved decimal. A value that is missing or will not parse falls back to the
        /// default x, and the result is then clamped to the range y to l. For example, a saved
        /// "0.5" with y = 1.5 comes back as 1.5.
        /// </summary>
        private static double Read(string f, double x, double y, double l)
        {
            double t;
            // The value is parsed with the invariant culture, which matches how SaveSettings
            // formats it.
            if (!double.TryParse(ProtectionSettings.GetString(f, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out t)) t = x;
            return t < y ? y : (t > l ? l : t);
        }

        /// <summary>
        /// The whole-number version does the same. GetInt is given x as the default, and the result
        /// is clamped to the same kind of range.
        /// </summary>
        private static int Read(string f, int x, int y, int l)
        {
            int t = ProtectionSettings.GetInt(f, x);
            return t < y ? y : (t > l ? l : t);
        }

        /// <summary>
        /// The settings as they currently stand — the saved values, or the shipped defaults where
        /// nothing has been saved.
        /// </summary>
        public static DetectionSettings Current
        {
            get
            {
                DetectionSettings w = new DetectionSettings();
                // The report interval is always set, even when the settings cannot be adjusted.
                int ah = UnderAttackMode.AutoHours; w.ReportIntervalHours = ah;
                // Without the feature, every other setting stays at its DetectionSettings default,
                // and saved values are ignored.
                if (!Adjustable) return w;

                // A missing key defaults to 1, so detection is on. Any saved value other than 0
                // also turns it on.
                w.InboundFloodEnabled = ProtectionSettings.GetInt("TrafficInbound", 1) == 0 ? false : true;
                w.AttackerWaveEnabled = ProtectionSettings.GetInt("TrafficOutbound", 1) == 0 ? false : true;
                w.FanOutEnabled = ProtectionSettings.GetInt("TrafficPorts", 1) == 0 ? false : true;
                // Each default passes through the clamp too, so a default outside its range would
                // come back as the nearer bound.
                w.InboundFloodRatio = Read("TrafficInMult", w.InboundFloodRatio, 1.5, 100);
                w.WindowMinutes = Read("TrafficInMinutes", w.WindowMinutes, 1, 60);
                w.InboundFloodMinimum = Read("TrafficInPlus", w.InboundFloodMinimum, 0, 1000000);
                w.AttackerWaveMinimum = Read("TrafficInAddrPlus", w.AttackerWaveMinimum, 0, 1000000);
                w.FanOutAddressCount = Read("TrafficFanout", w.FanOutAddressCount, 10, 1000000);
                w.FanOutRatio = Read("TrafficFanoutMult", w.FanOutRatio, 1.5, 1000);
                w.ScanPortCount = Read("TrafficScanPorts", w.ScanPortCount, 5, 10000);
                w.ScanAddressCount = Read("TrafficScanRemotes", w.ScanAddressCount, 5, 100000);
                w.SuddenTrafficRatio = Read("TrafficSuddenMult", w.SuddenTrafficRatio, 2.0, 1000);
                w.SuddenTrafficMinimum = Read("TrafficSuddenMin", w.SuddenTrafficMinimum, 20, 1000000);
                w.NewListenPortCount = Read("TrafficNewListeners", w.NewListenPortCount, 1, 1000);
                w.LockdownHours = Read("LockdownHours", w.LockdownHours, 1, 72);
                return w;
            }
        }

        /// <summary>Writes the settings.</summary>
        public static bool SaveSettings(DetectionSettings w)
        {
            // "0.##" keeps at most two decimals. A ratio of 3.0 is saved as "3", and 1.256 is
            // saved as "1.26".
            if (numberFormat == null) numberFormat = delegate(double x) { return x.ToString("0.##", CultureInfo.InvariantCulture); };
            Func<double, string> q = numberFormat;

            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("TrafficInbound", w.InboundFloodEnabled ? "1" : "0");
            d.Add("TrafficOutbound", w.AttackerWaveEnabled ? "1" : "0");
            d.Add("TrafficPorts", w.FanOutEnabled ? "1" : "0");
            d.Add("TrafficInMult", q(w.InboundFloodRatio));
            d.Add("TrafficInMinutes", w.WindowMinutes.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficInPlus", w.InboundFloodMinimum.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficInAddrPlus", w.AttackerWaveMinimum.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficFanout", w.FanOutAddressCount.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficFanoutMult", q(w.FanOutRatio));
            d.Add("TrafficScanPorts", w.ScanPortCount.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficScanRemotes", w.ScanAddressCount.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficSuddenMult", q(w.SuddenTrafficRatio));
            d.Add("TrafficSuddenMin", w.SuddenTrafficMinimum.ToString(CultureInfo.InvariantCulture));
            d.Add("TrafficNewListeners", w.NewListenPortCount.ToString(CultureInfo.InvariantCulture));
            d.Add("LockdownHours", w.LockdownHours.ToString(CultureInfo.InvariantCulture));
            // Nothing is clamped here; the ranges apply only when Current reads the values back.
            return ProtectionSettings.SaveChanges(d, null);
        }

        /// <summary>
        /// Turns inbound detection off (writes 0) or back on (writes 1).
        /// </summary>
        public static bool SetInboundTraffic(bool i)
        {
            // This writes the same key Current reads. Current only honours the key while
            // Adjustable is true.
            return ProtectionSettings.SetInt("TrafficInbound", i ? 1 : 0);
        }

        /// <summary>
        /// Restarts network-traffic learning from the current moment by saving a reset stamp.
        /// </summary>
        public static bool CreateResetStamp()
        {
            // The stored value is "u" followed by the current UTC time in ticks.
            return ProtectionSettings.SetString("TrafficResetAt", "u" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }
    }
}
