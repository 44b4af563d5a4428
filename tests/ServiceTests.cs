using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace Quametix.Tests
{
    [Collection("window and service")]
    public class ServiceTests
    {
        // The service's own start and stop, called as Windows (or mono-service) calls them. Through
        // reflection: OnStart / OnStop are protected, and ServiceBase's assembly is not referenced here.
        static readonly Type Service = Type.GetType("WinFwView.QuametixService, Quametix", true);

        static void Call(object service, string method)
        {
            MethodInfo call = Service.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            try { call.Invoke(service, method == "OnStart" ? new object[] { new string[0] } : new object[0]); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        // OnStart starts the ban store, the engine with its login and tamper watching, the firewall
        // log feed, the pipe server and the timed jobs; OnStop stops them and flushes the bans.
        // (Asking the pipe needs Windows: Mono refuses a pipe with access rules.)
        [Fact]
        public void StartsAndStopsItsParts()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "service.log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            object service = Activator.CreateInstance(Service);
            Call(service, "OnStart");
            Call(service, "OnStop");
            string written;
            using (FileStream file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                file.Position = Math.Min(before, file.Length);
                written = new StreamReader(file, Encoding.UTF8).ReadToEnd();
            }
            Assert.Contains("service: started", written);
            Assert.Contains("service: stopped", written);
        }
    }
}
