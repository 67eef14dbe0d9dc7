/*
 * Scope at which an agent plugin applies: global, workspace or app.
 */
namespace NorsaTia.Entities;

public enum AgentPluginLevel
{
    Global = 0,
    Workspace = 1,
    App = 2
}
