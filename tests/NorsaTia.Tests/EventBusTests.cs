/*
 * Tests the program's event bus over three transports: the in-memory bus of the running app,
 * Redis, and RabbitMQ, the latter two built by the program's AddEventConsumers from configuration.
 * The probe consumers at the top report back through static dictionaries keyed by a GUID that each
 * test makes. A test therefore waits on its own key, and events of parallel tests do not mix. A
 * TaskCompletionSource is created by whichever side, test or consumer, reaches a key first, and
 * waiting gives up after 15 seconds. BuildServices gives each broker test its own service
 * provider, separate from the app fixture.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorsaTia.Application.Workspaces.Events;
using NorsaTia.EventBus;
using NorsaTia.Events;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// A consumer of the program's own event, found by the program's assembly scan (AddEventConsumers).
/// </summary>
public class WorkspaceCreatedProbe : IEventConsumer<WorkspaceCreatedEvent>
{
    /// <summary>
    /// Keyed by event Id. Static so the test can read results from whatever consumer instance
    /// handles the event.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<WorkspaceCreatedEvent>> Received = new();

    /// <summary>
    /// RunContinuationsAsynchronously keeps the waiting test from resuming inline on the consumer's
    /// thread when TrySetResult runs. WaitAsync throws TimeoutException if nothing arrives within
    /// 15 seconds.
    /// </summary>
    public static Task<WorkspaceCreatedEvent> ReceivedAsync(string id) =>
        Received.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(TimeSpan.FromSeconds(15));

    public Task ConsumeAsync(WorkspaceCreatedEvent message, CancellationToken cancellationToken = default)
    {
        // TrySetResult ignores a later delivery with the same Id, so the first event received is
        // the one the test sees.
        Received.GetOrAdd(message.Id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(message);
        return Task.CompletedTask;
    }
}

/// <summary>
/// An event whose consumer always fails.
/// </summary>
public class FailingProbeEvent : IntegrationEvent
{
    public string Probe { get; set; } = string.Empty;
}

public class FailingProbeConsumer : IEventConsumer<FailingProbeEvent>
{
    /// <summary>
    /// Throws for every message, so the dispatcher's error path always runs. The Probe text goes
    /// into the exception message.
    /// </summary>
    public Task ConsumeAsync(FailingProbeEvent message, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("cannot consume " + message.Probe);
}

/// <summary>
/// Receives the error event the RabbitMQ dispatcher publishes when a consumer fails.
/// </summary>
public class ConsumeErrorProbe : IEventConsumer<EventConsumeErrorEvent>
{
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<EventConsumeErrorEvent>> Received = new();

    public static Task<EventConsumeErrorEvent> ReceivedAsync(string probe) =>
        Received.GetOrAdd(probe, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(TimeSpan.FromSeconds(15));

    public Task ConsumeAsync(EventConsumeErrorEvent message, CancellationToken cancellationToken = default)
    {
        // The failed event arrives as a JsonElement. Only objects carrying a Probe property are
        // matched, so error events of other consumers are skipped.
        if (message.Message is JsonElement { ValueKind: JsonValueKind.Object } failed && failed.TryGetProperty("Probe", out var probe))
        {
            // Keyed by the failing event's Probe, so a test finds its own error among others.
            Received.GetOrAdd(probe.GetString()!, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(message);
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// An event only the Redis test publishes, so its first publish is the one that subscribes; counts what arrives.
/// </summary>
public class RedisProbeEvent : IntegrationEvent
{
    public string Probe { get; set; } = string.Empty;
}

public class RedisProbeConsumer : IEventConsumer<RedisProbeEvent>
{
    /// <summary>
    /// Counts deliveries per Probe: AddOrUpdate starts a key at 1 and adds 1 for each later
    /// delivery, so a duplicate shows as 2.
    /// </summary>
    public static readonly ConcurrentDictionary<string, int> Received = new();

    public Task ConsumeAsync(RedisProbeEvent message, CancellationToken cancellationToken = default)
    {
        Received.AddOrUpdate(message.Probe, 1, (_, n) => n + 1);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A scoped dependency of a consumer; tells when its scope ends.
/// </summary>
public sealed class ScopedProbeDependency : IDisposable
{
    /// <summary>
    /// Completed when a dependency is disposed, keyed by the Probe the consumer wrote into it.
    /// </summary>
    public static readonly ConcurrentDictionary<string, TaskCompletionSource> Disposed = new();

    public string Probe { get; set; } = string.Empty;

    /// <summary>
    /// Reads Probe at dispose time, so the consumer has to set it before its scope ends.
    /// </summary>
    public void Dispose() => Disposed.GetOrAdd(Probe, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
}

public class ScopedProbeEvent : IntegrationEvent
{
    public string Probe { get; set; } = string.Empty;
}

// The dependency is optional: only the test that publishes this event registers it.
public class ScopedProbeConsumer(ScopedProbeDependency? dependency = null) : IEventConsumer<ScopedProbeEvent>
{
    public Task ConsumeAsync(ScopedProbeEvent message, CancellationToken cancellationToken = default)
    {
        // Writing the message's Probe into the scoped instance makes its later disposal signal
        // this test's key.
        dependency!.Probe = message.Probe;
        return Task.CompletedTask;
    }
}

[Collection(AppCollection.Name)]
public class EventBusTests(AppFixture app)
{
    /// <summary>
    /// The event bus as the program's own AddEventConsumers builds it for these settings.
    /// </summary>
    public static ServiceProvider BuildServices(Action<IServiceCollection, IConfiguration> register, params (string Key, string Value)[] settings)
    {
        // Only the given settings exist in this configuration, so the transport AddEventConsumers
        // picks follows from which connection strings are passed.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value)))
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(config);
        // register runs after logging and configuration are added, so it can read the same
        // configuration it is handed.
        register(services, config);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// RabbitMQ set (it wins over Redis), with its worker service started as the host starts it.
    /// </summary>
    private static async Task<ServiceProvider> StartRabbitAsync(Action<IServiceCollection>? register = null)
    {
        // The extra register runs after AddEventConsumers, so services such as
        // ScopedProbeDependency end up in the provider the consumers are resolved from.
        var services = BuildServices((s, c) => { s.AddEventConsumers(c); register?.Invoke(s); },
            ("ConnectionStrings:RabbitMQ", "host=127.0.0.1;username=guest;password=guest"),
            ("ConnectionStrings:Redis", "127.0.0.1:6379"));
        // A plain ServiceProvider starts no hosted services. Without this loop the RabbitMQ worker
        // would not run and delivery tests would time out.
        foreach (var worker in services.GetServices<IHostedService>())
        {
            await worker.StartAsync(CancellationToken.None);
        }

        return services;
    }

    [Fact]
    public async Task Creating_a_workspace_delivers_its_event_through_the_memory_bus()
    {
        // The workspace is created over HTTP, and its event reaches WorkspaceCreatedProbe through
        // the app's bus, keyed by the new workspace id.
        var client = await app.LoginAsync();
        var profile = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile");

        var response = await client.PostAsJsonAsync("/api/workspaces", new { name = "bus-" + Guid.NewGuid().ToString("N")[..8] });
        response.EnsureSuccessStatusCode();
        var workspaceId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        // The running app uses the in-memory bus, so this delivery stays inside the process.
        Assert.IsType<MemoryEventBus>(app.Services.GetRequiredService<IEventBus>());
        var received = await WorkspaceCreatedProbe.ReceivedAsync(workspaceId);
        // The event carries the id of the user who created the workspace, read from that user's
        // profile.
        Assert.Equal(profile.GetProperty("user_info").GetProperty("user_id").GetString(), received.UserId);
    }

    [Fact]
    public async Task An_event_published_on_redis_reaches_its_consumer()
    {
        // Only Redis is configured, so the bus is RedisEventBus. No hosted services are started
        // here, unlike the RabbitMQ tests.
        await using var services = BuildServices((s, c) => s.AddEventConsumers(c), ("ConnectionStrings:Redis", "127.0.0.1:6379"));

        await AssertDeliveredAsync<RedisEventBus>(services);
    }

    [Fact]
    public async Task The_first_events_published_together_on_redis_each_reach_the_consumer_once()
    {
        await using var services = BuildServices((s, c) => s.AddEventConsumers(c), ("ConnectionStrings:Redis", "127.0.0.1:6379"));
        var bus = services.GetRequiredService<IEventBus>();
        var probes = new[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };

        // Both publishes start at once and are the first of this event type, so they race on
        // subscribing; each must still arrive exactly once.
        await Task.WhenAll(probes.Select(p => bus.PublishAsync(new RedisProbeEvent { Probe = p })));
        // A fixed wait gives late or duplicate deliveries time to arrive before counting.
        await Task.Delay(1000);

        // GetValueOrDefault gives 0 for a lost event, and a count above 1 shows a duplicate.
        Assert.All(probes, p => Assert.Equal(1, RedisProbeConsumer.Received.GetValueOrDefault(p)));
    }

    [Fact]
    public async Task An_event_published_on_rabbitmq_reaches_its_consumer()
    {
        await using var services = await StartRabbitAsync();

        await AssertDeliveredAsync<RabbitMQEventBus>(services);
    }

    /// <summary>
    /// Publishes the program's WorkspaceCreatedEvent through the bus; the probe gets a copy that went over the wire.
    /// </summary>
    private static async Task AssertDeliveredAsync<TBus>(ServiceProvider services)
    {
        var bus = services.GetRequiredService<IEventBus>();
        Assert.IsType<TBus>(bus);

        // UserId carries the bus type's name, so the received copy shows which bus delivered it.
        var sent = new WorkspaceCreatedEvent { Id = Guid.NewGuid().ToString("N"), UserId = typeof(TBus).Name };
        await bus.PublishAsync(sent);

        var received = await WorkspaceCreatedProbe.ReceivedAsync(sent.Id);
        // NotSame shows the event was serialized and rebuilt, not handed over as the same object.
        Assert.NotSame(sent, received);
        Assert.Equal(typeof(TBus).Name, received.UserId);
    }

    [Fact]
    public async Task A_consumer_failing_on_rabbitmq_is_reported_as_an_error_event()
    {
        await using var services = await StartRabbitAsync();

        var probe = Guid.NewGuid().ToString("N");
        // FailingProbeConsumer throws, and the error event that follows is matched by
        // ConsumeErrorProbe through this probe value.
        await services.GetRequiredService<IEventBus>().PublishAsync(new FailingProbeEvent { Probe = probe });

        var error = await ConsumeErrorProbe.ReceivedAsync(probe);
        // The error names the failing consumer class and the transport type "rabbitmq".
        Assert.Equal((nameof(FailingProbeConsumer), "rabbitmq"), (error.Consumer, error.Type));
    }

    [Fact]
    public async Task A_rabbitmq_consumer_gets_a_scope_of_its_own_that_ends_with_the_message()
    {
        // ScopedProbeDependency is registered only here, so only in this test does the consumer
        // receive it.
        await using var services = await StartRabbitAsync(s => s.AddScoped<ScopedProbeDependency>());

        var probe = Guid.NewGuid().ToString("N");
        await services.GetRequiredService<IEventBus>().PublishAsync(new ScopedProbeEvent { Probe = probe });

        // Completes only when the per-message scope disposes the dependency. A shared scope, or
        // one never disposed, would make this wait time out.
        await ScopedProbeDependency.Disposed.GetOrAdd(probe, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
