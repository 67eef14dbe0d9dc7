/*
 * Kind of each streamed chat chunk: error (-1), message (0) or action (1).
 */
namespace NorsaTia.Templates.Chat.Models;

public enum StreamMessageType
{
    Error = -1,
    Message = 0,
    Action = 1
}
