/*
 * Searches Active Directory over LDAP for person accounts whose dial-in attribute is TRUE and
 * turns each result into a VpnAllowed entry with account state and logon times. The domain's
 * default naming context becomes the search base, and the searcher pages results and limits both
 * client and server time. Any failure returns null with a message in error, while success returns
 * a list that may be empty.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace WebFilter
{
    // Active Directory accounts with 'Remote access' allowed - the people who may log in via VPN.
    //
    // Read via plain LDAP: RootDSE yields the naming context, the filter selects msNPAllowDialin = TRUE.
    internal static class DirectoryUsers
    {
        /// <summary>
        /// Callers tell failure from an empty result by null versus an empty list; error is set
        /// only on failure.
        /// </summary>
        public static List<WinFwView.VpnAllowed> LoadVpnUsers(out string error)
        {
            error = null;
            List<WinFwView.VpnAllowed> users = new List<WinFwView.VpnAllowed>();
            try
            {
                using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
                {
                    string namingContext = rootDse.Properties["defaultNamingContext"].Value as string;
                    // Without a default naming context, error gets "no domain" and null is
                    // returned.
                    if (string.IsNullOrEmpty(namingContext)) { error = "no domain"; return null; }

                    using (DirectoryEntry domain = new DirectoryEntry("LDAP://" + namingContext))
                    using (DirectorySearcher searcher = new DirectorySearcher(domain,
                        "(&(objectCategory=person)(objectClass=user)(msNPAllowDialin=TRUE))",
                        new[] { "sAMAccountName", "displayName", "userPrincipalName", "userAccountControl", "lastLogonTimestamp", "pwdLastSet", "lockoutTime" }))
                    {
                        // A page size above zero makes the search paged, so more results than the
                        // server's per-query limit still arrive.
                        searcher.PageSize = 500;
                        searcher.ClientTimeout = TimeSpan.FromSeconds(15);
                        searcher.ServerTimeLimit = TimeSpan.FromSeconds(15);
                        foreach (SearchResult result in searcher.FindAll())
                        {
                            // Each attribute yields its first value, or null when it is absent or
                            // empty.
                            Func<string, object> property = v => (result.Properties.Contains(v) && result.Properties[v].Count > 0) ? result.Properties[v][0] : null;
                            Func<string, DateTime?> fileTime = name =>
                            {
                                object o = property(name);
                                // Only long values count; zero, negatives and long.MaxValue give
                                // null, FromFileTime returns local time, and an out-of-range value
                                // also gives null.
                                if (!(o is long) || (long)o <= 0 || (long)o == long.MaxValue) return null;   // 0 or 'never set'
                                try { return DateTime.FromFileTime((long)o); } catch { return null; }
                            };
                            // A missing userAccountControl counts as 0, so the account shows as
                            // not disabled; bit 0x2 sets Disabled.
                            int control = property("userAccountControl") is int ? (int)property("userAccountControl") : 0;
                            // Locked is true whenever lockoutTime holds a positive time, without
                            // comparing it to any lockout duration.
                            users.Add(new WinFwView.VpnAllowed
                            {
                                User     = property("sAMAccountName") as string,
                                Name     = property("displayName") as string,
                                Upn      = property("userPrincipalName") as string,
                                Disabled = (control & 0x2) != 0,
                                Locked   = fileTime("lockoutTime") != null,
                                LastLogon= fileTime("lastLogonTimestamp"),
                                PwdSet   = fileTime("pwdLastSet"),
                            });
                        }
                    }
                }
                return users;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
    }
}
