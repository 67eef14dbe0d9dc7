/*
 * Holds the assemblies found to contain consumers, for RabbitWorkerService to subscribe.
 */
using System.Reflection;

namespace NorsaTia;

public record EventsAssemblies(params Assembly[] Assemblies);
