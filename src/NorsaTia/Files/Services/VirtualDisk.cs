/*
 * A named storage directory whose weight sets its share of saves.
 */
namespace NorsaTia.Files.Services;

public class VirtualDisk : IWeight
{
    public string Name { get; set; }
    public string Path { get; set; }
    public int Weight { get; set; }
}
