// Stand-in for SQL Server, a whole engine these machines lack: it speaks the small part of TDS that
// System.Data.SqlClient uses for one statement a request (SQL batch or sp_executesql with int and
// string parameters) and runs each statement, unchanged, on a SQLite file. Listens on 127.0.0.1 only.
using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs;

public sealed class SqlServer : IDisposable
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private const int PacketSize = 4096;
    private readonly TcpListener listener;
    private readonly string database;

    public int Port { get; }

    public string ConnectionString => $"Server=127.0.0.1,{Port};User Id=sa;Password=x;Encrypt=false";

    /// <summary>Serves the SQLite file on the port, or on a free one when the port is 0.</summary>
    public SqlServer(string database, int port = 0)
    {
        this.database = database;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var db = new SQLiteConnection("Data Source=" + database))
        {
            var stream = client.GetStream();
            db.Open();
            try
            {
                while (true)
                {
                    var (type, message) = ReadMessage(stream);
                    var reply = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: encryption not supported, so no TLS
                            reply.Write(new byte[] { 0x01, 0, 6, 0, 1, 0xFF, 0x02 });
                            break;
                        // The user name and password in the login are never read, so any
                        // credentials are accepted, whereas SQL Server checks them and refuses a
                        // failed login.
                        case 0x10: // LOGIN7
                            reply.Write((byte)0xE3);
                            reply.Write((ushort)8);
                            reply.Write(new byte[] { 7, 5 });
                            reply.Write(Collation);
                            reply.Write((byte)0);
                            var name = Encoding.Unicode.GetBytes("SQLite stand-in");
                            reply.Write((byte)0xAD);
                            reply.Write((ushort)(11 + name.Length));
                            reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            reply.Write(name);
                            reply.Write(new byte[] { 1, 0, 0, 0 });
                            Done(reply, 0, 0xC1, 0);
                            break;
                        case 0x06: // attention
                            Done(reply, 0x20, 0, 0);
                            break;
                        default:
                            Run(db, reply, type, message);
                            break;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }
    }

    private static (byte, byte[]) ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
            if ((header[1] & 0x01) != 0)
                return (header[0], message.ToArray());
        }
    }

    private static void Send(Stream stream, byte[] reply)
    {
        var packets = new MemoryStream();
        byte id = 1;
        int offset = 0;
        do
        {
            int size = Math.Min(PacketSize - 8, reply.Length - offset);
            bool last = offset + size == reply.Length;
            packets.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
            packets.Write(reply, offset, size);
            offset += size;
        } while (offset < reply.Length);
        stream.Write(packets.ToArray());
    }

    private static void Done(BinaryWriter w, ushort status, ushort command, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    /// <summary>Runs a SQL batch (type 0x01) or an sp_executesql RPC (type 0x03).</summary>
    private static void Run(SQLiteConnection db, BinaryWriter w, byte type, byte[] message)
    {
        try
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            using var command = new SQLiteCommand(db);
            if (type == 0x01)
                command.CommandText = Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position));
            else if (type == 0x03 && r.ReadUInt16() == 0xFFFF && r.ReadUInt16() == 10)
            {
                r.ReadUInt16(); // option flags
                for (int i = 0; r.BaseStream.Position < message.Length; i++)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte(); // status flags
                    object value = ReadValue(r);
                    if (i == 0)
                        command.CommandText = (string)value;
                    else if (i > 1) // i == 1 holds the declarations
                        command.Parameters.AddWithValue(name, value);
                }
            }
            else
                throw new NotSupportedException($"request type 0x{type:X2} is not served by this stand-in");

            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                // Only statements that start with INSERT, UPDATE or DELETE report an affected-row
                // count here; every other statement without result columns reports none.
                bool changes = Regex.IsMatch(command.CommandText, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);
                Done(w, (ushort)(changes ? 0x10 : 0), (ushort)(changes ? 0xC3 : 0), changes ? reader.RecordsAffected : 0);
                return;
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            WriteRows(w, reader, rows);
        }
        catch (Exception e) when (e is SQLiteException || e is NotSupportedException)
        {
            // Every SQLite or unsupported-request failure is sent as one error with the same fixed
            // number and severity, whatever its cause, where SQL Server gives each error its own
            // number; any other exception escapes Serve and drops the connection.
            var text = Encoding.Unicode.GetBytes(e.Message);
            var server = Encoding.Unicode.GetBytes("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, 0x02, 0, 0);
        }
    }

    private static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x26 || type == 0x68) // INTN, BITN
        {
            r.ReadByte();
            byte[] bytes = r.ReadBytes(r.ReadByte());
            return bytes.Length switch { 0 => DBNull.Value, 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) };
        }
        if (type == 0xE7) // NVARCHAR
        {
            r.ReadUInt16();
            r.ReadBytes(Collation.Length);
            int length = r.ReadUInt16();
            return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
        }
        throw new NotSupportedException($"parameter type 0x{type:X2} is not served by this stand-in");
    }

    private enum Kind { Int, Long, Real, Text }

    private static void WriteRows(BinaryWriter w, SQLiteDataReader reader, List<object[]> rows)
    {
        var kinds = new Kind[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            var values = rows.Select(row => row[i]).Where(v => v is not DBNull).ToList();
            // Each column's type is chosen from the values this query returned, not from the
            // declared column type that SQL Server reports: with no rows, or only nulls, every
            // column goes out as a 4-byte int.
            kinds[i] = values.Any(v => v is string || v is byte[] || v is DateTime) ? Kind.Text
                : values.Any(v => v is double || v is float || v is decimal) ? Kind.Real
                : values.Any(v => Convert.ToInt64(v) is < int.MinValue or > int.MaxValue) ? Kind.Long : Kind.Int;
            w.Write(0); // user type
            w.Write((ushort)1); // nullable
            w.Write(kinds[i] switch { Kind.Text => new byte[] { 0xE7, 0x40, 0x1F }, Kind.Real => new byte[] { 0x6D, 8 }, Kind.Long => new byte[] { 0x26, 8 }, _ => new byte[] { 0x26, 4 } });
            if (kinds[i] == Kind.Text)
                w.Write(Collation);
            var name = Encoding.Unicode.GetBytes(reader.GetName(i));
            w.Write((byte)(name.Length / 2));
            w.Write(name);
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object value = row[i];
                if (kinds[i] == Kind.Text)
                {
                    var text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)(text?.Length ?? 0xFFFF));
                    w.Write(text ?? []);
                }
                else if (value is DBNull)
                    w.Write((byte)0);
                else if (kinds[i] == Kind.Real)
                {
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value));
                }
                else if (kinds[i] == Kind.Long)
                {
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(value));
                }
                else
                {
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value));
                }
            }
        }
        Done(w, 0x10, 0xC1, rows.Count);
    }

    public void Dispose() => listener.Stop();

    public static void Main(string[] args)
    {
        using var server = new SqlServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433);
        Console.WriteLine($"SQL Server stand-in serving {args[0]}: {server.ConnectionString}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
