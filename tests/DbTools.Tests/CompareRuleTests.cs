/*
 * Builds two fixed SQL Server schemas in memory and checks the schema comparer, the four script
 * generators and the chart suggester against them, with no database involved. The comparison of
 * Source against Target is computed once into Diffs and shared by every test. The generator tests
 * feed those diffs back, sometimes with one extra foreign-key node, together with both schemas,
 * and then search the produced script for expected and forbidden fragments. The chart test builds
 * query results from column flags and row counts alone.
 */
using DbTools.Compare;
using DbTools.Compare.ScriptGenerators;
using DbTools.Explorer;
using DbTools.Providers;

namespace DbTools.Tests;

/// <summary>SchemaComparer, the four script generators and ChartDetector, on schemas built here.</summary>
public class CompareRuleTests
{
    /// <summary>
    /// Columns default to not null, no default value and not part of the key, so each call passes
    /// only what differs.
    /// </summary>
    private static ColumnInfo Col(string name, string type, bool nullable = false, string? def = null, bool pk = false) =>
        new() { Name = name, DataType = type, IsNullable = nullable, DefaultValue = def, IsPrimary = pk };

    /// <summary>
    /// Builds a primary-key index, always named pk and marked unique, over the given columns in
    /// order; lines uses it with two columns for a composite key.
    /// </summary>
    private static IndexInfo Pk(params string[] cols) => new() { Name = "pk", IsPrimary = true, IsUnique = true, Columns = cols.ToList() };

    // The source has what the target lacks: a table, a column, an index, a foreign key (SQL Server's
    // SET_NULL) and a view whose definition already says CREATE VIEW. Only the target has fax; qty
    // differs only as written.
    private static readonly DatabaseSchema Source = new()
    {
        DbKind = "SqlServer",
        Tables =
        {
            new() { Schema = "dbo", Name = "orders", Columns = { Col("id", "int", pk: true), Col("qty", "int", def: "(0)"), Col("note", "nvarchar(50)", nullable: true), Col("cust_id", "int", nullable: true) },
                Indexes = { Pk("id"), new() { Name = "ix_qty", Columns = { "qty" } } },
                ForeignKeys = { new() { Name = "fk_cust", Columns = { "cust_id" }, ReferencedTable = "dbo.customers", ReferencedColumns = { "id" }, OnDelete = "SET_NULL", OnUpdate = "NO_ACTION" } } },
            new() { Schema = "dbo", Name = "lines", Columns = { Col("a", "int", pk: true), Col("b", "int", pk: true) }, Indexes = { Pk("a", "b") },
                ForeignKeys = { new() { Name = "fk_lines", Columns = { "a" }, ReferencedTable = "dbo.orders", ReferencedColumns = { "id" } } } },
        },
        Views = { new() { Schema = "dbo", Name = "v", Definition = "CREATE VIEW dbo.v AS SELECT 1 AS x" } },
    };

    /// <summary>
    /// Target spells the table Orders, the id type INT and the qty default ((0)), and none of these
    /// may count as a difference. cust_id is bigint here against int in Source, which must count.
    /// </summary>
    private static readonly DatabaseSchema Target = new()
    {
        DbKind = "SqlServer",
        Tables =
        {
            new() { Schema = "dbo", Name = "Orders", Columns = { Col("id", "INT", pk: true), Col("qty", "int", def: "((0))"), Col("cust_id", "bigint", nullable: true), Col("fax", "text", nullable: true) }, Indexes = { Pk("id") } },
            new() { Schema = "dbo", Name = "gone", Columns = { Col("id", "int") } },
        },
    };

    /// <summary>
    /// Computed once when the class loads. The tests only read it, and the generator tests pass it
    /// on with its children unchanged.
    /// </summary>
    private static readonly List<DiffNode> Diffs = new SchemaComparer().Compare(Source, Target);

    [Fact]
    public void SchemaComparer_FindsTheDifferences_IgnoringCaseAndParenthesesAroundDefaults()
    {
        // The list is compared in order, so the comparer's output order is part of what is tested:
        // the modified orders, the new lines, the removed gone, then the view.
        Assert.Equal(["Table Modify dbo.orders", "Table Add dbo.lines", "Table Remove dbo.gone", "View Add dbo.v"],
            Diffs.Select(d => $"{d.Kind} {d.Action} {d.ObjectName}"));
        // qty is absent from the children of orders because (0) and ((0)) are taken as equal, and
        // id is absent because INT and int are.
        Assert.Equal(["Column Add note", "Column Modify cust_id", "Column Remove fax", "Index Add ix_qty", "ForeignKey Add fk_cust"],
            Diffs[0].Children.Select(d => $"{d.Kind} {d.Action} {d.SubName}"));
        // Comparing a schema with itself must give no nodes at all, not even an empty Modify.
        Assert.Empty(new SchemaComparer().Compare(Source, Source));
    }

    /// <summary>
    /// Any name other than the three listed falls through to the SQLite generator.
    /// </summary>
    private static IScriptGenerator Generator(string dialect) => dialect switch
    {
        "SqlServer" => new SqlServerScriptGenerator(), "MariaDb" => new MySqlScriptGenerator(isMariaDb: true),
        "Postgres" => new PostgresScriptGenerator(), _ => new SqliteScriptGenerator(),
    };

    // The diffs above plus a foreign key added on its own, which carries its actions.
    [Theory]
    [InlineData("SqlServer", "ADD [note] nvarchar(50) NULL;|ALTER COLUMN [cust_id] int NULL;|CREATE INDEX [ix_qty] ON \"dbo\".\"orders\" ([qty]);|CREATE VIEW \"dbo\".\"v\" AS SELECT 1 AS x;|PRIMARY KEY ([a],[b])|REFERENCES \"dbo\".\"customers\"([id]) ON DELETE SET NULL;",
        "DROP INDEX|DROP CONSTRAINT|SET_NULL|NO_ACTION|AS CREATE")]
    [InlineData("MariaDb", "ADD COLUMN `note` nvarchar(50);|DROP COLUMN `fax`;|CREATE INDEX `ix_qty` ON `orders` (`qty`);|ADD CONSTRAINT `fk_cust` FOREIGN KEY (`cust_id`) REFERENCES `customers`(`id`) ON DELETE SET_NULL;|CREATE OR REPLACE VIEW `v` AS SELECT 1 AS x;|PRIMARY KEY (`a`,`b`)",
        "\"|DROP INDEX|DROP FOREIGN KEY|AS CREATE")]
    [InlineData("Postgres", "ADD CONSTRAINT \"fk_cust\" FOREIGN KEY (\"cust_id\") REFERENCES \"dbo\".\"customers\"(\"id\") ON DELETE SET_NULL;|CREATE OR REPLACE VIEW \"dbo\".\"v\" AS SELECT 1 AS x;", "DROP CONSTRAINT|AS CREATE")]
    [InlineData("Sqlite", "CREATE VIEW \"v\" AS SELECT 1 AS x;|,  PRIMARY KEY (\"a\",\"b\")", "int  PRIMARY KEY|AS CREATE")]
    public void ScriptGenerators_WriteTheMendedStatements(string dialect, string expected, string forbidden)
    {
        // The extra node names fk_cust on its own, on top of the fk_cust child that Diffs already
        // holds under orders.
        var s = Generator(dialect).Generate([.. Diffs, new DiffNode { Kind = DiffKind.ForeignKey, Action = DiffAction.Add, ObjectName = "dbo.orders", SubName = "fk_cust" }], Source, Target);
        // Both lists are split on | and checked fragment by fragment. For SQL Server, forbidding
        // SET_NULL and NO_ACTION means the rule names must be written with spaces, and forbidding
        // AS CREATE means the view's definition is not wrapped in a second CREATE VIEW.
        foreach (var e in expected.Split('|')) Assert.Contains(e, s);
        foreach (var f in forbidden.Split('|')) Assert.DoesNotContain(f, s);
    }

    // A key added on the new table comes after its CREATE TABLE; the key added to orders, a child
    // of its table, keeps its delete rule.
    [Theory]
    [InlineData("SqlServer")]
    [InlineData("MariaDb")]
    [InlineData("Postgres")]
    public void ScriptGenerators_AddKeysAfterTheirTableWithTheirRules(string dialect)
    {
        // Even with Diffs alone, the fk_cust child of orders must bring an ON DELETE clause.
        Assert.Contains(" ON DELETE ", Generator(dialect).Generate(Diffs, Source, Target));
        var s = Generator(dialect).Generate([.. Diffs, new DiffNode { Kind = DiffKind.ForeignKey, Action = DiffAction.Add, ObjectName = "dbo.lines", SubName = "fk_lines" }], Source, Target);
        // If fk_lines is missing, IndexOf gives -1 and the second comparison fails. Otherwise the
        // first CREATE TABLE, the one for lines, must come before the key.
        Assert.True(s.IndexOf("CREATE TABLE") >= 0 && s.IndexOf("CREATE TABLE") < s.IndexOf("fk_lines"), s);
    }

    // SQL Server drops no column that an index or key still uses.
    [Fact]
    public void SqlServerScript_DropsAnIndexBeforeItsColumn()
    {
        // The children list the column removal before the index removal, so passing means the
        // generator puts the index drop first rather than keeping input order.
        var s = new SqlServerScriptGenerator().Generate([new DiffNode { Kind = DiffKind.Table, Action = DiffAction.Modify, ObjectName = "dbo.orders", Children =
            [new() { Kind = DiffKind.Column, Action = DiffAction.Remove, ObjectName = "dbo.orders", SubName = "fax" }, new() { Kind = DiffKind.Index, Action = DiffAction.Remove, ObjectName = "dbo.orders", SubName = "ix_fax" }] }], Source, Target);
        Assert.True(s.IndexOf("DROP INDEX [ix_fax]") >= 0 && s.IndexOf("DROP INDEX [ix_fax]") < s.IndexOf("DROP COLUMN [fax]"), s);
    }

    [Fact]
    public void ChartDetector_SuggestsByColumnsAndRows()
    {
        // Builds a result from flags alone: columns c0, c1 and so on, with IsNumeric set per flag,
        // and the given number of rows whose cells are all null, so only the shape matters.
        static QueryResult R(int rows, params bool[] numeric) => new()
        {
            Columns = numeric.Select((n, i) => new QueryColumn { Name = "c" + i, IsNumeric = n }).ToList(),
            Rows = Enumerable.Range(0, rows).Select(_ => new object?[numeric.Length]).ToList(),
        };
        Assert.False(ChartDetector.Suggest(R(0, false, true)).CanChart);
        Assert.Equal("stat", ChartDetector.Suggest(R(1, true)).Type);
        // Twelve label/value rows give pie and thirteen give bar, so the switch lies between 12
        // and 13 rows. A numeric first column followed by text cannot chart, and a label followed
        // by two numeric columns gives bar with ValueColumn -1.
        Assert.Equal(("pie", 0, 1), Suggest(R(12, false, true)));
        Assert.Equal(("bar", 0, 1), Suggest(R(13, false, true)));
        Assert.False(ChartDetector.Suggest(R(3, true, false)).CanChart);
        Assert.Equal(("bar", 0, -1), Suggest(R(3, false, true, true)));

        // Packs the type and both column indexes into one tuple, so each case is a single
        // Assert.Equal.
        static (string?, int, int) Suggest(QueryResult r) { var s = ChartDetector.Suggest(r); return (s.Type, s.LabelColumn, s.ValueColumn); }
    }
}
