/*
 * Kinds of memory content, and the statuses DefaultActor moves each record through.
 */
namespace NorsaTia.Entities;

public enum MemoryContentType
{
    Text = 0,
    Document = 1,
    WebPage = 2
}

public enum MemoryContentStatus
{
    Error = -1,
    Initial = 0,
    Processing = 1,
    Completed = 2
}
