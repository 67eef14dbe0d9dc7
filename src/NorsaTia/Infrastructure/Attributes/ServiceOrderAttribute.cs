namespace NorsaTia.Infrastructure.Attributes;

/// <summary>
/// The order in which a MediatR pre-processor or behaviour is registered.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ServiceOrderAttribute(int order) : Attribute
{
    /// <summary>
    /// Lower values register first; unattributed classes count as 0.
    /// </summary>
    public int Order { get; } = order;
}
