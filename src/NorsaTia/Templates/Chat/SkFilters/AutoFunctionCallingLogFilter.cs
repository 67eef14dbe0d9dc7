/*
 * Wraps each function the model calls automatically through Semantic Kernel. It logs the name and
 * arguments, runs the call through next, and then logs token usage when there is any. It turns the
 * result into text: a chat message gives its content, anything else is serialized to JSON. When
 * the kernel carries a RequestId string, it stores a "function_call" log row under that id. Save
 * errors are logged and swallowed, so a failed log never fails the function call.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Services;
using NorsaTia.Templates.Chat.Entities;
using Microsoft.SemanticKernel;
using ObjectExtensions = NorsaTia.Infrastructure.Extensions.ObjectExtensions;

namespace NorsaTia.Templates.Chat.SkFilters;

public class AutoFunctionCallingLogFilter(
    ILogger<AutoFunctionCallingLogFilter> logger,
    IDateTime time,
    ApplicationDbContext db)
    : IAutoFunctionInvocationFilter
{
    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        // The indexer needs the key to exist. A value that is not a string gives null, and no log
        // row is stored.
        var requestId = context.Kernel.Data["RequestId"] as string;
        var pluginName = context.Function.PluginName;
        var functionName = context.Function.Name;
        var functionParameters = context.Arguments;

        logger.LogInformation(
            "[AutoFunctionCalling]:: Invoking function {FunctionName} with parameters: {@FunctionParameters}",
            functionName,
            functionParameters);

        // context.Result is only filled once the function has run, so usage and value are read
        // after this await.
        await next(context);

        logger.LogInformation("[PromptFunctionCallingUsage]:: Function {FunctionName} has been invoked",
            functionName);

        var usage = context.Result.GetUsage();
        if (usage != null)
        {
            logger.LogInformation(
                "[AutoFunctionCalling]::  Input tokens: {InputTokens} | Output tokens: {OutputTokens} | Total tokens: {TotalTokens}",
                usage.InputTokenCount,
                usage.OutputTokenCount,
                usage.TotalTokenCount);
        }

        var resultValue = context.Result.GetValue();
        string? message = null;
        // A chat message is logged as its text. Other results, including null, go through the
        // shared JSON helper.
        if (resultValue is ChatMessageContent content)
        {
            message = content.Content;
        }
        else
        {
            message = ObjectExtensions.ToJson(resultValue);
        }

        if (requestId.IsNotNullAndWhiteSpace())
        {
            // The request id becomes the log's MessageId, which ties the function call to the
            // reply being generated.
            await SaveMessageActionLogAsync(requestId!, pluginName, functionName, functionParameters, message);
        }
    }

    private async Task SaveMessageActionLogAsync(string requestId, string pluginName, string functionName,
        KernelArguments functionParameters, object? resultValue)
    {
        try
        {
            // The keys become top-level JSON properties through ChatMessageLogData's extension
            // data.
            var logData = new ChatMessageLogData
            {
                ExtensionData = new Dictionary<string, object?>
                {
                    ["plugin_name"] = pluginName,
                    ["function_name"] = functionName,
                    ["function_parameters"] = functionParameters,
                    ["function_result"] = resultValue,
                }
            };

            db.Set<ChatMessageLog>().Add(new ChatMessageLog
            {
                Id = Guid.NewGuid().ToString("N"),
                MessageId = requestId,
                Action = "function_call",
                Data = logData,
                CreatedAt = time.Now
            });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while saving function call log");
        }
    }
}
