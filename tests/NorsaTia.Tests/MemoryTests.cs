/*
 * Exercises memory collections end to end over HTTP: it creates keyed collections, uploads files,
 * imports text, documents and web pages, and queries the results through the measure and ask
 * endpoints. Each test first gets a client that carries a workspace token, because collections
 * belong to that token's workspace. ImportAsync posts content and then polls its status until
 * processing finishes, so later searches see the imported partitions. Some checks go around the
 * API: IndexExistsAsync looks in Postgres for the collection's index table, and one test reads the
 * server-sent event stream.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Npgsql;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class MemoryTests(AppFixture app)
{
    /// <summary>
    /// These integer codes are sent as content_type and read back from a content's status.
    /// ImportAsync stops polling at either Completed or Error.
    /// </summary>
    private const int TextContent = 0, DocumentContent = 1, WebPageContent = 2;
    private const int Completed = 2, Error = -1;

    [Fact]
    public async Task A_collection_is_created_listed_read_updated_and_deleted_with_its_index()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);

        // The "other" key matches no collection, so the list holds only the new one.
        var listed = await client.GetFromJsonAsync<JsonElement>($"/api/memories?keys={key},other");
        Assert.Equal("Garden notes", Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString());

        var updated = await client.PutAsJsonAsync($"/api/memories/{key}",
            new { name = "Orchard notes", description = "trees" });
        updated.EnsureSuccessStatusCode();
        var read = await client.GetFromJsonAsync<JsonElement>($"/api/memories/{key}");
        Assert.Equal("Orchard notes", read.GetProperty("name").GetString());
        Assert.Equal("trees", read.GetProperty("description").GetString());

        await ImportAsync(client, key, TextContent, "Pear trees bloom in April.");
        // The index table is checked after an import, and the same check after deletion expects it
        // gone.
        Assert.True(await IndexExistsAsync(key));

        (await client.DeleteAsync($"/api/memories/{key}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/memories/{key}")).StatusCode);
        Assert.False(await IndexExistsAsync(key));
    }

    [Fact]
    public async Task A_text_content_is_imported_listed_and_its_updates_reach_the_sse_channel()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        // The 90-second token bounds both the stream request and every line read, so a missing
        // event fails the test instead of hanging it.
        using var sse = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        // ResponseHeadersRead makes the call return once headers arrive, before the endless stream
        // ends. The subscription opens before the import so that the event cannot be missed.
        using var events = await client.GetAsync("/api/sse", HttpCompletionOption.ResponseHeadersRead, sse.Token);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync(sse.Token));

        var id = await ImportAsync(client, key, TextContent, "Copper kettles whistle loudly.", "kettles");

        var seen = new List<string>();
        // Only "event: " and "data: " lines are kept, until the data line with the content id
        // appears. If the stream ends first, line is null and the test fails.
        while (!seen.Contains("data: " + id))
        {
            var line = await reader.ReadLineAsync(sse.Token);
            if (line!.StartsWith("event: ") || line.StartsWith("data: ")) seen.Add(line);
        }

        // The line just before the id's data line must name the event type.
        Assert.Equal("event: memory-content-updated", seen[seen.IndexOf("data: " + id) - 1]);
        var contents = await client.GetFromJsonAsync<JsonElement>($"/api/memories/{key}/contents");
        var content = Assert.Single(contents.GetProperty("data_set").EnumerateArray());
        Assert.Equal(id, content.GetProperty("id").GetString());
        Assert.Equal("kettles", content.GetProperty("metadata").GetProperty("title").GetString());
        Assert.Equal(1, contents.GetProperty("total_count").GetInt32());
    }

    [Fact]
    public async Task An_uploaded_file_is_imported()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        var url = await UploadAsync(client, "harbour.md", Encoding.UTF8.GetBytes("# Harbour\n\nBlue tugboats sleep at the pier.\n"));

        var id = await ImportAsync(client, key, DocumentContent, url);

        // Partitions come back ranked, so [0] is the best match. The Markdown heading and
        // paragraph end up joined by a single newline, without the blank line.
        var top = (await MeasureAsync(client, key, "blue tugboats pier"))[0];
        Assert.Equal("# Harbour\nBlue tugboats sleep at the pier.", top.GetProperty("text").GetString());
        // "__document_id" is an array whose first entry is the content id that ImportAsync
        // returned.
        Assert.Equal(id, top.GetProperty("tags").GetProperty("__document_id")[0].GetString());
    }

    [Fact]
    public async Task Uploaded_pdf_and_word_files_are_read()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        // One A4 page with a line of Helvetica text placed near the top.
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(PageSize.A4).AddText("Granite owls hoot at dawn", 12, new PdfPoint(40, 700),
            pdf.AddStandard14Font(Standard14Font.Helvetica));
        using var docx = new MemoryStream();
        // Disposing the document writes the package into the stream, so docx.ToArray below only
        // runs after the using block ends.
        using (var word = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new Document(
                new Body(new Paragraph(new Run(new Text("Velvet moths dance near lanterns")))));
        }

        await ImportAsync(client, key, DocumentContent, await UploadAsync(client, "owls.pdf", pdf.Build()));
        await ImportAsync(client, key, DocumentContent, await UploadAsync(client, "moths.docx", docx.ToArray()));

        Assert.Equal("Granite owls hoot at dawn", (await MeasureAsync(client, key, "granite owls"))[0].GetProperty("text").GetString());
        Assert.Equal("Velvet moths dance near lanterns", (await MeasureAsync(client, key, "velvet moths"))[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task A_web_page_served_on_the_loopback_is_imported_without_its_markup_and_scripts()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        var port = FreePort();
        using var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{port}/");
        site.Start();
        // Serves exactly one request and then closes. The task is awaited after the import, so a
        // failure while serving also fails the test.
        var serving = Task.Run(async () =>
        {
            var ctx = await site.GetContextAsync();
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // The expected text has no script contents, the &amp; entity decoded, and the h1 and p
            // joined by a newline.
            var page = "<html><head><script>var hidden = 'tracking code';</script></head><body>" +
                       "<h1>Moon garden</h1><p>Silverleaf ferns glow &amp; hum at night.</p></body></html>";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(page));
            ctx.Response.Close();
        });

        await ImportAsync(client, key, WebPageContent, $"http://127.0.0.1:{port}/garden.html");
        await serving;

        var text = (await MeasureAsync(client, key, "silverleaf ferns"))[0].GetProperty("text").GetString();
        Assert.Equal("Moon garden\nSilverleaf ferns glow & hum at night.", text);
    }

    [Fact]
    public async Task Search_ranks_the_partitions_that_share_the_query_words_first()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        await ImportAsync(client, key, TextContent, "Quiet foxes cross frozen rivers.");
        await ImportAsync(client, key, TextContent, "Red apples ripen in autumn orchards.");
        await ImportAsync(client, key, TextContent, "Frozen rivers crack in spring.");

        var ranked = await MeasureAsync(client, key, "frozen rivers foxes");

        // The first text shares all three query words and the second shares two. The third shares
        // none but is still returned, last.
        Assert.Equal(["Quiet foxes cross frozen rivers.", "Frozen rivers crack in spring.", "Red apples ripen in autumn orchards."],
            ranked.Select(p => p.GetProperty("text").GetString()));
        Assert.True(ranked[0].GetProperty("relevance").GetSingle() > ranked[1].GetProperty("relevance").GetSingle());
        Assert.True(ranked[1].GetProperty("relevance").GetSingle() > ranked[2].GetProperty("relevance").GetSingle());
    }

    [Fact]
    public async Task Ask_answers_from_that_content_through_the_llm_or_gives_no_result()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        // There are two conflicting facts, and the question is asked about the first content's id,
        // so the answer must cite purple and never green.
        var id = await ImportAsync(client, key, TextContent, "Zorblax fruit color is purple.");
        await ImportAsync(client, key, TextContent, "Zorblax fruit color is green.");

        var answer = await AskAsync(client, key, id, "Zorblax fruit color?");
        Assert.False(answer.GetProperty("no_result").GetBoolean());
        var text = answer.GetProperty("answer").GetString()!;
        // The asserted text shows that the reply carries back the prompt: a Facts block with file
        // and relevance, the matching fact, then the question.
        Assert.StartsWith("Echo: Facts:\n==== [File:content.md;Relevance:", text);
        Assert.Contains("Zorblax fruit color is purple.", text);
        Assert.DoesNotContain("green", text);
        Assert.Contains("Question: Zorblax fruit color?", text);

        // A question that matches nothing gives no_result with a fixed reason instead of an
        // answer.
        var none = await AskAsync(client, key, id, "Where do penguins nest?");
        Assert.True(none.GetProperty("no_result").GetBoolean());
        Assert.Equal("No relevant memories available", none.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Ask_answers_through_a_default_chat_model_of_an_ollama_provider()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        var id = await ImportAsync(client, key, TextContent, "Zorblax fruit color is purple.");
        // The raw response bodies are used directly as the provider and model identifiers in the
        // next requests.
        var provider = await (await client.PostAsJsonAsync("/api/admin/llm/providers",
            new { name = "local-" + key, key = "", endpoint = app.LlmEndpoint, type = "ollama" })).Content.ReadAsStringAsync();
        var model = await (await client.PostAsJsonAsync("/api/admin/llm/models",
            new { provider, model_id = "llama-" + key, model_name = "Llama", description = "", abilities = new[] { "chat" } })).Content.ReadAsStringAsync();
        // The current gpt-4o-mini default is looked up first, so the finally block can restore it
        // and other tests still find it as the default chat model.
        var defaultModel = (await client.GetFromJsonAsync<JsonElement>("/api/admin/llm/models?Q=gpt-4o-mini")).EnumerateArray()
            .Single(m => m.GetProperty("model_id").GetString() == "gpt-4o-mini").GetProperty("id").GetString();
        (await client.PutAsync($"/api/admin/llm/models/{model}/default-chat", null)).EnsureSuccessStatusCode();
        try
        {
            Assert.Contains("Zorblax fruit color is purple.", (await AskAsync(client, key, id, "Zorblax fruit color?")).GetProperty("answer").GetString());
        }
        finally
        {
            (await client.PutAsync($"/api/admin/llm/models/{defaultModel}/default-chat", null)).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task Updating_a_content_replaces_its_partitions_and_deleting_it_removes_it_from_search()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        var id = await ImportAsync(client, key, TextContent, "Amber lanterns float downstream.");
        // Posting with an existing id updates that content instead of creating a new one, and the
        // same id comes back.
        var updated = await client.PostAsJsonAsync($"/api/memories/{key}/contents",
            new { id, content = "Jade kites circle the hill.", content_type = TextContent, title = "kites" });
        Assert.Equal(id, (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString());
        // the actor takes its messages in order: once this one is imported, so is the update
        var other = await ImportAsync(client, key, TextContent, "Paper boats drift downstream.");

        // Only the replacement text and the other content remain; the old lanterns partition is
        // gone even though the query names it.
        var texts = (await MeasureAsync(client, key, "amber lanterns jade kites")).Select(p => p.GetProperty("text").GetString()).ToList();
        Assert.Equal(["Jade kites circle the hill.", "Paper boats drift downstream."], texts);

        (await client.DeleteAsync($"/api/memories/{key}/contents/{id}")).EnsureSuccessStatusCode();
        var left = await MeasureAsync(client, key, "jade kites");
        // After the delete, the single remaining partition belongs to the other content.
        Assert.Equal(other, Assert.Single(left).GetProperty("tags").GetProperty("__document_id")[0].GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/memories/{key}/contents/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_file_of_a_type_without_a_text_extractor_ends_in_error()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);
        // A few bytes stored under a .png name, for which no text can be extracted.
        var url = await UploadAsync(client, "pixels.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

        await ImportAsync(client, key, DocumentContent, url, expectedStatus: Error);
        // A storage URL with a random id that was never uploaded also ends in Error.
        await ImportAsync(client, key, DocumentContent, "/api/storage/files/" + Guid.NewGuid().ToString("N"), expectedStatus: Error);

        // Neither failed import left any partitions to search.
        Assert.Empty(await MeasureAsync(client, key, "pixels"));
    }

    [Fact]
    public async Task Requests_that_break_the_collection_rules_are_refused()
    {
        var client = await WorkspaceClientAsync();
        var key = await CreateCollectionAsync(client);

        var duplicate = await client.PostAsJsonAsync("/api/memories", new { key, name = "Again" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Equal("Key already exists", (await duplicate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        // A key with capitals, spaces and punctuation is refused. Only the status code is checked.
        var badKey = await client.PostAsJsonAsync("/api/memories", new { key = "Not A Key!", name = "Bad" });
        Assert.Equal(HttpStatusCode.BadRequest, badKey.StatusCode);

        // Adding content to a collection that does not exist is a 400 with a message, not a 404.
        var noCollection = await client.PostAsJsonAsync("/api/memories/no_such_kb/contents",
            new { content = "Lost words.", content_type = TextContent, title = "lost" });
        Assert.Equal(HttpStatusCode.BadRequest, noCollection.StatusCode);
        Assert.Equal("The memory not exists", (await noCollection.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    /// <summary>
    /// The admin, signed in to the first workspace: memories belong to the token's workspace.
    /// </summary>
    private async Task<HttpClient> WorkspaceClientAsync()
    {
        var client = await app.LoginAsync();
        var workspaces = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile/workspaces");
        // The first listed workspace is used. The token fetched for it replaces the client's
        // authorization header.
        var workspaceId = workspaces[0].GetProperty("id").GetString();
        var token = await client.GetFromJsonAsync<JsonElement>($"/api/tokens/workspaces/{workspaceId}");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("token").GetString());
        return client;
    }

    internal static async Task<string> CreateCollectionAsync(HttpClient client)
    {
        // "kb_" plus 12 hex characters gives a unique lower-case key. The name "Garden notes" is
        // what the first test expects to list.
        var key = "kb_" + Guid.NewGuid().ToString("N")[..12];
        (await client.PostAsJsonAsync("/api/memories", new { key, name = "Garden notes" })).EnsureSuccessStatusCode();
        return key;
    }

    private static async Task<string> UploadAsync(HttpClient client, string fileName, byte[] bytes)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        // Every upload is labelled octet-stream, whatever its file extension.
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", fileName);
        form.Add(new StringContent("5"), "biz"); // FileStorageBizType.KbDocument
        var response = await client.PostAsync("/api/storage/upload", form);
        response.EnsureSuccessStatusCode();
        // The returned url becomes the content of a DocumentContent import.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString()!;
    }

    /// <summary>
    /// Posts the content and waits until the actor has processed it.
    /// </summary>
    internal static async Task<string> ImportAsync(HttpClient client, string key, int contentType, string content,
        string title = "note", int expectedStatus = Completed)
    {
        var posted = await client.PostAsJsonAsync($"/api/memories/{key}/contents",
            new { content, content_type = contentType, title });
        posted.EnsureSuccessStatusCode();
        var contentId = (await posted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        // The loop polls up to 600 times at 100 ms, so about 60 seconds plus request time pass
        // before the TimeoutException.
        for (var i = 0; i < 600; i++)
        {
            var status = (await client.GetFromJsonAsync<JsonElement>($"/api/memories/{key}/contents/{contentId}"))
                .GetProperty("status").GetInt32();
            if (status is Completed or Error)
            {
                // The status must be terminal and must also match what the caller expects, so an
                // unexpected Error fails here.
                Assert.Equal(expectedStatus, status);
                return contentId;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"The content {contentId} was not processed");
    }

    /// <summary>
    /// The query is escaped because it contains spaces.
    /// </summary>
    private static async Task<JsonElement[]> MeasureAsync(HttpClient client, string key, string q) =>
        (await client.GetFromJsonAsync<JsonElement>($"/api/memories/{key}/measure?q={Uri.EscapeDataString(q)}"))
        .EnumerateArray().ToArray();

    private static async Task<JsonElement> AskAsync(HttpClient client, string key, string id, string question)
    {
        var response = await client.PostAsJsonAsync($"/api/memories/{key}/contents/{id}/ask", new { question });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<bool> IndexExistsAsync(string key)
    {
        await using var conn = new NpgsqlConnection(app.ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT EXISTS(SELECT * FROM pg_tables WHERE tablename LIKE @name)", conn);
        // In LIKE, "%" matches any run of characters, and the "_" in the key matches any single
        // character.
        cmd.Parameters.AddWithValue("name", "km-%-" + key);
        return (bool)(await cmd.ExecuteScalarAsync())!;
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port. Stopping the listener releases
        // that port for the HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
