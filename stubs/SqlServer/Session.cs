using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static long lastTransaction;

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter writer;
        private DbConnection db;
        private int packetSize = 4096;
        private byte packetId;
        private long transaction;

        public Session(TcpClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.writer = new BinaryWriter(this.output);
        }

        public void Run()
        {
            try
            {
                this.db = Program.Open();
                byte[] header = new byte[8];
                while (this.ReadFully(header))
                {
                    byte type = header[0];
                    MemoryStream message = new MemoryStream();
                    if ((header[1] & 0x08) != 0 && this.transaction != 0)
                    {
                        this.EndTransaction(false, true);
                    }
                    while (true)
                    {
                        byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                        if (!this.ReadFully(body))
                        {
                            return;
                        }
                        message.Write(body, 0, body.Length);
                        if ((header[1] & 0x01) != 0 || !this.ReadFully(header))
                        {
                            break;
                        }
                    }
                    this.Handle(type, message.ToArray());
                    this.Send();
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is SocketException || e is ObjectDisposedException))
                {
                    Console.WriteLine("connection ended: " + e);
                }
            }
            finally
            {
                if (this.transaction != 0)
                {
                    this.EndTransaction(false, true);
                }
                this.db?.Dispose();
                this.client.Close();
            }
        }

        private void Handle(byte type, byte[] message)
        {
            if (type == 0x12)
            {
                this.writer.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF, 11, 0, 0x1B, 0x59, 0, 0, 2, 0, 0, 0, 0, 0, 0 });
            }
            else if (type == 0x10)
            {
                this.Login(message);
            }
            else if (type == 0x01)
            {
                this.Execute(new Reader(message, true).Rest(), new List<KeyValuePair<string, object>>(), false);
            }
            else if (type == 0x03)
            {
                this.Rpc(new Reader(message, true));
            }
            else if (type == 0x0E)
            {
                this.TransactionRequest(new Reader(message, true));
            }
            else if (type == 0x06)
            {
                this.Done(0xFD, 0x20, 0, 0);
            }
            else
            {
                this.Error("TDS message type " + type + " is not supported");
                this.Done(0xFD, 0x02, 0, 0);
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                if ((n = this.stream.Read(buffer, done, buffer.Length - done)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Send()
        {
            byte[] data = this.output.ToArray();
            this.output.SetLength(0);
            for (int offset = 0, length; offset < data.Length; offset += length)
            {
                length = Math.Min(this.packetSize - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 0x33;
                packet[6] = ++this.packetId;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                this.stream.Write(packet, 0, packet.Length);
            }
        }

        private void Login(byte[] message)
        {
            int size = BitConverter.ToInt32(message, 8);
            size = size >= 512 && size <= 32767 ? size : 4096;
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            this.EnvChange(1, Encoding.Unicode.GetBytes(database.Length > 0 ? database : "master"), Encoding.Unicode.GetBytes("master"));
            this.EnvChange(7, Collation, new byte[0]);
            this.EnvChange(2, Encoding.Unicode.GetBytes("us_english"), new byte[0]);
            long start = this.Begin(0xAD);
            this.writer.Write(new byte[] { 1, 0x74, 0, 0, 4, 20 });
            this.writer.Write(Encoding.Unicode.GetBytes("Microsoft SQL Server"));
            this.writer.Write(new byte[] { 11, 0, 0x1B, 0x59 });
            this.End(start);
            this.EnvChange(4, Encoding.Unicode.GetBytes(size.ToString(CultureInfo.InvariantCulture)), Encoding.Unicode.GetBytes("4096"));
            this.Done(0xFD, 0, 0, 0);
            this.Send();
            this.packetSize = size;
        }

        private void Rpc(Reader reader)
        {
            while (!reader.AtEnd)
            {
                int nameLength = reader.U16();
                string procedure = nameLength == 0xFFFF ? reader.U16().ToString(CultureInfo.InvariantCulture) : reader.Chars(nameLength);
                reader.U16();
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                try
                {
                    while (!reader.AtEnd && reader.Next != 0xFF && reader.Next != 0x80)
                    {
                        string name = reader.Chars(reader.U8());
                        reader.U8();
                        parameters.Add(new KeyValuePair<string, object>(name, reader.Value()));
                    }
                    if (procedure != "10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
                    {
                        throw new NotSupportedException("procedure " + procedure + " is not supported");
                    }
                }
                catch (Exception e)
                {
                    this.Error(e.Message);
                    this.Done(0xFE, 0x02, 0, 0);
                    return;
                }
                reader.Position++;
                this.Execute(Convert.ToString(parameters[0].Value, CultureInfo.InvariantCulture), parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), true);
            }
        }

        private void TransactionRequest(Reader reader)
        {
            int request = reader.U16();
            try
            {
                if (request == 5)
                {
                    this.BeginTransaction();
                }
                else if (request == 7 || request == 8)
                {
                    reader.Chars(reader.U8());
                    this.EndTransaction(request == 7, false);
                    if (!reader.AtEnd && reader.U8() == 1)
                    {
                        this.BeginTransaction();
                    }
                }
                this.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                this.Error(e.Message);
                this.Done(0xFD, 0x02, 0, 0);
            }
        }

        private void BeginTransaction()
        {
            if (this.transaction != 0)
            {
                throw new InvalidOperationException("a transaction is already open on this connection");
            }
            this.Run("BEGIN", new List<KeyValuePair<string, object>>(), out int command);
            this.transaction = Interlocked.Increment(ref lastTransaction);
            this.EnvChange(8, BitConverter.GetBytes(this.transaction), new byte[0]);
        }

        private void EndTransaction(bool commit, bool reset)
        {
            try
            {
                this.Run(commit ? "COMMIT" : "ROLLBACK", new List<KeyValuePair<string, object>>(), out int command);
            }
            catch (Exception)
            {
                if (commit)
                {
                    throw;
                }
            }
            if (!reset)
            {
                this.EnvChange((byte)(commit ? 9 : 10), new byte[0], BitConverter.GetBytes(this.transaction));
            }
            this.transaction = 0;
        }

        private void Execute(string text, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            List<string> statements = Sql.Split(text);
            bool failed = false;
            for (int i = 0; i < statements.Count && !failed; i++)
            {
                try
                {
                    long count = this.Run(Sql.Translate(statements[i]), parameters, out int command);
                    int more = rpc || i < statements.Count - 1 ? 0x01 : 0x00;
                    this.Done((byte)(rpc ? 0xFF : 0xFD), more | (count >= 0 ? 0x10 : 0), command, count);
                }
                catch (Exception e)
                {
                    this.Error(e.Message);
                    failed = true;
                }
            }
            if (rpc && !failed)
            {
                this.writer.Write((byte)0x79);
                this.writer.Write(0);
            }
            if (rpc || failed || statements.Count == 0)
            {
                this.Done((byte)(rpc ? 0xFE : 0xFD), failed ? 0x02 : 0x00, 0, 0);
            }
        }

        private long Run(string sql, List<KeyValuePair<string, object>> parameters, out int command)
        {
            string verb = sql.Split(new[] { ' ', '\t', '\r', '\n', '(' }, 2)[0].ToUpperInvariant();
            command = verb == "SELECT" ? 0xC1 : verb == "INSERT" || verb == "REPLACE" || verb == "WITH" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0;
            if (verb == "SET")
            {
                return -1;
            }
            using (DbCommand dbCommand = this.db.CreateCommand())
            {
                dbCommand.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    DbParameter p = dbCommand.CreateParameter();
                    p.ParameterName = parameter.Key;
                    p.Value = parameter.Value;
                    dbCommand.Parameters.Add(p);
                }
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        return command == 0 ? -1 : reader.RecordsAffected;
                    }
                    command = 0xC1;
                    return this.Result(reader);
                }
            }
        }

        private long Result(DbDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            Column[] columns = new Column[reader.FieldCount];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = new Column(reader.GetName(i), reader.GetDataTypeName(i), rows, i);
            }
            MemoryStream data = new MemoryStream();
            foreach (object[] row in rows)
            {
                data.WriteByte(0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i].Write(new BinaryWriter(data), row[i]);
                }
            }
            this.writer.Write((byte)0x81);
            this.writer.Write((ushort)columns.Length);
            foreach (Column column in columns)
            {
                this.writer.Write(0);
                this.writer.Write((ushort)0x0009);
                this.writer.Write(column.Type);
                if (column.Type == 0x22)
                {
                    this.writer.Write(int.MaxValue);
                    this.writer.Write(new byte[] { 1, 1, 0, (byte)'T', 0 });
                }
                else if (column.Type == 0xE7 || column.Type == 0xA5)
                {
                    this.writer.Write((ushort)(column.Size < 0 ? 0xFFFF : column.Size * 2));
                    this.writer.Write(column.Type == 0xE7 ? Collation : new byte[0]);
                }
                else
                {
                    this.writer.Write((byte)column.Size);
                }
                this.writer.Write((byte)column.Name.Length);
                this.writer.Write(Encoding.Unicode.GetBytes(column.Name));
            }
            this.writer.Write(data.ToArray());
            return rows.Count;
        }

        private long Begin(byte token)
        {
            this.writer.Write(token);
            this.writer.Write((ushort)0);
            return this.output.Position;
        }

        private void End(long start)
        {
            long end = this.output.Position;
            this.output.Position = start - 2;
            this.writer.Write((ushort)(end - start));
            this.output.Position = end;
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            int unit = type <= 4 ? 2 : 1;
            long start = this.Begin(0xE3);
            this.writer.Write(type);
            this.writer.Write((byte)(newValue.Length / unit));
            this.writer.Write(newValue);
            this.writer.Write((byte)(oldValue.Length / unit));
            this.writer.Write(oldValue);
            this.End(start);
        }

        private void Done(byte token, int status, int command, long count)
        {
            this.writer.Write(token);
            this.writer.Write((ushort)status);
            this.writer.Write((ushort)command);
            this.writer.Write(Math.Max(0, count));
        }

        private void Error(string message)
        {
            message = message.Replace("\r", "").Replace("\n", " ");
            message = message.Substring(0, Math.Min(message.Length, 4000));
            long start = this.Begin(0xAA);
            this.writer.Write(50000);
            this.writer.Write(new byte[] { 1, 16 });
            this.writer.Write((ushort)message.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(message));
            this.writer.Write(new byte[] { 1, (byte)'S', 0, 0, 1, 0, 0, 0 });
            this.End(start);
        }
    }

    public sealed class Column
    {
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

        private static readonly Dictionary<string, int[]> Declared = new Dictionary<string, int[]>
        {
            { "int", new[] { 0x26, 4 } }, { "smallint", new[] { 0x26, 2 } }, { "tinyint", new[] { 0x26, 1 } }, { "bigint", new[] { 0x26, 8 } },
            { "bit", new[] { 0x68, 1 } }, { "real", new[] { 0x6D, 4 } }, { "float", new[] { 0x6D, 8 } }, { "uniqueidentifier", new[] { 0x24, 16 } },
            { "datetime", new[] { 0x6F, 8 } }, { "smalldatetime", new[] { 0x6F, 8 } }, { "date", new[] { 0x6F, 8 } }, { "datetime2", new[] { 0x6F, 8 } },
            { "image", new[] { 0x22, 0 } }, { "varbinary", new[] { 0xA5, -1 } }, { "binary", new[] { 0xA5, -1 } }, { "blob", new[] { 0xA5, -1 } },
            { "nvarchar", new[] { 0xE7, 0 } }, { "varchar", new[] { 0xE7, 0 } }, { "nchar", new[] { 0xE7, 0 } }, { "char", new[] { 0xE7, 0 } },
            { "text", new[] { 0xE7, -1 } }, { "ntext", new[] { 0xE7, -1 } },
        };

        public Column(string name, string declared, List<object[]> rows, int index)
        {
            this.Name = name ?? "";
            string type = (declared ?? "").ToLowerInvariant();
            int paren = type.IndexOf('(');
            int[] known;
            object sample = rows.Find(row => row[index] != null)?[index];
            if (Declared.TryGetValue((paren < 0 ? type : type.Substring(0, paren)).Trim(), out known))
            {
                this.Type = (byte)known[0];
                this.Size = known[0] != 0xE7 || known[1] != 0 ? known[1] : paren > 0 && int.TryParse(type.Substring(paren + 1).TrimEnd(')', ' '), out int length) && length <= 4000 ? length : -1;
            }
            else if (sample is long || sample is int || sample is short || sample is byte)
            {
                bool wide = rows.Exists(row => row[index] is long && (long)row[index] != (int)(long)row[index]);
                this.Type = 0x26;
                this.Size = wide ? 8 : 4;
            }
            else
            {
                this.Type = (byte)(sample is double || sample is float || sample is decimal ? 0x6D : sample is DateTime ? 0x6F : sample is bool ? 0x68 : sample is Guid ? 0x24 : sample is byte[] ? 0xA5 : 0xE7);
                this.Size = this.Type == 0x6D || this.Type == 0x6F ? 8 : this.Type == 0x68 ? 1 : this.Type == 0x24 ? 16 : this.Type == 0xA5 ? -1 : 4000;
            }
            if (this.Type == 0xE7 && this.Size > 0 && rows.Exists(row => row[index] != null && Text(row[index]).Length > this.Size))
            {
                this.Size = -1;
            }
        }

        public string Name { get; private set; }

        public byte Type { get; private set; }

        public int Size { get; private set; }

        public void Write(BinaryWriter writer, object value)
        {
            if (value == null)
            {
                writer.Write(this.Size < 0 ? BitConverter.GetBytes(-1L) : this.Type == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[1]);
                return;
            }
            if (this.Type != 0xE7 && this.Type != 0xA5 && this.Type != 0x22)
            {
                writer.Write((byte)this.Size);
            }
            switch (this.Type)
            {
                case 0x26:
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, this.Size);
                    break;
                case 0x68:
                    writer.Write((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                    break;
                case 0x6D:
                    double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    writer.Write(this.Size == 4 ? BitConverter.GetBytes((float)number) : BitConverter.GetBytes(number));
                    break;
                case 0x6F:
                    DateTime time = value is DateTime ? (DateTime)value : DateTime.Parse(Text(value), CultureInfo.InvariantCulture);
                    long ticks = (long)Math.Round(time.TimeOfDay.Ticks * 3 / 100000.0);
                    writer.Write((time.Date - Epoch1900).Days + (ticks >= 25920000 ? 1 : 0));
                    writer.Write((uint)(ticks >= 25920000 ? 0 : ticks));
                    break;
                case 0x24:
                    writer.Write((value is Guid ? (Guid)value : value is byte[] ? new Guid((byte[])value) : Guid.Parse(Text(value))).ToByteArray());
                    break;
                case 0x22:
                    writer.Write((byte)16);
                    writer.Write(new byte[24]);
                    writer.Write(Binary(value).Length);
                    writer.Write(Binary(value));
                    break;
                default:
                    byte[] bytes = this.Type == 0xE7 ? Encoding.Unicode.GetBytes(Text(value)) : Binary(value);
                    if (this.Size >= 0)
                    {
                        writer.Write((ushort)bytes.Length);
                    }
                    else
                    {
                        writer.Write((long)bytes.Length);
                        writer.Write(bytes.Length == 0 ? new byte[0] : BitConverter.GetBytes(bytes.Length));
                    }
                    writer.Write(bytes);
                    writer.Write(this.Size < 0 ? new byte[4] : new byte[0]);
                    break;
            }
        }

        private static string Text(object value)
        {
            return value is DateTime ? Reader.FormatDate((DateTime)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static byte[] Binary(object value)
        {
            return value as byte[] ?? Encoding.UTF8.GetBytes(Text(value));
        }
    }
}
