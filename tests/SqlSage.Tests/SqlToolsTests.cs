/*
 * Integration tests for SqlToolHandler and SysCatalogSchemaReader against a StandInServer that is
 * shared by every test in the class through IClassFixture. Invoke builds a fresh handler with the
 * given row limit and sends one ToolInvocation with a fixed call id. It then parses JsonOutput,
 * and Text and Rows read its "result" string or its "rows" grid. Expected counts and values come
 * from the server's fixed data. Tests that send a write check afterwards, with a count query, that
 * the data did not change. Query Store tools return rows whose first column is the query id.
 */
using System.Text.Json;
using SqlSage.Contracts;
using SqlSage.Data;
using SqlServerStandIn;
using Xunit;

namespace SqlSage.Tests;

/// <summary>Starts the SQL Server stand-in on a free port for a test class.</summary>
public sealed class StandInFixture : IDisposable
{
    /// <summary>
    /// Start(0) runs once for the fixture, and Dispose stops the server after the last test of the
    /// class.
    /// </summary>
    public StandInServer Server { get; } = StandInServer.Start(0);
    /// <summary>
    /// Each access builds a new ConnectionContext from the server's current connection string.
    /// </summary>
    public ConnectionContext Connection => new("127.0.0.1", "StandIn", "sa", Server.ConnectionString);
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// xUnit builds one StandInFixture for the class and passes it to the constructor of each test
/// instance.
/// </summary>
public class SqlToolsTests(StandInFixture db) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// rowLimit defaults to 200, and every result must echo the call id that was sent.
    /// </summary>
    private async Task<(JsonElement Json, ToolResult Result)> Invoke(string tool, string json = "{}", int rowLimit = 200)
    {
        ToolResult r = await new SqlToolHandler(db.Connection, rowLimit: rowLimit)
            .InvokeAsync(new ToolInvocation("call-1", tool, json), CancellationToken.None);
        Assert.Equal("call-1", r.CallId);
        // Clone gives an element that no longer depends on the parsed JsonDocument.
        return (JsonDocument.Parse(r.JsonOutput).RootElement.Clone(), r);
    }

    private static string Text(JsonElement j) => j.GetProperty("result").GetString()!;

    /// <summary>
    /// Each cell is read as a string, so numbers compare as text such as "4", and a SQL NULL shows
    /// up as the text "NULL".
    /// </summary>
    private static string[][] Rows(JsonElement j) =>
        j.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.GetString()!).ToArray()).ToArray();

    [Fact]
    public async Task List_tables_gives_user_tables_with_row_counts()
    {
        string text = Text((await Invoke("list_tables")).Json);
        Assert.Contains("dbo.Customers (4 rows)", text);
        Assert.Contains("dbo.OrderLines (6 rows)", text);
        // list_tables lists only tables, so the view CustomerTotals must not appear.
        Assert.DoesNotContain("CustomerTotals", text); // a view, not a table
    }

    [Fact]
    public async Task Get_schema_describes_a_table_and_says_when_it_does_not_exist()
    {
        // The object name is resolved whether it is bracketed, dotted or has no schema; the bare
        // "Customers" resolves to dbo.Customers.
        string orders = Text((await Invoke("get_schema", "{\"object_name\":\"[dbo].[Orders]\"}")).Json);
        Assert.Contains("dbo.Orders (USER_TABLE)", orders);
        Assert.Contains("- OrderId int NOT NULL IDENTITY", orders);
        Assert.Contains("- Total decimal(10,2) NOT NULL", orders);
        Assert.Contains("PK_Orders: PRIMARY KEY CLUSTERED (OrderId)", orders);
        Assert.Contains("IX_Orders_CustomerId: NONCLUSTERED (CustomerId, OrderDate)", orders);
        Assert.Contains("CustomerId -> dbo.Customers(CustomerId)", orders);

        string customers = Text((await Invoke("get_schema", "{\"object_name\":\"Customers\"}")).Json);
        Assert.Contains("- Email nvarchar(200) NULL", customers);
        Assert.Contains("UX_Customers_Email: UNIQUE NONCLUSTERED (Email)", customers);

        string lines = Text((await Invoke("get_schema", "{\"object_name\":\"dbo.OrderLines\"}")).Json);
        Assert.Contains("FK_OrderLines_Orders: OrderId -> dbo.Orders(OrderId)", lines);
        Assert.Contains("FK_OrderLines_Products: ProductId -> dbo.Products(ProductId)", lines);

        // A name that holds a quote and a DROP is taken only as a name: the reply is a normal "not
        // found" result, not an error, and dbo.Orders is still listed afterwards.
        var (missing, result) = await Invoke("get_schema", "{\"object_name\":\"dbo.Nope'; DROP TABLE dbo.Orders; --\"}");
        Assert.False(result.IsError);
        Assert.Contains("was not found", Text(missing));
        Assert.Contains("dbo.Orders", Text((await Invoke("list_tables")).Json));
    }

    [Fact]
    public async Task Execute_query_runs_reads_caps_rows_and_never_runs_writes()
    {
        // Rows come back in the query's ORDER BY order, and fewer rows than the limit leaves
        // truncated false.
        var (read, _) = await Invoke("execute_query", "{\"sql\":\"SELECT TOP (3) Name, Email FROM dbo.Customers WHERE Country = N'US' ORDER BY Name\"}");
        Assert.False(read.GetProperty("truncated").GetBoolean());
        Assert.Equal(new[] { "Name", "Email" }, read.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(new[] { new[] { "Barbara Liskov", "NULL" }, new[] { "Grace Hopper", "grace@example.com" } }, Rows(read));

        // With rowLimit 2 and more than two customers, truncated is true and exactly two rows are
        // returned.
        var (capped, _) = await Invoke("execute_query", "{\"sql\":\"SELECT CustomerId FROM dbo.Customers ORDER BY CustomerId\"}", rowLimit: 2);
        Assert.True(capped.GetProperty("truncated").GetBoolean());
        Assert.Equal(2, Rows(capped).Length);

        // The INSERT is not run: the reply is a normal result with status needs_confirmation and
        // class MUTATING, and the customer count stays at 4.
        var (write, result) = await Invoke("execute_query", "{\"sql\":\"INSERT INTO dbo.Customers (CustomerId, Name) VALUES (9, N'Mallory')\"}");
        Assert.False(result.IsError);
        Assert.Equal("needs_confirmation", write.GetProperty("status").GetString());
        Assert.Equal("MUTATING", write.GetProperty("classification").GetString());
        var (count, _) = await Invoke("execute_query", "{\"sql\":\"SELECT COUNT(*) AS n FROM dbo.Customers\"}");
        Assert.Equal("4", Rows(count)[0][0]);
    }

    [Fact]
    public async Task Explain_plan_returns_a_plan_without_running_the_statement()
    {
        // explain_plan returns ShowPlanXML for the DELETE without running it, so OrderLines still
        // has 6 rows.
        string plan = Text((await Invoke("explain_plan", "{\"sql\":\"DELETE FROM dbo.OrderLines WHERE OrderId = 4\"}")).Json);
        Assert.StartsWith("<ShowPlanXML", plan);
        Assert.Contains("OrderLines", plan);
        var (count, _) = await Invoke("execute_query", "{\"sql\":\"SELECT COUNT(*) FROM dbo.OrderLines\"}");
        Assert.Equal("6", Rows(count)[0][0]);
    }

    [Fact]
    public async Task Query_store_tools_read_status_top_regressed_and_plans()
    {
        var (status, _) = await Invoke("query_store_status");
        Assert.Equal("READ_WRITE", Rows(status)[0][0]);

        // n=1 caps the list at one row, and the cpu metric puts query 1 first.
        var (top, _) = await Invoke("query_store_top_queries", "{\"n\":1,\"metric\":\"cpu\"}");
        Assert.Single(Rows(top));
        Assert.Equal("1", Rows(top)[0][0]); // query 1 used the most CPU in all

        // Only query 1 counts as regressed when the last hour is compared with the 24-hour
        // history.
        var (regressed, _) = await Invoke("query_store_regressed", "{\"recent_hours\":1,\"history_hours\":24}");
        Assert.Equal(new[] { "1" }, Rows(regressed).Select(r => r[0]));
        Assert.Equal("800", Rows(regressed)[0][1]);
        Assert.Equal("9000", Rows(regressed)[0][2]);

        var (plans, _) = await Invoke("query_store_plan", "{\"query_id\":2}");
        // Query 2 has one plan, and its second column is "1", marking it as forced; leaving out
        // query_id is an error.
        Assert.Equal("1", Rows(plans).Single()[1]); // forced
        Assert.True((await Invoke("query_store_plan", "{}")).Result.IsError);
    }

    [Fact]
    public async Task Missing_arguments_and_sql_errors_come_back_as_errors()
    {
        // Each of these tools, called with an empty argument object, returns IsError.
        foreach (string tool in new[] { "get_schema", "execute_query", "explain_plan" })
            Assert.True((await Invoke(tool)).Result.IsError);
        var (bad, result) = await Invoke("execute_query", "{\"sql\":\"SELECT Nope FROM dbo.Customers\"}");
        Assert.True(result.IsError);
        // A failing query comes back as an error whose message includes the SqlException type
        // name.
        Assert.Contains("SqlException", bad.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Server_info_is_read_from_serverproperty()
    {
        // The reader is called directly, without SqlToolHandler, and maps SERVERPROPERTY values
        // into ServerInfo.
        ServerInfo info = await new SysCatalogSchemaReader().ReadServerInfoAsync(db.Connection, CancellationToken.None);
        Assert.Equal("16.0.4135.4", info.ProductVersion);
        Assert.Equal(3, info.EngineEdition);
        Assert.Equal(16, info.ProductMajorVersion);
    }
}
