// Stand-in for SQL Server, which can't be had here: a small TDS server on loopback that hands each
// SQL batch on to SQLite, one database file per Initial Catalog, and sends back the rows or the
// error. It speaks only what SqlClient needs for the diagnostics' calls: PRELOGIN without
// encryption, LOGIN7 (any login is accepted), SQL batches, and int or NULL values in results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Alnenex.Diagnostics.Stubs
{
    /// <summary>
    /// Arguments: the folder of the database files, then the port (1433 when none is given).
    /// </summary>
    public static class SqlServerStandIn
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : ".";
            var port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, databases in {1}", port, Path.GetFullPath(folder));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => new TdsSession(client, folder).Run());
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers each of them.
    /// </summary>
    internal sealed class TdsSession
    {
        private const byte PreLogin = 0x12;
        private const byte Login7 = 0x10;
        private const byte SqlBatch = 0x01;

        private readonly TcpClient m_Client;
        private readonly Stream m_Stream;
        private readonly string m_Folder;
        private int m_PacketSize = 4096;
        private SqliteConnection m_Database;

        public TdsSession(TcpClient client, string folder)
        {
            m_Client = client;
            m_Stream = client.GetStream();
            m_Folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                // Any other message type, such as an attention or an RPC request, is read and gets
                // no reply at all, whereas SQL Server answers every request it receives.
                while ((message = ReadMessage(out type)) != null)
                {
                    if (type == PreLogin)
                    {
                        Send(PreLoginReply());
                    }
                    else if (type == Login7)
                    {
                        Send(Login(message));
                    }
                    else if (type == SqlBatch)
                    {
                        Send(Batch(message));
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                m_Database?.Dispose();
                m_Client.Dispose();
            }
        }

        /// <summary>
        /// Reassembles the packets of one message; null when the client has closed.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = m_Stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply, split at the packet size that the client asked for.
        /// </summary>
        private void Send(byte[] payload)
        {
            var chunk = m_PacketSize - 8;
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
            {
                var length = Math.Min(chunk, payload.Length - offset);
                var last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                m_Stream.Write(packet, 0, packet.Length);
            }
        }

        private static byte[] PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; offsets from the start
            // of the payload, big-endian.
            return new byte[]
                       {
                           0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                           15, 0, 0, 0, 0, 0, 0x02, 0, 0
                       };
        }

        private byte[] Login(byte[] message)
        {
            m_PacketSize = BitConverter.ToInt32(message, 8);
            var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            // An empty catalog name opens master.db. The file is created if it is missing, since
            // SqliteConnection creates it by default, whereas SQL Server refuses a login to a
            // database that does not exist.
            m_Database = new SqliteConnection("Data Source=" + Path.Combine(m_Folder, (database.Length > 0 ? database : "master") + ".db"));
            m_Database.Open();
            m_Database.CreateFunction("DATEDIFF", (string part, string start, string end) => DateDiff(part, start, end));

            var reply = new TokenWriter();
            var programName = Encoding.Unicode.GetBytes("SQL Server stand-in");
            reply.Byte(0xAD);
            reply.UInt16(1 + 4 + 1 + programName.Length + 4);
            reply.Byte(1);
            reply.Bytes(0x74, 0x00, 0x00, 0x04);
            reply.Byte(programName.Length / 2);
            reply.Bytes(programName);
            reply.Bytes(15, 0, 0, 0);
            reply.Done(0, 0, 0);
            return reply.ToArray();
        }

        /// <summary>
        /// T-SQL's DATEDIFF for SECOND: the second boundaries crossed from start to end.
        /// </summary>
        private static long? DateDiff(string part, string start, string end)
        {
            // SQL Server's DATEDIFF accepts many date parts, such as year, day and minute; this
            // one throws for every part but SECOND.
            if (!part.Equals("SECOND", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("DATEDIFF supports only SECOND here, not " + part);
            }
            if (start == null || end == null)
            {
                return null;
            }
            // The result is a long, so a span past the int range comes back whole, whereas SQL
            // Server's DATEDIFF returns int and raises an overflow error. The strings are parsed
            // by DateTime.Parse with this process's culture, not by SQL Server's date rules.
            return DateTime.Parse(end).Ticks / TimeSpan.TicksPerSecond - DateTime.Parse(start).Ticks / TimeSpan.TicksPerSecond;
        }

        private byte[] Batch(byte[] message)
        {
            var headersLength = BitConverter.ToInt32(message, 0);
            var sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            // SQLite would read the date part as a column name; it is passed on as a string.
            sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", RegexOptions.IgnoreCase);
            var reply = new TokenWriter();
            try
            {
                using (var command = new SqliteCommand(sql, m_Database))
                using (var reader = command.ExecuteReader())
                {
                    var results = new List<ResultSet>();
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            results.Add(new ResultSet(reader));
                        }
                    }
                    while (reader.NextResult());
                    for (var i = 0; i < results.Count; i++)
                    {
                        results[i].Write(reply, i < results.Count - 1);
                    }
                    if (results.Count == 0)
                    {
                        // A batch without result columns gets a single DONE for all its
                        // statements, with SQLite's total changed-row count, whereas SQL Server
                        // sends one for each statement.
                        reply.Done(reader.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception e) when (e is SqliteException || e is NotSupportedException)
            {
                reply = new TokenWriter();
                reply.Error(e.Message);
            }
            return reply.ToArray();
        }
    }

    /// <summary>
    /// The rows of one result, read whole so that each column's int size is known before it is
    /// sent: 4 bytes when every value fits, which GetInt32 needs, else 8.
    /// </summary>
    internal sealed class ResultSet
    {
        private readonly string[] m_Names;
        private readonly int[] m_Sizes;
        private readonly List<long?[]> m_Rows = new List<long?[]>();

        public ResultSet(SqliteDataReader reader)
        {
            m_Names = new string[reader.FieldCount];
            m_Sizes = new int[reader.FieldCount];
            for (var i = 0; i < m_Names.Length; i++)
            {
                m_Names[i] = reader.GetName(i);
                m_Sizes[i] = 4;
            }
            while (reader.Read())
            {
                var row = new long?[m_Names.Length];
                for (var i = 0; i < row.Length; i++)
                {
                    var value = reader.GetValue(i);
                    if (value is DBNull)
                    {
                        continue;
                    }
                    if (!(value is long))
                    {
                        throw new NotSupportedException("Only int and NULL values are supported, not " + value.GetType().Name + " in column " + m_Names[i]);
                    }
                    row[i] = (long)value;
                    if (row[i] < int.MinValue || row[i] > int.MaxValue)
                    {
                        m_Sizes[i] = 8;
                    }
                }
                m_Rows.Add(row);
            }
        }

        public void Write(TokenWriter writer, bool more)
        {
            writer.Byte(0x81);
            writer.UInt16(m_Names.Length);
            for (var i = 0; i < m_Names.Length; i++)
            {
                writer.Bytes(0, 0, 0, 0, 0x09, 0x00, 0x26, (byte)m_Sizes[i]);
                // A B_VARCHAR holds at most 255 characters; SQLite names an expression by its text.
                writer.BVarChar(m_Names[i].Length > 255 ? m_Names[i].Substring(0, 255) : m_Names[i]);
            }
            foreach (var row in m_Rows)
            {
                writer.Byte(0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    var value = row[i];
                    writer.Byte(value.HasValue ? m_Sizes[i] : 0);
                    if (value.HasValue)
                    {
                        writer.Bytes(m_Sizes[i] == 4 ? BitConverter.GetBytes((int)value.Value) : BitConverter.GetBytes(value.Value));
                    }
                }
            }
            writer.Done(0x10 | (more ? 0x01 : 0), 0xC1, m_Rows.Count);
        }
    }

    /// <summary>
    /// Writes TDS tokens, little-endian.
    /// </summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream m_Buffer = new MemoryStream();

        public void Byte(int value)
        {
            m_Buffer.WriteByte((byte)value);
        }

        public void Bytes(params byte[] values)
        {
            m_Buffer.Write(values, 0, values.Length);
        }

        public void UInt16(int value)
        {
            Bytes((byte)value, (byte)(value >> 8));
        }

        public void BVarChar(string text)
        {
            Byte(text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void Done(int status, int command, long rowCount)
        {
            Byte(0xFD);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        public void Error(string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            Byte(0xAA);
            UInt16(4 + 1 + 1 + 2 + text.Length + 1 + 2 * "localhost".Length + 1 + 4);
            // Every error carries this same number and the same fixed bytes after it, whatever
            // SQLite reported, whereas SQL Server gives each kind of error its own number.
            Bytes(BitConverter.GetBytes(50000));
            Byte(1);
            Byte(16);
            UInt16(message.Length);
            Bytes(text);
            BVarChar("localhost");
            Byte(0);
            Bytes(1, 0, 0, 0);
            Done(0x02, 0, 0);
        }

        public byte[] ToArray()
        {
            return m_Buffer.ToArray();
        }
    }
}
