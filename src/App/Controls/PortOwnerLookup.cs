/*
 * Maps a local TCP or UDP port and a process id to the name of the module that owns the socket,
 * using the Windows IP helper extended tables and owner-module calls. Lookups use a snapshot of
 * all four tables (TCP and UDP over IPv4 and IPv6), re-read when older than three seconds, and
 * fall back to a history of past owners. A background thread started on the first lookup refreshes
 * that history every second. It skips the module query for keys it already knows and evicts
 * entries left unseen for EntryLifetime. The sync lock guards the history, the snapshot and its
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Controls
{
    internal static class PortOwnerLookup
    {
        /// <summary>
        /// Each layout gives the byte size of one table row and the two offsets ReadTable reads
        /// inside a row; rows start 8 bytes into the returned buffer, whose first 32 bits hold the
        /// row count.
        /// </summary>
        private static readonly TableLayout tcp4Layout = new TableLayout
        {
            RowSize = 160,
            PidOffset = 8,
            PortOffset = 20
        };

        private static readonly TableLayout tcp6Layout = new TableLayout
        {
            RowSize = 192,
            PidOffset = 20,
            PortOffset = 52
        };

        private static readonly TableLayout udp4Layout = new TableLayout
        {
            RowSize = 160,
            PidOffset = 4,
            PortOffset = 8
        };

        private static readonly TableLayout udp6Layout = new TableLayout
        {
            RowSize = 176,
            PidOffset = 20,
            PortOffset = 24
        };

        private const int AfInet = 2;
        private const int AfInet6 = 23;
        private const int TcpTableOwnerModuleAll = 8;
        private const int UdpTableOwnerModule = 2;
        private const int OwnerModuleInfoBasic = 0;

        /// <summary>
        /// Keys have the form protocol|port|pid, such as tcp|443|1234, and map to owner names;
        /// LookupOwner replaces the whole dictionary when it is older than three seconds.
        /// </summary>
        private static Dictionary<string, string> snapshot = new Dictionary<string, string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first lookup always reads the tables.
        /// </summary>
        private static DateTime snapshotTime;
        private static Thread watcher;
        /// <summary>
        /// Limits the eviction sweep in Refresh to once per minute.
        /// </summary>
        private static DateTime lastEviction;
        private static ThreadStart watcherStart;

        private static void EnsureWatcher()
        {
            // Only the first call starts the thread; once watcher is set, later calls return at
            // once.
            if (watcher != null) return;
            if (watcherStart == null) watcherStart = WatchLoop;
            Thread thread = new Thread(watcherStart);
            // A background thread does not keep the process alive when the foreground threads end.
            thread.IsBackground = true;
            thread.Name = "Quametix socket owners";
            thread.Priority = ThreadPriority.BelowNormal;
            watcher = thread;
            watcher.Start();
        }

        private static void Refresh(DateTime now)
        {
            // Keys are copied under the lock so the slow native reads below run without holding
            // it, leaving LookupOwner free in the meantime.
            HashSet<string> known = new HashSet<string>();
            lock (sync)
            {
                foreach (string existing in history.Keys) known.Add(existing);
            }

            Dictionary<string, string> found = new Dictionary<string, string>();
            HashSet<string> seen = new HashSet<string>();
            // Known keys skip the per-row module query and land in seen; unknown keys whose owner
            // resolves land in found.
            ReadTables(found, seen, known);

            lock (sync)
            {
                foreach (KeyValuePair<string, string> pair in found)
                {
                    OwnerEntry entry;
                    // The same owner only extends LastSeen; a new key or a changed owner starts a
                    // fresh entry, resetting FirstSeen to now.
                    if (history.TryGetValue(pair.Key, out entry) && entry.Owner == pair.Value) entry.LastSeen = now;
                    else history[pair.Key] = new OwnerEntry { Owner = pair.Value, FirstSeen = now, LastSeen = now };
                }
                // Keys skipped as known still show the socket exists, so their LastSeen is
                // extended without rereading the owner.
                foreach (string seenKey in seen)
                {
                    string key = seenKey;
                    OwnerEntry entry;
                    if (history.TryGetValue(key, out entry)) entry.LastSeen = now;
                }

                // Evict stale sockets so a port that was reused long ago cannot
                // be matched to an unrelated process. Cheap and rate-limited.
                if (history.Count > 0 && now - lastEviction > TimeSpan.FromMinutes(1))
                {
                    lastEviction = now;
                    List<String> stale = new List<String>();
                    // An entry is dropped once its LastSeen is more than EntryLifetime old, for
                    // example 31 minutes with the 30-minute lifetime.
                    foreach (var item in history) if (now - item.Value.LastSeen > EntryLifetime) stale.Add(item.Key);
                    foreach (string staleKey in stale) history.Remove(staleKey);
                }
            }
        }

        // protocol: 6=TCP, 17=UDP. port is the local port in host byte order,
        // processId the owning process. observedAt, when supplied, accepts a
        // remembered owner only if it falls within that owner's lifetime ± 5s.
        public static string LookupOwner(int protocol, int port, int processId, DateTime? observedAt = null)
        {
            // Protocols other than 6 and 17, and non-positive ports, return an empty string
            // without starting the watcher or reading tables.
            if (protocol != 6 && protocol != 17 || port <= 0) return "";
            EnsureWatcher();
            string key = (protocol == 6 ? "tcp|" : "udp|") + port + "|" + processId;
            lock (sync)
            {
                // With observedAt, a remembered owner wins first if that time lies within its
                // lifetime widened by 5 seconds on each side; an entry first seen at t and last
                // seen at t+60s matches t-4s but not t+66s.
                if (observedAt != null && history.TryGetValue(key, out OwnerEntry cached)
                    && observedAt.Value >= cached.FirstSeen.AddSeconds(-5) && observedAt.Value <= cached.LastSeen.AddSeconds(5))
                    return cached.Owner;
                // The full table read runs while holding sync, so concurrent lookups and the
                // watcher's merge wait for it.
                if ((DateTime.UtcNow - snapshotTime).TotalSeconds > 3)
                {
                    snapshot = ReadAllTables();
                    snapshotTime = DateTime.UtcNow;
                }
                string owner;
                if (snapshot.TryGetValue(key, out owner)) return owner;
                // Without observedAt, any remembered owner is an acceptable fallback; with it, a
                // miss outside the window yields an empty string.
                if (observedAt == null && history.TryGetValue(key, out OwnerEntry remembered)) return remembered.Owner;
                return "";
            }
        }

        /// <summary>
        /// Reads every row and resolves each owner; IPv4 tables come first, so on a duplicate key
        /// the IPv4 owner is kept.
        /// </summary>
        private static Dictionary<string, string> ReadAllTables()
        {
            Dictionary<string, string> owners = new Dictionary<string, string>();
            ReadTable(owners, "tcp", AfInet, tcp4Layout, true);
            ReadTable(owners, "tcp", AfInet6, tcp6Layout, true);
            ReadTable(owners, "udp", AfInet, udp4Layout, false);
            ReadTable(owners, "udp", AfInet6, udp6Layout, false);
            return owners;
        }

        /// <summary>
        /// Same table order as ReadAllTables, but rows whose key is in known are recorded in seen
        /// instead of being resolved.
        /// </summary>
        private static void ReadTables(Dictionary<string, string> owners, HashSet<string> seen, HashSet<string> known)
        {
            ReadTable(owners, "tcp", AfInet, tcp4Layout, true, seen, known);
            ReadTable(owners, "tcp", AfInet6, tcp6Layout, true, seen, known);
            ReadTable(owners, "udp", AfInet, udp4Layout, false, seen, known);
            ReadTable(owners, "udp", AfInet6, udp6Layout, false, seen, known);
        }

        private static void ReadTable(Dictionary<string, string> owners, string protocol, int family, TableLayout layout, bool isTcp, HashSet<string> seen = null, HashSet<string> known = null)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int size = 0;
                // The first call, with no buffer, only reports the size needed.
                if (isTcp) GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerModuleAll, 0);
                else GetExtendedUdpTable(IntPtr.Zero, ref size, false, family, UdpTableOwnerModule, 0);
                if (!(size > 0)) return;
                // 4096 bytes of slack cover rows added between the size query and the real read.
                size += 4096;
                buffer = Marshal.AllocHGlobal(size);
                uint result = isTcp ? GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerModuleAll, 0) : GetExtendedUdpTable(buffer, ref size, false, family, UdpTableOwnerModule, 0);
                if (result != 0) return;
                int count = Marshal.ReadInt32(buffer);
                // The row count is checked against the buffer size in 64-bit arithmetic, so a bad
                // count ends the read before any row lies outside the allocation.
                if (count < 0 || 8L + (long)count * (long)layout.RowSize > size) return;
                for (int index = 0; index < count; index++)
                {
                    IntPtr row = new IntPtr(buffer.ToInt64() + 8L + (long)index * (long)layout.RowSize);
                    int rawPort = Marshal.ReadInt32(row, layout.PidOffset);
                    // The low two bytes of the value read at PidOffset are swapped, so a raw
                    // 0xBB01 becomes 0x01BB, port 443.
                    int localPort = ((rawPort & 0xFF) << 8) | ((rawPort >> 8) & 0xFF);
                    int pid = Marshal.ReadInt32(row, layout.PortOffset);
                    // Process ids of 4 and below are skipped.
                    if (pid <= 4) continue;
                    string key = protocol + "|" + localPort + "|" + pid;
                    // The first owner found for a key wins.
                    if (owners.ContainsKey(key)) continue;
                    string owner;
                    // known and seen are passed together; whenever known is non-null, seen must be
                    // too.
                    if (known != null && known.Contains(key))
                    {
                        seen.Add(key);
                        continue;
                    }
                    owner = ReadOwnerModule(row, isTcp, family);
                    if (!string.IsNullOrEmpty(owner)) owners[key] = owner;
                }
            }
            catch
            {
            }
            finally
            {
                // The buffer is freed on every path, including early returns and swallowed
                // exceptions.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        private static string ReadOwnerModule(IntPtr row, bool isTcp, int family)
        {
            int size = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A probe with no buffer reports the size needed; non-positive sizes and sizes
                // above 64 KiB give no name.
                GetOwnerModule(row, isTcp, family, IntPtr.Zero, ref size);
                if (size <= 0 || size > 65536) return null;
                buffer = Marshal.AllocHGlobal(size);
                if (GetOwnerModule(row, isTcp, family, buffer, ref size) != 0) return null;
                // The buffer starts with a pointer to the name, used only when it points inside
                // this same buffer, past the pointer itself.
                IntPtr name = Marshal.ReadIntPtr(buffer);
                long offset = name.ToInt64() - buffer.ToInt64();
                if (name == IntPtr.Zero || offset < IntPtr.Size || offset >= size) return null;
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                // Reads UTF-16 units up to a zero terminator; reaching the buffer end or 512
                // characters first returns null.
                for (long position = offset; position + 1 < size && text.Length < 512; position += 2)
                {
                    char character = (char)Marshal.ReadInt16(buffer, (int)position);
                    if (character == 0) return text.ToString();
                    text.Append(character);
                }
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        private static uint GetOwnerModule(IntPtr row, bool isTcp, int family, IntPtr buffer, ref int size)
        {
            // TCP rows go to the TCP variants and UDP rows to the UDP ones; any family other than
            // AfInet uses the IPv6 variant.
            if (isTcp)
                return family == AfInet
                    ? GetOwnerModuleFromTcpEntry(row, OwnerModuleInfoBasic, buffer, ref size)
                    : GetOwnerModuleFromTcp6Entry(row, OwnerModuleInfoBasic, buffer, ref size);
            return family == AfInet
                ? GetOwnerModuleFromUdpEntry(row, OwnerModuleInfoBasic, buffer, ref size)
                : GetOwnerModuleFromUdp6Entry(row, OwnerModuleInfoBasic, buffer, ref size);
        }

        [DllImport("iphlpapi.dll")]
        static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, int reserved);

        [DllImport("iphlpapi.dll")]
        static extern uint GetExtendedUdpTable(nint table, ref int size, bool order, int family, int tableClass, int reserved);

        [DllImport("iphlpapi.dll")]
        static extern uint GetOwnerModuleFromTcpEntry(nint row, int infoClass, nint buffer, ref int size);

        [DllImport("iphlpapi.dll")]
        static extern uint GetOwnerModuleFromTcp6Entry(nint row, int infoClass, nint buffer, ref int size);

        [DllImport("iphlpapi.dll")]
        static extern uint GetOwnerModuleFromUdpEntry(nint row, int infoClass, nint buffer, ref int size);

        [DllImport("iphlpapi.dll")]
        static extern uint GetOwnerModuleFromUdp6Entry(nint row, int infoClass, nint buffer, ref int size);

        /// <summary>
        /// Guards history, snapshot and snapshotTime between lookup callers and the watcher thread.
        /// </summary>
        private static readonly object sync = new object();
        private static readonly Dictionary<string, OwnerEntry> history =
            new Dictionary<string, OwnerEntry>();
        /// <summary>
        /// How long an entry may go unseen before Refresh evicts it.
        /// </summary>
        public static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(
            30);

        private struct TableLayout { public int RowSize, PidOffset, PortOffset; }

        /// <summary>
        /// FirstSeen is when this owner was first recorded for its key, and LastSeen the latest
        /// refresh that still found it; LookupOwner uses the pair as a validity window.
        /// </summary>
        private sealed class OwnerEntry
        {
            public string Owner;
            public DateTime FirstSeen;
            public DateTime LastSeen;
        }

        private static void WatchLoop()
        {
            while (true)
            {
                // Exceptions from a refresh are swallowed so the loop keeps running; passes are
                // one second apart plus the time each refresh takes.
                try { Refresh(DateTime.UtcNow); } catch { }
                Thread.Sleep(1000);
            }
        }
    }
}
