using System.Net;
using System.Text.Json;

namespace DbTools.Tests;

/// <summary>The chat (/api/ai/chat) through the Ollama stand-in.</summary>
[Collection("AI")]
public class AiChatTests(AiFixture fx)
{
    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task Chat_RunsTheAnswersSql_AndReturnsItsRows(string kind)
    {
        var r = await fx.PostOk("/api/ai/chat", new { connectorId = fx.Conn[kind], message = "which city is each customer in, by name?" });
        // The optional public. prefix covers Postgres, where the table name is schema-qualified.
        Assert.Matches(@"^SELECT name, city FROM (public\.)?customers ORDER BY name LIMIT 50$", r.GetProperty("sql").GetString());
        // Rows come back as arrays of values, in the query's name order.
        Assert.Equal("[[\"Ann\",\"Oslo\"],[\"Bob\",\"Rome\"],[\"Cy\",\"Oslo\"]]", r.GetProperty("rows").GetRawText());
        Assert.Equal(JsonValueKind.Null, r.GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task Chat_HealsAFailingSqlOnce()
    {
        var r = await fx.PostOk("/api/ai/chat", new { connectorId = fx.Conn["Sqlite"], message = "list the 'nmae' of the customers" });
        Assert.Equal("SELECT name FROM customers ORDER BY name LIMIT 50", r.GetProperty("sql").GetString());
        // The explanation opens with the database error from the first attempt, and rowCount 3
        // shows the repaired query then ran.
        Assert.StartsWith("Automatically fixed after error: SQLite Error 1: 'no such column: nmae'", r.GetProperty("explanation").GetString());
        Assert.Equal(3, r.GetProperty("rowCount").GetInt32());
    }

    [Fact]
    public async Task History_IsStoredListedWithAndWithoutLimit_AndCleared()
    {
        // A fresh shop keeps this history apart from the chat calls other tests make on the shared
        // connectors.
        var id = await fx.ShopAsync("Sqlite");
        foreach (var q in new[] { "names of customers", "how many orders" })
            await fx.PostOk("/api/ai/chat", new { connectorId = id, message = q });

        var all = await fx.Get($"/api/ai/chat/history?connectorId={id}");
        // History is listed newest first, so each answer comes before its question and all[0] is
        // the answer to "how many orders".
        Assert.Equal(["assistant", "user", "assistant", "user"], all.EnumerateArray().Select(m => m.GetProperty("role").GetString()));
        Assert.Equal("SELECT COUNT(*) AS total FROM orders", all[0].GetProperty("sql").GetString());
        Assert.Equal("names of customers", all[3].GetProperty("content").GetString());
        var one = await fx.Get($"/api/ai/chat/history?connectorId={id}&limit=1");
        // limit=1 keeps only the newest message.
        Assert.Equal(all[0].GetProperty("id").GetInt64(), Assert.Single(one.EnumerateArray()).GetProperty("id").GetInt64());

        Assert.Equal(HttpStatusCode.OK, (await fx.C.DeleteAsync($"/api/ai/chat/history?connectorId={id}")).StatusCode);
        Assert.Equal(0, (await fx.Get($"/api/ai/chat/history?connectorId={id}")).GetArrayLength());
    }

    [Fact]
    public async Task SchemaText_ListsTablesAndColumns()
    {
        var r = await AppInstance.JsonAsync(await fx.C.GetAsync($"/api/ai/chat/schema/{fx.Conn["Sqlite"]}?refresh=true"));
        Assert.Equal(2, r.GetProperty("tableCount").GetInt32());
        // Each column line reads "- name TYPE (flags)", with empty parentheses when a column has
        // no flags.
        Assert.Contains("TABLE:customers\n- id INTEGER (PK)\n- name VARCHAR(40) (NOT NULL)\n- city VARCHAR(40) ()", r.GetProperty("schemaText").GetString());
    }
}
