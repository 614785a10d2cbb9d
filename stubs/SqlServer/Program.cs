// A stand-in for Microsoft SQL Server (which cannot be had on this machine): it speaks TDS 7.4 to the site's
// SqlClient and forwards statements to PostgreSQL. This file is the server: it accepts connections, logs clients
// in, and runs their batches and transaction requests on a PostgreSQL connection of their own.
//
// Usage: SqlServer "<PostgreSQL connection string>"   (or PG_CONN=...; the port is SQL_PORT, 1433 by default)

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        var postgres = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("PG_CONN");
        if (string.IsNullOrWhiteSpace(postgres))
        {
            Console.Error.WriteLine("usage: SqlServer \"<PostgreSQL connection string>\"  (or set PG_CONN)");
            return 2;
        }
        var port = int.TryParse(Environment.GetEnvironmentVariable("SQL_PORT"), out var p) ? p : 1433;

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        for (ushort spid = 51; ; spid = spid == ushort.MaxValue ? (ushort)51 : (ushort)(spid + 1))
        {
            var session = new Session(listener.AcceptTcpClient(), postgres, spid);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection, and the PostgreSQL connection that runs its statements.</summary>
sealed class Session(TcpClient client, string postgresConnectionString, ushort spid)
{
    const string ServerName = "LANDETIX";

    readonly TdsWriter output = new();
    NpgsqlConnection? postgres;
    int packetSize = 4096;
    byte[]? transaction;                  // the descriptor of the open transaction, null when there is none
    long transactions;
    (ushort Status, ushort Command, long Count)? pendingDone;

    public void Run()
    {
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            while (Message.Read(stream) is { } message)
            {
                if ((message.Status & Tds.StatusResetConnection) != 0)
                    ResetConnection();
                var size = packetSize;    // a packet size agreed at login applies from the next response on
                Handle(message);
                output.Send(stream, spid, size);
                if (message.Type == Tds.Login7 && postgres == null)
                    break;                // the login failed, and the client has been told
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // the client went away
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"session {spid}: {e}");
        }
        finally
        {
            postgres?.Dispose();
            client.Dispose();
        }
    }

    void Handle(Message message)
    {
        switch (message.Type)
        {
            case Tds.PreLogin: PreLogin(); break;
            case Tds.Login7: Login(message.Payload); break;
            case Tds.SqlBatch: Batch(message.Payload); break;
            case Tds.Rpc: Rpc(message.Payload); break;
            case Tds.TransactionManager: TransactionRequest(message.Payload); break;
            // An attention is read only after the previous request has finished, so nothing is
            // cancelled, unlike SQL Server.
            case Tds.Attention: output.Done(Tds.TokenDone, Tds.DoneAttention, 0, 0); break;
            default: output.Done(Tds.TokenDone, Tds.DoneFinal, 0, 0); break;
        }
    }

    // ---- Login ----

    /// <summary>VERSION 16.0, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.</summary>
    void PreLogin() => output.Raw([
        0x00, 0, 26, 0, 6,   0x01, 0, 32, 0, 1,   0x02, 0, 33, 0, 1,   0x03, 0, 34, 0, 4,   0x04, 0, 38, 0, 1,   0xFF,
        16, 0, 0x03, 0xE8, 0, 0,   2,   0,   0, 0, 0, 0,   0]);

    /// <summary>
    /// User name and password are never read, so any login succeeds once PostgreSQL opens; SQL
    /// Server checks them.
    /// </summary>
    void Login(byte[] payload)
    {
        var login = new PayloadReader(payload);
        login.Skip(8);
        var requested = (int)login.U32();
        var database = LoginString(payload, 68);

        try
        {
            postgres = new NpgsqlConnection(postgresConnectionString);
            postgres.Open();
        }
        catch (Exception e)
        {
            postgres?.Dispose();
            postgres = null;
            output.Error(18456, 14, $"Login failed: PostgreSQL is not reachable ({e.Message})", ServerName);
            output.Done(Tds.TokenDone, Tds.DoneError, 0, 0);
            return;
        }
        output.EnvChange(Tds.EnvDatabase, database.Length > 0 ? database : postgres.Database, "master");
        output.EnvChange(Tds.EnvCollation, Tds.Collation, []);
        packetSize = requested is >= 512 and <= 32767 ? requested : 4096;
        output.EnvChange(Tds.EnvPacketSize, packetSize.ToString(), "4096");
        output.LoginAck();
        output.Done(Tds.TokenDone, Tds.DoneFinal, 0, 0);
    }

    /// <summary>A string of LOGIN7, given where its offset and length (in characters) are.</summary>
    static string LoginString(byte[] payload, int field)
    {
        if (payload.Length < field + 4)
            return "";
        var reader = new PayloadReader(payload, field);
        int offset = reader.U16(), length = reader.U16();
        return offset + 2 * length <= payload.Length ? new PayloadReader(payload, offset).Utf16(length) : "";
    }

    /// <summary>A pooled connection taken up again: end what its last user left open.</summary>
    void ResetConnection()
    {
        if (transaction == null)
            return;
        transaction = null;
        try { Execute("ROLLBACK"); } catch (Exception) { }
    }

    // ---- Requests ----

    void Batch(byte[] payload)
    {
        var reader = PayloadReader.AfterAllHeaders(payload);
        Run(reader.Utf16(reader.Remaining / 2), Tds.TokenDone);
    }

    /// <summary>Only sp_executesql with a statement and no parameters is run; any other call just answers DONE.</summary>
    void Rpc(byte[] payload)
    {
        try
        {
            var reader = PayloadReader.AfterAllHeaders(payload);
            var nameLength = reader.U16();
            var executeSql = nameLength == 0xFFFF ? reader.U16() == 10 : reader.Utf16(nameLength) == "sp_executesql";
            if (executeSql)
            {
                reader.Skip(2);                         // option flags
                reader.BVarChar();                      // parameter name
                reader.Skip(1);                         // status flags
                if (reader.U8() != 0xE7)
                    throw new NotSupportedException("sp_executesql: the statement must be NVARCHAR");
                var maxLength = reader.U16();
                reader.Skip(5);                         // collation
                var statement = maxLength == 0xFFFF ? PlpString(reader) : reader.Utf16(reader.U16() / 2);
                if (reader.Remaining > 0)
                    throw new NotSupportedException("sp_executesql with parameters is not supported by this stand-in");
                Run(statement, Tds.TokenDoneProc);
                return;
            }
        }
        catch (Exception e)
        {
            Fail(e, Tds.TokenDoneProc);
            return;
        }
        output.Done(Tds.TokenDoneProc, Tds.DoneFinal, 0, 0);
    }

    static string PlpString(PayloadReader reader)
    {
        reader.U64();                                   // total length
        var text = new StringBuilder();
        for (var chunk = reader.U32(); chunk > 0; chunk = reader.U32())
            text.Append(reader.Utf16((int)chunk / 2));
        return text.ToString();
    }

    /// <summary>Begin, commit, rollback and save: the client's SqlTransaction.</summary>
    void TransactionRequest(byte[] payload)
    {
        try
        {
            var reader = PayloadReader.AfterAllHeaders(payload);
            switch (reader.U16())
            {
                case 5:                                 // TM_BEGIN_XACT
                    if (transaction != null)
                        throw new InvalidOperationException("a transaction is already open on this connection");
                    Execute("BEGIN");
                    transaction = BitConverter.GetBytes(((long)spid << 32) | ++transactions);
                    output.EnvChange(Tds.EnvBeginTransaction, transaction, []);
                    break;
                case 7:                                 // TM_COMMIT_XACT
                    EndTransaction("COMMIT", Tds.EnvCommitTransaction);
                    break;
                case 8:                                 // TM_ROLLBACK_XACT, to a savepoint when it has a name
                    var savepoint = TransactionName(reader);
                    if (savepoint.Length > 0)
                        Execute($"ROLLBACK TO SAVEPOINT {QuoteName(savepoint)}");
                    else
                        EndTransaction("ROLLBACK", Tds.EnvRollbackTransaction);
                    break;
                case 9:                                 // TM_SAVE_XACT
                    Execute($"SAVEPOINT {QuoteName(TransactionName(reader))}");
                    break;
            }
            output.Done(Tds.TokenDone, Tds.DoneFinal, 0, 0);
        }
        catch (Exception e)
        {
            Fail(e, Tds.TokenDone);
        }
    }

    void EndTransaction(string statement, byte envChange)
    {
        var descriptor = transaction ?? new byte[8];
        transaction = null;
        try
        {
            Execute(statement);
        }
        finally
        {
            output.EnvChange(envChange, [], descriptor);   // either way the transaction is over
        }
    }

    /// <summary>SqlClient sends the length of a transaction or savepoint name in bytes, not in characters.</summary>
    static string TransactionName(PayloadReader reader) => reader.Remaining > 0 ? reader.Utf16(reader.U8() / 2) : "";

    static string QuoteName(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    // ---- Running statements ----

    /// <summary>
    /// Runs a batch: every result set becomes COLMETADATA, ROWs and a DONE. Inside a transaction the batch is
    /// wrapped in a savepoint, so that a failed statement does not doom the transaction, as in SQL Server.
    /// </summary>
    void Run(string sql, byte doneToken)
    {
        sql = Rewrite.ToPostgres(sql);
        var savepoint = transaction != null;
        try
        {
            if (savepoint)
                Execute("SAVEPOINT tds_batch");
            using (var command = new NpgsqlCommand(sql, postgres) { CommandTimeout = 0 })
            using (var reader = command.ExecuteReader())
            {
                long counted = 0;
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        counted = CountChanges(reader.RecordsAffected, counted);
                        ResultSet(reader);
                    }
                }
                while (reader.NextResult());
                CountChanges(reader.RecordsAffected, counted);
            }
            if (savepoint)
                Execute("RELEASE SAVEPOINT tds_batch");
            var done = pendingDone ?? (Tds.DoneFinal, 0, 0L);
            pendingDone = null;
            output.Done(doneToken, done.Status, done.Command, done.Count);
        }
        catch (Exception e)
        {
            if (savepoint)
            {
                // A failure undoes the whole batch, even the statements before the failing one;
                // SQL Server by default keeps those for most errors.
                try { Execute("ROLLBACK TO SAVEPOINT tds_batch; RELEASE SAVEPOINT tds_batch"); } catch (Exception) { }
            }
            Fail(e, doneToken);
        }
    }

    /// <summary>Rows changed since the last count become a DONE of their own, so ExecuteNonQuery returns them.</summary>
    long CountChanges(int recordsAffected, long counted)
    {
        if (recordsAffected > counted)
            Pend(Tds.DoneCount, Tds.CommandInsert, recordsAffected - counted);
        return Math.Max(recordsAffected, counted);
    }

    void ResultSet(NpgsqlDataReader reader)
    {
        var count = reader.FieldCount;
        var kinds = Enumerable.Range(0, count).Select(i => Column.KindOf(reader.GetFieldType(i))).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[count];
            reader.GetValues(row);
            rows.Add(row);
        }
        // A numeric column's scale is its declared one, or else the largest among its values (SUM(), 1.0/3, ...).
        var columns = Enumerable.Range(0, count).Select(i => new Column(reader.GetName(i), kinds[i],
            kinds[i] != ColumnKind.Decimal ? (byte)0 : (byte)Math.Max(DeclaredScale(reader.GetDataTypeName(i)),
                rows.Select(r => r[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max()))).ToList();

        FlushPendingDone();
        output.ColumnMetadata(columns);
        foreach (var row in rows)
            output.Row(columns, row);
        Pend(Tds.DoneCount, Tds.CommandSelect, rows.Count);
    }

    static int DeclaredScale(string typeName)
    {
        var match = Regex.Match(typeName, @"^numeric\(\d+,\s*(\d+)\)$");
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    /// <summary>Holds back a DONE until it is known whether more follows it (DONE_MORE) or not.</summary>
    void Pend(ushort status, ushort command, long count)
    {
        FlushPendingDone();
        pendingDone = (status, command, count);
    }

    void FlushPendingDone()
    {
        if (pendingDone is { } done)
            output.Done(Tds.TokenDone, (ushort)(done.Status | Tds.DoneMore), done.Command, done.Count);
        pendingDone = null;
    }

    /// <summary>An ERROR token and a DONE with the error bit: the client raises a SqlException.</summary>
    void Fail(Exception e, byte doneToken)
    {
        FlushPendingDone();
        var message = e is PostgresException pg ? pg.MessageText : e.Message;
        // Every error is number 50000 with severity 16; SQL Server gives each error its own
        // number.
        output.Error(50000, 16, message, ServerName);
        output.Done(doneToken, Tds.DoneError, 0, 0);
    }

    void Execute(string sql)
    {
        using var command = new NpgsqlCommand(sql, postgres) { CommandTimeout = 0 };
        command.ExecuteNonQuery();
    }
}

/// <summary>The only rewriting of T-SQL into PostgreSQL: procedure calls, SCOPE_IDENTITY(), GETDATE() and binary constants.</summary>
static class Rewrite
{
    const string Value = @"N?'(?:[^']|'')*'|[-+]?\d+(?:\.\d*)?|NULL";
    const string Argument = @"(?:@\w+\s*=\s*)?(?<value>" + Value + ")";

    static readonly Regex ProcedureCall = new(
        @"^(?<exec>EXEC(?:UTE)?\s+)?(?<name>(?:\[?\w+\]?\.)?\[?\w+\]?)(?:\s+" + Argument + @"(?:\s*,\s*" + Argument + @")*)?\s*;?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    static readonly Regex ScopeIdentity = new(@"\bSCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex GetDate = new(@"\bGETDATE\s*\(\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A string literal, kept as it is, or a binary constant (0x and hex digits), which becomes a bytea.</summary>
    static readonly Regex StringOrBinary = new(@"N?'(?:[^']|'')*'|\b0x(?<hex>[0-9A-Fa-f]*)\b", RegexOptions.CultureInvariant);

    /// <summary>Words that begin a statement: a batch led by one of them is not a procedure call.</summary>
    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABORT", "ALTER", "ANALYZE", "BEGIN", "CALL", "CHECKPOINT", "CLOSE", "CLUSTER", "COMMENT", "COMMIT", "COPY",
        "CREATE", "DEALLOCATE", "DECLARE", "DELETE", "DISCARD", "DO", "DROP", "END", "EXPLAIN", "FETCH", "GRANT",
        "INSERT", "LISTEN", "LOCK", "MERGE", "MOVE", "NOTIFY", "PREPARE", "REFRESH", "REINDEX", "RELEASE", "RESET",
        "REVOKE", "ROLLBACK", "SAVEPOINT", "SELECT", "SET", "SHOW", "START", "TABLE", "TRUNCATE", "UNLISTEN",
        "UPDATE", "VACUUM", "VALUES", "WITH",
    };

    public static string ToPostgres(string sql)
    {
        var call = ProcedureCall.Match(sql.Trim());
        if (call.Success && (call.Groups["exec"].Success || !Keywords.Contains(call.Groups["name"].Value.Split('.')[0])))
        {
            var name = call.Groups["name"].Value.Replace("[", "").Replace("]", "");
            // Named arguments lose their names and go by position; SQL Server matches them by
            // name.
            var arguments = call.Groups["value"].Captures.Select(c => c.Value.EndsWith('\'') && c.Value[0] is 'N' or 'n'
                ? c.Value[1..] : c.Value);
            sql = $"SELECT * FROM {name}({string.Join(", ", arguments)})";
        }
        sql = StringOrBinary.Replace(sql, m => m.Groups["hex"].Success ? $"'\\x{m.Groups["hex"].Value}'::bytea" : m.Value);
        // lastval() is the session's last sequence value from any table or trigger, and now()
        // stays fixed for the whole transaction; SCOPE_IDENTITY() keeps to the current scope and
        // GETDATE() reads the clock each time.
        return GetDate.Replace(ScopeIdentity.Replace(sql, "lastval()"), "now()");
    }
}
