/*
 * Builds a Semantic Kernel for one chat request and runs chat completions on it, either as one
 * reply or as a stream. The kernel's container resolves the logger factory, server settings and
 * database connection from the outer service provider, and it also gets the function-calling
 * filters and the chosen model connector. Before streaming, enabled published plugins are loaded
 * from the database and their environment values are filled from schema defaults. JavaScript
 * plugins are then registered as kernel functions whose scripts can push events into the shared
 * Channel. The stream yields an Action item for each named tool call update, then a Message item
 * for each chunk.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Settings;
using NorsaTia.SemanticKernel;
using NorsaTia.Services;
using NorsaTia.Services.Implementations;
using NorsaTia.Templates.Chat.Models;
using Dapper;
using Jint;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Npgsql;
using Serilog;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace NorsaTia.Templates.Chat;

public partial class AIChat
{
    public Kernel Kernel { get; }

    public IServiceProvider ServiceProvider { get; }

    public Channel<StreamMessageModel>? Channel { get; }

    public IReadOnlyDictionary<string, string>? Secrets { get; }

    public string RequestId { get; }

    /// <summary>
    /// requestId falls back to a fresh GUID string and is also copied into Kernel.Data under
    /// "RequestId", so it travels with the kernel.
    /// </summary>
    public AIChat(string aiModelProvider, AIModelOptions modelOptions, IServiceProvider serviceProvider, string? requestId = null, Channel<StreamMessageModel>? channel = null, IReadOnlyDictionary<string, string>? secrets = null)
    {
        ServiceProvider = serviceProvider;
        Channel = channel;
        Secrets = secrets;
        RequestId = requestId ?? Guid.NewGuid().ToString();

        var builder = Kernel.CreateBuilder();
        // This is registered before AddLogging, whose own registrations are TryAdd-based, so the
        // kernel resolves the host's logger factory rather than a new one.
        builder.Services.AddSingleton(services => ServiceProvider.GetRequiredService<ILoggerFactory>());

        builder.Services.AddLogging(c =>
        {
            c.AddSerilog();
        });

        builder.Services.AddScoped(services =>
        {
            return ServiceProvider.GetRequiredService<IOptions<ServerSettings>>().Value;
        });

        builder.Services.AddTransient<IDateTime, UtcDateTimeService>();

        var configuration = ServiceProvider.GetRequiredService<IConfiguration>();
        var connectionString = configuration.GetConnectionString("Default") ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");

        builder.Services.AddDbContext<ApplicationDbContext>(
            options =>
            {
                var conn = new NpgsqlConnection(connectionString);
                // Every time the context options are built, which is once per scope, the current
                // schema is queried so the EF migrations history table lives in that same schema.
                var schema = conn.ExecuteScalar<string>("SELECT current_schema();")!;
                options.UseNpgsql(connectionString, x =>
                {
                    x.MigrationsHistoryTable("__ef_migrations_history", schema);
                }).UseSnakeCaseNamingConvention().UseLazyLoadingProxies();
            },
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        builder.Services.AddSingleton<IAutoFunctionInvocationFilter, SkFilters.AutoFunctionCallingLogFilter>();
        builder.Services.AddSingleton<IPromptRenderFilter, SkFilters.PromptFunctionCallingUsageFilter>();
        builder.AddChatCompletion(aiModelProvider, modelOptions);
        this.Kernel = builder.Build();
        this.Kernel.Data["RequestId"] = this.RequestId;
        this.Kernel.AllowFunctionTermination();
    }

    /// <summary>
    /// Passes credentials through as Secrets, leaving the request id to be generated and the
    /// channel unset.
    /// </summary>
    public AIChat(string aiModelProvider, AIModelOptions modelOptions, IServiceProvider serviceProvider, IReadOnlyDictionary<string, string>? credentials)
        : this(aiModelProvider, modelOptions, serviceProvider, secrets: credentials)
    {
    }


    public async Task<string?> GetResultAsync(ChatHistory history, PromptExecutionSettings settings, CancellationToken cancellationToken = default)
    {
        var chatCompletionService = Kernel.GetRequiredService<IChatCompletionService>();
        var messages  = await chatCompletionService.GetChatMessageContentsAsync(history, settings, Kernel, cancellationToken);
        // Returns null when the service produces no messages.
        return messages.FirstOrDefault()?.Content;
    }

    public async IAsyncEnumerable<StreamMessageModel> GetResultStreamAsync(ChatHistory history, PromptExecutionSettings settings, AppPluginSettings? pluginSettings, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Plugin loading runs only when at least one entry is enabled; otherwise the model is
        // called directly.
        if (pluginSettings?.Plugins is { Length: > 0 } && pluginSettings.Plugins.Any(w => w.IsEnabled))
        {
            var pluginIds = pluginSettings.Plugins.Where(w => w.IsEnabled).Select(x => x.Id).ToArray();
            var db = this.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var loggerFactory = this.ServiceProvider.GetService<ILoggerFactory>();
            // Only plugins that are both enabled in the settings and Published in the database are
            // loaded, read without change tracking.
            var plugins = db.AgentPlugins.AsNoTracking().Where(x => pluginIds.Contains(x.Id) && x.Status == AgentPluginStatus.Published).ToArray();

            foreach (var plugin in plugins)
            {
                // This is the settings entry's own dictionary when it has one, so the defaults
                // filled next also appear in the caller's pluginSettings.
                var envData = pluginSettings.Plugins.FirstOrDefault(w => w.Id == plugin.Id)?.EnvData ?? new ();
                FillEnvDataDefaultValues(plugin, envData);
                switch (plugin.Type)
                {
                    case AgentPluginType.JavaScript:
                        // A JavaScript plugin without a body throws, which ends the stream before
                        // any model call.
                        if (plugin.Body == null || plugin.Status == AgentPluginStatus.Deleted)
                            throw new ArgumentOutOfRangeException();
                        var functions = plugin.Body!.Parse(Kernel, loggerFactory, envData, options =>
                        {
                            // The script is limited to 10 MiB of memory (10 × 1,048,576 bytes) and
                            // a 120-second timeout.
                            options.LimitMemory(10 * 1048576);
                            options.TimeoutInterval(TimeSpan.FromSeconds(120));
                        }, (engine) =>
                        {
                            // Scripts see a global ai object whose Send and SendAction write to
                            // Channel. Without a channel, or when TryWrite fails, the text is
                            // dropped silently.
                            engine.SetValue("ai", new
                            {
                                SendAction = new Action<string>(msg =>
                                {
                                    Channel?.Writer.TryWrite(new StreamMessageModel(StreamMessageType.Action, msg));
                                }),
                                Send = new Action<string>(msg =>
                                {
                                    Channel?.Writer.TryWrite(new StreamMessageModel(StreamMessageType.Message, msg));
                                })
                            });
                        }, secrets: Secrets);
                        // The functions are grouped under the plugin's CodeName as the kernel
                        // plugin name.
                        Kernel.Plugins.AddFromFunctions(plugin.CodeName!, functions);
                        break;
                    // Native plugins register nothing here.
                    case AgentPluginType.Native:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        
        // Passing Kernel gives the connector access to the plugins registered above when the
        // settings enable function calling.
        var chunks = Kernel.GetRequiredService<IChatCompletionService>().GetStreamingChatMessageContentsAsync(history, settings, Kernel, cancellationToken);
        await foreach (var chunk in chunks)
        {
            // Only OpenAI connector chunks carry tool call updates; chunks from other providers
            // yield just a Message.
            if (chunk is OpenAIStreamingChatMessageContent openai && openai.ToolCallUpdates is { } toolCallUpdates)
            {
                foreach (var toolCallUpdate in toolCallUpdates)
                {
                    var functionName = toolCallUpdate.FunctionName;
                    // Update fragments without a function name are skipped, so only fragments
                    // naming a function produce an Action item.
                    if(functionName.IsNullOrWhiteSpace())
                        continue;
                    yield return new StreamMessageModel(StreamMessageType.Action, $"正在调用 {functionName}");
                }
            }

            yield return new StreamMessageModel(StreamMessageType.Message, chunk.Content!);
        }
    }


    /// <summary>
    /// Reads the "properties" object of EnvUiData. For each property with a "default", it sets
    /// envData when the key is missing or its value prints blank. For example, with
    /// {"region":{"default":"eu"}}, an entry region="" becomes "eu", while region="us" is kept.
    /// </summary>
    internal static void FillEnvDataDefaultValues(AgentPlugin plugin, Dictionary<string, object> envData)
    {
        if (plugin.EnvUiData == null || !plugin.EnvUiData.RootElement.TryGetProperty("properties", out var properties))
            return;
        
        foreach (var param in properties.EnumerateObject())
        {
            var key = param.Name;
            var schema = param.Value;

            if (!schema.TryGetProperty("default", out var defaultProp))
                continue;
            
            // String defaults stay strings, and other kinds deserialize to a JsonElement. A JSON
            // null default deserializes to null and is skipped.
            var value = defaultProp.ValueKind == JsonValueKind.String ? defaultProp.GetString() : defaultProp.Deserialize<object>();
            if (value == null)
                continue;

            if (!envData.TryGetValue(key, out var current) || string.IsNullOrWhiteSpace(current.ToString()))
            {
                current = value;
                envData[key] = current!;
            }
        }
    }
    
    /// <summary>
    /// Replaces each {{env.name}} token with the ToString of the matching value. Tokens with no
    /// value, or every token when envValues is null, stay unchanged. For example, "Hi {{env.a1}}
    /// {{env.b}}" with a1=7 gives "Hi 7 {{env.b}}".
    /// </summary>
    public static string ReplaceEnvPlaceholders(string template, Dictionary<string, object>? envValues)
    {
        var regex = EnvVariableRegex();
        // The matches come from the original template, so replacements inserted later are never
        // scanned for further tokens.
        foreach (Match match in regex.Matches(template))
        {
            var fullPlaceholder = match.Value; // e.g. "{{env.key}}"
            var key = match.Groups[1].Value;   // e.g. "key"

            var replacement = envValues != null
                ? envValues.GetValueOrDefault(key)?.ToString()
                : null;

            if (replacement != null)
            {
                // Replace swaps every occurrence at once, so a repeated token is handled on its
                // first match and its later matches find nothing left to replace.
                template = template.Replace(fullPlaceholder, replacement);
            }
        }

        return template;
    }

    /// <summary>
    /// Group 1 captures a key that starts with a letter or underscore and continues with letters,
    /// digits or underscores. Tokens such as "{{env.1a}}" or "{{ env.a }}" do not match.
    /// </summary>
    [GeneratedRegex(@"\{\{env\.([a-zA-Z_][a-zA-Z0-9_]*)\}\}")]
    private static partial Regex EnvVariableRegex();
}
