/*
 * Declares a group of shared static count tables and several small immutable generic records.
 * Lookups only declares static dictionaries that map a string key to an int count, and nothing
 * here creates or fills them. Each record class takes every value in its constructor, keeps it in
 * a readonly field and exposes it through a get-only property. ToString lists the fields as "{
 * Name = value, ... }". Equals compares the same fields in the same order with the default
 * equality comparer, and GetHashCode folds those fields too, so records that are Equal always hash
 * alike and can serve as dictionary keys or in grouping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// Each table is a static field, so the whole process has one instance that every caller shares,
/// and no constructor or initializer here creates any of them.
/// </summary>
class Lookups {

   /// <summary>
   /// This field has no initializer, so it holds null until some code assigns a dictionary, and
   /// reading or adding before then throws NullReferenceException. Once assigned, keys use the
   /// default case-sensitive ordinal string comparison unless the assigning code passes another
   /// comparer.
   /// </summary>
   internal static Dictionary<string, int> ScanCountsByPort;

   internal static Dictionary<string, int> ScanCountsByAddress;

   internal static Dictionary<string, int> LoginCountsByUser;

   internal static Dictionary<string, int> LoginCountsByAddress;

   internal static Dictionary<string, int> BlockedCountsByPort;

   internal static Dictionary<string, int> BlockedCountsByAddress;

   internal static Dictionary<string, int> AllowedCountsByPort;

   internal static Dictionary<string, int> ProbeCountsByPort;

   internal static Dictionary<string, int> ProbeCountsByAddress;

   internal static Dictionary<string, int> ProbeCountsByHour;

   internal static Dictionary<string, int> ChangeCountsByRule;

   internal static Dictionary<string, int> ChangeCountsByProfile;

   internal static Dictionary<string, int> SessionCountsByUser;

   internal static Dictionary<string, int> SessionCountsByAddress;

   internal static Dictionary<string, int> GeoCountsByCountry;

   internal static Dictionary<string, int> GeoCountsByRegion;

   internal static Dictionary<string, int> GeoCountsByCity;

   internal static Dictionary<string, int> ServiceCountsByName;

   internal static Dictionary<string, int> ServiceCountsByPort;

   internal static Dictionary<string, int> ProtocolCountsByName;

   /// <summary>
   /// Keys are strings even for numbered tables such as this one, so "6" and "06" are counted under
   /// separate entries.
   /// </summary>
   internal static Dictionary<string, int> ProtocolCountsByNumber;

   internal static Dictionary<string, int> ReputationCountsByAddress;

   internal static Dictionary<string, int> HostCountsByName;

   internal static Dictionary<string, int> HostCountsByAddress;

   internal static Dictionary<string, int> RuleCountsByName;

   internal static Dictionary<string, int> RuleCountsByNumber;

}

namespace WebFilter {  
    /// <summary>
    /// A four-field immutable record. The type parameters are unconstrained, so any mix of field
    /// types works, and two instances compare equal only when all four fields match under each
    /// type's own equality.
    /// </summary>
    internal sealed class Connection<TPort, TNode, TAddrs, TClosed> {
        /// <summary>
        /// DebuggerBrowsable(Never) hides the backing field from debugger variable windows, so only
        /// the matching property shows. Every backing field in this file carries the same
        /// attribute.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TPort port;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TNode node;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TAddrs addrs;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TClosed closed;

        /// <summary>
        /// DebuggerHidden makes the debugger step over this member. The constructor does no checks,
        /// so nulls and default values are stored as given. They show later as empty text in
        /// ToString and as matching fields in Equals.
        /// </summary>
        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public Connection(TPort port, TNode node, TAddrs addrs, TClosed closed) {
            this.port = port;
            this.node = node;
            this.addrs = addrs;
            this.closed = closed;
        }
        /// <summary>
        /// Properties are get-only over readonly fields, so the record cannot be reassigned after
        /// construction. If a field holds a mutable object, that object can still change and its
        /// hash with it, so a record used as a key must keep such objects unchanged or lookups will
        /// miss it.
        /// </summary>
        public TPort Port {
            get {
                return this.port;
            }
        }
        public TNode Node {
            get {
                return this.node;
            }
        }
        public TAddrs Addrs {
            get {
                return this.addrs;
            }
        }
        public TClosed Closed {
            get {
                return this.closed;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            // Builds the text field by field in declaration order. For example, Port 443, Node
            // "gw", Addrs null and Closed true give "{ Port = 443, Node = gw, Addrs = , Closed =
            // True }", because StringBuilder.Append(object) writes nothing for null and otherwise
            // calls the value's own ToString.
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Port = ");
            // The cast to object selects the Append(object) overload for any type argument, which
            // boxes value types before formatting.
            builder.Append(((object)(this.port)));
            builder.Append(", Node = ");
            builder.Append(((object)(this.node)));
            builder.Append(", Addrs = ");
            builder.Append(((object)(this.addrs)));
            builder.Append(", Closed = ");
            builder.Append(((object)(this.closed)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            // The as cast yields null for a null argument or for any object that is not this exact
            // closed generic type, so a Connection<int, ...> never equals a Connection<long, ...>
            // even when the values match.
            global::WebFilter.Connection<TPort, TNode, TAddrs, TClosed> other = (value as global::WebFilter.Connection<TPort, TNode, TAddrs, TClosed>);
            // The && chain stops at the first mismatch. EqualityComparer<T>.Default uses
            // IEquatable<T> when the type implements it, treats two nulls as equal, and falls back
            // to reference equality for classes that don't override Equals.
            return (((((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TPort>.Default.Equals(this.port, other.port)) 
                        && global::System.Collections.Generic.EqualityComparer<TNode>.Default.Equals(this.node, other.node)) 
                        && global::System.Collections.Generic.EqualityComparer<TAddrs>.Default.Equals(this.addrs, other.addrs)) 
                        && global::System.Collections.Generic.EqualityComparer<TClosed>.Default.Equals(this.closed, other.closed));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            // Starts from a fixed seed. For each field in declaration order, it multiplies the
            // running value by -1521134295 and adds that field's hash, and a null field adds 0. In
            // the default unchecked context the multiplication wraps on overflow instead of
            // throwing.
            int hash = -2017395309;
            // Each earlier result is multiplied again, so field order matters: swapping the values
            // held in Node and Addrs generally changes the hash even though the same values are
            // present.
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TPort>.Default.GetHashCode(this.port));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TNode>.Default.GetHashCode(this.node));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TAddrs>.Default.GetHashCode(this.addrs));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TClosed>.Default.GetHashCode(this.closed));
            return hash;
        }
    }

    /// <summary>
    /// A key/value record. Unlike KeyValuePair it is a class, so a reference to it can be null and
    /// is passed by reference, while Equals still compares by content.
    /// </summary>
    internal sealed class KeyValue<TKey, TValue> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TKey key;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TValue value;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public KeyValue(TKey key, TValue value) {
            this.key = key;
            this.value = value;
        }
        public TKey Key {
            get {
                return this.key;
            }
        }
        public TValue Value {
            get {
                return this.value;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            // For example, KeyValue("port", 22) renders as "{ Key = port, Value = 22 }".
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Key = ");
            builder.Append(((object)(this.key)));
            builder.Append(", Value = ");
            builder.Append(((object)(this.value)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            // KeyValue<string, int>("a", 1) equals another KeyValue<string, int>("a", 1) but not
            // ("a", 2). A KeyValuePair<string, int> holding the same values is rejected because
            // the as cast fails.
            global::WebFilter.KeyValue<TKey, TValue> other = (value as global::WebFilter.KeyValue<TKey, TValue>);
            return (((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TKey>.Default.Equals(this.key, other.key)) 
                        && global::System.Collections.Generic.EqualityComparer<TValue>.Default.Equals(this.value, other.value));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            // Each record class uses its own seed, so records of different classes holding the
            // same values usually hash differently. Equals already rejects other classes, so this
            // only spreads them apart in mixed collections.
            int hash = 1307713782;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TKey>.Default.GetHashCode(this.key));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TValue>.Default.GetHashCode(this.value));
            return hash;
        }
    }

    /// <summary>
    /// A three-field record of Ip, Node and Ports. If TPorts is a collection such as
    /// List&lt;int&gt;, Equals and GetHashCode compare it by reference, so two entries built with
    /// separate but identical lists are not equal.
    /// </summary>
    internal sealed class HostEntry<TIp, TNode, TPorts> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TIp ip;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TNode node;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TPorts ports;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public HostEntry(TIp ip, TNode node, TPorts ports) {
            this.ip = ip;
            this.node = node;
            this.ports = ports;
        }
        public TIp Ip {
            get {
                return this.ip;
            }
        }
        public TNode Node {
            get {
                return this.node;
            }
        }
        public TPorts Ports {
            get {
                return this.ports;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            // For collection types that don't override ToString, such as List<T>, the Ports text
            // shows the collection's type name rather than its items.
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Ip = ");
            builder.Append(((object)(this.ip)));
            builder.Append(", Node = ");
            builder.Append(((object)(this.node)));
            builder.Append(", Ports = ");
            builder.Append(((object)(this.ports)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            global::WebFilter.HostEntry<TIp, TNode, TPorts> other = (value as global::WebFilter.HostEntry<TIp, TNode, TPorts>);
            // Checks Ip first, then Node, then Ports, and stops at the first field that differs.
            return ((((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TIp>.Default.Equals(this.ip, other.ip)) 
                        && global::System.Collections.Generic.EqualityComparer<TNode>.Default.Equals(this.node, other.node)) 
                        && global::System.Collections.Generic.EqualityComparer<TPorts>.Default.Equals(this.ports, other.ports));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            int hash = 1011691957;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TIp>.Default.GetHashCode(this.ip));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TNode>.Default.GetHashCode(this.node));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TPorts>.Default.GetHashCode(this.ports));
            return hash;
        }
    }

    /// <summary>
    /// A Code and Note pair. It has the same shape as Item below but is a separate class, so a
    /// Binding never equals an Item with the same values: the as cast in Equals fails across
    /// classes.
    /// </summary>
    internal sealed class Binding<TCode, TNote> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCode code;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TNote note;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public Binding(TCode code, TNote note) {
            this.code = code;
            this.note = note;
        }
        public TCode Code {
            get {
                return this.code;
            }
        }
        public TNote Note {
            get {
                return this.note;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Code = ");
            builder.Append(((object)(this.code)));
            builder.Append(", Note = ");
            builder.Append(((object)(this.note)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            global::WebFilter.Binding<TCode, TNote> other = (value as global::WebFilter.Binding<TCode, TNote>);
            return (((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TCode>.Default.Equals(this.code, other.code)) 
                        && global::System.Collections.Generic.EqualityComparer<TNote>.Default.Equals(this.note, other.note));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            // Binding(1, 2) and Binding(2, 1) are not Equal. Their hashes generally differ too,
            // because the first field is multiplied by the constant one more time than the second.
            int hash = 1279184170;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TCode>.Default.GetHashCode(this.code));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TNote>.Default.GetHashCode(this.note));
            return hash;
        }
    }

    /// <summary>
    /// A three-field record of Code, Amount and Note. If TAmount is double,
    /// EqualityComparer&lt;double&gt;.Default treats NaN as equal to NaN, unlike the == operator,
    /// so two records that both hold NaN compare equal.
    /// </summary>
    internal sealed class Triple<TCode, TAmount, TNote> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCode code;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TAmount amount;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TNote note;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public Triple(TCode code, TAmount amount, TNote note) {
            this.code = code;
            this.amount = amount;
            this.note = note;
        }
        public TCode Code {
            get {
                return this.code;
            }
        }
        public TAmount Amount {
            get {
                return this.amount;
            }
        }
        public TNote Note {
            get {
                return this.note;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            // Append(object) calls the value's parameterless ToString, which formats with the
            // current culture for numeric types. A decimal Amount of 1.5 can therefore render as
            // "1,5" on some systems.
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Code = ");
            builder.Append(((object)(this.code)));
            builder.Append(", Amount = ");
            builder.Append(((object)(this.amount)));
            builder.Append(", Note = ");
            builder.Append(((object)(this.note)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            global::WebFilter.Triple<TCode, TAmount, TNote> other = (value as global::WebFilter.Triple<TCode, TAmount, TNote>);
            return ((((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TCode>.Default.Equals(this.code, other.code)) 
                        && global::System.Collections.Generic.EqualityComparer<TAmount>.Default.Equals(this.amount, other.amount)) 
                        && global::System.Collections.Generic.EqualityComparer<TNote>.Default.Equals(this.note, other.note));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            int hash = -1785882543;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TCode>.Default.GetHashCode(this.code));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TAmount>.Default.GetHashCode(this.amount));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TNote>.Default.GetHashCode(this.note));
            return hash;
        }
    }

    /// <summary>
    /// Pairs a Key with a TypeName of any type. Equals compares TypeName under that type's own
    /// equality, so string values that differ only in case count as different.
    /// </summary>
    internal sealed class KeyedItem<TKey, TTypeName> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TKey key;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TTypeName typeName;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public KeyedItem(TKey key, TTypeName typeName) {
            this.key = key;
            this.typeName = typeName;
        }
        public TKey Key {
            get {
                return this.key;
            }
        }
        public TTypeName TypeName {
            get {
                return this.typeName;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Key = ");
            builder.Append(((object)(this.key)));
            builder.Append(", TypeName = ");
            builder.Append(((object)(this.typeName)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            global::WebFilter.KeyedItem<TKey, TTypeName> other = (value as global::WebFilter.KeyedItem<TKey, TTypeName>);
            return (((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TKey>.Default.Equals(this.key, other.key)) 
                        && global::System.Collections.Generic.EqualityComparer<TTypeName>.Default.Equals(this.typeName, other.typeName));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            int hash = -894181488;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TKey>.Default.GetHashCode(this.key));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TTypeName>.Default.GetHashCode(this.typeName));
            return hash;
        }
    }

    /// <summary>
    /// A Name and Note record. Both values are fixed at construction, so a changed Item means
    /// constructing a new instance.
    /// </summary>
    internal sealed class Item<TName, TNote> {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TName name;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TNote note;

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public Item(TName name, TNote note) {
            this.name = name;
            this.note = note;
        }
        public TName Name {
            get {
                return this.name;
            }
        }
        public TNote Note {
            get {
                return this.note;
            }
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override string ToString() {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("{ Name = ");
            builder.Append(((object)(this.name)));
            builder.Append(", Note = ");
            builder.Append(((object)(this.note)));
            builder.Append(" }");
            return builder.ToString();
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override bool Equals(object value) {
            global::WebFilter.Item<TName, TNote> other = (value as global::WebFilter.Item<TName, TNote>);
            return (((other != null) 
                        && global::System.Collections.Generic.EqualityComparer<TName>.Default.Equals(this.name, other.name)) 
                        && global::System.Collections.Generic.EqualityComparer<TNote>.Default.Equals(this.note, other.note));
        }

        [global::System.Diagnostics.DebuggerHiddenAttribute]
        public override int GetHashCode() {
            // Uses the same fold as the other records with its own seed. For a string Name, the
            // string hash can differ between process runs on .NET Core, so these hashes are only
            // meaningful within one run.
            int hash = -261785169;
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TName>.Default.GetHashCode(this.name));
            hash = ((-1521134295 * hash) 
                        + global::System.Collections.Generic.EqualityComparer<TNote>.Default.GetHashCode(this.note));
            return hash;
        }
    }

}
