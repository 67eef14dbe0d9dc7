/*
 * Agent plugin lifecycle states; Deleted is stored as -1, below Draft.
 */
namespace NorsaTia.Entities;

public enum AgentPluginStatus
{
    Deleted = -1,
    Draft = 0,
    Published = 1
}
