using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Firewall;

namespace App
{
    /// <summary>Tray balloon notifications. Kinds outside the always-shown set
    /// can be switched off through AllowFilter, repeats of a kind inside its
    /// cooldown are counted and summarised in one balloon when it ends, and
    /// balloons are shown one at a time because Windows shows one balloon per
    /// tray icon. Attach once the tray icon exists; Notify is safe to call
    /// from any thread.</summary>
    internal static class TrayAlerts
    {
        /// <summary>Message duration choices offered in Preferences, in seconds.</summary>
        public static readonly int[] DelaySteps = { 5, 7, 15, 30, 60, 300 };
        private static NotifyIcon icon;
        private static Control parent;                   // UI thread marshalling for background callers
        private static Timer pump;
        private static readonly List<AlertItem> queue = new List<AlertItem>();
        private static readonly Dictionary<string, DateTime> lastByKey = new Dictionary<string, DateTime>();
        private static Action showing;                 // what a shown balloon leads to, if anything
        private static bool busy;
        private static DateTime busyAt = DateTime.MinValue;
        public static Func<string, bool> AllowFilter;        // key -> wanted

        private const uint SPI_GETMESSAGEDURATION = 0x2016;
        private const uint SPI_SETMESSAGEDURATION = 0x2017;
        private const uint SPIF_UPDATEINIFILE = 0x1;
        private const uint SPIF_SENDCHANGE = 0x2;

        /// <summary>The current OS message duration in seconds; 5 when it
        /// cannot be read.</summary>
        public static int GetMessageDuration()
        {
            try
            {
                uint n = 0;
                if (SystemParametersInfo(SPI_GETMESSAGEDURATION, 0, ref n, 0) && n > 0 && n < 3600) return (int)n;
            }
            catch { }
            return 5;
        }

        /// <summary>Set the OS message duration, clamped to 5-300 seconds,
        /// persisted in the user profile and broadcast; false where it is
        /// unavailable.</summary>
        public static bool SetMessageDuration(int seconds)
        {
            try
            {
                // Clamped before the call, so 600 is set as 300 and 2 as 5.
                return SystemParametersInfo(SPI_SETMESSAGEDURATION, 0,
                    (IntPtr)Math.Max(5, Math.Min(300, seconds)), SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            }
            catch { return false; }
        }

        public static bool Attached { get { return icon != null && parent != null; } }

        public static void Attach(NotifyIcon ni, Control form)
        {
            icon = ni; parent = form;
            // The click action is cleared before it runs, so a second click cannot run it again.
            // busy is cleared so the next queued balloon need not wait out the display time.
            ni.BalloonTipClicked += delegate { var a = showing; showing = null; busy = false; if (a != null) { try { ForegroundDialogGuard.Arm(parent.FindForm()); parent.BeginInvoke(a); } catch { } } };
            ni.BalloonTipClosed += delegate { busy = false; };
            // Pump also runs on this one-second timer, so held repeats are released even when no
            // new Notify arrives.
            pump = new Timer { Interval = 1000 }; pump.Tick += delegate { Pump(); }; pump.Start();
        }

        /// <summary>Called at form close: stop the pump and drop the icon and
        /// pending balloons.</summary>
        public static void Detach()
        {
            if (pump != null) { pump.Stop(); pump.Dispose(); pump = null; }
            icon = null;
            queue.Clear(); latestOf.Clear(); coalesced.Clear();
        }

        public static bool IsKnownKind(string key) { return key == "outheld" || key == "underattack" || key == "service" || key == "test" || key == "hint" || key == "quarantine" || key == "phishing" || key == "lockdown" || key == "update" || key == "clickfix"; }

        /// <summary>Minimum minutes between repeat notifications of a class.
        /// Repeats inside the window are counted and summarised when it ends;
        /// classes without a cooldown always pass through.</summary>
        public static int GetCooldownMinutes(string key)
        {
            switch (key)
            {
                case "ban": return 5;
                case "fwchange": case "incident": case "incdue": case "wave": case "check": case "license": case "traffic": return 10;
                default: return 0;
            }
        }

        /// <summary>What a class's coalesced balloon names, as its own line.</summary>
        private static string JunkNoun(string key)
        {
            switch (key)
            {
                case "ban": return "attackers banned";
                case "fwchange": return "serious firewall changes";
                case "incident": return "new incidents";
                case "incdue": return "incident report reminders";
                case "wave": return "password attack warnings";
                case "check": return "security check warnings";
                case "license": return "license notices";
                case "traffic": return "unusual traffic alerts";
                default: return "notifications";
            }
        }

        /// <summary>Queue a balloon (background-thread safe); silent when the
        /// class is not wanted. Repeats inside a class's window are counted and
        /// summarised when it ends rather than stacked one behind another.</summary>
        public static bool Notify(string key, string title, string text, Action onClick)
        {
            return Notify(key, title, text, ToolTipIcon.Warning, onClick);
        }

        /// <param name="icon">The balloon's icon: Warning for attack and
        /// failure notices, Info for neutral notices.</param>
        public static bool Notify(string key, string title, string text, ToolTipIcon icon, Action onClick)
        {
            var p = parent;
            if (p == null || TrayAlerts.icon == null) return false;
            if (p.InvokeRequired)
            {
                // Off the UI thread, unwanted kinds are refused here without marshalling. The same
                // check runs again on the UI thread, so a filter change in between still applies.
                bool wanted = IsKnownKind(key) || AllowFilter == null || IsAllowed(key);
                if (wanted) { try { p.BeginInvoke((Action)delegate { Notify(key, title, text, icon, onClick); }); } catch { return false; } return true; }
                return false;
            }
            if (!IsKnownKind(key) && AllowFilter != null && !IsAllowed(key)) return false;
            // 63 and 255 are the tray balloon's title and text limits. Empty or whitespace text is
            // replaced by the product name.
            var q = new AlertItem { Kind = key, Title = Trim(title, 63), Body = Trim(text, 255), OnClick = onClick, Icon = icon };
            int gap = GetCooldownMinutes(key);
            DateTime prev;
            // For example, a "ban" shown at 12:00 and another at 12:03 are counted, not shown.
            // They come out of Pump as one balloon from 12:05.
            if (gap > 0 && lastByKey.TryGetValue(key, out prev) && (DateTime.UtcNow - prev).TotalMinutes < gap)
            {
                int n; coalesced.TryGetValue(key, out n); coalesced[key] = n + 1;
                latestOf[key] = q;   // the summary line carries the latest true text, not the first
                return true;
            }
            // The first of a kind shows at once and opens its cooldown window.
            lastByKey[key] = DateTime.UtcNow;
            Enqueue(q);
            Pump();
            return true;
        }

        private static bool IsAllowed(string key)
        {
            try { return AllowFilter(key); }
            catch { return true; }
        }

        private static string Trim(string s, int len)
        {
            s = (s ?? "").Trim(); if (s.Length == 0) s = "Quametix";
            // With len 63, a longer string keeps 60 characters plus "...", so the result is
            // exactly 63.
            return s.Length <= len ? s : s.Substring(0, len - 3) + "...";
        }

        private static void Enqueue(AlertItem q)
        {
            queue.Add(q);
            // Always-shown kinds survive the cap. Only when all six queued items are such kinds
            // does the oldest one drop.
            while (queue.Count > 6)   // oldest optional balloon above the cap drops
            {
                int i = queue.FindIndex(d => !IsKnownKind(d.Kind)); if (i < 0) i = 0;
                queue.RemoveAt(i);
            }
        }

        /// <summary>Release held repeats whose cooldown has ended and show a
        /// single balloon at a time.</summary>
        private static void Pump()
        {
            var i = icon; if (i == null) return;
            // A single held balloon is shown as it was; several become one
            // summary carrying the latest text.
            foreach (string k in latestOf.Keys.ToList())
            {
                DateTime t0;
                lastByKey.TryGetValue(k, out t0);
                // A key missing from lastByKey reads as DateTime.MinValue, so it counts as expired
                // and is released.
                if ((DateTime.UtcNow - t0).TotalMinutes < GetCooldownMinutes(k)) continue;
                AlertItem v = latestOf[k];
                int n; coalesced.TryGetValue(k, out n);
                // The entry is removed before the filter check, so a class switched off meanwhile
                // is dropped rather than kept.
                latestOf.Remove(k); coalesced.Remove(k);
                if (AllowFilter != null && !IsKnownKind(k) && !IsAllowed(k)) continue;   // turned off while queued
                // With n of 1 the held balloon shows unchanged. With n of 3 for "ban", the title
                // reads "3 more attackers banned".
                if (n > 1)
                {
                    v = new AlertItem { Kind = k, Title = Trim(n + " more " + JunkNoun(k), 63), Body = Trim("Latest: " + v.Title + " - " + v.Body, 255), OnClick = v.OnClick, Icon = v.Icon };
                }
                // Releasing restarts the window, so later repeats are held again for the full
                // cooldown.
                lastByKey[k] = DateTime.UtcNow; Enqueue(v);
            }
            if (queue.Count == 0) return;
            // This wait guards against a close event that never arrives. It is the OS duration
            // plus one, clamped to 6-30 seconds: 5 gives 6 and 60 gives 30.
            if (busy && (DateTime.UtcNow - busyAt).TotalSeconds < Math.Max(6, Math.Min(30, GetMessageDuration() + 1))) return;
            var q = queue[0]; queue.RemoveAt(0);
            try
            {
                // showing and busy are set before the balloon appears, so a click always maps to
                // this item. If showing fails, busy is cleared.
                showing = q.OnClick; busy = true; busyAt = DateTime.UtcNow;
                icon.ShowBalloonTip(20000, q.Title, q.Body, q.Icon);
            }
            catch { busy = false; }
        }

        private sealed class AlertItem { public string Kind, Title, Body; public Action OnClick; public ToolTipIcon Icon; }
        private static readonly Dictionary<string, int> coalesced = new Dictionary<string, int>();
        private static readonly Dictionary<string, AlertItem> latestOf = new Dictionary<string, AlertItem>();

        [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

    }
}
