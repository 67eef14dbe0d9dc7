/*
 * The gender stored for a user; Unknown, value 0, is the default.
 */
namespace NorsaTia.Infrastructure;

public enum GenderType
{
    Unknown,
    Male,
    Female
}
