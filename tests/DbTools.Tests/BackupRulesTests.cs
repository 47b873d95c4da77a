/*
 * Unit tests that run in process, with no app or database: cron parsing and next-match times,
 * naming and resolving backup paths, round trips through the backup stream wrappers, and the SQL
 * Server logical backup script. For the script test, a DbConnection subclass hands out commands
 * that answer the given DataTables in the order the commands are created. That way the provider
 * reads fixed schema and column rows, and its whole output can be checked as text.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using DbTools.Backups;
using DbTools.Connectors;
using DbTools.Providers;

namespace DbTools.Tests;

/// <summary>Cron, backup paths, backup streams and the SQL Server logical script, in process.</summary>
public class BackupRulesTests
{
    /// <summary>
    /// Builds a UTC time; seconds default to zero.
    /// </summary>
    private static DateTime Utc(int y, int mo, int d, int h, int mi, int s = 0) => new(y, mo, d, h, mi, s, DateTimeKind.Utc);

    [Fact]
    public void Cron_FieldsListsRangesSteps_NextAfter()
    {
        // Minutes 0/15/30/45, hours 0-6 every 2, the 1st or 15th, Monday to Friday (all must match).
        var cron = CronExpression.Parse("*/15  0-6/2 1,15 * 1-5");
        // 00:00 itself matches, but the next time must be strictly later, so the answer is 00:15.
        Assert.Equal(Utc(2024, 1, 1, 0, 15), cron.NextAfter(Utc(2024, 1, 1, 0, 0)));   // strictly after
        // After 00:59:59 the next allowed hour in 0-6/2 is 2, at minute 0.
        Assert.Equal(Utc(2024, 1, 1, 2, 0), cron.NextAfter(Utc(2024, 1, 1, 0, 59, 59)));
        // After 06:45 the 1st has no slots left, so the next match is the first slot on the 15th.
        Assert.Equal(Utc(2024, 1, 15, 0, 0), cron.NextAfter(Utc(2024, 1, 1, 6, 45)));   // the 15th is a Monday
        // 06:45 on Feb 15 is the last slot of that day, and the next matching 1st is March 1.
        Assert.Equal(Utc(2024, 3, 1, 0, 0), cron.NextAfter(Utc(2024, 2, 15, 6, 45)));   // Mar 1 2024 is a Friday
        // Seconds are dropped: after 10:00:30 the next match is the next whole minute.
        Assert.Equal(Utc(2024, 5, 6, 10, 1), CronExpression.Parse("* * * * *").NextAfter(Utc(2024, 5, 6, 10, 0, 30)));
        Assert.Equal(Utc(2024, 5, 6, 10, 10), CronExpression.Parse("5,10 * * * *").NextAfter(Utc(2024, 5, 6, 10, 7)));
        // February 30 never occurs, so there is no next time and the result is null.
        Assert.Null(CronExpression.Parse("0 0 30 2 *").NextAfter(Utc(2024, 1, 1, 0, 0)));
    }

    [Fact]
    public void Cron_RejectsMalformed()
    {
        // These are, in turn: empty, only four fields, minute 60, a step of 0, a reversed range,
        // weekday 7, and a non-numeric field.
        foreach (var expr in new[] { "", "* * * *", "60 * * * *", "*/0 * * * *", "5-2 * * * *", "* * * * 7", "x * * * *" })
            Assert.Throws<ArgumentException>(() => CronExpression.Parse(expr));
    }

    [Fact]
    public void BackupPath_ConnectorDirectory_AndResolve()
    {
        // The expected folder names end with the first eight hex digits of this id.
        var id = Guid.Parse("0123abcd-0000-0000-0000-000000000000");
        // The label " My DB/x " is trimmed, and its space and slash become underscores, giving
        // "My_DB_x".
        Assert.Equal(Path.Combine("/r", "bob", "My_DB_x--0123abcd"), BackupPathHelper.GetConnectorDirectory("/r", "bob", " My DB/x ", id));
        // A blank owner falls back to "admin", and a ".." label becomes "_".
        Assert.Equal(Path.Combine("/r", "admin", "_--0123abcd"), BackupPathHelper.GetConnectorDirectory("/r", " ", "..", id));

        Assert.Null(BackupPathHelper.ResolveFilePath(null));
        // A path to a file that does not exist resolves to null, as null does.
        Assert.Null(BackupPathHelper.ResolveFilePath(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".none")));
        var file = Path.GetTempFileName();
        // A relative path is resolved against the current directory and gives the full path of the
        // existing file.
        try { Assert.Equal(file, BackupPathHelper.ResolveFilePath(Path.GetRelativePath(Environment.CurrentDirectory, file))); }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData(BackupCompression.Gzip)]
    [InlineData(BackupCompression.None)]
    public async Task BackupStreams_RoundTrip_WithChecksum(BackupCompression compression)
    {
        // 500 copies of the same line, so gzip is sure to shrink it.
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("INSERT INTO t VALUES (1);\n", 500)));
        var output = new MemoryStream();
        var w = BackupStreams.Wrap(compression, output);
        await w.WriteAsync(data);
        // Called for both settings, so the Gzip trailer is written before the output is hashed or
        // read.
        await BackupStreams.FinalizeGzipAsync(w, default);
        var sha = await BackupStreams.ComputeSha256Async(output, 0, default);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(output.ToArray())), sha);
        // Only Gzip makes the output smaller than the input; None keeps the same size.
        Assert.Equal(compression == BackupCompression.Gzip, output.Length < data.Length);

        var back = new MemoryStream();
        // Unwrap reverses Wrap for the same compression setting and gives back the original bytes.
        await BackupStreams.Unwrap(compression, new MemoryStream(output.ToArray())).CopyToAsync(back);
        Assert.Equal(data, back.ToArray());
    }

    [Fact]
    public async Task SqlServerLogicalScript_OwnColumnsPerTable_CharLengths_DecimalScale_NoDanglingInsert()
    {
        // This first table answers the provider's first command with a row for each column of each
        // table. Table B also has the computed column Total, which must not appear in the script.
        var schema = Table("s", "t", "c", "ty", ("len", typeof(short)), ("nul", typeof(bool)), ("ident", typeof(bool)), ("comp", typeof(bool)),
            ("prec", typeof(byte)), ("scale", typeof(byte)));
        schema.Rows.Add("dbo", "A", "Id", "int", (short)4, false, true, false, (byte)10, (byte)0);
        // Lengths are in bytes, so nvarchar 200 is written as nvarchar(100) and nchar 20 as
        // nchar(10). A length of -1 is written as max, and varbinary keeps its 16.
        schema.Rows.Add("dbo", "A", "Name", "nvarchar", (short)200, true, false, false, (byte)0, (byte)0);
        schema.Rows.Add("dbo", "A", "Note", "nvarchar", (short)-1, true, false, false, (byte)0, (byte)0);
        schema.Rows.Add("dbo", "B", "Code", "nchar", (short)20, false, false, false, (byte)0, (byte)0);
        schema.Rows.Add("dbo", "B", "Raw", "varbinary", (short)16, true, false, false, (byte)0, (byte)0);
        // Decimal takes its precision and scale (12,4) rather than the length of 9.
        schema.Rows.Add("dbo", "B", "Price", "decimal", (short)9, true, false, false, (byte)12, (byte)4);
        schema.Rows.Add("dbo", "B", "Total", "int", (short)4, true, false, true, (byte)10, (byte)0);
        // The second table answers the next command with the insert column list in order. Total is
        // left out here.
        var cols = Table("s", "t", "c", ("id", typeof(int)));
        cols.Rows.Add("dbo", "A", "Id", 1); cols.Rows.Add("dbo", "A", "Name", 2); cols.Rows.Add("dbo", "A", "Note", 3);
        cols.Rows.Add("dbo", "B", "Code", 1); cols.Rows.Add("dbo", "B", "Raw", 2); cols.Rows.Add("dbo", "B", "Price", 3);

        await using var p = new ScriptedSqlServer(new FakeConnection(schema, cols));
        var output = new MemoryStream();
        var art = await p.BackupAsync(new BackupRequest { Mode = BackupMode.Logical, Compression = BackupCompression.None }, output);
        var text = Encoding.UTF8.GetString(output.ToArray());

        Assert.Contains("CREATE TABLE [dbo].[A] (\n  [Id] int NOT NULL IDENTITY(1,1),\n  [Name] nvarchar(100) NULL,\n  [Note] nvarchar(max) NULL,\n);", text);
        Assert.Contains("CREATE TABLE [dbo].[B] (\n  [Code] nchar(10) NOT NULL,\n  [Raw] varbinary(16) NULL,\n  [Price] decimal(12,4) NULL,\n);", text);
        // The INSERT headers appear only as "-- " comment lines, because no data rows are
        // returned.
        Assert.Contains("-- INSERT INTO [dbo].[A] ([Id],[Name],[Note])\n-- INSERT INTO [dbo].[B] ([Code],[Raw],[Price])\n", text);
        Assert.DoesNotContain("VALUES", text);
        // Only the two CREATE TABLE statements end with a ");" line, so no INSERT is left open.
        Assert.Equal(2, text.Split('\n').Count(l => l == ");"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(output.ToArray())), art.Sha256);
    }

    /// <summary>
    /// Each entry is either a boxed (name, type) tuple or a bare name, which makes a string column.
    /// </summary>
    private static DataTable Table(params object[] columns)
    {
        var t = new DataTable();
        foreach (var c in columns)
            if (c is (string name, Type type)) t.Columns.Add(name, type); else t.Columns.Add((string)c, typeof(string));
        return t;
    }

    /// <summary>The SQL Server provider reading canned result sets instead of a server.</summary>
    private sealed class ScriptedSqlServer : SqlServerProvider
    {
        /// <summary>
        /// Passes a connector with only host, database and user set, then swaps in the given
        /// connection, so no server is reached.
        /// </summary>
        public ScriptedSqlServer(DbConnection c) : base(new Connector { Host = "h", Database = "shop", Username = "u" }, null) => Connection = c;
    }

    /// <summary>An open connection whose commands answer the given tables in turn.</summary>
    private sealed class FakeConnection(params DataTable[] results) : DbConnection
    {
        /// <summary>
        /// Index of the next table to hand out. Each new command takes one, so the provider's
        /// commands get the tables in the order they were passed.
        /// </summary>
        private int _next;
        [AllowNull] public override string ConnectionString { get; set; } = "";
        public override string Database => "shop";
        public override string DataSource => "";
        public override string ServerVersion => "";
        /// <summary>
        /// Always reports Open, and Open and Close do nothing.
        /// </summary>
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel il) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => new FakeCommand(results[_next++]);
    }

    private sealed class FakeCommand(DataTable result) : DbCommand
    {
        [AllowNull] public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get; set; }
        /// <summary>
        /// Parameters throw, so the script path under test must run its queries without parameters.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
        protected override DbTransaction? DbTransaction { get; set; }
        public override void Cancel() { }
        public override int ExecuteNonQuery() => 0;
        public override object? ExecuteScalar() => null;
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => throw new NotSupportedException();
        /// <summary>
        /// Every reader comes from this command's one table, whatever CommandText holds.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => result.CreateDataReader();
    }
}
