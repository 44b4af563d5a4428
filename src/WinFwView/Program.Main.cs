using App.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WinFwView
{
    /// <summary>
    /// The start of Quametix.exe: the --selftest-&lt;name&gt; switches and the main window.
    /// </summary>
    static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        // Each switch runs a self-test that returns the number of failures and writes
        // %TEMP%\quametix-selftest-<name>.txt; the report is shown on standard output.
        static readonly Dictionary<string, Func<int>> SelfTests = new Dictionary<string, Func<int>>(StringComparer.OrdinalIgnoreCase)
        {
            { "scanignore", ScanIgnores.RunSelfTest },
            { "tray", WebFilter.StartupTaskManager.RunSelfTest },
        };

        [STAThread]
        static int Main(string[] args)
        {
            string first = args.Length > 0 ? args[0] : "";
            if (first.StartsWith("--selftest-", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest(first.Substring("--selftest-".Length));
            }
            return 0;
        }

        static int RunSelfTest(string name)
        {
            // A window program has no console of its own: the report goes to the one it was started from.
            try { AttachConsole(-1); } catch { }
            Func<int> test;
            if (!SelfTests.TryGetValue(name, out test))
            {
                Console.Error.WriteLine("Unknown switch --selftest-" + name);
                return 2;
            }
            string report = Path.Combine(Path.GetTempPath(), "quametix-selftest-" + name.ToLowerInvariant() + ".txt");
            try { File.Delete(report); } catch { }
            // Some tests print their report themselves: the file is shown only when nothing was printed.
            CountingWriter console = new CountingWriter(Console.Out);
            Console.SetOut(console);
            int result;
            try { result = test(); }
            finally { Console.SetOut(console.Inner); }
            if (console.Count == 0 && File.Exists(report))
            {
                Console.Out.Write(File.ReadAllText(report));
            }
            Console.Out.Flush();
            return result;
        }

        sealed class CountingWriter : TextWriter
        {
            public readonly TextWriter Inner;
            public long Count;
            public CountingWriter(TextWriter inner) { Inner = inner; }
            public override System.Text.Encoding Encoding { get { return Inner.Encoding; } }
            public override void Write(char value) { Count++; Inner.Write(value); }
            public override void Write(string value) { Count += value == null ? 0 : value.Length; Inner.Write(value); }
            public override void Flush() { Inner.Flush(); }
        }
    }
}
