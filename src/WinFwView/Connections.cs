/*
 * Builds a snapshot of the machine's TCP and UDP endpoints, over IPv4 and IPv6, by calling the IP
 * Helper table functions and walking the raw rows they return. Each row becomes a Conn with a
 * decoded endpoint, a state and an owning process id. List fetches the process-name and image-path
 * dictionaries once, then passes them to every table reader to fill in Process and Path. Both
 * dictionaries come from a shared cache under one lock, so concurrent calls see a consistent view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using App;

namespace WinFwView
{
	public static class Connections
	{
		/// <summary>
		/// Indexed by the numeric TCP state in each row, so index 0 is an empty placeholder and the
		/// rest follow the row's state numbering; values past the end are shown as the raw number.
		/// </summary>
		private static readonly string[] TcpStates = new string[]
		{
			"", "CLOSED", "LISTEN", "SYN-SENT", "SYN-RCVD", "ESTABLISHED", "FIN-WAIT1",
			"FIN-WAIT2", "CLOSE-WAIT", "CLOSING", "LAST-ACK", "TIME-WAIT", "DELETE-TCB"
		};

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int addressFamily, int tableClass, int reserved);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int addressFamily, int tableClass, int reserved);

		private const int AfInet = 2;

		private const int AfInet6 = 23;

		private const int TcpTableOwnerPidAll = 5;

		private const int UdpTableOwnerPid = 1;

		/// <summary>
		/// Six 32-bit fields, 24 bytes in sequence; the address and ports hold network-order values
		/// that FormatAddress and ConvertPort decode.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct TcpRowOwnerPid
		{
			public uint State;
			public uint LocalAddress;
			public uint LocalPort;
			public uint RemoteAddress;
			public uint RemotePort;
			public uint OwningPid;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct UdpRowOwnerPid
		{
			public uint LocalAddress;
			public uint LocalPort;
			public uint OwningPid;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(IntPtr handle);

		private const uint ProcessQueryLimitedInformation = 4096U;

		/// <summary>
		/// Guards processNames, processNamesTime and processPaths together.
		/// </summary>
		private static readonly object cacheLock = new object();

		private static Dictionary<int, string> processNames = new Dictionary<int, string>();

		/// <summary>
		/// MinValue makes the first GetProcessNames call always rebuild the cache.
		/// </summary>
		private static DateTime processNamesTime = DateTime.MinValue;

		/// <summary>
		/// Maps pid to a pair of (process name seen when the path was read, image path or null), so
		/// a path is re-read only when a pid's name changes.
		/// </summary>
		private static readonly Dictionary<int, KeyValuePair<string, string>> processPaths = new Dictionary<int, KeyValuePair<string, string>>();

		private static string GetProcessPath(int pid)
		{
			// Ids 0 and 4 are skipped without trying to open them, and so get no path.
			if (pid <= 4) return null;
			IntPtr handle = Connections.OpenProcess(4096U, false, pid);
			if (handle == IntPtr.Zero) return null;
			string result;
			try
			{
				StringBuilder stringBuilder = new StringBuilder(1024);
				int capacity = stringBuilder.Capacity;
				// capacity goes in as the buffer size and comes back as the written length; on
				// failure the result is null rather than a partial string.
				bool flag = Connections.QueryFullProcessImageName(handle, 0, stringBuilder, ref capacity);
				result = (flag ? stringBuilder.ToString() : null);
			}
			finally
			{
				// The handle is closed even if the query throws.
				Connections.CloseHandle(handle);
			}
			return result;
		}

		/// <summary>
		/// Each table is read in its own try with an empty catch, so a failure in one leaves the
		/// rows already added by the others; rows appear as IPv4 TCP, IPv4 UDP, IPv6 TCP, IPv6 UDP.
		/// </summary>
		public static List<Conn> List()
		{
			List<Conn> list = new List<Conn>();
			Dictionary<int, string> dictionary = Connections.GetProcessNames();
			Dictionary<int, string> dictionary2 = Connections.GetProcessPaths();
			try
			{
				Connections.ReadIpv4Table(true, list, dictionary, dictionary2);
			}
			catch
			{
			}
			try
			{
				Connections.ReadIpv4Table(false, list, dictionary, dictionary2);
			}
			catch
			{
			}
			try
			{
				Connections.ReadIpv6Table(true, list, dictionary, dictionary2);
			}
			catch
			{
			}
			try
			{
				Connections.ReadIpv6Table(false, list, dictionary, dictionary2);
			}
			catch
			{
			}
			return list;
		}

		private static void ReadIpv6Table(bool tcp, List<Conn> list, Dictionary<int, string> names, Dictionary<int, string> paths)
		{
			int size = 0;
			int rowSize = (tcp ? 56 : 28);
			if (tcp)
			{
				// First call with a null buffer only reports the needed byte size in size.
				Connections.GetExtendedTcpTable(IntPtr.Zero, ref size, true, 23, 5, 0);
			}
			else
			{
				Connections.GetExtendedUdpTable(IntPtr.Zero, ref size, true, 23, 1, 0);
			}
			if (size <= 0) return;
			// Extra slack so rows added between the sizing call and the real call still fit.
			size += 4096;
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				uint status = (tcp ? Connections.GetExtendedTcpTable(buffer, ref size, true, 23, 5, 0) : Connections.GetExtendedUdpTable(buffer, ref size, true, 23, 1, 0));
				if (status != 0u) return;
				int count = Marshal.ReadInt32(buffer);
				// The buffer is a 4-byte row count followed by count fixed-size rows; reading
				// stops if that span would run past size.
				if (count < 0 || 4L + (long)count * (long)rowSize > (long)size) return;
				for (int i = 0; i < count; i++)
				{
					IntPtr rowPointer = new IntPtr(buffer.ToInt64() + 4L + (long)i * (long)rowSize);
					Func<int, string> readAddress = (int offset) =>
					{
						byte[] array = new byte[16];
						Marshal.Copy(new IntPtr(rowPointer.ToInt64() + (long)offset), array, 0, 16);
						return new IPAddress(array).ToString();
					};
					Func<int, int> readPort = (int offset) => Connections.ConvertPort((uint)Marshal.ReadInt32(rowPointer, offset));
					// The code reads the local address at offset 0, local port at 20, remote
					// address at 24, remote port at 44, state at 48, and pid at 52 for TCP or 24
					// for UDP.
					int pid = Marshal.ReadInt32(rowPointer, (tcp ? 52 : 24));
					Conn item = new Conn
					{
						Proto = (tcp ? "TCP" : "UDP"),
						Local = NetworkInfo.FormatEndpoint(readAddress(0), readPort(20)),
						LocalPort = readPort(20),
						Pid = pid,
						Process = (names.ContainsKey(pid) ? names[pid] : ""),
						Path = (paths.ContainsKey(pid) ? paths[pid] : string.Format("[Process ID : {0}]", pid))
					};
					if (tcp)
					{
						uint state = (uint)Marshal.ReadInt32(rowPointer, 48);
						item.Remote = NetworkInfo.FormatEndpoint(readAddress(24), readPort(44));
						item.State = (state < Connections.TcpStates.Length ? Connections.TcpStates[(int)state] : state.ToString());
					}
					else
					{
						// UDP has no remote end or state, so fixed placeholders are used.
						item.Remote = "*:*";
						item.State = "LISTEN";
					}
					list.Add(item);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		private static void ReadIpv4Table(bool tcp, List<Conn> list, Dictionary<int, string> names, Dictionary<int, string> paths)
		{
			int size = 0;
			if (tcp)
			{
				Connections.GetExtendedTcpTable(IntPtr.Zero, ref size, true, 2, 5, 0);
			}
			else
			{
				Connections.GetExtendedUdpTable(IntPtr.Zero, ref size, true, 2, 1, 0);
			}
			// size comes from the sizing call above.
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				uint status = (tcp ? Connections.GetExtendedTcpTable(buffer, ref size, true, 2, 5, 0) : Connections.GetExtendedUdpTable(buffer, ref size, true, 2, 1, 0));
				if (status != 0u) return;
				int count = Marshal.ReadInt32(buffer);
				// The first 4 bytes hold the row count; rows start right after.
				IntPtr rowPointer = new IntPtr(buffer.ToInt64() + 4L);
				for (int i = 0; i < count; i++)
				{
					if (tcp)
					{
						Connections.TcpRowOwnerPid quad = (Connections.TcpRowOwnerPid)Marshal.PtrToStructure(rowPointer, typeof(Connections.TcpRowOwnerPid));
						// Steps by the marshaled struct size, 24 bytes here and 12 for UDP rows.
						rowPointer = new IntPtr(rowPointer.ToInt64() + (long)Marshal.SizeOf(typeof(Connections.TcpRowOwnerPid)));
						list.Add(new Conn
						{
							Proto = "TCP",
							Local = Connections.FormatAddress(quad.LocalAddress) + ":" + Connections.ConvertPort(quad.LocalPort),
							Remote = Connections.FormatAddress(quad.RemoteAddress) + ":" + Connections.ConvertPort(quad.RemotePort),
							LocalPort = Connections.ConvertPort(quad.LocalPort),
							State = (quad.State < Connections.TcpStates.Length ? Connections.TcpStates[(int)quad.State] : quad.State.ToString()),
							Pid = (int)quad.OwningPid,
							Process = (names.ContainsKey((int)quad.OwningPid) ? names[(int)quad.OwningPid] : ""),
							Path = (paths.ContainsKey((int)quad.OwningPid) ? paths[(int)quad.OwningPid] : string.Format("[Process ID : {0}]", quad.OwningPid))
						});
					}
					else
					{
						Connections.UdpRowOwnerPid pair = (Connections.UdpRowOwnerPid)Marshal.PtrToStructure(rowPointer, typeof(Connections.UdpRowOwnerPid));
						rowPointer = new IntPtr(rowPointer.ToInt64() + (long)Marshal.SizeOf(typeof(Connections.UdpRowOwnerPid)));
						list.Add(new Conn
						{
							Proto = "UDP",
							Local = Connections.FormatAddress(pair.LocalAddress) + ":" + Connections.ConvertPort(pair.LocalPort),
							Remote = "*:*",
							LocalPort = Connections.ConvertPort(pair.LocalPort),
							State = "LISTEN",
							Pid = (int)pair.OwningPid,
							Process = (names.ContainsKey((int)pair.OwningPid) ? names[(int)pair.OwningPid] : ""),
							Path = (paths.ContainsKey((int)pair.OwningPid) ? paths[(int)pair.OwningPid] : string.Format("[Process ID : {0}]", pair.OwningPid))
						});
					}
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// IPAddress(long) reads the value in the stored network byte order, e.g. 0x0100007F prints
		/// as 127.0.0.1.
		/// </summary>
		private static string FormatAddress(uint address)
		{
			return new IPAddress((long)address).ToString();
		}

		/// <summary>
		/// Swaps the two low bytes from network order; e.g. a stored 0x5000 gives (0x00 &lt;&lt; 8)
		/// + 0x50 = 80. Higher bits are ignored.
		/// </summary>
		private static int ConvertPort(uint port)
		{
			return (((int)port & 255) << 8) + (int)(port >> 8 & 255U);
		}

		/// <summary>
		/// Returns the shared cached dictionary, not a copy, so callers must treat it as read-only.
		/// </summary>
		private static Dictionary<int, string> GetProcessNames()
		{
			object obj;
			Monitor.Enter(obj = Connections.cacheLock);
			Dictionary<int, string> result;
			try
			{
				// A snapshot younger than 500 ms is reused, so List calls in quick succession
				// avoid re-enumerating processes.
				if ((DateTime.UtcNow - Connections.processNamesTime).TotalMilliseconds < 500.0)
				{
					result = Connections.processNames;
				}
				else
				{
					Dictionary<int, string> dictionary = new Dictionary<int, string>();
					Process[] processes = Process.GetProcesses();
					for (int i = 0; i < processes.Length; i++)
					{
						// Each Process is disposed; one whose name can't be read is left out.
						using (Process process = processes[i])
						{
							try
							{
								dictionary[process.Id] = process.ProcessName;
							}
							catch
							{
							}
						}
					}
					// The cache is swapped for a new dictionary rather than changed in place, so
					// dictionaries handed out earlier stay unchanged.
					Connections.processNames = dictionary;
					Connections.processNamesTime = DateTime.UtcNow;
					result = dictionary;
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}

		private static Dictionary<int, string> GetProcessPaths()
		{
			// Taken before entering the lock; GetProcessNames takes the same lock itself.
			Dictionary<int, string> processSnapshot = Connections.GetProcessNames();
			object obj;
			Monitor.Enter(obj = Connections.cacheLock);
			Dictionary<int, string> result;
			try
			{
				foreach (KeyValuePair<int, string> keyValuePair in processSnapshot)
				{
					KeyValuePair<string, string> keyValuePair2;
					// A missing entry, or a pid now held by a process with another name, triggers
					// a fresh path read; null results are stored too, so failed reads aren't
					// retried while the name stays the same.
					if (!Connections.processPaths.TryGetValue(keyValuePair.Key, out keyValuePair2) || keyValuePair2.Key != keyValuePair.Value)
					{
						Connections.processPaths[keyValuePair.Key] = new KeyValuePair<string, string>(keyValuePair.Value, Connections.GetProcessPath(keyValuePair.Key));
					}
				}
				// Pids that vanished from the snapshot are dropped; the keys are copied to a list
				// first so the dictionary isn't changed during enumeration.
				foreach (int key in (from pid in Connections.processPaths.Keys
				where !processSnapshot.ContainsKey(pid)
				select pid).ToList<int>())
				{
					Connections.processPaths.Remove(key);
				}
				Dictionary<int, string> dictionary = new Dictionary<int, string>();
				foreach (KeyValuePair<int, KeyValuePair<string, string>> keyValuePair3 in Connections.processPaths)
				{
					// Null paths are left out, so table readers fall back to the "[Process ID :
					// n]" text for those pids.
					if (keyValuePair3.Value.Value != null)
					{
						dictionary[keyValuePair3.Key] = keyValuePair3.Value.Value;
					}
				}
				result = dictionary;
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
	}
}
