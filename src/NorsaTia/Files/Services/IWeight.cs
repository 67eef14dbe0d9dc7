/*
 * Exposes a numeric weight used for weighted selection.
 */
namespace NorsaTia.Files.Services;

public interface IWeight
{
    int Weight { get; }
}
