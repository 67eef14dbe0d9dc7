/*
 * Supplies the current time through an injectable service.
 */
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Services;

public interface IDateTime : ITransientService
{
    DateTime Now { get; }
}
