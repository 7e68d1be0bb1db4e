// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// T-SQL data types, how their values are kept in SQLite, and conversions between them.
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    enum TypeKind
    {
        Null, Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Money, SmallMoney, Real, Float,
        Char, VarChar, Text, NChar, NVarChar, NText, Binary, VarBinary, Image,
        Date, Time, SmallDateTime, DateTime, DateTime2, DateTimeOffset, UniqueIdentifier, Xml, Variant, Table
    }

    sealed class SqlType
    {
        public readonly TypeKind Kind;
        public readonly int Length;      // characters for strings, bytes for binary; -1 = max
        public readonly byte Precision, Scale;

        public SqlType(TypeKind kind, int length = 0, byte precision = 0, byte scale = 0)
        {
            Kind = kind; Length = length; Precision = precision; Scale = scale;
        }

        public static readonly SqlType Null = new SqlType(TypeKind.Null);
        public static readonly SqlType Bit = new SqlType(TypeKind.Bit);
        public static readonly SqlType TinyInt = new SqlType(TypeKind.TinyInt);
        public static readonly SqlType SmallInt = new SqlType(TypeKind.SmallInt);
        public static readonly SqlType Int = new SqlType(TypeKind.Int);
        public static readonly SqlType BigInt = new SqlType(TypeKind.BigInt);
        public static readonly SqlType Float = new SqlType(TypeKind.Float);
        public static readonly SqlType Real = new SqlType(TypeKind.Real);
        public static readonly SqlType Money = new SqlType(TypeKind.Money);
        public static readonly SqlType DateTime = new SqlType(TypeKind.DateTime);
        public static readonly SqlType DateTime2 = new SqlType(TypeKind.DateTime2, 0, 27, 7);
        public static readonly SqlType Date = new SqlType(TypeKind.Date);
        public static readonly SqlType DateTimeOffset = new SqlType(TypeKind.DateTimeOffset, 0, 34, 7);
        public static readonly SqlType Guid = new SqlType(TypeKind.UniqueIdentifier);
        public static readonly SqlType Xml = new SqlType(TypeKind.Xml, -1);
        public static readonly SqlType Variant = new SqlType(TypeKind.Variant);
        public static readonly SqlType SysName = new SqlType(TypeKind.NVarChar, 128);
        public static readonly SqlType NVarCharMax = new SqlType(TypeKind.NVarChar, -1);
        public static readonly SqlType VarBinaryMax = new SqlType(TypeKind.VarBinary, -1);
        public static readonly SqlType Numeric38 = new SqlType(TypeKind.Decimal, 0, 38, 0);
        public static SqlType NVarChar(int n) => new SqlType(TypeKind.NVarChar, n);
        public static SqlType VarChar(int n) => new SqlType(TypeKind.VarChar, n);

        public bool IsString => Kind >= TypeKind.Char && Kind <= TypeKind.NText;
        public bool IsUnicode => Kind == TypeKind.NChar || Kind == TypeKind.NVarChar || Kind == TypeKind.NText;
        public bool IsBinary => Kind >= TypeKind.Binary && Kind <= TypeKind.Image;
        public bool IsInteger => Kind >= TypeKind.Bit && Kind <= TypeKind.BigInt;
        public bool IsNumeric => Kind >= TypeKind.Bit && Kind <= TypeKind.Float;
        public bool IsExact => Kind >= TypeKind.Bit && Kind <= TypeKind.SmallMoney;
        public bool IsDateTime => Kind >= TypeKind.Date && Kind <= TypeKind.DateTimeOffset;
        public bool IsMax => Length == -1 || Kind == TypeKind.Text || Kind == TypeKind.NText || Kind == TypeKind.Image || Kind == TypeKind.Xml;

        /// <summary>The SQLite column affinity that keeps values of this type.</summary>
        public string Affinity =>
            IsInteger ? "INTEGER" : IsNumeric ? "REAL" : IsBinary ? "BLOB" : "TEXT";

        /// <summary>Data type precedence as SQL Server defines it (higher wins).</summary>
        public int Precedence
        {
            get
            {
                switch (Kind)
                {
                    case TypeKind.Variant: return 26;
                    case TypeKind.Xml: return 25;
                    case TypeKind.DateTimeOffset: return 24;
                    case TypeKind.DateTime2: return 23;
                    case TypeKind.DateTime: return 22;
                    case TypeKind.SmallDateTime: return 21;
                    case TypeKind.Date: return 20;
                    case TypeKind.Time: return 19;
                    case TypeKind.Float: return 18;
                    case TypeKind.Real: return 17;
                    case TypeKind.Decimal: return 16;
                    case TypeKind.Money: return 15;
                    case TypeKind.SmallMoney: return 14;
                    case TypeKind.BigInt: return 13;
                    case TypeKind.Int: return 12;
                    case TypeKind.SmallInt: return 11;
                    case TypeKind.TinyInt: return 10;
                    case TypeKind.Bit: return 9;
                    case TypeKind.NText: return 8;
                    case TypeKind.Text: return 7;
                    case TypeKind.Image: return 6;
                    case TypeKind.UniqueIdentifier: return 5;
                    case TypeKind.NVarChar: return 4;
                    case TypeKind.NChar: return 3;
                    case TypeKind.VarChar: return 2;
                    case TypeKind.Char: return 1;
                    case TypeKind.VarBinary: return 0;
                    case TypeKind.Binary: return -1;
                    default: return -10;
                }
            }
        }

        public static SqlType Higher(SqlType a, SqlType b)
        {
            if (a == null || a.Kind == TypeKind.Null) return b ?? a;
            if (b == null || b.Kind == TypeKind.Null) return a;
            if (a.IsString && b.IsString)
            {
                var kind = a.IsUnicode || b.IsUnicode ? TypeKind.NVarChar : TypeKind.VarChar;
                return new SqlType(kind, a.IsMax || b.IsMax ? -1 : Math.Max(a.Length, b.Length));
            }
            // Two decimals combine here by taking the larger precision and the larger scale
            // separately, so decimal(10,0) with decimal(5,4) gives decimal(10,4). SQL Server also
            // keeps the integer digits, adding the larger scale to the larger count of integer
            // digits, which gives decimal(14,4).
            if (a.Kind == TypeKind.Decimal && b.Kind == TypeKind.Decimal)
                return new SqlType(TypeKind.Decimal, 0, Math.Max(a.Precision, b.Precision), Math.Max(a.Scale, b.Scale));
            return a.Precedence >= b.Precedence ? a : b;
        }

        public static SqlType Parse(string name, int[] args)
        {
            int a0 = args.Length > 0 ? args[0] : 0, a1 = args.Length > 1 ? args[1] : 0;
            switch (name.ToLowerInvariant())
            {
                case "bit": return Bit;
                case "tinyint": return TinyInt;
                case "smallint": return SmallInt;
                case "int": case "integer": return Int;
                case "bigint": return BigInt;
                case "decimal": case "numeric":
                    return new SqlType(TypeKind.Decimal, 0, (byte)(args.Length > 0 ? a0 : 18), (byte)a1);
                case "money": return Money;
                case "smallmoney": return new SqlType(TypeKind.SmallMoney);
                case "real": return Real;
                case "float": return args.Length > 0 && a0 <= 24 ? Real : Float;
                // A char, varchar, nchar, nvarchar, binary or varbinary with no length gets length
                // 1 here wherever Parse is used. SQL Server gives 1 only in a declaration, and 30
                // when the type is written in CAST or CONVERT.
                case "char": return new SqlType(TypeKind.Char, args.Length > 0 ? a0 : 1);
                case "varchar": return new SqlType(TypeKind.VarChar, args.Length > 0 ? a0 : 1);
                case "text": return new SqlType(TypeKind.Text, -1);
                case "nchar": return new SqlType(TypeKind.NChar, args.Length > 0 ? a0 : 1);
                case "nvarchar": return new SqlType(TypeKind.NVarChar, args.Length > 0 ? a0 : 1);
                case "sysname": return SysName;
                case "ntext": return new SqlType(TypeKind.NText, -1);
                case "binary": return new SqlType(TypeKind.Binary, args.Length > 0 ? a0 : 1);
                case "varbinary": return new SqlType(TypeKind.VarBinary, args.Length > 0 ? a0 : 1);
                case "image": return new SqlType(TypeKind.Image, -1);
                case "timestamp": case "rowversion": return new SqlType(TypeKind.Binary, 8);
                case "date": return Date;
                case "time": return new SqlType(TypeKind.Time, 0, 16, (byte)(args.Length > 0 ? a0 : 7));
                case "smalldatetime": return new SqlType(TypeKind.SmallDateTime);
                case "datetime": return DateTime;
                case "datetime2": return new SqlType(TypeKind.DateTime2, 0, 27, (byte)(args.Length > 0 ? a0 : 7));
                case "datetimeoffset": return new SqlType(TypeKind.DateTimeOffset, 0, 34, (byte)(args.Length > 0 ? a0 : 7));
                case "uniqueidentifier": return Guid;
                case "xml": return Xml;
                case "sql_variant": return Variant;
                default: return null;
            }
        }

        public override string ToString()
        {
            string n = Kind.ToString().ToLowerInvariant();
            switch (Kind)
            {
                case TypeKind.Char: case TypeKind.VarChar: case TypeKind.NChar: case TypeKind.NVarChar:
                case TypeKind.Binary: case TypeKind.VarBinary:
                    return n + "(" + (Length == -1 ? "max" : Length.ToString()) + ")";
                case TypeKind.Decimal: return "decimal(" + Precision + "," + Scale + ")";
                case TypeKind.DateTime2: case TypeKind.Time: case TypeKind.DateTimeOffset: return n + "(" + Scale + ")";
                case TypeKind.Variant: return "sql_variant";
                case TypeKind.Null: return "int";
                default: return n;
            }
        }

        /// <summary>The type of a value that arrives without a declared type (from SQLite or a variant).</summary>
        public static SqlType OfValue(object v)
        {
            switch (v)
            {
                case null: return Null;
                case DBNull _: return Null;
                case bool _: return Bit;
                case byte _: return TinyInt;
                case short _: return SmallInt;
                case int _: return Int;
                case long l: return l >= int.MinValue && l <= int.MaxValue ? Int : BigInt;
                case decimal d: return new SqlType(TypeKind.Decimal, 0, 38, (byte)Math.Min(38, (decimal.GetBits(d)[3] >> 16) & 0xFF));
                case float _: return Real;
                case double _: return Float;
                case string s: return NVarChar(Math.Max(1, Math.Min(4000, s.Length)));
                case System.DateTime _: return DateTime;
                case System.DateTimeOffset _: return DateTimeOffset;
                case System.Guid _: return Guid;
                case byte[] b: return new SqlType(TypeKind.VarBinary, Math.Max(1, Math.Min(8000, b.Length)));
                default: return NVarCharMax;
            }
        }
    }

    /// <summary>Conversions between .NET values (as the client sees them), SQLite storage values and T-SQL types.</summary>
    static class Values
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool IsNull(object v) => v == null || v is DBNull;

        /// <summary>A value as SQLite keeps it: long, double, string, byte[] or null.</summary>
        public static object ToStorage(object v)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case bool b: return b ? 1L : 0L;
                case byte b: return (long)b;
                case short s: return (long)s;
                case int i: return (long)i;
                case long l: return l;
                case decimal d: return d == Math.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (double)d;
                case float f: return (double)f;
                case double d: return d;
                case string s: return s;
                case System.DateTime dt: return dt.ToString(DateTimeFormat, Inv);
                case System.DateTimeOffset dto: return dto.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv);
                case TimeSpan ts: return ts.ToString("hh\\:mm\\:ss\\.fffffff", Inv);
                case System.Guid g: return g.ToString("D").ToUpperInvariant();
                case byte[] b: return b;
                default: return v.ToString();
            }
        }

        /// <summary>Turns a value of any shape into the .NET value of the given T-SQL type, as CAST would.</summary>
        public static object Convert(object v, SqlType t, int style = 0)
        {
            if (IsNull(v) || t == null || t.Kind == TypeKind.Null) return IsNull(v) ? null : v;
            try
            {
                switch (t.Kind)
                {
                    case TypeKind.Bit:
                        if (v is string bs)
                        {
                            bs = bs.Trim();
                            if (bs.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                            if (bs.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                        }
                        return ToDecimal(v, t) != 0;
                    case TypeKind.TinyInt: return checked((byte)ToInteger(v, t));
                    case TypeKind.SmallInt: return checked((short)ToInteger(v, t));
                    case TypeKind.Int: return checked((int)ToInteger(v, t));
                    case TypeKind.BigInt: return ToInteger(v, t);
                    case TypeKind.Decimal:
                        // The value is rounded to the scale but never checked against the
                        // precision, so casting 12345 to decimal(3,0) returns 12345 here, where
                        // SQL Server raises arithmetic overflow error 8115.
                        return Math.Round(ToDecimal(v, t), Math.Min((int)t.Scale, 28), MidpointRounding.AwayFromZero);
                    case TypeKind.Money: case TypeKind.SmallMoney:
                        return Math.Round(ToDecimal(v, t), 4, MidpointRounding.AwayFromZero);
                    case TypeKind.Real: return (float)ToDouble(v, t);
                    case TypeKind.Float: return ToDouble(v, t);
                    case TypeKind.Char: case TypeKind.VarChar: case TypeKind.Text:
                    case TypeKind.NChar: case TypeKind.NVarChar: case TypeKind.NText:
                    {
                        string s = ToText(v, style);
                        if (t.Length > 0 && s.Length > t.Length) s = s.Substring(0, t.Length);
                        if ((t.Kind == TypeKind.Char || t.Kind == TypeKind.NChar) && s.Length < t.Length) s = s.PadRight(t.Length);
                        return s;
                    }
                    case TypeKind.Xml:
                    {
                        string s = ToText(v, 0);
                        XmlFunctions.Check(s);
                        return s;
                    }
                    case TypeKind.Binary: case TypeKind.VarBinary: case TypeKind.Image:
                        if (v is byte[] b) return t.Length > 0 && b.Length > t.Length ? Sub(b, t.Length) : b;
                        // Every string becomes UTF-16 bytes, so 'AB' gives 0x41004200 even from a
                        // varchar, where SQL Server gives 0x4142. SQL Server also pads a binary(n)
                        // result with zero bytes up to n, which this code never does.
                        if (v is string str) return Encoding.Unicode.GetBytes(str);
                        if (v is System.Guid g) return g.ToByteArray();
                        if (v is int iv) return BigEndian(iv, 4);
                        if (v is long lv) return BigEndian(lv, 8);
                        return Encoding.Unicode.GetBytes(v.ToString());
                    case TypeKind.UniqueIdentifier:
                        if (v is System.Guid) return v;
                        if (v is byte[] gb && gb.Length == 16) return new System.Guid(gb);
                        return System.Guid.Parse(ToText(v, 0).Trim());
                    case TypeKind.Date:
                        // An int, bigint, float or decimal turns into a date here by counting days
                        // from 1900-01-01, and into a time the same way in the next case. SQL
                        // Server allows that only for datetime and smalldatetime, and rejects an
                        // explicit conversion of a number to date or time.
                        return ToDateTime(v, style).Date;
                    case TypeKind.Time:
                        return ToDateTime(v, style).TimeOfDay;
                    case TypeKind.SmallDateTime:
                    {
                        var d = ToDateTime(v, style);
                        // Only the whole seconds decide the rounding, so 10:00:29.999 stays at
                        // 10:00 here. SQL Server rounds a smalldatetime up from 29.999 seconds.
                        return new System.DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(d.Second >= 30 ? 1 : 0);
                    }
                    case TypeKind.DateTime:
                    {
                        var d = ToDateTime(v, style);
                        // datetime keeps 1/300 second ticks
                        long ticks = d.TimeOfDay.Ticks;
                        long t300 = (long)Math.Round(ticks * 300.0 / TimeSpan.TicksPerSecond);
                        return d.Date.AddTicks((long)Math.Round(t300 * (double)TimeSpan.TicksPerSecond / 300));
                    }
                    case TypeKind.DateTime2:
                        // The value keeps all seven fractional digits whatever scale the type
                        // declares, while SQL Server rounds to that scale, for instance to whole
                        // seconds for datetime2(0).
                        return ToDateTime(v, style);
                    case TypeKind.DateTimeOffset:
                        if (v is System.DateTimeOffset) return v;
                        if (v is string ds && System.DateTimeOffset.TryParse(ds, Inv, DateTimeStyles.AssumeUniversal, out var dto)) return dto;
                        return new System.DateTimeOffset(ToDateTime(v, style), TimeSpan.Zero);
                    case TypeKind.Variant:
                        return v;
                    default:
                        return v;
                }
            }
            catch (TsqlException) { throw; }
            catch (Exception)
            {
                throw ConversionError(v, t);
            }
        }

        public static TsqlException ConversionError(object v, SqlType t)
        {
            string src = SqlType.OfValue(v).ToString();
            if (t.IsInteger || t.Kind == TypeKind.Decimal)
            {
                if (v is string)
                    return new TsqlException(245, 16, 1, $"Conversion failed when converting the {src} value '{v}' to data type {t.Kind.ToString().ToLowerInvariant()}.");
                return new TsqlException(8115, 16, 2, $"Arithmetic overflow error converting {src} to data type {t.Kind.ToString().ToLowerInvariant()}.");
            }
            if (t.IsDateTime)
                return new TsqlException(241, 16, 1, "Conversion failed when converting date and/or time from character string.");
            if (t.Kind == TypeKind.UniqueIdentifier)
                return new TsqlException(8169, 16, 2, "Conversion failed when converting from a character string to uniqueidentifier.");
            return new TsqlException(8114, 16, 5, $"Error converting data type {src} to {t}.");
        }

        static byte[] Sub(byte[] b, int n) { var r = new byte[n]; Array.Copy(b, r, n); return r; }
        static byte[] BigEndian(long v, int n) { var r = new byte[n]; for (int i = n - 1; i >= 0; i--) { r[i] = (byte)v; v >>= 8; } return r; }

        static long ToInteger(object v, SqlType t)
        {
            switch (v)
            {
                case bool b: return b ? 1 : 0;
                case long l: return l;
                case int i: return i;
                case short s: return s;
                case byte b: return b;
                case double d: return checked((long)Math.Truncate(d));
                case float f: return checked((long)Math.Truncate(f));
                case decimal m: return checked((long)Math.Truncate(m));
                case string s:
                    s = s.Trim();
                    if (s.Length == 0) return 0;
                    if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out long r)) return r;
                    throw ConversionError(v, t);
                case System.DateTime dt: return (long)(dt - new System.DateTime(1900, 1, 1)).TotalDays;
                case byte[] bytes: { long acc = 0; foreach (var x in bytes) acc = (acc << 8) | x; return acc; }
                default: throw ConversionError(v, t);
            }
        }

        public static decimal ToDecimal(object v, SqlType t = null)
        {
            switch (v)
            {
                case bool b: return b ? 1 : 0;
                case long l: return l;
                case int i: return i;
                case short s: return s;
                case byte b: return b;
                case double d: return (decimal)d;
                case float f: return (decimal)f;
                case decimal m: return m;
                case string s:
                    s = s.Trim();
                    if (s.Length == 0 && t != null && t.Kind == TypeKind.Bit) return 0;
                    if (decimal.TryParse(s, NumberStyles.Float, Inv, out decimal r)) return r;
                    throw ConversionError(v, t ?? new SqlType(TypeKind.Decimal, 0, 18, 0));
                default: throw ConversionError(v, t ?? new SqlType(TypeKind.Decimal, 0, 18, 0));
            }
        }

        public static double ToDouble(object v, SqlType t = null)
        {
            switch (v)
            {
                case double d: return d;
                case string s:
                    if (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double r)) return r;
                    throw ConversionError(v, t ?? SqlType.Float);
                case System.DateTime dt: return (dt - new System.DateTime(1900, 1, 1)).TotalDays;
                default: return (double)ToDecimal(v, t ?? SqlType.Float);
            }
        }

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fffffff", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
            "yyyy-MM-ddTHH:mm:ss.fffffff", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd",
            "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.fff", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss", "M/d/yyyy", "M/d/yyyy h:mm:ss tt",
            "HH:mm:ss.fffffff", "HH:mm:ss", "HH:mm"
        };

        public static System.DateTime ToDateTime(object v, int style = 0)
        {
            switch (v)
            {
                case System.DateTime d: return d;
                case System.DateTimeOffset o: return o.DateTime;
                case TimeSpan ts: return new System.DateTime(1900, 1, 1).Add(ts);
                case string s:
                {
                    s = s.Trim();
                    if (style == 103 || style == 3)
                        if (System.DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "dd/MM/yy", "d/M/yyyy" }, Inv, DateTimeStyles.None, out var dmy)) return dmy;
                    if (System.DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var r))
                        return s.Length <= 16 && s.Contains(":") && !s.Contains("-") && !s.Contains("/") ? new System.DateTime(1900, 1, 1).Add(r.TimeOfDay) : r;
                    if (System.DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out r)) return r;
                    throw ConversionError(v, SqlType.DateTime);
                }
                case long l: return new System.DateTime(1900, 1, 1).AddDays(l);
                case int i: return new System.DateTime(1900, 1, 1).AddDays(i);
                case double d: return new System.DateTime(1900, 1, 1).AddDays(d);
                case decimal m: return new System.DateTime(1900, 1, 1).AddDays((double)m);
                default: throw ConversionError(v, SqlType.DateTime);
            }
        }

        /// <summary>The text of a value as CAST/CONVERT to a string type writes it.</summary>
        public static string ToText(object v, int style)
        {
            switch (v)
            {
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case double d: return style == 0 && Math.Abs(d) < 1e15 && d == Math.Round(d, 6) ? d.ToString("0.######", Inv) : d.ToString("0.###############e+0", Inv);
                case float f: return ((double)f).ToString("0.######", Inv);
                case decimal m: return m.ToString(Inv);
                case System.DateTime d: return FormatDate(d, style);
                case System.DateTimeOffset o: return o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv);
                case TimeSpan ts: return ts.ToString("hh\\:mm\\:ss\\.fffffff", Inv);
                case System.Guid g: return g.ToString("D").ToUpperInvariant();
                case byte[] b:
                    if (style == 1 || style == 2)
                    {
                        var sb = new StringBuilder(style == 1 ? "0x" : "");
                        foreach (var x in b) sb.Append(x.ToString("X2"));
                        return sb.ToString();
                    }
                    return Encoding.Unicode.GetString(b);
                default: return System.Convert.ToString(v, Inv);
            }
        }

        public static string FormatDate(System.DateTime d, int style)
        {
            switch (style)
            {
                case 1: return d.ToString("MM/dd/yy", Inv);
                case 101: return d.ToString("MM/dd/yyyy", Inv);
                case 3: return d.ToString("dd/MM/yy", Inv);
                case 103: return d.ToString("dd/MM/yyyy", Inv);
                case 104: return d.ToString("dd.MM.yyyy", Inv);
                case 108: case 8: return d.ToString("HH:mm:ss", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 121: case 21: case 25: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                case 126: return d.Millisecond == 0 ? d.ToString("yyyy-MM-ddTHH:mm:ss", Inv) : d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                case 127: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv) + "Z";
                default:
                {
                    int h = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
                    return d.ToString("MMM", Inv) + " " + d.Day.ToString(Inv).PadLeft(2) + " " + d.Year + " "
                        + h.ToString(Inv).PadLeft(2) + ":" + d.ToString("mm", Inv) + (d.Hour < 12 ? "AM" : "PM");
                }
            }
        }

        /// <summary>Reads a SQLite storage value back as the .NET value of the T-SQL type.</summary>
        public static object FromStorage(object s, SqlType t)
        {
            if (IsNull(s)) return null;
            if (t == null || t.Kind == TypeKind.Null || t.Kind == TypeKind.Variant)
            {
                if (s is long l) return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                return s;
            }
            if (t.Kind == TypeKind.DateTime || t.Kind == TypeKind.SmallDateTime || t.Kind == TypeKind.DateTime2 || t.Kind == TypeKind.Date)
                return Convert(s is string ? s : s, t);
            return Convert(s, t);
        }
    }
}
