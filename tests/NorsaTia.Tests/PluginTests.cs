/*
 * Drives the plugin API of the shared app over HTTP: JavaScript plugins whose JSDoc comments
 * become function metadata, OpenAPI plugins with one function per operation, and the RPC routes
 * that run a plugin's @api functions through an app. Most tests log in to a workspace and create a
 * plugin through CreatePluginAsync under a fresh code name from NewCodeName. For RPC they then
 * bind the plugin to a new app with CreateAppAsync and call it through CallAsync, which unwraps
 * the reply envelope. LoopbackServer gives fetch calls and OpenAPI functions a local HTTP server
 * to reach. The last test calls JintKernelExtensions and the Parse extension directly, without
 * HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Plugins.OpenApi;
using NorsaTia.SemanticKernel;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// Shares one app fixture with the other tests of the collection, so each test creates its own code
/// names and workspaces to stay apart.
/// </summary>
[Collection(AppCollection.Name)]
public class PluginTests(AppFixture app)
{
    internal const string MathPlugin = """
        /**
         * Adds two numbers
         * @param {number} a first number
         * @param {number} [b=2] - second number
         * @returns {number} the sum
         * @api
         */
        function add(a, b) { return a + b; }

        /**
         * Greets someone
         * @param {string} name who #enum:alice,bob
         * @return {string} the greeting
         * @mcp
         */
        function greet(name) { return 'hello ' + name; }
        """;

    /// <summary>
    /// OpenAPI 3 document with one GET operation, where {SERVER} is replaced by each test with the
    /// address it needs. city is a required path parameter and unit an optional query parameter
    /// whose default celsius shows up in the query string when no unit is passed.
    /// </summary>
    internal const string WeatherDocument = """
        openapi: 3.0.1
        info:
          title: Weather
          version: "1.0"
        servers:
          - url: {SERVER}
        paths:
          /cities/{city}/weather:
            get:
              operationId: getWeather
              description: The weather of a city
              parameters:
                - name: city
                  in: path
                  required: true
                  schema:
                    type: string
                - name: unit
                  in: query
                  description: The unit
                  schema:
                    type: string
                    default: celsius
              responses:
                "200":
                  description: The weather
                  content:
                    application/json:
                      schema:
                        type: object
        """;

    [Fact]
    public async Task A_javascript_plugin_is_created_listed_read_and_deleted()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();

        var id = await CreatePluginAsync(client, codeName, 1, MathPlugin);

        // Filters by type 1 and the unique code name; Contains still allows other plugins in the
        // result.
        var list = await client.GetFromJsonAsync<JsonElement>($"/api/plugins?type=1&keyword={codeName}");
        Assert.Contains(list.EnumerateArray(), p => p.GetProperty("id").GetString() == id);
        var plugin = await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}");
        Assert.Equal(codeName, plugin.GetProperty("code_name").GetString());

        // A delete answers 204, and reading the same id afterwards answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/plugins/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/plugins/{id}")).StatusCode);
    }

    [Fact]
    public async Task The_detail_shows_the_functions_read_from_the_jsdoc()
    {
        var client = await app.LoginToWorkspaceAsync();
        var id = await CreatePluginAsync(client, NewCodeName(), 1, MathPlugin);

        var functions = (await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}/detail"))
            .GetProperty("metadata").GetProperty("function_list");

        // Functions come in source order: index 0 is add and index 1 is greet.
        var add = functions[0];
        Assert.Equal(("add", "Adds two numbers", true, false), (add.GetProperty("name").GetString(),
            add.GetProperty("description").GetString(), add.GetProperty("is_api").GetBoolean(), add.GetProperty("is_mcp").GetBoolean()));
        var b = add.GetProperty("parameters")[1];
        // Parameter b comes from '[b=2] - second number': the brackets make it optional, the text
        // after '=' becomes the default "2", and the leading dash is dropped from the description.
        Assert.Equal(("b", "second number", "2", false, "number"), (b.GetProperty("name").GetString(),
            b.GetProperty("description").GetString(), b.GetProperty("default_value").GetString(),
            b.GetProperty("is_required").GetBoolean(), b.GetProperty("schema").GetProperty("type").GetString()));
        // Parameter a has no brackets, so it is required.
        Assert.True(add.GetProperty("parameters")[0].GetProperty("is_required").GetBoolean());
        Assert.Equal("the sum", add.GetProperty("return_parameters").GetProperty("description").GetString());

        var greet = functions[1];
        Assert.True(greet.GetProperty("is_mcp").GetBoolean());
        Assert.False(greet.GetProperty("is_api").GetBoolean());
        // The '#enum:alice,bob' marker in the parameter text becomes the schema's enum, in the
        // order written.
        Assert.Equal(["alice", "bob"], greet.GetProperty("parameters")[0].GetProperty("schema").GetProperty("enum")
            .EnumerateArray().Select(e => e.GetString()));
        // greet uses @return rather than @returns, and its return type is read all the same.
        Assert.Equal("string", greet.GetProperty("return_parameters").GetProperty("schema").GetProperty("type").GetString());
    }

    [Fact]
    public async Task Publishing_checks_the_code_and_sends_a_syntax_error_to_the_debug_session()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        var id = await CreatePluginAsync(client, codeName, 1, MathPlugin);

        // ResponseHeadersRead hands back the response once headers arrive, so the open event
        // stream can be read line by line while the test goes on; its first line is the retry
        // hint.
        using var sse = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/sse"), HttpCompletionOption.ResponseHeadersRead);
        using var events = new StreamReader(await sse.Content.ReadAsStreamAsync());
        Assert.StartsWith("retry:", await events.ReadLineAsync());

        // The body has an unclosed parameter list, and debug_session_id names the session whose id
        // the error event carries.
        var broken = await client.PutAsJsonAsync($"/api/plugins/{id}", new
        {
            code_name = codeName, name = "Broken", status = 1, type = 1, level = 1, debug_session_id = "debug-42",
            body = "/**\n * Broken\n */\nfunction broken( { return 1; }"
        });
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        Assert.Equal("JavaScript code is invalid", (await broken.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        var lines = new List<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!lines.Contains("data: debug-42")) lines.Add((await events.ReadLineAsync(timeout.Token))!);
        Assert.Contains("event: javascript_plugin_debug", lines);
        // The line after the session id carries the parser message, which starts with 'Unexpected
        // token'.
        Assert.StartsWith("data: Unexpected token", (await events.ReadLineAsync(timeout.Token))!);

        // With valid code and no debug session the update answers 204, and the stored metadata is
        // rebuilt from the new JSDoc, so function_list now starts with triple.
        var fixedCode = await client.PutAsJsonAsync($"/api/plugins/{id}", new
        {
            code_name = codeName, name = "Fixed", status = 1, type = 1, level = 1,
            body = "/**\n * Triples\n * @param {integer} x value\n * @returns {integer} triple\n */\nfunction triple(x) { return x * 3; }"
        });
        Assert.Equal(HttpStatusCode.NoContent, fixedCode.StatusCode);
        var plugin = await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}");
        Assert.Equal("triple", plugin.GetProperty("metadata").GetProperty("function_list")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_plugin_is_updated_only_from_its_own_workspace()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        var id = await CreatePluginAsync(client, codeName, 1, MathPlugin);
        (await client.PostAsJsonAsync("/api/workspaces", new { name = "ws-" + codeName })).EnsureSuccessStatusCode();
        var other = await app.LoginToWorkspaceAsync(); // the newest workspace is listed first

        var update = await other.PutAsJsonAsync($"/api/plugins/{id}", new { code_name = codeName, name = "Renamed", status = 1, type = 1, level = 1, body = MathPlugin });

        // The update from the other workspace answers 404, and the plugin keeps its name, which
        // CreatePluginAsync set equal to the code name.
        Assert.Equal(HttpStatusCode.NotFound, update.StatusCode);
        Assert.Equal(codeName, (await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}")).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Publishing_refuses_code_without_a_commented_function_and_a_taken_code_name()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        await CreatePluginAsync(client, codeName, 1, MathPlugin);

        // A line comment is not JSDoc, so the body holds no commented function and is refused.
        var uncommented = await client.PostAsJsonAsync("/api/plugins", new
        {
            code_name = NewCodeName(), name = "Plain", status = 1, type = 1, level = 1, body = "// no jsdoc\nfunction f() { return 1; }"
        });
        Assert.Equal(HttpStatusCode.BadRequest, uncommented.StatusCode);
        Assert.Equal("At least one JavaScript function with valid comments is required",
            (await uncommented.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        // Reusing the first plugin's code name in the same workspace is refused with 400.
        var taken = await client.PostAsJsonAsync("/api/plugins", new { code_name = codeName, name = "Again", status = 1, type = 1, level = 1, body = MathPlugin });
        Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        Assert.Contains("Plugin with the same code name already exists", await taken.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_openapi_plugin_gets_one_function_per_operation()
    {
        var client = await app.LoginToWorkspaceAsync();
        // Type 4 marks an OpenAPI document; the server address only fills the servers entry, since
        // this test never calls the operation.
        var id = await CreatePluginAsync(client, NewCodeName(), 4, WeatherDocument.Replace("{SERVER}", "http://127.0.0.1:1"));

        var function = (await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}/detail"))
            .GetProperty("metadata").GetProperty("function_list").EnumerateArray().Single();

        Assert.Equal(("getWeather", "The weather of a city", true), (function.GetProperty("name").GetString(),
            function.GetProperty("description").GetString(), function.GetProperty("is_api").GetBoolean()));
        // Parameters keep document order, so index 1 is unit: not required, with the default
        // celsius taken from its schema.
        var unit = function.GetProperty("parameters")[1];
        Assert.Equal(("unit", "celsius", false), (unit.GetProperty("name").GetString(),
            unit.GetProperty("default_value").GetString(), unit.GetProperty("is_required").GetBoolean()));
        // The description of the 200 response becomes the return description.
        Assert.Equal("The weather", function.GetProperty("return_parameters").GetProperty("description").GetString());
        // an operation that declares no responses
        await CreatePluginAsync(client, NewCodeName(), 4, WeatherDocument[..WeatherDocument.IndexOf("      responses:")].Replace("{SERVER}", "http://127.0.0.1:1"));
    }

    [Fact]
    public async Task An_openapi_function_called_through_the_kernel_makes_its_http_request()
    {
        var client = await app.LoginToWorkspaceAsync();
        // The local server echoes the request path, query string and x-key header as JSON, so the
        // result shows exactly what the kernel sent.
        using var server = new LoopbackServer(r => $"{{\"path\":\"{r.Url!.AbsolutePath}\",\"query\":\"{r.Url.Query}\",\"key\":\"{r.Headers["x-key"]}\"}}");
        var id = await CreatePluginAsync(client, NewCodeName(), 4, WeatherDocument.Replace("{SERVER}", server.Url));
        // The stored body is read back from the detail and parsed again, so the function runs from
        // what the API saved.
        var body = (await client.GetFromJsonAsync<JsonElement>($"/api/plugins/{id}/detail")).GetProperty("body").GetString()!;

        var specification = await new OpenApiDocumentParser().ParseAsync(new MemoryStream(Encoding.UTF8.GetBytes(body)));
        var kernel = new Kernel();
        // AuthCallback adds the x-key header to each outgoing request of the plugin.
        var plugin = kernel.ImportPluginFromOpenApi("weather", specification, new OpenApiFunctionExecutionParameters
        {
            AuthCallback = (request, _) => { request.Headers.Add("x-key", "secret"); return Task.CompletedTask; }
        });
        var result = await kernel.InvokeAsync(plugin["getWeather"], new KernelArguments { ["city"] = "Oslo" });

        // Oslo fills the path template, the query comes from the unit default celsius because no
        // unit is passed, and key shows the header the callback added.
        Assert.Equal("{\"path\":\"/cities/Oslo/weather\",\"query\":\"?unit=celsius\",\"key\":\"secret\"}", result.GetValue<string>());
    }

    [Fact]
    public async Task The_prompt_yaml_schema_is_served()
    {
        var client = await app.LoginToWorkspaceAsync();

        var schema = await client.GetFromJsonAsync<JsonElement>("/api/plugins-schemas/prompt-yaml");

        Assert.Equal("Prompt Plugin Schema", schema.GetProperty("title").GetString());
        // The required names are compared in order.
        Assert.Equal(["name", "template", "template_format", "description", "output_variable"],
            schema.GetProperty("required").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task Rpc_lists_the_api_functions_of_an_app_and_refuses_an_unknown_one()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        // Creates the math plugin and then an app using it; the app id scopes the RPC routes.
        var appId = await CreateAppAsync(client, await CreatePluginAsync(client, codeName, 1, MathPlugin));

        var appFunctions = await client.GetFromJsonAsync<JsonElement>($"/api/rpc/{appId}");
        // Only add is tagged @api, so the app exposes exactly one RPC function; greet, tagged
        // @mcp, is not listed.
        var function = appFunctions.EnumerateArray().Single();
        // RPC routes take the form /api/rpc/{app id}/{code name}/{function} and are called with
        // POST.
        Assert.Equal(($"/api/rpc/{appId}/{codeName}/add", "POST"), (function.GetProperty("path").GetString(), function.GetProperty("method").GetString()));
        Assert.Equal(["a", "b"], function.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()));

        // The listing without an app id includes this app's add but still leaves out greet.
        var all = await client.GetFromJsonAsync<JsonElement>("/api/rpc");
        Assert.Contains(all.EnumerateArray(), f => f.GetProperty("path").GetString() == $"/api/rpc/{appId}/{codeName}/add");
        Assert.DoesNotContain(all.EnumerateArray(), f => f.GetProperty("path").GetString()!.EndsWith($"/{codeName}/greet"));

        // A name that is no function of the plugin and a function not tagged @api both answer 404.
        var unknown = await client.PostAsJsonAsync($"/api/rpc/{appId}/{codeName}/subtract", new { a = 1 });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        var notApi = await client.PostAsJsonAsync($"/api/rpc/{appId}/{codeName}/greet", new { name = "alice" });
        Assert.Equal(HttpStatusCode.NotFound, notApi.StatusCode);
    }

    [Fact]
    public async Task Rpc_runs_the_function_on_the_json_body()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        var appId = await CreateAppAsync(client, await CreatePluginAsync(client, codeName, 1, MathPlugin));

        // 40 + 2 gives 42. If the "40" below reached JavaScript as a string, + would join the
        // values into "402"; because it is parsed as JSON it becomes the number 40, and the sum is
        // again 42.
        Assert.Equal(42, await CallAsync<int>(client, $"/api/rpc/{appId}/{codeName}/add", new { a = 40, b = 2 }));
        // a JSON string given for a number is read as JSON
        Assert.Equal(42, await CallAsync<int>(client, $"/api/rpc/{appId}/{codeName}/add", new { a = "40", b = 2 }));

        var listCodeName = NewCodeName();
        // The join plugin declares items as object and returns items[0] + items[1] + items.length.
        var listAppId = await CreateAppAsync(client, await CreatePluginAsync(client, listCodeName, 1,
            "/**\n * Joins\n * @param {object} items what\n * @returns {string} the items\n * @api\n */\nfunction join(items) { return items[0] + items[1] + items.length; }"));
        // The array ["a","b"] arrives as a JavaScript array: "a" + "b" + 2 gives "ab2".
        Assert.Equal("ab2", await CallAsync<string>(client, $"/api/rpc/{listAppId}/{listCodeName}/join", new { items = new[] { "a", "b" } }));
    }

    [Fact]
    public async Task Rpc_functions_can_call_fetch_handlebars_and_the_kernel()
    {
        var client = await app.LoginToWorkspaceAsync();
        // The server answers with a msg built from the request's x-who header.
        using var server = new LoopbackServer(r => $"{{\"msg\":\"hello {r.Headers["x-who"]}\"}}");
        var codeName = NewCodeName();
        var appId = await CreateAppAsync(client, await CreatePluginAsync(client, codeName, 1, """
            /**
             * Reads a message
             * @param {string} url where
             * @returns {string} the message
             * @api
             */
            async function read(url) { const r = await fetch(url, { headers: { "x-who": "plugin" } }); const j = await r.json(); return j.msg + " " + r.status; }

            /**
             * Renders a greeting
             * @param {string} name who
             * @returns {string} the greeting
             * @api
             */
            function render(name) { return Handlebars.compile("Hello {{name}}!")({ name: name }); }

            /**
             * Asks the model
             * @param {string} question what
             * @returns {string} the answer
             * @api
             */
            async function ask(question) { return await kernel.invokePromptJson(question, {}, null); }

            /**
             * Chats with the model
             * @param {string} question what
             * @returns {string} the answer
             * @api
             */
            async function chat(question) {
                const history = new ChatHistory("answer briefly");
                history.addUserMessage(question);
                const message = await kernel.chatCompletionJson(history.toJson(), null);
                return message.Items[0].Text;
            }
            """));
        var path = $"/api/rpc/{appId}/{codeName}/";

        // read sends x-who: plugin, the server replies with msg 'hello plugin', and the function
        // appends the status 200.
        Assert.Equal("hello plugin 200", await CallAsync<string>(client, path + "read", new { url = server.Url + "/message" }));
        // render compiles the Handlebars template inside the script and fills in name.
        Assert.Equal("Hello Ada!", await CallAsync<string>(client, path + "render", new { name = "Ada" }));
        // ask and chat call the kernel from script; the checks only require the reply to contain
        // the question and, for chat, the system text given to ChatHistory.
        Assert.Contains("how tall is the tower", await CallAsync<string>(client, path + "ask", new { question = "how tall is the tower" }));
        var chat = await CallAsync<string>(client, path + "chat", new { question = "name a colour" });
        Assert.Contains("name a colour", chat);
        Assert.Contains("answer briefly", chat);
    }

    [Fact]
    public async Task Rpc_functions_can_use_their_import_declarations()
    {
        var client = await app.LoginToWorkspaceAsync();
        // A unique module name keeps the file from clashing with other runs; it is written under
        // the js folder beside the test binaries, where the plugin's './' imports find it in this
        // test.
        var module = $"lib{Guid.NewGuid():N}";
        var file = Path.Combine(AppContext.BaseDirectory, "js", module + ".js");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, "export function double(x) { return x * 2; }\nexport default function inc(x) { return x + 1; }\n");
        try
        {
            var codeName = NewCodeName();
            // The plugin imports the default export as inc, double renamed to twice, and the whole
            // module as lib.
            var appId = await CreateAppAsync(client, await CreatePluginAsync(client, codeName, 1, $$"""
                import inc, { double as twice } from './{{module}}.js';
                import * as lib from './{{module}}.js';

                /**
                 * Uses the library
                 * @param {integer} x value
                 * @returns {integer} inc(twice(x)) + lib.double(1)
                 * @api
                 */
                function compute(x) { return inc(twice(x)) + lib.double(1); }
                """));

            // For x = 5, twice(5) = 10, inc(10) = 11 and lib.double(1) = 2, so the result is 13.
            Assert.Equal(13, await CallAsync<int>(client, $"/api/rpc/{appId}/{codeName}/compute", new { x = 5 }));
        }
        finally
        {
            // The module file is removed even when the call fails.
            File.Delete(file);
        }
    }

    [Fact]
    public async Task Rpc_returns_the_value_of_a_return_type_outside_the_listed_ones()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = NewCodeName();
        // {any} is not one of the listed return types, yet the returned object still comes back as
        // JSON.
        var appId = await CreateAppAsync(client, await CreatePluginAsync(client, codeName, 1, """
            /**
             * Pairs two numbers
             * @param {number} a first
             * @param {number} b second
             * @returns {any} the pair
             * @api
             */
            function pair(a, b) { return { a: a, b: b }; }
            """));

        var pair = await CallAsync<JsonElement>(client, $"/api/rpc/{appId}/{codeName}/pair", new { a = 40, b = 2 });
        // The returned object keeps its a and b fields with their numbers.
        Assert.Equal((40, 2), (pair.GetProperty("a").GetInt32(), pair.GetProperty("b").GetInt32()));
    }

    [Fact]
    public async Task Plugin_code_is_debugged_again_made_a_module_and_fetches_with_the_given_client()
    {
        var kernel = new Kernel();
        // Debugging the same code twice on one kernel must give "42" both times; the arguments are
        // passed as a JSON object string.
        foreach (var _ in new[] { 1, 2 })
            Assert.Equal("42", await JintKernelExtensions.DebugJsWithKernel(MathPlugin, "add", "{\"a\":40,\"b\":2}", kernel));

        var engine = new Jint.Engine();
        // The converted code loads as module 'math' with add importable; Jint returns numbers as
        // double, hence 42.0.
        engine.Modules.Add("math", JintKernelExtensions.ConvertPluginToModuleCode(MathPlugin));
        Assert.Equal(42.0, engine.Invoke(engine.Modules.Import("math").Get("add"), 40, 2).ToObject());

        // The server answers with the x-who header it received, or 'nobody' when there is none.
        using var server = new LoopbackServer(r => r.Headers["x-who"] ?? "nobody");
        using var configured = new HttpClient { DefaultRequestHeaders = { { "x-who", "configured" } } };
        // Parse turns the commented code into kernel functions, and fetch sends through the given
        // HttpClient; Single requires exactly one function.
        var read = """
            /**
             * Reads a message
             * @param {string} url where
             * @returns {string} the message
             */
            async function read(url) { return await (await fetch(url)).text(); }
            """.Parse(httpClient: configured).Single();
        // The reply 'configured' shows that fetch sent the client's default header, since the
        // script sets none itself.
        Assert.Equal("configured", (await read.InvokeAsync(kernel, new() { ["url"] = server.Url })).GetValue<string>());
    }

    /// <summary>
    /// 'p' plus the first 12 hex digits of a new GUID gives a 13-character code name that differs
    /// between tests sharing the app.
    /// </summary>
    internal static string NewCodeName() => "p" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Creates a plugin with status 1 and level 1, named after its code name, asserts 201 Created
    /// and returns the body, read as a JSON string, as the new plugin id.
    /// </summary>
    internal static async Task<string> CreatePluginAsync(HttpClient client, string codeName, int type, string body)
    {
        var response = await client.PostAsJsonAsync("/api/plugins", new { code_name = codeName, name = codeName, status = 1, type, level = 1, body });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<string>())!;
    }

    private async Task<string> CreateAppAsync(HttpClient client, string pluginId)
    {
        // The app uses the provider named in the host's configuration, so it matches whatever
        // provider the test host is set up with.
        var provider = app.Services.GetRequiredService<IConfiguration>()["LlmProviderSettings:Provider"];
        // The plugin is attached and enabled through plugin_settings; the new app's id is read
        // from the JSON reply.
        var response = await client.PostAsJsonAsync("/api/apps", new
        {
            name = "Plugin app", alias_id = "", avatar_url = "", description = "An app with a plugin", labels = Array.Empty<string>(), status = 8,
            template = "chat", settings = new { provider, model = "gpt-4o-mini" }, context_settings = new { },
            plugin_settings = new { plugins = new[] { new { id = pluginId, is_enabled = true } } }
        });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Posts the body, requires a success status plus an envelope with code 0 and result 'success',
    /// then deserializes the data field to T.
    /// </summary>
    private static async Task<T> CallAsync<T>(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((0, "success"), (reply.GetProperty("code").GetInt32(), reply.GetProperty("result").GetString()));
        return reply.GetProperty("data").Deserialize<T>()!;
    }

    /// <summary>
    /// A tiny HTTP server on a free loopback port that answers every request with the given JSON.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; }

        /// <summary>
        /// Binding a TcpListener to port 0 lets the system pick a free port; its number is read and
        /// the probe stopped so the HttpListener can take that port. Url has no trailing slash,
        /// which the prefix adds.
        /// </summary>
        public LoopbackServer(Func<HttpListenerRequest, string> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Requests are answered one at a time in a background loop, each with the answer text
            // sent as JSON; the task is not awaited.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(answer(context.Request));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops it taking further requests.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
