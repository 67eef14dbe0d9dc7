/*
 * Logs each prompt render with its function name and arguments. After the rest of the chain runs,
 * it logs token counts when the result's metadata holds usage. GetUsage returns null for a missing
 * result, so then nothing is logged.
 */
using Microsoft.SemanticKernel;

namespace NorsaTia.Templates.Chat.SkFilters;

public class PromptFunctionCallingUsageFilter(ILogger<PromptFunctionCallingUsageFilter> logger)
    : IPromptRenderFilter
{

    public async Task OnPromptRenderAsync(
        PromptRenderContext context,
        Func<PromptRenderContext, Task> next)
    {
        var functionName = context.Function.Name;
        var functionParameters = context.Arguments;

        logger.LogInformation(
            "[PromptFunctionCalling]:: Invoking function {FunctionName} with parameters: {@FunctionParameters}",
            functionName,
            functionParameters);

        await next(context); // Call the next filter in the chain. Pass through.

        var usage = context.Result.GetUsage();
        if (usage != null)
        {
            logger.LogInformation(
                "[PromptFunctionCalling]::  Input tokens: {InputTokens} | Output tokens: {OutputTokens} | Total tokens: {TotalTokens}",
                usage.InputTokenCount,
                usage.OutputTokenCount,
                usage.TotalTokenCount);
        }
    }
}
