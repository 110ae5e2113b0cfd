// Stand-in for SQL Server: one SqlClient connection, spoken to in TDS 7.4 without encryption,
// with one PostgreSQL connection behind it that runs the SQL.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

sealed class TdsSession
{
    const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TransactionManager = 0x0E, Reply = 0x04;
    const byte TokenColMetadata = 0x81, TokenRow = 0xD1, TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF,
        TokenReturnStatus = 0x79, TokenError = 0xAA, TokenEnvChange = 0xE3, TokenLoginAck = 0xAD;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, CmdSelect = 0xC1;
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string pgHost;
    NpgsqlConnection? pg;
    int packetSize = 4096;
    long transactionId;
    bool inTransaction;
    byte packetNumber;

    public TdsSession(TcpClient client, string pgHost)
    {
        this.client = client;
        this.pgHost = pgHost;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] body))
            {
                // On a reset, SQL Server also drops temporary tables and restores session options;
                // this stub only rolls back a transaction left open.
                if ((status & 0x08) != 0 && inTransaction) // reset of a pooled connection
                {
                    PgExecute("rollback");
                    inTransaction = false;
                }
                switch (type)
                {
                    case PreLogin: Send(PreLoginReply()); break;
                    case Login7: if (!Login(body)) return; break;
                    case SqlBatch: Execute(Encoding.Unicode.GetString(body[SkipAllHeaders(body)..]), null, false); break;
                    case Rpc: ExecuteRpc(body); break;
                    case TransactionManager: Transaction(body); break;
                    // Any other message type, such as an attention (cancel) message, ends the
                    // session through the logged catch below, whereas SQL Server acts on it.
                    default: throw new NotSupportedException("TDS message type " + type);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] body)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        do
        {
            if (!ReadFully(header)) { body = Array.Empty<byte>(); return false; }
            type = header[0];
            status |= header[1];
            byte[] data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadFully(data)) { body = Array.Empty<byte>(); return false; }
            message.Write(data);
        } while ((header[1] & 0x01) == 0);
        body = message.ToArray();
        return true;
    }

    bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(Tokens tokens)
    {
        byte[] data = tokens.ToArray();
        int offset = 0;
        do
        {
            int size = Math.Min(packetSize - 8, data.Length - offset);
            byte[] packet = new byte[size + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = ++packetNumber;
            Array.Copy(data, offset, packet, 8, size);
            stream.Write(packet);
            offset += size;
        } while (offset < data.Length);
    }

    static Tokens PreLoginReply()
    {
        var t = new Tokens();
        // options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, each token, offset and length; then their data
        (byte token, byte[] data)[] options =
        {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
            (1, new byte[] { 2 }), // encryption not supported
            (2, new byte[] { 0 }),
            (3, new byte[4]),
            (4, new byte[] { 0 }),
        };
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            t.Byte(token);
            t.UShortBigEndian(offset);
            t.UShortBigEndian(data.Length);
            offset += data.Length;
        }
        t.Byte(0xFF);
        foreach (var (_, data) in options) t.Bytes(data);
        return t;
    }

    bool Login(byte[] body)
    {
        string Field(int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(body, at), length = BitConverter.ToUInt16(body, at + 2) * 2;
            byte[] bytes = body.AsSpan(offset, length).ToArray();
            if (password)
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            return Encoding.Unicode.GetString(bytes);
        }
        packetSize = BitConverter.ToInt32(body, 8);
        string user = Field(40), database = Field(68);
        var t = new Tokens();
        try
        {
            pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = pgHost, Username = user, Password = Field(44, true), Database = database, Pooling = false,
            }.ConnectionString);
            pg.Open();
        }
        catch (Exception e) when (e is PostgresException || e is NpgsqlException)
        {
            t.Error(18456, 14, $"Login failed for user '{user}'.");
            t.Done(TokenDone, DoneError, 0, 0);
            Send(t);
            return false;
        }
        t.EnvChange(1, database, "master");
        t.EnvChangeBinary(7, Collation, Array.Empty<byte>());
        t.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        var ack = new Tokens();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarchar("Microsoft SQL Server");
        ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        t.Token(TokenLoginAck, ack);
        t.Done(TokenDone, 0, 0, 0);
        Send(t);
        return true;
    }

    static int SkipAllHeaders(byte[] body) => BitConverter.ToInt32(body, 0);

    void Transaction(byte[] body)
    {
        int request = BitConverter.ToUInt16(body, SkipAllHeaders(body));
        var t = new Tokens();
        try
        {
            // Only begin, commit and rollback are handled. The isolation level and name sent with
            // a begin are ignored, so PostgreSQL's default isolation applies, whereas SQL Server
            // honors the requested level. Any other request, such as saving a transaction, throws
            // past the PostgresException catch and ends the session in Run.
            switch (request)
            {
                case 5:
                    PgExecute("begin");
                    inTransaction = true;
                    t.EnvChangeBinary(8, BitConverter.GetBytes(++transactionId), Array.Empty<byte>());
                    break;
                case 7:
                case 8:
                    inTransaction = false;
                    PgExecute(request == 7 ? "commit" : "rollback");
                    t.EnvChangeBinary((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
                    break;
                default:
                    throw new NotSupportedException("transaction request " + request);
            }
            t.Done(TokenDone, 0, 0, 0);
        }
        catch (PostgresException e)
        {
            t.Error(50000, 16, e.MessageText);
            t.Done(TokenDone, DoneError, 0, 0);
        }
        Send(t);
    }

    void ExecuteRpc(byte[] body)
    {
        int p = SkipAllHeaders(body);
        int nameLength = BitConverter.ToUInt16(body, p);
        p += 2;
        string procedure = "sp_executesql";
        // The ProcID value is skipped unread, so any numbered procedure runs as sp_executesql,
        // whereas SQL Server runs the procedure that the id names.
        if (nameLength == 0xFFFF)
            p += 2; // ProcID: the service's only one is sp_executesql (10)
        else
        {
            procedure = Encoding.Unicode.GetString(body, p, nameLength * 2);
            p += nameLength * 2;
        }
        p += 2; // option flags
        var parameters = new List<(string name, bool missing, string? value)>();
        while (p < body.Length)
        {
            int length = body[p++];
            string name = Encoding.Unicode.GetString(body, p, length * 2);
            p += length * 2;
            bool missing = (body[p++] & 0x02) != 0; // sent as default, with no value
            parameters.Add((name, missing, ReadValue(body, ref p)));
        }

        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var args = new Dictionary<string, string?>();
            foreach (var (name, _, value) in parameters) args[name.TrimStart('@').ToLowerInvariant()] = value;
            Execute($"call {procedure}({string.Join(",", args.Keys.Select(k => "@" + k))})", args, true);
            return;
        }
        string statement = parameters[0].value ?? "";
        string declaration = parameters.Count > 1 ? parameters[1].value ?? "" : "";
        var named = new Dictionary<string, string?>();
        foreach (var (name, missing, value) in parameters.Skip(2))
        {
            if (missing)
            {
                var t = new Tokens();
                t.Error(8178, 16, $"The parameterized query '({declaration}){statement}' expects the parameter '{name}', which was not supplied.");
                t.Done(TokenDoneProc, DoneError, 0, 0);
                Send(t);
                return;
            }
            named[name.TrimStart('@').ToLowerInvariant()] = value;
        }
        Execute(statement, named, true);
    }

    // A parameter's value as text, which PostgreSQL converts to the type that the statement needs.
    static string? ReadValue(byte[] b, ref int p)
    {
        byte type = b[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
            {
                p++; // declared size
                int length = b[p++];
                var v = b.AsSpan(p, length);
                p += length;
                if (length == 0) return null;
                return type switch
                {
                    0x68 => v[0] != 0 ? "1" : "0",
                    0x6D => length == 4 ? BitConverter.ToSingle(v).ToString("R", Inv) : BitConverter.ToDouble(v).ToString("R", Inv),
                    0x6F => length == 4
                        ? Epoch1900.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v[2..])).ToString("yyyy-MM-dd HH:mm:ss", Inv)
                        : Epoch1900.AddDays(BitConverter.ToInt32(v)).AddTicks((long)Math.Round(BitConverter.ToUInt32(v[4..]) * (TimeSpan.TicksPerSecond / 300.0))).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
                    _ => length switch { 1 => v[0].ToString(), 2 => BitConverter.ToInt16(v).ToString(), 4 => BitConverter.ToInt32(v).ToString(), _ => BitConverter.ToInt64(v).ToString() },
                };
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                int scale = b[p + 2];
                p += 3;
                int length = b[p++];
                if (length == 0) return null;
                string digits = new BigInteger(b.AsSpan(p + 1, length - 1), isUnsigned: true).ToString().PadLeft(scale + 1, '0');
                string text = (b[p] == 0 ? "-" : "") + digits.Insert(digits.Length - scale, scale > 0 ? "." : "");
                p += length;
                return text;
            }
            case 0xE7: case 0xEF: case 0xA5: case 0xAD: // NVARCHAR, NCHAR, BIGVARBINARY, BIGBINARY
            {
                int maxLength = BitConverter.ToUInt16(b, p);
                p += 2;
                bool unicode = type == 0xE7 || type == 0xEF;
                if (unicode) p += 5; // collation
                byte[]? bytes;
                if (maxLength == 0xFFFF) bytes = ReadPlp(b, ref p);
                else
                {
                    int length = BitConverter.ToUInt16(b, p);
                    p += 2;
                    bytes = length == 0xFFFF ? null : b.AsSpan(p, length).ToArray();
                    if (bytes != null) p += length;
                }
                if (bytes == null) return null;
                return unicode ? Encoding.Unicode.GetString(bytes) : "\\x" + Convert.ToHexString(bytes);
            }
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    static byte[]? ReadPlp(byte[] b, ref int p)
    {
        ulong total = BitConverter.ToUInt64(b, p);
        p += 8;
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        int chunk;
        while ((chunk = BitConverter.ToInt32(b, p)) != 0)
        {
            data.Write(b, p + 4, chunk);
            p += 4 + chunk;
        }
        p += 4;
        return data.ToArray();
    }

    void PgExecute(string sql)
    {
        using var command = new NpgsqlCommand(sql, pg);
        command.ExecuteNonQuery();
    }

    void Execute(string sql, Dictionary<string, string?>? values, bool rpc)
    {
        var t = new Tokens();
        byte doneToken = rpc ? TokenDoneInProc : TokenDone;
        try
        {
            var names = new List<string>();
            using var command = new NpgsqlCommand(Dialect.Translate(sql, names), pg);
            foreach (string name in names)
            {
                if (values == null || !values.TryGetValue(name, out string? value))
                    throw new TdsError(137, $"Must declare the scalar variable \"@{name}\".");
                command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object?)value ?? DBNull.Value });
            }
            if (inTransaction) PgExecute("savepoint statement");
            try
            {
                using var reader = command.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    t.Result(reader, rows);
                    t.Done(doneToken, (ushort)(DoneCount | (rpc ? DoneMore : 0)), CmdSelect, rows.Count);
                }
                else
                    t.Done(doneToken, (ushort)(DoneCount | (rpc ? DoneMore : 0)), 0, reader.RecordsAffected);
            }
            catch (PostgresException) when (inTransaction)
            {
                PgExecute("rollback to savepoint statement"); // only this statement is undone, as on SQL Server
                throw;
            }
            if (inTransaction) PgExecute("release savepoint statement");
            if (rpc)
            {
                // The return status is always 0 and no output parameter values come back, unlike
                // SQL Server, which sends the procedure's own status and a RETURNVALUE token for
                // each output parameter.
                t.Byte(TokenReturnStatus);
                t.Int(0);
                t.Done(TokenDoneProc, 0, 0, 0);
            }
        }
        catch (Exception e) when (e is PostgresException || e is TdsError)
        {
            Console.Error.WriteLine($"{e.Message} in: {sql}");
            t = new Tokens();
            if (e is TdsError error) t.Error(error.Number, 16, error.Message);
            else t.Error(50000, 16, ((PostgresException)e).MessageText);
            t.Done(rpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
        }
        Send(t);
    }

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    sealed class TdsError : Exception
    {
        public readonly int Number;
        public TdsError(int number, string message) : base(message) => Number = number;
    }

    // The token stream of a reply.
    sealed class Tokens
    {
        readonly MemoryStream data = new MemoryStream();
        public int Length => (int)data.Length;
        public byte[] ToArray() => data.ToArray();
        public void Byte(int b) => data.WriteByte((byte)b);
        public void Bytes(ReadOnlySpan<byte> bytes) => data.Write(bytes);
        public void UShort(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); data.Write(s); }
        public void UShortBigEndian(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(s, (ushort)v); data.Write(s); }
        public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); data.Write(s); }
        public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); data.Write(s); }
        public void BVarchar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarchar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        // A token whose body is prefixed by its length.
        public void Token(byte token, Tokens body)
        {
            Byte(token);
            UShort(body.Length);
            Bytes(body.ToArray());
        }

        public void Done(byte token, ushort status, ushort command, long rows)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(rows);
        }

        public void Error(int number, byte severity, string message)
        {
            var e = new Tokens();
            e.Int(number);
            e.Byte(1);
            e.Byte(severity);
            e.UsVarchar(message);
            // The server name is always localhost, the procedure name is empty and the line is 1,
            // whereas SQL Server sends its instance name, the procedure and the real line.
            e.BVarchar("localhost");
            e.BVarchar("");
            e.Int(1);
            Token(TokenError, e);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var e = new Tokens();
            e.Byte(type);
            e.BVarchar(newValue);
            e.BVarchar(oldValue);
            Token(TokenEnvChange, e);
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(TokenEnvChange);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte(newValue.Length);
            Bytes(newValue);
            Byte(oldValue.Length);
            Bytes(oldValue);
        }

        // COLMETADATA and the ROWs; each column's type follows its values' CLR type.
        public void Result(NpgsqlDataReader reader, List<object[]> rows)
        {
            int count = reader.FieldCount;
            var types = new Type[count];
            var scales = new int[count];
            Byte(TokenColMetadata);
            UShort(count);
            for (int i = 0; i < count; i++)
            {
                types[i] = reader.GetFieldType(i);
                Int(0); // user type
                UShort(0x0001); // nullable
                // Unlike SQL Server, which reports each column's declared type, smallint goes out
                // as a 4-byte int, real as an 8-byte float, timestamps as datetime rounded to
                // 1/300 second, decimal with precision 38 and the largest scale among the returned
                // rows, and text as nvarchar(max).
                if (types[i] == typeof(bool)) { Byte(0x68); Byte(1); }
                else if (types[i] == typeof(short) || types[i] == typeof(int)) { Byte(0x26); Byte(4); }
                else if (types[i] == typeof(long)) { Byte(0x26); Byte(8); }
                else if (types[i] == typeof(float) || types[i] == typeof(double)) { Byte(0x6D); Byte(8); }
                else if (types[i] == typeof(DateTime)) { Byte(0x6F); Byte(8); }
                else if (types[i] == typeof(decimal))
                {
                    scales[i] = rows.Select(r => r[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max();
                    Byte(0x6A); Byte(17); Byte(38); Byte(scales[i]);
                }
                else if (types[i] == typeof(byte[])) { Byte(0xA5); UShort(0xFFFF); }
                else { Byte(0xE7); UShort(0xFFFF); Bytes(Collation); }
                BVarchar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                Byte(TokenRow);
                for (int i = 0; i < count; i++) Value(types[i], scales[i], row[i]);
            }
        }

        void Value(Type type, int scale, object value)
        {
            bool isNull = value is DBNull;
            if (type == typeof(bool)) { Byte(isNull ? 0 : 1); if (!isNull) Byte((bool)value ? 1 : 0); }
            else if (type == typeof(short) || type == typeof(int)) { Byte(isNull ? 0 : 4); if (!isNull) Int(Convert.ToInt32(value)); }
            else if (type == typeof(long)) { Byte(isNull ? 0 : 8); if (!isNull) Long((long)value); }
            else if (type == typeof(float) || type == typeof(double)) { Byte(isNull ? 0 : 8); if (!isNull) Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); }
            else if (type == typeof(DateTime))
            {
                Byte(isNull ? 0 : 8);
                if (isNull) return;
                var date = (DateTime)value;
                long ticks = (long)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                Int((date.Date - Epoch1900).Days + (int)(ticks / (300L * 86400)));
                Int((int)(ticks % (300L * 86400)));
            }
            else if (type == typeof(decimal))
            {
                Byte(isNull ? 0 : 17);
                if (isNull) return;
                decimal d = (decimal)value;
                int[] bits = decimal.GetBits(d);
                var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                magnitude *= BigInteger.Pow(10, scale - d.Scale);
                Byte(d < 0 ? 0 : 1);
                byte[] bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                Bytes(bytes);
            }
            else
            {
                byte[]? bytes = isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, Inv)!);
                if (bytes == null) { Long(-1); return; } // PLP NULL
                Long(bytes.Length);
                if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
                Int(0);
            }
        }
    }
}
