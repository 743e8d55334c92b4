// Stand-in for Microsoft SQL Server, which can't be had here. A console program that speaks TDS 7.4
// on 127.0.0.1 to System.Data.SqlClient: PRELOGIN (answered without encryption), LOGIN7 (the
// Initial Catalog picks one SQLite file <catalog>.db in the data folder), SQL batches, and RPC for
// stored procedures and sp_executesql. Each batch is rewritten from T-SQL for SQLite (TSql.cs) and
// run through Mono.Data.Sqlite (Catalog.cs); result sets, row counts and errors go back as TDS tokens.
//
//   mono SqlServer.exe <port> <data folder> [--load <catalog> <file.sql>]...
//
// --load runs a script (batches split on GO lines) into the catalog, creating it, before listening.
using System;
using System.Collections.Generic;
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
        public static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            int port = int.Parse(args[0]);
            Catalog.Folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Catalog.Folder);
            Catalog.RegisterFunctions();

            for (int i = 2; i + 2 < args.Length && args[i] == "--load"; i += 3)
            {
                using (Catalog catalog = Catalog.Open(args[i + 1], true))
                {
                    foreach (string batch in Regex.Split(File.ReadAllText(args[i + 2]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (batch.Trim() == "") continue;
                        try { catalog.Execute(batch, null); }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(args[i + 2] + ": " + ex.Message + "\n" + batch);
                            return 1;
                        }
                    }
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + port + ", data in " + Catalog.Folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new Session(client).Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: TDS packets in, token streams out.</summary>
    public class Session
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient client;
        readonly NetworkStream stream;
        Catalog catalog;

        public Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    // Attention is acknowledged without cancelling anything, because each batch
                    // has already run to its end before the next message is read. SQL Server
                    // instead stops the batch that is running.
                    if (type == PreLogin) SendPreLogin();
                    else if (type == Login7) Login(message);
                    else if (type == SqlBatch) Batch(message);
                    else if (type == Rpc) RemoteCall(message);
                    else if (type == Attention) Send(Done(0xFD, DoneAttention, 0));
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally
            {
                if (catalog != null) catalog.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] tokens)
        {
            // Responses always go out in 4096-byte packets, whatever packet size the login asked
            // for and the ENVCHANGE echoed back, whereas SQL Server uses the negotiated size.
            const int maxData = 4096 - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int count = Math.Min(maxData, tokens.Length - offset);
                bool last = offset + count >= tokens.Length;
                byte[] packet = new byte[count + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((count + 8) >> 8);
                packet[3] = (byte)(count + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(tokens, offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                offset += count;
            } while (offset < tokens.Length);
        }

        void SendPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator, then the data.
            byte[] data = { 11, 0, 0x0C, 0x38, 0, 0, /* encryption */ 2, /* instopt */ 0, /* thread */ 0, 0, 0, 0, /* mars */ 0 };
            byte[][] options = { new byte[] { 0, 0, 6 }, new byte[] { 1, 6, 1 }, new byte[] { 2, 7, 1 }, new byte[] { 3, 8, 4 }, new byte[] { 4, 12, 1 } };
            int headerLength = options.Length * 5 + 1;
            TokenWriter w = new TokenWriter();
            foreach (byte[] option in options)
            {
                w.Byte(option[0]);
                w.UShortBE(headerLength + option[1]);
                w.UShortBE(option[2]);
            }
            w.Byte(0xFF);
            w.Bytes(data);
            Send(w.ToArray());
        }

        void Login(byte[] message)
        {
            // Only the packet size and the database are read from LOGIN7, so the user name and
            // password are never checked and any login succeeds. SQL Server rejects a login it
            // does not know.
            int packetSize = BitConverter.ToInt32(message, 8);
            string database = Utf16(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70));
            if (database == "") database = "master";
            TokenWriter w = new TokenWriter();
            try
            {
                catalog = Catalog.Open(database, false);
            }
            catch (Exception)
            {
                w.Bytes(Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed."));
                w.Bytes(Done(0xFD, DoneError, 0));
                Send(w.ToArray());
                return;
            }
            w.Bytes(EnvChange(1, database, "master"));
            TokenWriter collation = new TokenWriter();
            collation.Byte(7); collation.Byte(5); collation.Bytes(Collation); collation.Byte(0);
            w.Byte(0xE3); w.UShort(collation.Length); w.Bytes(collation.ToArray());
            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
            w.Byte(0xAD); w.UShort(ack.Length); w.Bytes(ack.ToArray());
            w.Bytes(EnvChange(4, packetSize.ToString(), packetSize.ToString()));
            w.Bytes(Done(0xFD, 0, 0));
            Send(w.ToArray());
        }

        void Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            Respond(Utf16(message, start, (message.Length - start) / 2), null, false);
        }

        void RemoteCall(byte[] message)
        {
            TdsReader r = new TdsReader(message, BitConverter.ToInt32(message, 0));
            int nameLength = r.UShort();
            // Of the numbered system procedures, only ProcID 10 (sp_executesql) is recognised, and
            // any other ID leaves the name empty. SQL Server also serves sp_prepare, sp_execute
            // and the other numbered procedures.
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Utf16(nameLength);
            r.UShort();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<object> positional = new List<object>();
            while (!r.End)
            {
                string name = r.Utf16(r.Byte());
                // The parameter status flags are skipped, so output parameters are never sent
                // back, whereas SQL Server returns them as RETURNVALUE tokens.
                r.Byte();
                object value = r.Value();
                positional.Add(value);
                // Only named parameters reach an ordinary procedure call, so a value passed by
                // position alone is dropped here, although SQL Server accepts positional RPC
                // parameters.
                if (name != "") parameters[name] = value;
            }
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                Respond((string)positional[0], parameters, true);
            else
                Respond("exec " + procedure + " " + string.Join(",", parameters.Keys), parameters, true);
        }

        void Respond(string sql, Dictionary<string, object> parameters, bool inProcedure)
        {
            TokenWriter w = new TokenWriter();
            List<Result> results = new List<Result>();
            string error = null;
            try { catalog.Execute(sql, parameters, results); }
            catch (Exception ex) { error = ex.Message.Replace("SQLite error", "").Trim(); }

            byte doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                Result result = results[i];
                if (result.Columns != null) WriteTable(w, result);
                bool more = i < results.Count - 1 || error != null || inProcedure;
                w.Bytes(Done(doneToken, (ushort)(DoneCount | (more ? DoneMore : 0)), result.Count, result.Columns != null ? 0xC1 : 0xC5));
            }
            if (error != null)
            {
                // Every failure is reported as error 50000 with severity 16, carrying only the
                // message text. SQL Server gives each error its own number, such as 208 for an
                // unknown object, so code that tests SqlException.Number sees a different value
                // here.
                w.Bytes(Error(50000, 16, error));
                if (!inProcedure) w.Bytes(Done(0xFD, DoneError, 0));
            }
            if (inProcedure)
            {
                // The return status is always 0, not the value the procedure returns as it would
                // be under SQL Server.
                w.Byte(0x79); w.Int(0);
                w.Bytes(Done(0xFE, error != null ? DoneError : (ushort)0, 0));
            }
            else if (results.Count == 0 && error == null)
                w.Bytes(Done(0xFD, 0, 0));
            Send(w.ToArray());
        }

        static void WriteTable(TokenWriter w, Result result)
        {
            w.Byte(0x81);
            w.UShort(result.Columns.Count);
            foreach (Column column in result.Columns)
            {
                w.UInt(0);
                w.UShort(0x0001);
                switch (column.Type)
                {
                    case ColumnType.Int: w.Byte(0x26); w.Byte(4); break;
                    case ColumnType.BigInt: w.Byte(0x26); w.Byte(8); break;
                    case ColumnType.Bit: w.Byte(0x68); w.Byte(1); break;
                    case ColumnType.Float: w.Byte(0x6D); w.Byte(8); break;
                    case ColumnType.DateTime: w.Byte(0x6F); w.Byte(8); break;
                    // Every string column is described as nvarchar(max) and sent in chunks,
                    // whatever its declared type and length, where SQL Server would describe the
                    // real type and length.
                    default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); break;
                }
                w.BVarChar(column.Name);
            }
            foreach (object[] row in result.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    ColumnType type = result.Columns[i].Type;
                    if (value == null)
                    {
                        if (type == ColumnType.String) w.ULong(ulong.MaxValue);
                        else w.Byte(0);
                        continue;
                    }
                    switch (type)
                    {
                        case ColumnType.Int: w.Byte(4); w.Int((int)(long)value); break;
                        case ColumnType.BigInt: w.Byte(8); w.ULong((ulong)(long)value); break;
                        case ColumnType.Bit: w.Byte(1); w.Byte((byte)((bool)value ? 1 : 0)); break;
                        case ColumnType.Float: w.Byte(8); w.Bytes(BitConverter.GetBytes((double)value)); break;
                        case ColumnType.DateTime:
                            DateTime date = (DateTime)value;
                            long ticks = (long)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3);
                            int days = (date.Date - new DateTime(1900, 1, 1)).Days;
                            if (ticks >= 25920000) { ticks = 0; days++; }
                            w.Byte(8); w.Int(days); w.UInt((uint)ticks);
                            break;
                        default:
                            byte[] text = Encoding.Unicode.GetBytes((string)value);
                            w.ULong((ulong)text.Length);
                            if (text.Length > 0) { w.UInt(text.Length); w.Bytes(text); }
                            w.UInt(0);
                            break;
                    }
                }
            }
        }

        static byte[] Done(byte token, ushort status, long count, int command = 0xC1)
        {
            // SqlClient counts the rows of a DONE whose command is not a SELECT as rows affected.
            TokenWriter w = new TokenWriter();
            w.Byte(token); w.UShort(status); w.UShort(command); w.ULong((ulong)count);
            return w.ToArray();
        }

        static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            TokenWriter body = new TokenWriter();
            body.Byte(type); body.BVarChar(newValue); body.BVarChar(oldValue);
            TokenWriter w = new TokenWriter();
            w.Byte(0xE3); w.UShort(body.Length); w.Bytes(body.ToArray());
            return w.ToArray();
        }

        static byte[] Error(int number, byte severity, string text)
        {
            TokenWriter body = new TokenWriter();
            body.Int(number); body.Byte(1); body.Byte(severity);
            body.UShort(text.Length); body.Bytes(Encoding.Unicode.GetBytes(text));
            // The server name is fixed and the line number is always 1, whereas SQL Server reports
            // its own instance name and the line of the batch that failed.
            body.BVarChar("SqlServer"); body.BVarChar(""); body.Int(1);
            TokenWriter w = new TokenWriter();
            w.Byte(0xAA); w.UShort(body.Length); w.Bytes(body.ToArray());
            return w.ToArray();
        }

        static string Utf16(byte[] data, int offset, int chars)
        {
            return Encoding.Unicode.GetString(data, offset, chars * 2);
        }
    }

    /// <summary>Little-endian token bytes.</summary>
    public class TokenWriter
    {
        readonly MemoryStream data = new MemoryStream();
        public int Length { get { return (int)data.Length; } }
        public void Byte(byte b) { data.WriteByte(b); }
        public void Bytes(byte[] b) { data.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void UShortBE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void UInt(long v) { Bytes(BitConverter.GetBytes((uint)v)); }
        public void ULong(ulong v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return data.ToArray(); }
    }

    /// <summary>Reads RPC parameters as SqlClient sends the program's: int, bit, float, datetime,
    /// (n)varchar and varbinary, with their TYPE_INFO.</summary>
    public class TdsReader
    {
        readonly byte[] data;
        int position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool End { get { return position >= data.Length; } }
        public byte Byte() { return data[position++]; }
        public int UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public string Utf16(int chars) { position += chars * 2; return Encoding.Unicode.GetString(data, position - chars * 2, chars * 2); }
        byte[] Take(int count) { byte[] b = new byte[count]; Buffer.BlockCopy(data, position, b, 0, count); position += count; return b; }

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        byte[] b = Take(length);
                        if (type == 0x26) return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                        if (type == 0x68) return (long)b[0];
                        if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        return TdsDate(BitConverter.ToInt32(b, 0), BitConverter.ToUInt32(b, 4) / 300.0);
                    }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int maxLength = UShort();
                        if (type != 0xA5 && type != 0xAD) Take(5);
                        byte[] b;
                        if (maxLength == 0xFFFF)
                        {
                            ulong total = BitConverter.ToUInt64(Take(8), 0);
                            if (total == ulong.MaxValue) return null;
                            MemoryStream chunks = new MemoryStream();
                            int chunk;
                            while ((chunk = BitConverter.ToInt32(Take(4), 0)) != 0) chunks.Write(Take(chunk), 0, chunk);
                            b = chunks.ToArray();
                        }
                        else
                        {
                            int length = UShort();
                            if (length == 0xFFFF) return null;
                            b = Take(length);
                        }
                        if (type == 0xA5 || type == 0xAD) return b;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Default.GetString(b);
                    }
                default:
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        static string TdsDate(int days, double seconds)
        {
            return Catalog.FormatDate(new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(seconds * 1000)));
        }
    }
}
