using SqlSage.Contracts;
using SqlSage.Data;
using Xunit;

namespace SqlSage.Tests;

public class ClassifierAndFormatterTests
{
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

        string formatted = formatter.Format("select id,name from dbo.customers where id=1\ngo\nselect 2", out bool ok);
        Assert.True(ok);
        Assert.Contains("SELECT id,", formatted);
        Assert.Contains("FROM   dbo.customers", formatted);
        Assert.Contains("\nGO\n", formatted.Replace("\r\n", "\n"));

        const string broken = "select from where (";
        Assert.Equal(broken, formatter.Format(broken, out bool ok2));
        Assert.False(ok2);
    }
}
