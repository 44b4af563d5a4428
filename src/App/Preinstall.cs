/*
 * Handles an installation whose trial is started later by the program itself. Command-line
 * switches and the setup file name supply a partner code, which is normalised, confirmed with the
 * server through RegisterPartner and stored by SavePartner together with hashed marks of the
 * current networks. TryStartTrial, called while Pending holds, pauses retries after a stored error
 * and will not contact the server with a partner code while the computer is still on a recorded
 * network. Automatic installs set through MarkAutoInstall skip that network check. All state lives
 * in shared ProtectionSettings keys, and RunSelfTest checks the pure helpers and writes a report
 * to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Firewall;

namespace App
{
    static class Preinstall
    {
        // the /preinstall switch: a pre-installed computer has no serial number,
        // the first contact with the server at the buyer's starts the trial
        public const string PreinstallMarker = "preinstall";
        /// <summary>
        /// Default value of PreinstallVia when MarkAutoInstall gets no source; TryStartTrial
        /// compares against it to choose the store wording of its success notice.
        /// </summary>
        public const string StoreMarker = "msstore";

        // the router's ARP entry
        [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
        private static extern int SendArp(uint destination, uint source, byte[] macAddress, ref uint length);

        /// <summary>
        /// Partner code saved by SavePartner; an empty string means no partner-driven pre-install.
        /// </summary>
        public static string Partner
        {
            get { return ProtectionSettings.GetString("PreinstallPartner", ""); }
        }

        public static string Error
        {
            get { return ProtectionSettings.GetString("PreinstallError", ""); }
        }

        /// <summary>
        /// True while a pre-install is set up and no license key exists yet; TryStartTrial returns
        /// at once otherwise, so once a key is present the stored pre-install settings no longer
        /// cause server contacts.
        /// </summary>
        public static bool Pending
        {
            get { return Waiting && LicenseManager.Key.Length == 0; }
        }

        public static string AutoVia
        {
            get { return ProtectionSettings.GetString("PreinstallVia", ""); }
        }

        /// <summary>
        /// Either source counts: a partner code from SavePartner or an automatic source from
        /// MarkAutoInstall.
        /// </summary>
        public static bool Waiting
        {
            get { return Partner.Length > 0 || AutoVia.Length > 0; }
        }

        // that exact switch (any case) - not the word "store" anywhere
        public static bool HasStoreFlag(string[] args)
        {
            // A null array yields false; each argument is trimmed and a null entry becomes empty,
            // so " /STORE " matches while "/storex" does not.
            if (args != null) return Array.Exists(args, delegate(string arg)
            {
                return string.Equals((arg ?? "").Trim(), "/store",
                    StringComparison.OrdinalIgnoreCase);
            });
            return false;
        }

        public static string WaitText
        {
            get
            {
                // The automatic-install wording applies only when there is no partner code; with
                // both set, the seller wording wins.
                return AutoVia.Length > 0 && Partner.Length == 0
                    ? "The free 30-day trial starts in a moment - Quametix is " +
                      "contacting the Quametix license server (needs internet)."
                    : "Pre-installed by the seller of this computer - the free 30-day " +
                      "trial starts by itself when the computer is connected to the " +
                      "internet at its new owner's.";
            }
        }

        // --- starting the pre-installed trial -----------------------------

        // one contact with the license server
        public static LicenseManager.LicenseInfo StartTrial(out string error, string detail = null)
        {
            // The via value sent is the automatic source when set, otherwise the preinstall
            // marker; the partner goes as null rather than empty when none is saved, and detail is
            // passed through unchanged.
            return LicenseManager.StartTrial(out error, AutoVia.Length > 0 ? AutoVia : PreinstallMarker,
                                Partner.Length > 0 ? Partner : null, detail);
        }

        // marks an automatic install (by default from the Microsoft Store) and
        // clears the previous error and try time
        public static void MarkAutoInstall(string via)
        {
            // Clearing the error and the try time lets TryStartTrial try at once instead of
            // waiting out its 24-hour pause.
            ProtectionSettings.SetString("PreinstallVia", string.IsNullOrEmpty(via) ? StoreMarker : via);
            ProtectionSettings.SetString("PreinstallError", "");
            ProtectionSettings.SetString("PreinstallTriedUtc", "");
        }

        // --- partner codes --------------------------------------------------

        public static string Referral
        {
            get { return ProtectionSettings.GetString("ReferralPartner", ""); }
        }

        // the code lives in the file name: "QuametixSetup_CODE.exe"; the browser's
        // own numbering when a file is saved twice ("(1)", "(2)" before the
        // extension) is accepted. Anything else: no code.
        public static string CodeFromFileName(string path)
        {
            // Directory and extension are dropped first; the pattern then needs the fixed setup
            // prefix, an underscore, 3 to 16 ASCII letters or digits and an optional " (n)"
            // suffix, so a download saved as prefix_wy2wbk (1).exe yields "wy2wbk".
            string name = Path.GetFileNameWithoutExtension(path ?? "") ?? "";
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(name,
                @"^QuametixSetup_([A-Za-z0-9]{3,16})(?:\s*\(\d+\))?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The pattern already limits the code to ASCII letters and digits of the right length,
            // so NormalizeCode only upper-cases it here, e.g. "wy2wbk" becomes "WY2WBK".
            return match.Success ? NormalizeCode(match.Groups[1].Value) : "";
        }

        // kept only when no referral code is stored yet
        public static void SaveReferral(string code)
        {
            code = NormalizeCode(code);
            // The first referral wins: a later code never overwrites a stored one, and an invalid
            // code normalises to empty and is dropped.
            if (code.Length > 0 && Referral.Length == 0)
                ProtectionSettings.SetString("ReferralPartner", code);
        }

        // the user's own partner code beats the referral code
        public static string TrialPartner
        {
            // Falls back to the stored referral code when no partner code was saved.
            get { return Partner.Length > 0 ? Partner : Referral; }
        }

        public static bool HasPreinstallFlag(string[] args)
        {
            // Same trimmed, case-insensitive exact match as HasStoreFlag, here for the preinstall
            // switch.
            return args != null && Array.Exists(args, delegate(string arg)
            {
                return string.Equals((arg ?? "").Trim(), "/preinstall",
                    StringComparison.OrdinalIgnoreCase);
            });
        }

        public static string ReadPartnerArg(string[] args)
        {
            if (args == null) return "";
            foreach (string arg in args)
            {
                string text = (arg ?? "").Trim();
                // Both "=" and ":" are accepted as separators; both prefixes are 9 characters
                // long, which is why Substring(9) yields the value. Only the first /partner
                // argument counts, even when its value normalises to empty.
                if (text.StartsWith("/partner=", StringComparison.OrdinalIgnoreCase) ||
                    text.StartsWith("/partner:", StringComparison.OrdinalIgnoreCase))
                    return NormalizeCode(text.Substring(9));
            }
            return "";
        }

        // a code acceptable to the server: letters and digits, at most 16
        public static string NormalizeCode(string code)
        {
            // Spaces and then surrounding double quotes are stripped before upper-casing, so
            // "\"xy9\"" becomes "XY9". Any inner space or symbol, or more than 16 characters,
            // returns empty; there is no minimum length here, and char.IsLetterOrDigit also
            // accepts non-ASCII letters.
            code = (code ?? "").Trim().Trim('"').ToUpperInvariant();
            return code.Length > 0 && code.Length <= 16 && code.All(char.IsLetterOrDigit)
                ? code : "";
        }

        // contacts the server; true only when it confirms the code
        public static bool RegisterPartner(string code, out string error)
        {
            error = null;
            Dictionary<string, object> reply;
            // A transport exception becomes an unreachable-server error instead of propagating to
            // the caller.
            try
            {
                reply = RelayClient.SendRequest(
                    new Dictionary<string, object>{{"cmd","preinstall"},{"partner",code}},
                    30, true);
            }
            catch (Exception e) { error = "the Quametix server cannot be reached: " + e.Message; return false; }
            // Success needs a boolean true under "ok"; a null reply, a missing key or a
            // non-boolean value all fall through to failure.
            object v; if (reply != null && reply.TryGetValue("ok", out v) && v is bool &&
                (bool)v) return true;
            // The server's own error text is used when it is present and non-empty; otherwise a
            // generic message is given.
            object m; error = reply != null && reply.TryGetValue("error", out m) &&
                m != null && m.ToString().Length > 0 ? m.ToString()
                : "the server did not confirm the partner code";
            return false;
        }

        public static void SavePartner(string code)
        {
            // Recording the current network marks here makes the seller's networks the reference
            // that TryStartTrial must later see changed; clearing the error and try time allows an
            // immediate first attempt.
            ProtectionSettings.SetString("PreinstallPartner", code);
            ProtectionSettings.SetString("PreinstallNet", string.Join(",", GetNetworkMarks().ToArray()));
            ProtectionSettings.SetString("PreinstallError", "");
            ProtectionSettings.SetString("PreinstallTriedUtc", "");
        }

        // one attempt to start the pending trial; after an error the next
        // attempt waits 24 hours. With a partner code the computer must be on
        // a network other than the recorded one.
        public static void TryStartTrial(System.Action<string> notify)
        {
            if (!Pending) return;
            // A do-nothing delegate lets the rest of the method call notify without null checks.
            if (notify == null) notify = delegate(string message) { };
            DateTime now = DateTime.UtcNow;
            // A missing or unparsable try time becomes MinValue, so the 24-hour pause never blocks
            // a first attempt.
            long atTicks; var lastTry = long.TryParse(ProtectionSettings.GetString("PreinstallTriedUtc", ""),
                out atTicks) ? new DateTime(atTicks, DateTimeKind.Utc) : DateTime.MinValue;
            // The pause applies only after a stored error: an error from 23 hours ago returns
            // here, one from 25 hours ago tries again. Wait replies and unreachable-server errors
            // store no error, so they are retried on the next call.
            if (Error.Length > 0 && (now - lastTry).TotalHours < 24) return;
            var recorded = Csv(ProtectionSettings.GetString("PreinstallNet", ""));
            var mine = GetNetworkMarks();
            // Automatic installs skip the network test; with a partner code an attempt is made
            // only when IsNewNetwork finds no current network among the recorded ones.
            if (Partner.Length > 0 && !IsNewNetwork(recorded, mine)) return;
            // The try time is written before the server is contacted, so it is recorded even when
            // the call throws.
            ProtectionSettings.SetString("PreinstallTriedUtc", now.Ticks.ToString(CultureInfo.InvariantCulture));
            string error; LicenseManager.LicenseInfo info = null;
            // An exception is turned into an error text so it follows the same handling as a
            // refused start.
            try { info = StartTrial(out error); }
            catch (Exception e) { error = e.Message; }
            if (info != null && info.IsUsable)
            {
                ProtectionSettings.SetString("PreinstallError", "");
                ProtectionSettings.SetString("PreinstallStartedUtc", now.Ticks.ToString(CultureInfo.InvariantCulture));
                // Cached license data is dropped so the new trial is read afresh.
                LicenseManager.InvalidateCache();
                notify(Partner.Length > 0
                    ? "pre-installed Quametix: the free 30-day trial started on " +
                      "this computer's new network"
                    : "Quametix " + (AutoVia == StoreMarker ? "from the Microsoft Store" :
                        "installed via " + AutoVia) +
                      ": the free 30-day trial started");
                return;
            }
            // A missing result with no error text still counts as a failure, reported as "not
            // started".
            error = error ?? "not started";
            if (error.StartsWith("preinstall-wait", StringComparison.Ordinal))
            {
                // not a failure: the current networks are remembered as the seller's
                ProtectionSettings.SetString("PreinstallNet", string.Join(",", recorded.Union(mine).Take(32).ToArray()));
                notify("pre-installed Quametix: still at the seller's address - the trial waits for the buyer's network");
            }
            else if (error.StartsWith("the license server cannot be reached",
                    StringComparison.Ordinal))
                notify("pre-installed Quametix: " + error + " - tried again later");
            else
            {
                // Only errors other than the two cases above are stored, which starts the 24-hour
                // pause for the following calls.
                ProtectionSettings.SetString("PreinstallError", error);
                notify("pre-installed Quametix: the trial was not started - " + error);
            }
        }

        // true when the current networks are known and none of them is among
        // the recorded ones; an unknown recorded network counts as new
        public static bool IsNewNetwork(ICollection<string> recorded, ICollection<string> mine)
        {
            // No readable current network means no contact, while an empty recorded list with a
            // known current network counts as new. Otherwise a single shared mark is enough to
            // count as the old network: recorded {aaaa, bbbb} with current {cccc, bbbb} gives
            // false.
            if (mine == null || mine.Count == 0) return false;
            if (recorded == null || recorded.Count == 0) return true;
            return !mine.Any(recorded.Contains);
        }

        static List<string> Csv(string text)
        {
            // Splits a comma list, trims the entries and drops empty ones; null or empty input
            // gives an empty list.
            return (text ?? "").Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }

        // this computer's networks as hashed marks: the MAC of each IPv4
        // gateway (ARP), and each IPv6 gateway with this adapter's hardware
        public static List<string> GetNetworkMarks()
        {
            var marks = new List<string>();
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down, loopback adapters and tunnel adapters are skipped.
                    if (adapter.OperationalStatus != OperationalStatus.Up ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    foreach (GatewayIPAddressInformation gateway in adapter.GetIPProperties().GatewayAddresses)
                    {
                        IPAddress address = gateway.Address;
                        // Unspecified gateway addresses carry no network identity and are skipped.
                        if (address == null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) continue;
                        string mark = null;
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string mac = GetGatewayMac(address);
                            // An IPv4 gateway is identified by its hardware address from ARP; no
                            // mark is made when the lookup fails.
                            if (mac != null) mark = "mac:" + mac;
                        }
                        else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                            // link-local fe80::1 lives in every network: only the hardware pins the network down
                            mark = "gw6:" + address + "%" + adapter.GetPhysicalAddress();
                        if (mark != null)
                        {
                            string hash = HashNetwork(mark);
                            // Each mark is stored as its hash and kept once, so two adapters
                            // behind the same router add one entry.
                            if (!marks.Contains(hash)) marks.Add(hash);
                        }
                    }
                }
            }
            catch { }
            // An exception while reading adapters returns the marks gathered so far, possibly
            // none, which IsNewNetwork treats as no network.
            return marks;
        }

        // a salted marks value: no hardware address and no full IP address is
        // read off the stored list
        internal static string HashNetwork(string mark)
        {
            // The mark is lower-cased and prefixed with a fixed salt before SHA-256, and the hex
            // digest is cut to its first 16 characters, so "X" and "x" give the same value.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes("quametix-preinstall-net|" + mark.ToLowerInvariant())))
                    .Replace("-", "").Substring(0, 16);
        }

        static string GetGatewayMac(IPAddress address)
        {
            try
            {
                // SendArp fills up to six bytes and reports the number written through length; a
                // return of zero means success.
                byte[] mac = new byte[6];
                uint length = 6;
                // BitConverter reads the address bytes in machine order, so the uint keeps the
                // bytes in network order in memory, which is how the native call takes the
                // destination.
                if (SendArp(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, mac, ref length) == 0 && length > 0)
                {
                    // an all-zero address is worthless as a network mark
                    if (mac.All(b => b == 0)) return null;
                    // Formats the bytes as dash-separated hex pairs; the length is capped at the
                    // buffer size of six.
                    return BitConverter.ToString(mac, 0, (int)Math.Min(length, 6));
                }
            }
            catch { }
            return null;
        }

        // self-test: pure logic only, nothing is sent to the server
        public static int RunSelfTest()
        {
            var lines = new List<string>();
            var failures = 0;
            // Records each check as a PASS or FAIL line and counts the failures.
            System.Action<bool, string> pass = (ok, desc) =>
            {
                lines.Add((ok ? "PASS  " : "FAIL  ") + desc);
                if (!ok) failures++;
            };
            try
            {
                pass(HasPreinstallFlag(new [] { "/quiet", "/PreInstall" })
                     && !HasPreinstallFlag(new [] { "/quiet" }) && !HasPreinstallFlag(null),
                     "/preinstall recognised (any case), absent = no");
                pass(ReadPartnerArg(new [] { "/preinstall", "/partner=ab12cd" }) == "AB12CD",
                     "/partner=code read, upper case");
                pass(ReadPartnerArg(new [] { "/partner:\"XY9\"" }) == "XY9", "/partner:\"code\" read");
                pass(ReadPartnerArg(new [] { "/partner=AB 12" }) == "" && ReadPartnerArg(new [] { "/partner=AB;DEL" }) == ""
                     && ReadPartnerArg(new [] { "/partner=" + new string('A', 17) }) == "",
                     "a code with spaces / symbols / too long is no code");
                pass(CodeFromFileName("C:\\Users\\x\\Downloads\\QuametixSetup_WY2WBK.exe") == "WY2WBK",
                     "download name QuametixSetup_CODE.exe -> the partner code");
                pass(CodeFromFileName("C:\\Users\\x\\Downloads\\QuametixSetup_wy2wbk (1).exe") == "WY2WBK",
                     "a second download 'QuametixSetup_CODE (1).exe' -> the same code");
                pass(CodeFromFileName("C:\\x\\QuametixSetup.exe") == "" && CodeFromFileName("C:\\x\\QuametixSetup (2).exe") == ""
                     && CodeFromFileName("C:\\x\\Quametix.exe") == "", "the normal setup / the app: no code");
                pass(CodeFromFileName("C:\\x\\QuametixSetup_A;B.exe") == "" && CodeFromFileName("C:\\x\\QuametixSetup_" + new string('A', 17) + ".exe") == "",
                     "symbols / too long in the name: no code");
                pass(ReadPartnerArg(new [] { "/quiet" }) == "", "no /partner = empty");

                var net = new List<string>{"aaaa", "bbbb"};
                pass(!IsNewNetwork(net, new List<string>{"aaaa"}),
                     "same router as the workshop: nothing is sent");
                pass(!IsNewNetwork(net, new List<string>{"cccc", "bbbb"}),
                     "one of the networks is the workshop's: nothing is sent");
                pass(IsNewNetwork(net, new List<string>{"dddd"}),
                     "another network (the buyer's): the trial is asked for");
                pass(!IsNewNetwork(net, new List<string>()),
                     "no network: nothing is sent");
                pass(IsNewNetwork(new List<string>(), new List<string>{"dddd"}),
                     "workshop network unknown: the server decides");

                pass(HashNetwork("x") == HashNetwork("X") && HashNetwork("x") != HashNetwork("y"), "marks: case-insensitive, different routers differ");
                pass(HashNetwork("x").Length == 16 && !HashNetwork("x").Contains("00-11"),
                     "marks: a 16-character hash, the hardware address not readable");

                // This check reads the real adapters and also passes on an empty list.
                var mine = GetNetworkMarks();
                pass(mine.All(m => m.Length == 16), "this computer's networks read (" + mine.Count + ")");

                pass(Csv("").SequenceEqual(new [] { "a", "b" }),
                     "stored list read");
                pass(WaitText.IndexOf("30-day trial", StringComparison.Ordinal) > 0,
                     "the waiting text names the trial");
                pass(HasStoreFlag(new [] { "/quiet", "/accepteula", "/STORE" })
                     && !HasStoreFlag(new [] { "/quiet", "/storex" }) && !HasStoreFlag(null),
                     "/store recognised (any case), nothing else");
            }
            catch (Exception ex)
            {
                // a runner exception must not read as a pass
                pass(false, "exception: " + ex);
            }
            lines.Add("");
            lines.Add(failures == 0 ? "ALL PASSED" : (failures + " FAILED"));
            // The report goes to a fixed file in the temp folder; a write failure is ignored so
            // the result still reflects the checks.
            try { File.WriteAllLines(Path.Combine(Path.GetTempPath(),
                "quametix-selftest-preinstall.txt"), lines.ToArray()); } catch { }
            // Returns 0 when all checks passed and 1 otherwise, suitable as a process exit code.
            return failures == 0 ? 0 : 1;
        }
    }
}
