/*
 * Hosted service that, on start, subscribes the consumers EasyNetQ's auto-subscriber finds in the
 * recorded assemblies, routing each delivery through RabbitMessageDispatcher. Stopping does
 * nothing.
 */
using NorsaTia.EventBus;
using EasyNetQ;
using EasyNetQ.AutoSubscribe;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorsaTia.HostServices;

public class RabbitWorkerService : IHostedService
{
    private readonly IBus _bus;
    private readonly IServiceProvider _provider;
    private readonly ILogger<RabbitWorkerService> _logger;
    private readonly EventsAssemblies _assemblies;

    public RabbitWorkerService(IBus eventBus, IServiceProvider provider, ILogger<RabbitWorkerService> logger, EventsAssemblies assemblies)
    {
        _bus = eventBus;
        _provider = provider;
        _logger = logger;
        _assemblies = assemblies;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        return RegisterEventConsumers(cancellationToken);
    }

    private Task RegisterEventConsumers(CancellationToken cancellationToken)
    {
        var subscriber = new AutoSubscriber(_bus, _provider, AppDomain.CurrentDomain.FriendlyName)
        {
            GenerateSubscriptionId = c =>
            {
                // One subscription id per application and consumer class, for example app "Api"
                // with consumer "UserHandler" gives "Api-UserHandler". Processes with the same app
                // name share that queue and split its messages, while differently named apps each
                // get their own copy.
                return AppDomain.CurrentDomain.FriendlyName + "-" + c.ConcreteType.Name;
            }
        };

        // Set before SubscribeAsync so every delivered message goes through the scoped dispatcher.
        subscriber.AutoSubscriberMessageDispatcher = new RabbitMessageDispatcher(_provider);
        _logger.LogInformation("rabbit register: {app}", AppDomain.CurrentDomain.FriendlyName);

        return subscriber.SubscribeAsync(_assemblies.Assemblies, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
