using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using WinFwView;

namespace Firewall{
// Bounded, thread-safe event history. It is an append-only ring buffer. Sequence numbers keep
// growing for the lifetime of the process.
//
// Events are written as one tab-separated line each: Ticks TAB Action TAB Direction TAB
// Protocol TAB ProtoNum TAB SrcIp TAB DstIp TAB SrcPort TAB DstPort TAB Process TAB Pid TAB
// Service TAB ServiceInfo TAB FilterId TAB LayerName TAB Rule TAB WinFilter TAB FromBannedIp
// TAB RawLine TAB Kind TAB Failed TAB Weak. Ticks are UTC DateTime ticks.
//
// String escaping:
// - An empty string is encoded as 0x01 'e', which keeps it distinct from a null string (an
//   empty field).
// - 0x01 is escaped as 0x01 0x01.
// - Tab is escaped as 0x01 't'.
sealed class EventRingBuffer{
    public const int DefaultPageSize=5000;
    public const int MaxFileBytes=4194304; // 4 MB
    const char Tab='\t';
    const char EscapeChar='\x01';
    /// <summary>
    /// Must equal the number of columns Serialize writes. Parse rejects lines with fewer fields and
    /// ignores any extra ones.
    /// </summary>
    public const int FieldCount=22;

    readonly FwEvent[] slots;
    long written;
    readonly object sync=new object();
    /// <summary>
    /// 12 hex characters of a new GUID, different on each run.
    /// </summary>
    public readonly string SessionId=Guid.NewGuid().ToString("N").Substring(0,12);

    public EventRingBuffer(int capacity=20000){
        // A capacity below 1 is raised to 1, so the modulo below never divides by zero.
        slots=new FwEvent[Math.Max(1,capacity)];
    }

    // A copy is stored, so callers may reuse or change the instance they pass in.
    public void Add(FwEvent ev){
        if(ev==null)return;
        FwEvent copy=ev.Clone();
        lock(sync){
            written++;
            // Sequence number n lives in slot (n-1) % capacity. With a capacity of 20000, sequence
            // 20001 overwrites sequence 1.
            slots[(int)((written-1)%slots.Length)]=copy;
        }
    }

    // from: the last sequence number the caller has seen. If from is at or beyond the newest
    // sequence number, nothing is returned.
    // oldest/newest: the sequence numbers currently in the buffer (0 = empty).
    // next: the sequence number of the first returned event.
    public List<FwEvent> ReadFrom(long from,int maxCount,out long oldest,out long newest,out long next){
        List<FwEvent> result=new List<FwEvent>();
        lock(sync){
            newest=written;
            // After 25000 writes with a capacity of 20000, the oldest is 5001. Before the buffer
            // is full this is 1, even when written is 0.
            oldest=Math.Max(1L,written-slots.Length+1);
            // A from value older than oldest skips ahead to oldest, so overwritten events are
            // silently lost. A negative from is treated as 0.
            next=from>=newest?newest+1:Math.Max(Math.Max(0L,from)+1,oldest);
            // The stored copies themselves are returned, so callers should not modify them.
            for(long seq=next;seq<=newest&&result.Count<maxCount;seq++)result.Add(slots[(int)((seq-1)%slots.Length)]);
        }
        return result;
    }

    public static string Serialize(FwEvent ev){
        StringBuilder sb=new StringBuilder(320);
        // The time is stored as UTC ticks so that a file read under a different time zone gives
        // the same instant.
        sb.Append(WebFilter.DateTimeConvert.ToUtc(ev.Time).Ticks.ToString(CultureInfo.InvariantCulture)).Append(Tab);
        AppendField(sb,ev.Action);
        AppendField(sb,ev.Direction);
        AppendField(sb,ev.Protocol);
        AppendField(sb,ev.ProtoNum);
        AppendField(sb,ev.SrcIp);
        AppendField(sb,ev.DstIp);
        AppendField(sb,ev.SrcPort);
        AppendField(sb,ev.DstPort);
        AppendField(sb,ev.Process);
        AppendField(sb,ev.Pid);
        AppendField(sb,ev.Service);
        AppendField(sb,ev.ServiceInfo);
        // ulong has no AppendField overload, so it is appended here directly.
        sb.Append(ev.FilterId.ToString(CultureInfo.InvariantCulture)).Append(Tab);
        AppendField(sb,ev.LayerName);
        AppendField(sb,ev.Rule);
        AppendField(sb,ev.WinFilter);
        AppendField(sb,ev.FromBannedIp);
        AppendField(sb,ev.RawLine);
        AppendField(sb,ev.Kind);
        AppendField(sb,ev.Failed);
        AppendField(sb,ev.Weak);
        // Removes the trailing tab left by the last field.
        sb.Length-=1;
        return sb.ToString();
    }

    // Ints are written as plain numbers and are not escaped. true is written as '1' and false as
    // an empty field.
    static void AppendField(StringBuilder sb,int value){sb.Append(value.ToString(CultureInfo.InvariantCulture)).Append(Tab);}
    static void AppendField(StringBuilder sb,bool value){if(value)sb.Append('1');sb.Append(Tab);}
    // Only 0x01 and tab are escaped; a string that contains neither goes out verbatim.
    static void AppendField(StringBuilder sb,string value){
        if(value!=null){
            // 0x01 'e' cannot come from escaping a real string, because a real 0x01 always becomes
            // 0x01 0x01.
            if(value.Length==0)sb.Append(EscapeChar).Append('e');
            else if(value.IndexOf(Tab)<0&&value.IndexOf(EscapeChar)<0)sb.Append(value);
            else foreach(char ch in value){
                if(ch==EscapeChar)sb.Append(EscapeChar).Append(EscapeChar);
                else if(ch==Tab)sb.Append(EscapeChar).Append('t');
                else sb.Append(ch);
            }
        }
        sb.Append(Tab);
    }

    // Returns null for a line that does not parse; otherwise returns the rebuilt event.
    public static FwEvent Parse(string line){
        if(string.IsNullOrEmpty(line))return null;
        // Split keeps empty entries, which are needed for null strings and for false.
        string[] fields=line.Split(new char[]{Tab});
        if(fields.Length<FieldCount)return null;
        CultureInfo culture=CultureInfo.InvariantCulture;
        long ticks;
        // Ticks equal to MaxValue.Ticks are rejected as well; the DateTime constructor would
        // accept them.
        if(!long.TryParse(fields[0],System.Globalization.NumberStyles.Integer,culture,out ticks)||ticks<0||ticks>=DateTime.MaxValue.Ticks)return null;
        ulong filterId;
        if(!ulong.TryParse(fields[13],System.Globalization.NumberStyles.Integer,culture,out filterId))return null;
        int protoNum;
        if(!int.TryParse(fields[4],System.Globalization.NumberStyles.Integer,culture,out protoNum))return null;
        int srcPort;
        if(!int.TryParse(fields[7],System.Globalization.NumberStyles.Integer,culture,out srcPort))return null;
        int dstPort;
        if(!int.TryParse(fields[8],System.Globalization.NumberStyles.Integer,culture,out dstPort))return null;
        int pid;
        if(!int.TryParse(fields[10],System.Globalization.NumberStyles.Integer,culture,out pid))return null;
        return new FwEvent(){
            Time=WebFilter.DateTimeConvert.ToLocal(new DateTime(ticks,DateTimeKind.Utc)),
            Action=Decode(fields[1]),
            Direction=Decode(fields[2]),
            Protocol=Decode(fields[3]),
            ProtoNum=protoNum,
            SrcIp=Decode(fields[5]),
            DstIp=Decode(fields[6]),
            SrcPort=srcPort,
            DstPort=dstPort,
            Process=Decode(fields[9]),
            Pid=pid,
            Service=Decode(fields[11]),
            ServiceInfo=Decode(fields[12]),
            FilterId=filterId,
            LayerName=Decode(fields[14]),
            Rule=Decode(fields[15]),
            WinFilter=Decode(fields[16]),
            FromBannedIp=fields[17]=="1",
            RawLine=Decode(fields[18]),
            Kind=Decode(fields[19]),
            Failed=fields[20]=="1",
            Weak=fields[21]=="1",
        };
    }

    // Reverses AppendField(string) above; an empty field returns null.
    static string Decode(string field){
        if(field.Length==0)return null;
        if(field.IndexOf(EscapeChar)<0)return field;
        // Checked before the loop, which would otherwise decode 0x01 'e' as "e".
        if(field.Length==2&&field[0]==EscapeChar&&field[1]=='e')return "";
        StringBuilder sb=new StringBuilder(field.Length);
        for(int i=0;i<field.Length;i++){
            // A lone 0x01 at the end is kept as it is.
            if(field[i]!=EscapeChar||i+1>=field.Length)sb.Append(field[i]);
            else{
                char escaped=field[++i];
                // Any other escaped character stands for itself, so 0x01 0x01 gives 0x01.
                sb.Append(escaped=='t'?Tab:escaped);
            }
        }
        return sb.ToString();
    }
}
}
