// Stand-in for SQL Server (TDS 7.4 over SQLite), used to run and test AlveLix where no SQL Server can be had.
// Usage: SqlServer <port> <database file> [<file.sql> ...]
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        private const string SqliteType = "Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        private static string connectionString;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file> [<file.sql> ...]");
                return 2;
            }
            connectionString = "Data Source=" + Path.GetFullPath(args[1]) + ";Version=3;Default Timeout=30";
            using (DbConnection db = Open())
            {
                for (int i = 2; i < args.Length; i++)
                {
                    foreach (string statement in Sql.Split(File.ReadAllText(args[i])))
                    {
                        try
                        {
                            using (DbCommand command = db.CreateCommand())
                            {
                                command.CommandText = Sql.Translate(statement);
                                command.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(Path.GetFileName(args[i]) + ": skipped a statement: " + e.Message.Replace("\n", " "));
                        }
                    }
                }
            }
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            TcpListener listener = new TcpListener(IPAddress.IPv6Any, port);
            try
            {
                listener.Server.DualMode = true;
                listener.Start();
            }
            catch (Exception)
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            Console.WriteLine("SqlServer stand-in listening on port " + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        public static DbConnection Open()
        {
            DbConnection db = (DbConnection)Activator.CreateInstance(Type.GetType(SqliteType, true), connectionString);
            db.Open();
            return db;
        }
    }

    public static class Sql
    {
        private static readonly Regex GoLine = new Regex(@"\G[ \t]*GO[ \t]*(\r?\n|$)", RegexOptions.IgnoreCase);

        private static readonly Regex Tokens = new Regex(
            @"'(?:[^']|'')*'|\bN'(?:[^']|'')*'|\[dbo\]\.|\bdbo\.|\bTOP\s*\(\s*(@?\w+)\s*\)|\bTOP\s+(\d+)\b|\bserverproperty\s*\(\s*N?'EngineEdition'\s*\)",
            RegexOptions.IgnoreCase);

        public static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            bool code = false;
            for (int i = 0; i <= text.Length;)
            {
                Match go = i == 0 || (i < text.Length && text[i - 1] == '\n') ? GoLine.Match(text, i) : null;
                if (i == text.Length || text[i] == ';' || (go != null && go.Success))
                {
                    if (code)
                    {
                        statements.Add(current.ToString());
                    }
                    current.Clear();
                    code = false;
                    i += i == text.Length || text[i] == ';' ? 1 : go.Length;
                    continue;
                }
                char c = text[i];
                int start = i;
                bool quote = c == '\'' || c == '"' || c == '[';
                int end = quote ? text.IndexOf(c == '[' ? ']' : c, i + 1)
                    : c == '-' && i + 1 < text.Length && text[i + 1] == '-' ? text.IndexOf('\n', i) - 1
                    : c == '/' && i + 1 < text.Length && text[i + 1] == '*' ? text.IndexOf("*/", i + 2, StringComparison.Ordinal) + 1
                    : i;
                i = end < i ? text.Length : end + 1;
                code |= quote || (end == start && !char.IsWhiteSpace(c));
                current.Append(text, start, i - start);
            }
            return statements;
        }

        public static string Translate(string statement)
        {
            string sql = Tokens.Replace(statement.Trim(), m =>
                m.Value[0] == '\'' ? m.Value
                : m.Value.Length > 1 && m.Value[1] == '\'' ? m.Value.Substring(1)
                : m.Groups[1].Success || m.Groups[2].Success ? "\u0001" + m.Groups[1].Value + m.Groups[2].Value + "\u0002"
                : m.Value.StartsWith("server", StringComparison.OrdinalIgnoreCase) ? "3" : "");
            for (int p; (p = sql.IndexOf('\u0001')) >= 0;)
            {
                int q = sql.IndexOf('\u0002', p);
                string limit = " LIMIT " + sql.Substring(p + 1, q - p - 1) + " ";
                sql = sql.Remove(p, q - p + 1);
                int depth = 0;
                int i = p;
                for (; i < sql.Length && !(sql[i] == ')' && depth-- == 0); i++)
                {
                    depth += sql[i] == '(' ? 1 : 0;
                    i = sql[i] != '\'' ? i : sql.IndexOf('\'', i + 1) < 0 ? sql.Length - 1 : sql.IndexOf('\'', i + 1);
                }
                sql = sql.Insert(i, limit);
            }
            return sql;
        }
    }

    public sealed class Reader
    {
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

        private readonly byte[] buffer;

        public Reader(byte[] buffer, bool allHeaders)
        {
            this.buffer = buffer;
            this.Position = allHeaders ? BitConverter.ToInt32(buffer, 0) : 0;
        }

        public int Position { get; set; }

        public bool AtEnd => this.Position >= this.buffer.Length;

        public byte Next => this.buffer[this.Position];

        public static string FormatDate(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        public byte U8() => this.buffer[this.Position++];

        public int U16() => BitConverter.ToUInt16(this.Bytes(2), 0);

        public int I32() => BitConverter.ToInt32(this.Bytes(4), 0);

        public string Chars(int count) => Encoding.Unicode.GetString(this.Bytes(count * 2));

        public string Rest() => this.Chars((this.buffer.Length - this.Position) / 2);

        public byte[] Bytes(int count)
        {
            if (count < 0 || this.Position + count > this.buffer.Length)
            {
                throw new InvalidDataException("malformed TDS message");
            }
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(this.buffer, this.Position, bytes, 0, count);
            this.Position += count;
            return bytes;
        }

        public object Value()
        {
            byte type = this.U8();
            int scale = 0;
            byte[] d;
            if (Array.IndexOf(new byte[] { 0x24, 0x26, 0x28, 0x2A, 0x68, 0x6A, 0x6C, 0x6D, 0x6F }, type) >= 0)
            {
                scale = type == 0x6A || type == 0x6C ? this.Bytes(3)[2] : type == 0x28 ? 0 : this.U8();
                d = this.Bytes(this.U8());
                if (d.Length == 0)
                {
                    return DBNull.Value;
                }
            }
            else if (type == 0xA5 || type == 0xA7 || type == 0xAD || type == 0xAF || type == 0xE7 || type == 0xEF)
            {
                int max = this.U16();
                this.Position += type == 0xA5 || type == 0xAD ? 0 : 5;
                int length = max == 0xFFFF ? 0 : this.U16();
                d = max == 0xFFFF ? this.Plp() : length == 0xFFFF ? null : this.Bytes(length);
            }
            else if (type == 0x22 || type == 0x23 || type == 0x63)
            {
                this.Position += type == 0x22 ? 4 : 9;
                int length = this.I32();
                d = length == -1 ? null : this.Bytes(length);
            }
            else
            {
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
            }
            switch (d == null ? 0 : type)
            {
                case 0:
                    return DBNull.Value;
                case 0x26: case 0x68:
                    return d.Length == 1 ? d[0] : d.Length == 2 ? BitConverter.ToInt16(d, 0) : d.Length == 4 ? BitConverter.ToInt32(d, 0) : BitConverter.ToInt64(d, 0);
                case 0x6D:
                    return d.Length == 4 ? BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x6F:
                    return FormatDate(Epoch1900.AddDays(BitConverter.ToInt32(d, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(d, 4) * 100000L / 3.0)));
                case 0x24:
                    return new Guid(d).ToString();
                case 0x6A: case 0x6C:
                    return (double)new decimal(BitConverter.ToInt32(d, 1), d.Length > 5 ? BitConverter.ToInt32(d, 5) : 0, d.Length > 9 ? BitConverter.ToInt32(d, 9) : 0, d[0] == 0, (byte)scale);
                case 0x28: case 0x2A:
                    long units = 0;
                    for (int i = d.Length - 4; i >= 0; i--)
                    {
                        units = (units << 8) | d[i];
                    }
                    int days = d[d.Length - 3] | (d[d.Length - 2] << 8) | (d[d.Length - 1] << 16);
                    return FormatDate(new DateTime(days * TimeSpan.TicksPerDay + (units * (long)Math.Pow(10, 7 - scale))));
                case 0xE7: case 0xEF: case 0x63:
                    return Encoding.Unicode.GetString(d);
                case 0xA7: case 0xAF: case 0x23:
                    return Encoding.GetEncoding(28591).GetString(d);
                default:
                    return d;
            }
        }

        private byte[] Plp()
        {
            if (BitConverter.ToInt64(this.Bytes(8), 0) == -1)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            for (int chunk = this.I32(); chunk > 0; chunk = this.I32())
            {
                data.Write(this.Bytes(chunk), 0, chunk);
            }
            return data.ToArray();
        }
    }
}
