using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// The program, started once through its own start on a fresh database, shared by every test.
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    private const string PostgresServer = "Host=127.0.0.1;Port=5432;Username=norsatia;Password=norsatia";

    public const string AdminAccount = "admin";
    public const string AdminPassword = "admin123456";

    private readonly string _database = "norsatia_test_" + Guid.NewGuid().ToString("N");

    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "norsatia-tests-" + Guid.NewGuid().ToString("N"));

    public string ConnectionString => $"{PostgresServer};Database={_database}";

    public async Task InitializeAsync()
    {
        await using var conn = new NpgsqlConnection(PostgresServer + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"CREATE DATABASE {_database}", conn).ExecuteNonQueryAsync();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", ConnectionString);
        builder.UseSetting("MailSettings:PickupDirectory", Path.Combine(DataFolder, "mail"));
        builder.UseSetting("VirtualDisks:0:Path", Path.Combine(DataFolder, "upload"));
    }

    public async Task<HttpClient> LoginAsync(string account = AdminAccount, string password = AdminPassword)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/tokens", new { account, password });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(PostgresServer + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", conn).ExecuteNonQueryAsync();
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
    }
}

[CollectionDefinition(Name)]
public class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "app";
}
