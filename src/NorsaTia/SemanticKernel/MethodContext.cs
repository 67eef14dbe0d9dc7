/*
 * Describes one function: its shared MethodConfig, Semantic Kernel parameter and return metadata,
 * parsed JSDoc data, return type name and extra metadata, all required at construction.
 */
using NorsaTia.SemanticKernel.DocParser;

using System.Text.Json;

using Microsoft.SemanticKernel;
using Microsoft.Extensions.Logging;

namespace NorsaTia.SemanticKernel;

internal record MethodContext
{
    public required MethodConfig Config { get; set; }
    public required List<KernelParameterMetadata> Parameters { get; set; }
    public required JSDocFunction FunctionMeta { get; set; }
    public required string ReturnType { get; set; }
    public required KernelReturnParameterMetadata ReturnParameter { get; set; }
    public required Dictionary<string, object> AdditionalMetadata { get; set; }
}
