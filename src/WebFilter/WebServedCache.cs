using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WinFwView;

namespace WebFilter {
/* What the watched web sites actually answer.

A scanner that requests every WordPress plugin, a config file or an
actuator path it knows is probing, not visiting: a site that never served
a .php file or a /wp-* path does not get such a request from an ordinary
visitor. This registry learns, per watched site, which file extensions and
path families it answered with success. Once a site has 200 successful
requests, a request for a group it never served is a web probe.

The file (web-served.tsv in the data folder) holds one line per watched
site after a header line:

  site <TAB> successful requests <TAB> u + last seen ticks <TAB> served extensions
        <TAB> served path families

the extensions and path families comma-separated, lower case.

- extension groups: .php (php, php3, php4, php5, php7, phtml), .asp/.aspx
  and .jsp/.do/.action - a site that served one extension of a group
  never gets a probe for that group.
- path families: /wp-*, /cgi-bin/, /vendor/, phpunit, /actuator, /solr,
  /Telerik.Web.UI.

A line that cannot be read is skipped; that site learns again. */
internal sealed class WebServedCache {
  public const int SuccessThreshold = 200;
  internal int MaxSites, MaxExtensionsPerSite;
  internal Func<DateTime> Clock;
  readonly string filePath;
  readonly Dictionary<string, SiteRecord> sites;
  readonly object sync;
  bool loaded, changed, important;
  DateTime lastSave;
  public WebServedCache(string path) {
    MaxSites = 500;
    MaxExtensionsPerSite = 100;
    Clock = delegate{ return DateTime.UtcNow; };
    // Site keys are compared without case. Extensions and families use ordinal comparison because
    // they are always stored in lower case.
    sites = new Dictionary<string, SiteRecord>(StringComparer.OrdinalIgnoreCase);
    sync = new object();
    lastSave = DateTime.MinValue;
    filePath = path;
  }
  sealed class SiteRecord {
    public long SuccessCount;
    public DateTime LastSeen;
    public readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.Ordinal);
    public readonly HashSet<string> Families = new HashSet<string>(StringComparer.Ordinal);
  }
  public string FilePath {
    get { return filePath; }
  }
  // >= 200 and < 300, plus 304 (Not Modified): the last one means the client already had the file from an earlier visit
  public static bool IsSuccessStatus(int status) {
    // && binds tighter than ||. Redirects (301, 302) are not success, so a site that redirects
    // every path learns nothing from them.
    return status >= 200 && status < 300 || status == 304;
  }
  // the path part only, lower case, query string and fragment cut - "/WP-Login.PHP?x=1" -> "/wp-login.php"
  internal static string NormalizePath(string url) {
    string path = url != null ? url : "";
    int cut = path.IndexOfAny(new char[]{'?', '#'});
    if (cut >= 0) path = path.Substring(0, cut);
    // A malformed %-escape throws. The path is then kept as it is. Unescaping comes before the ';'
    // and extension steps, so "/x%2ephp" gives extension "php".
    try { path = Uri.UnescapeDataString(path); } catch {
    }
    path = path.Replace('\\', '/').ToLowerInvariant();
    // a proxy log line ("GET http://host/path"): only the path matters
    if (path.StartsWith("http://") || path.StartsWith("https://")) {
      int slash = path.IndexOf('/', path.IndexOf("//", StringComparison.Ordinal) + 2);
      path = slash >= 0 ? path.Substring(slash) : "/";
    }
    // Path parameters are cut after unescaping. "/a/b.jsp;jsessionid=1" becomes "/a/b.jsp".
    int parameters = path.IndexOf(';');
    if (parameters >= 0) path = path.Substring(0, parameters);
    return path;
  }
  // the extension of the last path part ("php", "js") - a very long one or one with other characters is no extension
  internal static string GetExtension(string path) {
    string text = path != null ? path : "";
    int slash = text.LastIndexOf('/');
    string name = slash >= 0 ? text.Substring(slash + 1) : text;
    int dot = name.LastIndexOf('.');
    // A name without a dot, or one ending with a dot, has no extension.
    if (dot < 0 || dot == name.Length - 1) return "";
    string extension = name.Substring(dot + 1);
    // An extension longer than 10 characters, or one with anything but letters and digits, gives
    // "". Such a request is judged by its path families only.
    if (extension.Length > 10 || !extension.All(char.IsLetterOrDigit)) return "";
    return extension;
  }
  // the group of an extension a site may never serve, null for any other file type (picture, style sheet, page)
  internal static string ExtensionToFamily(string extension) {
    switch (extension) {
      case "php": case "php3": case "php4": case "php5": case "php7": case "phtml":
        return "php";
      case "asp": case "aspx":
        return "asp";
      case "jsp": case "do": case "action":
        return "java";
    }
    return null;
  }
  static string FamilyText(string family) {
    // Anything other than "php" or "asp" is shown as the Java group. Only the three group names
    // reach this.
    return family == "php" ? ".php" : family == "asp" ? ".asp/.aspx" : ".jsp/.do/.action";
  }
  // the path families of a normalized path: a short list of well known markers
  internal static List<string> GetFamilies(string path) {
    List<string> families = new List<string>();
    // Empty segments are removed, so "//wp-admin//" still yields "wp-admin".
    string[] parts = (path ?? "").Split(new char[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
    int index = 0;
    while (index < parts.Length) {
      string part = parts[index];
      // Segments are lower case here, so "telerik.web.ui" matches
      // "/Telerik.Web.UI.WebResource.axd". "phpunit" may appear anywhere in a segment.
      string family = part.StartsWith("wp-") ? "wp" : part == "cgi-bin" ? "cgi-bin" : part == "vendor" ? "vendor" : part == "actuator" ? "actuator" : part == "solr" ? "solr" : part.StartsWith("telerik.web.ui") ? "telerik" : part.Contains("phpunit") ? "phpunit" : null;
      // Each family is listed once per path, in the order it first appears.
      // "/vendor/phpunit/phpunit/..." gives "vendor,phpunit".
      if (family != null && !families.Contains(family)) families.Add(family);
      index = index + 1;
    }
    return families;
  }
  static string PathFamilyText(string family) {
    switch (family) {
      case "wp": return "/wp-*";
      case "cgi-bin": return "/cgi-bin/";
      case "vendor": return "/vendor/";
      case "actuator": return "/actuator";
      case "solr": return "/solr";
      case "telerik": return "/Telerik.Web.UI";
    }
    // "phpunit" has no special text and is shown as it is.
    return family;
  }
  // a successful request of this site
  public void Record(string site, string url) {
    if (string.IsNullOrEmpty(site)) return;
    string path = NormalizePath(url);
    string extension = GetExtension(path);
    List<string> families = GetFamilies(path);
    SiteRecord record;
    lock (sync) {
      Load();
      record = GetSite(site);
      record.SuccessCount++;
      record.LastSeen = Clock();
      changed = true;
      // Reaching the threshold counts as an important change, so the end of the learning phase is
      // saved within a minute instead of ten. The self test checks this with the shop site.
      if (record.SuccessCount == SuccessThreshold) important = true;
      // The count is checked before Add. Once a site holds MaxExtensionsPerSite extensions, no new
      // one is learned for it, but the ones it already has still count.
      if (extension.Length > 0 && record.Extensions.Count < MaxExtensionsPerSite && record.Extensions.Add(extension)) important = true;
      foreach (string family in families) if (record.Families.Add(family)) important = true;
    }
    SaveIfDue();
  }
  // lock held: the site's record; the least recently seen site goes when MaxSites is reached
  SiteRecord GetSite(string site) {
    SiteRecord record;
    if (sites.TryGetValue(site, out record)) return record;
    if (sites.Count >= MaxSites) {
      // Each new site past the limit means a full scan to find the least recently seen site, so
      // the cost grows with MaxSites.
      string oldest = sites.OrderBy(delegate(KeyValuePair<string, SiteRecord> entry){ return entry.Value.LastSeen; }).First().Key;
      sites.Remove(oldest);
    }
    // A new site gets the current time, so it is not the next one removed.
    sites[site] = record = new SiteRecord{LastSeen = Clock()};
    return record;
  }
  // the probe-group extensions an IIS site (W3SVC + id) never served; null when the site is unknown or still learning
  public List<string> GetUnservedExtensions(string siteId) {
    lock (sync) {
      Load();
      foreach (KeyValuePair<string, SiteRecord> entry in sites) {
        string key = entry.Key.TrimEnd('\\', '/');
        // A site is matched by the end of its key, "W3SVC" + id, after trailing slashes are cut. A
        // site with fewer than SuccessThreshold requests is passed over, and the first site that
        // matches and has finished learning gives the answer.
        if (!key.EndsWith("W3SVC" + siteId, StringComparison.OrdinalIgnoreCase) || entry.Value.SuccessCount < SuccessThreshold) continue;
        ServedFamilyFilter filter = new ServedFamilyFilter();
        // ExtensionToFamily gives null for extensions outside the three groups. The set may hold
        // that null, but the group extensions tested below never map to null, so it never matches
        // them.
        filter.KnownFamilies = new HashSet<string>(entry.Value.Extensions.Select(ExtensionToFamily), StringComparer.OrdinalIgnoreCase);
        return new string[]{"php", "php3", "php4", "php5", "php7", "phtml", "asp", "aspx", "jsp", "do", "action"}.Where(filter.IsUnserved).ToList();
      }
      return null;
    }
  }
  // the successful request count of a site (0 when unknown)
  public long GetSuccessCount(string site) {
    lock (sync) {
      Load();
      SiteRecord record;
      return sites.TryGetValue(site ?? "", out record) ? record.SuccessCount : 0;
    }
  }
  // why a request of this site is a probe; null when it is not, or when the site is still learning
  public string GetProbeReason(string site, string url) {
    if (string.IsNullOrEmpty(site)) return null;
    string path = NormalizePath(url);
    string family = ExtensionToFamily(GetExtension(path));
    List<string> families = GetFamilies(path);
    // Most requests have no group extension and no path family. They return here without taking
    // the lock or loading the file.
    if (family == null && families.Count == 0) return null;
    SiteRecord record;
    lock (sync) {
      Load();
      // An unknown site and a site still learning both give null, so nothing is judged before
      // SuccessThreshold.
      if (!sites.TryGetValue(site, out record) || record.SuccessCount < SuccessThreshold) return null;
      // Any served extension of the same group counts. A site that served "asp" is not probed for
      // "aspx".
      if (family != null && !record.Extensions.Any(new ExtensionFilter{Family = family}.MatchesFamily)) return "this site never serves " + FamilyText(family);
      foreach (string pathFamily in families) if (!record.Families.Contains(pathFamily)) return "this site never serves " + PathFamilyText(pathFamily);
    }
    return null;
  }
  // once: read the saved history (an unreadable line is skipped - learning starts again for that site)
  void Load() {
    if (loaded) return;
    // loaded is set before the read, so a missing or unreadable file is not tried again. The
    // registry then starts empty.
    loaded = true;
    string[] lines;
    string error;
    if (!App.Controls.SettingsStore.TryReadLines(filePath, false, out lines, out error) || lines == null) return;
    foreach (string line in lines) {
      if (line.Length == 0 || line[0] == '#') continue;
      string[] fields = line.Split('\t');
      long count;
      // A line with fewer than five fields, an empty site or a negative or unreadable count is
      // skipped.
      if (fields.Length < 5 || fields[0].Length == 0 || !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 0) continue;
      long ticks;
      // A missing, malformed or out-of-range time becomes the current clock time, so a site read
      // this way counts as recently seen.
      DateTime lastSeen = fields[2].StartsWith("u") && long.TryParse(fields[2].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks ? new DateTime(ticks, DateTimeKind.Utc) : Clock();
      SiteRecord record = new SiteRecord{SuccessCount = count, LastSeen = lastSeen};
      // Take limits a saved line to the same per-site extension cap that Record keeps.
      foreach (string extension in fields[3].Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Take(MaxExtensionsPerSite)) record.Extensions.Add(extension);
      foreach (string family in fields[4].Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)) record.Families.Add(family);
      sites[fields[0]] = record;
    }
    while (sites.Count > MaxSites) sites.Remove(sites.OrderBy(delegate(KeyValuePair<string, SiteRecord> entry){ return entry.Value.LastSeen; }).First().Key);
  }
  // an important change is written after at least a minute since the last save, any other change after ten minutes
  public void SaveIfDue() {
    bool due;
    DateTime now = Clock();
    // && binds tighter than ||, so this reads changed && ((important && a minute has passed) ||
    // ten minutes have passed). lastSave starts at DateTime.MinValue, so the first change after
    // start is always due.
    lock (sync) due = changed && (important && (now - lastSave).TotalSeconds >= 60 || (now - lastSave).TotalMinutes >= 10);
    // Save is called outside the lock because it takes the lock itself.
    if (due) Save();
  }
  // save now through the settings store
  public bool Save() {
    StringBuilder text = new StringBuilder("# Quametix web-served v1 - what each watched web site answered with success (web probes, WebProbe.cs)\r\n");
    string error;
    lock (sync) {
      Load();
      // Tabs and line breaks in a site key are replaced with spaces, because they would split the
      // line or the fields. Sites, extensions and families are sorted, so unchanged data gives the
      // same file.
      foreach (KeyValuePair<string, SiteRecord> entry in sites.OrderBy(delegate(KeyValuePair<string, SiteRecord> item){ return item.Key; }, StringComparer.OrdinalIgnoreCase)) text.Append(entry.Key.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append('\t').Append(entry.Value.SuccessCount.ToString(CultureInfo.InvariantCulture)).Append("\tu").Append(entry.Value.LastSeen.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(string.Join(",", entry.Value.Extensions.OrderBy(delegate(string value){ return value; }).ToArray())).Append('\t').Append(string.Join(",", entry.Value.Families.OrderBy(delegate(string value){ return value; }).ToArray())).Append("\r\n");
      // The flags are cleared inside the lock, before the write outside it. A Record that runs
      // during the write sets them again.
      lastSave = Clock();
      changed = false;
      important = false;
    }
    return App.Controls.SettingsStore.TryWriteFile(filePath, text.ToString(), out error);
  }
  // the process-wide registry all web log watchers learn into
  public static WebServedCache Instance = new WebServedCache(Path.Combine(App.Controls.SettingsStore.DataFolder, "web-served.tsv"));
  // a self test of the probe decision with its own instances in a temporary folder and a fake clock; the report goes to the temp folder
  public static int RunSelfTest() {
    // Instance and WebSignatureCheck are process-wide. They are kept here and restored in the
    // finally block, so the test leaves them as it found them.
    WebServedCache savedInstance = Instance;
    Func<bool> savedCheck = LoginGuard.WebSignatureCheck;
    string output = "";
    int failures = 0;
    Action<bool, string> check = delegate(bool passed, string text) {
      if (!passed) failures++;
      output = output + (passed ? "PASS  " : "FAIL  ") + text + "\r\n";
    };
    string folder = Path.Combine(Path.GetTempPath(), "quametix-webprobe-" + Guid.NewGuid().ToString("N"));
    try {
      Directory.CreateDirectory(folder);
      DateTime start = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
      DateTime now = start;
      string file = Path.Combine(folder, "web-served.tsv");
      string site = "dir:C:\\inetpub\\logs\\LogFiles\\W3SVC1";
      // the instance under test reads the fake clock
      WebServedCache cache = new WebServedCache(file);
      cache.Clock = delegate{ return now; };
      check(NormalizePath("/Blog/WP-Login.PHP?redirect=/x.html") == "/blog/wp-login.php" && GetExtension("/blog/wp-login.php") == "php", "path: lower case, no query, extension php");
      check(GetExtension(NormalizePath("/index.html?file=shell.php")) == "html", "the query string never decides the type (/index.html?file=shell.php = html)");
      check(GetExtension(NormalizePath("/x%2ephp")) == "php" && GetExtension(NormalizePath("http://evil.example/a/b.jsp;jsessionid=1")) == "jsp", "%-escaped dot and proxy-style URL with ;params");
      check(string.Join(",", GetFamilies(NormalizePath("/vendor/phpunit/phpunit/src/Util/PHP/eval-stdin.php")).ToArray()) == "vendor,phpunit" && GetFamilies("/wp-content/x.js").Contains("wp"), "families: /vendor/ + phpunit, /wp-*");
      // learning: 200 successful requests, a probe only afterwards
      for (int i = 0; i < SuccessThreshold - 1; i = i + 1) {
        now = start.AddSeconds(i);
        cache.Record(site, i % 2 == 0 ? "/index.html" : "/img/logo.png");
      }
      check(cache.GetProbeReason(site, "/wp-login.php") == null, "learning: 199 successful requests - not judged yet");
      cache.Record(site, "/about.html");
      check(cache.GetProbeReason(site, "/wp-login.php") == "this site never serves .php", "after 200 successful requests: /wp-login.php is a probe (" + cache.GetProbeReason(site, "/wp-login.php") + ")");
      check(cache.GetProbeReason(site, "/xmlrpc.php") == "this site never serves .php" && cache.GetProbeReason(site, "/wp-admin/") == "this site never serves /wp-*" && cache.GetProbeReason(site, "/wp-content/plugins/x/readme.txt") == "this site never serves /wp-*", "xmlrpc.php, /wp-admin/, /wp-content/");
      check((cache.GetProbeReason(site, "/cgi-bin/luci") != null) && (cache.GetProbeReason(site, "/vendor/x.js") != null) && (cache.GetProbeReason(site, "/actuator/health") != null) && (cache.GetProbeReason(site, "/solr/admin/info/system") != null) && (cache.GetProbeReason(site, "/Telerik.Web.UI.WebResource.axd") != null) && (cache.GetProbeReason(site, "/lib/phpunit/x.txt") != null), "/cgi-bin/, /vendor/, /actuator, /solr, /Telerik.Web.UI, phpunit");
      check(cache.GetProbeReason(site, "/login.aspx") == "this site never serves .asp/.aspx" && cache.GetProbeReason(site, "/struts/login.action") == "this site never serves .jsp/.do/.action" && (cache.GetProbeReason(site, "/x.do") != null), ".aspx, .action, .do on a site that never served them");
      check(cache.GetProbeReason(site, "/favicon.ico") == null && cache.GetProbeReason(site, "/robots.txt") == null && cache.GetProbeReason(site, "/old-page.html") == null && cache.GetProbeReason(site, "/") == null, "ordinary 404s (favicon, robots.txt, an old page) are never probes");
      check(cache.GetProbeReason("file:C:\\caddy\\logs\\shop.log", "/wp-login.php") == null, "another site (its own log) is still learning - judged on its own");
      // a site that has served one extension of a group never gets a probe for that group
      cache.Record(site, "/default.asp");
      check(cache.GetProbeReason(site, "/login.aspx") == null && cache.GetProbeReason(site, "/x.asp") == null, ".asp served once: .asp AND .aspx are no probes any more for this site");
      cache.Record(site, "/info.php");
      check(cache.GetProbeReason(site, "/xmlrpc.php") == null, ".php served once: xmlrpc.php is no probe any more");
      check(cache.GetProbeReason(site, "/wp-login.php") == "this site never serves /wp-*", "...but /wp-login.php still is: this PHP site has no /wp-* paths");
      // a site that serves /wp-* paths is a WordPress site: no /wp-* probe for it any more
      cache.Record(site, "/wp-content/themes/a/style.css");
      check(cache.GetProbeReason(site, "/wp-login.php") == null && cache.GetProbeReason(site, "/wp-admin/") == null, "a WordPress site (served /wp-content/ once): /wp-login.php, /wp-admin/ are normal errors");
      // success meaning: 2xx / 304 only
      check(!IsSuccessStatus(301) && !IsSuccessStatus(302) && !IsSuccessStatus(404) && IsSuccessStatus(200) && IsSuccessStatus(206) && IsSuccessStatus(304), "success = 2xx / 304 only (an http->https redirect of every path teaches nothing)");
      // save and read back with a new instance
      now = start.AddMinutes(30);
      cache.SaveIfDue();
      check(File.Exists(file) && !Directory.GetFiles(folder, "*.tmp").Any(), "saved atomically (no temporary file left)");
      WebServedCache restarted = new WebServedCache(file);
      restarted.Clock = delegate{ return now; };
      // 203 = 200 learning requests + /default.asp + /info.php + the /wp-content/ request.
      check(restarted.GetSuccessCount(site) == 203 && restarted.GetProbeReason(site, "/cgi-bin/x") == "this site never serves /cgi-bin/" && restarted.GetProbeReason(site, "/x.php") == null && restarted.GetProbeReason(site, "/wp-login.php") == null, "after a restart: the site is still known (" + restarted.GetSuccessCount(site) + " requests, .php + /wp-* served)");
      // the end of the learning phase is saved by the requests themselves
      WebServedCache shop = new WebServedCache(Path.Combine(folder, "c.tsv"));
      shop.Clock = delegate{ return now; };
      // The first Record saves at once because lastSave starts at MinValue. The next 198 happen at
      // the same time and are not due. The 200th, two minutes later, is important and is saved.
      for (int i = 0; i < SuccessThreshold - 1; i = i + 1) shop.Record("file:C:\\caddy\\logs\\shop.log", "/shop/item" + i + ".html");
      now = now.AddMinutes(2);
      shop.Record("file:C:\\caddy\\logs\\shop.log", "/shop/cart.html");
      check(new WebServedCache(Path.Combine(folder, "c.tsv")).GetSuccessCount("file:C:\\caddy\\logs\\shop.log") == SuccessThreshold, "the end of the learning phase is saved within a minute");
      // capacity: at most MaxSites sites (the least recently seen goes), at most MaxExtensionsPerSite extensions per site
      WebServedCache small = new WebServedCache(Path.Combine(folder, "d.tsv"));
      small.Clock = delegate{ return now; };
      small.MaxSites = 5;
      small.MaxExtensionsPerSite = 10;
      // 12 sites, one second apart, with room for 5. site0 to site6 are removed and site7 to
      // site11 stay.
      for (int i = 0; i < 12; i = i + 1) {
        now = now.AddSeconds(1);
        small.Record("file:site" + i, "/a.html");
      }
      // site11 already holds "html". Nine of these fifty are added, and the others are refused by
      // the cap of 10.
      for (int i = 0; i < 50; i = i + 1) small.Record("file:site11", "/f." + ("e" + i));
      small.Save();
      string[] savedLines = File.ReadAllLines(Path.Combine(folder, "d.tsv"));
      List<string> siteLines = savedLines.Where(delegate(string line){ return !line.StartsWith("#"); }).ToList();
      check((siteLines.Count == 5) && siteLines.Any(delegate(string line){ return line.StartsWith("file:site11\t"); }) && !siteLines.Any(delegate(string line){ return line.StartsWith("file:site0\t"); }), "at most " + small.MaxSites + " sites (the least recently seen goes): " + siteLines.Count);
      check(siteLines.First(delegate(string line){ return line.StartsWith("file:site11\t"); }).Split('\t')[3].Split(',').Length == small.MaxExtensionsPerSite, "at most " + small.MaxExtensionsPerSite + " extensions per site");
      // the live path: web log lines through the login guard
      Instance = cache;
      LoginGuard.WebSignatureCheck = delegate{ return true;};
      LoginGuard guard = LoginGuard.CreateSelfTestGuard();
      List<LoginFailure> captured = new List<LoginFailure>();
      guard.Failed += captured.Add;
      LoginGuard.WebLogParser parser = new LoginGuard.WebLogParser("nginx");
      parser.LogPath = site;
      // the site is learned first: 200 successful requests, then the probes
      WebServedCache live = new WebServedCache(Path.Combine(folder, "e.tsv"));
      live.Clock = delegate{ return now; };
      Instance = live;
      for (int i = 0; i < SuccessThreshold; i = i + 1) guard.ForwardWebLine(parser, "203.0.113.50 - - [31/Oct/2026:12:00:00 +0000] \"GET /page" + i + ".html HTTP/1.1\" 200 512 \"-\" \"Mozilla\"");
      check(live.GetSuccessCount(site) == SuccessThreshold && captured.Count == 0, "200 successful requests read from the log line by line, none is a failure");
      guard.ForwardWebLine(parser, "45.148.10.5 - - [31/Oct/2026:12:00:01 +0000] \"GET /wp-login.php HTTP/1.1\" 404 162 \"-\" \"-\"");
      LoginFailure internetProbe = captured.LastOrDefault();
      check((internetProbe != null) && internetProbe.Detail.Contains("[web probe: this site never serves .php]") && internetProbe.Action == "limit reached (ban needs administrator)", "a probe from the internet: at once (" + (internetProbe == null ? "none" : internetProbe.Detail + " | " + internetProbe.Action) + ")");
      guard.ForwardWebLine(parser, "104.16.1.1 - - [31/Oct/2026:12:00:02 +0000] \"GET /xmlrpc.php HTTP/1.1\" 404 162 \"-\" \"-\"");
      LoginFailure proxyProbe = captured.LastOrDefault();
      check((proxyProbe != null) && proxyProbe != internetProbe && proxyProbe.Action.StartsWith("Cloudflare proxy - not banned") && proxyProbe.Action.Contains("would have been a web probe (this site never serves .php)"), "behind Cloudflare: NOT banned, the Action says it would have been a probe (" + (proxyProbe == null ? "" : proxyProbe.Action) + ")");
      guard.ForwardWebLine(parser, "192.168.1.20 - - [31/Oct/2026:12:00:03 +0000] \"GET /cgi-bin/test HTTP/1.1\" 404 162 \"-\" \"-\"");
      LoginFailure lanProbe = captured.LastOrDefault();
      check((lanProbe != null) && lanProbe.Action == "LAN address - not banned", "LAN: never banned (" + (lanProbe == null ? "" : lanProbe.Action) + ")");
      guard.ForwardWebLine(parser, "45.148.10.6 - - [31/Oct/2026:12:00:04 +0000] \"GET /missing.html HTTP/1.1\" 404 162 \"-\" \"-\"");
      LoginFailure ordinaryError = captured.LastOrDefault();
      check((ordinaryError != null) && ordinaryError != lanProbe && !ordinaryError.Detail.Contains("web probe") && ordinaryError.Action != "limit reached (ban needs administrator)", "an ordinary 404 is counted, not a probe (" + (ordinaryError == null ? "" : ordinaryError.Detail + " | " + ordinaryError.Action) + ")");
      LoginGuard.WebSignatureCheck = delegate{ return false;};
      guard.ForwardWebLine(parser, "45.148.10.7 - - [31/Oct/2026:12:00:05 +0000] \"GET /wp-login.php HTTP/1.1\" 404 162 \"-\" \"-\"");
      LoginFailure switchedOff = captured.LastOrDefault();
      check((switchedOff != null) && switchedOff != ordinaryError && switchedOff.Detail.Contains("web probe") && switchedOff.Action != "limit reached (ban needs administrator)", "attack patterns switched off: a probe only counts as an error");
      check(LoginGuard.WebProbeNote("/wp-login.php?x=1", "this site never serves .php") == "Web probe: /wp-login.php (this site never serves .php)", "ban reason: " + LoginGuard.WebProbeNote("/wp-login.php?x=1", "this site never serves .php"));
      Firewall.AbuseReporter.AttackRecord attack = Firewall.AbuseReporter.ParseAttackLine(LoginGuard.WebProbeNote("/wp-login.php", "this site never serves .php"));
      check((attack != null) && attack.Kind == "web" && attack.Categories == "21", "AbuseIPDB: a web probe is a web attack (category 21)");
    } catch (Exception ex) {
      failures = failures + 1;
      output = output + "FAIL  exception: " + ex + "\r\n";
    } finally {
      Instance = savedInstance;
      LoginGuard.WebSignatureCheck = savedCheck;
      // A folder that cannot be deleted is left behind. The result is still written.
      try { Directory.Delete(folder, true); } catch {}
    }
    output = output + "RESULT: " + failures + " failed. Temporary folder, fake clock, no ban store - nothing was banned, no setting or file of this computer changed.\r\n";
    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-webprobe.txt"), output); } catch {}
    return failures;
  }
  sealed class ExtensionFilter {
    public string Family;
    public bool MatchesFamily(string extension) {
      return WebServedCache.ExtensionToFamily(extension) == Family;
    }
  }
  sealed class ServedFamilyFilter {
    public HashSet<string> KnownFamilies;
    public bool IsUnserved(string extension) {
      return !KnownFamilies.Contains(WebServedCache.ExtensionToFamily(extension));
    }
  }
}
}
