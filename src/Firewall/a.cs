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
        bool TryAddRule(string ruleName, bool inbound, string protocol, string ports, string addresses);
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
        Stopped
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
