namespace NorsaTia.Memory.Abstractions;

/// <summary>
/// The caller's context of one memory request, handed to the pipeline with the content.
/// </summary>
public interface IContext
{
}
