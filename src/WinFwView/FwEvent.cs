/*
 * Holds one firewall event as public fields; EventRingBuffer stores clones of it and writes it as
 * a tab-separated line, which leaves out Parents and Script.
 */
using System;
using System.Collections.Generic;

namespace WinFwView {

    public class FwEvent {
        public DateTime Time;
        public string Action;
        public string Direction;
        public string Protocol;
        public string SrcIp;
        public string DstIp;
        public int SrcPort;
        public int DstPort;
        public string Process;
        public int Pid;
        public string Service;
        public string ServiceInfo;
        public ulong FilterId;
        public string LayerName;
        public string Rule;
        public List<ProcessTree.Parent> Parents;
        public string WinFilter;
        public bool FromBannedIp;
        public string RawLine;
        public string Kind;
        public bool Failed;
        public bool Weak;
        public string Script;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the original's Parents list.
        /// </summary>
        public FwEvent Clone() { return (FwEvent)MemberwiseClone(); }

        /// <summary>
        /// Starts at -1 until set; it is written as a plain number, so -1 survives Serialize and
        /// Parse.
        /// </summary>
        public int ProtoNum = -1;
    }
}
