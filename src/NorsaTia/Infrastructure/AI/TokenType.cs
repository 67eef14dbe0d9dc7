namespace NorsaTia.Infrastructure.AI;

/// <summary>
/// The kind of tokens a usage record counts.
/// </summary>
public enum TokenType
{
    /// <summary>
    /// Implicit values 0 and 1; reordering changes any stored number.
    /// </summary>
    Input,
    Output
}
