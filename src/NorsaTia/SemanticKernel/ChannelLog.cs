/*
 * Groups four logging callbacks, each taking a message string, into one record.
 */
namespace NorsaTia.SemanticKernel;

internal record ChannelLog(Action<string> Log, Action<string> LogWarning, Action<string> LogDebug, Action<string> LogError);
