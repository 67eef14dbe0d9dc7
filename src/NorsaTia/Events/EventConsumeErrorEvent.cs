namespace NorsaTia.Events;

/// <summary>
/// Message holds the payload as a bare object and Details the whole Exception.
/// </summary>
public class EventConsumeErrorEvent : IntegrationEvent
{
    /// <summary>
    /// 消费者类型
    /// </summary>
    public string Consumer { get; set; }

    /// <summary>
    /// 消息类型
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// 消息
    /// </summary>
    public object Message { get; set; }

    /// <summary>
    /// 详情
    /// </summary>
    public Exception Details { get; set; }
}
