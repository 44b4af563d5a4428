/*
 * Parses a pipe-separated table of IP protocol numbers into a lookup of short name and
 * description, once, when the class is first used. It then builds a menu list from a fixed base
 * list plus one "NAME (number)" entry per parsed protocol. The remaining static methods convert
 * between typed text, menu entries and protocol numbers, and return descriptive text for protocol
 * numbers and ICMP type codes. Protocols and ProtocolChoices are filled only in the static
 * constructor, so every lookup method sees the complete table and none of them changes it.
 */
using System;
using System.Collections.Generic;

namespace App.Controls { /// <summary>Protocol number / name mapping and the "protocol" rule field.</summary>
internal static class IpProtocolCatalog {
 /// <summary>
 /// Each line holds "number|name|description". Numbers 146 to 252 have no line, which is why
 /// GetProtocolPurpose treats that range separately.
 /// </summary>
 private const string ProtocolTable = "0|HOPOPT|IPv6 Hop-by-Hop Option\n1|ICMP|Internet Control Message Protocol\n2|IGMP|Internet Group Management Protocol\n3|GGP|Gateway-to-Gateway Protocol\n4|IP-in-IP|IPv4 encapsulation\n5|ST|Internet Stream Protocol\n6|TCP|Transmission Control Protocol\n7|CBT|Core Based Trees\n8|EGP|Exterior Gateway Protocol\n9|IGP|Interior Gateway Protocol (any private, e.g. Cisco IGRP)\n10|BBN-RCC-MON|BBN RCC Monitoring\n11|NVP-II|Network Voice Protocol\n12|PUP|Xerox PUP\n13|ARGUS|ARGUS\n14|EMCON|EMCON\n15|XNET|Cross Net Debugger\n16|CHAOS|Chaos\n17|UDP|User Datagram Protocol\n18|MUX|Multiplexing\n19|DCN-MEAS|DCN Measurement Subsystems\n20|HMP|Host Monitoring Protocol\n21|PRM|Packet Radio Measurement\n22|XNS-IDP|XEROX NS IDP\n23|TRUNK-1|Trunk-1\n24|TRUNK-2|Trunk-2\n25|LEAF-1|Leaf-1\n26|LEAF-2|Leaf-2\n27|RDP-REL|Reliable Data Protocol (not Remote Desktop)\n28|IRTP|Internet Reliable Transaction Protocol\n29|ISO-TP4|ISO Transport Protocol Class 4\n30|NETBLT|Bulk Data Transfer Protocol\n31|MFE-NSP|MFE Network Services Protocol\n32|MERIT-INP|MERIT Internodal Protocol\n33|DCCP|Datagram Congestion Control Protocol\n34|3PC|Third Party Connect Protocol\n35|IDPR|Inter-Domain Policy Routing Protocol\n36|XTP|Xpress Transport Protocol\n37|DDP|Datagram Delivery Protocol\n38|IDPR-CMTP|IDPR Control Message Transport Protocol\n39|TP++|TP++ Transport Protocol\n40|IL|IL Transport Protocol\n41|IPv6-tunnel|IPv6 encapsulation (6in4 / 6to4)\n42|SDRP|Source Demand Routing Protocol\n43|IPv6-Route|Routing Header for IPv6\n44|IPv6-Frag|Fragment Header for IPv6\n45|IDRP|Inter-Domain Routing Protocol\n46|RSVP|Resource Reservation Protocol\n47|GRE|Generic Routing Encapsulation\n48|DSR|Dynamic Source Routing Protocol\n49|BNA|Burroughs Network Architecture\n50|ESP|Encapsulating Security Payload (IPsec)\n51|AH|Authentication Header (IPsec)\n52|I-NLSP|Integrated Net Layer Security Protocol\n53|SWIPE|SwIPe (IP with encryption)\n54|NARP|NBMA Address Resolution Protocol\n55|MOBILE|IP Mobility (minimal encapsulation)\n56|TLSP|Transport Layer Security Protocol (Kryptonet)\n57|SKIP|Simple Key-Management for Internet Protocol\n58|ICMPv6|ICMP for IPv6\n59|IPv6-NoNxt|No Next Header for IPv6\n60|IPv6-Opts|Destination Options for IPv6\n61|HOST-INTERNAL|Any host internal protocol\n62|CFTP|CFTP\n63|LOCAL-NET|Any local network\n64|SAT-EXPAK|SATNET and Backroom EXPAK\n65|KRYPTOLAN|Kryptolan\n66|RVD|MIT Remote Virtual Disk Protocol\n67|IPPC|Internet Pluribus Packet Core\n68|DIST-FS|Any distributed file system\n69|SAT-MON|SATNET Monitoring\n70|VISA|VISA Protocol\n71|IPCU|Internet Packet Core Utility\n72|CPNX|Computer Protocol Network Executive\n73|CPHB|Computer Protocol Heart Beat\n74|WSN|Wang Span Network\n75|PVP|Packet Video Protocol\n76|BR-SAT-MON|Backroom SATNET Monitoring\n77|SUN-ND|SUN ND Protocol (temporary)\n78|WB-MON|WIDEBAND Monitoring\n79|WB-EXPAK|WIDEBAND EXPAK\n80|ISO-IP|International Organization for Standardization Internet Protocol\n81|VMTP|Versatile Message Transaction Protocol\n82|SECURE-VMTP|Secure Versatile Message Transaction Protocol\n83|VINES|VINES\n84|TTP/IPTM|TTP / Internet Protocol Traffic Manager\n85|NSFNET-IGP|NSFNET-IGP\n86|DGP|Dissimilar Gateway Protocol\n87|TCF|TCF\n88|EIGRP|Enhanced Interior Gateway Routing Protocol\n89|OSPF|Open Shortest Path First\n90|Sprite-RPC|Sprite RPC Protocol\n91|LARP|Locus Address Resolution Protocol\n92|MTP|Multicast Transport Protocol\n93|AX.25|AX.25 Frames\n94|IPIP|IP-within-IP Encapsulation Protocol\n95|MICP|Mobile Internetworking Control Protocol\n96|SCC-SP|Semaphore Communications Secure Protocol\n97|ETHERIP|Ethernet-within-IP Encapsulation\n98|ENCAP|Encapsulation Header\n99|PRIVATE-ENC|Any private encryption scheme\n100|GMTP|GMTP\n101|IFMP|Ipsilon Flow Management Protocol\n102|PNNI|PNNI over IP\n103|PIM|Protocol Independent Multicast\n104|ARIS|IBM ARIS (Aggregate Route IP Switching)\n105|SCPS|Space Communications Protocol Standards\n106|QNX|QNX\n107|A/N|Active Networks\n108|IPComp|IP Payload Compression Protocol\n109|SNP|Sitara Networks Protocol\n110|Compaq-Peer|Compaq Peer Protocol\n111|IPX-in-IP|IPX in IP\n112|VRRP|Virtual Router Redundancy Protocol\n113|PGM|PGM Reliable Transport Protocol\n114|0-HOP|Any 0-hop protocol\n115|L2TP|Layer Two Tunneling Protocol (v3)\n116|DDX|D-II Data Exchange\n117|IATP|Interactive Agent Transfer Protocol\n118|STP|Schedule Transfer Protocol\n119|SRP|SpectraLink Radio Protocol\n120|UTI|Universal Transport Interface Protocol\n121|SMP|Simple Message Protocol\n122|SM|Simple Multicast Protocol\n123|PTP|Performance Transparency Protocol\n124|IS-IS|IS-IS over IPv4\n125|FIRE|Flexible Intra-AS Routing Environment\n126|CRTP|Combat Radio Transport Protocol\n127|CRUDP|Combat Radio User Datagram\n128|SSCOPMCE|Service-Specific Connection-Oriented Protocol in a Multilink and Connectionless Environment\n129|IPLT|IPLT\n130|SPS|Secure Packet Shield\n131|PIPE|Private IP Encapsulation within IP\n132|SCTP|Stream Control Transmission Protocol\n133|FC|Fibre Channel\n134|RSVP-E2E-IGNORE|Reservation Protocol (RSVP) End-to-End Ignore\n135|Mobility-Header|Mobility Extension Header for IPv6\n136|UDP-Lite|Lightweight User Datagram Protocol\n137|MPLS-in-IP|Multiprotocol Label Switching Encapsulated in IP\n138|MANET|MANET Protocols\n139|HIP|Host Identity Protocol\n140|Shim6|Site Multihoming by IPv6 Intermediation\n141|WESP|Wrapped Encapsulating Security Payload\n142|ROHC|Robust Header Compression\n143|Ethernet|Ethernet (IPv6 segment routing)\n144|AGGFRAG|AGGFRAG encapsulation payload for ESP\n145|NSH|Network Service Header\n253|EXP-253|Experimentation and testing\n254|EXP-254|Experimentation and testing\n255|RESERVED|Reserved";
 /// <summary>
 /// GetProtocolPurpose checks these short texts before the table descriptions. For example, 47
 /// yields "tunnel - PPTP VPN, router links" instead of "Generic Routing Encapsulation".
 /// </summary>
 private static readonly Dictionary<int,string> Purposes = new Dictionary<int,string>{ {1,"ping / network control"}, {2,"multicast group membership"}, {4,"IPv4 tunnel"}, {41,"IPv6 carried over IPv4 (6in4 / 6to4)"}, {47,"tunnel - PPTP VPN, router links"}, {50,"IPsec VPN encryption"}, {51,"IPsec authentication"}, {58,"IPv6 network control"}, {88,"router protocol"}, {89,"router protocol"}, {103,"multicast routing"}, {112,"router redundancy"}, {115,"L2TPv3 tunnel"}, {132,"stream transport"} };
 /// <summary>
 /// Maps a protocol number to a two-element array: index 0 is the short name and index 1 is the
 /// description. Only the static constructor writes to it.
 /// </summary>
 private static readonly Dictionary<int,string[]> Protocols = new Dictionary<int,string[]>();
 /// <summary>
 /// These entries come first in the menu, in this order. "Any", "ARP" and "RARP" carry no protocol
 /// number. The numbered entries use the same "NAME (number)" form the constructor generates, so
 /// they are not added a second time.
 /// </summary>
 private static readonly string[] BaseChoices = new string[]{"Any","TCP","UDP","ICMPv4","ICMPv6","GRE (47)","ESP (50)","AH (51)","IPv6-tunnel (41)","IGMP (2)","L2TP (115)","SCTP (132)","OSPF (89)","VRRP (112)","PIM (103)","ARP","RARP" };
 /// <summary>
 /// Holds BaseChoices followed by every table entry not already offered. NormalizeProtocolName
 /// searches it to turn a number back into a menu entry.
 /// </summary>
 public static readonly string[] ProtocolChoices;
 static IpProtocolCatalog() {
  string table = ProtocolTable;
  char[] separators = new char[]{'\n'};
  foreach (string line in table.Split(separators)) {
   string trimmed = line.Trim();
   // The Split in the foreach header runs once before the loop starts, so reusing separators for
   // the '|' split does not change which lines are visited.
   separators = new char[]{'|'};
   string[] parts = trimmed.Split(separators);
   int number;
   // Lines without exactly three fields, or without an integer first field, are skipped silently.
   // A repeated number would overwrite the earlier entry.
   if (parts.Length == 3 && int.TryParse(parts[0], out number)) Protocols[number] = new string[]{parts[1], parts[2]};
  }
  List<string> choices = new List<string>(BaseChoices);
  foreach (KeyValuePair<int,string[]> entry in Protocols) {
   // For example, entry 47 produces "GRE (47)". That string is already in BaseChoices, so the
   // Contains check below skips it.
   string choice = entry.Value[0] + " (" + entry.Key + ")";
   // Numbers 6, 17, 1 and 58 are left out because the base list already offers them as plain
   // "TCP", "UDP", "ICMPv4" and "ICMPv6".
   if (entry.Key != 6 && entry.Key != 17 && entry.Key != 1 && entry.Key != 58 && !choices.Contains(choice)) choices.Add(choice);
  }
  ProtocolChoices = choices.ToArray();
 }
 /// <summary>
 /// Accepts only an integer from 0 to 255 after trimming; null is treated as "" and fails. On
 /// failure number is -1, and NormalizeProtocolName relies on that value. For example, " 300 "
 /// returns false with number set to -1.
 /// </summary>
 public static bool TryParseNumber(string text, out int number) { number = -1; int value; if (int.TryParse((text ?? "").Trim(), out value) && value >= 0 && value <= 255) { number = value; return true; } return false; }
 public static string FormatProtocol(string text) {
  int number;
  // Non-numeric text is returned unchanged, and null or empty text becomes "-". Number 0 is shown
  // as "IP" rather than its table name.
  if (!TryParseNumber(text, out number)) return string.IsNullOrEmpty(text) ? "-" : text; if (number == 0) return "IP"; string[] info = null;
  // A number with no table line, for example 200, becomes "IP-200".
  return Protocols.TryGetValue(number, out info) ? info[0] : ("IP-" + number);
 }
 public static string GetProtocolPurpose(int number) {
  // TCP and UDP get an empty purpose.
  if (number == 6 || number == 17) return ""; string purpose = null;
  if (Purposes.TryGetValue(number, out purpose)) return purpose; string[] info = null;
  // The table description is the fallback after Purposes. For example, 200 gives "unassigned
  // protocol number", while 300 or a negative number gives "".
  return Protocols.TryGetValue(number, out info) ? info[1] : (number >= 146 && number <= 252 ? "unassigned protocol number" : "");
 }
 /// <summary>
 /// Unlike GetProtocolPurpose, this ignores Purposes and returns only the table description, or ""
 /// for numbers without a line.
 /// </summary>
 public static string DescriptionOf(int number) { string[] info = null; return Protocols.TryGetValue(number, out info) ? info[1] : ""; }

 /// <summary>True if this protocol uses port numbers (TCP / UDP / SCTP / UDP-Lite / DCCP).</summary>
 public static bool IsPortProtocol(int number) { return number == 6 || number == 17 || number == 132 || number == 136 || number == 33; }
 /// <summary>True if this protocol uses ICMP / ICMPv6 type numbers.</summary>
 public static bool IsIcmpNumber(int number) { return number == 1 || number == 58; }

 /// <summary>Human meaning of an ICMP (v4: ipv6=false) or ICMPv6 (ipv6=true) type number.</summary>
 public static string IcmpMessageText(int type, bool ipv6) {
  // Covers the ICMPv4 types listed; any other type returns "".
  if (!ipv6) { switch (type) { case 0: return "echo reply"; case 3: return "destination unreachable"; case 4: return "source quench"; case 5: return "redirect"; case 8: return "echo request (ping)"; case 9: return "router advertisement"; case 10: return "router solicitation"; case 11: return "time exceeded"; case 12: return "parameter problem"; case 13: return "timestamp"; case 14: return "timestamp reply"; } return ""; }
  // Types 138 to 142 return "" explicitly, which is the same result as an unlisted type.
  switch (type) { case 1: return "destination unreachable"; case 2: return "packet too big"; case 3: return "time exceeded"; case 4: return "parameter problem"; case 128: return "echo request (ping)"; case 129: return "echo reply"; case 130: return "multicast listener query"; case 131: return "multicast listener report"; case 132: return "multicast listener done"; case 133: return "router solicitation"; case 134: return "router advertisement"; case 135: return "neighbor solicitation"; case 136: return "neighbor advertisement"; case 137: return "redirect"; case 143: return "multicast listener report v2"; case 138: case 139: case 140: case 141: case 142: return ""; }
  return "";
 }

    /// <summary>
    /// Converts typed text or a number into the form used by the menu. For example, "gre" becomes
    /// "GRE (47)" and "6" becomes "TCP".
    /// </summary>
    public static string NormalizeProtocolName(string text) {
  text = (text ?? "").Trim(); if (text.Length == 0 || text.Equals("Any", StringComparison.OrdinalIgnoreCase)) return "Any"; string upper = text.ToUpperInvariant();
  // The four common protocols map to their unnumbered base entries. ARP and RARP are returned in
  // upper case because they have no protocol number.
  if (upper == "TCP" || upper == "6") return "TCP"; if (upper == "UDP" || upper == "17") return "UDP"; if (upper == "ICMP" || upper == "ICMPV4" || upper == "1") return "ICMPv4"; if (upper == "ICMPV6" || upper == "58") return "ICMPv6"; if (upper == "ARP" || upper == "RARP") return upper;
  int number;
  // Non-numeric text is matched case-insensitively against table names. An unmatched name leaves
  // number at -1 from TryParseNumber.
  if (!TryParseNumber(text, out number)) { foreach (KeyValuePair<int,string[]> entry in Protocols) if (entry.Value[0].Equals(text, StringComparison.OrdinalIgnoreCase)) { number = entry.Key; break; } }
  // Unmatched text is returned trimmed but otherwise as typed. The "(n)" suffix check includes the
  // opening parenthesis, so "(47)" cannot match "(147)". A valid number without a table line, for
  // example 200, is returned as "200".
  if (number < 0) return text; foreach (string choice in ProtocolChoices) if (choice.EndsWith("(" + number + ")")) return choice; return number.ToString();
 }

 /// <summary>Menu pick / number text -> preset keyword or protocol number.</summary>
 public static string ResolveProtocolArgument(string text, out string error) {
  // Converts a menu pick or typed text into a lower-case preset keyword or a decimal protocol
  // number. Returns null and sets error when nothing matches.
  error = null; string value = (text ?? "").Trim(); string upper = value.ToUpperInvariant();
  // Empty text counts as "any".
  if (upper == "" || upper == "ANY") return "any"; if (upper == "TCP") return "tcp"; if (upper == "UDP") return "udp"; if (upper == "ICMP" || upper == "ICMPV4") return "icmpv4"; if (upper == "ICMPV6") return "icmpv6";
  // Takes the text inside the last pair of parentheses, so the menu entry "GRE (47)" becomes "47".
  // Text without parentheses is left as it is.
  int open = value.LastIndexOf('('); int close = value.LastIndexOf(')'); if (open >= 0 && close > open) value = value.Substring(open + 1, close - open - 1);
  int number;
  // Numbers of the four presets map back to their keywords, so "58" gives "icmpv6". Any other
  // number from 0 to 255 is returned as its decimal string.
  if (TryParseNumber(value, out number)) { switch (number) { case 6: return "tcp"; case 17: return "udp"; case 1: return "icmpv4"; case 58: return "icmpv6"; } return number + ""; }
  // As a last step, matches a table name case-insensitively. For example, "ospf" gives "89".
  foreach (KeyValuePair<int,string[]> entry in Protocols) if (entry.Value[0].Equals(value, StringComparison.OrdinalIgnoreCase)) return entry.Key + "";
  // The message quotes the original untrimmed text rather than the extracted value.
  error = "Unknown protocol \"" + text + "\". Pick one from the list or type a protocol number (0-255)."; return null;
 }
}
}
