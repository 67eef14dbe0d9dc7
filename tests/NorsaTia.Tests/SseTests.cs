/*
 * Tests the server-sent event stream at /api/sse. SseClient opens the stream without buffering and
 * reads it one blank-line-terminated event at a time, and ReadUntilAsync keeps every event it read
 * so a test can check what came before its target. The tests send through ISSEService to a user, a
 * group and everyone and check that only matching events arrive. They also check that a request
 * without a token is refused, and that across two hosts sharing Redis an event sent on one reaches
 * a client of the other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorsaTia.Infrastructure;
using NorsaTia.ServerSentEvents;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// A client of GET /api/sse: reads the text/event-stream one event (block of lines up to a blank line) at a time.
/// </summary>
public sealed class SseClient : IAsyncDisposable
{
    private readonly HttpResponseMessage _response;
    private readonly StreamReader _reader;

    private SseClient(HttpResponseMessage response, StreamReader reader)
    {
        _response = response;
        _reader = reader;
    }

    public HttpResponseMessage Response => _response;

    public static async Task<SseClient> ConnectAsync(HttpClient client, string path)
    {
        // ResponseHeadersRead hands back the response once headers arrive, so the open-ended
        // stream can be read as it comes.
        var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, path), HttpCompletionOption.ResponseHeadersRead);
        return new SseClient(response, new StreamReader(await response.Content.ReadAsStreamAsync()));
    }

    /// <summary>The next event's lines, e.g. ["event: x", "data: y"].</summary>
    public async Task<List<string>> ReadAsync()
    {
        // Each event gets 15 seconds; a blank line ends it, so a blank line first would return an
        // empty list.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var lines = new List<string>();
        while (await _reader.ReadLineAsync(timeout.Token) is { } line)
        {
            if (line.Length == 0) return lines;
            lines.Add(line);
        }

        // Reaching the end of the stream means the server closed it, which ends the read with an
        // exception.
        throw new EndOfStreamException("The event stream ended.");
    }

    /// <summary>Reads events until one holds the line; returns every event read up to it.</summary>
    public async Task<List<List<string>>> ReadUntilAsync(string line)
    {
        var events = new List<List<string>>();
        // Reads at least one event; the last event returned is the one holding the line, and any
        // earlier ones are those passed on the way.
        do
        {
            events.Add(await ReadAsync());
        }
        while (!events[^1].Contains(line));

        return events;
    }

    public ValueTask DisposeAsync()
    {
        // The reader is disposed before the response it reads from.
        _reader.Dispose();
        _response.Dispose();
        return ValueTask.CompletedTask;
    }
}

[Collection(AppCollection.Name)]
public class SseTests(AppFixture app)
{
    /// <summary>
    /// The first event on each connection in these tests is only this retry line.
    /// </summary>
    private static readonly string[] RetryLine = ["retry: 5000"];

    [Fact]
    public async Task A_signed_in_client_receives_what_is_sent_to_its_user_its_group_and_everyone()
    {
        var client = await app.LoginAsync();
        var userId = (await client.GetFromJsonAsync<JsonElement>("/api/identity/profile")).GetProperty("user_info").GetProperty("user_id").GetString()!;
        var group = "group-" + Guid.NewGuid().ToString("N");
        var sse = app.Services.GetRequiredService<ISSEService>();
        // This host uses the in-process service, unlike the Redis test below.
        Assert.IsType<LocalSSEService>(sse);

        await using var stream = await SseClient.ConnectAsync(client, "/api/sse?group=" + group);
        Assert.Equal(HttpStatusCode.OK, stream.Response.StatusCode);
        Assert.Equal("text/event-stream", stream.Response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(RetryLine, await stream.ReadAsync());

        // The event for another user is sent first: since events arrive in order, a wrongly
        // delivered one would show up among the events read before the target.
        await sse.SendUserAsync("someone-else", "notice", "not for this client");
        await sse.SendUserAsync(userId, "notice", "for the user", "second line");
        var toUser = await stream.ReadUntilAsync("data: for the user");
        Assert.DoesNotContain(toUser, e => e.Contains("data: not for this client"));
        // Each extra data argument becomes its own data line; the event's first line is left out
        // of the comparison.
        Assert.Equal(["event: notice", "data: for the user", "data: second line"], toUser[^1].Skip(1));

        await sse.SendGroupAsync("group-of-others", "not for this group");
        await sse.SendGroupAsync(group, "for the group");
        var toGroup = await stream.ReadUntilAsync("data: for the group");
        Assert.DoesNotContain(toGroup, e => e.Contains("data: not for this group"));

        await sse.SendAsync("broadcast", "for everyone");
        Assert.Contains("event: broadcast", (await stream.ReadUntilAsync("data: for everyone"))[^1]);
    }

    [Fact]
    public async Task The_event_stream_refuses_a_client_without_a_token()
    {
        var response = await app.CreateClient().GetAsync("/api/sse");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Through_redis_a_client_of_one_node_receives_what_another_node_sends()
    {
        // Both hosts connect to a Redis server expected on the local default port.
        const string redis = "127.0.0.1:6379";
        var userId = Guid.NewGuid().ToString("N");
        var group = "group-" + Guid.NewGuid().ToString("N");

        // Node B: the program's AddSSE/UseSSE with Redis set, serving /api/sse to a signed-in user.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration["ConnectionStrings:Redis"] = redis;
        builder.Services.AddSSE(builder.Configuration);
        await using var node = builder.Build();
        // Sets the user built from userId on every request before the SSE middleware, so the
        // stream belongs to that user without a login.
        node.Use((context, next) =>
        {
            context.User = userId.CreatePrincipal(null);
            return next(context);
        });
        node.UseSSE(builder.Configuration);
        await node.StartAsync();

        // Node A: the program's AddSSE with Redis set; it has no client of its own.
        await using var services = EventBusTests.BuildServices((s, c) => s.AddSSE(c), ("ConnectionStrings:Redis", redis));
        var sse = services.GetRequiredService<ISSEService>();
        Assert.IsType<RedisSSEService>(sse);

        await using var stream = await SseClient.ConnectAsync(node.GetTestClient(), "/api/sse?group=" + group);
        Assert.Equal(RetryLine, await stream.ReadAsync());

        await sse.SendUserAsync("someone-else", "notice", "not for this client");
        await sse.SendUserAsync(userId, "notice", "for the user");
        var toUser = await stream.ReadUntilAsync("data: for the user");
        Assert.DoesNotContain(toUser, e => e.Contains("data: not for this client"));
        Assert.Contains("event: notice", toUser[^1]);

        await sse.SendGroupAsync(group, "for the group");
        await stream.ReadUntilAsync("data: for the group");

        await sse.SendAsync("broadcast", "for everyone");
        Assert.Contains("event: broadcast", (await stream.ReadUntilAsync("data: for everyone"))[^1]);
    }
}
