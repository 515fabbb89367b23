// Part of the SQL Server stand-in (see Program.cs): one client connection, its TDS messages and the
// PostgreSQL connection its statements run on.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    sealed class Session
    {
        /// <summary>
        /// Replies use this fixed packet size, whereas SQL Server agrees on a packet size with the
        /// client at login and announces it with an ENVCHANGE.
        /// </summary>
        const int PacketSize = 4096;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string postgres;
        readonly Translator translator = new();
        NpgsqlConnection connection;

        public Session(TcpClient client, string postgres)
        {
            this.client = client;
            this.postgres = postgres;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out bool reset, out byte[] payload))
                {
                    if (reset)
                        translator.Reset();
                    var reply = new Tokens();
                    switch (type)
                    {
                        case 0x12:
                            Send(PreLogin());
                            continue;
                        case 0x10:
                            Login(payload, reply);
                            break;
                        case 0x01:
                            Execute(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), new(), reply, false);
                            break;
                        case 0x03:
                            Rpc(payload, reply);
                            break;
                        case 0x06:
                            // An attention is only acknowledged with a DONE carrying the attention
                            // bit. Each request is answered in full before the next message is
                            // read, so nothing is left running to cancel, whereas SQL Server stops
                            // the running request.
                            reply.Done(0xFD, 0x20, 0, 0);
                            break;
                        default:
                            throw new InvalidDataException($"TDS message type 0x{type:X2} is not handled");
                    }
                    Send(reply.ToArray());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
            finally
            {
                connection?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>Reads the packets of one request until the one whose status has bit 0x01.</summary>
        bool ReadMessage(out byte type, out bool reset, out byte[] payload)
        {
            var message = new MemoryStream();
            type = 0;
            reset = false;
            byte[] header = new byte[8];
            for (bool first = true; ; first = false)
            {
                if (!ReadExactly(header))
                {
                    payload = null;
                    return false;
                }
                if (first)
                {
                    type = header[0];
                    reset = (header[1] & 0x08) != 0;
                }
                byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                if (!ReadExactly(body))
                    throw new IOException("connection closed inside a packet");
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            payload = message.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a reply as type 0x04 packets; the last one has status 0x01.</summary>
        void Send(byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == payload.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet);
                offset += size;
            } while (offset < payload.Length);
        }

        /// <summary>VERSION and ENCRYPTION = 0x02 (not supported), so the client skips TLS.</summary>
        static byte[] PreLogin() => new byte[]
        {
            0x00, 0x00, 0x0B, 0x00, 0x06,
            0x01, 0x00, 0x11, 0x00, 0x01,
            0xFF,
            16, 0, 0, 0, 0, 0,
            0x02,
        };

        void Login(byte[] payload, Tokens reply)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70));
            string database = Encoding.Unicode.GetString(payload, offset, length * 2);
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(postgres)
                {
                    Database = Translator.Database(database),
                    Pooling = false,
                    Options = "-c DateStyle=ISO,MDY",
                };
                connection = new NpgsqlConnection(builder.ConnectionString);
                connection.Open();
            }
            catch (NpgsqlException e)
            {
                reply.Error(e.Message);
                reply.Done(0xFD, 0x02, 0, 0);
                return;
            }
            // With no database named, master is reported, whereas SQL Server reports the login's
            // default database.
            reply.EnvChangeDatabase(database.Length > 0 ? database : "master");
            reply.EnvChangeCollation();
            reply.LoginAck();
            reply.Done(0xFD, 0, 0, 0);
        }

        static int HeadersLength(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

        /// <summary>sp_executesql: the statement, its declarations, then the named values.</summary>
        void Rpc(byte[] payload, Tokens reply)
        {
            var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            reader.BaseStream.Position = HeadersLength(payload);
            ushort nameLength = reader.ReadUInt16();
            if (nameLength != 0xFFFF || reader.ReadUInt16() != 10)
                throw new InvalidDataException("only sp_executesql is handled");
            reader.ReadUInt16();
            var values = new List<(string Name, object Value)>();
            while (reader.BaseStream.Position < payload.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add((name, ReadValue(reader)));
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declaration list in the second value is skipped, so PostgreSQL infers each
            // parameter's type from the text it is sent as, whereas SQL Server types each
            // parameter by that declaration.
            foreach (var (name, value) in values.Skip(2))
                parameters[name] = value;
            Execute((string)values[0].Value, parameters, reply, true);
        }

        /// <summary>A TYPE_INFO and its value: NVARCHAR or VARBINARY (PLP too), NTEXT or INTN.</summary>
        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xA5:
                    ushort maxLength = reader.ReadUInt16();
                    if (type == 0xE7)
                        reader.ReadBytes(5);
                    var bytes = new MemoryStream();
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = reader.ReadUInt16();
                        if (length == 0xFFFF)
                            return DBNull.Value;
                        bytes.Write(reader.ReadBytes(length));
                    }
                    else if (reader.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    else
                        for (int chunk; (chunk = reader.ReadInt32()) != 0;)
                            bytes.Write(reader.ReadBytes(chunk));
                    return type == 0xE7 ? Encoding.Unicode.GetString(bytes.ToArray()) : bytes.ToArray();
                case 0x63:
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    int size = reader.ReadInt32();
                    return size == -1 ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(size));
                case 0x26:
                    reader.ReadByte();
                    return reader.ReadByte() switch
                    {
                        0 => DBNull.Value,
                        1 => reader.ReadByte(),
                        2 => reader.ReadInt16(),
                        4 => reader.ReadInt32(),
                        _ => reader.ReadInt64(),
                    };
                default:
                    throw new InvalidDataException($"parameter type 0x{type:X2} is not handled");
            }
        }

        /// <summary>
        /// Runs each statement of a batch on PostgreSQL, with a DONE (DONEINPROC for an RPC) per
        /// statement; an error ends the batch with an ERROR token.
        /// </summary>
        void Execute(string sql, Dictionary<string, object> parameters, Tokens reply, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            List<string> statements = Translator.Split(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(rpc || i < statements.Count - 1 ? 1 : 0);
                ushort command = Translator.Command(statements[i]);
                try
                {
                    var translated = translator.Translate(statements[i]);
                    // A statement that Translate maps to null is answered with a bare DONE and
                    // never run, whereas SQL Server would run it.
                    if (translated == null)
                    {
                        reply.Done(done, more, command, 0);
                        continue;
                    }
                    using var npgsql = new NpgsqlCommand(translated.Value.Sql, connection);
                    foreach (var (name, value) in parameters.Concat(translated.Value.Parameters))
                    {
                        if (Regex.IsMatch(translated.Value.Sql, Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                            npgsql.Parameters.Add(value is byte[] ? new NpgsqlParameter(name, NpgsqlDbType.Bytea) { Value = value }
                                : new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value is DBNull ? value : Convert.ToString(value) });
                    }
                    long count = Run(npgsql, reply);
                    translator.AfterInsert(statements[i], connection);
                    reply.Done(done, (ushort)(more | (count >= 0 ? 0x10 : 0)), command, Math.Max(count, 0));
                }
                catch (Exception e)
                {
                    reply.Error(e.Message);
                    reply.Done(done, (ushort)(0x02 | (rpc ? 1 : 0)), command, 0);
                    // The rest of the batch is dropped after any error, whereas SQL Server goes on
                    // after many statement-level errors.
                    break;
                }
            }
            if (rpc)
            {
                reply.ReturnStatus();
                reply.Done(0xFE, 0, 0, 0);
            }
        }

        /// <summary>Writes a statement's rows, if it has any; returns their count, or the rows affected.</summary>
        static long Run(NpgsqlCommand command, Tokens reply)
        {
            using NpgsqlDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
                return reader.RecordsAffected;
            var schema = reader.GetColumnSchema();
            var columns = schema.Select(c => (c.ColumnName, reader.GetFieldType(c.ColumnOrdinal.Value), c.NumericPrecision ?? 38, c.NumericScale ?? 10)).ToList();
            reply.Columns(columns);
            long rows = 0;
            while (reader.Read())
            {
                object[] values = new object[columns.Count];
                reader.GetValues(values);
                reply.Row(columns, values);
                rows++;
            }
            return rows;
        }
    }
}
