/*
 * Wraps a native SQLite connection through P/Invoke, with a lock around each use of the handle and
 * rows returned as case-insensitive dictionaries. On top of it sits a routine that rewrites a text
 * timestamp column from the machine's local time to UTC, with special handling for clock times
 * that occur twice. The file also holds an in-memory CSV builder that follows the current
 * culture's separators, a reader that pulls registrant, abuse and range fields out of RDAP JSON,
 * and three small immutable holders with value equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace WebFilter
{
/// <summary>
/// Every public operation that touches the handle locks syncRoot, so one instance can be shared
/// between threads while statements still run one at a time.
/// </summary>
internal sealed class SqliteDatabase : IDisposable
{
    private const string LibraryName="sqlite3.dll";
    /// <summary>
    /// These are SQLite's SQLITE_OK, SQLITE_ROW and SQLITE_DONE codes. The busy timeout is kept in
    /// seconds and converted to milliseconds when the connection opens.
    /// </summary>
    private const int SqliteOk=0, SqliteRow=100, SqliteDone=101, BusyTimeoutSeconds=5;
    private readonly object syncRoot=new object();
    private nint handle;
    /// <summary>
    /// This is SQLITE_TRANSIENT, which makes SQLite copy bound text at bind time. The copy is
    /// needed because the marshalled UTF-16 buffer is released as soon as the bind call returns.
    /// </summary>
    private static readonly nint Transient=new IntPtr(-1);
    [DllImport(LibraryName,EntryPoint="sqlite3_open16",CallingConvention=CallingConvention.Cdecl)]
    private static extern int Open([MarshalAs(UnmanagedType.LPWStr)] string path,out nint db);
    [DllImport(LibraryName,EntryPoint="sqlite3_close_v2",CallingConvention=CallingConvention.Cdecl)]
    private static extern int Close(nint db);
    [DllImport(LibraryName,EntryPoint="sqlite3_busy_timeout",CallingConvention=CallingConvention.Cdecl)]
    private static extern int BusyTimeout(nint db,int milliseconds);
    [DllImport(LibraryName,EntryPoint="sqlite3_prepare16_v2",CallingConvention=CallingConvention.Cdecl)]
    private static extern int Prepare(nint db,[MarshalAs(UnmanagedType.LPWStr)] string sql,int length,out nint statement,nint tail);
    [DllImport(LibraryName,EntryPoint="sqlite3_bind_text16",CallingConvention=CallingConvention.Cdecl)]
    private static extern int BindText(nint statement,int index,[MarshalAs(UnmanagedType.LPWStr)] string value,int length,nint destructor);
    [DllImport(LibraryName,EntryPoint="sqlite3_bind_int64",CallingConvention=CallingConvention.Cdecl)]
    private static extern int BindInt64(nint statement,int index,long value);
    [DllImport(LibraryName,EntryPoint="sqlite3_bind_null",CallingConvention=CallingConvention.Cdecl)]
    private static extern int BindNull(nint statement,int index);
    [DllImport(LibraryName,EntryPoint="sqlite3_step",CallingConvention=CallingConvention.Cdecl)]
    private static extern int Step(nint statement);
    [DllImport(LibraryName,EntryPoint="sqlite3_finalize",CallingConvention=CallingConvention.Cdecl)]
    private static extern int FinalizeStatement(nint statement);
    [DllImport(LibraryName,EntryPoint="sqlite3_column_count",CallingConvention=CallingConvention.Cdecl)]
    private static extern int ColumnCount(nint statement);
    [DllImport(LibraryName,EntryPoint="sqlite3_column_name16",CallingConvention=CallingConvention.Cdecl)]
    private static extern nint ColumnNamePtr(nint statement,int column);
    [DllImport(LibraryName,EntryPoint="sqlite3_column_type",CallingConvention=CallingConvention.Cdecl)]
    private static extern int ColumnType(nint statement,int column);
    [DllImport(LibraryName,EntryPoint="sqlite3_column_text16",CallingConvention=CallingConvention.Cdecl)]
    private static extern nint ColumnTextPtr(nint statement,int column);
    [DllImport(LibraryName,EntryPoint="sqlite3_column_int64",CallingConvention=CallingConvention.Cdecl)]
    private static extern long ColumnInt64(nint statement,int column);
    [DllImport(LibraryName,EntryPoint="sqlite3_errmsg16",CallingConvention=CallingConvention.Cdecl)]
    private static extern nint ErrorMessagePtr(nint db);
    [DllImport(LibraryName,EntryPoint="sqlite3_last_insert_rowid",CallingConvention=CallingConvention.Cdecl)]
    private static extern long LastInsertRowId(nint db);
    /// <summary>
    /// Only checks that the file exists. A library that is present but cannot be loaded still fails
    /// at the first native call.
    /// </summary>
    public static void VerifyNativeLibrary(string folder)
    {
        if(!File.Exists(Path.Combine(folder,"sqlite3.dll")))
            throw new Exception("sqlite3.dll is missing - it must be in the same folder as QuametixRelayer.exe ("+folder+")");
    }
    public SqliteDatabase(string path)
    {
        if(Open(path,out handle)!=SqliteOk)
            throw new Exception("cannot open database "+path+": "+this.LastError());
        // A locked database is retried for up to 5000 ms before a step reports busy. Foreign key
        // enforcement is a per-connection setting in SQLite, so it has to be turned on at every
        // open.
        BusyTimeout(handle,BusyTimeoutSeconds*1000);
        this.Execute("PRAGMA journal_mode=WAL");
        this.Execute("PRAGMA foreign_keys=ON");
    }
    public void Dispose()
    {
        lock(syncRoot)
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if(handle!=IntPtr.Zero)Close(handle);
            handle=IntPtr.Zero;
        }
    }
    private string LastError()
    {
        try
        {
            return Marshal.PtrToStringUni(ErrorMessagePtr(handle));
        }
        catch
        {
            // The fallback keeps error reporting from throwing a second exception inside the
            // message for the first.
            return"?";
        }
    }
    /// <summary>
    /// Prepares the statement, binds args positionally (args[0] goes to parameter 1), steps until
    /// SQLite reports done, and finalizes the statement. All of this happens under the lock.
    /// </summary>
    public List<Dictionary<string,object>> Query(string sql, params object[] args)
    {
        lock(syncRoot)
        {
            nint statement;
            if(Prepare(handle,sql,-1,out statement,IntPtr.Zero)!=SqliteOk)
                throw new Exception("SQL error: "+this.LastError()+" in: "+sql);
            try
            {
                int index;
                for(index=0;index<args.Length;index++)
                {
                    object arg=args[index];
                    // Binding rules: null binds NULL. int, long and bool bind as 64-bit integers,
                    // with true as 1. DateTime binds as invariant "yyyy-MM-dd HH:mm:ss" text.
                    // double, float and decimal bind as invariant text, so 2.5 is always '2.5'.
                    // Any other type, short or byte included, binds its ToString text.
                    if(arg==null)BindNull(statement,index+1);
                    else if(arg is int || arg is long || arg is bool)
                        BindInt64(statement,index+1,arg is bool?(((bool)arg)?1:0):Convert.ToInt64(arg));
                    else if(arg is DateTime)
                        BindText(statement,index+1,((DateTime)arg).ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture),-1,Transient);
                    else if(arg is double || arg is float || arg is decimal)
                        BindText(statement,index+1,((IFormattable)arg).ToString(null,System.Globalization.CultureInfo.InvariantCulture),-1,Transient);
                    else
                        BindText(statement,index+1,arg.ToString(),-1,Transient);
                }
                List<Dictionary<string,object>> rows=new List<Dictionary<string,object>>();
                int result;
                while((result=Step(statement))==SqliteRow)
                {
                    // Column names are matched case-insensitively. If two columns share a name,
                    // the later one overwrites the earlier.
                    Dictionary<string,object> row=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
                    int columnCount=ColumnCount(statement);
                    for(index=0;index<columnCount;index++)
                    {
                        string columnName=Marshal.PtrToStringUni(ColumnNamePtr(statement,index));
                        int columnType=ColumnType(statement,index);
                        // SQLite type 5 (NULL) becomes null and type 1 (INTEGER) becomes long.
                        // Everything else, REAL and BLOB included, is read as text, so callers
                        // receive floating values as strings.
                        row[columnName]=columnType==5?(object)null
                              :columnType==1?(object)ColumnInt64(statement,index)
                              :(object)Marshal.PtrToStringUni(ColumnTextPtr(statement,index));
                    }
                    rows.Add(row);
                }
                // Any other final code, such as busy after the timeout or a constraint error,
                // throws and discards the rows read so far.
                if(result!=SqliteDone)throw new Exception("SQL error: "+this.LastError());
                return rows;
            }
            finally
            {
                // Finalizing in finally releases the statement even when binding or stepping
                // throws.
                FinalizeStatement(statement);
            }
        }
    }
    public void Execute(string sql, params object[] args)
    {
        // The rows are simply dropped, so statements that return rows work here too.
        this.Query(sql,args);
    }
    public long ExecuteInsert(string sql, params object[] args)
    {
        // The lock spans both the insert and the rowid read, so no other thread's insert can land
        // between them. Monitor locks are re-entrant, so the nested lock inside Query does not
        // deadlock.
        lock(syncRoot)
        {
            this.Query(sql,args);
            return LastInsertRowId(handle);
        }
    }
    public object QueryScalar(string sql, params object[] args)
    {
        List<Dictionary<string,object>> rows=this.Query(sql,args);
        // Returns null when there are no rows or no columns. Otherwise it returns the first value
        // of the first row, which is meant for single-column queries.
        return rows.Count>0 && rows[0].Count>0 ?new List<object>(rows[0].Values)[0] : null;
    }
    public T RunImmediateTransaction<T>(Func<T> work)
    {
        T result;
        lock(syncRoot)
        {
            // BEGIN IMMEDIATE takes SQLite's write lock at once, so a busy error surfaces here
            // rather than partway through work. syncRoot stays held until commit or rollback,
            // which makes other threads' calls on this instance wait.
            this.Execute("BEGIN IMMEDIATE");
            try
            {
                result=work();
                this.Execute("COMMIT");
                return result;
            }
            catch
            {
                try
                {
                    // Rollback errors are swallowed so that the bare throw rethrows the original
                    // exception from work or COMMIT.
                    this.Execute("ROLLBACK");
                }
                catch
                {
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Converts values of at least 19 characters in the named column from local time to UTC and
    /// returns how many such rows exist. Table and column are pasted into the SQL text.
    /// ambiguousCount and firstPassCount are added to, not reset.
    /// </summary>
    public int ShiftAmbiguousTimestamps(string table, string column, ref int ambiguousCount, ref int firstPassCount)
    {
        SqlTimeHelper helper=new SqlTimeHelper();
        helper.ColumnName=column;
        helper.Culture=System.Globalization.CultureInfo.InvariantCulture;
        // Normalizes a stored value to "yyyy-MM-dd HH:mm:ss" using characters 1–10, a space, and
        // characters 12–19 with dots turned into colons. This lets values with a 'T' separator or
        // dotted times compare and sort as plain text.
        helper.TimestampExpr="(substr("+helper.ColumnName+",1,10) || ' ' || replace(substr("+helper.ColumnName+",12,8),'.',':'))";
        string filter="length("+helper.ColumnName+") >= 19";
        List<Dictionary<string,object>> range=this.Query("SELECT MIN("+helper.TimestampExpr+") AS a, MAX("+helper.TimestampExpr+") AS b, COUNT(*) AS c FROM "+table+" WHERE "+filter);
        long count=0;
        object countValue;
        if(range.Count>0 && range[0].TryGetValue("c",out countValue) && countValue!=null) long.TryParse(countValue.ToString(),out count);
        // When no row qualifies, or when the minimum or maximum does not parse, nothing is changed
        // and 0 is returned.
        if(count==0) return 0;
        DateTime first;
        DateTime last;
        if(!DateTime.TryParseExact(Convert.ToString(range[0]["a"]),"yyyy-MM-dd HH:mm:ss",helper.Culture,System.Globalization.DateTimeStyles.None,out first) || !DateTime.TryParseExact(Convert.ToString(range[0]["b"]),"yyyy-MM-dd HH:mm:ss",helper.Culture,System.Globalization.DateTimeStyles.None,out last)) return 0;

        Func<DateTime,string> format=helper.FormatTimestamp;
        List<KeyValuePair<DateTime,int>> periods=new List<KeyValuePair<DateTime,int>>();
        TimeZoneInfo zone=TimeZoneInfo.Local;
        DateTime end=last.Date.AddDays(2);
        // Steps in 15-minute intervals from the day before the first date to two days past the
        // last date's midnight. Period boundaries are therefore resolved to that grid.
        for(DateTime time=first.Date.AddDays(-1);time<end;time=time.AddMinutes(15))
        {
            // int.MinValue marks a clock time that occurs twice; other steps get their offset in
            // minutes. A period starts only when this value changes. For example, with offsets of
            // +120 and then +60, the scan yields three periods: +120, ambiguous, and +60.
            int offset=zone.IsAmbiguousTime(time)?int.MinValue:(int)Math.Round(zone.GetUtcOffset(DateTime.SpecifyKind(time,DateTimeKind.Local)).TotalMinutes);
            if(periods.Count==0 || periods[periods.Count-1].Value!=offset) periods.Add(new KeyValuePair<DateTime,int>(time,offset));
        }

        List<KeyValuePair<long,string>> rowUpdates=new List<KeyValuePair<long,string>>();
        StringBuilder exclusions=new StringBuilder();
        List<object> exclusionArgs=new List<object>();
        int i;
        for(i=0;i<periods.Count;i++)
        {
            // Each ambiguous period adds a NOT range to the bulk UPDATE, so its rows are converted
            // only by the per-row writes below. A trailing ambiguous period ends at end.
            if(periods[i].Value!=int.MinValue) continue;
            string rangeStart=format(periods[i].Key);
            string rangeEnd=i+1<periods.Count?format(periods[i+1].Key):format(end);
            exclusions.Append(" AND NOT ("+helper.TimestampExpr+" >= ? AND "+helper.TimestampExpr+" < ?)");
            exclusionArgs.Add(rangeStart); exclusionArgs.Add(rangeEnd);
            DateTime earliest=DateTime.MaxValue;
            // Rows are read newest-first by rowid.
            foreach(Dictionary<string,object> row in this.Query("SELECT rowid AS rid, "+helper.ColumnName+" AS v, "+helper.TimestampExpr+" AS w FROM "+table+" WHERE "+filter+" AND "+helper.TimestampExpr+" >= ? AND "+helper.TimestampExpr+" < ? ORDER BY rowid DESC",rangeStart,rangeEnd))
            {
                DateTime local;
                if(!DateTime.TryParseExact(Convert.ToString(row["w"]),"yyyy-MM-dd HH:mm:ss",helper.Culture,System.Globalization.DateTimeStyles.None,out local)) continue;
                // earliest holds the smallest local time among rows inserted after this one. If
                // such a row is more than 60 seconds earlier, the clock went back after this row
                // was written, so this row is from the first pass and takes the larger offset.
                // Example: rowid 11 at 02:05 is read first; then rowid 10 at 02:40 sees 02:05 <
                // 02:39 and counts as first pass.
                bool firstPass=earliest<local.AddSeconds(-60);
                if(local<earliest)earliest=local;
                TimeSpan maxOffset=TimeSpan.MinValue, minOffset=TimeSpan.MaxValue;
                foreach(TimeSpan offset in zone.GetAmbiguousTimeOffsets(local))
                {
                    if(offset>maxOffset)maxOffset=offset;
                    if(offset<minOffset)minOffset=offset;
                }
                // Offsets of +120 and +60 minutes turn a first-pass 02:30 into 00:30 UTC and a
                // second-pass 02:30 into 01:30.
                DateTime utc=local-(firstPass?maxOffset:minOffset);
                string original=Convert.ToString(row["v"]);
                // The original 'T' separator is kept. Dotted times are written back with colons.
                rowUpdates.Add(new KeyValuePair<long,string>(Convert.ToInt64(row["rid"]),utc.ToString(original.Length>10 && original[10]=='T'?"yyyy-MM-dd'T'HH:mm:ss":"yyyy-MM-dd HH:mm:ss",helper.Culture)));
                ambiguousCount++;
                if(firstPass)firstPassCount++;
            }
        }

        Func<int,string> offsetSql=helper.OffsetSql;
        StringBuilder cases=new StringBuilder();
        List<object> caseArgs=new List<object>();
        int lastOffset=0;
        // Each non-ambiguous period except the last becomes WHEN ts < nextStart THEN its shift.
        // Because periods are ascending, the first matching WHEN is the right one, and values
        // before the scan start fall into the first WHEN. The last offset seen becomes ELSE.
        for(i=0;i<periods.Count;i++)
        {
            if(periods[i].Value==int.MinValue)continue;
            lastOffset=periods[i].Value;
            if(i+1<periods.Count)
            {
                cases.Append(" WHEN "+helper.TimestampExpr+" < ? THEN "+offsetSql(periods[i].Value));
                caseArgs.Add(format(periods[i+1].Key));
            }
        }
        // When there is a single period and no transition, the shift expression has no CASE at
        // all.
        string shiftExpr=cases.Length>0?"CASE"+cases+" ELSE "+offsetSql(lastOffset)+" END":offsetSql(lastOffset);

        // Arguments follow placeholder order: the CASE values come first in the SQL text, then the
        // WHERE exclusions.
        caseArgs.AddRange(exclusionArgs);
        // COALESCE keeps the old value when strftime returns NULL for text it cannot parse. This
        // update must run before the per-row writes: it recognizes ambiguous rows by their
        // still-local values, and once those rows hold UTC they could fall outside the excluded
        // ranges and be shifted a second time.
        this.Execute("UPDATE "+table+" SET "+helper.ColumnName+" = COALESCE("+shiftExpr+", "+helper.ColumnName+") WHERE "+filter+exclusions,caseArgs.ToArray());
        foreach(KeyValuePair<long,string> update in rowUpdates)
        this.Execute("UPDATE "+table+" SET "+helper.ColumnName+"=? WHERE rowid=?",update.Value,update.Key);
        // This is the number of rows passing the length filter, not the number of rows whose value
        // changed.
        return (int)count;
    }
    /// <summary>
    /// Holds the column name, its normalized expression and the invariant culture, so that the
    /// range strings and SQL fragments stay consistent with each other.
    /// </summary>
    private sealed class SqlTimeHelper
    {
        public System.Globalization.CultureInfo Culture;
        public string TimestampExpr;
        public string ColumnName;

        public string FormatTimestamp(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss",Culture);
        public string OffsetSql(int offsetMinutes)
        {
            // The offset is negated to go from local time to UTC. For example, +60 gives '-60
            // minutes' and 0 gives '+0 minutes'. The output format keeps a 'T' when the 11th
            // character is one.
            string modifier="'"+ (-offsetMinutes).ToString("+0;-0",Culture)+" minutes'";
            return "CASE WHEN substr("+this.ColumnName+",11,1)='T' THEN strftime('%Y-%m-%dT%H:%M:%S', "+TimestampExpr+", "+modifier+") ELSE strftime('%Y-%m-%d %H:%M:%S', "+TimestampExpr+", "+modifier+") END";
        }
    }
}
/// <summary>
/// Builds CSV text in memory using the current culture, with CRLF after each row.
/// </summary>
internal sealed class CsvWriter
{
    private readonly StringBuilder rows=new StringBuilder();
    private readonly System.Globalization.CultureInfo culture=System.Globalization.CultureInfo.CurrentCulture;
    public readonly string ListSeparator;
    public CsvWriter()
    {
        string separator=this.culture.TextInfo.ListSeparator;
        // The culture's list separator is used when it is one character and differs from the
        // decimal separator. Otherwise ';' is used after a decimal comma and ',' in all other
        // cases. For example, a culture with ',' for both gets ';'.
        this.ListSeparator=!string.IsNullOrEmpty(separator)&&separator.Length<=1&&!(separator==this.culture.NumberFormat.NumberDecimalSeparator)?separator:this.culture.NumberFormat.NumberDecimalSeparator==","?";":",";
    }
    public CsvWriter AddRow(params object[] cells)
    {
        // Cells are formatted one by one. Returning this allows AddRow calls to be chained.
        rows.Append(string.Join(ListSeparator,cells.Select(this.FormatCell).ToArray())).Append("\r\n");
        return this;
    }
    private string FormatCell(object value)
    {
        if(value==null || value is DBNull) return "";
        if(value is DateTime)
        {
            DateTime date=(DateTime)value;
            // DateTime.MinValue becomes an empty cell, and a midnight time prints as a date only.
            // Both formats are invariant, so dates look the same in every culture.
            return date==DateTime.MinValue?"":date.ToString(date.TimeOfDay==TimeSpan.Zero?"yyyy-MM-dd":"yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
        }
        if(value is bool)return ((bool)value)?"1":"0";
        if(value is int || value is long || value is short)return Convert.ToInt64(value).ToString(culture);
        // The value is rounded through decimal to at most two places with the culture's separator:
        // 3.14159 becomes "3.14" or "3,14", and 2.0 becomes "2". A NaN, an infinity, or a double
        // outside decimal's range makes Convert.ToDecimal throw OverflowException.
        if(value is double||value is decimal||value is float)return Convert.ToDecimal(value).ToString("0.##",culture);
        // All other values are always quoted. CR and LF become spaces so each record stays on one
        // line, and embedded quotes are doubled, so a"b becomes "a""b".
        string text=value.ToString().Replace("\r"," ").Replace("\n"," ");
        return"\""+text.Replace("\"","\"\"")+"\"";
    }
    public override string ToString()
    {
        return rows.ToString();
    }
    public void Save(string path)
    {
        // Overwrites the file and writes UTF-8 with a byte order mark.
        File.WriteAllText(path,rows.ToString(),new UTF8Encoding(true));
    }
    public static object ParseDecimalOrText(object value)
    {
        if(value==null)return null;
        decimal number;
        // NumberStyles.Any accepts grouping and signs, so "1,234.50" becomes 1234.50m and "abc"
        // stays as the string "abc".
        return decimal.TryParse(value.ToString(),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out number)?(object)number:value.ToString();
    }
}
/// <summary>
/// Reads an RDAP JSON response into flat strings. The top-level fields come from the root object,
/// and the registrant name and abuse email come from nested entities.
/// </summary>
internal static class RdapParser
{
    public sealed class RdapResult
    {
        public string RegistrantName="", Name="", Description="", StartAddress="", EndAddress="", Country="", AbuseEmail="", Port43="";
    }
    public static RdapResult ParseRdap(string json)
    {
        Dictionary<string,object> root;
        try
        {
            JavaScriptSerializer serializer=new JavaScriptSerializer();
            serializer.MaxJsonLength=1048576;
            // Input longer than 524288 characters is cut before parsing, which usually leaves
            // invalid JSON and so a null result. MaxJsonLength sits above that limit, so the cut
            // text is never refused for its length. A parse failure or a root that is not an
            // object also returns null.
            root=serializer.DeserializeObject((json??"").Length<=524288?json??"":json.Substring(0,524288)) as Dictionary<string,object>;
        }
        catch
        {
            root=null;
        }
        if(root==null)return null;
        Func<Dictionary<string,object>,string,string> read=ReadString;
        EntityVisitor entityVisitor=new EntityVisitor();
        entityVisitor.result=new RdapResult();
        // visitor must point at Visit before the first call, because Visit recurses through this
        // delegate.
        entityVisitor.visitor=entityVisitor.Visit;
        if(root.TryGetValue("entities",out object entities)) entityVisitor.visitor(entities,0);
        // The description is the first line of the first remark that has a non-empty description
        // array, trimmed.
        if(root.TryGetValue("remarks",out object remarks) && remarks is object[])
            foreach(Dictionary<string,object> remark in ((object[])remarks).OfType<Dictionary<string,object>>())
                if(entityVisitor.result.Description.Length==0&&remark.TryGetValue("description",out object description)&&description is object[]&&((object[])description).Length>0)
                    entityVisitor.result.Description=Convert.ToString(((object[])description)[0]).Trim();
        // Missing fields, and fields whose value is an array or an object, read as "".
        entityVisitor.result.Name=read(root,"name");
        entityVisitor.result.StartAddress=read(root,"startAddress");
        entityVisitor.result.EndAddress=read(root,"endAddress");
        entityVisitor.result.Country=read(root,"country");
        entityVisitor.result.Port43=read(root,"port43");
        return entityVisitor.result;
    }
    public static string Truncate(string text)
    {
        text=text??"";
        // Results are at most 203 characters, counting the appended "...".
        return text.Length>200?text.Substring(0,200)+"...":text;
    }
    private static string ReadString(Dictionary<string,object> values,string key)
    {
        object value;
        return values!=null&&values.TryGetValue(key,out value)&&value!=null&&!(value is object[])&&!(value is Dictionary<string,object>)?value.ToString().Trim():"";
    }
    private sealed class EntityVisitor
    {
        public RdapResult result;
        public Action<object,int> visitor;
        /// <summary>
        /// Walks the entity arrays depth-first, each parent before its children and before later
        /// siblings. Depth 0 is the top level, and anything deeper than depth 4 is ignored. The
        /// first entity to match a field wins.
        /// </summary>
        public void Visit(object node,int depth)
        {
            object[] list=node as object[];
            if(list==null || depth>4) return;
            foreach(Dictionary<string,object> entity in list.OfType<Dictionary<string,object>>())
            {
                object rolesValue;
                List<string> roles=entity.TryGetValue("roles",out rolesValue) && rolesValue is object[]
                    ? ((object[])rolesValue).Select(RoleToString).ToList()
                    : new List<string>();
                string fullName="", email="";
                object vcardValue, children;
                // vcardArray has the form ["vcard", [properties]]. Each property is [name,
                // parameters, type, value], so entry 1 holds the property list.
                object[] vcard = entity.TryGetValue("vcardArray",out vcardValue) && vcardValue is object[] && ((object[])vcardValue).Length>1
                    ? ((object[])vcardValue)[1] as object[] : null;
                if(vcard!=null)
                    foreach(object[] property in vcard.OfType<object[]>().Where(HasValue))
                    {
                        string propertyName=Convert.ToString(property[0]);
                        // The value is taken from index 3. Only the first fn and the first email
                        // of each entity count.
                        if(propertyName=="fn" && fullName.Length==0) fullName=Convert.ToString(property[3]).Trim();
                        if(propertyName=="email" && email.Length==0) email=Convert.ToString(property[3]).Trim();
                    }
                // Role names must match exactly and case-sensitively.
                if(result.RegistrantName.Length==0 && fullName.Length>0 && (roles.Contains("registrant")||roles.Contains("administrative"))) result.RegistrantName=fullName;
                if(result.AbuseEmail.Length==0 && email.Length>0 && roles.Contains("abuse")) result.AbuseEmail=email;
                if(entity.TryGetValue("entities",out children)) visitor(children,depth+1);
            }
        }
        private static string RoleToString(object role) => Convert.ToString(role);
        private static bool HasValue(object[] property) => property.Length>=4;
    }
}
/// <summary>
/// Immutable holder of three values. Equals compares each field with the default comparer and
/// requires the same closed generic type, and the hash combines the same fields, so equal instances
/// hash equally and work as dictionary or grouping keys.
/// </summary>
internal sealed class KeyedTriple<TKey,TInc,TNarrow>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TKey key;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TInc inc;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TNarrow narrow;
    [DebuggerHidden]
    public KeyedTriple(TKey key,TInc inc,TNarrow narrow)
    {
        this.key=key;
        this.inc=inc;
        this.narrow=narrow;
    }
    public TKey Key => this.key;
    public TInc Inc => inc;
    public TNarrow Narrow => narrow;
    [DebuggerHidden]
    public override string ToString()
    {
        StringBuilder builder=new StringBuilder();
        // Produces "{ Key = a, Inc = b, Narrow = c }". A null field appends nothing.
        builder.Append("{ Key = ");
        builder.Append(this.key);
        builder.Append(", Inc = ");
        builder.Append(inc);
        builder.Append(", Narrow = ");
        builder.Append(narrow);
        builder.Append(" }");
        return builder.ToString();
    }
    [DebuggerHidden]
    public override bool Equals(object value)
    {
        // A null argument or a different type fails the as-cast, so Equals returns false.
        KeyedTriple<TKey,TInc,TNarrow> other=value as KeyedTriple<TKey,TInc,TNarrow>;
        return other!=null&&EqualityComparer<TKey>.Default.Equals(this.key,other.key)&&EqualityComparer<TInc>.Default.Equals(inc,other.inc)&&EqualityComparer<TNarrow>.Default.Equals(narrow,other.narrow);
    }
    [DebuggerHidden]
    public override int GetHashCode()
    {
        int hash=195384668;
        // Each step multiplies the running hash and adds one field's hash, so the order of the
        // fields changes the result.
        hash=-1521134295*hash+EqualityComparer<TKey>.Default.GetHashCode(this.key);
        hash=-1521134295*hash+EqualityComparer<TInc>.Default.GetHashCode(inc);
        hash=-1521134295*hash+EqualityComparer<TNarrow>.Default.GetHashCode(narrow);
        return hash;
    }
}
/// <summary>
/// The same immutable value-equality pattern with three fields. ToString prints them as Svc, N and
/// Addrs.
/// </summary>
internal sealed class ServiceAddresses<TService,TName,TAddrs>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TService service;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TName name;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAddrs addrs;
    [DebuggerHidden]
    public ServiceAddresses(TService service,TName name,TAddrs addrs)
    {
        this.service=service;
        this.name=name;
        this.addrs=addrs;
    }
    public TService Service => this.service;
    public TName Name => name;
    public TAddrs Addrs => addrs;
    [DebuggerHidden]
    public override string ToString()
    {
        StringBuilder builder=new StringBuilder();
        builder.Append("{ Svc = ");
        builder.Append(this.service);
        builder.Append(", N = ");
        builder.Append(name);
        builder.Append(", Addrs = ");
        builder.Append(addrs);
        builder.Append(" }");
        return builder.ToString();
    }
    [DebuggerHidden]
    public override bool Equals(object value)
    {
        ServiceAddresses<TService,TName,TAddrs> other=value as ServiceAddresses<TService,TName,TAddrs>;
        return other!=null&&EqualityComparer<TService>.Default.Equals(this.service,other.service)&&EqualityComparer<TName>.Default.Equals(name,other.name)&&EqualityComparer<TAddrs>.Default.Equals(addrs,other.addrs);
    }
    [DebuggerHidden]
    public override int GetHashCode()
    {
        int hash=-78995032;
        hash=-1521134295*hash+EqualityComparer<TService>.Default.GetHashCode(this.service);
        hash=-1521134295*hash+EqualityComparer<TName>.Default.GetHashCode(name);
        hash=-1521134295*hash+EqualityComparer<TAddrs>.Default.GetHashCode(addrs);
        return hash;
    }
}
/// <summary>
/// The same pattern with two fields. ToString labels the key as P and the name as N.
/// </summary>
internal sealed class KeyNamePair<TKey,TName>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TKey key;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TName name;
    [DebuggerHidden]
    public KeyNamePair(TKey key,TName name)
    {
        this.key=key;
        this.name=name;
    }
    public TKey Key => this.key;
    public TName Name => name;
    [DebuggerHidden]
    public override string ToString()
    {
        StringBuilder builder=new StringBuilder();
        builder.Append("{ P = ");
        builder.Append(this.key);
        builder.Append(", N = ");
        builder.Append(name);
        builder.Append(" }");
        return builder.ToString();
    }
    [DebuggerHidden]
    public override bool Equals(object value)
    {
        KeyNamePair<TKey,TName> other=value as KeyNamePair<TKey,TName>;
        return other!=null&&EqualityComparer<TKey>.Default.Equals(this.key,other.key)&&EqualityComparer<TName>.Default.Equals(name,other.name);
    }
    [DebuggerHidden]
    public override int GetHashCode()
    {
        int hash=820558812;
        hash=-1521134295*hash+EqualityComparer<TKey>.Default.GetHashCode(this.key);
        hash=-1521134295*hash+EqualityComparer<TName>.Default.GetHashCode(name);
        return hash;
    }
}
}
