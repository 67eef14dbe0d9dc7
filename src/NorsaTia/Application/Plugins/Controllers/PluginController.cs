/*
 * Response shapes for plugin functions: one pairs a function with its owning plugin's id and code
 * name, and the other describes an HTTP endpoint, defaulting to no return info and no parameters.
 */
using NorsaTia.Entities;
namespace NorsaTia.Application.Plugins.Controllers;

public class PluginFunctionModel
{
    public required Guid PluginId { get; set; }
    public required string PluginCodeName { get; set; }
    public required AgentPluginFunctionModel Function { get; set; }
}

public class PluginFunctionApiModel
{
    public required string Path { get; set; }
    public required string Description { get; set; }
    public required string Method { get; set; }
    public AgentPluginFunctionReturnParameter? ReturnParameters { get; set; } = null;
    public AgentPluginFunctionParameter[] Parameters { get; set; } = [];
}
