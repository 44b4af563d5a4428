/*
 * Declares the engine contract: events for detected scans, failed logins and firewall changes, an
 * Observe entry point for incoming events, and probe queries over a window in minutes.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Firewall;

namespace WinFwView {
   public interface IEngine
   {
      event Action<ScanInfo> ScanDetected;
      event Action<LoginFailure> LoginFailed;
      event Action<FirewallChange> FirewallChanged;
      void Observe(FwEvent fe);
      string ProbeSummary(int minutes, bool forAi);
      int ProbeCount(int minutes, out int sources);
      /// <summary>
      /// Returns int pairs and reports the total and source counts through out parameters.
      /// </summary>
      List<KeyValuePair<int, int>> ProbePorts(int minutes, string exclude, out int total, out int sources);
      List<ProbeGroup> ProbeGroups(int minutes, int max);
      void ForgetSessions();
      void Forget(string ip);
      bool IsRemote { get; }
      List<string> WebStatus { get; }
   }
}
