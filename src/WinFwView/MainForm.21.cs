/*
 * Builds plain-text reports on failed logins, VPN sessions, a single address and the inbound rules
 * for a port, and hosts a few small UI actions: a newsletter sign-up dialog, license purchase and
 * plan change, MCP endpoint lookup and name registration with the text redactor. Reports that read
 * the shared loginFailures or LogEvents lists first copy the matching entries with ToList while
 * holding a lock on that list, then run every further query on the copy. IpAddressReport and
 * PortRulesReport return an empty string when their input gives nothing to look up.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security;
using System.Security.Principal;
using Firewall;
using App;
using App.Controls;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Counts only failures newer than the given number of hours. Bans are failures whose
        /// Action is "blocked", and the LAN figure counts failure entries, not distinct addresses.
        /// </summary>
        string LoginFailureReport(int hours)
        {
            List<LoginFailure> f;
            // The copy is made inside the lock so the later LINQ passes never enumerate the live
            // list while other code may be adding to it.
            lock (loginFailures) f = loginFailures.Where(lf => lf.Time >= DateTime.Now.AddHours(-hours)).ToList();
            if (f.Count==0) return "No failed logins in the last "+hours+" h (Quametix watches RDP/Windows/OWA, VPN, SQL Server, MySQL, PostgreSQL, SSH, VNC, Exchange SMTP, hMailServer, FTP). Rule: ban after "+ProtectionSettings.LoginFailures+" failures in "+ProtectionSettings.LoginWindowHours+" h"+(ProtectionSettings.LoginBan?"":" (auto-ban OFF)")+".";
            var sb=new StringBuilder();
            int lan=f.Count(lf=>NetworkInfo.IsPrivateAddress(lf.Ip)||ScanExceptionList.IsAddressAllowed(lf.Ip));
            sb.AppendLine(f.Count+" failed logins in the last "+hours+" h from "+f.Select(lf=>lf.Ip).Distinct().Count()+" addresses; "+f.Count(lf=>lf.Action=="blocked")+" bans. Rule: ban after "+ProtectionSettings.LoginFailures+" failures in "+ProtectionSettings.LoginWindowHours+" h; LAN and whitelisted addresses are shown (grey), never banned, reported or counted as attacks (no Under Attack)."+(lan>0?" Of these, "+lan+" are from LAN / whitelisted addresses (information only - often an own machine with a stale password or VPN setting).":""));
            sb.AppendLine("By service: "+string.Join(", ",f.GroupBy(lf=>lf.Service).OrderByDescending(g=>g.Count()).Select(g=>g.Key+" "+g.Count())));
            // Lists at most 25 addresses, most failures first, so an address with 7 failures comes
            // before one with 3.
            foreach (var g in f.GroupBy(lf=>lf.Ip).OrderByDescending(g=>g.Count()).Take(25))
            {
                // Sorted by Time because the group keeps the list's own order, which need not be
                // chronological.
                LoginFailure last=g.OrderBy(lf=>lf.Time).Last();
                // Keys starting with "(" are not real addresses, so they get no whois lookup and
                // are tagged [LAN].
                bool inet=!g.Key.StartsWith("(");
                string own=inet?Whois.Owner(g.Key):"",cc=inet?Whois.Country(g.Key):"";
                // The LAN tag wins over the whitelist tag, and at most five distinct non-empty
                // user names are shown per address.
                sb.AppendLine("  "+g.Key+(own.Length>0?" "+own:"")+(cc.Length>0?", "+cc:"")+(!inet||NetworkInfo.IsPrivateAddress(g.Key)?" [LAN]":ScanExceptionList.IsAddressAllowed(g.Key)?" [whitelisted - not an attack]":"")+": "+g.Count()+"x "+string.Join("/",g.Select(lf=>lf.Service).Distinct().ToArray())+(g.Any(lf=>!string.IsNullOrEmpty(lf.User))?", users "+string.Join(", ",g.Where(lf=>!string.IsNullOrEmpty(lf.User)).Select(lf=>lf.User).Distinct().Take(5).ToArray()):"")+", last "+last.Time.ToString("MM-dd HH:mm")+(last.Action.Length>0?" -> "+last.Action:""));
            }
            return sb.ToString();
        }

        string VpnUsersReport()
        {
            // Without elevation the report is only this fixed message.
            if (!IsElevated) return "This machine is not a Windows VPN server (Routing and Remote Access is not running).";
            // A null result means the sessions could not be read and err holds the reason. The
            // logging flag tells whether a missing public address is still pending or cannot be
            // known because accounting is off.
            string err; bool logging; var sessions=LoadVpnSessions(out err,out logging);
            if (sessions==null) return "VPN users not readable: "+err;
            var sb=new StringBuilder();
            sb.AppendLine("Connected now: "+sessions.Count);
            // Longest sessions come first, and any session over 259200 seconds (3 × 24 × 3600) is
            // flagged.
            foreach (var x in sessions.OrderByDescending(x=>x.Seconds))
                sb.AppendLine("  "+x.User+" - from "+(!string.IsNullOrEmpty(x.PublicIp)?x.PublicIp+" "+Whois.Owner(x.PublicIp)+", "+Whois.Country(x.PublicIp):logging?"unknown yet":"unknown (RRAS accounting is off)")+", VPN address "+(x.VpnIp??"-")+", device "+(string.IsNullOrEmpty(x.Device)?"(not sent)":x.Device)+", "+DescribeAuthMethod(x.Auth)+", connected "+x.Duration+(x.Seconds>3*24*3600?" (more than 3 days!)":""));
            if (IsDomainJoined())
            {
                // The cached AllowedVpnUsers list is used when present. Otherwise the list is
                // loaded from the directory, any error text is dropped, and a null result skips
                // this section.
                string adErr; var allowed=AllowedVpnUsers??DirectoryUsers.LoadVpnUsers(out adErr);
                if (allowed!=null)
                {
                    // User, display name and UPN are registered with the redactor before they are
                    // written into the report text.
                    AiTextRedactor.RegisterNames(allowed.SelectMany(a=>new[]{a.User,a.Name,a.Upn}));
                    var stale=allowed.Where(a=>IsStaleVpnAccount(a)).ToList();
                    sb.AppendLine("Allowed to connect (AD Dial-in = Allow access): "+allowed.Count+" accounts, "+allowed.Count(a=>a.Disabled)+" disabled, "+stale.Count+" unused for 90+ days"+(stale.Count>0?": "+string.Join(", ",stale.Select(a=>DescribeVpnAccount(a)).ToArray()):"")+". Accounts controlled by an NPS network policy are not listed.");
                }
            }
            return sb.ToString();
        }

        string IpAddressReport(string ip)
        {
            // "-" is treated the same as no address.
            if (string.IsNullOrEmpty(ip) || ip=="-") return "";
            var sb=new StringBuilder();
            string owner=Whois.Owner(ip,true),cc=Whois.Country(ip);
            // Owner and country are shown when the owner is known and not "?". Otherwise the
            // country alone is shown if known, and otherwise the wording depends on whether the
            // GeoIp database is loaded.
            sb.AppendLine("Address "+ip+": "+(owner.Length>0&&owner!="?"?"owner "+owner+", country "+(cc.Length>0?cc:"unknown"):cc.Length>0?"owner unknown, country "+cc:GeoIp.Loaded?"owner and country not in the IP database":"owner and country not known (the IP database is not downloaded yet)")+(NetworkInfo.IsPrivateAddress(ip)?" (private / LAN address)":""));
            // bool.ToString yields "True" or "False", so the replacements append the whitelist
            // note or nothing.
            sb.AppendLine("Banned now: "+(banStore.IsBanned(ip)?"yes":"no")+ScanExceptionList.IsAddressAllowed(ip).ToString().Replace("True","; on the whitelist").Replace("False",""));
            List<LoginFailure> lf; lock(loginFailures) lf=loginFailures.Where(f=>f.Ip==ip).ToList();
            // At most five distinct failure descriptions are listed.
            if (lf.Count>0) sb.AppendLine("Failed logins from it: "+lf.Count+" ("+string.Join(", ",lf.Select(f=>LoginGuard.DescribeFailure(f)).Distinct().Take(5).ToArray())+")");
            List<FwEvent> ev; lock(LogEvents) ev=LogEvents.Where(x=>x.SrcIp==ip||x.DstIp==ip).ToList();
            if (ev.Count>0)
            {
                // With 45 matching events, the header reads "last 30 (of 45)" and Skip passes over
                // the first 15, printing the 30 newest by list position.
                sb.AppendLine("Its last "+Math.Min(30,ev.Count)+" log lines (of "+ev.Count+" this session):");
                foreach (var x in ev.Skip(Math.Max(0,ev.Count-30))) sb.AppendLine("  "+x.Time.ToString("HH:mm:ss")+"  "+DescribeEvent(x));
            }
            return sb.ToString();
        }

        string PortRulesReport(int port, string proto)
        {
            // A zero or negative port gives an empty report.
            if (port<=0) return "";
            // Rules must be inbound and enabled, match the protocol or have protocol Any, and have
            // no local port, port Any or a port list containing the port. They must also apply
            // here, and at most 15 are kept; a null rule list counts as empty.
            var rules=(_allRules??new List<FwRule>()).Where(x=>x.Dir=="In" && x.Enabled=="Yes"
                    && (x.Protocol=="Any" || x.Protocol==proto)
                    && (string.IsNullOrEmpty(x.LocalPort)||x.LocalPort=="Any"||HoursOfUseService.PortInList(x.LocalPort,port))
                    && (RuleAppliesHere(x)))
                .Take(15).ToList();
            var sb=new StringBuilder();
            sb.AppendLine("Enabled inbound rules matching "+proto+" "+port+": "+(rules.Count==0?"none (blocked by the default unless the program has its own rule)":""));
            foreach (var x in rules) sb.AppendLine("  "+x.Action+"  "+x.Name+"  (profiles "+x.Profiles+", remote "+x.RemoteIp+(string.IsNullOrEmpty(x.Program)||x.Program=="Any"?"":", program "+x.Program)+")");
            List<FwEvent> inb;
            // A protocol of "Any" matches events of every protocol; any other value must match
            // exactly.
            lock(LogEvents) inb=LogEvents.Where(x=>x.Direction=="Inbound" && (proto=="Any"||x.Protocol==proto) && x.DstPort==port).ToList();
            if(inb.Count>0) sb.AppendLine("Inbound attempts on this port this session: "+inb.Count+" ("+inb.Count(x=>x.Action=="Allowed")+" allowed, from "+inb.Select(x=>x.SrcIp).Distinct().Count()+" addresses)");
            return sb.ToString();
        }

/// <summary>
/// Pairs each column header with the subitem at the same index, so columns without a subitem get
/// empty text: columns Name and Port with one subitem give "Name: x; Port: ".
/// </summary>
static string ItemRowText(ListView lv, ListViewItem it)
        {
            return string.Join("; ", lv.Columns.Cast<ColumnHeader>().Select((c,i)=>c.Text+": "+(i<it.SubItems.Count?it.SubItems[i].Text:"")).ToArray());
        }

        string McpEndpointUrl(bool public_)
        {
            // The public case never returns a URL: it only makes sure the server object is
            // configured and returns the literal "tunnel".
            if (public_) { if (mcpServer==null) ConfigureMcpServer(); return "tunnel"; }
            // Null means there is no running local server to point at.
            if (mcpServer==null || !mcpServer.Running) return null;
            string host=mcpServer.BindHost;
            // The stored token forms the path segment between the port and the trailing slash.
            return "http://"+host+":"+mcpServer.Port+"/"+ReadRegistryString("McpToken","")+"/";
        }

        /// <summary>
        /// Collects names from allowed VPN accounts and from every recorded login failure,
        /// registers them with the redactor and ignores any exception.
        /// </summary>
        void SubmitKnownAccounts()
        {
            try
            {
                var names=new List<string>();
                var allowed=AllowedVpnUsers;
                if (allowed!=null) foreach (var a in allowed) { names.Add(a.User); names.Add(a.Name); names.Add(a.Upn); }
                lock(loginFailures) names.AddRange(loginFailures.Select(f=>f.User));
                AiTextRedactor.RegisterNames(names);
            }
            catch {}
        }

        void ShowNewsletterDialog()
        {
            using (var dlg=new Form { Text="Quametix newsletter", ClientSize=new Size(480,250), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false, Font=Font })
            {
            // The frame is created first, and the close and subscribe buttons are handed to its
            // button bar before Layout runs.
            var bb=DialogFrame.Create(dlg,"mail",dlg.Text,"Subscribe to the monthly Quametix newsletter.");
            dlg.Controls.Add(new Label { Left=14, Top=12, Width=452, Height=50, Text="About once a month: what attackers are doing right now, new Quametix features and one practical security tip. No advertising from others, unsubscribe with one click." });
            dlg.Controls.Add(new Label { Left=14, Top=72, Width=90, Text="E-mail:" });
            var email_ = new TextBox { Left=104, Top=68, Width=360 }; dlg.Controls.Add(email_);
            var yes_ = new CheckBox { Left=14, Top=100, Width=452, Height=36, Text="Yes, send me the Quametix newsletter. I can unsubscribe at any time (privacy policy at shieldvendor.example/privacy.html)." }; dlg.Controls.Add(yes_);
            var st_ = new Label { Left=14, Top=146, Width=452, Height=48, UseMnemonic=false }; dlg.Controls.Add(st_);
            var send_ = new Button { Text="Subscribe", Left=270, Top=210, Width=100, Height=28, Font=new Font(Font,FontStyle.Bold) };
            var close_ = new Button { Text="Close", Left=378, Top=210, Width=88, Height=28, DialogResult=DialogResult.Cancel };
            dlg.Controls.Add(send_); dlg.Controls.Add(close_);
            // Enter triggers Subscribe and Escape closes the dialog.
            dlg.CancelButton=close_; dlg.AcceptButton=send_;
            bb.AddTrailingButtons(new Control[]{close_,send_});
            bb.IsBare=true;
            bb.Layout();
            send_.Click += delegate {
                st_.Text="";
                string em=email_.Text.Trim();
                // Only a rough check: at least 6 characters and an '@' that is not the first
                // character.
                if (em.Length<6 || em.IndexOf('@')<1) { st_.Text="Enter a valid e-mail address."; return; }
                if (!yes_.Checked) { st_.Text="Please tick the box above to subscribe."; return; }
                // The old address is kept so a failed server call can restore it.
                string prev=ProtectionSettings.NewsletterEmail;
                ProtectionSettings.NewsletterEmail=em;
                // The button stays disabled after success and is re-enabled only on failure.
                send_.Enabled=false;
                bool ok=PingServer("newsletter");
                // Settings are saved only after the server call succeeds, and save errors are
                // ignored.
                if (ok) { send_.Text="Subscribed"; st_.Text="Thanks! We will send a short note a few times a year - the first one coming soon."; try { ProtectionSettings.Save(); } catch {} }
                else { ProtectionSettings.NewsletterEmail=prev; send_.Enabled=true; st_.Text="Could not reach the Quametix server right now - please try again later."; }
            };
            dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// A paid license is sent to the plan change path after confirmation; otherwise the
        /// purchase page opens and launch errors are ignored.
        /// </summary>
        void BuyLicense()
        {
            if (LicenseManager.Paid) { if (MessageDialogs.Show(this,"Your license already has a subscription.\n\nTo add computers or change the plan, use Change license - you only pay the difference, same key.\n\nOpen Change license now?","Buy license",MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk)==DialogResult.Yes) ChangePlan(null,this); }
            else { try { Process.Start(LicenseManager.BuyUrl); } catch {} }
        }

        void ChangePlan(string plan, IWin32Window owner)
        {
            // Unpaid licenses go to the purchase page, with the plan appended as a query parameter
            // when given. Paid ones need administrator rights before ChangePlan2 is called.
            if (!LicenseManager.Paid) { try { Process.Start(LicenseManager.BuyUrl+(plan!=null?"&plan="+plan:"")); } catch {} }
            else if (!isAdministrator) { MessageDialogs.Show(owner,"Changing the plan needs Quametix running as administrator.","Change plan",MessageBoxButtons.OK,MessageBoxIcon.Asterisk); }
            else ChangePlan2(plan,owner);
        }
    }
}
