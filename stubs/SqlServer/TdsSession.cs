/*
 * Part of the SQL Server stand-in: one client connection. It answers PRELOGIN without encryption,
 * logs in through LOGIN7 by opening the PostgreSQL database of the same name with the login's user
 * and password, and runs SQL batches and RPC requests (sp_executesql, or a stored procedure by
 * name, which PostgreSQL runs as a function with named arguments). Rows come back as int, bigint,
 * bit, float, uniqueidentifier, nvarchar(max), datetime or datetimeoffset columns; a PostgreSQL
 * error comes back as an ERROR token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>
    /// Run reads one message at a time, joining packets until one carries the end-of-message bit,
    /// and every reply is gathered in output and sent by Flush in packets of the size the client
    /// asked for at login. Unlike SQL Server, this stub reads none of the client's PRELOGIN
    /// options, offers no encryption, and gives no reply to any message type other than PRELOGIN,
    /// LOGIN7, SQL batch, RPC and attention.
    /// </summary>
    internal sealed class TdsSession
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        private static readonly DateTime DateTimeBase = new DateTime(1900, 1, 1);

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string postgres;
        private readonly MemoryStream output = new MemoryStream();
        private NpgsqlConnection connection;
        private int packetSize = 4096;
        private byte packetId;

        public TdsSession(TcpClient client, string postgres)
        {
            this.client = client;
            this.postgres = postgres;
            stream = client.GetStream();
        }

        private enum Kind { Int, BigInt, Bit, Float, Guid, DateTime, DateTimeOffset, Text }

        private sealed class Parameter
        {
            public string Name;
            public object Value;
        }

        public void Run()
        {
            try
            {
                bool open = true;
                while (open && ReadMessage(out byte type, out byte[] data))
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: open = Login(data); break;
                        case 0x01: Execute(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new List<Parameter>(), false); break;
                        case 0x03: RemoteCall(data); break;
                        case 0x06: Done(0xFD, 0x20, 0); Flush(); break;
                    }
                }
            }
            catch (Exception ex) when (!(ex is IOException || ex is ObjectDisposedException))
            {
                Console.Error.WriteLine(ex);
            }
            catch (Exception)
            {
            }
            finally
            {
                connection?.Dispose();
                client.Dispose();
            }
        }

        private bool ReadMessage(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExact(header))
                {
                    data = null;
                    return false;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExact(payload))
                {
                    data = null;
                    return false;
                }
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        private bool ReadExact(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS (off).
            byte[] options = { 0, 1, 2, 3, 4 };
            byte[][] values = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                output.WriteByte(options[i]);
                WriteBigEndian(offset);
                WriteBigEndian(values[i].Length);
                offset += values[i].Length;
            }
            output.WriteByte(0xFF);
            foreach (var value in values)
                output.Write(value);
            Flush();
        }

        private bool Login(byte[] data)
        {
            string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
            packetSize = BitConverter.ToInt32(data, 8);
            string user = Field(40);
            string database = Field(68);
            var password = new byte[BitConverter.ToUInt16(data, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }

            bool master = database.Length == 0 || database.Equals("master", StringComparison.OrdinalIgnoreCase);
            var builder = new NpgsqlConnectionStringBuilder(postgres)
            {
                Database = master ? "postgres" : database,
                Username = user,
                Password = Encoding.Unicode.GetString(password),
                SearchPath = "dbo,sys,public",
                Timezone = "UTC",
                Pooling = false,
            };
            try
            {
                connection = new NpgsqlConnection(builder.ConnectionString);
                connection.Open();
                if (!master)
                {
                    using var check = new NpgsqlCommand("SELECT to_regclass('sys.server_properties') IS NULL", connection);
                    if ((bool)check.ExecuteScalar())
                    {
                        using var catalog = new NpgsqlCommand(Translator.Catalog.Replace("{ServerName}", Environment.MachineName.Replace("'", "''")), connection);
                        catalog.ExecuteNonQuery();
                        connection.ReloadTypes();
                    }
                }
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException)
            {
                if (ex is PostgresException { SqlState: "3D000" })
                    Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                Error(18456, 14, $"Login failed for user '{user}'.");
                Done(0xFD, 0x02, 0);
                Flush();
                return false;
            }

            EnvChange(1, master ? "master" : database, "master");
            output.WriteByte(0xE3);
            WriteUShort(8);
            output.WriteByte(7);
            output.WriteByte(5);
            output.Write(Collation);
            output.WriteByte(0);
            EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");

            const string program = "Microsoft SQL Server";
            output.WriteByte(0xAD);
            WriteUShort(1 + 4 + 1 + program.Length * 2 + 4);
            output.WriteByte(1);
            output.Write(new byte[] { 0x74, 0, 0, 0x04 });
            WriteBVarChar(program);
            output.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            Done(0xFD, 0, 0);
            Flush();
            return true;
        }

        private void RemoteCall(byte[] data)
        {
            int pos = BitConverter.ToInt32(data, 0);
            int nameLength = BitConverter.ToUInt16(data, pos);
            pos += 2;
            string procedure;
            if (nameLength == 0xFFFF)
            {
                procedure = BitConverter.ToUInt16(data, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(data, pos);
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(data, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags

            var parameters = new List<Parameter>();
            while (pos < data.Length)
            {
                int length = data[pos++];
                string name = Encoding.Unicode.GetString(data, pos, length * 2);
                pos += length * 2 + 1; // name and status flags
                parameters.Add(new Parameter { Name = name, Value = ReadValue(data, ref pos) });
            }

            // Only the statement text is taken from sp_executesql, and the declaration list in its
            // second parameter is skipped, whereas SQL Server checks the values that follow
            // against those declarations.
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
            else
                Execute($"SELECT * FROM {procedure}({string.Join(", ", parameters.Select(p => p.Name.TrimStart('@') + " => @" + p.Name.TrimStart('@')))})", parameters, true);
        }

        private static object ReadValue(byte[] data, ref int pos)
        {
            byte type = data[pos++];
            switch (type)
            {
                case 0x26: // INTN, BITN, FLTN, GUID, DATETIMN
                case 0x68:
                case 0x6D:
                case 0x24:
                case 0x6F:
                {
                    pos++; // maximum length
                    int length = data[pos++];
                    var bytes = data.AsSpan(pos, length).ToArray();
                    pos += length;
                    if (length == 0)
                        return DBNull.Value;
                    return type switch
                    {
                        0x26 => length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => (object)BitConverter.ToInt64(bytes) },
                        0x68 => bytes[0] != 0,
                        0x6D => length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
                        0x24 => new Guid(bytes),
                        _ => DateTimeBase.AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) / 0.3),
                    };
                }
                case 0xE7: // NVARCHAR, NCHAR, VARCHAR, CHAR
                case 0xEF:
                case 0xA7:
                case 0xAF:
                {
                    int maximum = BitConverter.ToUInt16(data, pos);
                    pos += 2 + 5; // maximum length and collation
                    byte[] bytes;
                    if (maximum == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(data, pos);
                        pos += 8;
                        if (total == ulong.MaxValue)
                            return DBNull.Value;
                        var chunks = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(data, pos)) != 0; pos += chunk)
                            chunks.Write(data, pos += 4, chunk);
                        pos += 4;
                        bytes = chunks.ToArray();
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(data, pos);
                        pos += 2;
                        if (length == 0xFFFF)
                            return DBNull.Value;
                        bytes = data.AsSpan(pos, length).ToArray();
                        pos += length;
                    }
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                default:
                    // A parameter of any other type, such as decimal or datetime2, throws here
                    // before Execute's handler is reached, so Run logs the error and closes the
                    // connection, whereas SQL Server accepts these types.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
            }
        }

        private void Execute(string sql, List<Parameter> parameters, bool rpc)
        {
            try
            {
                using var command = new NpgsqlCommand(Translator.Translate(sql), connection);
                foreach (var parameter in parameters)
                {
                    // Text goes as PostgreSQL's unknown type, so that it takes the type of the column it
                    // is compared with (citext compares ignoring case).
                    command.Parameters.Add(parameter.Value is string text
                        ? new NpgsqlParameter(parameter.Name, NpgsqlDbType.Unknown) { Value = text }
                        : new NpgsqlParameter(parameter.Name, parameter.Value));
                }
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, WriteResult(reader));
                } while (reader.NextResult());

                if (rpc)
                {
                    // The return status is always 0 and no output parameter values are sent,
                    // unlike SQL Server, which reports the procedure's RETURN value and its output
                    // parameters.
                    output.WriteByte(0x79);
                    WriteInt(0);
                }
                Done(rpc ? (byte)0xFE : (byte)0xFD, reader.RecordsAffected >= 0 ? (ushort)0x10 : (ushort)0, Math.Max(reader.RecordsAffected, 0));
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is NotSupportedException)
            {
                // Every PostgreSQL failure is reported as error 50000 with severity 16 and
                // PostgreSQL's own message, not as the matching SQL Server error number.
                Error(50000, 16, ex.Message);
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
            Flush();
        }

        private long WriteResult(NpgsqlDataReader reader)
        {
            var kinds = new Kind[reader.FieldCount];
            output.WriteByte(0x81);
            WriteUShort(kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                Type type = reader.GetFieldType(i);
                // Column types are narrowed to a few: smallint widens to int, numeric and real go
                // out as float, and any other type, such as bytea or an array, goes out as
                // nvarchar(max) text, whereas SQL Server describes each column by its own type.
                kinds[i] = type == typeof(int) || type == typeof(short) ? Kind.Int
                    : type == typeof(long) ? Kind.BigInt
                    : type == typeof(bool) ? Kind.Bit
                    : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? Kind.Float
                    : type == typeof(Guid) ? Kind.Guid
                    : type == typeof(DateTime) && reader.GetDataTypeName(i).Contains("with time zone") ? Kind.DateTimeOffset
                    : type == typeof(DateTime) ? Kind.DateTime
                    : Kind.Text;
                WriteInt(0); // user type
                // Every column is marked nullable, whatever its PostgreSQL definition.
                WriteUShort(1); // nullable
                switch (kinds[i])
                {
                    case Kind.Int: output.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: output.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: output.Write(new byte[] { 0x68, 1 }); break;
                    case Kind.Float: output.Write(new byte[] { 0x6D, 8 }); break;
                    case Kind.Guid: output.Write(new byte[] { 0x24, 16 }); break;
                    case Kind.DateTime: output.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.DateTimeOffset: output.Write(new byte[] { 0x2B, 7 }); break;
                    default:
                        output.WriteByte(0xE7);
                        WriteUShort(0xFFFF);
                        output.Write(Collation);
                        break;
                }
                WriteBVarChar(reader.GetName(i));
            }

            long rows = 0;
            while (reader.Read())
            {
                rows++;
                output.WriteByte(0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = reader.GetValue(i);
                    if (value is DBNull)
                    {
                        if (kinds[i] == Kind.Text)
                            WriteLong(-1);
                        else
                            output.WriteByte(0);
                        continue;
                    }
                    switch (kinds[i])
                    {
                        case Kind.Int: output.WriteByte(4); WriteInt(Convert.ToInt32(value)); break;
                        case Kind.BigInt: output.WriteByte(8); WriteLong((long)value); break;
                        case Kind.Bit: output.WriteByte(1); output.WriteByte((bool)value ? (byte)1 : (byte)0); break;
                        case Kind.Float: output.WriteByte(8); output.Write(BitConverter.GetBytes(Convert.ToDouble(value))); break;
                        case Kind.Guid: output.WriteByte(16); output.Write(((Guid)value).ToByteArray()); break;
                        case Kind.DateTime:
                        {
                            var dateTime = (DateTime)value;
                            output.WriteByte(8);
                            WriteInt((dateTime.Date - DateTimeBase).Days);
                            WriteInt((int)Math.Round(dateTime.TimeOfDay.TotalMilliseconds * 0.3));
                            break;
                        }
                        case Kind.DateTimeOffset:
                        {
                            DateTime utc = ((DateTime)value).ToUniversalTime();
                            output.WriteByte(10);
                            output.Write(BitConverter.GetBytes(utc.TimeOfDay.Ticks), 0, 5);
                            output.Write(BitConverter.GetBytes((utc.Date - DateTime.MinValue).Days), 0, 3);
                            WriteUShort(0);
                            break;
                        }
                        default:
                        {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            WriteLong(text.Length);
                            if (text.Length > 0)
                            {
                                WriteInt(text.Length);
                                output.Write(text);
                            }
                            WriteInt(0);
                            break;
                        }
                    }
                }
            }
            return rows;
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            output.WriteByte(0xE3);
            WriteUShort(3 + (newValue.Length + oldValue.Length) * 2);
            output.WriteByte(type);
            WriteBVarChar(newValue);
            WriteBVarChar(oldValue);
        }

        private void Error(int number, byte severity, string message)
        {
            string server = Environment.MachineName;
            message = message.Length > 4000 ? message.Substring(0, 4000) : message;
            output.WriteByte(0xAA);
            WriteUShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            WriteInt(number);
            output.WriteByte(1);
            output.WriteByte(severity);
            WriteUShort(message.Length);
            output.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(server);
            WriteBVarChar(string.Empty);
            // The line number is always 1, and so is the state written above, whereas SQL Server
            // reports the state and the line of the statement that failed.
            WriteInt(1);
        }

        /// <summary>
        /// Every DONE token names SELECT as the current command, even after an insert or update,
        /// whereas SQL Server names the statement that ran.
        /// </summary>
        private void Done(byte token, ushort status, long rows)
        {
            output.WriteByte(token);
            WriteUShort(status);
            WriteUShort(0xC1); // current command: SELECT
            WriteLong(rows);
        }

        private void Flush()
        {
            byte[] bytes = output.ToArray();
            output.SetLength(0);
            int chunk = packetSize - 8;
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, bytes.Length - offset);
                bool last = offset + length >= bytes.Length;
                stream.Write(new byte[] { 0x04, last ? (byte)1 : (byte)0, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(bytes, offset, length);
                if (last)
                    break;
            }
        }

        private void WriteBVarChar(string value)
        {
            output.WriteByte((byte)value.Length);
            output.Write(Encoding.Unicode.GetBytes(value));
        }

        private void WriteBigEndian(int value)
        {
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        private void WriteUShort(int value) => output.Write(BitConverter.GetBytes((ushort)value));

        private void WriteInt(int value) => output.Write(BitConverter.GetBytes(value));

        private void WriteLong(long value) => output.Write(BitConverter.GetBytes(value));
    }
}
