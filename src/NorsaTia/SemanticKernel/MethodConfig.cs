/*
 * Settings for running a method: the logger, kernel, HTTP client and options, module lists, import
 * list and environment data.
 */
using System.Dynamic;
using System.Text.Json;
using System.Reflection;

using Microsoft.SemanticKernel;
using Microsoft.Extensions.Logging;

namespace NorsaTia.SemanticKernel;

internal record MethodConfig
{
    public required ILogger Logger { get; set; }
    public Kernel Kernel { get; set; }
    public HttpClient HttpClient { get; set; }
    public Dictionary<string, string> HttpOption { get; set; }
    public bool IsModuleFileBased { get; set; }
    /// <summary>
    /// A HashSet of tuples collapses entries whose Name and Code are both equal.
    /// </summary>
    public HashSet<(string Name, string Code)> ModuleListTextBased { get; set; }
    public bool IsIncludeImportDeclaration { get; set; }
    public HashSet<(string ModuleName, string ModulePath)> ImportModuleList { get; set; }
    public required Dictionary<string, object> EnvData { get; set; }
    /// <summary>
    /// Modules default to file-based, and both sets start empty, so callers can add entries without
    /// null checks; Kernel, HttpClient and HttpOption stay null unless assigned.
    /// </summary>
    public MethodConfig()
    {
        IsModuleFileBased = true;
        ModuleListTextBased = [];
        ImportModuleList = [];
    }
}
