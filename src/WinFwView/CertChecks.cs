using System;
using System.Net;

namespace WinFwView {

    // Detect Windows certificate-revocation checks. Windows checks whether a
    // server certificate was revoked over plain HTTP port 80 (an OCSP lookup or
    // a CRL download from the certificate authority that issued it). So a TCP
    // connection on port 80 (or an OCSP/CRL host on 443) to a known CA's
    // revocation host is one of those checks.
    public static class CertChecks {

        // host -> certificate authority. A "*." prefix matches a whole family of
        // sub-domains. Ordering matters: the first listing that matches wins.
        private static readonly string[][] KnownIssuers = new string[][] {
            new string[] {"*.pki.goog",         "Google Trust Services"},
            new string[] {"*.digicert.com",     "DigiCert"},
            new string[] {"*.lencr.org",        "Let's Encrypt"},
            new string[] {"*.letsencrypt.org",  "Let's Encrypt"},
            new string[] {"*.sectigo.com",      "Sectigo"},
            new string[] {"*.comodoca.com",     "Sectigo (Comodo)"},
            new string[] {"*.usertrust.com",    "Sectigo (USERTrust)"},
            new string[] {"*.globalsign.com",   "GlobalSign"},
            new string[] {"*.entrust.net",      "Entrust"},
            new string[] {"*.godaddy.com",      "GoDaddy"},
            new string[] {"*.starfieldtech.com","Starfield (GoDaddy)"},
            new string[] {"*.amazontrust.com",  "Amazon Trust Services"},
            new string[] {"crl.microsoft.com",       "Microsoft"},
            new string[] {"mscrl.microsoft.com",     "Microsoft"},
            new string[] {"oneocsp.microsoft.com",   "Microsoft"},
            new string[] {"ocsp.msocsp.com",         "Microsoft"},
            new string[] {"www.microsoft.com",       "Microsoft (www.microsoft.com/pki)"},
            new string[] {"ctldl.windowsupdate.com", "Microsoft (trusted root list)"},
            new string[] {"*.certum.pl",        "Certum"},
        };

        // The certificate authority a certificate-check host belongs to, or null.
        public static string Issuer(string host, int port) {
            // Only ports 80 and 443 can be revocation traffic; any other port, or an empty host,
            // yields null without scanning the table.
            if (string.IsNullOrEmpty(host) || (port != 80 && port != 443)) return null;
            // Normalised so "CRL.DigiCert.com." and "crl.digicert.com" compare equal: a trailing
            // root dot is dropped and case is folded before matching.
            string h = host.Trim().TrimEnd('.').ToLowerInvariant();
            string issuer = null;
            foreach (string[] kv in KnownIssuers) {
                string pat = kv[0];
                // "*.lencr.org" matches "lencr.org" itself and any name ending ".lencr.org", but
                // not "xlencr.org", because the suffix tested keeps its leading dot.
                bool match = pat.StartsWith("*.")
                    ? (h == pat.Substring(2) || h.EndsWith(pat.Substring(1)))
                    : (h == pat);
                if (match) { issuer = kv[1]; break; }
            }
            // Google Trust Services' revocation (CRL) hosts served from gstatic.com.
            if (issuer == null && h.EndsWith(".gstatic.com") && h.Contains("crl"))
                issuer = "Google Trust Services";
            // Other CAs: a host that is clearly an OCSP responder / CRL distribution host.
            if (issuer == null && (h.StartsWith("ocsp.") || h.StartsWith("crl.") ||
                                   h.Contains(".ocsp.") || h.Contains(".crl.")))
                issuer = "a certificate authority";
            // Unknown hosts stop here; the 443 filter below only ever narrows a match, never
            // creates one.
            if (issuer == null) return null;
            // For port 443 (normal HTTPS), only OCSP/CRL hosts count, so ordinary
            // browsing of a certificate authority's site is not flagged.
            if (port == 443 && !h.Contains("ocsp") && !h.Contains("crl")) return null;
            return issuer;
        }

        // The certificate-authority host behind a TCP/80 or TCP/443 connection, or null -
        //   1. the cached host name of the remote IP (DnsCache.Host);
        //   2. otherwise a reverse lookup of the remote IP, capped at 1.5s.
        public static string Detect(FwEvent fe, out string host) {
            host = "";
            if (fe == null) return null;
            if (!string.Equals(fe.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)) return null;
            if (fe.DstPort != 80 && fe.DstPort != 443) return null;
            if (string.IsNullOrEmpty(fe.DstIp)) return null;
            // A throwing cache is treated like a miss, so the reverse lookup below still gets a
            // chance.
            try { host = DnsCache.Host(fe.DstIp) ?? ""; } catch { host = ""; }
            string issuer = Issuer(host, fe.DstPort);
            if (issuer != null) return issuer;
            // Reached when the cached name is missing or is not a CA host; this can block the
            // caller for up to 1.5s.
            string rev = ReverseHost(fe.DstIp);
            if (!string.IsNullOrEmpty(rev) && Issuer(rev, fe.DstPort) != null) {
                // The out host is replaced only when the reverse name matches, so a non-matching
                // lookup leaves the cached name in place.
                host = rev;
                return Issuer(rev, fe.DstPort);
            }
            return null;
        }

        // Reverse-resolve the remote IP asynchronously, capped at 1.5s. The async
        // pattern can't cancel the underlying resolver thread, but it does bound
        // the wait. On timeout or failure null is returned.
        private static string ReverseHost(string ip) {
            try {
                IPAddress addr;
                if (!IPAddress.TryParse(ip, out addr)) return null;
                IAsyncResult ar = Dns.BeginGetHostEntry(addr, null, null);
                // WaitOne(1500) returning false means the lookup is still pending; the result is
                // abandoned rather than awaited.
                if (!ar.AsyncWaitHandle.WaitOne(1500)) return null;
                // HostName is the resolver's primary name for the address, which may differ from
                // the name the connection was opened with.
                return Dns.EndGetHostEntry(ar).HostName;
            } catch { return null; }
        }

        // An "allow outbound TCP to remote port 80, any local port" rule, such as
        // the built-in certificate-revocation exceptions.
        public static bool IsCertCheckRule(FwRule r) {
            return r != null
                && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)
                && ((r.RemotePort ?? "").Trim() == "80")
                && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any");
        }
    }
}
