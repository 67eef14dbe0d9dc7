/*
 * Builds the set of MCP tools that a published app exposes over an HTTP transport.
 * ConfigureServices registers the MCP server with sessions enabled. When a session is set up, it
 * calls McpHandlerAsync with the route's app_id, and the result becomes that session's tool
 * collection. McpHandlerAsync checks the app, its workspace and the caller's membership in that
 * order. It then loads the enabled, published plugins, merges the secrets and feeds every plugin
 * into one shared AIChat kernel. OpenAPI operations become tools directly, while JavaScript
 * functions become tools only when their metadata carries an _mcp flag set to true.
 */
using NorsaTia.Application.Admin.Llm.Commands;
using NorsaTia.Application.Workspaces;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Templates.Chat;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;

using NorsaTia.Data;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Settings;
using NorsaTia.SemanticKernel;
using Jint;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Plugins.OpenApi;

namespace NorsaTia.Templates.McpServer {
    public class McpServerTemplate : IAppTemplate {
        public string Key => "mcp-server";

        public string Name => "MCP Server";

        public string Description => "MCP Server";

        public string[] ModelAbilities => ["chat"];

        public void AddRoutes(IEndpointRouteBuilder app) {
            // The handler reads app_id from the route values, so this mapping relies on an
            // enclosing route that supplies that value.
            app.MapMcp("");
        }

        /// <summary>
        /// Returns a new, empty dictionary on every read.
        /// </summary>
        public Dictionary<string, ResourceLink> ResourceLinks => new();

        public static IServiceCollection ConfigureServices(IServiceCollection services, IConfiguration config) {
            services.AddMcpServer().WithHttpTransport(o => {
                // With sessions kept, the tool set is built once per session from that request's
                // user, route and headers, not on every call.
                o.Stateless = false;
                o.ConfigureSessionOptions = async (context, options, cancellationToken) =>
                    options.ToolCollection = await McpHandlerAsync(context, context.GetRouteValue("app_id")?.ToString());
            });

            return services;
        }

        /// <summary>
        /// Any failed check throws PreconditionException, which aborts session setup instead of
        /// returning an empty tool list.
        /// </summary>
        private static async Task<McpServerPrimitiveCollection<McpServerTool>> McpHandlerAsync(HttpContext context, string appId) {

            var db = context.RequestServices.GetRequiredService<ApplicationDbContext>();
            var currentUserId = context.User.GetUserId();

            // Only published apps that are neither deleted nor disabled match. An app with null
            // Settings is rejected like a missing one because Settings.Model is read below.
            var app = await db.Apps.FirstOrDefaultAsync(a => a.Id == appId && a.Status == AppStatus.Published && a.IsDeleted == false && a.IsDisabled == false);

            if (app?.Settings == null)
                throw new PreconditionException("App not found.");

            var workspace = await db.Workspaces.FirstOrDefaultAsync(w => w.Id == app.WorkspaceId && w.IsDeleted == false && w.IsDisabled == false);

            if (workspace == null)
                throw new PreconditionException("Workspace not found.");

            // Only members whose status is Joined pass. Invited or other statuses are rejected.
            var member = await db.WorkspaceUsers.FirstOrDefaultAsync(u => u.WorkspaceId == workspace.Id && u.UserId == currentUserId && u.Status == WorkspaceUserStatus.Joined);

            if (member == null)
                throw new PreconditionException("User not in workspace.");

            var appPlugs = app.PluginSettings;
            // At least one enabled plugin entry is required before anything is queried.
            if (appPlugs == null || appPlugs.Plugins == null || appPlugs.Plugins.Length == 0 || !appPlugs.Plugins.Any(w => w.IsEnabled)) {
                throw new PreconditionException("Plugin not found.");
            }

            var pluginIds = appPlugs.Plugins.Where(w => w.IsEnabled).Select(x => x.Id).ToArray();

            // Enabled IDs that point to unpublished or missing plugins are dropped silently. The
            // error below fires only when none remain.
            var plugins = await db.AgentPlugins.AsNoTracking().Where(x => pluginIds.Contains(x.Id)
                && x.Status == AgentPluginStatus.Published).ToArrayAsync();

            if (plugins.Length == 0) {
                throw new PreconditionException("Plugin not found.");
            }

            var llmSetting = context.RequestServices.GetRequiredService<IOptions<LlmSettings>>();

            // The model comes from the app, while the key and endpoint come from the global LLM
            // settings.
            var modelOption = new AIModelOptions {
                Model = app.Settings.Model,
                Key = llmSetting.Value.Key,
                Endpoint = llmSetting.Value.Endpoint
            };

            var workspaceSecrets = workspace.Secrets ?? [];
            var memberSecrets = member.Secrets ?? [];

            // Member secrets override workspace secrets because the member dictionary comes second
            // and Last() wins. For example, workspace {token:"a"} and member {token:"b"} give
            // token "b".
            var allSecrets = new[] { workspaceSecrets, memberSecrets }
                .SelectMany(dict => dict)
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value)
                .AsReadOnly();

            var chat = new AIChat(llmSetting.Value.Provider, modelOption, context.RequestServices,
                secrets: allSecrets);
            var loggerFactory = context.RequestServices.GetRequiredService<ILoggerFactory>();

            var tools = new McpServerPrimitiveCollection<McpServerTool>();

            foreach (var plugin in plugins) {
                // Plugins with an empty body produce no tools.
                if (string.IsNullOrEmpty(plugin.Body)) {
                    continue;
                }

                // Uses the env data from this plugin's entry in the app settings, or a new empty
                // dictionary when there is no entry.
                var envData = app.PluginSettings
                    ?.Plugins?.FirstOrDefault(w => w.Id == plugin.Id)
                    ?.EnvData ?? [];
                AIChat.FillEnvDataDefaultValues(plugin, envData);

                switch (plugin.Type) {
                    case AgentPluginType.OpenApi: {
                        var openApiDocumentParser = new OpenApiDocumentParser();

                        using Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(plugin.Body));

                        var restApiSpec = await openApiDocumentParser.ParseAsync(stream);

                        // Strips the prefix and lowercases the rest of the header name. For
                        // example, "X-Auth-Bearer: abc" gives key "bearer", and "X-Auth-Api-Key"
                        // gives "api-key".
                        var authHeaders = context.Request.Headers
                        .Where(h => h.Key.StartsWith("x-auth-", StringComparison.InvariantCultureIgnoreCase))
                        .ToDictionary(
                                header => header.Key.ToLowerInvariant().Replace("x-auth-", ""),
                                header => header.Value.ToString()
                            );

                        // the header may only point the plugin at this server's own address
                        var baseUrl = context.RequestServices.GetRequiredService<IOptions<ServerSettings>>().Value.BaseUrl;
                        var serverUrl = context.Request.Headers.TryGetValue("x-server-url", out var customurl)
                            && Uri.TryCreate(customurl, UriKind.Absolute, out var customUri) && Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
                            && Uri.Compare(customUri, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
                            ? customurl.ToString()
                            : envData.TryGetValue("server_url", out var serverUrlObj)
                                ? serverUrlObj.ToString()
                                : null;

                        // The full value of each matching header is compared as a single operation
                        // id.
                        var operationsToExclude = context.Request.Headers
                            .Where(h => h.Key.ToLower().StartsWith("x-exclude-operation"))
                            .Select(h => h.Value.ToString())
                            .ToList();

                        // Runs for each outgoing API request. The bearer value goes into the
                        // Authorization header, and every other entry is added under its stripped
                        // name.
                        async Task AuthCallback(HttpRequestMessage request, CancellationToken cancellationToken = default) {
                            if (authHeaders.TryGetValue("bearer", out var bearer)) {
                                request.Headers.Authorization = new("Bearer", bearer);
                            }

                            foreach (var h in authHeaders.Where(h => h.Key.ToLowerInvariant() != "bearer")) {
                                request.Headers.Add(h.Key, h.Value);
                            }

                            await Task.CompletedTask;
                        }

                        var executionParameters = new OpenApiFunctionExecutionParameters {
                            AuthCallback = AuthCallback
                        };

                        if (operationsToExclude.Count > 0) {
                            // Only set when exclusions exist, so by default every operation in the
                            // spec is imported.
                            executionParameters.OperationSelectionPredicate = context => !operationsToExclude.Contains(context.Id);
                        }

                        // A null or relative URL leaves the server addresses from the spec in
                        // effect.
                        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var validServerUrl)) {
                            executionParameters.ServerUrlOverride = validServerUrl;
                        }

                        var apiFunctions = chat.Kernel.ImportPluginFromOpenApi(plugin.CodeName, restApiSpec, executionParameters);

                        foreach (var fn in apiFunctions) {
                            // Each tool wraps a clone and is named by the bare function name,
                            // without the plugin prefix that the JavaScript tools get below.
                            var f = fn.Clone();

                            var tool = McpServerTool.Create(
                                f, new() {
                                    Name = fn.Name,
                                    Description = fn.Description,
                                    Title = fn.Name,
                                });

                            tools.Add(tool);
                        }

                        break;
                    }

                    case AgentPluginType.JavaScript: {
                        // x-env-* headers add to or override env data for this session. For
                        // example, "X-Env-Region: eu" sets envData["region"] to "eu". Empty header
                        // values are ignored.
                        foreach (var header in context.Request.Headers) {
                            if (!header.Key.StartsWith("x-env-", StringComparison.InvariantCultureIgnoreCase)) {
                                continue;
                            }

                            var key = header.Key.ToLowerInvariant().Replace("x-env-", "");
                            var value = header.Value;
                            if (!string.IsNullOrEmpty(value.ToString())) {
                                envData[key] = value.ToString();
                            }
                        }

                        var kernelFunctions = plugin.Body.Parse(chat.Kernel, loggerFactory, envData: envData,
                           jintOptions: (jintOps) => {
                               // 10_485_760 bytes is 10 MiB. Together with the 120-second timeout,
                               // this bounds each script run.
                               jintOps.LimitMemory(10_485_760); // 10mb memory
                               jintOps.TimeoutInterval(TimeSpan.FromSeconds(120));
                           },
                           engineSetup: engine => {
                               // Replaces ai.prompt and ai.chat with callbacks that do nothing, so
                               // scripts can call them but get no model output.
                               engine.SetValue("ai", new {
                                   prompt = (Action<string>)(_ => { }),
                                   chat = (Action<string>)(_ => { })
                               });
                           },
                           variables: allSecrets);

                        // Registers the functions under the plugin's CodeName, which becomes the
                        // prefix of the tool names in the loop below.
                        chat.Kernel.Plugins.AddFromFunctions(plugin.CodeName, kernelFunctions);

                        break;
                    }
                }
            }

            foreach (var plugin in chat.Kernel.Plugins) {
                foreach (var fn in plugin) {
                    // Only functions whose metadata holds _mcp as the boolean true are exposed. A
                    // missing flag, false, or a non-boolean value such as the string "true" skips
                    // the function.
                    if (!fn.Metadata.AdditionalProperties.TryGetValue("_mcp", out var value) || value is not true) {
                        continue;
                    }

                    var tool = McpServerTool.Create(
                        fn.Clone(), new() {
                            Name = $"{plugin.Name}-{fn.Name}",
                            Description = fn.Description,
                            Title = fn.Name,
                        });

                    tools.Add(tool);
                }
            }

            // The collection can be empty when every plugin was skipped or flagged nothing.
            return tools;
        }
    }
}
