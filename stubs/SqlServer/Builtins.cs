// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// T-SQL built-in functions, run inside SQLite through one registered function t(name, args...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    [SqliteFunction(Name = "t", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class TFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try { return Values.ToStorage(Builtins.Call(Session.Current, (string)args[0], args.Skip(1).Select(a => a is DBNull ? null : a).ToArray())); }
            catch (Exception e)
            {
                Builtins.SetPending(e as TsqlException ?? new TsqlException(8624, 16, 1, "The stand-in failed in a function: " + e.Message));
                return e;
            }
        }
    }

    static class Builtins
    {
        [ThreadStatic] static TsqlException pending;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Random random = new Random();

        public static void Register() => SqliteFunction.RegisterFunction(typeof(TFunction));
        public static void SetPending(TsqlException e) => pending = e;
        public static TsqlException TakePendingError() { var e = pending; pending = null; return e; }

        static string S(object v) => v == null ? null : Values.ToText(v, 0);
        static long L(object v) => v == null ? 0 : (long)Values.ToDecimal(v);
        static double D(object v) => Values.ToDouble(v);

        /// <summary>The T-SQL type of a system function's result, or null when the name is not one.</summary>
        public static SqlType SystemFunctionType(string name, List<SqlType> args)
        {
            switch (name)
            {
                case "OBJECT_ID": case "SCHEMA_ID": case "USER_ID": case "DB_ID": case "TYPE_ID": case "DATABASEPROPERTY": case "HAS_DBACCESS":
                case "IS_SRVROLEMEMBER": case "IS_MEMBER": case "OBJECTPROPERTY": case "COLUMNPROPERTY": case "HAS_PERMS_BY_NAME": case "FILEPAGES":
                case "INDEXPROPERTY": case "FILEPROPERTY":
                    return SqlType.Int;
                case "OBJECT_NAME": case "OBJECT_SCHEMA_NAME": case "SCHEMA_NAME": case "DB_NAME": case "SUSER_SNAME": case "SUSER_NAME":
                case "USER_NAME": case "HOST_NAME": case "APP_NAME": case "ORIGINAL_LOGIN": case "TYPE_NAME": case "HOST_ID":
                    return SqlType.SysName;
                case "SERVERPROPERTY": case "DATABASEPROPERTYEX": case "OBJECTPROPERTYEX": case "SESSION_CONTEXT": case "SQL_VARIANT_PROPERTY": case "CONNECTIONPROPERTY":
                    return SqlType.Variant;
                case "COL_LENGTH": return SqlType.SmallInt;
                case "SUSER_SID": return new SqlType(TypeKind.VarBinary, 85);
                case "DBFILE": return SqlType.NVarChar(260);
                case "CHECKSUM": case "BINARY_CHECKSUM": return SqlType.Int;
                case "HASHBYTES": return new SqlType(TypeKind.VarBinary, 8000);
                case "ISJSON": return SqlType.Int;
                case "JSON_VALUE": return SqlType.NVarChar(4000);
                default: return null;
            }
        }

        public static object Call(Session s, string name, object[] a)
        {
            object A(int i) => i < a.Length ? a[i] : null;
            switch (name)
            {
                case "cast":
                {
                    var src = ColumnInfo.TypeFromText(S(a[1]));
                    var dst = ColumnInfo.TypeFromText(S(a[2]));
                    try
                    {
                        var v = Values.FromStorage(a[0], src);
                        if (v is string str && dst.IsNumeric && !dst.IsInteger && dst.Kind != TypeKind.Bit && str.Trim().Length == 0) return 0;
                        if (v is DateTime dt && dst.IsString) return Values.Convert(Values.FormatDate(dt, (int)L(a[3])), dst);
                        return Values.Convert(v, dst, (int)L(a[3]));
                    }
                    catch (TsqlException) when (L(a[4]) == 1) { return null; }
                }
                case "like":
                {
                    if (a[0] == null || a[1] == null) return null;
                    return LikeRegex(S(a[1]), S(A(2))).IsMatch(S(a[0])) ? 1L : 0L;
                }
                case "idiv":
                    if (a[0] == null || a[1] == null) return null;
                    if (L(a[1]) == 0) throw new TsqlException(8134, 16, 1, "Divide by zero error encountered.");
                    return L(a[0]) / L(a[1]);
                case "div":
                    if (a[0] == null || a[1] == null) return null;
                    if (D(a[1]) == 0) throw new TsqlException(8134, 16, 1, "Divide by zero error encountered.");
                    return D(a[0]) / D(a[1]);
                // strings
                case "len": return a[0] == null ? null : (object)(long)S(a[0]).TrimEnd(' ').Length;
                case "datalength":
                {
                    if (a[0] == null) return null;
                    var t = ColumnInfo.TypeFromText(S(a[1]));
                    if (a[0] is byte[] b) return (long)b.Length;
                    if (t.IsString) return (long)(t.IsUnicode ? S(a[0]).Length * 2 : Collation.Ansi.GetByteCount(S(a[0])));
                    if (t.Kind == TypeKind.Int) return 4L;
                    if (t.Kind == TypeKind.BigInt || t.Kind == TypeKind.Float || t.Kind == TypeKind.DateTime) return 8L;
                    // Types other than those listed, such as tinyint, smallint, bit, decimal or
                    // date, get twice the length of their text here. A tinyint 5 therefore gives
                    // 2, where SQL Server gives the type's storage size, 1.
                    return (long)S(a[0]).Length * 2;
                }
                // A negative length is clamped to zero here, so LEFT('abc', -1) gives an empty
                // string, whereas SQL Server raises an invalid length parameter error.
                case "left": return a[0] == null || a[1] == null ? null : S(a[0]).Substring(0, (int)Math.Min(Math.Max(0, L(a[1])), S(a[0]).Length));
                case "right":
                {
                    if (a[0] == null || a[1] == null) return null;
                    // The same clamp holds for RIGHT: a negative length yields an empty string
                    // here instead of the error SQL Server raises.
                    string str = S(a[0]); int n = (int)Math.Min(Math.Max(0, L(a[1])), str.Length);
                    return str.Substring(str.Length - n);
                }
                case "charindex":
                {
                    if (a[0] == null || a[1] == null) return null;
                    string find = S(a[0]), str = S(a[1]);
                    int start = a.Length > 2 && a[2] != null ? (int)Math.Max(1, L(a[2])) : 1;
                    if (start > str.Length) return 0L;
                    if (find.Length == 0) return 0L;
                    return (long)(str.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
                }
                case "patindex":
                {
                    if (a[0] == null || a[1] == null) return null;
                    string p = S(a[0]);
                    // Leading and trailing % are stripped and the search is unanchored, so
                    // PATINDEX('abc%', 'xabc') gives 2 here. SQL Server gives 0, because a pattern
                    // without a leading % must match from the first character.
                    var m = LikeRegex(p.Trim('%'), null, anchored: false).Match(S(a[1]));
                    return m.Success ? (long)(m.Index + 1) : 0L;
                }
                case "replace":
                    if (a[0] == null || a[1] == null || a[2] == null) return null;
                    if (S(a[1]).Length == 0) return S(a[0]);
                    return Regex.Replace(S(a[0]), Regex.Escape(S(a[1])), S(a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase);
                case "replicate":
                    if (a[0] == null || a[1] == null || L(a[1]) < 0) return null;
                    return string.Concat(Enumerable.Repeat(S(a[0]), (int)L(a[1])));
                case "space": return a[0] == null || L(a[0]) < 0 ? null : new string(' ', (int)L(a[0]));
                case "reverse": return a[0] == null ? null : new string(S(a[0]).Reverse().ToArray());
                case "stuff":
                {
                    if (a[0] == null || a[1] == null || a[2] == null) return null;
                    string str = S(a[0]); int st = (int)L(a[1]), n = (int)L(a[2]);
                    if (st < 1 || st > str.Length || n < 0) return null;
                    return str.Substring(0, st - 1) + (S(a[3]) ?? "") + (st - 1 + n < str.Length ? str.Substring(st - 1 + n) : "");
                }
                case "quotename":
                {
                    if (a[0] == null) return null;
                    string q = a.Length > 1 && a[1] != null ? S(a[1]) : "[";
                    string str = S(a[0]);
                    // No length check is made, so input of any length is quoted here, while SQL
                    // Server's QUOTENAME returns NULL for input longer than 128 characters.
                    if (q == "[" || q == "]") return "[" + str.Replace("]", "]]") + "]";
                    if (q == "'") return "'" + str.Replace("'", "''") + "'";
                    if (q == "\"") return "\"" + str.Replace("\"", "\"\"") + "\"";
                    // Parentheses, angle brackets, braces and the backtick also reach this NULL,
                    // whereas SQL Server accepts them as delimiters.
                    return null;
                }
                case "str":
                {
                    if (a[0] == null) return null;
                    int len = a.Length > 1 && a[1] != null ? (int)L(a[1]) : 10, dec = a.Length > 2 && a[2] != null ? (int)L(a[2]) : 0;
                    string r = Math.Round(D(a[0]), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
                    return r.Length > len ? new string('*', len) : r.PadLeft(len);
                }
                // Any code is cast straight to a UTF-16 character, so CHAR(300) gives a character
                // here, where SQL Server's CHAR returns NULL outside 0 to 255.
                case "char": case "nchar": return a[0] == null ? null : ((char)L(a[0])).ToString();
                case "ascii": case "unicode": return a[0] == null || S(a[0]).Length == 0 ? null : (object)(long)S(a[0])[0];
                case "concat": return string.Concat(a.Select(x => S(x) ?? ""));
                case "concat_ws": return string.Join(S(a[0]) ?? "", a.Skip(1).Where(x => x != null).Select(S));
                case "format":
                {
                    if (a[0] == null || a[2] == null) return null;
                    var v = Values.FromStorage(a[0], ColumnInfo.TypeFromText(S(a[1])));
                    var culture = a.Length > 3 && a[3] != null ? new CultureInfo(S(a[3])) : CultureInfo.GetCultureInfo("en-US");
                    // An invalid format string makes .NET throw, which ends as error 8624 through
                    // Invoke; SQL Server's FORMAT returns NULL for an invalid format instead.
                    return v is IFormattable f ? f.ToString(S(a[2]), culture) : S(v);
                }
                // numbers
                case "ceiling": return a[0] == null ? null : (object)Math.Ceiling(Values.ToDecimal(a[0]));
                case "floor": return a[0] == null ? null : (object)Math.Floor(Values.ToDecimal(a[0]));
                case "round":
                {
                    if (a[0] == null) return null;
                    int digits = (int)L(A(1));
                    bool truncate = a.Length > 2 && L(a[2]) != 0;
                    if (a[0] is double dv)
                    {
                        double f = Math.Pow(10, digits);
                        return truncate ? Math.Truncate(dv * f) / f : Math.Round(dv * f, MidpointRounding.AwayFromZero) / f;
                    }
                    decimal m = Values.ToDecimal(a[0]);
                    decimal pow = (decimal)Math.Pow(10, Math.Abs(digits));
                    if (digits >= 0) return truncate ? Math.Truncate(m * pow) / pow : Math.Round(m, Math.Min(digits, 28), MidpointRounding.AwayFromZero);
                    return truncate ? Math.Truncate(m / pow) * pow : Math.Round(m / pow, MidpointRounding.AwayFromZero) * pow;
                }
                case "power": return a[0] == null || a[1] == null ? null : (object)Math.Pow(D(a[0]), D(a[1]));
                case "sqrt": return a[0] == null ? null : (object)Math.Sqrt(D(a[0]));
                case "square": return a[0] == null ? null : (object)(D(a[0]) * D(a[0]));
                case "log": return a[0] == null ? null : (object)(a.Length > 1 && a[1] != null ? Math.Log(D(a[0]), D(a[1])) : Math.Log(D(a[0])));
                case "log10": return a[0] == null ? null : (object)Math.Log10(D(a[0]));
                case "exp": return a[0] == null ? null : (object)Math.Exp(D(a[0]));
                case "pi": return Math.PI;
                // Any seed argument is ignored, so RAND(5) gives a fresh random value on each call
                // here, while SQL Server's RAND(seed) gives a repeatable value.
                case "rand": lock (random) return random.NextDouble();
                case "sin": return Math.Sin(D(a[0]));
                case "cos": return Math.Cos(D(a[0]));
                case "tan": return Math.Tan(D(a[0]));
                case "atan": return Math.Atan(D(a[0]));
                case "isnumeric":
                    return a[0] is long || a[0] is double || (a[0] is string ns && decimal.TryParse(ns.Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, Inv, out _)) ? 1L : 0L;
                case "isdate":
                    try { if (a[0] is string ds) { Values.ToDateTime(ds); return 1L; } return 0L; } catch (TsqlException) { return 0L; }
                // dates
                case "dateadd":
                {
                    if (a[1] == null || a[2] == null) return null;
                    var type = ColumnInfo.TypeFromText(S(a[3]));
                    var d = Values.ToDateTime(Values.FromStorage(a[2], type.IsDateTime ? type : SqlType.DateTime));
                    return Values.Convert(DateAdd(S(a[0]), L(a[1]), d), type.IsDateTime ? type : SqlType.DateTime);
                }
                case "datediff":
                    if (a[1] == null || a[2] == null) return null;
                    // The difference comes back as a 64-bit count with no overflow check. SQL
                    // Server's DATEDIFF returns int and raises an overflow error, for example for
                    // seconds across about 70 years.
                    return DateDiff(S(a[0]), Values.ToDateTime(a[1]), Values.ToDateTime(a[2]));
                case "datepart": return a[1] == null ? null : (object)DatePart(S(a[0]), Values.ToDateTime(a[1]));
                case "datename":
                {
                    if (a[1] == null) return null;
                    var d = Values.ToDateTime(a[1]);
                    switch (Part(S(a[0])))
                    {
                        case "month": return d.ToString("MMMM", Inv);
                        case "weekday": return d.ToString("dddd", Inv);
                        default: return DatePart(S(a[0]), d).ToString(Inv);
                    }
                }
                case "eomonth":
                {
                    if (a[0] == null) return null;
                    var d = Values.ToDateTime(a[0]).AddMonths((int)L(A(1)));
                    return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
                }
                case "datefromparts": return a.Any(x => x == null) ? null : (object)new DateTime((int)L(a[0]), (int)L(a[1]), (int)L(a[2]));
                case "datetimefromparts": return a.Any(x => x == null) ? null : (object)new DateTime((int)L(a[0]), (int)L(a[1]), (int)L(a[2]), (int)L(a[3]), (int)L(a[4]), (int)L(a[5]), (int)L(a[6]));
                case "newid": return Guid.NewGuid();
                case "ident_current":
                {
                    var n = new Parser(S(a[0])).ParseObjectNameOnly();
                    var db = n.Database != null ? s.Server.GetDatabase(n.Database) : s.Db;
                    var t = db?.Resolve(n, o => o.Type == "U")?.Table;
                    if (t?.IdentityColumn == null) return null;
                    var seq = s.Scalar($"SELECT seq FROM {Sql.Q(t.DbAlias)}.sqlite_sequence WHERE name = @n", new Dictionary<string, object> { ["@n"] = t.SqliteName });
                    return seq == null ? (object)(decimal)t.IdentityColumn.Seed : (decimal)(long)seq;
                }
                case "udf":
                {
                    int n = (int)L(a[0]);
                    int dbId = (int)L(a[1]), objId = (int)L(a[2]);
                    var args = new List<object>();
                    for (int i = 0; i < n; i++) args.Add(Values.FromStorage(a[3 + n + i], ColumnInfo.TypeFromText(S(a[3 + i]))));
                    return s.RunScalarFunction(dbId, objId, args);
                }
                case "split":
                {
                    if (a[0] == null) return "[]";
                    string sep = S(a[1]);
                    if (sep.Length != 1) throw new TsqlException(214, 16, 1, "Procedure expects parameter 'separator' of type 'nchar(1)/nvarchar(1)'.");
                    return Json(S(a[0]).Split(sep[0]));
                }
                case "xmlnodes": return Json(XmlFunctions.Nodes(S(a[0]), S(a[1])));
                case "xmlvalue": return XmlFunctions.Value(S(a[0]), S(a[1]), ColumnInfo.TypeFromText(S(a[2])));
                case "xmlexist": return a[0] == null ? null : (object)(XmlFunctions.Exist(S(a[0]), S(a[1])) ? 1L : 0L);
                case "xmlquery": return a[0] == null ? null : XmlFunctions.Query(S(a[0]), S(a[1]));
                default: return SystemFunctions.Call(s, name, a);
            }
        }

        static string Json(IEnumerable<string> items)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (var i in items)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"');
                foreach (char c in i)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
            }
            return sb.Append(']').ToString();
        }

        // ---------------- LIKE ----------------
        static readonly Dictionary<string, Regex> likeCache = new Dictionary<string, Regex>();

        public static Regex LikeRegex(string pattern, string escape, bool anchored = true)
        {
            string key = pattern + "\u0001" + escape + anchored;
            lock (likeCache) if (likeCache.TryGetValue(key, out var cached)) return cached;
            var sb = new StringBuilder(anchored ? "^" : "");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (escape != null && escape.Length > 0 && c == escape[0] && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    int end = pattern.IndexOf(']', i + 1);
                    if (end < 0) { sb.Append("\\["); continue; }
                    string set = pattern.Substring(i + 1, end - i - 1);
                    sb.Append('[').Append(set.StartsWith("^") ? "^" + set.Substring(1).Replace("\\", "\\\\") : set.Replace("\\", "\\\\")).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            if (anchored) sb.Append("$");
            var r = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            lock (likeCache) { if (likeCache.Count > 1000) likeCache.Clear(); likeCache[key] = r; }
            return r;
        }

        // ---------------- dates ----------------
        static string Part(string p)
        {
            switch (p.ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return "year";
                case "qq": case "q": case "quarter": return "quarter";
                case "mm": case "m": case "month": return "month";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "dd": case "d": case "day": return "day";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "w": case "weekday": return "weekday";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
                case "mcs": case "microsecond": return "microsecond";
                case "ns": case "nanosecond": return "nanosecond";
                // Only the names above are known, so iso_week (isowk, isoww) and tzoffset raise
                // error 155 here, although SQL Server's DATEPART accepts them.
                default: throw new TsqlException(155, 15, 1, $"'{p}' is not a recognized datepart option.");
            }
        }

        static DateTime DateAdd(string part, long n, DateTime d)
        {
            try
            {
                switch (Part(part))
                {
                    case "year": return d.AddYears((int)n);
                    case "quarter": return d.AddMonths((int)n * 3);
                    case "month": return d.AddMonths((int)n);
                    case "dayofyear": case "day": case "weekday": return d.AddDays(n);
                    case "week": return d.AddDays(7 * n);
                    case "hour": return d.AddHours(n);
                    case "minute": return d.AddMinutes(n);
                    case "second": return d.AddSeconds(n);
                    case "millisecond": return d.AddMilliseconds(n);
                    case "microsecond": return d.AddTicks(n * 10);
                    default: return d.AddTicks(n / 100);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new TsqlException(517, 16, 1, "Adding a value to a 'datetime' column caused an overflow.");
            }
        }

        static long DateDiff(string part, DateTime a, DateTime b)
        {
            switch (Part(part))
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3;
                case "month": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                case "dayofyear": case "day": case "weekday": return (long)(b.Date - a.Date).TotalDays;
                case "week": return ((long)(b.Date - a.Date).TotalDays + (int)a.DayOfWeek - (int)b.DayOfWeek) / 7;
                case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                case "millisecond": return (long)(Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond;
                case "microsecond": return (b.Ticks - a.Ticks) / 10;
                default: return (b.Ticks - a.Ticks) * 100;
            }
        }

        static long Trunc(DateTime d, long unit) => d.Ticks - d.Ticks % unit;

        static long DatePart(string part, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                case "day": return d.Day;
                // Week and weekday are fixed to a Sunday start here, while SQL Server follows the
                // session's SET DATEFIRST. After SET DATEFIRST 1, a Monday gives weekday 1 there
                // but 2 here.
                case "week": return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                case "millisecond": return d.Millisecond;
                case "microsecond": return d.Ticks % TimeSpan.TicksPerSecond / 10;
                default: return d.Ticks % TimeSpan.TicksPerSecond * 100;
            }
        }

        // ---------------- RAISERROR messages ----------------
        /// <summary>Formats a RAISERROR message with its printf-like placeholders.</summary>
        public static string FormatMessage(string fmt, List<object> args)
        {
            var sb = new StringBuilder();
            int ai = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                char c = fmt[i];
                if (c != '%' || i + 1 >= fmt.Length) { sb.Append(c); continue; }
                if (fmt[i + 1] == '%') { sb.Append('%'); i++; continue; }
                var m = Regex.Match(fmt.Substring(i), @"^%([-+0 #]*)(\*|\d+)?(?:\.(\*|\d+))?([lhI]\d*)?([dioxXsu])");
                if (!m.Success) { sb.Append(c); continue; }
                i += m.Length - 1;
                string flags = m.Groups[1].Value;
                int width = 0, prec = -1;
                if (m.Groups[2].Value == "*") width = ai < args.Count ? (int)L(args[ai++]) : 0;
                else if (m.Groups[2].Success) width = int.Parse(m.Groups[2].Value);
                if (m.Groups[3].Value == "*") prec = ai < args.Count ? (int)L(args[ai++]) : -1;
                else if (m.Groups[3].Success) prec = int.Parse(m.Groups[3].Value);
                object v = ai < args.Count ? args[ai++] : null;
                string text;
                char conv = m.Groups[5].Value[0];
                if (v == null) text = "(null)";
                else if (conv == 's') { text = Values.ToText(v, 0); if (prec >= 0 && text.Length > prec) text = text.Substring(0, prec); }
                else
                {
                    long n = L(v);
                    if (conv != 'd' && conv != 'i' && !m.Groups[4].Value.StartsWith("I64")) n = (uint)n;   // %x, %o and %u of an int are 32-bit
                    text = conv == 'x' ? n.ToString("x") : conv == 'X' ? n.ToString("X") : conv == 'o' ? Convert.ToString(n, 8) :
                        conv == 'u' ? ((ulong)n).ToString() : n.ToString(Inv);
                    // The space and # flags are matched but have no effect here. In RAISERROR, a
                    // space prefixes a blank to positive signed values, and # prefixes 0x or 0 to
                    // hex and octal output.
                    if (flags.Contains("+") && n >= 0 && conv != 'x' && conv != 'X') text = "+" + text;
                }
                if (text.Length < width) text = flags.Contains("-") ? text.PadRight(width) : flags.Contains("0") && conv != 's' ? text.PadLeft(width, '0') : text.PadLeft(width);
                sb.Append(text);
            }
            return sb.ToString();
        }
    }
}
