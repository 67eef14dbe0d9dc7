using NorsaTia.Infrastructure.AI;

namespace NorsaTia.Events;

/// <summary>
/// Only WorkspaceId, DataKey and Remark are declared nullable; Usage is a plain int, so zero or
/// negative passes.
/// </summary>
public class TokenUsageEvent : IntegrationEvent
{
    public int Usage { get; set; }

    public TokenType Type { get; set; }

    public string Content { get; set; }

    public string Model { get; set; }

    /// <summary>
    /// 工作空间
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// 所属用户
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// 指定数据
    /// </summary>
    public string? DataKey { get; set; }

    /// <summary>
    /// 备注
    /// </summary>

    public string? Remark { get; set; }
}
