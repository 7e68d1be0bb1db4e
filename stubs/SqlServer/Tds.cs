// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// The TDS 7.4 wire protocol: packets, the login exchange, requests and response tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Handles the server side of the TDS wire protocol on one client stream. TdsStream joins
    /// incoming packets into messages and splits outgoing messages into packets of PacketSize
    /// bytes. TdsRequests and Login7 decode RPC and login payloads, reading little-endian fields
    /// with TdsReader. Output collects one response's tokens in its own MemoryStream, and builds
    /// token bodies that need a length prefix in a nested Output first. Finish then marks the last
    /// DONE as final and returns the whole message body.
    /// </summary>
    static class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DecimalN = 0x6A, NumericN = 0x6C,
            Guid = 0x24, NVarChar = 0xE7, NChar = 0xEF, BigVarChar = 0xA7, BigChar = 0xAF, BigVarBinary = 0xA5, BigBinary = 0xAD,
            NText = 0x63, Text = 0x23, Image = 0x22, Xml = 0xF1, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
            Variant = 0x62, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C,
            DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F;
    }

    /// <summary>The collation every string carries: SQL_Latin1_General_CP1_CI_AS.</summary>
    static class Collation
    {
        /// <summary>
        /// Every string column and parameter TYPE_INFO gets these same fixed collation bytes,
        /// whereas real SQL Server sends each column's own collation.
        /// </summary>
        public static readonly byte[] Bytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string Name = "SQL_Latin1_General_CP1_CI_AS";
        public static readonly Encoding Ansi = GetAnsi();
        static Encoding GetAnsi() { try { return Encoding.GetEncoding(1252); } catch { return Encoding.GetEncoding(28591); } }
    }

    /// <summary>A parameter as it arrived in an RPC request.</summary>
    sealed class RpcParam
    {
        public string Name; public bool Output; public SqlType Type; public object Value;
        public byte[] TypeInfo;   // the TYPE_INFO bytes the client sent, echoed in RETURNVALUE
        public bool IsDefault;
    }

    sealed class RpcRequest { public string ProcName; public int ProcId; public List<RpcParam> Params = new List<RpcParam>(); }

    /// <summary>Reads and writes TDS messages (runs of packets) on one client socket.</summary>
    sealed class TdsStream
    {
        readonly Stream stream;
        public int PacketSize = 4096;
        public bool ResetRequested;

        public TdsStream(Stream s) { stream = s; }

        public byte[] ReadMessage(out byte type)
        {
            var ms = new MemoryStream();
            type = 0;
            bool first = true;
            ResetRequested = false;
            while (true)
            {
                var header = ReadExact(8);
                if (header == null) return null;
                type = header[0];
                byte status = header[1];
                // Only status bit 0x08 on the first packet sets ResetRequested. Real SQL Server
                // also honours bit 0x10, which resets the connection but keeps the transaction;
                // this stub ignores it.
                if (first && (status & 0x08) != 0) ResetRequested = true;
                first = false;
                int len = (header[2] << 8) | header[3];
                var body = ReadExact(len - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((status & 0x01) != 0) return ms.ToArray();
            }
        }

        byte[] ReadExact(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = stream.Read(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }

        public void WriteMessage(byte type, byte[] data)
        {
            int max = PacketSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var pkt = new byte[n + 8];
                pkt[0] = type; pkt[1] = (byte)(last ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                // Header bytes 4 and 5 stay zero in every packet here, whereas real SQL Server
                // puts the session's SPID there.
                pkt[6] = id++;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                stream.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
            stream.Flush();
        }
    }

    /// <summary>Little-endian reader over a request payload.</summary>
    sealed class TdsReader
    {
        readonly byte[] b; public int Pos;
        public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool More => Pos < b.Length;
        public byte Byte() => b[Pos++];
        public ushort UShort() { var v = (ushort)(b[Pos] | (b[Pos + 1] << 8)); Pos += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, Pos, r, 0, n); Pos += n; return r; }
        public string UnicodeChars(int n) { var s = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return s; }
        public string BVarChar() => UnicodeChars(Byte());
        public string UsVarChar() => UnicodeChars(UShort());
        public byte[] Raw => b;
    }

    /// <summary>Builds the token stream of one response and sends it as a single message.</summary>
    class Output
    {
        protected readonly MemoryStream ms = new MemoryStream();
        int lastDoneAt = -1;
        public bool Suppressed;         // INSERT ... EXEC captures result sets instead of sending them

        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5, CmdExecute = 0xE0,
            CmdBeginTran = 0xD4, CmdCommit = 0xD5, CmdRollback = 0xD2, CmdSet = 0xB9, CmdMerge = 0x117, CmdNone = 0;

        public void B(byte v) => ms.WriteByte(v);
        public void U16(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
        public void I32(int v) => ms.Write(BitConverter.GetBytes(v), 0, 4);
        public void I64(long v) => ms.Write(BitConverter.GetBytes(v), 0, 8);
        public void Raw(byte[] v) => ms.Write(v, 0, v.Length);
        public void BVarChar(string s) { s = s ?? ""; if (s.Length > 255) s = s.Substring(0, 255); B((byte)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s = s ?? ""; if (s.Length > 65535) s = s.Substring(0, 65535); U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public virtual void ResultSet(IList<ResultColumn> cols, List<object[]> rows)
        {
            B(0x81);
            U16(cols.Count);
            foreach (var c in cols)
            {
                I32(0);
                // Each column is flagged nullable and gets no other flag but identity, whereas
                // real SQL Server sends the column's true nullability and updateability bits.
                U16(0x0001 | (c.Identity ? 0x0010 : 0));
                WriteTypeInfo(c.Type);
                BVarChar(c.Name);
            }
            foreach (var r in rows)
            {
                B(0xD1);
                for (int i = 0; i < cols.Count; i++) WriteValue(cols[i].Type, r[i]);
            }
        }

        public void Done(bool inProc, ushort cmd, long? count, bool error = false, bool proc = false, bool attention = false)
        {
            if (Suppressed) return;
            lastDoneAt = (int)ms.Length;
            B(proc ? (byte)0xFE : inProc ? (byte)0xFF : (byte)0xFD);
            int status = 0x01 | (count.HasValue ? 0x10 : 0) | (error ? 0x02 : 0) | (attention ? 0x20 : 0);
            U16(status);
            U16(cmd);
            I64(count ?? 0);
        }

        public void Error(TsqlException e, string server) => Message(e.Severity > 10 ? (byte)0xAA : (byte)0xAB, e.Number, e.State, e.Severity, e.Message, server, e.Procedure, e.Line);

        public void Message(byte token, int number, byte state, byte cls, string msg, string server, string proc, int line)
        {
            var body = new Output();
            body.I32(number); body.B(state); body.B(cls);
            body.UsVarChar(msg); body.BVarChar(server); body.BVarChar(proc ?? ""); body.I32(line);
            var bytes = body.ms.ToArray();
            B(token); U16(bytes.Length); Raw(bytes);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new Output();
            body.B(type); body.BVarChar(newValue); body.BVarChar(oldValue);
            var bytes = body.ms.ToArray();
            B(0xE3); U16(bytes.Length); Raw(bytes);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            B(0xE3); U16(3 + newValue.Length + oldValue.Length);
            B(type); B((byte)newValue.Length); Raw(newValue); B((byte)oldValue.Length); Raw(oldValue);
        }

        public void ReturnStatus(int v) { B(0x79); I32(v); }

        public void ReturnValue(int ordinal, RpcParam p, object value)
        {
            B(0xAC);
            U16(ordinal);
            BVarChar(p.Name);
            B(0x01);
            I32(0); U16(0);
            if (p.TypeInfo != null) Raw(p.TypeInfo); else WriteTypeInfo(p.Type);
            WriteValue(p.Type, Values.Convert(value, p.Type));
        }

        public void LoginAck(string progName, byte[] version)
        {
            var body = new Output();
            body.B(1);
            body.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            body.BVarChar(progName);
            body.Raw(version);
            var bytes = body.ms.ToArray();
            B(0xAD); U16(bytes.Length); Raw(bytes);
        }

        /// <summary>The message bytes; the last DONE loses its "more" bit, or a final DONE is added.</summary>
        public byte[] Finish()
        {
            if (lastDoneAt < 0 || lastDoneAt + 13 != ms.Length) Done(false, 0, null);
            var data = ms.ToArray();
            data[lastDoneAt + 1] &= 0xFE;
            return data;
        }

        // ---------------- types and values ----------------
        public void WriteTypeInfo(SqlType t)
        {
            switch (t.Kind)
            {
                case TypeKind.Bit: B(TdsType.BitN); B(1); break;
                case TypeKind.TinyInt: B(TdsType.IntN); B(1); break;
                case TypeKind.SmallInt: B(TdsType.IntN); B(2); break;
                case TypeKind.Null:
                case TypeKind.Int: B(TdsType.IntN); B(4); break;
                case TypeKind.BigInt: B(TdsType.IntN); B(8); break;
                case TypeKind.Decimal: B(TdsType.DecimalN); B(DecimalLength(t.Precision)); B(Math.Max((byte)1, t.Precision)); B(t.Scale); break;
                case TypeKind.Money: B(TdsType.MoneyN); B(8); break;
                case TypeKind.SmallMoney: B(TdsType.MoneyN); B(4); break;
                case TypeKind.Real: B(TdsType.FltN); B(4); break;
                case TypeKind.Float: B(TdsType.FltN); B(8); break;
                case TypeKind.Char: B(TdsType.BigChar); U16(t.Length); Raw(Collation.Bytes); break;
                case TypeKind.VarChar: case TypeKind.Text:
                    B(TdsType.BigVarChar); U16(t.IsMax ? 0xFFFF : Math.Min(8000, t.Length)); Raw(Collation.Bytes); break;
                case TypeKind.NChar: B(TdsType.NChar); U16(t.Length * 2); Raw(Collation.Bytes); break;
                case TypeKind.NVarChar: case TypeKind.NText:
                    B(TdsType.NVarChar); U16(t.IsMax || t.Length > 4000 ? 0xFFFF : t.Length * 2); Raw(Collation.Bytes); break;
                case TypeKind.Binary: B(TdsType.BigBinary); U16(t.Length); break;
                case TypeKind.VarBinary: case TypeKind.Image: B(TdsType.BigVarBinary); U16(t.IsMax || t.Length > 8000 ? 0xFFFF : t.Length); break;
                case TypeKind.Date: B(TdsType.DateN); break;
                case TypeKind.Time: B(TdsType.TimeN); B(t.Scale); break;
                case TypeKind.DateTime2: B(TdsType.DateTime2N); B(t.Scale); break;
                case TypeKind.DateTimeOffset: B(TdsType.DateTimeOffsetN); B(t.Scale); break;
                case TypeKind.DateTime: B(TdsType.DateTimN); B(8); break;
                case TypeKind.SmallDateTime: B(TdsType.DateTimN); B(4); break;
                case TypeKind.UniqueIdentifier: B(TdsType.Guid); B(16); break;
                case TypeKind.Xml: B(TdsType.Xml); B(0); break;
                case TypeKind.Variant: B(TdsType.Variant); I32(8009); break;
                default: throw new InvalidOperationException("type " + t);
            }
        }

        static byte DecimalLength(byte precision) => precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;
        static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

        public void WriteValue(SqlType t, object v)
        {
            bool isNull = Values.IsNull(v);
            if (!isNull && t.Kind != TypeKind.Variant && t.Kind != TypeKind.Null) v = Values.Convert(v, t);
            switch (t.Kind)
            {
                case TypeKind.Null: B(0); return;
                case TypeKind.Bit: if (isNull) B(0); else { B(1); B((bool)v ? (byte)1 : (byte)0); } return;
                case TypeKind.TinyInt: if (isNull) B(0); else { B(1); B((byte)v); } return;
                case TypeKind.SmallInt: if (isNull) B(0); else { B(2); U16((short)v); } return;
                case TypeKind.Int: if (isNull) B(0); else { B(4); I32((int)v); } return;
                case TypeKind.BigInt: if (isNull) B(0); else { B(8); I64((long)v); } return;
                case TypeKind.Real: if (isNull) B(0); else { B(4); Raw(BitConverter.GetBytes((float)v)); } return;
                case TypeKind.Float: if (isNull) B(0); else { B(8); Raw(BitConverter.GetBytes((double)v)); } return;
                case TypeKind.Decimal:
                    if (isNull) { B(0); return; }
                    WriteDecimalBody((decimal)v, t.Scale, DecimalLength(t.Precision), true);
                    return;
                case TypeKind.Money: case TypeKind.SmallMoney:
                    if (isNull) { B(0); return; }
                    long m = (long)decimal.Round((decimal)v * 10000m);
                    if (t.Kind == TypeKind.SmallMoney) { B(4); I32((int)m); }
                    else { B(8); I32((int)(m >> 32)); I32((int)m); }
                    return;
                case TypeKind.Char: case TypeKind.VarChar: case TypeKind.Text:
                    WriteChars(isNull ? null : Collation.Ansi.GetBytes((string)v), t.IsMax);
                    return;
                case TypeKind.NChar: case TypeKind.NVarChar: case TypeKind.NText:
                    WriteChars(isNull ? null : Encoding.Unicode.GetBytes((string)v), t.IsMax || t.Length > 4000);
                    return;
                case TypeKind.Xml:
                    WriteChars(isNull ? null : Encoding.Unicode.GetBytes((string)v), true);
                    return;
                case TypeKind.Binary: case TypeKind.VarBinary: case TypeKind.Image:
                    WriteChars(isNull ? null : (byte[])v, t.IsMax || t.Length > 8000);
                    return;
                case TypeKind.UniqueIdentifier: if (isNull) B(0); else { B(16); Raw(((Guid)v).ToByteArray()); } return;
                case TypeKind.DateTime:
                    if (isNull) { B(0); return; }
                    {
                        var d = (DateTime)v;
                        B(8);
                        I32((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                        I32((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    }
                    return;
                case TypeKind.SmallDateTime:
                    if (isNull) { B(0); return; }
                    {
                        var d = (DateTime)v;
                        B(4);
                        U16((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                        U16((int)d.TimeOfDay.TotalMinutes);
                    }
                    return;
                case TypeKind.Date:
                    if (isNull) { B(0); return; }
                    B(3); WriteDays((DateTime)v);
                    return;
                case TypeKind.Time:
                    if (isNull) { B(0); return; }
                    B((byte)TimeLength(t.Scale)); WriteTime(((TimeSpan)v).Ticks, t.Scale);
                    return;
                case TypeKind.DateTime2:
                    if (isNull) { B(0); return; }
                    {
                        var d = (DateTime)v;
                        B((byte)(TimeLength(t.Scale) + 3)); WriteTime(d.TimeOfDay.Ticks, t.Scale); WriteDays(d);
                    }
                    return;
                case TypeKind.DateTimeOffset:
                    if (isNull) { B(0); return; }
                    {
                        var o = (DateTimeOffset)v;
                        var u = o.UtcDateTime;
                        B((byte)(TimeLength(t.Scale) + 5)); WriteTime(u.TimeOfDay.Ticks, t.Scale); WriteDays(u); U16((short)o.Offset.TotalMinutes);
                    }
                    return;
                case TypeKind.Variant:
                    WriteVariant(v);
                    return;
            }
        }

        void WriteDays(DateTime d)
        {
            int days = (int)(d.Date - DateTime.MinValue).TotalDays;
            B((byte)days); B((byte)(days >> 8)); B((byte)(days >> 16));
        }

        void WriteTime(long ticks, byte scale)
        {
            long v = ticks / (long)Math.Pow(10, 7 - scale);
            int n = TimeLength(scale);
            for (int i = 0; i < n; i++) { B((byte)v); v >>= 8; }
        }

        void WriteDecimalBody(decimal d, byte scale, int len, bool withLength)
        {
            decimal scaled = decimal.Truncate(decimal.Round(d, Math.Min((int)scale, 28), MidpointRounding.AwayFromZero) * Pow10(scale));
            int[] bits = decimal.GetBits(scaled);
            if (withLength) B((byte)len);
            B(scaled < 0 ? (byte)0 : (byte)1);
            var mag = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(bits[0]), 0, mag, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bits[1]), 0, mag, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bits[2]), 0, mag, 8, 4);
            ms.Write(mag, 0, len - 1);
        }

        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

        void WriteChars(byte[] data, bool plp)
        {
            if (plp)
            {
                if (data == null) { I64(-1); return; }
                I64(data.Length);
                if (data.Length > 0) { I32(data.Length); Raw(data); }
                I32(0);
                return;
            }
            if (data == null) { U16(0xFFFF); return; }
            U16(data.Length); Raw(data);
        }

        void WriteVariant(object v)
        {
            if (Values.IsNull(v)) { I32(0); return; }
            var body = new Output();
            switch (v)
            {
                case int i: body.B(TdsType.Int4); body.B(0); body.I32(i); break;
                case long l: body.B(TdsType.Int8); body.B(0); body.I64(l); break;
                case short s: body.B(TdsType.Int2); body.B(0); body.U16(s); break;
                case byte b: body.B(TdsType.Int1); body.B(0); body.B(b); break;
                case bool b: body.B(TdsType.Bit); body.B(0); body.B(b ? (byte)1 : (byte)0); break;
                case double d: body.B(TdsType.Flt8); body.B(0); body.Raw(BitConverter.GetBytes(d)); break;
                case float f: body.B(TdsType.Flt4); body.B(0); body.Raw(BitConverter.GetBytes(f)); break;
                case Guid g: body.B(TdsType.Guid); body.B(0); body.Raw(g.ToByteArray()); break;
                case DateTime d:
                    body.B(TdsType.DateTime); body.B(0);
                    body.I32((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                    body.I32((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case decimal m:
                {
                    byte scale = (byte)((decimal.GetBits(m)[3] >> 16) & 0xFF);
                    // A decimal inside a variant always claims precision 38 with a 17-byte body,
                    // whereas real SQL Server sends the value's own declared precision.
                    body.B(TdsType.NumericN); body.B(2); body.B(38); body.B(scale);
                    body.WriteDecimalBody(m, scale, 17, false);
                    break;
                }
                default:
                {
                    var bytes = Encoding.Unicode.GetBytes(Values.ToText(v, 0));
                    // Any other value goes out as nvarchar text inside the variant, whereas real
                    // SQL Server keeps the variant's own base type.
                    body.B(TdsType.NVarChar); body.B(7); body.Raw(Collation.Bytes); body.U16(Math.Max(bytes.Length, 2)); body.Raw(bytes);
                    break;
                }
            }
            var data = body.ms.ToArray();
            I32(data.Length); Raw(data);
        }
    }

    /// <summary>A result column: its name and its T-SQL type.</summary>
    sealed class ResultColumn
    {
        public string Name; public SqlType Type; public bool Identity;
        public ResultColumn(string name, SqlType type) { Name = name ?? ""; Type = type; }
    }

    /// <summary>Reads the parts of requests: ALL_HEADERS, RPC parameters, LOGIN7.</summary>
    static class TdsRequests
    {
        public static int SkipAllHeaders(byte[] data)
        {
            if (data.Length < 4) return 0;
            int total = BitConverter.ToInt32(data, 0);
            return total >= 4 && total <= data.Length ? total : 0;
        }

        public static List<RpcRequest> ReadRpc(byte[] data)
        {
            var list = new List<RpcRequest>();
            var r = new TdsReader(data, SkipAllHeaders(data));
            while (r.More)
            {
                var req = new RpcRequest();
                int nameLen = r.UShort();
                if (nameLen == 0xFFFF) req.ProcId = r.UShort();
                else req.ProcName = r.UnicodeChars(nameLen);
                r.UShort();   // option flags
                while (r.More)
                {
                    byte peek = r.Raw[r.Pos];
                    if (peek == 0x80 || peek == 0xFF) { r.Pos++; break; }
                    req.Params.Add(ReadParam(r));
                }
                list.Add(req);
            }
            return list;
        }

        static RpcParam ReadParam(TdsReader r)
        {
            var p = new RpcParam { Name = r.BVarChar() };
            byte status = r.Byte();
            p.Output = (status & 0x01) != 0;
            p.IsDefault = (status & 0x02) != 0;
            int tiStart = r.Pos;
            byte type = r.Byte();
            int maxLen = 0; byte prec = 0, scale = 0;
            switch (type)
            {
                case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.MoneyN: case TdsType.DateTimN: case TdsType.Guid:
                    maxLen = r.Byte(); break;
                case TdsType.DecimalN: case TdsType.NumericN:
                    maxLen = r.Byte(); prec = r.Byte(); scale = r.Byte(); break;
                case TdsType.NVarChar: case TdsType.NChar: case TdsType.BigVarChar: case TdsType.BigChar:
                    maxLen = r.UShort(); r.Bytes(5); break;
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    maxLen = r.UShort(); break;
                case TdsType.NText: case TdsType.Text:
                    maxLen = r.Int(); r.Bytes(5); break;
                case TdsType.Image:
                    maxLen = r.Int(); break;
                case TdsType.Xml:
                    if (r.Byte() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                    break;
                case TdsType.DateN: break;
                case TdsType.TimeN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN: scale = r.Byte(); break;
                case TdsType.Int1: case TdsType.Bit: maxLen = 1; break;
                case TdsType.Int2: maxLen = 2; break;
                case TdsType.Int4: case TdsType.Flt4: case TdsType.DateTim4: case TdsType.Money4: maxLen = 4; break;
                case TdsType.Int8: case TdsType.Flt8: case TdsType.DateTime: case TdsType.Money: maxLen = 8; break;
                // Parameters of types missing from this switch, such as table-valued, sql_variant
                // and user-defined types, end here with error 8009. Real SQL Server accepts those
                // types.
                default: throw new TsqlException(8009, 16, 1, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter \"{p.Name}\": data type 0x{type:X2} is not supported by the stand-in.");
            }
            p.TypeInfo = new byte[r.Pos - tiStart];
            Buffer.BlockCopy(r.Raw, tiStart, p.TypeInfo, 0, p.TypeInfo.Length);
            ReadValue(r, type, maxLen, prec, scale, p);
            return p;
        }

        static void ReadValue(TdsReader r, byte type, int maxLen, byte prec, byte scale, RpcParam p)
        {
            switch (type)
            {
                case TdsType.IntN: case TdsType.Int1: case TdsType.Int2: case TdsType.Int4: case TdsType.Int8:
                {
                    int len = type == TdsType.IntN ? r.Byte() : maxLen;
                    p.Type = maxLen == 1 ? SqlType.TinyInt : maxLen == 2 ? SqlType.SmallInt : maxLen == 4 ? SqlType.Int : SqlType.BigInt;
                    if (len == 0) return;
                    var b = r.Bytes(len);
                    p.Value = len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                    return;
                }
                case TdsType.BitN: case TdsType.Bit:
                {
                    int len = type == TdsType.BitN ? r.Byte() : 1;
                    p.Type = SqlType.Bit;
                    if (len > 0) p.Value = r.Byte() != 0;
                    return;
                }
                case TdsType.FltN: case TdsType.Flt4: case TdsType.Flt8:
                {
                    int len = type == TdsType.FltN ? r.Byte() : maxLen;
                    p.Type = maxLen == 4 ? SqlType.Real : SqlType.Float;
                    if (len == 4) p.Value = BitConverter.ToSingle(r.Bytes(4), 0);
                    else if (len == 8) p.Value = BitConverter.ToDouble(r.Bytes(8), 0);
                    return;
                }
                case TdsType.MoneyN: case TdsType.Money: case TdsType.Money4:
                {
                    int len = type == TdsType.MoneyN ? r.Byte() : maxLen;
                    p.Type = maxLen == 4 ? new SqlType(TypeKind.SmallMoney) : SqlType.Money;
                    if (len == 4) p.Value = r.Int() / 10000m;
                    else if (len == 8) { long hi = r.Int(); long lo = r.UInt(); p.Value = ((hi << 32) | lo) / 10000m; }
                    return;
                }
                case TdsType.DateTimN: case TdsType.DateTime: case TdsType.DateTim4:
                {
                    int len = type == TdsType.DateTimN ? r.Byte() : maxLen;
                    p.Type = maxLen == 4 ? new SqlType(TypeKind.SmallDateTime) : SqlType.DateTime;
                    if (len == 8) { int days = r.Int(); uint ticks = r.UInt(); p.Value = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300)); }
                    else if (len == 4) { int days = r.UShort(); int mins = r.UShort(); p.Value = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); }
                    return;
                }
                case TdsType.DecimalN: case TdsType.NumericN:
                {
                    p.Type = new SqlType(TypeKind.Decimal, 0, prec, scale);
                    int len = r.Byte();
                    if (len == 0) return;
                    bool positive = r.Byte() == 1;
                    var mag = new byte[16];
                    var src = r.Bytes(len - 1);
                    Buffer.BlockCopy(src, 0, mag, 0, Math.Min(16, src.Length));
                    var d = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positive, scale);
                    p.Value = d;
                    return;
                }
                case TdsType.Guid:
                {
                    p.Type = SqlType.Guid;
                    int len = r.Byte();
                    if (len == 16) p.Value = new Guid(r.Bytes(16));
                    return;
                }
                case TdsType.NVarChar: case TdsType.NChar: case TdsType.BigVarChar: case TdsType.BigChar:
                {
                    bool unicode = type == TdsType.NVarChar || type == TdsType.NChar;
                    bool max = maxLen == 0xFFFF;
                    int chars = max ? -1 : unicode ? maxLen / 2 : maxLen;
                    p.Type = new SqlType(type == TdsType.NChar ? TypeKind.NChar : type == TdsType.BigChar ? TypeKind.Char : unicode ? TypeKind.NVarChar : TypeKind.VarChar, chars);
                    var bytes = max ? ReadPlp(r) : ReadUsBytes(r);
                    if (bytes != null) p.Value = unicode ? Encoding.Unicode.GetString(bytes) : Collation.Ansi.GetString(bytes);
                    return;
                }
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                {
                    bool max = maxLen == 0xFFFF;
                    p.Type = new SqlType(type == TdsType.BigBinary ? TypeKind.Binary : TypeKind.VarBinary, max ? -1 : maxLen);
                    p.Value = max ? ReadPlp(r) : ReadUsBytes(r);
                    return;
                }
                case TdsType.NText: case TdsType.Text: case TdsType.Image:
                {
                    p.Type = type == TdsType.NText ? new SqlType(TypeKind.NText, -1) : type == TdsType.Text ? new SqlType(TypeKind.Text, -1) : new SqlType(TypeKind.Image, -1);
                    int len = r.Int();
                    if (len < 0) return;
                    var bytes = r.Bytes(len);
                    p.Value = type == TdsType.NText ? Encoding.Unicode.GetString(bytes) : type == TdsType.Text ? Collation.Ansi.GetString(bytes) : (object)bytes;
                    return;
                }
                case TdsType.Xml:
                {
                    p.Type = SqlType.Xml;
                    var bytes = ReadPlp(r);
                    if (bytes != null)
                    {
                        int off = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? 2 : 0;
                        p.Value = Encoding.Unicode.GetString(bytes, off, bytes.Length - off);
                    }
                    return;
                }
                case TdsType.DateN:
                {
                    p.Type = SqlType.Date;
                    int len = r.Byte();
                    if (len == 3) p.Value = ReadDays(r);
                    return;
                }
                case TdsType.TimeN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN:
                {
                    p.Type = new SqlType(type == TdsType.TimeN ? TypeKind.Time : type == TdsType.DateTime2N ? TypeKind.DateTime2 : TypeKind.DateTimeOffset, 0, 0, scale);
                    int len = r.Byte();
                    if (len == 0) return;
                    int tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    long v = 0;
                    var tb = r.Bytes(tlen);
                    for (int i = tlen - 1; i >= 0; i--) v = (v << 8) | tb[i];
                    long ticks = v * (long)Math.Pow(10, 7 - scale);
                    if (type == TdsType.TimeN) { p.Value = new TimeSpan(ticks); return; }
                    var date = ReadDays(r).AddTicks(ticks);
                    if (type == TdsType.DateTime2N) { p.Value = date; return; }
                    short offset = (short)r.UShort();
                    p.Value = new DateTimeOffset(date.AddMinutes(offset), TimeSpan.FromMinutes(offset));
                    return;
                }
            }
        }

        static DateTime ReadDays(TdsReader r)
        {
            int days = r.Byte() | (r.Byte() << 8) | (r.Byte() << 16);
            return DateTime.MinValue.AddDays(days);
        }

        static byte[] ReadUsBytes(TdsReader r)
        {
            int len = r.UShort();
            return len == 0xFFFF ? null : r.Bytes(len);
        }

        static byte[] ReadPlp(TdsReader r)
        {
            long total = r.Long();
            if (total == -1) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = r.Int();
                if (chunk == 0) break;
                ms.Write(r.Raw, r.Pos, chunk);
                r.Pos += chunk;
            }
            return ms.ToArray();
        }
    }

    /// <summary>What LOGIN7 carries that the stand-in uses.</summary>
    sealed class Login7
    {
        public int PacketSize; public string HostName, UserName, Password, AppName, ServerName, Database; public bool Integrated;

        public static Login7 Parse(byte[] d)
        {
            var l = new Login7 { PacketSize = BitConverter.ToInt32(d, 8) };
            byte flags2 = d[25];
            l.Integrated = (flags2 & 0x80) != 0;
            string Str(int at)
            {
                int off = BitConverter.ToUInt16(d, at), len = BitConverter.ToUInt16(d, at + 2);
                return Encoding.Unicode.GetString(d, off, len * 2);
            }
            l.HostName = Str(36);
            l.UserName = Str(40);
            int poff = BitConverter.ToUInt16(d, 44), plen = BitConverter.ToUInt16(d, 46);
            var pw = new byte[plen * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                byte b = (byte)(d[poff + i] ^ 0xA5);
                pw[i] = (byte)((b >> 4) | (b << 4));
            }
            l.Password = Encoding.Unicode.GetString(pw);
            l.AppName = Str(48);
            l.ServerName = Str(52);
            l.Database = Str(68);
            return l;
        }
    }
}
