using System.ServiceProcess;
using System.Collections.Generic;

namespace Firewall {
    /// <summary>
    /// Contract for reading and changing firewall rules.
    /// </summary>
    interface IRuleStore {
        Dictionary<string, string> LoadRules(string groupName);
        /// <summary>
        /// Reports failure by returning false rather than throwing. LastError then holds the
        /// reason.
        /// </summary>
        bool TryAddRule(string ruleName, bool inbound, string remoteAddresses, string description, string grouping);
        void RemoveRule(string ruleName);
        string LastError { get; }
    }

    /// <summary>
    /// Lifecycle states listed in the order they are normally passed through.
    /// </summary>
    internal enum Phase {
        Idle,
        Starting,
        Running,
        Stopping,
        Stopped,
        // The same values as button roles (DialogFrame.StyleButton): Plain = work the role out,
        // Standard = a plain button, Primary = the filled default button, Link = a text action.
        Plain = Idle,
        Standard = Running,
        Primary = Starting,
        Link = Stopping
    }

    internal enum Mode2 {
        Disabled,
        Enabled,
        Auto
    }

    /// <summary>
    /// Ordered severity scale, so numeric comparison (Level &gt;= Medium) follows the declared
    /// order.
    /// </summary>
    internal enum Level {
        None,
        Low,
        Medium,
        Elevated,
        High
    }

    internal enum ModeStatus {
        Off,
        On,
        Unknown
    }
}
