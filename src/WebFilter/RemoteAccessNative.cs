/*
 * Lists the current VPN sessions of the local Windows Remote Access server through mprapi.dll.
 * GetVpnSessions first builds one VpnSession per level-0 connection record, keyed by session
 * handle. It then fills them in from level-1 connection statistics and from a port enumeration,
 * which gives the tunnel name and byte counts summed per connection. Last, it adds the public
 * address, device, VPN address and auth from AccountingLog. Each native buffer is freed with
 * MprAdminBufferFree after its records are copied, and the server handle is disconnected in a
 * finally block. The private structs mirror native record layouts, so their field order and fixed
 * string sizes set the offsets used when reading.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;

using WinFwView;

namespace WebFilter
{
	internal static class RemoteAccessNative
	{
		/// <summary>
		/// Level-0 connection record. The fixed-size strings are inline character arrays, so
		/// Marshal.SizeOf gives the distance between records in the array.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ConnectionRecord
		{
			public IntPtr SessionHandle;

			public IntPtr PortHandle;

			public uint Seconds;

			public uint ReservedA;

			public uint ReservedB;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string Interface;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string User;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string Domain;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string Device;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct PortRecord
		{
			public IntPtr PortHandle;

			public IntPtr ConnectionId;

			public uint StateFlags;

			public uint ReservedFlags;

			public uint LineCount;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string PortName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string MediaName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
			public string ConnectionName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string DeviceType;
		}

		/// <summary>
		/// Per-port counters returned by MprAdminPortGetInfo at level 1. Only BytesOut and BytesIn
		/// are read.
		/// </summary>
		private struct PortStats
		{
			public IntPtr Handle;

			public IntPtr ConnectionId;

			public uint ReservedA;

			public uint ReservedB;

			public uint BytesOut;

			public uint BytesIn;

			public uint PacketsOut;

			public uint PacketsIn;

			public uint ErrorsOut;

			public uint ErrorsIn;

			public uint DiscardsOut;

			public uint DiscardsIn;

			public uint RetriesOut;

			public uint RetriesIn;

			public uint CrcOut;

			public uint CrcIn;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct TunnelAddress
		{
			public uint ReservedFlags;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string ReservedText;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string VpnIp;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ClientIdentity
		{
			public uint IdentityFlags;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
			public string IdentityName;
		}

		/// <summary>
		/// Level-1 connection record. Details embeds the nested structs inline, so their sizes set
		/// where the counters that follow begin.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ConnectionStats
		{
			public IntPtr SessionHandle;

			public IntPtr PortHandle;

			public ConnectionInfo Details;

			public uint BytesOut;

			public uint BytesIn;

			public uint FramesIn;

			public uint FramesOut;

			public uint ErrorsIn;

			public uint ErrorsOut;

			public uint DiscardsIn;

			public uint DiscardsOut;

			public uint RetriesIn;

			public uint RetriesOut;

			public uint CrcErrors;

			public uint TimeoutErrors;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct DeviceName
		{
			public uint DeviceFlags;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string DeviceText;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ProfileName
		{
			public uint ProfileFlags;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string ProfileText;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ConnectionInfo
		{
			public DeviceName Device;

			public TunnelAddress Address;

			public ProfileName Profile;

			public ClientIdentity Identity;
		}

		/// <summary>
		/// A null server name connects to the local server. The handle must be released with
		/// MprAdminServerDisconnect.
		/// </summary>
		[DllImport("mprapi.dll", EntryPoint = "MprAdminServerConnect", CharSet = CharSet.Unicode)]
		private static extern int MprAdminServerConnect(string serverName, out IntPtr serverHandle);

		[DllImport("mprapi.dll", EntryPoint = "MprAdminServerDisconnect")]
		private static extern void MprAdminServerDisconnect(IntPtr serverHandle);

		/// <summary>
		/// The level chooses the record layout: 0 reads ConnectionRecord and 1 reads
		/// ConnectionStats. uint.MaxValue asks for every entry in one buffer, and a zero resume
		/// handle means no paging.
		/// </summary>
		[DllImport("mprapi.dll", EntryPoint = "MprAdminConnectionEnum")]
		private static extern int MprAdminConnectionEnum(IntPtr serverHandle, uint level, out IntPtr buffer, uint preferredMaxLength, out uint entriesRead, out uint totalEntries, IntPtr resumeHandle);

		[DllImport("mprapi.dll", EntryPoint = "MprAdminBufferFree")]
		private static extern int MprAdminBufferFree(IntPtr buffer);

		[DllImport("mprapi.dll", EntryPoint = "MprAdminPortEnum")]
		private static extern int MprAdminPortEnum(IntPtr serverHandle, uint level, IntPtr connectionHandle, out IntPtr buffer, uint preferredMaxLength, out uint entriesRead, out uint totalEntries, IntPtr resumeHandle);

		[DllImport("mprapi.dll", EntryPoint = "MprAdminPortGetInfo")]
		private static extern int MprAdminPortGetInfo(IntPtr serverHandle, uint level, IntPtr portHandle, out IntPtr buffer);

		/// <summary>
		/// Any exception, such as a service that is not installed, is reported as not running.
		/// </summary>
		public static bool IsRemoteAccessRunning()
		{
			try
			{
				using (ServiceController serviceController = new ServiceController("RemoteAccess"))
				{
					return serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// HandleProcessCorruptedStateExceptions lets the catch below also handle access violations
		/// raised while reading native buffers. The method returns null with error set if the
		/// connection or reading fails. Otherwise it returns a list, which can be empty.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static List<VpnSession> GetVpnSessions(out string error)
		{
			error = null;
			IntPtr serverHandle = IntPtr.Zero;
			List<VpnSession> result;
			try
			{
				int connectResult = MprAdminServerConnect(null, out serverHandle);
				if (connectResult != 0)
				{
					error = "RRAS admin connection failed (" + connectResult + ")";
					result = null;
				}
				else
				{
					Dictionary<long, VpnSession> sessionsByHandle = new Dictionary<long, VpnSession>();
					List<VpnSession> sessions = new List<VpnSession>();
					IntPtr buffer;
					uint entriesRead;
					uint totalEntries;
					// A failed enumeration is not reported; the result simply has fewer sessions
					// or less detail.
					if (MprAdminConnectionEnum(serverHandle, 0u, out buffer, uint.MaxValue, out entriesRead, out totalEntries, IntPtr.Zero) == 0 && buffer != IntPtr.Zero)
					{
						try
						{
							int recordSize = Marshal.SizeOf(typeof(ConnectionRecord));
							for (uint index = 0u; index < entriesRead; index += 1u)
							{
								// Each entry is read at buffer + index * record size, computed in
								// 64 bits so large addresses do not overflow.
								ConnectionRecord record = (ConnectionRecord)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (long)index * (long)recordSize), typeof(ConnectionRecord));
								VpnSession session = new VpnSession
								{
									User = record.User,
									Domain = record.Domain,
									Seconds = record.Seconds,
									Interface = record.Interface,
									Device = record.Device,
									Start = DateTime.Now.AddSeconds((double)(-(double)record.Seconds))
								};
								// The same object goes into both collections. The dictionary lets
								// later passes find a session by handle, while the list keeps
								// enumeration order. A repeated handle is kept only once in the
								// dictionary but twice in the list.
								sessionsByHandle[record.SessionHandle.ToInt64()] = session;
								sessions.Add(session);
							}
						}
						finally
						{
							MprAdminBufferFree(buffer);
						}
					}
					// Level-1 records are matched to sessions by session handle; records for
					// handles not seen at level 0 are ignored.
					if (MprAdminConnectionEnum(serverHandle, 1u, out buffer, uint.MaxValue, out entriesRead, out totalEntries, IntPtr.Zero) == 0 && buffer != IntPtr.Zero)
					{
						try
						{
							int statsSize = Marshal.SizeOf(typeof(ConnectionStats));
							for (uint index = 0u; index < entriesRead; index += 1u)
							{
								ConnectionStats stats = (ConnectionStats)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (long)index * (long)statsSize), typeof(ConnectionStats));
								VpnSession vpnSession;
								if (sessionsByHandle.TryGetValue(stats.SessionHandle.ToInt64(), out vpnSession))
								{
									vpnSession.VpnIp = stats.Details.Address.VpnIp;
									// The unsigned counters are widened through ulong, so values
									// above int.MaxValue stay positive.
									vpnSession.BytesOut = (long)(ulong)stats.BytesOut;
									vpnSession.BytesIn = (long)(ulong)stats.BytesIn;
									// A device name from level 0 takes priority over this one.
									if (string.IsNullOrEmpty(vpnSession.Device))
									{
										vpnSession.Device = stats.Details.Device.DeviceText;
									}
								}
							}
						}
						finally
						{
							MprAdminBufferFree(buffer);
						}
					}
					var portBytesIn = new Dictionary<long, long>();
					var portBytesOut = new Dictionary<long, long>();
					var tunnels = new Dictionary<long, string>();
					IntPtr portBuffer;
					if (MprAdminPortEnum(serverHandle, 0u, new IntPtr(-1), out buffer, uint.MaxValue, out entriesRead, out totalEntries, IntPtr.Zero) == 0 && buffer != IntPtr.Zero)
					{
						try
						{
							int portSize = Marshal.SizeOf(typeof(PortRecord));
							for (uint index = 0u; index < entriesRead; index += 1u)
							{
								PortRecord port = (PortRecord)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (long)index * (long)portSize), typeof(PortRecord));
								// Only ports whose connection id is non-zero and matches a known
								// session are used.
								long key = port.ConnectionId.ToInt64();
								if (key != 0L && sessionsByHandle.ContainsKey(key))
								{
									if (!string.IsNullOrEmpty(port.ConnectionName))
									{
										// When several ports share a connection, the last
										// non-empty name wins.
										tunnels[key] = port.ConnectionName;
									}
									if (MprAdminPortGetInfo(serverHandle, 1u, port.PortHandle, out portBuffer) == 0 && portBuffer != IntPtr.Zero)
									{
										try
										{
											PortStats portStats = (PortStats)Marshal.PtrToStructure(portBuffer, typeof(PortStats));
											long existing;
											// Byte counts are summed across all ports of a
											// connection: ports with 100 and 250 bytes out give
											// 350.
											portBytesOut[key] = (portBytesOut.TryGetValue(key, out existing) ? existing : 0L) + (long)((ulong)portStats.BytesOut);
											portBytesIn[key] = (portBytesIn.TryGetValue(key, out existing) ? existing : 0L) + (long)((ulong)portStats.BytesIn);
										}
										finally
										{
											MprAdminBufferFree(portBuffer);
										}
									}
								}
							}
						}
						finally
						{
							MprAdminBufferFree(buffer);
						}
					}
					foreach (KeyValuePair<long, VpnSession> keyValuePair in sessionsByHandle)
					{
						long bytes;
						// Port totals fill only counters that are still zero after the level-1
						// pass, so connection-level statistics take priority.
						if (keyValuePair.Value.BytesIn == 0L && portBytesIn.TryGetValue(keyValuePair.Key, out bytes))
						{
							keyValuePair.Value.BytesIn = bytes;
						}
						if (keyValuePair.Value.BytesOut == 0L && portBytesOut.TryGetValue(keyValuePair.Key, out bytes))
						{
							keyValuePair.Value.BytesOut = bytes;
						}
						string tunnel;
						if (tunnels.TryGetValue(keyValuePair.Key, out tunnel))
						{
							keyValuePair.Value.Tunnel = tunnel;
						}
					}
					foreach (VpnSession vpnSession2 in sessions)
					{
						// The match uses user, VPN address and the computed start time. A null
						// result leaves the session unchanged.
						AccountingLog.AccountingRecord record = AccountingLog.FindSession(vpnSession2.User, vpnSession2.VpnIp, vpnSession2.Start);
						if (!(record == null))
						{
							if (!string.IsNullOrEmpty(record.CallerAddress))
							{
								vpnSession2.PublicIp = record.CallerAddress;
								vpnSession2.PublicSeen = record.Time;
							}
							if (string.IsNullOrEmpty(vpnSession2.Device))
							{
								vpnSession2.Device = record.Device;
							}
							if (string.IsNullOrEmpty(vpnSession2.VpnIp))
							{
								vpnSession2.VpnIp = record.VpnAddress;
							}
							// Auth is overwritten whenever a record is found, unlike the fields
							// above, which are filled only when empty.
							vpnSession2.Auth = record.Auth;
						}
					}
					result = sessions;
				}
			}
			catch (Exception ex)
			{
				// Any exception throws away the partial list and returns only the message.
				error = ex.Message;
				result = null;
			}
			finally
			{
				// Disconnects only if the connect call produced a handle. Exceptions from the
				// disconnect are swallowed so they cannot replace the result.
				if (serverHandle != IntPtr.Zero)
				{
					try
					{
						MprAdminServerDisconnect(serverHandle);
					}
					catch
					{
					}
				}
			}
			return result;
		}
	}
}
