// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1 (port the first
// argument, 1433 by default), speaks the part of TDS that System.Data.SqlClient uses (PRELOGIN
// without encryption, LOGIN7, SQL batches and sp_executesql calls), and hands each statement to
// SQLite in a data file (the second argument, CrashDB.sqlite by default); a new data file gets
// Schema.sql first. The database and dbo parts of a name are dropped, as SQLite can't read them.
// Integers that fit come back as INT, other integers as BIGINT, anything else as NVARCHAR, and a
// failed statement as a SQL error. Logins are taken without a check.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        private static readonly Regex m_regSchemaName = new Regex(@"(?:(?:\[[^\]\r\n]*\]|\w+)\.)?(?:\[dbo\]|\bdbo)\.", RegexOptions.IgnoreCase);
        private static readonly object m_lock = new object();
        private static string m_strConnection;

        static void Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string strDataFile = args.Length > 1 ? args[1] : "CrashDB.sqlite";
            bool bNewFile = !File.Exists(strDataFile);
            m_strConnection = "Data Source=" + strDataFile;
            if (bNewFile)
            {
                using (SqliteConnection conn = new SqliteConnection(m_strConnection))
                using (SqliteCommand cmd = new SqliteCommand(m_regSchemaName.Replace(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Schema.sql"), ""), conn))
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}, data file {1}", iPort, Path.GetFullPath(strDataFile));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] msg;
                while ((msg = ReadMessage(stream, out type)) != null)
                {
                    // Message types other than these four get no reply, while SQL Server answers
                    // an attention (cancel) message with an acknowledging DONE.
                    if (type == 0x12) // PRELOGIN: VERSION 15.0, ENCRYPTION 2 (not supported)
                        Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                    else if (type == 0x10) // LOGIN7
                        Send(stream, LoginAck());
                    else if (type == 0x01) // SQL batch, after its ALL_HEADERS
                    {
                        // The ALL_HEADERS block, transaction descriptor included, is skipped
                        // unread, whereas SQL Server uses it to run the batch in the client's
                        // transaction.
                        int iHeaders = BitConverter.ToInt32(msg, 0);
                        Send(stream, Run(Encoding.Unicode.GetString(msg, iHeaders, msg.Length - iHeaders), new List<SqliteParameter>(), 0xFD));
                    }
                    else if (type == 0x03) // RPC
                        Send(stream, Rpc(msg));
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                msg.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return msg.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            // Packets are capped at 4096 bytes, header included, whatever size the login asked
            // for; SQL Server uses the negotiated packet size.
            const int PacketData = 4088;
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += PacketData)
            {
                int len = Math.Min(PacketData, data.Length - offset);
                bool bLast = offset + len >= data.Length;
                byte[] header = { 0x04, (byte)(bLast ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, len);
                if (bLast)
                    break;
            }
        }

        private static byte[] LoginAck()
        {
            TokenWriter w = new TokenWriter();
            byte[] name = Encoding.Unicode.GetBytes("SqlServer");
            w.Byte(0xAD);
            w.UShort(1 + 4 + 1 + name.Length + 4);
            w.Bytes(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            w.Bytes(name);
            w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Bytes(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // ENVCHANGE: the default collation, which the client writes string parameters with
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        // sp_executesql (procedure id 10): the statement, its declarations, then the named values.
        private static byte[] Rpc(byte[] msg)
        {
            int pos = BitConverter.ToInt32(msg, 0);
            // Any procedure other than sp_executesql by id gets an error here, where SQL Server
            // would run it.
            if (BitConverter.ToUInt16(msg, pos) != 0xFFFF || BitConverter.ToUInt16(msg, pos + 2) != 10)
                return Error("Only sp_executesql is served", 0xFE);
            pos += 6;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            try
            {
                while (pos < msg.Length)
                {
                    string strName = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
                    pos += 1 + msg[pos] * 2 + 1;
                    parameters.Add(new SqliteParameter(strName, ReadValue(msg, ref pos)));
                }
            }
            catch (NotSupportedException ex)
            {
                return Error(ex.Message, 0xFE);
            }
            if (parameters.Count < 2)
                return Error("sp_executesql takes a statement", 0xFE);
            string strSql = parameters[0].Value as string;
            parameters.RemoveRange(0, 2);
            return Run(strSql, parameters, 0xFE);
        }

        private static object ReadValue(byte[] msg, ref int pos)
        {
            byte type = msg[pos++];
            if (type == 0x26) // INTN
            {
                int len = msg[pos + 1];
                pos += 2 + len;
                if (len == 0)
                    return DBNull.Value;
                long value = 0;
                for (int i = len - 1; i >= 0; i--)
                    value = (value << 8) | msg[pos - len + i];
                return len == 8 ? value : (len == 1 ? (byte)value : (len == 2 ? (short)value : (int)value));
            }
            // Only INTN and NVARCHAR parameters are read, and any other type fails the call, where
            // SQL Server accepts the other parameter types too.
            if (type != 0xE7) // NVARCHAR
                throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not served", type));
            bool bPlp = BitConverter.ToUInt16(msg, pos) == 0xFFFF;
            pos += 2 + 5;
            if (!bPlp)
            {
                int len = BitConverter.ToUInt16(msg, pos);
                pos += 2;
                if (len == 0xFFFF)
                    return DBNull.Value;
                pos += len;
                return Encoding.Unicode.GetString(msg, pos - len, len);
            }
            bool bNull = BitConverter.ToUInt64(msg, pos) == ulong.MaxValue;
            pos += 8;
            if (bNull)
                return DBNull.Value;
            MemoryStream text = new MemoryStream();
            for (int len; (len = BitConverter.ToInt32(msg, pos)) != 0; pos += len)
            {
                pos += 4;
                text.Write(msg, pos, len);
            }
            pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static byte[] Run(string strSql, List<SqliteParameter> parameters, byte doneToken)
        {
            List<string> names = new List<string>();
            List<object[]> rows = new List<object[]>();
            int iAffected;
            try
            {
                // Statements from all connections run one at a time; SQL Server runs them
                // concurrently.
                lock (m_lock)
                {
                    // Each statement gets a new SQLite connection, so nothing a batch sets up
                    // (temporary tables, an open transaction) carries over to the next batch on
                    // the same TDS connection, unlike a SQL Server session.
                    using (SqliteConnection conn = new SqliteConnection(m_strConnection))
                    using (SqliteCommand cmd = new SqliteCommand(m_regSchemaName.Replace(strSql, ""), conn))
                    {
                        conn.Open();
                        cmd.Parameters.AddRange(parameters.ToArray());
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                                names.Add(reader.GetName(i));
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                    row[i] = StoredValue(reader, i);
                                rows.Add(row);
                            }
                            reader.Close();
                            iAffected = reader.RecordsAffected;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message, doneToken);
            }

            // Only the first result set is sent, and one DONE ends the batch; SQL Server sends
            // every statement's results, each with its own DONE.
            TokenWriter w = new TokenWriter();
            if (names.Count == 0)
            {
                w.Done(doneToken, 0x10, Math.Max(iAffected, 0));
                return w.ToArray();
            }

            // Per column: 4 for INT, 8 for BIGINT, 0 for NVARCHAR.
            int[] intSize = new int[names.Count];
            w.Byte(0x81);
            w.UShort(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                bool bText = rows.Any(r => r[i] != null && !(r[i] is long));
                bool bBig = rows.Any(r => r[i] is long && ((long)r[i] < int.MinValue || (long)r[i] > int.MaxValue));
                intSize[i] = bText ? 0 : (bBig ? 8 : 4);
                w.Bytes(new byte[] { 0, 0, 0, 0, 0x01, 0 }); // user type, flags: nullable
                if (intSize[i] > 0)
                    w.Bytes(new byte[] { 0x26, (byte)intSize[i] });
                else
                    w.Bytes(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // max 8000 bytes, collation
                w.BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (intSize[i] > 0)
                    {
                        w.Byte((byte)(row[i] == null ? 0 : intSize[i]));
                        if (row[i] != null)
                            w.Bytes(intSize[i] == 4 ? BitConverter.GetBytes((int)(long)row[i]) : BitConverter.GetBytes((long)row[i]));
                    }
                    else if (row[i] == null)
                        w.UShort(0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.UShort(text.Length);
                        w.Bytes(text);
                    }
                }
            }
            w.Done(doneToken, 0x10, rows.Count);
            return w.ToArray();
        }

        // Mono.Data.Sqlite converts a value by its column's declared type; a DATETIME column may
        // hold text that doesn't parse, so such a value is read as the text it is.
        private static object StoredValue(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;
            try
            {
                object value = reader.GetValue(i);
                return value is int || value is short || value is byte ? Convert.ToInt64(value) : value;
            }
            catch (FormatException)
            {
                return reader.GetString(i);
            }
        }

        private static byte[] Error(string strMessage, byte doneToken)
        {
            TokenWriter w = new TokenWriter();
            byte[] text = Encoding.Unicode.GetBytes(strMessage);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            w.Byte(0xAA);
            w.UShort(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
            w.Bytes(BitConverter.GetBytes(50000));
            w.Bytes(new byte[] { 1, 16 }); // state, class
            w.UShort(strMessage.Length);
            w.Bytes(text);
            w.BVarChar("SqlServer");
            w.BVarChar("");
            w.Bytes(BitConverter.GetBytes(1));
            w.Done(doneToken, 0x02, 0);
            return w.ToArray();
        }

        private class TokenWriter
        {
            private MemoryStream m_stream = new MemoryStream();

            public void Byte(byte value) { m_stream.WriteByte(value); }
            public void Bytes(byte[] value) { m_stream.Write(value, 0, value.Length); }
            public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
            public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
            public byte[] ToArray() { return m_stream.ToArray(); }

            public void Done(byte token, int status, long rowCount)
            {
                Byte(token);
                UShort(status);
                UShort(0);
                Bytes(BitConverter.GetBytes(rowCount));
            }
        }
    }
}
