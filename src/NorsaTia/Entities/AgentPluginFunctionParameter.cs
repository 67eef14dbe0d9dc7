/*
 * Describes one parameter of an agent plugin function, with its JSON schema, default value and
 * required flag.
 */
using Microsoft.SemanticKernel;

namespace NorsaTia.Entities;

public class AgentPluginFunctionParameter
{
    public required string Name { get; set; }

    public string? Description { get; set; }

    public KernelJsonSchema? Schema { get; set; }

    public object? DefaultValue { get; set; }

    public bool IsRequired { get; set; }
}
