// Stand-in for SQL Server, which can't be had here. It speaks just enough of the TDS protocol for the
// SqlClient of Mono to log in (without encryption) and run the parameterized INSERT of Xrm.Logging's
// DatabaseLogger through sp_executesql. Each inserted row is resolved from what the client sent, appended
// as one line to a file and printed; anything else is answered with a TDS error.
// Start: mono SqlServerStandIn.exe [port, default 14330] [rows file, default rows.txt]
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// A TDS listener on 127.0.0.1 that stores the rows of INSERT statements in a text file.
    /// </summary>
    public class TdsServer
    {
        private const byte PreLogin = 0x12;
        private const byte Login7 = 0x10;
        private const byte Rpc = 0x03;
        private const byte TabularResult = 0x04;

        private static readonly object FileLock = new object();
        private readonly TcpListener listener;
        private readonly string rowsFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="TdsServer"/> class.
        /// </summary>
        /// <param name="port">Port to listen on; 0 takes a free one.</param>
        /// <param name="rowsFile">File the rows are appended to.</param>
        public TdsServer(int port, string rowsFile)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.rowsFile = rowsFile;
        }

        /// <summary>
        /// Gets the port the server listens on.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330, args.Length > 1 ? args[1] : "rows.txt");
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}; rows go to {1}", server.Port, Path.GetFullPath(server.rowsFile));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening and serves each client on a background thread.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            var acceptThread = new Thread(() =>
            {
                while (true)
                {
                    var client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while (ReadMessage(stream, out type, out message))
                {
                    byte[] reply;
                    try
                    {
                        // Only prelogin, login and RPC messages get a real answer here. A plain
                        // SQL batch, which SQL Server would run, gets the error token instead, and
                        // the connection stays open for the next message.
                        reply = type == PreLogin ? PreLoginReply()
                            : type == Login7 ? LoginReply(message)
                            : type == Rpc ? this.RpcReply(message)
                            : ErrorReply("Only logins and sp_executesql INSERT statements are supported.");
                    }
                    catch (Exception ex)
                    {
                        reply = ErrorReply(ex.Message);
                    }

                    var packet = new byte[reply.Length + 8];
                    packet[0] = TabularResult;
                    packet[1] = 0x01; // last packet of the message
                    packet[2] = (byte)(packet.Length >> 8);
                    packet[3] = (byte)packet.Length;
                    packet[5] = 0x33; // server process id
                    packet[6] = 1;
                    Buffer.BlockCopy(reply, 0, packet, 8, reply.Length);
                    stream.Write(packet, 0, packet.Length);
                }
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }

                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, payload, payload.Length))
                {
                    message = null;
                    return false;
                }

                body.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);

            message = body.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        private static byte[] PreLoginReply()
        {
            // Options: version, encryption (not supported), instance, thread id, MARS (off).
            var data = new byte[][] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, BitConverter.GetBytes(Thread.CurrentThread.ManagedThreadId), new byte[] { 0 } };
            var reply = new MemoryStream();
            var offset = (data.Length * 5) + 1;
            for (var i = 0; i < data.Length; i++)
            {
                reply.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }

            reply.WriteByte(0xFF);
            foreach (var option in data)
            {
                reply.Write(option, 0, option.Length);
            }

            return reply.ToArray();
        }

        private static byte[] LoginReply(byte[] login)
        {
            // The database the client asked for: offset and length (in characters) at 68 and 70.
            var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            // Any login is accepted. The user name and password in the LOGIN7 message are never
            // read, and the requested database is echoed back as the current one without checking
            // that it exists. SQL Server authenticates the login and fails on an unknown database.
            var reply = new TokenWriter();

            reply.Token(0xE3, t => { t.WriteByte(1); t.BVarChar(database); t.BVarChar(string.Empty); });
            reply.Token(0xE3, t => { t.WriteByte(7); t.WriteByte(5); t.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, 0, 5); t.WriteByte(0); });
            reply.Token(0xAD, t =>
            {
                t.WriteByte(1);
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
                t.BVarChar("SqlServerStandIn");
                t.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            });
            reply.Token(0xE3, t => { t.WriteByte(4); t.BVarChar("4096"); t.BVarChar("4096"); });
            reply.Done(0xFD, 0, 0);
            return reply.ToArray();
        }

        private byte[] RpcReply(byte[] rpc)
        {
            var reader = new BinaryReader(new MemoryStream(rpc), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32(); // skip ALL_HEADERS
            // Only sp_executesql called by its well-known procedure id is accepted. SQL Server
            // also runs other procedures, and procedures called by name.
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
            {
                throw new NotSupportedException("Only sp_executesql is supported.");
            }

            reader.ReadUInt16(); // option flags
            var parameters = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte(); // status flags
                parameters.Add(new KeyValuePair<string, string>(name, ReadNVarChar(reader)));
            }

            // The statement comes from the first parameter, and the second one, the parameter
            // declarations, is skipped. So the declared types and lengths are never checked,
            // whereas sp_executesql does check them.
            var row = this.Insert(parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value));
            Console.WriteLine(row);

            var reply = new TokenWriter();
            reply.Done(0xFF, 0x0011, 1); // DONEINPROC: more, count 1
            reply.WriteByte(0x79); // RETURNSTATUS 0
            reply.Write(new byte[4], 0, 4);
            reply.Done(0xFE, 0, 0);
            return reply.ToArray();
        }

        private static string ReadNVarChar(BinaryReader reader)
        {
            if (reader.ReadByte() != 0xE7)
            {
                throw new NotSupportedException("Only NVARCHAR parameters are supported.");
            }

            var maxLength = reader.ReadUInt16();
            reader.ReadBytes(5); // collation
            if (maxLength != 0xFFFF)
            {
                var length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }

            // PLP: total length, then chunks up to a zero-length one.
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            var value = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
            {
                value.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            }

            return Encoding.Unicode.GetString(value.ToArray());
        }

        private string Insert(string statement, IDictionary<string, string> parameters)
        {
            // INSERT INTO table (columns) VALUES (values)
            var tokens = Tokenize(statement);
            if (tokens.Count < 4 || !tokens[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase) || !tokens[1].Equals("INTO", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only INSERT statements are supported.");
            }

            var valuesAt = tokens.FindIndex(t => t.Equals("VALUES", StringComparison.OrdinalIgnoreCase));
            var columns = List(tokens, 3, valuesAt);
            var values = List(tokens, valuesAt + 1, tokens.Count);
            if (columns.Count != values.Count)
            {
                throw new NotSupportedException("The INSERT must name as many columns as values.");
            }

            // Table and column names are used as written and are checked against no schema, so any
            // INSERT of the expected shape ends up as a line in the file. SQL Server would fail on
            // an unknown table or column.
            var row = new StringBuilder(tokens[2]);
            for (var i = 0; i < columns.Count; i++)
            {
                var value = values[i].StartsWith("@") ? parameters[values[i]] : values[i].Substring(1, values[i].Length - 2).Replace("''", "'");
                row.Append('\t').Append(columns[i].Trim('[', ']')).Append('=').Append(Escape(value));
            }

            lock (FileLock)
            {
                File.AppendAllText(this.rowsFile, row + Environment.NewLine);
            }

            return row.ToString();
        }

        private static List<string> List(List<string> tokens, int start, int end)
        {
            // A parenthesized, comma-separated list: ( a , b , c )
            var items = new List<string>();
            if (end <= start + 1 || tokens[start] != "(" || tokens[end - 1] != ")")
            {
                throw new NotSupportedException("Expected a list in parentheses.");
            }

            for (var i = start + 1; i < end - 1; i += 2)
            {
                items.Add(tokens[i]);
            }

            return items;
        }

        private static List<string> Tokenize(string statement)
        {
            // Words, [bracketed names], 'quoted strings', @parameters and the punctuation ( ) ,
            var tokens = new List<string>();
            var i = 0;
            while (i < statement.Length)
            {
                var c = statement[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c == '(' || c == ')' || c == ',')
                {
                    i++;
                }
                else if (c == '[')
                {
                    i = statement.IndexOf(']', i) + 1;
                }
                else if (c == '\'')
                {
                    // A quote inside a string is doubled.
                    do
                    {
                        i = statement.IndexOf('\'', i + 1) + 1;
                    }
                    while (i > 0 && i < statement.Length && statement[i] == '\'');
                }
                else
                {
                    while (i < statement.Length && !char.IsWhiteSpace(statement[i]) && "(),".IndexOf(statement[i]) < 0)
                    {
                        i++;
                    }
                }

                if (i <= start)
                {
                    throw new NotSupportedException("Unterminated name or string.");
                }

                tokens.Add(statement.Substring(start, i - start));
            }

            return tokens;
        }

        private static string Escape(string value)
        {
            return (value ?? "NULL").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static byte[] ErrorReply(string text)
        {
            var reply = new TokenWriter();
            reply.Token(0xAA, t =>
            {
                t.Write(BitConverter.GetBytes(50000), 0, 4); // number
                t.WriteByte(1); // state
                t.WriteByte(16); // class
                t.Write(BitConverter.GetBytes((ushort)text.Length), 0, 2);
                t.Write(Encoding.Unicode.GetBytes(text), 0, text.Length * 2);
                t.BVarChar("SqlServerStandIn");
                t.BVarChar(string.Empty);
                t.Write(BitConverter.GetBytes(1), 0, 4); // line
            });
            reply.Done(0xFD, 0x0002, 0);
            return reply.ToArray();
        }

        /// <summary>
        /// Writes TDS tokens.
        /// </summary>
        private class TokenWriter : MemoryStream
        {
            internal void Token(byte token, Action<TokenWriter> write)
            {
                var body = new TokenWriter();
                write(body);
                this.WriteByte(token);
                this.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
                body.WriteTo(this);
            }

            internal void Done(byte token, ushort status, long count)
            {
                this.WriteByte(token);
                this.Write(BitConverter.GetBytes(status), 0, 2);
                this.Write(new byte[2], 0, 2);
                this.Write(BitConverter.GetBytes(count), 0, 8);
            }

            internal void BVarChar(string text)
            {
                this.WriteByte((byte)text.Length);
                this.Write(Encoding.Unicode.GetBytes(text), 0, text.Length * 2);
            }
        }
    }
}
