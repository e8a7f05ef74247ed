/*
 * Stand-in of SQL Server written for this repo, not the real thing: a small TDS 7.4 server on
 * localhost, without encryption, that accepts any login and runs SQL batches and sp_executesql
 * calls (with their parameters) on a SQLite file through Microsoft.Data.Sqlite. Guids are stored
 * as lower-case text; the only T-SQL rewriting is dropping the dbo schema prefix. Result column
 * types come from the SQLite declared type, or from the values for expressions.
 */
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
using Microsoft.Data.Sqlite;

namespace Jalnotec.Stubs.SqlServer
{
    /// <summary>A SQL Server stand-in that serves SqlClient connections from a SQLite database.</summary>
    public sealed class SqlServerReplacement : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ucs2 = Encoding.Unicode;

        /// <summary>TDS TYPE_INFO per result column kind: guid, int, bigint, float, bit, varbinary(max), nvarchar(max).</summary>
        private static readonly Dictionary<char, byte[]> TypeInfos = new Dictionary<char, byte[]>
        {
            ['g'] = new byte[] { 0x24, 16 }, ['i'] = new byte[] { 0x26, 4 }, ['b'] = new byte[] { 0x26, 8 }, ['f'] = new byte[] { 0x6D, 8 },
            ['x'] = new byte[] { 0x68, 1 }, ['y'] = new byte[] { 0xA5, 0xFF, 0xFF }, ['s'] = new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray(),
        };
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly string databasePath;

        private SqlServerReplacement(string databasePath)
        {
            this.databasePath = databasePath;
        }

        /// <summary>Gets the TCP port listened on, on 127.0.0.1 and ::1.</summary>
        public int Port { get; private set; }

        /// <summary>Gets a SqlClient connection string for this server.</summary>
        public string ConnectionString => $"Data Source=localhost,{this.Port};Initial Catalog=pim;User ID=sa;Password=stand-in;Encrypt=False";

        /// <summary>Applies schema.sql to the SQLite file and starts listening.</summary>
        /// <param name="port">The port, or 0 for a free one.</param>
        /// <param name="databasePath">The SQLite database file, created when missing.</param>
        /// <returns>The running server.</returns>
        public static SqlServerReplacement Start(int port, string databasePath)
        {
            var server = new SqlServerReplacement(databasePath);
            using (var db = server.Open())
            using (var schema = new StreamReader(typeof(SqlServerReplacement).Assembly.GetManifestResourceStream("schema.sql")))
            {
                new SqliteCommand(schema.ReadToEnd(), db).ExecuteNonQuery();
            }

            server.Listen(IPAddress.Loopback, port);
            server.Port = ((IPEndPoint)server.listeners[0].LocalEndpoint).Port;
            try
            {
                server.Listen(IPAddress.IPv6Loopback, server.Port);
            }
            catch (SocketException)
            {
                // No IPv6 on this machine: SqlClient falls back to 127.0.0.1.
            }

            return server;
        }

        /// <summary>Stops listening and closes every open connection.</summary>
        public void Dispose()
        {
            lock (this.clients)
            {
                this.listeners.ForEach(l => l.Stop());
                this.clients.ForEach(c => c.Close());
            }
        }

        private void Listen(IPAddress address, int port)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            this.listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (this.clients)
                        {
                            this.clients.Add(client);
                        }

                        new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        private SqliteConnection Open()
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = this.databasePath, Pooling = false }.ToString());
            db.Open();
            db.CreateFunction("UrlFriendlyString", (string s) => s == null ? null : Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "-").Trim('-'));
            return db;
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var packetSize = 4096;
            var inTransaction = false;
            try
            {
                using (client)
                using (var db = this.Open())
                {
                    while (true)
                    {
                        var (type, status, m) = Read(stream);
                        var w = new BinaryWriter(new MemoryStream());
                        // A connection reset only rolls back an open transaction here; SQL Server
                        // also resets the rest of the session state, such as SET options and
                        // temporary tables.
                        if ((status & 0x08) != 0 && inTransaction)
                        {
                            // A pooled connection was reset: its open transaction is rolled back.
                            new SqliteCommand("ROLLBACK", db).ExecuteNonQuery();
                            inTransaction = false;
                        }

                        try
                        {
                            switch (type)
                            {
                                case 0x12:
                                    PreLogin(w);
                                    break;
                                case 0x10:
                                    packetSize = Login(m, w);
                                    break;
                                case 0x01:
                                    Run(db, Ucs2.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)), null, w);
                                    break;
                                case 0x03:
                                    Rpc(db, m, w);
                                    break;
                                case 0x06:
                                    Done(w, 0x20, 0, 0);
                                    break;
                                case 0x0E:
                                    inTransaction = Transaction(db, BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0)), w);
                                    break;
                                default:
                                    return;
                            }
                        }
                        catch (Exception e) when (e is not IOException)
                        {
                            w = new BinaryWriter(new MemoryStream());
                            // Every failure is reported as error number 50000 with severity 16 and
                            // the exception text, whereas SQL Server sends the specific number,
                            // state and severity of each error.
                            Token(w, 0xAA, b =>
                            {
                                b.Write(50000);
                                b.Write((byte)1);
                                b.Write((byte)16);
                                b.Write((ushort)e.Message.Length);
                                b.Write(Ucs2.GetBytes(e.Message));
                                BVarChar(b, "localhost");
                                BVarChar(b, string.Empty);
                                b.Write(1);
                            });
                            Done(w, 0x02, 0, 0);
                        }

                        Send(stream, ((MemoryStream)w.BaseStream).ToArray(), packetSize);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // The client went away or the server was disposed.
            }
            finally
            {
                lock (this.clients)
                {
                    this.clients.Remove(client);
                }
            }
        }

        private static (int Type, int Status, byte[] Data) Read(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            var status = 0;
            do
            {
                stream.ReadExactly(header);
                status |= header[1];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                data.Write(body);
            }
            while ((header[1] & 1) == 0);
            return (header[0], status, data.ToArray());
        }

        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            var offset = 0;
            for (var id = 1; offset < data.Length || id == 1; id++)
            {
                var n = Math.Min(packetSize - 8, data.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[5] = 51;
                packet[6] = (byte)id;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet);
                offset += n;
            }
        }

        private static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (2 = not supported, so no TLS at all), INSTOPT, MARS; then the data.
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
            w.Write(new byte[] { 16, 0, 0, 1, 0, 0, 2, 0, 0 });
        }

        private static int Login(byte[] m, BinaryWriter w)
        {
            var packetSize = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
            // The database name is only echoed back in the environment change; every connection
            // works on the same SQLite file, whereas SQL Server switches to the named database or
            // fails the login.
            var database = Ucs2.GetString(m, BitConverter.ToUInt16(m, 68), 2 * BitConverter.ToUInt16(m, 70));
            EnvChange(w, 1, database.Length == 0 ? "master" : database, "master");
            Token(w, 0xE3, b =>
            {
                b.Write((byte)7);
                b.Write((byte)5);
                b.Write(Collation);
                b.Write((byte)0);
            });
            EnvChange(w, 2, "us_english", string.Empty);
            EnvChange(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            Token(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(b, "SQL Server stand-in");
                b.Write(new byte[] { 16, 0, 0, 1 });
            });
            Done(w, 0, 0, 0);
            return packetSize;
        }

        /// <summary>
        /// Any request other than 5 or 7 rolls back here, including a save-transaction request, and
        /// a BEGIN inside an open transaction fails in SQLite, while SQL Server supports nested
        /// transactions and savepoints.
        /// </summary>
        private static bool Transaction(SqliteConnection db, int request, BinaryWriter w)
        {
            // 5 begins, 7 commits, 8 rolls back; the 8-byte descriptor is always 1.
            new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
            Token(w, 0xE3, b =>
            {
                b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                b.Write(request == 5 ? new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
            });
            Done(w, 0, 0, 0);
            return request == 5;
        }

        private static void Rpc(SqliteConnection db, byte[] m, BinaryWriter w)
        {
            var headers = BitConverter.ToInt32(m, 0);
            var r = new BinaryReader(new MemoryStream(m, headers, m.Length - headers));
            var length = r.ReadUInt16();
            var name = length == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Ucs2.GetString(r.ReadBytes(2 * length));
            // Only sp_executesql is run; SQL Server also runs other system and user stored
            // procedures sent by RPC.
            if (!name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Only sp_executesql is supported, not {name}.");
            }

            r.ReadUInt16();
            var args = new List<(string Name, object Value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var parameter = Ucs2.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                args.Add((parameter, ReadValue(r)));
            }

            // The first two arguments are the statement and its parameter declaration; the
            // declared types are not used, so SQLite sees each value with the type it was sent as
            // rather than the type SQL Server would convert it to.
            Run(db, (string)args[0].Value, args.Skip(2), w);
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x24: // uniqueidentifier
                case 0x26: // int, bigint, smallint, tinyint
                case 0x68: // bit
                case 0x6D: // float, real
                    r.ReadByte();
                    var n = r.ReadByte();
                    var b = r.ReadBytes(n);
                    return n == 0 ? null : type switch
                    {
                        0x24 => new Guid(b),
                        0x26 => n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b) : n == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
                        0x68 => b[0] != 0,
                        _ => (object)(n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b)),
                    };
                case 0xE7: // nvarchar
                case 0xEF: // nchar
                case 0xA7: // varchar
                case 0xAF: // char
                case 0xA5: // varbinary
                case 0xAD: // binary
                    var max = r.ReadUInt16();
                    if (type != 0xA5 && type != 0xAD)
                    {
                        r.ReadBytes(5);
                    }

                    var data = new MemoryStream();
                    if (max == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue)
                        {
                            return null;
                        }

                        for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                        {
                            data.Write(r.ReadBytes((int)chunk));
                        }
                    }
                    else
                    {
                        var size = r.ReadUInt16();
                        if (size == 0xFFFF)
                        {
                            return null;
                        }

                        data.Write(r.ReadBytes(size));
                    }

                    return type == 0xE7 || type == 0xEF ? Ucs2.GetString(data.ToArray()) : type == 0xA7 || type == 0xAF ? Encoding.Latin1.GetString(data.ToArray()) : data.ToArray();
                default:
                    // Parameters of types such as datetime or decimal throw here, although SQL
                    // Server accepts them.
                    throw new NotSupportedException($"TDS parameter type 0x{type:X2} is not supported.");
            }
        }

        private static void Run(SqliteConnection db, string sql, IEnumerable<(string Name, object Value)> args, BinaryWriter w)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", string.Empty, RegexOptions.IgnoreCase);
                foreach (var (name, value) in args ?? Enumerable.Empty<(string, object)>())
                {
                    // Guid parameters are bound as lower-case text, so comparisons and ORDER BY
                    // follow text order, unlike SQL Server's uniqueidentifier ordering.
                    cmd.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, value is Guid g ? g.ToString() : value ?? DBNull.Value);
                }

                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }

                        var rows = new List<object[]>();
                        var declared = new string[reader.FieldCount];
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (var i = 0; i < row.Length; i++)
                            {
                                declared[i] ??= reader.IsDBNull(i) ? null : reader.GetDataTypeName(i);
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }

                            rows.Add(row);
                        }

                        var kinds = new char[reader.FieldCount];
                        w.Write((byte)0x81);
                        w.Write((ushort)kinds.Length);
                        for (var i = 0; i < kinds.Length; i++)
                        {
                            kinds[i] = Kind(declared[i], rows.Select(row => row[i]));
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write(TypeInfos[kinds[i]]);
                            BVarChar(w, reader.GetName(i));
                        }

                        foreach (var row in rows)
                        {
                            w.Write((byte)0xD1);
                            for (var i = 0; i < row.Length; i++)
                            {
                                WriteValue(w, kinds[i], row[i]);
                            }
                        }

                        Done(w, 0x11, 0xC1, rows.Count);
                    }
                    while (reader.NextResult());
                    Done(w, reader.RecordsAffected < 0 ? 0 : 0x10, 0xC3, Math.Max(reader.RecordsAffected, 0));
                }
            }
        }

        private static char Kind(string declared, IEnumerable<object> values)
        {
            // Declared type first (a row's storage class for expressions), else nvarchar.
            var d = (declared ?? string.Empty).ToUpperInvariant();
            // Columns that are not guid, integer, bit, float or binary, for example datetime or
            // decimal columns, are returned as nvarchar(max) text, whereas SQL Server returns each
            // column's declared type.
            return d.Contains("UNIQUEIDENTIFIER") ? 'g'
                : d.Contains("BIT") || d.Contains("BOOL") ? 'x'
                : d.Contains("INT") ? (d.Contains("BIG") || values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? 'b' : 'i')
                : d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") ? 'f'
                : d.Contains("BLOB") || d.Contains("BINARY") ? 'y'
                : 's';
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            if (kind == 's' || kind == 'y')
            {
                var bytes = value == null ? null : kind == 'y' ? (byte[])value : Ucs2.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                if (bytes?.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }

                if (bytes != null)
                {
                    w.Write(0);
                }

                return;
            }

            var b = value == null ? new byte[0]
                : kind == 'g' ? (value is byte[] raw ? raw : Guid.Parse((string)value).ToByteArray())
                : kind == 'i' ? BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture))
                : kind == 'b' ? BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))
                : kind == 'f' ? BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))
                : new[] { (byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0) };
            w.Write((byte)b.Length);
            w.Write(b);
        }

        private static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            Token(w, 0xE3, b =>
            {
                b.Write(type);
                BVarChar(b, value);
                BVarChar(b, old);
            });
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var b = new BinaryWriter(new MemoryStream());
            body(b);
            var bytes = ((MemoryStream)b.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            s = s.Length > 255 ? s.Substring(0, 255) : s;
            w.Write((byte)s.Length);
            w.Write(Ucs2.GetBytes(s));
        }

        private static void Done(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }
    }
}
