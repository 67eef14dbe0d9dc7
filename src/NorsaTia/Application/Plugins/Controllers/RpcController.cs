/*
 * Exposes published JavaScript agent plugin functions that are flagged as API over HTTP, scoped to
 * the current workspace. The two GET endpoints list these functions: a raw SQL query expands each
 * plugin's metadata function list into one row per function, and each app's plugin settings then
 * decide which of those rows become POST paths of the form /api/rpc/{app}/{plugin}/{function}. The
 * POST endpoint loads the app, the plugin and the function's metadata, merges workspace and user
 * secrets, builds an AIChat kernel, and parses the plugin body in a Jint engine with memory and
 * time limits. It then invokes the named function with arguments that
 * ConvertJsonElementToKernelArguments builds recursively from the JSON body.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.SemanticKernel;
using NorsaTia.Templates.Chat;
using Dapper;
using Jint;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using System.Collections.Generic;
using System.Text.Json;

namespace NorsaTia.Application.Plugins.Controllers
{
    public class RpcController : ApiController
    {
        #region Gets
        [HttpGet("/api/rpc")]
        public async Task<IActionResult> GetPluginFunctionApiList([FromServices] ApplicationDbContext db)
        {
            // LATERAL jsonb_array_elements turns each element of metadata -> 'function_list' into
            // its own row, so a plugin with three functions gives three rows. The ->> operator
            // compares the flag as text, so only a JSON true passes the is_api test.
            var pluginFunctions = await db.Database.GetDbConnection().QueryAsync<PluginFunctionModel>("SELECT\n    ap.id as plugin_id,\n\tap.code_name as plugin_code_name,\n\tf::jsonb AS function\nFROM\n\tagent_plugins as ap,\n\tLATERAL jsonb_array_elements(ap.metadata -> 'function_list') AS f\nWHERE\n    ap.workspace_id = @workspaceId AND\n\tap.status = @status AND ap.type = @type AND\n\tf ->> 'is_api' = 'true';", new
            {
                workspaceId = CurrentWorkspaceId,
                status = AgentPluginStatus.Published,
                type = AgentPluginType.JavaScript
            });

            // Only apps in this workspace that are published, not deleted and not disabled
            // contribute paths.
            var apps = await db.Apps.Where(a => a.WorkspaceId == CurrentWorkspaceId && a.Status == AppStatus.Published && a.IsDeleted == false && a.IsDisabled == false).ToListAsync();
            var result = new List<PluginFunctionApiModel>();
            foreach (var app in apps)
            {
                // A function is listed once for every app whose plugin settings include its
                // plugin. If two apps enable the same plugin, each function appears twice, with
                // different app ids in the path. A null PluginSettings or Plugins matches nothing.
                var apiList = pluginFunctions.Where(pf => app.PluginSettings?.Plugins?.Any(p => p.Id == pf.PluginId) ?? false)
                .Select(g => new PluginFunctionApiModel()
                {
                    Path = $"/api/rpc/{app.Id}/{g.PluginCodeName}/{g.Function.Name}",
                    Description = g.Function.Description,
                    Method = "POST",
                    Parameters = g.Function.Parameters,
                    ReturnParameters = g.Function.ReturnParameters,
                });
                result.AddRange(apiList);
            }

            return Ok(result);
        }

        [HttpGet("/api/rpc/{app_id}")]
        public async Task<IActionResult> GetAppPluginFunctionApiList([FromRoute(Name = "app_id")] string appId, [FromServices] ApplicationDbContext db)
        {
            // Matches on id and the deleted and disabled flags only, so an unpublished app is
            // still listed. SingleOrDefault throws if more than one row matches.
            var app = db.Apps.SingleOrDefault(a => a.Id == appId && a.IsDeleted == false && a.IsDisabled == false);
            if (app == null)
            {
                return NotFound();
            }

            var pluginFunctions = await db.Database.GetDbConnection().QueryAsync<PluginFunctionModel>("SELECT\n    ap.id as plugin_id,\n\tap.code_name as plugin_code_name,\n\tf::jsonb AS function\nFROM\n\tagent_plugins as ap,\n\tLATERAL jsonb_array_elements(ap.metadata -> 'function_list') AS f\nWHERE\n    ap.workspace_id = @workspaceId AND\n\tap.status = @status AND ap.type = @type AND\n\tf ->> 'is_api' = 'true';", new
            {
                workspaceId = CurrentWorkspaceId,
                status = AgentPluginStatus.Published,
                type = AgentPluginType.JavaScript
            });

            // Applies the same plugin filter as the workspace-wide list, but for this one app
            // only.
            var result = pluginFunctions.Where(pf => app.PluginSettings?.Plugins?.Any(p => p.Id == pf.PluginId) ?? false)
                .Select(g => new PluginFunctionApiModel()
                {
                    Path = $"/api/rpc/{app.Id}/{g.PluginCodeName}/{g.Function.Name}",
                    Description = g.Function.Description,
                    Method = "POST",
                    Parameters = g.Function.Parameters,
                    ReturnParameters = g.Function.ReturnParameters,
                });

            return Ok(result);
        }
        #endregion

        [HttpPost("/api/rpc/{app_id}/{plugin_code_name}/{function_name}")]
        public async Task<IActionResult> CallPluginFunction(
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "plugin_code_name")] string pluginCodeName,
            [FromRoute(Name = "function_name")] string functionName,
            [FromBody] JsonElement parameters,
            [FromServices] IServiceProvider serviceProvider,
            [FromServices] ApplicationDbContext db,
            [FromServices] ISender sender)
        {
            var llmProvider = await sender.Send(new GetLlmProviderSettingsByAppIdQuery(appId));
            var app = await db.Apps.Where(a => a.Id == appId && a.WorkspaceId == CurrentWorkspaceId && a.IsDeleted == false && a.IsDisabled == false).FirstOrDefaultAsync();
            // The app must belong to the current workspace and have Settings, otherwise the
            // response is 404.
            if (app == null || app.Settings == null)
            {
                return NotFound();
            }

            // The plugin is matched by code name within the workspace, not through the app. If the
            // app's plugin settings lack it, envData below starts empty.
            var agentPlugin = await db.AgentPlugins.Where(p => p.WorkspaceId == CurrentWorkspaceId && p.CodeName == pluginCodeName
            && p.Status == AgentPluginStatus.Published && p.Type == AgentPluginType.JavaScript).FirstOrDefaultAsync();
            if (agentPlugin == null || agentPlugin.Body == null)
            {
                return NotFound();
            }

            // The function must be declared in the plugin metadata with IsApi set, so a non-API
            // function cannot be invoked through this route even if the script defines it.
            var functionModel = agentPlugin.Metadata?.FunctionList?.FirstOrDefault(f => f.Name == functionName && f.IsApi);
            if (functionModel == null)
            {
                return NotFound();
            }

            var workspace = await db.Workspaces.AsNoTracking().Where(w => w.Id == CurrentWorkspaceId).FirstOrDefaultAsync();
            var workspaceSecrets = workspace?.Secrets ?? new Dictionary<string, string>();

            var workspaceUser = await db.WorkspaceUsers.AsNoTracking().Where(w => w.WorkspaceId == CurrentWorkspaceId
                  && w.UserId == CurrentUserId).FirstOrDefaultAsync();
            var workspaceUserSecrets = workspaceUser?.Secrets ?? new Dictionary<string, string>();

            // User secrets follow workspace secrets in the sequence, and GroupBy keeps that order
            // inside each group, so Last gives the user's value on a key clash. For example,
            // workspace {TOKEN: a} and user {TOKEN: b} yield TOKEN = b.
            var credentials = new[] { workspaceSecrets, workspaceUserSecrets }.SelectMany(dict => dict)
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value).AsReadOnly();
            // Env data comes from the app's entry for this plugin and is filled with defaults
            // before the script is parsed.
            var envData = app.PluginSettings?.Plugins?.FirstOrDefault(w => w.Id == agentPlugin.Id)?.EnvData ?? new Dictionary<string, object>();
            AIChat.FillEnvDataDefaultValues(agentPlugin, envData);
            var chat = new AIChat(llmProvider.Provider, llmProvider, serviceProvider, credentials: credentials);

            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            // The parsed script runs against chat.Kernel with the merged env data and credentials.
            // It gets 10MB of memory and a 120-second timeout.
            var functions = agentPlugin.Body.Parse(chat.Kernel, loggerFactory, envData, options =>
            {
                options.LimitMemory(10 * 1024 * 1024); // 10MB memory
                options.TimeoutInterval(TimeSpan.FromSeconds(120)); // 2 minutes
            }, customizeEngine: engine =>
            {
                // Scripts may call ai.log and ai.write without failing, but both are replaced by
                // actions that discard their message.
                engine.SetValue("ai", new
                {
                    log = new Action<string>(msg => { }),
                    write = new Action<string>(msg => { })
                });
            }, credentials: credentials);

            // First throws InvalidOperationException if the parsed script yields no function with
            // this name, even though the metadata declared it.
            var function = functions.First(p => p.Name == functionName);
            var kernelArguments = ConvertJsonElementToKernelArguments(parameters);
            var result = await function.InvokeAsync(chat.Kernel, kernelArguments);

            // The response is always wrapped with code 0, and data holds the untyped function
            // result.
            return Ok(new { code = 0, result = "success", data = result.GetValue() });
        }

        /// <summary>
        /// The element must be a JSON object, because EnumerateObject throws
        /// InvalidOperationException for any other kind, such as a top-level array body. Each
        /// property becomes one argument, and nested objects and arrays are converted recursively.
        /// </summary>
        public static KernelArguments ConvertJsonElementToKernelArguments(JsonElement jsonElement)
        {
            var arguments = new KernelArguments();

            foreach (var property in jsonElement.EnumerateObject())
            {
                var key = property.Name;
                var value = property.Value;

                switch (value.ValueKind)
                {
                    case JsonValueKind.String:
                        arguments.Add(key, value.GetString());
                        break;
                    case JsonValueKind.Number:
                        // Integers that fit in 32 bits stay int, and other numbers are tried as
                        // double. For example, 42 gives int 42, 3000000000 gives double 3E9 and
                        // 1.5 gives double 1.5. Only a number neither parse accepts is kept as raw
                        // text.
                        if (value.TryGetInt32(out var intValue))
                        {
                            arguments.Add(key, intValue);
                        }
                        else if (value.TryGetDouble(out var doubleValue))
                        {
                            arguments.Add(key, doubleValue);
                        }
                        else
                        {
                            arguments.Add(key, value.ToString());
                        }
                        break;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        arguments.Add(key, value.GetBoolean());
                        break;
                    case JsonValueKind.Array:
                        // For example, [1, "a", {"x": true}] becomes a list of int 1, string "a"
                        // and a nested KernelArguments holding x = true.
                        var list = new List<object>();
                        foreach (var item in value.EnumerateArray())
                        {
                            // an item that is no object is read as the value of a one-property object
                            list.Add(item.ValueKind == JsonValueKind.Object ? ConvertJsonElementToKernelArguments(item)
                                : ConvertJsonElementToKernelArguments(JsonSerializer.SerializeToElement(new { value = item }))["value"]);
                        }
                        arguments.Add(key, list);
                        break;
                    case JsonValueKind.Object:
                        // Nested objects become KernelArguments, not plain dictionaries, so script
                        // code receives the same type at every level.
                        var nestedArguments = ConvertJsonElementToKernelArguments(value);
                        arguments.Add(key, nestedArguments);
                        break;
                    // A JSON null is kept as a key with a null value rather than being dropped.
                    case JsonValueKind.Null:
                        arguments.Add(key, null);
                        break;
                    default:
                        // Only JsonValueKind.Undefined reaches here, which a parsed property value
                        // does not have.
                        throw new InvalidOperationException($"Unsupported JsonValueKind: {value.ValueKind}");
                }
            }

            return arguments;
        }

    }
}
