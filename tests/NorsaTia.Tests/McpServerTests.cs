/*
 * Builds apps from the "mcp-server" template with plugins attached, connects to them through the
 * MCP client over streamable HTTP, and checks the listed tools, call results, header handling and
 * refusals. CreateMcpAppAsync must run first, because it returns the app id that ConnectAsync puts
 * into the endpoint path. ConnectAsync reuses the caller's HttpClient, so the server sees whoever
 * signed in on that client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// An app served as an MCP server at /v1/mcp-server/{app_id}/, seen through the MCP client over streamable HTTP.
/// </summary>
[Collection(AppCollection.Name)]
public class McpServerTests(AppFixture app)
{
    /// <summary>
    /// The JavaScript function is listed as its code name plus "-greet", while the OpenAPI
    /// operation keeps its bare name "getWeather". Since the test only lists tools, the weather
    /// server address is never requested.
    /// </summary>
    [Fact]
    public async Task A_member_connects_and_lists_the_mcp_functions_and_openapi_operations()
    {
        var admin = await app.LoginToWorkspaceAsync();
        var codeName = PluginTests.NewCodeName();
        // Status 8 is the value these tests use for an app that clients can reach. The last test
        // shows that status 0 is refused.
        var appId = await CreateMcpAppAsync(admin, 8,
            await PluginTests.CreatePluginAsync(admin, codeName, 1, PluginTests.MathPlugin),
            await PluginTests.CreatePluginAsync(admin, PluginTests.NewCodeName(), 4,
                PluginTests.WeatherDocument.Replace("{SERVER}", "http://127.0.0.1:1")));

        // A newly added workspace member makes the connection instead of the admin, so membership
        // alone must be enough to list tools.
        await using var client = await ConnectAsync(await app.NewWorkspaceMemberAsync(admin), appId);
        var tools = await client.ListToolsAsync();

        // The names are sorted ordinally so the assertion does not depend on the order the server
        // lists them in.
        Assert.Equal(["getWeather", $"{codeName}-greet"], tools.Select(t => t.Name).Order(StringComparer.Ordinal));
        Assert.Equal("Greets someone", tools.Single(t => t.Name == $"{codeName}-greet").Description);
    }

    [Fact]
    public async Task A_javascript_tool_is_called_and_gives_its_result()
    {
        var admin = await app.LoginToWorkspaceAsync();
        var codeName = PluginTests.NewCodeName();
        var appId = await CreateMcpAppAsync(admin, 8, await PluginTests.CreatePluginAsync(admin, codeName, 1, PluginTests.MathPlugin));

        await using var client = await ConnectAsync(admin, appId);
        var result = await client.CallToolAsync($"{codeName}-greet", new Dictionary<string, object?> { ["name"] = "alice" });

        // The text is the JSON form of the returned string, so the expected greeting keeps its
        // surrounding double quotes.
        Assert.Equal("\"hello alice\"", Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public async Task An_openapi_tool_makes_its_request_with_the_auth_header()
    {
        var admin = await app.LoginToWorkspaceAsync();
        // The server answers each request with JSON that echoes the path, query and Authorization
        // header. The doubled braces are literal braces in the interpolated string.
        using var server = new PluginTests.LoopbackServer(r =>
            $"{{\"path\":\"{r.Url!.PathAndQuery}\",\"auth\":\"{r.Headers["Authorization"]}\"}}");
        var appId = await CreateMcpAppAsync(admin, 8, await PluginTests.CreatePluginAsync(admin, PluginTests.NewCodeName(), 4,
            PluginTests.WeatherDocument.Replace("{SERVER}", server.Url)));

        await using var client = await ConnectAsync(admin, appId, ("x-auth-bearer", "secret"));
        var result = await client.CallToolAsync("getWeather", new Dictionary<string, object?> { ["city"] = "Oslo" });

        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        // The tool result is a JSON string that wraps the server's body, so it is deserialized
        // once before the comparison. The city fills the path, and a unit query parameter the
        // caller never passed also appears.
        Assert.Equal("{\"path\":\"/cities/Oslo/weather?unit=celsius\",\"auth\":\"Bearer secret\"}", JsonSerializer.Deserialize<string>(text));

        // a server url header for another host is not followed
        using var other = new PluginTests.LoopbackServer(_ => "{}");
        await using var redirected = await ConnectAsync(admin, appId, ("x-auth-bearer", "secret"), ("x-server-url", other.Url));
        var again = await redirected.CallToolAsync("getWeather", new Dictionary<string, object?> { ["city"] = "Oslo" });
        // The text is identical, so the request still went to the first server, which echoes its
        // path, and not to the second, which would answer "{}".
        Assert.Equal(text, Assert.IsType<TextContentBlock>(Assert.Single(again.Content)).Text);
    }

    [Fact]
    public async Task An_unpublished_app_and_a_non_member_are_refused()
    {
        var admin = await app.LoginToWorkspaceAsync();
        var pluginId = await PluginTests.CreatePluginAsync(admin, PluginTests.NewCodeName(), 1, PluginTests.MathPlugin);
        var draft = await CreateMcpAppAsync(admin, 0, pluginId);
        var published = await CreateMcpAppAsync(admin, 8, pluginId);
        var account = "outsider" + Guid.NewGuid().ToString("N")[..12];
        (await admin.PostAsJsonAsync("/api/admin/users", new
        {
            user_name = account, display_name = account, email = account + "@example.com", password = "Outsider123456!"
        })).EnsureSuccessStatusCode();

        // The refusal surfaces as an HttpRequestException while the client initializes, and its
        // message carries the server's error text.
        var unpublished = await Assert.ThrowsAsync<HttpRequestException>(() => ConnectAsync(admin, draft));
        var outsider = await Assert.ThrowsAsync<HttpRequestException>(async () =>
            await ConnectAsync(await app.LoginAsync(account, "Outsider123456!"), published));

        Assert.Contains("App not found.", unpublished.Message);
        Assert.Contains("User not in workspace.", outsider.Message);
    }

    /// <summary>
    /// The given HttpClient goes into the transport, so its sign-in travels with every request.
    /// ToDictionary throws if two extra headers share a name.
    /// </summary>
    private static async Task<McpClient> ConnectAsync(HttpClient http, string appId, params (string, string)[] headers)
    {
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(http.BaseAddress!, $"/v1/mcp-server/{appId}/"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = headers.ToDictionary(h => h.Item1, h => h.Item2)
        }, http);
        // Creating the client runs the MCP initialize exchange, so a refused endpoint fails here
        // rather than on the first tool call.
        return await McpClient.CreateAsync(transport);
    }

    private static async Task<string> CreateMcpAppAsync(HttpClient client, int status, params string[] pluginIds)
    {
        var response = await client.PostAsJsonAsync("/api/apps", new
        {
            name = "MCP app", alias_id = "", avatar_url = "", description = "An app served over MCP", labels = Array.Empty<string>(),
            status, template = "mcp-server", settings = new { provider = "openai", model = "gpt-4o-mini" }, context_settings = new { },
            plugin_settings = new { plugins = pluginIds.Select(id => new { id, is_enabled = true }) }
        });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }
}
