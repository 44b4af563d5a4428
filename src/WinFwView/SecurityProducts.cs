using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace WinFwView {
  // <summary>Detect which antivirus / EDR / firewall products are installed on this PC. Running
  // services are matched against a list of known vendor keywords (service name and display name),
  // and Windows Security Center adds the products registered there together with their on/off state.
  // Detection only reads; it never touches a product's configuration or policy.</summary>
  public static class SecurityProducts {
    public sealed class Found { public string Name=""; public string Kind=""; public string Source=""; public bool? On; }
    public static List<Found> ThirdPartyFirewalls()
    { var e = Detect(); return e.Where(x=>x.Kind=="fw-registered" && (x.On==true||x.On==null)).ToList(); }
    public static List<Found> OtherFirewallManagers()
    { var e = Detect(); return e.Where(x=>x.Kind=="fw").ToList(); }
    // One-line summary of the detected products; products reported as off are marked "(off)".
    public static string Line()
    { var e=Detect(); if (e.Count==0) return "none found (Windows' own protection only)";
      // The same product can appear with and without "(off)" if it was reported in both states.
      // Distinct removes only exact repeats.
      var av = e.Where(x=>x.Kind=="av"||x.Kind=="edr").Select(x=>x.Name + (x.On==false?" (off)":"")).Distinct().ToList();
      var fw = e.Where(x=>x.Kind=="fw-registered").Select(x=>x.Name + (x.On==false?" (off)":"")).Distinct().ToList();
      var other = e.Where(x=>x.Kind=="fw").Select(x=>x.Name).Distinct().ToList();
      var parts = new List<string>();
      parts.Add("antivirus / endpoint: " + (av.Count>0 ? string.Join(", ",av.ToArray()) : "none found"));
      if (fw.Count>0) parts.Add("registered as the firewall: " + string.Join(", ",fw.ToArray()));
      if (other.Count>0) parts.Add("other firewall tools: " + string.Join(", ",other.ToArray()));
      return string.Join("; ", parts.ToArray());
    }

    // True when f occurs in e (ignoring case) as a word of its own: not preceded by a letter and
    // not followed by a lowercase letter.
    private static bool ContainsWord(string e, string f)
    { int g = e.IndexOf(f, StringComparison.OrdinalIgnoreCase);
      while (g >= 0) {
        bool before = g==0 || !char.IsLetter(e[g-1]);
        // The following character must not be lowercase, so "AVG" matches in "AVGSvc" but "Panda"
        // does not match in "Pandaservice".
        bool after = g+f.Length>=e.Length || !char.IsLower(e[g+f.Length]);
        if (before && after) return true;
        // The search restarts one character past the previous hit, so overlapping occurrences are
        // still checked.
        g = e.IndexOf(f, g+1, StringComparison.OrdinalIgnoreCase); } return false; }

    // Two product names refer to the same product when both mention Defender or their first words match.
    private static bool SameProduct(string e, string f)
    { int g = e.IndexOf("Defender", StringComparison.OrdinalIgnoreCase);
      if (g>=0 && f.IndexOf("Defender", StringComparison.OrdinalIgnoreCase)>=0) return true;
      // Only the text before the first space is compared. "ESET" and "ESET Security" count as the
      // same product; "Trend Micro" and "Trend Vision" do too.
      return e.Split(' ')[0].Equals(f.Split(' ')[0], StringComparison.OrdinalIgnoreCase); }

    // (vendor keyword, display name, kind). The Windows Security Center query below also reports
    // products that are not listed here.
    private static readonly string[][] KnownProducts = new string[][] {
      new string[]{"WinDefend","Microsoft Defender Antivirus","av"},
      new string[]{"Sense","Microsoft Defender for Endpoint","edr"},
      new string[]{"ESET","ESET","av"}, new string[]{"ekrn","ESET","av"},
      new string[]{"F-Secure","F-Secure / WithSecure","av"}, new string[]{"WithSecure","F-Secure / WithSecure","av"}, new string[]{"fshoster","F-Secure / WithSecure","av"},
      new string[]{"Kaspersky","Kaspersky","av"},
      new string[]{"Bitdefender","Bitdefender","av"},
      new string[]{"Sophos","Sophos","av"},
      new string[]{"Avast","Avast","av"}, new string[]{"AVG","AVG","av"}, new string[]{"Avira","Avira","av"},
      new string[]{"Norton","Norton","av"}, new string[]{"Symantec","Symantec","av"},
      new string[]{"McAfee","McAfee / Trellix","av"}, new string[]{"Trellix","McAfee / Trellix","av"},
      new string[]{"Malwarebytes","Malwarebytes","av"}, new string[]{"Trend Micro","Trend Micro","av"},
      new string[]{"Panda","Panda / WatchGuard","av"}, new string[]{"G DATA","G DATA","av"},
      new string[]{"Emsisoft","Emsisoft","av"}, new string[]{"Webroot","Webroot","av"},
      new string[]{"CrowdStrike","CrowdStrike Falcon","edr"}, new string[]{"CSFalcon","CrowdStrike Falcon","edr"},
      new string[]{"SentinelOne","SentinelOne","edr"}, new string[]{"SentinelAgent","SentinelOne","edr"},
      new string[]{"Cylance","Cylance","edr"}, new string[]{"Carbon Black","Carbon Black","edr"},
      new string[]{"Comodo","Comodo","fw"}, new string[]{"ZoneAlarm","ZoneAlarm","fw"},
      new string[]{"GlassWire","GlassWire","fw"}, new string[]{"simplewall","simplewall","fw"},
      new string[]{"TinyWall","TinyWall","fw"}, new string[]{"Windows Firewall Control","Windows Firewall Control","fw"},
      new string[]{"IPBan","IPBan","fw"}, new string[]{"RdpGuard","RdpGuard","fw"}, new string[]{"Fail2Ban","fail2ban","fw"} };

    public static List<Found> Detect()
    {
      // A cached result younger than 10 minutes is returned as the same list instance, so every
      // caller within that window shares one list and any change to its entries shows up for the
      // others.
      if (cachedResult != null && (DateTime.UtcNow - cachedAt).TotalMinutes < 10) return cachedResult;
      var found = new List<Found>();
      // 1) Running services whose service name or display name contains a known vendor keyword.
      try {
        foreach (var svc in ServiceController.GetServices()) {
          try {
            if (svc.Status != ServiceControllerStatus.Running) continue;
            // Reading DisplayName can throw for some services. When it does, only the service name
            // is matched.
            string sn = svc.ServiceName ?? "", dn = ""; try { dn = svc.DisplayName ?? ""; } catch {}
            foreach (var row in KnownProducts) {
              // Only the first matching keyword row counts for a service. Rows that share a
              // display name add just one entry, because entries are kept unique by Name.
              if (ContainsWord(sn, row[0]) || ContainsWord(dn, row[0])) {
                if (!found.Any(x=>x.Name==row[1])) found.Add(new Found{ Name=row[1], Kind=row[2], Source="service " + sn, On=true });
                // Each controller is disposed even when matching throws. A failure on one service
                // skips only that service.
                break; } } } finally { svc.Dispose(); }
        }
      } catch {}
      // 2) Windows Security Center: registered AV + firewall products with their on/off state. A product
      //    already found above takes over the Security Center's name and state.
      foreach (var w in QuerySecurityCenter()) { var ex = found.FirstOrDefault(x=>x.Kind==w.Kind && SameProduct(x.Name, w.Name));
        // A Security Center entry merges into a service hit only when both the kind and the
        // product match. Otherwise it is added as a separate entry.
        if (ex!=null) { ex.Name=w.Name; ex.On=w.On; ex.Source += " + Windows Security"; } else found.Add(w); }
      cachedResult = found; cachedAt = DateTime.UtcNow;
      return found;
    }

    // Ask the Windows Security Center (root\SecurityCenter2) which AV and firewall products are
    // registered on this PC. productState bits 12-15 hold the on/off state (1 = on).
    private static List<Found> QuerySecurityCenter()
    {
      var o = new List<Found>();
      try {
        Type loc = Type.GetTypeFromProgID("WbemScripting.SWbemLocator", false);
        if (loc == null) return o;                       // WMI script host unavailable - skip cleanly
        object locator = Activator.CreateInstance(loc);
        object svc = locator.GetType().InvokeMember("ConnectServer", BindingFlags.InvokeMethod, null, locator, new object[]{".", "root\\SecurityCenter2"});
        string[] classes = new string[]{ "AntiVirusProduct", "FirewallProduct" };
        foreach (var cls in classes) {
          // The query runs per class. AntiVirusProduct rows become "av" and FirewallProduct rows
          // become "fw-registered", which keeps them apart from the service-based "fw" tools.
          foreach (var inst in (System.Collections.IEnumerable)svc.GetType().InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, svc, new object[]{ "SELECT displayName, productState FROM " + cls })) {
            string name = Convert.ToString(inst.GetType().InvokeMember("displayName", BindingFlags.GetProperty, null, inst, null)); int ps = 0;
            // If productState is missing or not convertible, ps stays 0 and the product is
            // reported as off rather than skipped.
            try { ps = Convert.ToInt32(inst.GetType().InvokeMember("productState", BindingFlags.GetProperty, null, inst, null)); } catch {}
            // Instances without a display name are dropped, because matching and the summary both
            // go by name.
            if (string.IsNullOrEmpty(name)) continue;
            // Bits 12-15 of productState hold the on/off state. For example, 0x61100 >> 12 = 0x61,
            // and 0x61 & 0xF = 1, so the product is on. For 0x60100 the same steps give 0, so it
            // is off.
            o.Add(new Found{ Name=name, Kind = (cls=="FirewallProduct"?"fw-registered":"av"), Source="Windows Security", On=((ps>>12)&0xF)==1 });
          }
        }
      } catch {}
      return o;
    }

    // Detection result, reused for 10 minutes.
    private static List<Found> cachedResult; private static DateTime cachedAt;
  }
}
