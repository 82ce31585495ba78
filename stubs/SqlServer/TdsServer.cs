// A stand-in for Microsoft SQL Server, for the tests and the example only. It speaks as much of
// TDS 7.4 as System.Data.SqlClient needs to log in and run a SQL batch, and hands the SQL to SQLite:
// every result comes from the database file. It has no security of its own: any user and password
// are accepted, and nothing is encrypted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Accepts connections on a background thread and serves each one on its own thread with its
    /// own SQLite connection, replying to each client message by the packet type in its header
    /// until the client closes the socket. ReadMessage joins packets into one message, and Send
    /// splits a reply into packets of at most 4096 bytes; Tokens builds each reply as a token
    /// stream. A batch runs to its end, and each result set is read whole into memory before any
    /// reply is sent. Dispose stops only the listener, so connections already open keep running.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte PreloginPacket = 0x12, LoginPacket = 0x10, BatchPacket = 0x01, AttentionPacket = 0x06, ReplyPacket = 0x04;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        // Latin1_General, case-insensitive: locale 0x0409 (en-US), then flags and sort id.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly string m_connectionString;
        private TcpListener m_listener;

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <sqlite-file>");
                Environment.Exit(2);
            }
            new TdsServer(args[1]).Start(int.Parse(args[0]));
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public TdsServer(string databaseFile)
        {
            m_connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // Dispose stopped the listener, while it waited or before it began.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection db = new SqliteConnection(m_connectionString))
            {
                db.Open();
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(stream, out byte type);
                        // An attention gets a DONE at once but cancels nothing, because a batch
                        // here has already run to its end before its reply. Packets of any other
                        // type get no answer.
                        if (type == PreloginPacket)
                            Send(stream, PreloginReply());
                        else if (type == LoginPacket)
                            Send(stream, LoginReply());
                        else if (type == BatchPacket)
                            Send(stream, RunBatch(db, message));
                        else if (type == AttentionPacket)
                            Send(stream, Tokens(w => WriteDone(w, DoneAttention, 0)));
                    }
                }
                catch (IOException)
                {
                    // The client closed its socket: only this connection ends.
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] reply)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = ReplyPacket;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < reply.Length);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream tokens = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(tokens))
                write(writer);
            return tokens.ToArray();
        }

        /// <summary>
        /// Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), each as token,
        /// big-endian offset and length, then the terminator and the option data.
        /// </summary>
        private static byte[] PreloginReply()
        {
            byte[][] options = { new byte[] { 12, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] optionTokens = { 0x00, 0x01, 0x02, 0x04 };
            List<byte> reply = new List<byte>();
            List<byte> data = new List<byte>();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.AddRange(new byte[] { optionTokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                data.AddRange(options[i]);
                offset += options[i].Length;
            }
            reply.Add(0xFF);
            reply.AddRange(data);
            return reply.ToArray();
        }

        private static byte[] LoginReply()
        {
            // Unlike SQL Server, the login always succeeds with a fixed version. The reply carries
            // only the collation ENVCHANGE, with no change of database, language or packet size.
            return Tokens(w =>
            {
                byte[] progName = Encoding.Unicode.GetBytes("SqlServer");
                w.Write((byte)0xAD); // LOGINACK
                w.Write((ushort)(1 + 4 + 1 + progName.Length + 4));
                w.Write((byte)1); // SQL_TSQL
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                w.Write((byte)(progName.Length / 2));
                w.Write(progName);
                w.Write(new byte[] { 12, 0, 0, 0 });
                // ENVCHANGE of the SQL collation: the client takes the locale for comparing names from it.
                w.Write((byte)0xE3);
                w.Write((ushort)(1 + 1 + Collation.Length + 1));
                w.Write((byte)7);
                w.Write((byte)Collation.Length);
                w.Write(Collation);
                w.Write((byte)0);
                WriteDone(w, 0, 0);
            });
        }

        /// <summary>
        /// Runs the batch's SQL, which follows the ALL_HEADERS block, and answers with each result
        /// set, or with an ERROR token when SQLite refuses it.
        /// </summary>
        private static byte[] RunBatch(SqliteConnection db, byte[] message)
        {
            int headersLength = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            try
            {
                List<ResultSet> results = new List<ResultSet>();
                int recordsAffected;
                using (SqliteCommand command = new SqliteCommand(sql, db))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            results.Add(new ResultSet(reader));
                    }
                    while (reader.NextResult());
                    recordsAffected = reader.RecordsAffected;
                }
                return Tokens(w =>
                {
                    for (int i = 0; i < results.Count; i++)
                        results[i].Write(w, i < results.Count - 1);
                    if (results.Count == 0)
                        WriteDone(w, recordsAffected >= 0 ? DoneCount : (ushort)0, Math.Max(recordsAffected, 0));
                });
            }
            catch (Exception e)
            {
                return Tokens(w =>
                {
                    byte[] text = Encoding.Unicode.GetBytes(e.Message);
                    w.Write((byte)0xAA); // ERROR
                    w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                    w.Write(50000); // number
                    w.Write((byte)1); // state
                    w.Write((byte)16); // class: an error the user can correct
                    w.Write((ushort)(text.Length / 2));
                    w.Write(text);
                    w.Write((byte)0); // server name
                    w.Write((byte)0); // procedure name
                    w.Write(1); // line number
                    WriteDone(w, DoneError, 0);
                });
            }
        }

        private static void WriteDone(BinaryWriter w, ushort status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            // The current command is always reported as SELECT, even for statements that change
            // rows, unlike SQL Server.
            w.Write((ushort)0xC1); // SELECT
            w.Write((ulong)rowCount);
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// One result set read whole from SQLite. A column declared DATE, DATETIME or TIMESTAMP
        /// goes out as datetime; any other column by the values it holds: only integers as
        /// bigint, integers and reals as float, anything else as nvarchar(max).
        /// </summary>
        private class ResultSet
        {
            private const byte BigInt = 0x26, Float = 0x6D, DateTime = 0x6F, NVarChar = 0xE7;

            private readonly string[] m_names;
            private readonly byte[] m_types;
            private readonly List<object[]> m_rows = new List<object[]>();

            public ResultSet(SqliteDataReader reader)
            {
                m_names = new string[reader.FieldCount];
                m_types = new byte[reader.FieldCount];
                string[] declared = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    m_names[i] = reader.GetName(i);
                    declared[i] = reader.GetDataTypeName(i).ToUpperInvariant();
                }
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    m_rows.Add(row);
                }
                for (int i = 0; i < m_types.Length; i++)
                {
                    if (declared[i] == "DATE" || declared[i] == "DATETIME" || declared[i] == "TIMESTAMP")
                    {
                        m_types[i] = DateTime;
                        continue;
                    }
                    bool integers = true, numbers = true, any = false;
                    foreach (object[] row in m_rows)
                    {
                        if (row[i] is DBNull)
                            continue;
                        any = true;
                        integers &= row[i] is long;
                        numbers &= row[i] is long || row[i] is double;
                    }
                    m_types[i] = !any || !numbers ? NVarChar : integers ? BigInt : Float;
                }
            }

            public void Write(BinaryWriter w, bool more)
            {
                w.Write((byte)0x81); // COLMETADATA
                w.Write((ushort)m_names.Length);
                for (int i = 0; i < m_names.Length; i++)
                {
                    w.Write(0u); // user type
                    w.Write((ushort)0x0001); // nullable
                    w.Write(m_types[i]);
                    if (m_types[i] == NVarChar)
                    {
                        w.Write((ushort)0xFFFF); // max
                        w.Write(Collation);
                    }
                    else
                    {
                        w.Write((byte)8);
                    }
                    WriteName(w, m_names[i]);
                }
                foreach (object[] row in m_rows)
                {
                    w.Write((byte)0xD1); // ROW
                    for (int i = 0; i < row.Length; i++)
                        WriteValue(w, m_types[i], row[i]);
                }
                WriteDone(w, (ushort)(DoneCount | (more ? DoneMore : 0)), m_rows.Count);
            }

            private static void WriteValue(BinaryWriter w, byte type, object value)
            {
                if (type == NVarChar)
                {
                    // Partially length-prefixed: the total length, one chunk, then the terminator.
                    if (value is DBNull)
                    {
                        w.Write(ulong.MaxValue);
                        return;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                    return;
                }
                if (value is DBNull)
                {
                    w.Write((byte)0);
                    return;
                }
                w.Write((byte)8);
                if (type == BigInt)
                {
                    w.Write((long)value);
                }
                else if (type == Float)
                {
                    w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    // Days since 1900-01-01, then the time of day in 1/300 seconds.
                    System.DateTime date = System.DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    w.Write((date.Date - SqlEpoch).Days);
                    w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
            }
        }
    }
}
