/*
 * Kinds of agent plugin, numbered 1, 3 and 4, with no member for 2.
 */
using Microsoft.SemanticKernel;

namespace NorsaTia.Entities;

public enum AgentPluginType
{
    JavaScript = 1,
    Native = 3,
    OpenApi = 4
}
