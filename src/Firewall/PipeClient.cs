/*
 * Runs a line-based JSON request/reply protocol over a local named pipe, with a service side and a
 * panel side. PipeServer starts four threads. Each thread repeatedly creates a pipe instance,
 * waits for a client, reads one request line, answers through Answer and closes the connection.
 * SendRequest is the client side: it writes one command object and reads back one reply line.
 * GetString, ReadTime and ReadTimestamp are shared helpers that read loosely typed fields from the
 * deserialized dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using App;
using App.Controls;
using WebFilter;
using WinFwView;

namespace Firewall
{
	// The named pipe between the protection service and the panel.
	//
	// Anyone at the console may open it and read. The commands that change
	// something are only carried out when the caller's own token, checked by
	// impersonating it, belongs to a local administrator.
	internal static class PipeClient
	{
		public const string DefaultServiceName = "QuametixProtection";
		public const string ServiceName = "QuametixProtection";

		/// <summary>
		/// Both SendRequest and the server use this serializer. Its raised length limit lets large
		/// replies such as event batches or probe groups deserialize.
		/// </summary>
		static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };

		/// <summary>
		/// Any command in this set first has the caller's token checked in Answer. Commands outside
		/// it run for any caller the pipe's access rules admit.
		/// </summary>
		static readonly HashSet<string> AdminCommands = new HashSet<string>
		{
			"ban", "unban", "edit", "forget", "forget_all",
			"selftest", "update_install", "uninstallpw",
			"uninstalling", "uninstall_refused",
		};

		public sealed class PipeServer
		{
			readonly ProtectionEngine engine;
			readonly BanStore bans;
			/// <summary>
			/// Each Serve loop reads this flag only between connections.
			/// </summary>
			volatile bool stopping;

			/// <summary>
			/// This is optional; every use checks it for null first.
			/// </summary>
			public Action<string> Logger;
			public EventRingBuffer LiveLog;

			public PipeServer(ProtectionEngine engine, BanStore bans)
			{
				this.engine = engine; this.bans = bans;
			}

			public void Start()
			{
				// Four threads each create their own pipe instance. The instance limit of -1
				// leaves the count open, so up to four clients can be served at the same time.
				for (int i = 0; i < 4; i++)
				{
					var t = new Thread(Serve);
					t.IsBackground = true; t.Name = "Quametix IPC"; t.Start();
				}
			}

			public void Stop()
			{
				stopping = true;
			}

			// SYSTEM has full control, administrators and interactive users may
			// read and write, and network logons are refused outright.
			static PipeSecurity CreatePipeSecurity()
			{
				var ps = new PipeSecurity();
				ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
				ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
				ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
				ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
				return ps;
			}

			void Serve()
			{
				while (!stopping)
				{
					NamedPipeServerStream s = null;
					try
					{
						s = new NamedPipeServerStream(PipeClient.ServiceName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.None, 64 * 1024, 64 * 1024, CreatePipeSecurity());
						// One connection carries exactly one request line and one reply, and then
						// the instance is disposed.
						s.WaitForConnection();

						var line = new StreamReader(s, System.Text.Encoding.UTF8).ReadLine();

						String reply;
						// A failure inside a command still reaches the client as an {"error":
						// message} reply instead of dropping the connection.
						try { reply = Answer(s, line); }
						catch (Exception e) { reply = PipeClient.Serializer.Serialize(new Dictionary<string, object>{{ "error", e.Message }}); }

						var msg = System.Text.Encoding.UTF8.GetBytes(reply + "\n");
						s.Write(msg, 0, msg.Length);
						s.Flush();
						// This waits until the client has read the reply before the instance is
						// disposed. Failures here are ignored because the reply is already
						// written.
						try { s.WaitForPipeDrain(); } catch { }
					}
					catch (Exception e)
					{
						if (Logger != null) Logger("ipc: " + e.Message);
						// This is a short pause after a pipe or I/O failure, so that a failure
						// that keeps repeating does not make the loop spin.
						Thread.Sleep(200);
					}
					finally { if (s != null) try { s.Dispose(); } catch { } }
				}
			}

			string Answer(NamedPipeServerStream s, string line)
			{
				// A missing line is treated as an empty string. Any JSON that is not an object
				// yields null and becomes "bad request".
				var c = PipeClient.Serializer.DeserializeObject(line ?? "") as Dictionary<string, object>;
				if (c == null) return Error("bad request");

				var cmd = PipeClient.GetString(c, "cmd");

				// This stays "?" for commands that are not checked. The uninstall commands pass it
				// on as the acting account.
				string who = "?";

				if (AdminCommands.Contains(cmd))
				{
					bool ok = false;
					// The check runs under the client's impersonated token, so the identity is the
					// caller's and not the service's. If reading the token throws, ok stays false
					// and the command is refused.
					s.RunAsClient(delegate
					{
						try
						{
							var id = WindowsIdentity.GetCurrent();
							who = id.Name;
							ok = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
						}
						catch { }
					});
					if (!ok) return Error("this change needs Quametix running as administrator");
					// Every checked command is logged except forget, forget_all and those starting
					// with "uninstall". Edit and ban also log their expiry and related fields.
					if (Logger != null && cmd != "forget" && cmd != "forget_all"
					 && !cmd.StartsWith("uninstall"))
						Logger(cmd + " " + PipeClient.GetString(c, "ip") + (cmd == "edit" ? " -> " + PipeClient.GetString(c, "new") + " expiry=" + PipeClient.GetString(c, "expiry") + (PipeClient.GetString(c, "reset") == "1" ? " reset-attempts" : "") : "") + (cmd == "ban" ? " expiry=" + PipeClient.GetString(c, "expiry") + " reason=" + PipeClient.GetString(c, "reason") : "") + "  (by " + who + ")");
				}

				var r = new Dictionary<string, object>();
				switch (cmd)
				{
					case "status":
						r["ok"] = true;
						r["started"] = engine.Started.ToString("o");
						r["bans"] = bans.Active.Count;
						r["version"] = typeof(PipeClient).Assembly.GetName().Version.ToString();
						break;

					case "scans":
						// When the request has no usable time, since becomes DateTime.MinValue, so
						// every recorded scan later than that is returned.
						var since = ReadTime(c, "since");
						var L = new List<object>();
						foreach (var s1 in engine.RecentScans)
							if (s1.Utc > since) L.Add(new Dictionary<string, object>{{ "t", s1.Time.Ticks.ToString() }, { "u", s1.Utc.Ticks.ToString() }, { "ip", s1.Ip }, { "ports", s1.Ports }, { "slow", s1.Slow }, { "dur", s1.Duration }, { "act", s1.Action }, { "banned", s1.Banned }, { "pl", s1.PortList ?? "" }, { "trap", s1.Trap }, { "knock", s1.Knock }, { "att", s1.Attempts }, { "alarm", s1.Alarm } });
						r["scans"] = L;
						break;

					case "vpn":
						string erro;
						var V = RemoteAccessNative.GetVpnSessions(out erro);
						// A null session list means the lookup failed. The reply then carries only
						// an error, with no "ok".
						if (V == null) { r["error"] = erro ?? "RRAS not reachable"; break; }
						var SH = new List<object>();
						foreach (var vs in V)
						{
							// A session without a public address gets one from the login records
							// that match its user and start time, when such a record exists.
							if (string.IsNullOrEmpty(vs.PublicIp) && engine.Logins != null &&
								engine.Logins.VpnLogonOf(vs.User, vs.Start, out string pip, out DateTime pwhen))
							{
								vs.PublicIp = pip; vs.PublicSeen = pwhen;
							}
							SH.Add(new Dictionary<string, object>{
								{ "user", vs.User }, { "dom", vs.Domain }, { "sec", vs.Seconds },
								{ "vip", vs.VpnIp ?? "" }, { "dev", vs.Device ?? "" }, { "pub", vs.PublicIp ?? "" },
								{ "auth", vs.Auth ?? "" }, { "tun", vs.Tunnel ?? "" }, { "in", vs.BytesIn }, { "out", vs.BytesOut },
							});
						}
						r["vpn"] = SH;
						r["acct"] = AccountingLog.Available;
						r["ok"] = true;
						break;

					case "logins":
						var se = ReadTime(c, "since");
						var LI = new List<object>();
						if (engine.Logins != null)
							foreach (var f in engine.Logins.Recent)
								if (f.Utc > se) LI.Add(new Dictionary<string, object>{
									{ "t", f.Time.Ticks.ToString() }, { "u", f.Utc.Ticks.ToString() },
									{ "ip", f.Ip }, { "svc", f.Service }, { "user", f.User }, { "n", f.Count }, { "act", f.Action }, { "banned", f.Banned },
									{ "ws", f.Workstation ?? "" }, { "det", f.Detail ?? "" } });
						r["logins"] = LI;
						if (engine.Logins != null) r["web"] = engine.Logins.WebStatus.Cast<object>().ToList();
						// The firewall tamper entries use their own cursor, fsince, separate from
						// the login cursor since.
						var fs = ReadTime(c, "fsince");
						if (engine.Tamper != null)
							r["fw"] = engine.Tamper.Recent
								.Where(z => z.Utc > fs)
								.Select(z => (object)new Dictionary<string, object>{
									{ "t", z.Time.Ticks.ToString() }, { "u", z.Utc.Ticks.ToString() },
									{ "a", z.Alert }, { "x", z.Text }, { "r", z.Rule ?? "" }, { "p", z.Program ?? "" } })
								.ToList();
						break;

					case "probe_summary":
						// A missing or unparsable minutes value becomes 60, and any value is
						// clamped to 1–60. For example, "90" becomes 60 and "0" becomes 1.
						int pm; if (!int.TryParse(PipeClient.GetString(c, "minutes"), out pm)) pm = 60;
						r["text"] = engine.ProbeSummary(Math.Max(1, Math.Min(60, pm)), PipeClient.GetString(c, "ai") == "1");
						r["count"] = engine.ProbeCount(Math.Max(1, Math.Min(60, pm)), out int pSrc);
						r["sources"] = pSrc;
						break;

					case "probe_ports":
						int pm2; if (!int.TryParse(PipeClient.GetString(c, "minutes"), out pm2)) pm2 = 60;
						var pp = engine.ProbePorts(Math.Max(1, Math.Min(60, pm2)), PipeClient.GetString(c, "exclude"), out int ppC, out int ppS);
						r["count"] = ppC;
						r["sources"] = ppS;
						// This is a flat "port:count" list joined by commas, such as
						// "22:14,3389:6", assuming the keys are ports.
						r["ports"] = string.Join(",", pp.Select(k => k.Key + ":" + k.Value).ToArray());
						r["ok"] = true;
						break;

					// Same rollup made per IP, for the panel's per-source expansion.
					case "probe_groups":
						int pm3; if (!int.TryParse(PipeClient.GetString(c, "minutes"), out pm3)) pm3 = 60;
						// The group count defaults to 3000 and is clamped to 1–5000.
						int pGmax; if (!int.TryParse(PipeClient.GetString(c, "max"), out pGmax)) pGmax = 3000;
						var gl = engine.ProbeGroups(Math.Max(1, Math.Min(60, pm3)), Math.Max(1, Math.Min(5000, pGmax)));
						// Each group is "ip|port|count|firstTicks|lastTicks", and the groups are
						// joined with semicolons.
						r["groups"] = string.Join(";", gl.Select(x => x.Ip + "|" + x.Port + "|" + x.Count + "|" + x.FirstUtc.Ticks + "|" + x.LastUtc.Ticks).ToArray());
						r["ok"] = true;
						break;

					case "ban":
						var exp = PipeClient.GetString(c, "expiry");
						// Only the first character of expiry is passed on. An empty expiry becomes
						// 'n'.
						bans.Add(PipeClient.GetString(c, "ip"), exp.Length > 0 ? exp[0] : 'n', PipeClient.GetString(c, "reason"));
						bans.Flush();
						r["ok"] = true;
						break;

					case "unban":
						// The address is dropped both from the ban store and from the engine's
						// tracked state, and only then is the store flushed.
						bans.Remove(PipeClient.GetString(c, "ip"));
						engine.Forget(PipeClient.GetString(c, "ip"));
						bans.Flush();
						r["ok"] = true;
						break;

					case "edit":
						var problem = bans.Edit(PipeClient.GetString(c, "ip"), PipeClient.GetString(c, "new"), PipeClient.GetString(c, "reason"), PipeClient.GetString(c, "expiry"), PipeClient.GetString(c, "reset") == "1");
						// A non-null string from Edit describes why the change was rejected. In
						// that case nothing is flushed and that text is returned as the error.
						if (problem != null) return Error(problem);
						bans.Flush();
						r["ok"] = true;
						break;

					case "selftest":
						r["text"] = SelfTestChecks.BuildReport("-service");
						r["ok"] = true;
						break;

					case "fwevents":
						if (LiveLog == null) return Error("no live log in this service");
						// An unparsable cursor starts at 0 and an unparsable max uses 1000.
						// CollectEvents clamps max further.
						long fa; if (!long.TryParse(PipeClient.GetString(c, "after"), out fa)) fa = 0;
						int fmax; if (!int.TryParse(PipeClient.GetString(c, "max"), out fmax)) fmax = 1000;
						PipeClient.CollectEvents(LiveLog, fa, fmax, r);
						break;

					case "update_status":
						CachedStatus.WriteStatus(r);
						r["ok"] = true;
						break;

					case "uninstallpw":
						var nope = UninstallProtection.ChangePassword(PipeClient.GetString(c, "old"), PipeClient.GetString(c, "new"), who);
						if (nope != null) return Error(nope);
						r["ok"] = true;
						break;

					case "uninstalling":
						UninstallProtection.ReportRemovalAttempt(false, PipeClient.GetString(c, "how"), who);
						r["ok"] = true;
						break;

					case "uninstall_refused":
						UninstallProtection.ReportRemovalAttempt(true, PipeClient.GetString(c, "how"), who);
						r["ok"] = true;
						break;

					case "update_check":
						CachedStatus.CheckNow();
						CachedStatus.WriteStatus(r);
						r["ok"] = true;
						break;

					case "eula_accept":
						string accepter = null;
						// This reads the account under the caller's impersonated token, so the
						// acceptance is recorded for whoever sent the request. No administrator
						// check applies.
						s.RunAsClient(delegate
						{
							try { using (var id = System.Security.Principal.WindowsIdentity.GetCurrent()) accepter = id.Name; }
							catch { }
						});
						if (string.IsNullOrEmpty(accepter)) return Error("the caller's account could not be read");
						if (!LicenceAgreement.RecordCurrentUser(accepter)) return Error("not saved: " + ProtectionSettings.lastError);
						if (Logger != null) Logger("licence agreement accepted by " + accepter);
						r["ok"] = true;
						break;

					case "update_install":
						var bad = CachedStatus.InstallNow();
						if (bad != null) return Error(bad);
						CachedStatus.WriteStatus(r);
						r["ok"] = true;
						break;

					case "netlist_update":
						NetworkList.RequestRefresh();
						r["ok"] = true;
						break;

					case "forget":
						engine.Forget(PipeClient.GetString(c, "ip"));
						r["ok"] = true;
						break;

					case "forget_all":
						engine.ForgetSessions();
						r["ok"] = true;
						break;

					default:
						return Error("unknown command " + cmd);
				}
				return Serializer.Serialize(r);
			}

			/// <summary>
			/// Every failure reply has the same shape: one "error" key and no "ok".
			/// </summary>
			static string Error(string m) { return Serializer.Serialize(new Dictionary<string, object> { { "error", m } }); }

			// The explicit UTC form wins when it is present; the local tick
			// count is the fallback.
			static DateTime ReadTime(Dictionary<string, object> c, string k)
			{
				if (long.TryParse(PipeClient.GetString(c, "u" + k), out long b) && b > 0 && b < DateTime.MaxValue.Ticks) return new DateTime(b, DateTimeKind.Utc);
				// Local ticks are converted to UTC so they compare against the UTC times of the
				// entries. Values of zero or less, or beyond DateTime.MaxValue, are ignored.
				if (long.TryParse(PipeClient.GetString(c, k), out b) && b > 0 && b < DateTime.MaxValue.Ticks) return DateTimeConvert.ToUtc(new DateTime(b, DateTimeKind.Local));
				return DateTime.MinValue;
			}
		}

		// Events after the given cursor, capped by count and by about 4 MB of text.
		internal static void CollectEvents(EventRingBuffer log, long after, int max, Dictionary<string, object> reply)
		{
			long first, last, from;
			// The count is clamped to 0–5000. first, last and from come from the ring buffer and
			// are echoed back so the client can place its next cursor.
			var events = log.ReadFrom(after, Math.Max(0, Math.Min(5000, max)), out first, out last, out from);
			var lines = new List<string>(events.Count);
			long total = 0;
			foreach (FwEvent ev in events)
			{
				var text = EventRingBuffer.Serialize(ev);
				total += text.Length;
				// The first event is always kept, even when it alone exceeds the size cap. For
				// example, with texts of 3 MB, 2 MB and 1 MB, only the first is returned, because
				// the running total reaches 5 MB at the second.
				if (total > 4194304L && lines.Count > 0) break;
				lines.Add(text);
			}
			reply["ok"] = true;
			// The session id is sent back so a client can tell when the buffer belongs to a new
			// service session and its cursor no longer applies.
			reply["inst"] = log.SessionId;
			reply["first"] = first.ToString();
			reply["last"] = last.ToString();
			reply["from"] = from.ToString();
			reply["ev"] = lines;
		}

		public static Dictionary<string, object> SendRequest(string c, Dictionary<string, object> extra = null, int timeout = 3000)
		{
			try
			{
				// The impersonation level lets the service's RunAsClient calls read this caller's
				// token, which the administrator and account checks depend on.
				using (var p = new NamedPipeClientStream(".", PipeClient.ServiceName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation))
				{
					p.Connect(timeout);
					var m = new Dictionary<string, object> { { "cmd", c } };
					// Every extra value is sent as a string, and null becomes "". The server reads
					// all fields through GetString anyway.
					if (extra != null) foreach (var e in extra) m[e.Key] = e.Value == null ? "" : e.Value.ToString();
					var bytes = System.Text.Encoding.UTF8.GetBytes(Serializer.Serialize(m) + "\n");
					p.Write(bytes, 0, bytes.Length);
					p.Flush();

					var r = new StreamReader(p, System.Text.Encoding.UTF8).ReadLine();
					return Serializer.DeserializeObject(r ?? "") as Dictionary<string, object>;
				}
			}
			catch { return null; }
		}

		public static ServiceControllerStatus? GetServiceStatus()
		{
			try
			{
				using (var s = new ServiceController(PipeClient.ServiceName)) { return s.Status; }
			}
			catch { return null; }
		}

		internal static string GetString(Dictionary<string, object> c, string k)
		{
			// A null dictionary, a missing key or a null value each give "", so callers can parse
			// the result without null checks.
			return c != null && c.TryGetValue(k, out var v) && v != null ? v.ToString() : "";
		}

		/// <summary>
		/// This reads an entry's time the same way as ReadTime, preferring "u" (UTC ticks) over "t"
		/// (local ticks) and returning DateTime.MinValue when neither parses.
		/// </summary>
		internal static DateTime ReadTimestamp(Dictionary<string, object> c)
		{
			if (long.TryParse(GetString(c, "u"), out long b) && b > 0 && b < DateTime.MaxValue.Ticks) return new DateTime(b, DateTimeKind.Utc);
			if (long.TryParse(GetString(c, "t"), out b) && b > 0 && b < DateTime.MaxValue.Ticks) return DateTimeConvert.ToUtc(new DateTime(b, DateTimeKind.Local));
			return DateTime.MinValue;
		}
	}
}
