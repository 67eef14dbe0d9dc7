/*
 * Adds an auto function invocation filter to a kernel that lets each function's metadata decide
 * whether automatic invocation stops after it runs. A private filter class wraps the delegate, and
 * the kernel is returned for chaining.
 */
using Microsoft.Extensions.AI;
using Microsoft.SemanticKernel;

using System;
using System.Threading.Tasks;

namespace NorsaTia.SemanticKernel;

public static class SemanticKernelExtensions
{
    public static Kernel AllowFunctionTermination(this Kernel kernel)
    {
        kernel.AutoFunctionInvocationFilters.Add(new AutoFunctionInvocationFilter(static async (context, next) =>
        {
            // The function runs before the flags are read, so a rule can only stop or continue
            // invocation after the function's result exists.
            await next(context);

            // The function-specific key comes first; with _terminate_Search=false and
            // _terminate=true, Search continues because the loop breaks at the first match.
            foreach (var key in new string[] { $"_terminate_{context.Function.Name}", "_terminate" })
            {
                // Only FullyQualifiedAIFunction carries these properties; for other functions, and
                // for missing or null rules, Terminate is left as it was.
                if (context.Function is FullyQualifiedAIFunction funcObj && funcObj.Metadata.AdditionalProperties.TryGetValue(key, out var rule) && rule != null)
                {
                    // ToLower makes the match case-insensitive, so a bool true ("True") also
                    // counts; any other value falls through to the next key.
                    if (rule?.ToString()?.ToLower() == "true")
                    {
                        context.Terminate = true;
                        break;
                    }
                    else if (rule?.ToString()?.ToLower() == "false")
                    {
                        context.Terminate = false;
                        break;
                    }
                }
            }
        }));

        return kernel;
    }

    /// <summary>
    /// Represents an auto function invocation filter with custom behavior defined as delegate.
    /// </summary>
    /// <param name="onAutoFunctionInvocation">Delegate to execute during <see cref="IAutoFunctionInvocationFilter.OnAutoFunctionInvocationAsync"/> invocation.</param>
    private sealed class AutoFunctionInvocationFilter(
        Func<AutoFunctionInvocationContext, Func<AutoFunctionInvocationContext, Task>, Task>? onAutoFunctionInvocation)
        : IAutoFunctionInvocationFilter
    {
        /// <summary>
        /// When this is null, OnAutoFunctionInvocationAsync returns a completed task without
        /// calling next.
        /// </summary>
        private readonly Func<AutoFunctionInvocationContext, Func<AutoFunctionInvocationContext, Task>, Task>? _onAutoFunctionInvocation = onAutoFunctionInvocation;

        /// <inheritdoc/>
        public Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
            => this._onAutoFunctionInvocation?.Invoke(context, next) ?? Task.CompletedTask;
    }
}
