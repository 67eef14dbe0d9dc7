/*
 * Drives the chat routes under /v1/chat/{app}/conversations end to end. Each test creates an app
 * and a conversation, streams messages through messages-stream, and reads back what the program
 * stored. The stub LLM answers by echoing the last user message followed by the system prompt in
 * brackets, so the expected texts are built from what was sent. StreamAsync splits the server-sent
 * event lines into text pieces (type 0) and action strings (type 1). QueryAsync reads token usage
 * straight from the chat_messages table of the fixture's database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using HandlebarsDotNet;
using Npgsql;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class ChatTests(AppFixture app)
{
    [Fact]
    public async Task A_conversation_is_created_listed_read_renamed_and_deleted()
    {
        var client = await app.LoginToWorkspaceAsync();
        var chat = $"/v1/chat/{await CreateAppAsync(client)}/conversations";

        var created = await client.PostAsJsonAsync(chat, new { title = "First" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // The Location header of the 201 response is the new conversation's own path under the
        // chat route.
        Assert.Equal($"{chat}/{id}", created.Headers.Location!.AbsolutePath);
        Assert.Equal(id, Assert.Single((await client.GetFromJsonAsync<JsonElement>(chat)).EnumerateArray()).GetProperty("id").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"{chat}/{id}", new { title = "Renamed" })).StatusCode);
        Assert.Equal("Renamed", (await client.GetFromJsonAsync<JsonElement>($"{chat}/{id}")).GetProperty("title").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{chat}/no-such", new { title = "x" })).StatusCode);
        // A title of 51 characters is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(chat, new { title = new string('x', 51) })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{chat}/{id}")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>(chat)).EnumerateArray());
    }

    [Fact]
    public async Task A_streamed_answer_comes_from_the_prompt_history_and_message_and_is_saved_with_its_token_usage()
    {
        var client = await app.LoginToWorkspaceAsync();
        // The conversation's data fills the Handlebars placeholder in the app prompt. The system
        // prompt the stub echoes therefore ends with the name given here.
        var conversation = await CreateConversationAsync(client, await CreateAppAsync(client, prompt: "You guide {{name}}."), new { name = "Ann" });

        // One image URL is attached to the first message. It must come back on the stored user
        // message.
        var (first, lines) = await StreamAsync(client, conversation, "Where is Paris?", ["http://127.0.0.1/paris.png"]);
        Assert.Equal("Echo: Where is Paris? [system: You guide Ann.]", first.Text);
        // The stream ends with a DONE line after a text event with null content and finish_reason
        // stop.
        Assert.Equal("data: [DONE]", lines[^1]);
        Assert.Contains(lines, l => l.StartsWith("data: {\"type\":0,\"content\":null,\"finish_reason\":\"stop\"}"));
        await StreamAsync(client, conversation, "And Rome?");

        // Whitespace-only content fails validation. The stream route reports this as a data event
        // holding code, message and content fields, not as an HTTP error status.
        var blank = await (await client.PostAsJsonAsync($"{conversation}/messages-stream", new { content = "   " })).Content.ReadAsStringAsync();
        Assert.StartsWith("data: {\"code\":0,\"message\":500,\"content\":\"Validation failed: \\n -- Content:", blank);

        var list = await client.GetFromJsonAsync<JsonElement>($"{conversation}/messages");
        var messages = list.EnumerateArray().Select(m => (m.GetProperty("chat_role").GetString(), m.GetProperty("content").GetString())).ToArray();
        // Stored messages alternate user and assistant in the order they were created, and each
        // reply echoes its own message with the same system prompt.
        Assert.Equal([("user", "Where is Paris?"), ("assistant", first.Text), ("user", "And Rome?"), ("assistant", "Echo: And Rome? [system: You guide Ann.]")], messages);
        Assert.Equal("http://127.0.0.1/paris.png", list[0].GetProperty("image_urls")[0].GetString());

        var usage = await QueryAsync($"SELECT token_usage FROM chat_messages WHERE conversation_id = '{conversation.Split('/')[^1]}' ORDER BY created_on");
        // Parses one row's token_usage JSON and reads a count such as input or output.
        int Tokens(int i, string kind) => JsonDocument.Parse(usage[i]).RootElement.GetProperty(kind).GetInt32();
        Assert.True(Tokens(0, "output") > 0);
        // The later row's input count must exceed the earlier row's input plus output, because
        // earlier messages are sent again as history.
        Assert.True(Tokens(1, "input") > Tokens(0, "input") + Tokens(0, "output"), "the history counts in the second prompt");

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{conversation}/messages")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{conversation}/messages")).EnumerateArray());
    }

    [Fact]
    public async Task The_title_is_generated_from_the_first_message()
    {
        var client = await app.LoginToWorkspaceAsync();
        var conversation = await CreateConversationAsync(client, await CreateAppAsync(client));
        await StreamAsync(client, conversation, "Hello");

        var title = (await (await client.PostAsync($"{conversation}/get-title", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("title").GetString();
        // The stub echoes the title instruction the program sends, so the title starts with that
        // instruction. The next line shows the title is also saved on the conversation.
        Assert.StartsWith("Echo: Based on the above conversation, Generate a Short and Accurate Title", title);
        Assert.Equal(title, (await client.GetFromJsonAsync<JsonElement>(conversation)).GetProperty("title").GetString());
    }

    [Fact]
    public async Task Knowledge_found_is_put_in_the_prompt_and_logged_and_the_miss_action_runs_when_nothing_is_found()
    {
        var client = await app.LoginToWorkspaceAsync();
        var key = await MemoryTests.CreateCollectionAsync(client);
        await MemoryTests.ImportAsync(client, key, contentType: 0, "Pear trees bloom in April in the orchard.");
        // Setting the history pair count to 0 keeps earlier turns out of the prompt. The context
        // settings name the collection and a similarity of 0.5, and after_miss_reference 1 with a
        // fixed message makes a miss answer with that message.
        var appId = await CreateAppAsync(client, settings: new { history_message_pair_count = 0 },
            context: new { ids = new[] { key }, match_similarity = 0.5, after_miss_reference = 1, user_no_reference_message = "Nothing known." });
        var conversation = await CreateConversationAsync(client, appId);
        Handlebars.Configuration.NoEscape = false; // as in a process that has made no conversation yet

        // The ampersand would come back as an HTML entity if template escaping were on, so the raw
        // & in the echo shows escaping is off for this prompt.
        var (hit, _) = await StreamAsync(client, conversation, "Pear trees bloom in April & May?");
        Assert.Contains("[CONTEXT]\nPear trees bloom in April in the orchard.\n", hit.Text);
        Assert.EndsWith("++++\nPear trees bloom in April & May? [system: You are an AI assistant that helps people find information.]", hit.Text);
        Assert.Contains("找到 1 条引用", hit.Actions);

        var logs = await client.GetFromJsonAsync<JsonElement>($"{conversation}/message-action-logs");
        // A hit logs two actions in order, user_intention then kb_reference, and the second
        // carries the matched text.
        Assert.Equal(["user_intention", "kb_reference"], logs.EnumerateArray().Select(l => l.GetProperty("action").GetString()));
        Assert.Equal("Pear trees bloom in April in the orchard.", logs[1].GetProperty("data").GetProperty("references")[0].GetString());
        var messageId = logs[0].GetProperty("message_id").GetString();
        // Only the first exchange has happened so far, so that message's own logs must equal the
        // whole conversation's logs.
        var messageLogs = await (await client.PostAsync($"{conversation}/messages/{messageId}/message-action-logs", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(logs.ToString(), messageLogs.ToString());

        var (miss, _) = await StreamAsync(client, conversation, "Copper kettles whistle?");
        // Text unrelated to the imported knowledge finds nothing, so the fixed no-reference
        // message is the whole answer.
        Assert.Equal("Nothing known.", miss.Text);

        var other = await app.NewWorkspaceMemberAsync(client);
        // A second member of the same workspace gets null for the conversation and empty logs. The
        // following deletes are not checked for status; what matters is that the owner's data
        // survives them.
        Assert.Equal("null", await other.GetStringAsync(conversation));
        Assert.Empty((await other.GetFromJsonAsync<JsonElement>($"{conversation}/message-action-logs")).EnumerateArray());
        Assert.Empty((await (await other.PostAsync($"{conversation}/messages/{messageId}/message-action-logs", null)).Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
        await other.DeleteAsync($"{conversation}/messages");
        await other.DeleteAsync(conversation);
        // Both exchanges remain, four messages in all, and the conversation is still listed once
        // for the owner.
        Assert.Equal(4, (await client.GetFromJsonAsync<JsonElement>($"{conversation}/messages")).GetArrayLength());
        Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/v1/chat/{appId}/conversations")).EnumerateArray());
    }

    [Fact]
    public async Task A_plugin_function_the_model_calls_runs_and_its_result_goes_back()
    {
        var client = await app.LoginToWorkspaceAsync();
        var codeName = "p" + Guid.NewGuid().ToString("N")[..12];
        // The JSDoc comment describes the add function's parameters. The function reports an
        // action through ai.SendAction and adds env.offset, whose default of 0 comes from
        // env_ui_data, so a=2 and b=3 give 5.
        var plugin = await client.PostAsJsonAsync("/api/plugins", new
        {
            code_name = codeName, name = codeName, status = 1, type = 1, level = 1,
            env_ui_data = new { properties = new { offset = new { @default = 0 } } },
            body = "/**\n * Adds\n * @param {number} a first\n * @param {number} b second\n * @returns {number} sum\n */\nfunction add(a, b) { ai.SendAction('adding'); return a + b + env.offset; }"
        });
        // The plugin route returns the new id as a bare JSON string, not an object.
        var pluginId = await plugin.Content.ReadFromJsonAsync<string>();
        var appId = await CreateAppAsync(client, plugins: new { plugins = new[] { new { id = pluginId, is_enabled = true } } });
        var conversation = await CreateConversationAsync(client, appId);

        var (answer, _) = await StreamAsync(client, conversation, "Please add a=2 b=3");
        // The stub calls the tool named after the plugin code name and the function, then answers
        // with the tool's result.
        Assert.Equal($"Tool {codeName}-add returned: 5", answer.Text);
        Assert.Contains("adding", answer.Actions);
        // The call is logged once, as function_call, with its result stored as the string 5.
        var log = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{conversation}/message-action-logs")).EnumerateArray());
        Assert.Equal("function_call", log.GetProperty("action").GetString());
        Assert.Equal("5", log.GetProperty("data").GetProperty("function_result").GetString());
    }

    [Fact]
    public async Task A_message_is_spoken_by_the_default_speech_model()
    {
        var client = await app.LoginToWorkspaceAsync();
        var conversation = await CreateConversationAsync(client, await CreateAppAsync(client));
        await StreamAsync(client, conversation, "Say something");
        // Index 0 is the user message, the first one created, so the user's own text is what gets
        // spoken.
        var messageId = (await client.GetFromJsonAsync<JsonElement>($"{conversation}/messages"))[0].GetProperty("id").GetString();

        var audio = await client.GetAsync($"{conversation}/messages/{messageId}/synthesize");
        Assert.Equal("audio/aac", audio.Content.Headers.ContentType!.MediaType);
        Assert.Equal("RIFF", Encoding.ASCII.GetString((await audio.Content.ReadAsByteArrayAsync())[..4]));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{conversation}/messages/no-such/synthesize")).StatusCode);
    }

    private static async Task<string> CreateAppAsync(HttpClient client, string? prompt = null, object? settings = null, object? context = null, object? plugins = null)
    {
        // Serialises the optional settings to a JSON object so that the fixed model, provider and
        // prompt keys can be set on top of it. A null prompt is sent as null.
        var appSettings = JsonSerializer.SerializeToNode(settings ?? new { })!.AsObject();
        appSettings["model"] = "gpt-4o-mini";
        appSettings["provider"] = "openai";
        appSettings["prompt"] = prompt;
        var response = await client.PostAsJsonAsync("/api/apps", new
        {
            name = "Chat " + Guid.NewGuid(), description = "A chat app of the tests", template = "chat", status = 8,
            settings = appSettings, context_settings = context ?? new { }, plugin_settings = plugins
        });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    private static async Task<string> CreateConversationAsync(HttpClient client, string appId, object? data = null)
    {
        // Data is sent even when null. When given, it supplies the values for the prompt's
        // placeholders.
        var response = await client.PostAsJsonAsync($"/v1/chat/{appId}/conversations", new { data });
        response.EnsureSuccessStatusCode();
        return $"/v1/chat/{appId}/conversations/" + (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
    }

    /// <summary>
    /// Sends a message to the stream route; gives the answer's text, its actions and the lines of the stream.
    /// </summary>
    private static async Task<((string Text, List<string> Actions) Answer, string[] Lines)> StreamAsync(HttpClient client, string conversation, string content, string[]? imageUrls = null)
    {
        var response = await client.PostAsJsonAsync($"{conversation}/messages-stream", new { content, image_urls = imageUrls });
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        // Dropping empty entries removes the blank lines that separate events, leaving one data
        // line per event.
        var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Every line except the DONE marker is JSON after the six-character data: prefix.
        var events = lines.Where(l => l != "data: [DONE]").Select(l => JsonDocument.Parse(l["data: ".Length..]).RootElement).ToArray();
        // Type 0 pieces are joined in stream order. The finishing event's null content adds
        // nothing, because Concat treats null as empty.
        var text = string.Concat(events.Where(e => e.GetProperty("type").GetInt32() == 0).Select(e => e.GetProperty("content").GetString()));
        var actions = events.Where(e => e.GetProperty("type").GetInt32() == 1).Select(e => e.GetProperty("content").GetString()!).ToList();
        return ((text, actions), lines);
    }

    /// <summary>
    /// Runs raw SQL on the fixture's database and returns the first column of each row as a string.
    /// </summary>
    private async Task<List<string>> QueryAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(app.ConnectionString);
        await conn.OpenAsync();
        await using var reader = await new NpgsqlCommand(sql, conn).ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
        return rows;
    }
}
