// Stand-in for Microsoft SQL Server, which can't be had here. It is a small TDS 7.4 listener on
// 127.0.0.1 that answers only what this project's SqlClient calls send (PRELOGIN without
// encryption, LOGIN7 with no credentials checked, SQL batches and sp_executesql RPCs) and does the
// real work on an in-memory SQLite database that lives as long as the process.
// Start: mono SqlServerStandIn.exe PORT [SETUP.sql]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private const byte Tabular = 0x04;
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private readonly TcpListener listener;

        public TdsServer(int port, string setupSql)
        {
            db.Open();
            if (!string.IsNullOrEmpty(setupSql))
            {
                using (var cmd = new SqliteCommand(setupSql, db))
                    cmd.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args.Length > 1 ? File.ReadAllText(args[1]) : null);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>What one connection has set with SET FMTONLY and SET NO_BROWSETABLE.</summary>
        private class Session
        {
            public bool FormatOnly;
            public bool BrowseMode;
        }

        private void Serve(TcpClient client)
        {
            var session = new Session();
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // Other message types get no answer here, an attention (0x06) among them.
                        // SQL Server answers an attention with a DONE token whose attention bit is
                        // set.
                        switch (type)
                        {
                            case 0x12:
                                Send(stream, PreLoginResponse());
                                break;
                            case 0x10:
                                Send(stream, LoginResponse());
                                break;
                            case 0x01:
                                Send(stream, Run(session, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, object>(), false));
                                break;
                            case 0x03:
                                Send(stream, Rpc(session, message));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                byte[] data = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (data == null)
                    return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return body.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            const int max = PacketSize - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int count = Math.Min(max, payload.Length - offset);
                bool last = offset + count >= payload.Length;
                stream.Write(new byte[] { Tabular, (byte)(last ? 1 : 0), (byte)((count + 8) >> 8), (byte)(count + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, count);
                offset += count;
            } while (offset < payload.Length);
            stream.Flush();
        }

        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then the terminator and their data.
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
            };
        }

        private static byte[] LoginResponse()
        {
            var tokens = new TokenWriter();
            // The database named in LOGIN7 is ignored and master is always reported here, whereas
            // SQL Server switches to the requested database.
            tokens.EnvChange(1, "master", "master");
            tokens.EnvChangeCollation();
            tokens.LoginAck();
            // The packet size is always 4096 here, whatever size the client asks for in LOGIN7.
            // SQL Server answers with the size it accepted from the request.
            tokens.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            tokens.Done(0x00, 0, 0, 0xFD);
            return tokens.ToArray();
        }

        private byte[] Rpc(Session session, byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message, HeadersLength(message), message.Length - HeadersLength(message)), Encoding.Unicode);
            ushort nameLength = reader.ReadUInt16();
            // Only a call by procedure ID 10, sp_executesql, is run here. A procedure named in the
            // RPC, or any other ID, gets an error, where SQL Server would run it.
            if (nameLength != 0xFFFF || reader.ReadUInt16() != 10)
                return Error("The SQL Server stand-in runs only sp_executesql.", 0xFD);
            reader.ReadUInt16();

            var values = new List<KeyValuePair<string, object>>();
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                }
            }
            catch (NotSupportedException e)
            {
                return Error(e.Message, 0xFE);
            }
            var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value);
            return Run(session, (string)values[0].Value, parameters, true);
        }

        /// <summary>Reads a parameter's TYPE_INFO and value, for the types that SqlClient sends here.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    if (length == 0)
                        return DBNull.Value;
                    byte[] data = reader.ReadBytes(length);
                    if (type == 0x68)
                        return data[0] != 0;
                    if (type == 0x6D)
                        return length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                    return length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data, 0) : length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                case 0xE7:
                case 0xEF:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort size = reader.ReadUInt16();
                        return size == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                    {
                        byte[] bytes = reader.ReadBytes((int)chunk);
                        text.Write(bytes, 0, bytes.Length);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Parameters of other types, such as dates, decimals and binary, end the
                    // request with an error here, while SQL Server accepts them.
                    throw new NotSupportedException("The SQL Server stand-in has no parameter type 0x" + type.ToString("X2") + ".");
            }
        }

        /// <summary>
        /// Runs each statement of the text on SQLite and answers with its results. SET FMTONLY and
        /// SET NO_BROWSETABLE are kept for the session; other SET statements are ignored.
        /// </summary>
        private byte[] Run(Session session, string text, Dictionary<string, object> parameters, bool rpc)
        {
            var tokens = new TokenWriter();
            byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
            lock (db)
            {
                foreach (string statement in Split(text))
                {
                    var set = Regex.Match(statement, @"^SET\s+(\w+)\s+(ON|OFF)$", RegexOptions.IgnoreCase);
                    if (set.Success)
                    {
                        bool on = set.Groups[2].Value.ToUpper() == "ON";
                        if (set.Groups[1].Value.ToUpper() == "FMTONLY")
                            session.FormatOnly = on;
                        if (set.Groups[1].Value.ToUpper() == "NO_BROWSETABLE")
                            session.BrowseMode = on;
                        continue;
                    }
                    string keyword = statement.Split(' ', '\t', '\r', '\n', '(')[0].ToLower();
                    if (session.FormatOnly && keyword != "select")
                        continue;
                    try
                    {
                        Execute(session, statement, keyword, parameters, tokens, doneToken);
                    }
                    catch (SqliteException e)
                    {
                        tokens.Error(e.Message);
                        tokens.Done(0x02, 0, 0, doneToken);
                        break;
                    }
                }
            }
            if (rpc)
            {
                tokens.ReturnStatus();
                tokens.Done(0x00, 0, 0, 0xFE);
            }
            else
            {
                tokens.Done(0x00, 0, 0, 0xFD);
            }
            return tokens.ToArray();
        }

        private void Execute(Session session, string statement, string keyword, Dictionary<string, object> parameters, TokenWriter tokens, byte doneToken)
        {
            // The base table's keys are read before the statement runs: SQLite keeps the table
            // locked while a reader is open.
            var from = Regex.Match(statement, @"\bfrom\s+\[?([^\]\s;]+)\]?", RegexOptions.IgnoreCase);
            var keys = Keys(from.Groups[1].Value);
            using (var cmd = new SqliteCommand(statement, db))
            {
                foreach (var parameter in parameters.Where(p => statement.Contains(p.Key)))
                    cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        ushort command = keyword == "insert" ? (ushort)0xC3 : keyword == "delete" ? (ushort)0xC4 : keyword == "update" ? (ushort)0xC5 : (ushort)0;
                        tokens.Done(command == 0 ? (ushort)0x01 : (ushort)0x11, command, reader.RecordsAffected, doneToken);
                        return;
                    }
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new Column(reader.GetName(i), reader.GetDataTypeName(i), !keys.ContainsKey(reader.GetName(i)) || !keys[reader.GetName(i)])).ToArray();
                    tokens.ColumnMetadata(columns);
                    if (session.BrowseMode)
                    {
                        // The base table and its primary key, which SqlCommandBuilder and FillSchema read.
                        tokens.TableName(from.Groups[1].Value);
                        tokens.ColumnInfo(columns.Select(c => keys.ContainsKey(c.Name) ? (keys[c.Name] ? (byte)0x08 : (byte)0x00) : (byte)0x04).ToArray());
                    }
                    long rows = 0;
                    while (!session.FormatOnly && reader.Read())
                    {
                        tokens.Row(columns, Enumerable.Range(0, columns.Length).Select(i => reader.GetValue(i)).ToArray());
                        rows++;
                    }
                    tokens.Done(0x11, 0xC1, rows, doneToken);
                }
            }
        }

        /// <summary>Each column of the table, and whether it is in the table's primary key.</summary>
        private Dictionary<string, bool> Keys(string table)
        {
            var keys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqliteCommand("PRAGMA table_info([" + table + "])", db))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    keys[reader.GetString(1)] = reader.GetInt64(5) > 0;
            }
            return keys;
        }

        private static byte[] Error(string message, byte doneToken)
        {
            var tokens = new TokenWriter();
            tokens.Error(message);
            tokens.Done(0x02, 0, 0, doneToken);
            return tokens.ToArray();
        }

        /// <summary>
        /// Splits a batch into statements: at each SET option (SqlClient appends them without a
        /// semicolon) and at the semicolons that stand outside quotes and brackets.
        /// </summary>
        private static IEnumerable<string> Split(string batch)
        {
            foreach (string piece in Regex.Split(batch, @"(\bSET\s+\w+\s+(?:ON|OFF)\b)", RegexOptions.IgnoreCase))
            {
                foreach (string statement in SplitAtSemicolons(piece))
                    yield return statement;
            }
        }

        private static IEnumerable<string> SplitAtSemicolons(string text)
        {
            var current = new StringBuilder();
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == ';')
                {
                    if (current.ToString().Trim().Length != 0)
                        yield return current.ToString().Trim();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            if (current.ToString().Trim().Length != 0)
                yield return current.ToString().Trim();
        }
    }
}
