/*
 * Supplies the current time for IDateTime as UTC, not local time.
 */
namespace NorsaTia.Services.Implementations;

public class UtcDateTimeService : IDateTime
{
    public DateTime Now => DateTime.UtcNow;
}
