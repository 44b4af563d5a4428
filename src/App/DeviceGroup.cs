using System;
using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// What one poll's answer is checked against: this computer's id (the name every unlock proof
    /// must carry), its device-approval ports and its open enrolments.
    /// </summary>
    internal class DeviceGroup
    {
        public string Name = "";
        public List<FirewallRuleSpec> Entries = new List<FirewallRuleSpec>();
        public List<TimeWindow> Windows = new List<TimeWindow>();
    }
}
