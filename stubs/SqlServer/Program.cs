// Stands in for SQL Server (database EasyGestionEmpresarial, schema ppr) for ProyectoCarga on this machine.
// It speaks the part of TDS 7.4 that System.Data.SqlClient uses (PRELOGIN with no encryption, LOGIN7 without
// checking the password, SQL batches and RPC sp_executesql) on 127.0.0.1:1433, and runs each statement on SQLite
// after a plain translation of what T-SQL has and SQLite lacks.
// Usage: dotnet run --project stubs/SqlServer -- <SQLite file> <schema script run on a new file>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

bool nuevo = !File.Exists(args[0]);
var db = new SqliteConnection("Data Source=" + args[0]);
db.Open();
if (nuevo)
{
    foreach (var lote in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
    {
        string sql = Tds.Translate(lote);
        if (sql.Trim().Length > 0) new SqliteCommand(sql, db).ExecuteNonQuery();
    }
}

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433, data in " + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Tds(client.GetStream(), db).Serve()) { IsBackground = true }.Start();
}

class Tds
{
    const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Login7 = 0x10, PreLogin = 0x12;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Base = new DateTime(1900, 1, 1);

    readonly Stream red;
    readonly SqliteConnection db;
    int packetSize = 4096;

    public Tds(Stream red, SqliteConnection db) { this.red = red; this.db = db; }

    public void Serve()
    {
        try
        {
            while (true)
            {
                var (type, data) = Receive();
                var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                // Packets other than these four, such as attention (cancel) or transaction manager
                // requests, raise an exception here, where SQL Server answers them.
                if (type == PreLogin) WritePreLogin(w);
                else if (type == Login7) WriteLogin(w, BitConverter.ToInt32(data, 8));
                else if (type == Batch || type == Rpc) Execute(w, type == Rpc, new BinaryReader(new MemoryStream(data), Encoding.Unicode));
                else throw new InvalidDataException("TDS packet type " + type + " is not served");
                Send(((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally { red.Dispose(); }
    }

    // A message: its packets joined until the one whose status says it is the last. The reset flag needs nothing here.
    (byte, byte[]) Receive()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            red.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            red.ReadExactly(body);
            data.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (header[0], data.ToArray());
    }

    void Send(byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            red.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            red.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        red.Flush();
    }

    static void WritePreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported: the client then sends everything in clear), INSTOPT, MARS.
        var options = new (byte, byte[])[] { (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            w.Write(token);
            w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)value.Length });
            offset += value.Length;
        }
        w.Write((byte)0xFF);
        foreach (var (_, value) in options) w.Write(value);
    }

    void WriteLogin(BinaryWriter w, int requestedPacketSize)
    {
        // The database named in LOGIN7 is ignored and EasyGestionEmpresarial is always reported,
        // where SQL Server switches to the requested database or refuses the login.
        WriteEnvChange(w, 1, B("EasyGestionEmpresarial"), B("master"));
        WriteEnvChange(w, 7, Collation.Prepend((byte)Collation.Length).ToArray(), new byte[] { 0 });
        WriteEnvChange(w, 4, B(requestedPacketSize.ToString()), B(packetSize.ToString()));
        byte[] name = B("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write(name);
        w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        WriteDone(w, 0xFD, 0, 0);
        packetSize = requestedPacketSize;
    }

    static byte[] B(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static void WriteEnvChange(BinaryWriter w, byte type, byte[] nuevo, byte[] anterior)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + nuevo.Length + anterior.Length));
        w.Write(type);
        w.Write(nuevo);
        w.Write(anterior);
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Execute(BinaryWriter w, bool rpc, BinaryReader r)
    {
        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
        string sql;
        var parameters = new List<(string, object)>();
        if (rpc)
        {
            ushort nameLength = r.ReadUInt16();
            if (nameLength != 0xFFFF || r.ReadUInt16() != 10) throw new InvalidDataException("only sp_executesql is served");
            r.ReadUInt16(); // option flags
            sql = (string)ReadParameter(r).Item2;
            ReadParameter(r); // the declarations of the parameters
            while (r.BaseStream.Position < r.BaseStream.Length) parameters.Add(ReadParameter(r));
        }
        else sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));

        try
        {
            // One SQLite connection under this lock runs one statement at a time for every client,
            // with no per-session transactions, where SQL Server runs sessions side by side, each
            // with its own transaction state.
            lock (db)
            {
                using var cmd = new SqliteCommand(Translate(sql), db);
                foreach (var (name, value) in parameters)
                {
                    if (value == NotSupplied) throw new SqliteException($"The parameterized query expects the parameter '{name}', which was not supplied.", 8178);
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                using var rd = cmd.ExecuteReader();
                do
                {
                    long count = rd.FieldCount > 0 ? WriteRows(w, rd) : rd.RecordsAffected;
                    WriteDone(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(DoneCount | DoneMore), count);
                } while (rd.NextResult());
            }
            // For RPC no RETURNSTATUS token precedes this DONEPROC, while SQL Server sends one
            // carrying the procedure's return value.
            WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, 0, 0);
        }
        catch (SqliteException e)
        {
            w.BaseStream.SetLength(0);
            byte[] message = Encoding.Unicode.GetBytes(e.Message), server = B("127.0.0.1");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, DoneError, 0);
        }
    }

    // A parameter whose value SqlCommand left null (not DBNull): it asks for the default, which sp_executesql's
    // declarations never give, so SQL Server refuses the statement.
    static readonly object NotSupplied = new object();

    // A parameter as SqlCommand sends it through AddWithValue: int, bigint, datetime, nvarchar and varbinary (max too), or NULL.
    static (string, object) ReadParameter(BinaryReader r)
    {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        bool byDefault = (r.ReadByte() & 0x02) != 0; // status: the default value bit
        object value = ReadValue(r);
        return (name, byDefault ? NotSupplied : value);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x6F: // DATETIMN
                r.ReadByte();
                int length = r.ReadByte();
                if (length == 0) return null;
                if (type == 0x6F) return Base.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                return length == 8 ? r.ReadInt64() : (object)r.ReadInt32();
            case 0xE7: // NVARCHAR
            case 0xA5: // BIGVARBINARY
                ushort maxLength = r.ReadUInt16();
                if (type == 0xE7) r.ReadBytes(5); // collation
                byte[] data;
                if (maxLength == 0xFFFF) data = ReadPlp(r);
                else
                {
                    ushort n = r.ReadUInt16();
                    data = n == 0xFFFF ? null : r.ReadBytes(n);
                }
                if (data == null || type == 0xA5) return data;
                return Encoding.Unicode.GetString(data);
            default:
                throw new InvalidDataException("TDS type " + type + " is not served");
        }
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (int n = r.ReadInt32(); n > 0; n = r.ReadInt32()) data.Write(r.ReadBytes(n));
        return data.ToArray();
    }

    // COLMETADATA and the ROWs, each column typed as the schema declares it: int, datetime, varbinary(max), else nvarchar(max).
    static long WriteRows(BinaryWriter w, SqliteDataReader rd)
    {
        var types = new char[rd.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)rd.FieldCount);
        for (int i = 0; i < rd.FieldCount; i++)
        {
            string declared = rd.GetDataTypeName(i).ToUpperInvariant();
            types[i] = declared.Contains("INT") ? 'i' : declared.Contains("DATE") ? 'd' : declared.Contains("BIN") || declared == "BLOB" ? 'b' : 's';
            w.Write(0);
            w.Write((ushort)0x0001); // nullable
            if (types[i] == 'i') w.Write(new byte[] { 0x26, 4 });
            else if (types[i] == 'd') w.Write(new byte[] { 0x6F, 8 });
            else if (types[i] == 'b') w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
            else w.Write(new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray());
            w.Write(B(rd.GetName(i)));
        }
        long count = 0;
        while (rd.Read())
        {
            count++;
            w.Write((byte)0xD1);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                bool isNull = rd.IsDBNull(i);
                if (types[i] == 'i' || types[i] == 'd')
                {
                    w.Write((byte)(isNull ? 0 : types[i] == 'i' ? 4 : 8));
                    if (isNull) continue;
                    if (types[i] == 'i') { w.Write(rd.GetInt32(i)); continue; }
                    DateTime value = rd.GetDateTime(i);
                    w.Write((value.Date - Base).Days);
                    w.Write((uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3));
                    continue;
                }
                if (isNull) { w.Write(ulong.MaxValue); continue; }
                byte[] data = types[i] == 'b' ? (byte[])rd.GetValue(i) : Encoding.Unicode.GetBytes(rd.GetString(i));
                w.Write((ulong)data.Length);
                if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                w.Write(0);
            }
        }
        return count;
    }

    // T-SQL to SQLite: TOP (n), WITH (NOLOCK), the database and schema prefixes, DELETE without FROM, and in the
    // schema script CREATE SCHEMA, IDENTITY and the (max) types.
    public static string Translate(string sql)
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        sql = Regex.Replace(sql, @"\[EasygestionEmpresarial\]\.|\[ppr\]\.", "", I);
        sql = Regex.Replace(sql, @"WITH\s*\(\s*NOLOCK\s*\)", "", I);
        sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", I);
        sql = Regex.Replace(sql, @"\bCREATE\s+SCHEMA\s+[^;\s]+;?", "", I);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        sql = Regex.Replace(sql, @"\bvarbinary\s*\(\s*max\s*\)", "BLOB", I);
        sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "TEXT", I);
        var top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)", I);
        if (top.Success) sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        return sql;
    }
}
