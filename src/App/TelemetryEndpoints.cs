/*
 * Holds the fixed data for blocking tracker and telemetry traffic: named groups of hosts that can
 * be blocked, each group with a title, a summary and a note on its side effects, and a list of
 * hosts that are never blocked. It also holds the addresses of public DNS resolvers and the
 * address ranges shared with large search and cloud services. FindGroup is the only logic here; it
 * turns a group id into one of these groups. Every member is static and readonly, but the arrays
 * and group objects can still be changed at run time.
 */
using System;
using System.Linq;

namespace App
{
    static class TelemetryEndpoints  // tracker and telemetry hosts that can be blocked, in groups
    {
        /// <summary>
        /// Kept as a plain string constant; nothing in this code parses it or compares it with
        /// anything.
        /// </summary>
        public const string ListRevisionDate = "2026-11-01";

        /// <summary>
        /// Each group's Id is unique ("windows", "office", "ads", "apps"), so FindGroup can return
        /// the first match. Hosts are exact host names, not wildcard patterns. Note describes the
        /// effect of blocking the group and is separate from Summary, which says what data the
        /// hosts collect.
        /// </summary>
        public static readonly EndpointGroup[] Groups = new[]
        {
            new EndpointGroup { Id = "windows", Title = "Windows diagnostics & telemetry",
                      Summary = "Windows' usage and diagnostic data, error reports (Watson) and the telemetry settings service.",
                      Note = "Microsoft no longer receives crash reports, so it cannot suggest fixes for a crashing program; Windows Update, Store and Defender keep working.",
                      Hosts = new[] { "v10.events.data.microsoft.com", "v10c.events.data.microsoft.com", "v20.events.data.microsoft.com",
                                    "eu-v10.events.data.microsoft.com", "eu-v20.events.data.microsoft.com", "self.events.data.microsoft.com",
                                    "vortex.data.microsoft.com", "vortex-win.data.microsoft.com", "us.vortex-win.data.microsoft.com",
                                    "eu.vortex-win.data.microsoft.com", "settings-win.data.microsoft.com", "watson.telemetry.microsoft.com",
                                    "watson.microsoft.com", "umwatson.events.data.microsoft.com", "oca.telemetry.microsoft.com",
                                    "telecommand.telemetry.microsoft.com" } },
            new EndpointGroup { Id = "office", Title = "Microsoft Office & Edge telemetry",
                      Summary = "Usage data that Office (Word, Excel, Outlook ...) and the Edge browser send to Microsoft.",
                      Note = "Nothing you use: Office sign-in, activation and updates are on the never-block list.",
                      Hosts = new[] { "nexus.officeapps.live.com", "nexusrules.officeapps.live.com", "mobile.events.data.microsoft.com",
                                    "browser.events.data.msn.com", "browser.events.data.microsoft.com" } },
            new EndpointGroup { Id = "ads", Title = "Advertising & analytics trackers in desktop apps",
                      Summary = "Analytics and ad services many desktop apps report to (Google Analytics / DoubleClick, Firebase, Mixpanel, Amplitude, Segment, Microsoft Ads).",
                      Note = "Free apps may show fewer ads or none. Trackers that share addresses with Google Search, YouTube or Bing are skipped, so those sites keep working.",
                      Hosts = new[] { "www.google-analytics.com", "ssl.google-analytics.com", "region1.google-analytics.com", "stats.g.doubleclick.net",
                                    "ad.doubleclick.net", "googleads.g.doubleclick.net", "pagead2.googlesyndication.com", "app-measurement.com",
                                    "api.mixpanel.com", "api-js.mixpanel.com", "api.amplitude.com", "api2.amplitude.com", "api.segment.io", "bat.bing.com" } },
            new EndpointGroup { Id = "apps", Title = "Other apps: NVIDIA & Adobe telemetry",
                      Summary = "Usage data of NVIDIA GeForce Experience / the NVIDIA app and of Adobe Creative Cloud.",
                      Note = "Nothing you use: driver downloads, sign-in and Creative Cloud downloads use other addresses.",
                      Hosts = new[] { "events.gfe.nvidia.com", "telemetry.gfe.nvidia.com", "cc-api-data.adobe.io" } }
        };

        // hosts that are never blocked
        public static readonly string[] NeverBlockHosts = new[]
        {
            "windowsupdate.microsoft.com", "update.microsoft.com", "fe2.update.microsoft.com", "fe3.delivery.mp.microsoft.com",
            "sls.update.microsoft.com", "download.windowsupdate.com", "dl.delivery.mp.microsoft.com", "tlu.dl.delivery.mp.microsoft.com",
            "geo.prod.do.dsp.mp.microsoft.com", "displaycatalog.mp.microsoft.com", "storeedgefd.dsx.mp.microsoft.com",
            "purchase.mp.microsoft.com", "licensing.mp.microsoft.com", "activation-v2.sls.microsoft.com", "validation-v2.sls.microsoft.com",
            "go.microsoft.com", "definitionupdates.microsoft.com", "wdcp.microsoft.com", "wdcpalt.microsoft.com", "x.cp.wd.microsoft.com",
            "smartscreen-prod.microsoft.com", "checkappexec.microsoft.com", "nav.smartscreen.microsoft.com",
            "login.live.com", "account.live.com", "login.microsoftonline.com", "login.windows.net", "device.login.microsoftonline.com",
            "enterpriseregistration.windows.net", "graph.microsoft.com", "aadcdn.msftauth.net",
            "ctldl.windowsupdate.com", "crl.microsoft.com", "mscrl.microsoft.com", "oneocsp.microsoft.com", "ocsp.msocsp.com",
            "ocsp.digicert.com", "crl3.digicert.com", "crl4.digicert.com", "ocsp.sectigo.com", "crl.certum.pl", "subca.ocsp-certum.com",
            "c.pki.goog", "ocsp.pki.goog", "time.windows.com", "www.msftconnecttest.com", "ipv6.msftconnecttest.com",
            "dns.msftncsi.com", "www.msftncsi.com", "ols.officeapps.live.com", "officeclient.microsoft.com", "officecdn.microsoft.com",
            "config.office.com", "www.office.com", "outlook.office365.com", "outlook.office.com",
            "quametix.io", "www.quametix.io", "relayer.quametix.io", "api.abuseipdb.com", "api.cloudflare.com", "geo.quametix.io", "rdap.arin.net",
            "rdap.db.ripe.net", "rdap.apnic.net", "rdap.lacnic.net", "rdap.afrinic.net", "one.one.one.one", "dns.google" };

        /// <summary>
        /// IPv4 and IPv6 literals are mixed in one string array, seven IPv4 and four IPv6, so any
        /// code that reads this list must accept both address forms.
        /// </summary>
        public static readonly string[] PublicDnsResolvers = new[]  // public DNS resolver addresses
        { "1.1.1.1", "1.0.0.1", "1.1.1.2", "1.0.0.2", "8.8.8.8", "8.8.4.4", "9.9.9.9", "2606:4700:4700::1111", "2606:4700:4700::1001",
          "2001:4860:4860::8888", "2001:4860:4860::8844" };

        public static readonly string[][] GoogleAndMicrosoftRanges = new[]  // address ranges shared with Google and Microsoft services
        {
            new[] { "Google (also Search, YouTube, Gmail)", "142.250.0.0/15", "172.217.0.0/16", "172.253.0.0/16", "216.58.192.0/19",
                    "74.125.0.0/16", "64.233.160.0/19", "209.85.128.0/17", "108.177.0.0/17", "173.194.0.0/16", "216.239.32.0/19", "2a00:1450::/32",
                    "2607:f8b0::/32", "2404:6800::/32", "2800:3f0::/32", "2c0f:fb50::/32", "2001:4860::/32" },
            new[] { "Microsoft front door (also Bing, Microsoft 365)", "13.107.0.0/16", "150.171.0.0/16", "204.79.197.0/24", "2620:1ec::/36" }
        };

        /// <summary>
        /// Ids are matched by ordinal comparison that ignores case, so "Office" finds the "office"
        /// group. An unknown id or a null id matches no group, and the method then returns null, so
        /// callers must check the result.
        /// </summary>
        public static EndpointGroup FindGroup(string id) { return Enumerable.FirstOrDefault(Groups, g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)); }  // group by its id

        /// <summary>
        /// A plain holder with public mutable fields and no constructor. A group built without
        /// setting Hosts has a null array, although every group in Groups sets all five fields.
        /// </summary>
        public sealed class EndpointGroup { public string Id, Title, Summary, Note; public string[] Hosts; }
    }
}
