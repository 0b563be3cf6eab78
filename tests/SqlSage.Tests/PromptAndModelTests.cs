/*
 * Checks what SqlSystemPromptBuilder.Build puts in the system prompt. Its arguments are a
 * connection, a product version string, a major version, an engine edition and a mask flag.
 * Masking hides the server name but keeps the database, and caveats are chosen by engine edition
 * and version. The last test checks that ByokAnthropicGateway, with no key, reports itself
 * unavailable and lists the curated models.
 */
using SqlSage.Contracts;
using SqlSage.Core;
using Xunit;

namespace SqlSage.Tests;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so other classes that touch this
/// variable cannot race with this one.
/// </summary>
[Collection("environment")] // changes ANTHROPIC_API_KEY
public class PromptAndModelTests
{
    private static readonly ConnectionContext Conn = new("prod-sql-01", "Sales", "sa", "Server=prod-sql-01;");

    [Fact]
    public void Prompt_masks_the_server_but_keeps_the_database()
    {
        string open = SqlSystemPromptBuilder.Build(Conn, "16.0.4135.4", 16, 3, maskConnection: false);
        string masked = SqlSystemPromptBuilder.Build(Conn, "16.0.4135.4", 16, 3, maskConnection: true);

        Assert.Contains("prod-sql-01", open);
        Assert.DoesNotContain("prod-sql-01", masked);
        Assert.Contains("Sales", masked);
        Assert.Contains("never run", masked);
        // With no connection and no server details, the prompt states "Connection: none".
        Assert.Contains("Connection: none", SqlSystemPromptBuilder.Build(null, null, null, null, false));
    }

    [Fact]
    public void Prompt_caveats_follow_edition_and_version()
    {
        // Engine edition 5 (Azure SQL Database) and 8 (Managed Instance) both report major version
        // 12, yet neither gets the STRING_AGG caveat meant for old boxed versions.
        string azure = SqlSystemPromptBuilder.Build(Conn, "12.0.2000.8", 12, 5, false);
        string mi = SqlSystemPromptBuilder.Build(Conn, "12.0.2000.8", 12, 8, false);
        // The major version is null here, so 13 is taken from the version string, and it is old
        // enough to get the STRING_AGG caveat.
        string box2016 = SqlSystemPromptBuilder.Build(Conn, "13.0.5026.0", null, 3, false);
        string box2022 = SqlSystemPromptBuilder.Build(Conn, "16.0.4135.4", 16, 2, false);

        Assert.Contains("Azure SQL Database", azure);
        Assert.DoesNotContain("STRING_AGG", azure); // the 12.x version number of Azure is not a boxed 2014
        Assert.Contains("Managed Instance", mi);
        Assert.Contains("STRING_AGG", box2016);     // major version read from ProductVersion
        Assert.DoesNotContain("STRING_AGG", box2022);
    }

    [Fact]
    public async Task Byok_model_list_falls_back_to_the_curated_list_without_a_key()
    {
        string? saved = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        // Clearing the variable keeps the gateway from picking up a key from the environment; the
        // finally block puts back the saved value, even null.
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        try
        {
            var gw = new ByokAnthropicGateway(apiKey: null);
            Assert.False(gw.IsAvailable);
            // Assert.Same checks that the very CuratedModels.ByokAnthropic instance comes back,
            // not a copy.
            Assert.Same(CuratedModels.ByokAnthropic, await gw.ListModelsAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", saved);
        }
    }
}
