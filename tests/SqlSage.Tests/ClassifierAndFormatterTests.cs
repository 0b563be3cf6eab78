/*
 * Tests that ScriptDomSqlClassifier sorts SQL into ReadOnly, Mutating, Schema or Unsafe, and that
 * every class except ReadOnly asks for confirmation. They also test that SqlFormatter reformats
 * parsable batches, keeps GO separators and their repeat counts, and returns text it cannot parse
 * unchanged with ok set to false.
 */
using SqlSage.Contracts;
using SqlSage.Data;
using Xunit;

namespace SqlSage.Tests;

public class ClassifierAndFormatterTests
{
    /// <summary>
    /// A leading SELECT is not enough for ReadOnly: SELECT INTO and NEXT VALUE FOR count as
    /// Mutating. Text that does not parse, and OPENQUERY or OPENROWSET, count as Unsafe. In a
    /// GO-split script the DROP in the middle batch makes the whole script Schema, and "GO 2"
    /// parses the same with LF or CRLF line ends.
    /// </summary>
    [Theory]
    [InlineData("SELECT Id, Name FROM dbo.Customers WHERE Id = 1;", SqlClass.ReadOnly)]
    [InlineData("UPDATE dbo.Customers SET Name = 'x' WHERE Id = 1;", SqlClass.Mutating)]
    [InlineData("CREATE TABLE dbo.T (Id int);", SqlClass.Schema)]
    [InlineData("TRUNCATE TABLE dbo.Orders;", SqlClass.Schema)]
    [InlineData("EXEC sp_who;", SqlClass.Unsafe)]
    [InlineData("SELECT * INTO dbo.Copy FROM dbo.Customers;", SqlClass.Mutating)]
    [InlineData("SELECT NEXT VALUE FOR dbo.Seq;", SqlClass.Mutating)]
    [InlineData("SELEC * FROM", SqlClass.Unsafe)]
    [InlineData("SELECT 1;\nGO\nDROP TABLE dbo.Customers;\nGO\nSELECT 2;", SqlClass.Schema)]
    [InlineData("SELECT 1;\nGO 2\nSELECT 2;", SqlClass.ReadOnly)]
    [InlineData("SELECT 1;\r\nGO 2\r\nSELECT 2;", SqlClass.ReadOnly)]
    [InlineData("SELECT * FROM OPENQUERY(Remote, 'SELECT 1');", SqlClass.Unsafe)]
    [InlineData("SELECT BulkColumn FROM OPENROWSET(BULK 'C:\\data\\x.txt', SINGLE_CLOB) AS f;", SqlClass.Unsafe)]
    public void Classifier_places_each_statement_kind(string sql, SqlClass expected)
    {
        SqlClassification c = new ScriptDomSqlClassifier().Classify(sql);
        Assert.Equal(expected, c.Class);
        Assert.Equal(expected != SqlClass.ReadOnly, c.RequiresConfirmation);
    }

    [Fact]
    public void Formatter_formats_sql_and_keeps_text_that_does_not_parse()
    {
        var formatter = new SqlFormatter();

        // The lowercase "go" separator comes back as uppercase GO on its own line, and ok reports
        // that parsing succeeded.
        string formatted = formatter.Format("select id,name from dbo.customers where id=1\ngo\nselect 2", out bool ok);
        Assert.True(ok);
        Assert.Contains("SELECT id,", formatted);
        Assert.Contains("FROM   dbo.customers", formatted);
        // Replacing CRLF lets the check hold whichever newline the formatter emits.
        Assert.Contains("\nGO\n", formatted.Replace("\r\n", "\n"));

        // Editor text has CRLF lines, and "GO n" runs its batch n times.
        string repeated = formatter.Format("select 1\r\ngo 5\r\nselect 2\r\ngo 2\r\n", out bool ok3);
        Assert.True(ok3);
        // Each statement gains a semicolon, each repeat count is kept, and the trailing CRLF after
        // the last GO is not in the output.
        Assert.Equal("SELECT 1;\nGO 5\nSELECT 2;\nGO 2", repeated.Replace("\r\n", "\n"));

        const string broken = "select from where (";
        // On a parse failure the input string itself is returned.
        Assert.Equal(broken, formatter.Format(broken, out bool ok2));
        Assert.False(ok2);
    }
}
