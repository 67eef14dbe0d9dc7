/*
 * Starts the web program once under the test host against a newly created PostgreSQL database, a
 * per-run temporary data folder and a stub LLM server, and hands logged-in HTTP clients to every
 * test class in the shared xUnit collection. xUnit calls InitializeAsync before any test; it
 * launches the stub first, so LlmEndpoint is set by the time ConfigureWebHost passes it into the
 * program's settings, and then creates the database. ConfigureWebHost runs when the host is first
 * built, which happens on the first CreateClient or Services access. Disposal runs in the opposite
 * order: it stops the host, clears connection pools, drops the database, deletes the folder and
 * kills the stub.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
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
    /// <summary>
    /// This connection prefix names no database. The fixture appends its own database name, or
    /// postgres for CREATE and DROP, because a database cannot be dropped from a session connected
    /// to it, and the test database does not exist yet at creation.
    /// </summary>
    private const string PostgresServer = "Host=127.0.0.1;Port=5432;Username=norsatia;Password=norsatia";

    /// <summary>
    /// Tests log in with this account on a brand-new database, so the program's own start must
    /// provide it. LoginAsync and LoginToWorkspaceAsync use it by default.
    /// </summary>
    public const string AdminAccount = "admin";
    public const string AdminPassword = "admin123456";

    /// <summary>
    /// A GUID in N format is 32 hex digits with no dashes. That keeps the name a valid unquoted
    /// identifier for the interpolated CREATE and DROP, and gives each fixture its own database.
    /// </summary>
    private readonly string _database = "norsatia_test_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// This folder holds the mail pickup and upload directories set in ConfigureWebHost. It is
    /// deleted recursively on disposal if it exists.
    /// </summary>
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "norsatia-tests-" + Guid.NewGuid().ToString("N"));

    public string ConnectionString => $"{PostgresServer};Database={_database}";

    private Process? _llmServer;

    /// <summary>
    /// The LLM stand-in (stubs/LlmServer), started on a free loopback port.
    /// </summary>
    public string LlmEndpoint { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        await StartLlmServerAsync();

        await using var conn = new NpgsqlConnection(PostgresServer + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"CREATE DATABASE {_database}", conn).ExecuteNonQueryAsync();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Points the program's database, mail pickup, first virtual disk and LLM endpoint at this
        // fixture's own resources instead of its usual configuration.
        builder.UseSetting("ConnectionStrings:Default", ConnectionString);
        builder.UseSetting("MailSettings:PickupDirectory", Path.Combine(DataFolder, "mail"));
        builder.UseSetting("VirtualDisks:0:Path", Path.Combine(DataFolder, "upload"));
        // InitializeAsync probes the stub at /v1/models, so the program's base URL carries the /v1
        // prefix.
        builder.UseSetting("LlmProviderSettings:Endpoint", LlmEndpoint + "/v1");
    }

    private async Task StartLlmServerAsync()
    {
        (_llmServer, LlmEndpoint) = await StartStandInAsync("LlmServer", "/v1/models");
    }

    /// <summary>
    /// Starts a stand-in program of stubs/ on a free loopback port; it is up once <paramref name="probe"/> answers.
    /// </summary>
    public static async Task<(Process, string)> StartStandInAsync(string name, string probe, string args = "")
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped at
        // once so the child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var endpoint = $"http://127.0.0.1:{port}";

        // tests/NorsaTia.Tests/bin/<configuration>/net10.0 -> stubs/<name>/bin/<configuration>/net10.0
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five Parent steps climb from net10.0 through configuration, bin, NorsaTia.Tests and
        // tests to the repository root. The stub path then reuses the same configuration and
        // framework folder names, for example stubs/LlmServer/bin/Debug/net10.0/LlmServer.dll.
        var dll = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", name, "bin",
            output.Parent.Name, output.Name, name + ".dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {endpoint} {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Output and error are redirected and drained asynchronously so the child cannot stall on
        // a full pipe. No handlers are attached, so the lines are dropped.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart, which is about ten seconds. Any HTTP answer,
        // whatever its status, counts as started. A refused connection raises HttpRequestException
        // and leads to another try.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await http.GetAsync(endpoint + probe);
                return (process, endpoint);
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        // The message includes the dll path so a stub that was never built shows where it was
        // looked for.
        throw new InvalidOperationException($"The {name} stand-in did not start: " + dll);
    }

    /// <summary>
    /// Posts the credentials to the program's token route and sets the returned token as the bearer
    /// header on a fresh client. A rejected login throws from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<HttpClient> LoginAsync(string account = AdminAccount, string password = AdminPassword)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/tokens", new { account, password });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The explicit implementation lets xUnit's teardown call the factory's own DisposeAsync first,
    /// which stops the host before its database is dropped.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        // Clearing the pools closes idle pooled connections to the test database, so they do not
        // hold sessions open during the drop.
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(PostgresServer + ";Database=postgres");
        await conn.OpenAsync();
        // WITH (FORCE) ends any sessions still attached, so the drop is not refused because of
        // them.
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", conn).ExecuteNonQueryAsync();
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        // Kill(true) ends the whole process tree started by the dotnet host.
        _llmServer?.Kill(true);
    }
}

/// <summary>
/// Test classes that carry this collection name share one AppFixture instance, and xUnit runs them
/// one after another, not in parallel.
/// </summary>
[CollectionDefinition(Name)]
public class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "app";
}
