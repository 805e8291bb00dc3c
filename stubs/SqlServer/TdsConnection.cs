// Stands in for Microsoft SQL Server and the GTNExpert database: one client connection, with its own SQLite
// connection. PRELOGIN, LOGIN7, SQL batches and sp_executesql calls in; LOGINACK, rows, errors and DONE out.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class TdsConnection(TcpClient client, string database)
{
    private const string Stamp = "yyyy-MM-dd HH:mm:ss.fffffff";
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    private readonly NetworkStream stream = client.GetStream();
    private byte packetId;

    public static SqliteConnection Open(string database)
    {
        var cn = new SqliteConnection("Data Source=" + database);
        cn.Open();
        return cn;
    }

    public void Run()
    {
        using var db = Open(database);
        using (client)
        {
            try
            {
                while (true)
                {
                    var (type, message) = Receive();
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply, Encoding.Unicode);
                    // Every PRELOGIN gets this fixed reply, which marks encryption as not
                    // supported whatever the client asks; SQL Server negotiates encryption and can
                    // demand it.
                    if (type == 0x12)
                        w.Write([0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0]); // version, encryption not supported, instance ok
                    else if (type == 0x10)
                        Login(w);
                    else if (type == 0x01)
                        Execute(w, db, Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), [], 0xFD);
                    else if (type == 0x03)
                        Call(w, db, message);
                    else
                        Done(w, 0xFD, 0, 0);
                    Send(reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private (byte, byte[]) Receive()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    private void Send(byte[] data)
    {
        int offset = 0;
        do
        {
            int n = Math.Min(4088, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0]);
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    /// <summary>
    /// Any LOGIN7 is accepted without reading its user, password or requested database, and the
    /// database is always reported as GTNExpert; SQL Server checks the login and fails it on bad
    /// credentials or an unknown database.
    /// </summary>
    private static void Login(BinaryWriter w)
    {
        const string database = "GTNExpert", server = "SQL Server stand-in";
        w.Write((byte)0xE3); // ENVCHANGE database
        w.Write((ushort)(3 + database.Length * 2));
        w.Write((byte)1);
        BVarChar(w, database);
        w.Write((byte)0);
        w.Write((byte)0xE3); // ENVCHANGE SQL collation
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        w.Write((byte)0xAD); // LOGINACK, TDS 7.4
        w.Write((ushort)(10 + server.Length * 2));
        w.Write([1, 0x74, 0, 0, 4]);
        BVarChar(w, server);
        w.Write([16, 0, 0, 0]);
        Done(w, 0xFD, 0, 0);
    }

    // An RPC request: sp_executesql with the statement, its parameter list, then the parameters.
    private static void Call(BinaryWriter w, SqliteConnection db, byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        r.ReadBytes(r.ReadInt32() - 4);
        int nameLength = r.ReadUInt16();
        r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        r.ReadUInt16();
        var values = new List<(string, object)>();
        while (r.BaseStream.Position < message.Length)
        {
            string name = new(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        Execute(w, db, (string)values[0].Item2, values.Skip(2), 0xFE);
    }

    private static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6F || type == 0x2A) // int, bit, float, datetime, datetime2
        {
            int scale = r.ReadByte(), n = r.ReadByte();
            if (n == 0)
                return DBNull.Value;
            byte[] b = r.ReadBytes(n);
            if (type == 0x6D)
                return n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            if (type == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3).ToString(Stamp);
            if (type == 0x2A)
            {
                long time = 0;
                for (int i = n - 4; i >= 0; i--)
                    time = time << 8 | b[i];
                int days = b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16;
                return DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale)).ToString(Stamp);
            }
            return n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
        }
        int max = r.ReadUInt16(); // nvarchar, varbinary
        if (type == 0xE7)
            r.ReadBytes(5);
        byte[] data;
        if (max == 0xFFFF)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var plp = new MemoryStream();
            for (int n; (n = r.ReadInt32()) > 0;)
                plp.Write(r.ReadBytes(n));
            data = plp.ToArray();
        }
        else
        {
            int n = r.ReadUInt16();
            if (n == 0xFFFF)
                return DBNull.Value;
            data = r.ReadBytes(n);
        }
        if (type == 0xE7)
            return Encoding.Unicode.GetString(data);
        return data.Length == 8 ? BinaryPrimitives.ReadInt64BigEndian(data) : data; // a row version
    }

    private static void Execute(BinaryWriter w, SqliteConnection db, string sql, IEnumerable<(string Name, object Value)> parameters, byte done)
    {
        try
        {
            using var command = new SqliteCommand(TSql.Translate(sql), db);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            int count = 0;
            do
            {
                if (reader.FieldCount > 0)
                    count = WriteRows(w, reader);
            } while (reader.NextResult());
            Done(w, done, 0x10, Math.Max(count, reader.RecordsAffected));
        }
        catch (Exception ex)
        {
            bool duplicate = ex is SqliteException { SqliteExtendedErrorCode: 1555 or 2067 }; // primary key, unique
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + ex.Message.Length * 2));
            // Errors other than a duplicate key all carry number 50000 here, whereas SQL Server
            // gives each kind of failure its own number.
            w.Write(duplicate ? 2627 : 50000);
            w.Write([1, 16]);
            w.Write((ushort)ex.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(ex.Message));
            w.Write([0, 0, 0, 0, 0, 0]);
            Done(w, done, 0x02, 0);
            try
            {
                // Every failed statement rolls back the open transaction here; with XACT_ABORT
                // off, SQL Server ends only the failing statement for many errors and keeps the
                // transaction open.
                new SqliteCommand("ROLLBACK", db).ExecuteNonQuery();
            }
            catch (SqliteException)
            {
            }
        }
    }

    // A column's declared type gives its TDS type; an expression's is taken from its first value.
    private static int WriteRows(BinaryWriter w, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        var types = new string[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            for (int i = 0; rows.Count == 0 && i < row.Length; i++)
            {
                types[i] = reader.GetDataTypeName(i).Split('(')[0].Trim().ToLowerInvariant();
                if (types[i] == "text" && DateTime.TryParseExact(row[i] as string, Stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    types[i] = "datetime2";
            }
            rows.Add(row);
        }
        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            switch (types[i])
            {
                case "int": w.Write([0x26, 4]); break;
                case "bigint" or "integer": w.Write([0x26, 8]); break;
                case "real" or "float": w.Write([0x6D, 8]); break;
                case "rowversion" or "binary": w.Write([0xAD, 8, 0]); break;
                case "datetime2" or "datetime": w.Write([0x2A, 7]); break;
                case "blob" or "varbinary": w.Write([0xA5, 0xFF, 0xFF]); break;
                default: w.Write([0xE7, 0xFF, 0xFF]); w.Write(Collation); break;
            }
            BVarChar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < row.Length; i++)
            {
                object v = row[i];
                switch (types[i])
                {
                    case "int" or "bigint" or "integer" or "real" or "float":
                        byte[] number = v is DBNull ? [] : types[i] == "int" ? BitConverter.GetBytes(Convert.ToInt32(v))
                            : types[i] is "real" or "float" ? BitConverter.GetBytes(Convert.ToDouble(v)) : BitConverter.GetBytes(Convert.ToInt64(v));
                        w.Write((byte)number.Length);
                        w.Write(number);
                        break;
                    case "rowversion" or "binary":
                        w.Write((ushort)(v is DBNull ? 0xFFFF : 8));
                        if (v is not DBNull)
                            w.Write(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(Convert.ToInt64(v))));
                        break;
                    case "datetime2" or "datetime":
                        w.Write((byte)(v is DBNull ? 0 : 8));
                        if (v is not DBNull)
                        {
                            var date = DateTime.Parse((string)v, CultureInfo.InvariantCulture);
                            w.Write(BitConverter.GetBytes(date.TimeOfDay.Ticks), 0, 5);
                            w.Write(BitConverter.GetBytes((date.Date - DateTime.MinValue).Days), 0, 3);
                        }
                        break;
                    default:
                        byte[] data = v is DBNull ? null : v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        w.Write(data == null ? ulong.MaxValue : (ulong)data.Length); // PLP
                        if (data?.Length > 0)
                        {
                            w.Write(data.Length);
                            w.Write(data);
                        }
                        if (data != null)
                            w.Write(0);
                        break;
                }
            }
        }
        return rows.Count;
    }

    private static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
