// A stand-in for Microsoft SQL Server (which cannot be had on this machine): it speaks TDS 7.4 to the site's
// SqlClient and forwards statements to PostgreSQL. This file is the TDS wire format: messages read from the
// client, and the tokens of the tabular results written back to it.

using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Constants of the TDS protocol that the stand-in uses.</summary>
static class Tds
{
    public const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
        TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;

    public const byte StatusEndOfMessage = 0x01, StatusResetConnection = 0x08;

    public const byte TokenDone = 0xFD, TokenDoneProc = 0xFE;
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort CommandSelect = 0xC1, CommandInsert = 0xC3;

    public const byte EnvDatabase = 1, EnvPacketSize = 4, EnvCollation = 7,
        EnvBeginTransaction = 8, EnvCommitTransaction = 9, EnvRollbackTransaction = 10;

    /// <summary>Latin1_General, LCID 0x0409, case-insensitive: SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
}

/// <summary>One request from the client: the packets up to the end-of-message bit, put together.</summary>
sealed record Message(byte Type, byte Status, byte[] Payload)
{
    /// <summary>Reads the next message, or returns null when the client has closed the connection.</summary>
    public static Message? Read(Stream stream)
    {
        var header = new byte[8];
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!ReadExactly(stream, header))
                return null;
            if (first)
                (type, status) = (header[0], header[1]);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(stream, body))
                return null;
            payload.Write(body);
            if ((header[1] & Tds.StatusEndOfMessage) != 0)
                return new Message(type, status, payload.ToArray());
        }
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }
}

/// <summary>Walks through the payload of a request, little-endian as TDS is.</summary>
sealed class PayloadReader(byte[] data, int position = 0)
{
    public int Remaining => data.Length - position;

    public byte U8() => data[position++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)); position += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position)); position += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(position)); position += 8; return v; }
    public void Skip(int count) => position += count;
    public byte[] Bytes(int count) { var v = data.AsSpan(position, count).ToArray(); position += count; return v; }
    public string Utf16(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Utf16(U8());

    /// <summary>Skips ALL_HEADERS (transaction descriptor and the like), which starts SQL batches, RPCs and TM requests.</summary>
    public static PayloadReader AfterAllHeaders(byte[] data)
    {
        int length = data.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data) : 0;
        return new PayloadReader(data, length >= 4 && length <= data.Length ? length : 0);
    }
}

/// <summary>How a PostgreSQL column goes over TDS.</summary>
enum ColumnKind { Int2, Int4, Int8, Decimal, Float, Bit, DateTime, Text, Binary }

sealed record Column(string Name, ColumnKind Kind, byte Scale)
{
    public static ColumnKind KindOf(Type type) =>
        type == typeof(short) ? ColumnKind.Int2 :
        type == typeof(int) ? ColumnKind.Int4 :
        type == typeof(long) ? ColumnKind.Int8 :
        type == typeof(decimal) ? ColumnKind.Decimal :
        type == typeof(float) || type == typeof(double) ? ColumnKind.Float :
        type == typeof(bool) ? ColumnKind.Bit :
        type == typeof(DateTime) || type == typeof(DateOnly) ? ColumnKind.DateTime :
        type == typeof(byte[]) ? ColumnKind.Binary :
        ColumnKind.Text;
}

/// <summary>Builds a response from tokens, then sends it as tabular-result packets.</summary>
sealed class TdsWriter
{
    const ushort MaxLength = 0xFFFF;   // the max length of NVARCHAR(MAX) and VARBINARY(MAX): values go as PLP
    const ulong PlpNull = ulong.MaxValue;
    static readonly DateTime SqlEpoch = new(1900, 1, 1);

    readonly MemoryStream body = new();

    public void U8(byte value) => body.WriteByte(value);
    public void U16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); body.Write(b); }
    public void U32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); body.Write(b); }
    public void U64(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); body.Write(b); }
    public void Raw(ReadOnlySpan<byte> bytes) => body.Write(bytes);
    void Utf16(string text) => body.Write(Encoding.Unicode.GetBytes(text));
    void BVarChar(string text) { U8((byte)text.Length); Utf16(text); }
    void BVarByte(byte[] bytes) { U8((byte)bytes.Length); Raw(bytes); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        U8(0xE3);
        U16((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        U8(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        U8(0xE3);
        U16((ushort)(3 + newValue.Length + oldValue.Length));
        U8(type);
        BVarByte(newValue);
        BVarByte(oldValue);
    }

    public void LoginAck()
    {
        const string program = "Microsoft SQL Server";
        U8(0xAD);
        U16((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
        U8(1);                                  // interface: SQL
        Raw([0x74, 0x00, 0x00, 0x04]);          // TDS 7.4
        BVarChar(program);
        Raw([16, 0, 0x03, 0xE8]);               // 16.0.1000
    }

    /// <summary>An ERROR token; the client raises it as a SqlException.</summary>
    public void Error(int number, byte severity, string message, string server)
    {
        if (message.Length > 4000)
            message = message[..4000];
        U8(0xAA);
        U16((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
        U32((uint)number);
        U8(1);                                  // state
        U8(severity);
        U16((ushort)message.Length);
        Utf16(message);
        BVarChar(server);
        BVarChar("");                           // procedure name
        U32(1);                                 // line number
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        U8(token);
        U16(status);
        U16(command);
        U64((ulong)count);
    }

    public void ColumnMetadata(IReadOnlyList<Column> columns)
    {
        U8(0x81);
        U16((ushort)columns.Count);
        foreach (var column in columns)
        {
            U32(0);                             // user type
            U16(0x0001);                        // flags: nullable
            switch (column.Kind)
            {
                case ColumnKind.Int2: Raw([0x26, 2]); break;                         // INTN
                case ColumnKind.Int4: Raw([0x26, 4]); break;
                case ColumnKind.Int8: Raw([0x26, 8]); break;
                case ColumnKind.Decimal: Raw([0x6A, 17, 38, column.Scale]); break;   // DECIMALN(38, scale)
                case ColumnKind.Float: Raw([0x6D, 8]); break;                        // FLTN
                case ColumnKind.Bit: Raw([0x68, 1]); break;                          // BITN
                case ColumnKind.DateTime: Raw([0x6F, 8]); break;                     // DATETIMN
                case ColumnKind.Binary: U8(0xA5); U16(MaxLength); break;             // VARBINARY(MAX)
                default: U8(0xE7); U16(MaxLength); Raw(Tds.Collation); break;        // NVARCHAR(MAX)
            }
            BVarChar(column.Name.Length > 128 ? column.Name[..128] : column.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object[] values)
    {
        U8(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            var value = values[i];
            var kind = columns[i].Kind;
            if (value is DBNull)
            {
                if (kind is ColumnKind.Text or ColumnKind.Binary)
                    U64(PlpNull);
                else
                    U8(0);
                continue;
            }
            switch (kind)
            {
                case ColumnKind.Int2: U8(2); U16((ushort)(short)value); break;
                case ColumnKind.Int4: U8(4); U32((uint)(int)value); break;
                case ColumnKind.Int8: U8(8); U64((ulong)(long)value); break;
                case ColumnKind.Decimal: Decimal((decimal)value, columns[i].Scale); break;
                case ColumnKind.Float: U8(8); U64((ulong)BitConverter.DoubleToInt64Bits(ToDouble(value))); break;
                case ColumnKind.Bit: U8(1); U8((bool)value ? (byte)1 : (byte)0); break;
                case ColumnKind.DateTime: DateTime(value); break;
                case ColumnKind.Binary: Plp((byte[])value); break;
                default: Plp(Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")); break;
            }
        }
    }

    /// <summary>Sign byte, then the magnitude of value * 10^scale as a 16-byte little-endian integer.</summary>
    void Decimal(decimal value, byte scale)
    {
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        if (scale > value.Scale)
            magnitude *= BigInteger.Pow(10, scale - value.Scale);
        else if (scale < value.Scale)
            magnitude /= BigInteger.Pow(10, value.Scale - scale);
        var bytes = new byte[16];
        magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
        U8(17);
        U8(value < 0 ? (byte)0 : (byte)1);
        Raw(bytes);
    }

    /// <summary>A float4 goes through its shortest text so that 0.1f arrives as 0.1, not 0.100000001490116.</summary>
    static double ToDouble(object value) =>
        value is float f ? double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : (double)value;

    /// <summary>DATETIME: days since 1900-01-01, then three-hundredths of a second since midnight.</summary>
    void DateTime(object value)
    {
        var time = value switch
        {
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            DateTime { Kind: DateTimeKind.Utc } t => t.ToLocalTime(),
            _ => (DateTime)value,
        };
        var days = (int)(time.Date - SqlEpoch).TotalDays;
        var ticks = (long)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
        if (ticks >= 300L * 86400)
            (days, ticks) = (days + 1, 0);
        U8(8);
        U32((uint)days);
        U32((uint)ticks);
    }

    /// <summary>A PLP value in one chunk: total length, chunk length, the bytes, a zero terminator.</summary>
    void Plp(byte[] bytes)
    {
        U64((ulong)bytes.Length);
        if (bytes.Length > 0)
        {
            U32((uint)bytes.Length);
            Raw(bytes);
        }
        U32(0);
    }

    /// <summary>Sends what was written as packets of at most packetSize bytes, the last one marked end-of-message.</summary>
    public void Send(Stream stream, ushort spid, int packetSize)
    {
        var data = body.GetBuffer().AsSpan(0, (int)body.Length);
        var packet = new byte[packetSize];
        byte id = 1;
        do
        {
            int chunk = Math.Min(data.Length, packetSize - 8);
            bool last = chunk == data.Length;
            packet[0] = Tds.TabularResult;
            packet[1] = last ? Tds.StatusEndOfMessage : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(chunk + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
            packet[6] = id++;
            packet[7] = 0;
            data[..chunk].CopyTo(packet.AsSpan(8));
            stream.Write(packet, 0, chunk + 8);
            data = data[chunk..];
        }
        while (data.Length > 0);
        stream.Flush();
        body.SetLength(0);
    }
}
