/*
 * Wires the event bus into dependency injection. AddEventConsumers first picks one transport from
 * configuration through AddEvents. It then scans assemblies by reflection and registers each
 * concrete class implementing a closed IEventConsumer<T> as a transient service. Assemblies that
 * yielded at least one consumer go into an EventsAssemblies singleton, which the RabbitMQ hosted
 * worker later passes to EasyNetQ's auto-subscriber.
 */
using NorsaTia.EventBus;
using NorsaTia.HostServices;
using EasyNetQ;
using IEventBus = NorsaTia.EventBus.IEventBus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using StackExchange.Redis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace NorsaTia;

public static partial class DependencyInjection
{
    public static IServiceCollection AddEventConsumers(this IServiceCollection services, IConfiguration config)
    {
        // Only assemblies already loaded into the current AppDomain at call time are seen, so a
        // matching assembly that is not yet loaded is skipped.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.FullName != null && assembly.FullName.Contains("NorsaTia")).ToArray();
        services.AddEventConsumers(config, assemblies);
        return services;
    }

    public static IServiceCollection AddEventConsumers(this IServiceCollection services, IConfiguration config, params Assembly[] assemblies)
    {
        services.AddEvents(config);
        var regAssemblies = new List<Assembly>();
        foreach (Assembly assembly in assemblies)
        {
            if (services.RegisterEventConsumers(assembly))
            {
                regAssemblies.Add(assembly);
            }
        }

        // Only assemblies where RegisterEventConsumers found a consumer are kept, so with no
        // matches the array is empty and the RabbitMQ worker has nothing to subscribe.
        services.AddSingleton(new EventsAssemblies(regAssemblies.ToArray()));
        return services;
    }
    

    private static void AddEvents(this IServiceCollection services, IConfiguration config)
    {
        var rabbitConnStr = config.GetConnectionString("RabbitMQ")!;
        var redisConnStr = config.GetConnectionString("Redis");

        // The transports are exclusive and checked in order: a non-blank RabbitMQ string wins even
        // if Redis is also set, and with neither set the in-process bus is used.
        if (!string.IsNullOrWhiteSpace(rabbitConnStr))
        {
            services.AddSingleton<IEventBus, RabbitMQEventBus>();
            // EventConsumeErrorEvent carries the Exception: System.Text.Json can't write its TargetSite (a MethodBase), so it is left out.
            services.AddEasyNetQ(rabbitConnStr).UseSystemTextJsonV2(new JsonSerializerOptions
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { info => info.Properties.Where(p => p.PropertyType == typeof(MethodBase)).ToList().ForEach(p => info.Properties.Remove(p)) }
                }
            });
            // Only the RabbitMQ branch adds the hosted worker; the Redis bus subscribes lazily on
            // publish instead.
            services.AddHostedService<RabbitWorkerService>();
        }
        else if (!string.IsNullOrWhiteSpace(redisConnStr))
        {
            services.AddSingleton(new Func<IServiceProvider, IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(redisConnStr)));
            services.AddSingleton<IEventBus, RedisEventBus>();
        }
        else
        {
            services.AddTransient<IEventBus, MemoryEventBus>();
        }
    }

    private static bool RegisterEventConsumers(this IServiceCollection services, Assembly assembly)
    {
        var consumeType = typeof(IEventConsumer<>);
        bool result = false;
        foreach (var classType in assembly.GetTypes().Where(t => t.GetTypeInfo().IsClass && !t.GetTypeInfo().IsAbstract))
        {
            // Keeps only closed IEventConsumer<T> interfaces, skipping one whose argument is still
            // a type parameter, since that cannot be registered as a service; a class consuming
            // two event types gets two registrations.
            var interfaces = classType.GetInterfaces().Where(i => i.GetTypeInfo().IsGenericType && i.GetGenericTypeDefinition() == consumeType && !i.GetGenericArguments()[0].IsGenericParameter).ToArray();
            foreach (var @interface in interfaces)
            {
                services.AddTransient(@interface, classType);
            }

            result |= interfaces.Any();
        }

        return result;
    }
}
