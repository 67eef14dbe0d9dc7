/*
 * A user's membership state in a workspace: ToJoin (0) or Joined (1).
 */
using NorsaTia.Entities;

namespace NorsaTia.Application.Workspaces;

public enum WorkspaceUserStatus
{
    ToJoin = 0,
    Joined = 1
}
