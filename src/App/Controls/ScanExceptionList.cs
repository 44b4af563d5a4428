using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace App.Controls
{
    // Addresses and subnets that are allowed to probe TCP ports without ever being recorded, reported or banned.
    internal static class ScanExceptionList
    {
        // ---- the file ----------------------------------------------------------
        static readonly string path =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Quametix", "scan_exceptions.txt");

        /// <summary>
        /// This field and byteRanges are replaced together in Refresh, and both are read only under
        /// gate.
        /// </summary>
        static List<string> entries = new List<string>();       // canonical entries: a trimmed address, a range, or "group:<name>" for a named group of addresses (WinFwView.IpGroups)
        static List<byte[][]> byteRanges = new List<byte[][]>(); // inclusive [from, to] byte arrays, so matching works for v4 and v6 alike AND for groups
        static DateTime loadedWrite = DateTime.MinValue;
        static DateTime lastCheck = DateTime.MinValue;          // the file time is checked at most once every 10 seconds
        static readonly object gate = new object();

        public static List<string> Entries
        {
            get
            {
                Refresh();
                lock (gate) return new List<string>(entries);
            }
        }

        /// <summary>
        /// Replaces the whole list (trimmed, empty entries dropped) and rewrites the file. Returns false when the write failed.
        /// </summary>
        public static bool SetEntries(IEnumerable<string> list)
        {
            List<string> next = list.Select(item => (item ?? "").Trim()).Where(t => t.Length > 0).ToList();
            // The new list ignores what is on disk. It replaces the file's entries entirely, apart
            // from the header line.
            return WriteMerged(delegate (List<string> current)
            {
                return next;
            });
        }

        /// <summary>Adds one entry to whatever the file currently holds. Returns true when the file was written.
        /// The shared lock is kept through the whole read, modify and write, so a concurrent save cannot replace the file from a stale read in between.</summary>
        public static bool AddEntry(string entry)
        {
            string e = (entry ?? "").Trim();
            if (e.Length == 0) return false;
            return WriteMerged(delegate (List<string> current)
            {
                // Duplicates are compared case-insensitively. The file is rewritten even when
                // nothing was added.
                if (!current.Contains(e, StringComparer.OrdinalIgnoreCase)) current.Add(e);
                return current;
            });
        }

        /// <summary>
        /// The single write path for the exceptions file: read, transform and write under the cross-process lock Global\Quametix.ScanExceptions, so the writer starts from what is on disk right now.
        /// Returns false when the lock could not be taken within 10 seconds, the file could not be read or the write failed - the file is then left untouched.
        /// </summary>
        private static bool WriteMerged(Func<List<string>, List<string>> apply)
        {
            bool saved = false;
            string msg;
            using (SettingsStore.NamedMutexLock held = SettingsStore.AcquireLock("Global\\Quametix.ScanExceptions", 10000))
            {
                string[] current;
                if (!held.Acquired)
                {
                    SettingsStore.RecordSettingChange("scan_exceptions.txt: not saved - locked by another Quametix process");
                }
                else if (!SettingsStore.TryReadLines(path, false, out current, out msg))
                {
                    SettingsStore.RecordSettingChange("scan_exceptions.txt: not saved - could not be read (" + msg + "); nothing overwritten");
                }
                else
                {
                    // Comment lines, including the old header, are removed here, because the
                    // header is written again below. Any other comment an operator typed is lost
                    // on save.
                    List<string> existing = (current ?? new string[0]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
                    List<string> lines = new List<string>();
                    lines.Add("# Quametix port-scan exceptions - never reported or banned as scanners");
                    lines.AddRange(apply(existing));
                    saved = SettingsStore.TryWriteLines(path, lines, out msg);
                    if (!saved) SettingsStore.RecordSettingChange("scan_exceptions.txt: not saved - " + msg);
                }
            }
            // Runs whether or not the save worked, so the in-memory list always reloads from the
            // file. If the save failed, that is the unchanged file.
            lock (gate)
            {
                loadedWrite = DateTime.MinValue; // force the next reader to pick up the file just written
                lastCheck = DateTime.MinValue;
            }
            Refresh();
            return saved;
        }

        /// <summary>
        /// null = usable. Otherwise the reason it is not: groups are resolved when the set is built, so a group:<name> that does not exist today would either be silently omitted or silently drift, neither of which is what an operator who typed it expects. Rejected up front instead.
        /// </summary>
        public static string ValidateEntry(string entry)
        {
            string s = (entry ?? "").Trim();
            if (s.Length == 0) return "empty";
            if (s.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the existence of the group is checked here. Its members are resolved later,
                // in Refresh.
                return WinFwView.IpGroups.Names.Contains(s.Substring(6).Trim()) ? null : "no IP group named \"" + s.Substring(6).Trim() + "\"";
            }
            byte[] from, to;
            return TryParseRange(s, out from, out to) ? null : "not an address, range (a-b) or subnet (a/len)";
        }

        /// <summary>
        /// Every effective range as inclusive byte-array pairs. group:<name> references are expanded; a group that has since been emptied simply contributes nothing. Returns a snapshot copy.
        /// </summary>
        public static List<byte[][]> Ranges
        {
            get { Refresh(); lock (gate) return new List<byte[][]>(byteRanges); }
        }

        // ---- matching -----------------------------------------------------------

        /// <summary>True when the textual address falls in any entry (a single address or an inclusive range, IPv4 or IPv6). Matching is by numeric byte comparison of the normalised address.</summary>
        public static bool IsAddressAllowed(string ipText)
        {
            ipText = NetworkInfo.CanonicalAddress(ipText);
            IPAddress ip;
            if (ipText == null || !IPAddress.TryParse(ipText, out ip)) return false;
            Refresh();
            byte[] b = ip.GetAddressBytes();
            lock (gate)
            {
                foreach (byte[][] r in byteRanges)
                {
                    // An IPv4 address is compared only with IPv4 ranges and an IPv6 address only
                    // with IPv6 ranges.
                    if (r[0].Length != b.Length) continue;
                    if (CompareAddresses(b, r[0]) >= 0 && CompareAddresses(b, r[1]) <= 0) return true;
                }
            }
            return false;
        }

        /// <summary>True when any entry overlaps the inclusive range [from, to] (keeps the probe hot path free of string round-trips).</summary>
        public static bool OverlapsRange(byte[] from, byte[] to)
        {
            Refresh();
            lock (gate)
            {
                foreach (byte[][] r in byteRanges)
                {
                    if (r[0].Length != from.Length) continue;
                    // Two inclusive ranges overlap when each one starts at or before the other one
                    // ends.
                    if (CompareAddresses(r[1], from) >= 0 && CompareAddresses(r[0], to) <= 0) return true;
                }
            }
            return false;
        }

        // ---- loading ------------------------------------------------------------

        static void Refresh()
        {
            lock (gate)
            {
                // The file time is checked at most every 10 seconds, so a change made by another
                // process can take that long to apply.
                if ((DateTime.UtcNow - lastCheck).TotalSeconds < 10) return;
                lastCheck = DateTime.UtcNow;
                DateTime w;
                try { w = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
                catch { return; }
                // MinValue never counts as up to date, so after a reset the file is always read
                // again.
                if (w == loadedWrite && loadedWrite != DateTime.MinValue) return;

                // Keep the CURRENT list whenever the read fails. A reader that comes up empty on a failed read is how an exempt host stops being exempt: everything it does is then reported and banned as a scanner.
                string[] txt;
                string msg;
                if (!SettingsStore.TryReadLines(path, false, out txt, out msg)) return;
                // The time is taken before the read. A write that lands between the two is picked
                // up on a later check, because the time will then differ.
                loadedWrite = w;

                List<string> es = new List<string>();
                List<byte[][]> rs = new List<byte[][]>();
                try
                {
                    if (txt != null)
                    foreach (string line in txt)
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        es.Add(t);
                        // A group:<name> entry is expanded to its members, so adding a group alone is enough. Two failure cases, both just "contributes nothing": the group no longer exists (resolves to empty - the entry itself stays in the file in case the group is recreated), or resolution throws (unexpected, and must not take the whole load down).
                        if (t.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Group members come back as a comma-separated list. Members that
                                // fail to parse are skipped one by one.
                                foreach (string member in (WinFwView.IpGroups.Resolve(t.Substring(6).Trim()) ?? "").Split(','))
                                    AddRange(rs, member.Trim());
                            }
                            catch { }
                        }
                        else AddRange(rs, t);
                    }
                }
                catch { }
                entries = es;
                byteRanges = rs;
            }
        }

        static void AddRange(List<byte[][]> rs, string entry)
        {
            byte[] a, b;
            if (TryParseRange(entry, out a, out b)) rs.Add(new[] { a, b });
        }

        static bool TryParse(string s, out IPAddress ip)
        {
            ip = null;
            s = (s ?? "").Trim();
            if (!IPAddress.TryParse(s, out ip)) return false;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                // Reject malformed dotted forms ("192", "1.2.3") that IPAddress.TryParse sometimes accepts.
                if (s.Split('.').Length != 4) { ip = null; return false; }
            }
            return true;
        }

        // Parses a single address, a range (a-b) or a subnet (a/len or a/dotted mask) into inclusive byte bounds.
        internal static bool TryParseRange(string s, out byte[] from, out byte[] to)
        {
            from = to = null;
            s = (s ?? "").Trim();
            int dash = s.IndexOf('-'), slash = s.IndexOf('/');
            // A dash at position 0 is not treated as a range separator. The whole string then
            // falls through to single-address parsing.
            if (dash > 0)
            {
                IPAddress a, b;
                if (!TryParse(s.Substring(0, dash), out a) || !TryParse(s.Substring(dash + 1), out b)) return false;
                a = Unmap(a); b = Unmap(b);
                if (a.AddressFamily != b.AddressFamily) return false;
                from = a.GetAddressBytes(); to = b.GetAddressBytes();
                if (CompareAddresses(from, to) > 0) { byte[] tmp = from; from = to; to = tmp; }
                return true;
            }
            if (slash > 0)
            {
                IPAddress ip;
                // Unlike the range and single-address forms, the subnet address is not unmapped.
                // An IPv4-mapped subnet therefore stays as 16 bytes.
                if (!TryParse(s.Substring(0, slash), out ip)) return false;
                byte[] ipb = ip.GetAddressBytes();
                string tail = s.Substring(slash + 1).Trim();
                int prefix;
                if (tail.IndexOf('.') >= 0)
                {
                    // a.b.c.d/m.n.o.p - dotted mask form ("255.255.255.0" = /24), IPv4 only. The prefix length is the number of one bits in the mask.
                    IPAddress mask;
                    if (!TryParse(tail, out mask) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
                    prefix = 0;
                    byte[] mb = mask.GetAddressBytes();
                    foreach (byte _b in mb) for (int _i = 0; _i < 8; _i++) if ((_b & (0x80 >> _i)) != 0) prefix++;
                }
                else if (!int.TryParse(tail, out prefix) || prefix < 0 || prefix > ipb.Length * 8) return false;
                from = (byte[])ipb.Clone(); to = (byte[])ipb.Clone();
                for (int bit = 0; bit < ipb.Length * 8; bit++)
                {
                    if (bit < prefix) continue;
                    from[bit / 8] &= (byte)~(0x80 >> (bit % 8));
                    to[bit / 8] |= (byte)(0x80 >> (bit % 8));
                }
                return true;
            }
            IPAddress single;
            if (!TryParse(s, out single)) return false;
            from = Unmap(single).GetAddressBytes();
            to = (byte[])from.Clone();
            return true;
        }

        // An IPv4 address may arrive as its IPv6-mapped form (::ffff:a.b.c.d, which is what a dual-mode listener reports for v4 traffic). Matching must not depend on which form an operator typed, so both are normalised to the plain IPv4 form.
        static IPAddress Unmap(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            if (b.Length != 16) return ip;
            // A mapped address has 10 zero bytes, then FF FF, then the four IPv4 bytes.
            for (int i = 0; i < 10; i++) if (b[i] != 0) return ip;
            if (b[10] != 0xFF || b[11] != 0xFF) return ip;
            return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] });
        }

        // Bytewise comparison; shorter arrays sort first.
        internal static int CompareAddresses(byte[] a, byte[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            return a.Length.CompareTo(b.Length);
        }
    }
}
