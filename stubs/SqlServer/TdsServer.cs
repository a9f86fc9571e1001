// Stand-in for Microsoft SQL Server (not the real product), which these machines can't have: a loopback
// TCP server that speaks enough TDS 7.4 (MS-TDS) for System.Data.SqlClient, without TLS, accepting any
// login, and keeping its databases in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class Session(Database database)
{
    public Database Database = database, LoginDatabase = database;
    public long? Identity;
    public bool FmtOnly;
    public Table? BulkTable;
    public int PacketSize = 4096;
    public readonly MemoryStream Output = new();
    BinaryWriter Out => new(Output, Encoding.Unicode, true);

    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] s_collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    // a token with a two-byte length before its body
    public void Token(byte nType, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer, Encoding.Unicode));
        var o = Out;
        o.Write(nType);
        o.Write((ushort)buffer.Length);
        o.Write(buffer.ToArray());
    }

    public static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void Env(byte nType, string strNew, string strOld) =>
        Token(0xE3, w => { w.Write(nType); BVarChar(w, strNew); BVarChar(w, strOld); });

    public void Done(ushort nStatus, long nCount)
    {
        var o = Out;
        o.Write((byte)0xFD);
        o.Write(nStatus);
        o.Write((ushort)0);
        o.Write(nCount);
    }

    public void Error(int nNumber, string strMessage) => Token(0xAA, w =>
    {
        w.Write(nNumber);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)strMessage.Length);
        w.Write(Encoding.Unicode.GetBytes(strMessage));
        BVarChar(w, "SqlServerStandIn");
        BVarChar(w, "");
        w.Write(1);
    });

    public void Use(Database db)
    {
        Env(1, db.Name, Database.Name);
        Database = db;
    }

    public void Result(List<Column> columns, List<object?[]> rows)
    {
        var o = Out;
        o.Write((byte)0x81);
        o.Write((ushort)columns.Count);
        foreach (var column in columns)
        {
            o.Write(0);
            o.Write((ushort)((column.Nullable ? 0x01 : 0) | 0x08 | (column.Identity ? 0x10 : 0)));
            var type = column.Type;
            if (type.Kind is ColType.NChar or ColType.NVarChar)
            {
                o.Write((byte)(type.Kind == ColType.NChar ? 0xEF : 0xE7));
                o.Write((ushort)(type.Length < 0 ? 0xFFFF : type.Length * 2));
                o.Write(s_collation);
            }
            else if (column.Nullable)
            {
                o.Write((byte)(type.Kind == ColType.DateTime ? 0x6F : 0x26));
                o.Write((byte)Size(type));
            }
            else
                o.Write(type.Kind switch { ColType.DateTime => (byte)0x3D, ColType.BigInt => (byte)0x7F, ColType.SmallInt => (byte)0x34, _ => (byte)0x38 });
            BVarChar(o, column.Name);
        }
        foreach (var row in rows)
        {
            o.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
                WriteValue(o, columns[i].Type, row[i], columns[i].Nullable);
        }
        Done(0x11, rows.Count);
    }

    static int Size(SqlType type) => type.Kind switch { ColType.BigInt or ColType.DateTime => 8, ColType.SmallInt => 2, _ => 4 };

    static readonly DateTime s_epoch = new(1900, 1, 1);

    // a NOT NULL int or datetime column has the fixed-length type, whose values come without a length
    static void WriteValue(BinaryWriter o, SqlType type, object? value, bool bNullable)
    {
        if (type.Kind is ColType.NChar or ColType.NVarChar)
        {
            byte[]? data = value == null ? null : Encoding.Unicode.GetBytes((string)value);
            if (type.Length >= 0)
            {
                o.Write((ushort)(data?.Length ?? 0xFFFF));
            }
            else
            {
                o.Write(data == null ? ulong.MaxValue : (ulong)data.Length);
                if (data == null) return;
                if (data.Length > 0) o.Write(data.Length);
                o.Write(data);
                data = BitConverter.GetBytes(0);
            }
            if (data != null) o.Write(data);
            return;
        }
        if (value == null) { o.Write((byte)0); return; }
        if (bNullable)
            o.Write((byte)Size(type));
        if (value is DateTime d)
        {
            o.Write((d - s_epoch).Days);
            o.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
            return;
        }
        long n = (long)value;
        int nSize = Size(type);
        if (nSize == 8) o.Write(n); else if (nSize == 4) o.Write((int)n); else o.Write((short)n);
    }

    static object? ReadValue(BinaryReader r, SqlType type, int nFixed)
    {
        if (type.Kind is ColType.NChar or ColType.NVarChar)
        {
            if (type.Length >= 0)
            {
                ushort nBytes = r.ReadUInt16();
                return nBytes == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(nBytes));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new StringBuilder();
            for (int nChunk; (nChunk = r.ReadInt32()) > 0;)
                text.Append(Encoding.Unicode.GetString(r.ReadBytes(nChunk)));
            return text.ToString();
        }
        int nLength = nFixed > 0 ? nFixed : r.ReadByte();
        if (nLength == 0) return null;
        if (type.Kind == ColType.DateTime)
            return s_epoch.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
        return nLength == 8 ? r.ReadInt64() : nLength == 4 ? r.ReadInt32() : r.ReadInt16();
    }

    // a bulk load: COLMETADATA, ROWs and DONE for the table that the last "insert bulk" named
    public void BulkLoad(BinaryReader r)
    {
        var table = BulkTable ?? throw new SqlError(4804, "The bulk load has no insert bulk statement before it.");
        BulkTable = null;
        if (r.ReadByte() != 0x81) throw new SqlError(4804, "The bulk load does not start with column metadata.");
        var columns = new List<(int Index, SqlType Type, int Fixed)>();
        for (int nCount = r.ReadUInt16(); nCount > 0; nCount--)
        {
            r.ReadUInt32();
            r.ReadUInt16();
            byte nTds = r.ReadByte();
            int nFixed = nTds switch { 0x3D or 0x7F => 8, 0x38 => 4, 0x34 => 2, _ => 0 };   // NOT NULL columns come without a length
            SqlType type;
            if (nTds is 0xE7 or 0xEF)
            {
                int nMax = r.ReadUInt16();
                r.ReadBytes(5);
                type = new SqlType(nTds == 0xEF ? ColType.NChar : ColType.NVarChar, nMax == 0xFFFF ? -1 : nMax / 2);
            }
            else
            {
                int nSize = nFixed > 0 ? nFixed : r.ReadByte();
                type = nTds is 0x6F or 0x3D ? new SqlType(ColType.DateTime, 0)
                    : nTds is 0x26 or 0x38 or 0x7F or 0x34 ? new SqlType(nSize == 8 ? ColType.BigInt : nSize == 2 ? ColType.SmallInt : ColType.Int, 0)
                    : throw new SqlError(4816, $"The SQL Server stand-in does not take TDS type 0x{nTds:X2} in a bulk load.");
            }
            string strName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            columns.Add((table.Index(strName), type, nFixed));
        }
        int nRows = 0;
        while (r.ReadByte() == 0xD1)
        {
            var row = new object?[table.Columns.Count];
            foreach (var (nIndex, type, nFixed) in columns)
                row[nIndex] = Engine.To(ReadValue(r, type, nFixed), table.Columns[nIndex].Type);
            // Rows are added one by one, so a failing row leaves the earlier ones in the table;
            // SQL Server rolls back the whole bulk batch.
            table.Add(this, row);
            nRows++;
        }
        Done(0x10, nRows);
    }
}

public class TdsServer
{
    readonly Engine m_engine = new();
    TcpListener? m_listener;

    // listens on 127.0.0.1:nPort (0 for a free port) and returns the port
    public int Start(int nPort)
    {
        m_listener = new TcpListener(IPAddress.Loopback, nPort);
        m_listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = m_listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    void Serve(TcpClient client)
    {
        client.NoDelay = true;
        using var stream = client.GetStream();
        var session = new Session(m_engine.Databases["master"]);
        try
        {
            while (true)
            {
                var (nType, nStatus, payload) = ReadMessage(stream);
                // The lock runs one message from any connection at a time, whereas SQL Server
                // serves sessions concurrently.
                lock (m_engine)
                {
                    Handle(session, nType, nStatus, payload);
                    Send(stream, session);
                }
            }
        }
        catch (Exception e) when (e is not EndOfStreamException and not IOException)
        {
            Console.Error.WriteLine(e);
        }
        catch (Exception) { }
    }

    static (byte, byte, byte[]) ReadMessage(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte nType = 0, nStatus = 0;
        for (bool bFirst = true; ; bFirst = false)
        {
            stream.ReadExactly(header);
            if (bFirst) { nType = header[0]; nStatus = header[1]; }
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            payload.Write(data);
            if ((header[1] & 0x01) != 0) return (nType, nStatus, payload.ToArray());
        }
    }

    // sends the session's output as one message, split into packets of the negotiated size
    static void Send(Stream stream, Session session)
    {
        var data = session.Output.ToArray();
        session.Output.SetLength(0);
        int nChunk = session.PacketSize - 8;
        for (int nOffset = 0, nPacket = 1; ; nOffset += nChunk, nPacket++)
        {
            int nLength = Math.Min(nChunk, data.Length - nOffset);
            bool bLast = nOffset + nLength >= data.Length;
            // The SPID field is always 0 here, where SQL Server puts the session's SPID.
            stream.Write([0x04, (byte)(bLast ? 1 : 0), (byte)((nLength + 8) >> 8), (byte)(nLength + 8), 0, 0, (byte)nPacket, 0]);
            stream.Write(data, nOffset, nLength);
            if (bLast) return;
        }
    }

    void Handle(Session session, byte nType, byte nStatus, byte[] payload)
    {
        var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
        switch (nType)
        {
            case 0x12:  // PRELOGIN: version, encryption NOT_SUP, instance, MARS off
                session.Output.Write([0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                                      15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00]);
                break;
            case 0x10:  // LOGIN7
                session.PacketSize = BitConverter.ToInt32(payload, 8);
                string strDb = Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 68), BitConverter.ToUInt16(payload, 70) * 2);
                if (strDb.Length > 0 && !m_engine.Databases.ContainsKey(strDb))
                {
                    session.Error(4060, $"Cannot open database \"{strDb}\" requested by the login. The login failed.");
                    session.Done(2, 0);
                    break;
                }
                session.Use(session.LoginDatabase = m_engine.Databases[strDb.Length > 0 ? strDb : "master"]);
                session.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Session.s_collation); w.Write((byte)0); });
                session.Env(4, session.PacketSize.ToString(), "4096");
                session.Token(0xAD, w => { w.Write((byte)1); w.Write([0x74, 0, 0, 4]); Session.BVarChar(w, "SqlServerStandIn"); w.Write([15, 0, 0x07, 0xD0]); });
                session.Done(0, 0);
                break;
            case 0x01:  // SQL batch: ALL_HEADERS, then the text
                // A reset only returns the session to its login database, and FmtOnly, Identity
                // and a pending BulkTable carry over; SQL Server's reset also clears session state
                // such as SET options.
                if ((nStatus & 0x08) != 0)
                    session.Database = session.LoginDatabase;
                int nHeaders = r.ReadInt32();
                m_engine.RunBatch(session, Encoding.Unicode.GetString(payload, nHeaders, payload.Length - nHeaders));
                break;
            case 0x07:  // bulk load
                try
                {
                    session.BulkLoad(r);
                }
                catch (Exception e)
                {
                    session.Error((e as SqlError)?.Number ?? 4832, e.Message);
                    session.Done(2, 0);
                }
                break;
            case 0x06:  // attention
                // Each batch runs to its end before the next message is read, so an attention only
                // gets its acknowledging DONE and cancels nothing, unlike SQL Server.
                session.Done(0x20, 0);
                break;
            default:
                session.Error(50000, $"The SQL Server stand-in does not take TDS messages of type {nType}.");
                session.Done(2, 0);
                break;
        }
    }
}
