/*
 * Adapts the static FirewallHelper to IRuleStore by forwarding each call and its arguments
 * unchanged, including the name-prefix rule lookup.
 */
using Firewall;

namespace FirewallBridge
{
    internal sealed class FirewallClient : IRuleStore
    {
        public System.Collections.Generic.Dictionary<string, string> LoadRules(string prefix) { return global::Firewall.FirewallHelper.GetRemoteAddressesByPrefix(prefix); }
        public bool TryAddRule(string name, bool inbound, string remoteAddresses, string description, string grouping) { return global::Firewall.FirewallHelper.CreateRule(name, inbound, remoteAddresses, description, grouping); }
        public void RemoveRule(string name) { global::Firewall.FirewallHelper.RemoveRulesNamed(name); }
        /// <summary>
        /// Read from the helper's static state, so every instance sees the same value.
        /// </summary>
        public string LastError { get { return global::Firewall.FirewallHelper.LastError; } }
    }
}
