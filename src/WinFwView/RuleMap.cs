using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WinFwView
{
    // The Security log names the filter that decided a connection only by its run-time id
    // (FilterRTID); this map turns that id into the filter's name, which for a Windows Firewall
    // rule is the rule's name. Filled from the Windows Filtering Platform by Refresh.
    public class RuleMap
    {
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engine);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(IntPtr engine);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterCreateEnumHandle0(IntPtr engine, IntPtr template, out IntPtr enumHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterEnum0(IntPtr engine, IntPtr enumHandle, uint requested, out IntPtr entries, out uint returned);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterDestroyEnumHandle0(IntPtr engine, IntPtr enumHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref IntPtr pointer);

        // FWPM_FILTER0, as far as the filter id; each union is laid out as its largest member (the
        // weight's value is a pointer, the provider context a GUID next to a UINT64).
        [StructLayout(LayoutKind.Sequential)]
        private struct Filter
        {
            public Guid FilterKey;
            public IntPtr Name;
            public IntPtr Description;
            public uint Flags;
            public IntPtr ProviderKey;
            public uint ProviderDataSize;
            public IntPtr ProviderData;
            public Guid LayerKey;
            public Guid SubLayerKey;
            public uint WeightType;
            public IntPtr WeightValue;
            public uint ConditionCount;
            public IntPtr Conditions;
            public uint ActionType;
            public Guid ActionKey;
            public ulong ContextLow;
            public ulong ContextHigh;
            public IntPtr Reserved;
            public ulong FilterId;
        }

        private readonly object sync = new object();
        private Dictionary<ulong, string> names = new Dictionary<ulong, string>();

        // Why a refresh failed (opening the filter engine needs administrator rights).
        public event Action<string> OnError;

        // The name of the filter with this id; "(system)" when the id is 0 or no filter has it.
        public string Name(ulong filterId)
        {
            string name;
            lock (sync)
                if (filterId != 0 && names.TryGetValue(filterId, out name) && !string.IsNullOrEmpty(name)) return name;
            return "(system)";
        }

        // Reads every filter of the filtering platform; on a failure the old map stays.
        public void Refresh()
        {
            IntPtr engine;
            uint status = FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out engine);   // RPC_C_AUTHN_WINNT
            if (status != 0) { Report("rule names: the filter engine could not be opened (0x" + status.ToString("X8") + ")"); return; }
            var map = new Dictionary<ulong, string>();
            IntPtr handle = IntPtr.Zero;
            try
            {
                status = FwpmFilterCreateEnumHandle0(engine, IntPtr.Zero, out handle);
                if (status != 0) { Report("rule names: the filters could not be listed (0x" + status.ToString("X8") + ")"); return; }
                while (true)
                {
                    IntPtr entries; uint returned;
                    status = FwpmFilterEnum0(engine, handle, 1000, out entries, out returned);
                    if (status != 0) { Report("rule names: reading the filters failed (0x" + status.ToString("X8") + ")"); return; }
                    try
                    {
                        for (int i = 0; i < returned; i++)
                        {
                            IntPtr item = Marshal.ReadIntPtr(entries, i * IntPtr.Size);
                            Filter filter = (Filter)Marshal.PtrToStructure(item, typeof(Filter));
                            map[filter.FilterId] = filter.Name == IntPtr.Zero ? "" : Marshal.PtrToStringUni(filter.Name);
                        }
                    }
                    finally { if (entries != IntPtr.Zero) FwpmFreeMemory0(ref entries); }
                    if (returned < 1000) break;
                }
            }
            finally
            {
                if (handle != IntPtr.Zero) FwpmFilterDestroyEnumHandle0(engine, handle);
                FwpmEngineClose0(engine);
            }
            lock (sync) names = map;
        }

        private void Report(string text)
        {
            Action<string> handler = OnError;
            if (handler != null) handler(text);
        }
    }
}
