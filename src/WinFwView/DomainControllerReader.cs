using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;

namespace WinFwView
{
    /// <summary>
    /// Reads the addresses of the domain controllers of this computer's domain on a worker
    /// thread. The caller waits a limited time and takes whatever was found by then, so every
    /// address found is written at once.
    /// </summary>
    internal sealed class DomainControllerReader
    {
        /// <summary>The addresses found so far, comma-separated; "" when none (not joined, no answer).</summary>
        public volatile string DomainControllerIps = "";

        public void ReadAddresses()
        {
            List<string> found = new List<string>();
            try
            {
                using (Domain domain = Domain.GetComputerDomain())
                    foreach (DomainController dc in domain.DomainControllers)
                        using (dc)
                            try
                            {
                                string ip = dc.IPAddress;
                                if (!string.IsNullOrEmpty(ip) && !found.Contains(ip))
                                {
                                    found.Add(ip);
                                    DomainControllerIps = string.Join(",", found.ToArray());
                                }
                            }
                            catch { }
            }
            catch { }
        }
    }
}
