// Stand-in for SQL Server, which cannot be had here. A small TDS 7.4 listener on 127.0.0.1 that speaks the part
// of the protocol Mono's System.Data.SqlClient uses (pre-login without TLS, login, SQL batches, sp_executesql RPCs,
// transaction requests) and hands every statement to PostgreSQL through Npgsql, one PostgreSQL connection per
// client connection. "Exec name arg, ..." becomes "SELECT * FROM name(arg, ...)"; a void function gives no rows.
// Usage: SqlServer <port> <Npgsql connection string>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client.GetStream(), args[1]).Run()).Start();
}

class TdsSession
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long lastTransactionId;
    readonly Stream stream;
    readonly NpgsqlConnection db;
    NpgsqlTransaction transaction;
    byte[] transactionId = new byte[8];
    int packetSize = 4096;
    MemoryStream output = new MemoryStream();
    BinaryWriter w;

    public TdsSession(Stream stream, string connectionString)
    {
        this.stream = stream;
        db = new NpgsqlConnection(connectionString);
        w = new BinaryWriter(output, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            db.Open();
            for (var message = Read(); message.Data != null; message = Read())
            {
                Handle(message.Type, message.Data);
                Send();
            }
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { db.Dispose(); stream.Dispose(); }
    }

    // A message is one or more packets: 8-byte header (type, status, big-endian length, ...), EOM bit ends it.
    (byte Type, byte[] Data) Read()
    {
        var data = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return (0, null);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    // The reply, cut into packets of the packet size; the last one carries the EOM bit.
    void Send()
    {
        byte[] all = output.ToArray();
        output.SetLength(0);
        for (int offset = 0, id = 1; ; id++)
        {
            int length = Math.Min(packetSize - 8, all.Length - offset);
            bool last = offset + length == all.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            stream.Write(all, offset, length);
            offset += length;
            if (last) break;
        }
        stream.Flush();
    }

    void Handle(byte type, byte[] data)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: VERSION and ENCRYPTION = not supported, so no TLS
                output.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                break;
            case 0x10: // LOGIN7
                // The login record is never read: any user name and password is accepted, and the
                // database is whichever one the PostgreSQL connection string names. SQL Server, by
                // contrast, authenticates the login and switches to the database it requests.
                EnvChange(1, BVarChar(db.Database), BVarChar("master"));
                EnvChange(7, BVarByte(Collation), BVarByte(new byte[0]));
                var ack = new MemoryStream();
                ack.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                ack.Write(BVarChar("Microsoft SQL Server"));
                ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                Token(0xAD, ack.ToArray());
                // The packet size the client asks for at login is ignored and 4096 is always
                // announced. SQL Server grants the requested size within its limits.
                EnvChange(4, BVarChar(packetSize.ToString()), BVarChar(packetSize.ToString()));
                Done(0xFD, 0, 0);
                break;
            case 0x01: // SQL batch
                int start = BitConverter.ToInt32(data, 0);
                Execute(Encoding.Unicode.GetString(data, start, data.Length - start), new List<NpgsqlParameter>(), false);
                break;
            case 0x03:
                Rpc(data);
                break;
            case 0x0E:
                TransactionRequest(data, BitConverter.ToInt32(data, 0));
                break;
            case 0x06: // attention
                Done(0xFD, 0x20, 0);
                break;
            default:
                throw new NotSupportedException("TDS packet type " + type);
        }
    }

    // sp_executesql: statement text, declarations, then the named parameters.
    void Rpc(byte[] data)
    {
        int p = BitConverter.ToInt32(data, 0);
        int nameLength = BitConverter.ToUInt16(data, p);
        // The procedure name or id is skipped unread, so every RPC runs as sp_executesql with its
        // first parameter as the text. SQL Server calls the procedure that is named.
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<NpgsqlParameter>();
        while (p < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
            p += 1 + data[p] * 2 + 1;
            values.Add(new NpgsqlParameter(name, ReadValue(data, ref p)));
        }
        Execute((string)values[0].Value, values.Skip(2).ToList(), true);
    }

    static object ReadValue(byte[] data, ref int p)
    {
        byte type = data[p];
        if (type == 0xE7 || type == 0xEF)
        {
            p += 1 + 2 + 5;
            int length = BitConverter.ToUInt16(data, p);
            p += 2;
            if (length == 0xFFFF) return DBNull.Value;
            p += length;
            return Encoding.Unicode.GetString(data, p - length, length);
        }
        int size = data[p + 2];
        p += 3 + size;
        if (size == 0) return DBNull.Value;
        switch (type)
        {
            case 0x26: return size == 8 ? BitConverter.ToInt64(data, p - size) : size == 4 ? BitConverter.ToInt32(data, p - size) : size == 2 ? BitConverter.ToInt16(data, p - size) : (object)(int)data[p - 1];
            case 0x6D: return size == 8 ? BitConverter.ToDouble(data, p - size) : BitConverter.ToSingle(data, p - size);
            case 0x68: return data[p - 1] != 0;
            default: throw new NotSupportedException("TDS parameter type " + type);
        }
    }

    void TransactionRequest(byte[] data, int p)
    {
        int request = BitConverter.ToUInt16(data, p);
        byte[] id = transactionId;
        if (request == 5)
        {
            transaction = db.BeginTransaction();
            transactionId = BitConverter.GetBytes(Interlocked.Increment(ref lastTransactionId));
            EnvChange(8, BVarByte(transactionId), BVarByte(new byte[0]));
        }
        else
        {
            if (request == 7) transaction.Commit(); else transaction.Rollback();
            transaction = null;
            EnvChange(request == 7 ? (byte)9 : (byte)10, BVarByte(new byte[0]), BVarByte(id));
        }
        Done(0xFD, 0, 0);
    }

    void Execute(string text, List<NpgsqlParameter> parameters, bool rpc)
    {
        Match exec = Regex.Match(text, @"^\s*exec(?:ute)?\s+([\w.]+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string sql = exec.Success ? "SELECT * FROM " + exec.Groups[1].Value + "(" + exec.Groups[2].Value + ")" : text;
        long count = 0;
        ushort status = 0x10;
        try
        {
            using var command = new NpgsqlCommand(sql, db, transaction);
            command.Parameters.AddRange(parameters.ToArray());
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0 || reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void")
                    continue;
                count = WriteResult(reader);
                if (rpc) Done(0xFF, 0x10, count);
            } while (reader.NextResult());
            if (count == 0) count = Math.Max(reader.RecordsAffected, 0);
        }
        catch (PostgresException e)
        {
            var error = new MemoryStream();
            // Every PostgreSQL error goes out as number 50000 with state 1 and class 16, whatever
            // the error. SQL Server reports each error's own number and severity.
            error.Write(BitConverter.GetBytes(50000));
            error.Write(new byte[] { 1, 16 });
            error.Write(BitConverter.GetBytes((ushort)e.MessageText.Length));
            error.Write(Encoding.Unicode.GetBytes(e.MessageText));
            error.Write(BVarChar("stand-in"));
            error.Write(BVarChar(e.Routine ?? ""));
            error.Write(BitConverter.GetBytes(0));
            Token(0xAA, error.ToArray());
            status = 0x02;
        }
        if (rpc) w.Write(new byte[] { 0x79, 0, 0, 0, 0 });
        Done(rpc ? (byte)0xFE : (byte)0xFD, status, status == 0x02 ? 0 : count);
    }

    // COLMETADATA and ROW tokens: int2/int4 -> INTN 4, int8 -> INTN 8, numeric/float -> FLTN 8, bool -> BITN, else NVARCHAR.
    long WriteResult(NpgsqlDataReader reader)
    {
        var kinds = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            Type type = reader.GetFieldType(i);
            kinds[i] = type == typeof(short) || type == typeof(int) ? (byte)4 : type == typeof(long) ? (byte)8
                : type == typeof(decimal) || type == typeof(double) || type == typeof(float) ? (byte)'f' : type == typeof(bool) ? (byte)'b' : (byte)'s';
            w.Write(0);
            w.Write((ushort)1);
            // Any type not mapped above, such as dates or uuids, is sent as NVARCHAR(8000), so the
            // client reads it as a string; decimals arrive as float. SQL Server sends each column
            // in its own type.
            if (kinds[i] == 's') { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
            else if (kinds[i] == 'f') w.Write(new byte[] { 0x6D, 8 });
            else if (kinds[i] == 'b') w.Write(new byte[] { 0x68, 1 });
            else w.Write(new byte[] { 0x26, kinds[i] });
            w.Write(BVarChar(reader.GetName(i)));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object value = reader.GetValue(i);
                if (value is DBNull) { if (kinds[i] == 's') w.Write((ushort)0xFFFF); else w.Write((byte)0); }
                else if (kinds[i] == 's') { byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value)); w.Write((ushort)text.Length); w.Write(text); }
                else if (kinds[i] == 'f') { w.Write((byte)8); w.Write(Convert.ToDouble(value)); }
                else if (kinds[i] == 'b') { w.Write((byte)1); w.Write((bool)value); }
                else if (kinds[i] == 4) { w.Write((byte)4); w.Write(Convert.ToInt32(value)); }
                else { w.Write((byte)8); w.Write(Convert.ToInt64(value)); }
            }
        }
        return rows;
    }

    void Token(byte token, byte[] body)
    {
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
    }

    void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(count);
    }

    static byte[] BVarChar(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }

    static byte[] BVarByte(byte[] bytes)
    {
        return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
    }
}
