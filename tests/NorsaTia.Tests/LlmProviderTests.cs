/*
 * Drives the admin and user APIs for LLM providers and models, and the prompt generation endpoints
 * that call the LLM at app.LlmEndpoint, whose answers start with "Echo: " and contain the prompt
 * sent. Unique adds a random suffix to names, so tests sharing one database find only their own
 * rows through Q filters. Create and delete endpoints return the id as plain text, which
 * ReadIdAsync reads. Tests that change the default provider or the default chat model set openai
 * or gpt-4o-mini back in finally blocks, since other tests rely on those defaults.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class LlmProviderTests(AppFixture app)
{
    /// <summary>
    /// Adds the first eight hex digits of a new GUID, e.g. ollama-1a2b3c4d.
    /// </summary>
    private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    private static async Task<string> ReadIdAsync(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(); // a plain-text id
    }

    private static async Task<JsonElement[]> ListAsync(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<JsonElement>(url)).EnumerateArray().ToArray();

    /// <summary>
    /// Q is a search, so the list can also hold models whose id contains this one. Single picks the
    /// exact model_id and throws if it is missing or repeated.
    /// </summary>
    private static async Task<string> ModelIdAsync(HttpClient client, string modelId) =>
        (await ListAsync(client, $"/api/admin/llm/models?Q={modelId}")).Single(m => m.GetProperty("model_id").GetString() == modelId)
        .GetProperty("id").GetString()!;

    /// <summary>
    /// model_name is set to the model id. provider may be a key such as openai or a provider id
    /// returned by the add call.
    /// </summary>
    private static Task<HttpResponseMessage> AddModelAsync(HttpClient client, string provider, string modelId, params string[] abilities) =>
        client.PostAsJsonAsync("/api/admin/llm/models",
            new { provider, model_id = modelId, model_name = modelId, description = "", abilities });

    [Fact]
    public async Task An_admin_adds_lists_updates_disables_enables_and_deletes_a_provider()
    {
        var client = await app.LoginAsync();
        var name = Unique("ollama");

        // An empty key is accepted for this type.
        var id = await ReadIdAsync(await client.PostAsJsonAsync("/api/admin/llm/providers",
            new { name, key = "", endpoint = app.LlmEndpoint, type = "ollama", description = "local models" }));

        // Filtering by type and the unique name leaves exactly one provider; Assert.Single fails
        // on zero or several.
        var listed = Assert.Single(await ListAsync(client, $"/api/admin/llm/providers?Type=ollama&Q={name}"));
        Assert.Equal(id, listed.GetProperty("id").GetString());
        Assert.Equal("local models", listed.GetProperty("description").GetString());
        Assert.Equal("ollama", listed.GetProperty("type_name").GetString());
        Assert.False(listed.GetProperty("is_default").GetBoolean());
        // providers-count applies the same Q filter and returns a bare integer.
        Assert.Equal(1, await client.GetFromJsonAsync<int>($"/api/admin/llm/providers-count?Q={name}"));

        (await client.PutAsJsonAsync($"/api/admin/llm/providers/{id}",
            new { name = name + "-renamed", key = "", endpoint = app.LlmEndpoint, type = "ollama" })).EnsureSuccessStatusCode();
        Assert.Equal(name + "-renamed", Assert.Single(await ListAsync(client, $"/api/admin/llm/providers?Q={name}")).GetProperty("name").GetString());

        (await client.PutAsync($"/api/admin/llm/providers/{id}/disable", null)).EnsureSuccessStatusCode();
        // IsDisabled filters on state, so the provider is listed under true after disable and
        // under false after enable.
        Assert.Single(await ListAsync(client, $"/api/admin/llm/providers?Q={name}&IsDisabled=true"));
        (await client.PutAsync($"/api/admin/llm/providers/{id}/enable", null)).EnsureSuccessStatusCode();
        Assert.Single(await ListAsync(client, $"/api/admin/llm/providers?Q={name}&IsDisabled=false"));

        // Delete returns the deleted id, and afterwards the count for the name is 0.
        Assert.Equal(id, await ReadIdAsync(await client.DeleteAsync($"/api/admin/llm/providers/{id}")));
        Assert.Equal(0, await client.GetFromJsonAsync<int>($"/api/admin/llm/providers-count?Q={name}"));
    }

    [Fact]
    public async Task The_default_provider_is_marked_and_can_be_neither_disabled_nor_deleted()
    {
        var client = await app.LoginAsync();
        var name = Unique("dathor");
        var id = await ReadIdAsync(await client.PostAsJsonAsync("/api/admin/llm/providers",
            new { name, key = "sk-local", endpoint = app.LlmEndpoint + "/v1", type = "dathor" }));
        try
        {
            (await client.PutAsync($"/api/admin/llm/providers/{id}/default", null)).EnsureSuccessStatusCode();
            // The finally block moves the default back to openai, so other tests find the default
            // they expect.
            Assert.True(Assert.Single(await ListAsync(client, $"/api/admin/llm/providers?Q={name}")).GetProperty("is_default").GetBoolean());

            // The default provider can be neither disabled nor deleted; both calls give 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync($"/api/admin/llm/providers/{id}/disable", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/admin/llm/providers/{id}")).StatusCode);
        }
        finally
        {
            (await client.PutAsync("/api/admin/llm/providers/openai/default", null)).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task A_provider_of_an_unknown_type_or_an_unknown_default_is_refused()
    {
        var client = await app.LoginAsync();

        var added = await client.PostAsJsonAsync("/api/admin/llm/providers",
            new { name = Unique("x"), key = "k", endpoint = app.LlmEndpoint, type = "not-a-provider" });
        Assert.Equal(HttpStatusCode.BadRequest, added.StatusCode);

        // A random GUID matches no provider, and the result is 400 with a message rather than 404.
        var unknown = await client.PutAsync($"/api/admin/llm/providers/{Guid.NewGuid()}/default", null);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("LLM provider not found", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Init_seeds_the_configured_provider_and_models_again_when_cleared()
    {
        var client = await app.LoginAsync();
        // a soft-deleted model stays in the table
        var modelId = Unique("gone");
        // Created and then deleted before init runs, so init with clear works on a table that
        // still holds a deleted row.
        var id = await ReadIdAsync(await AddModelAsync(client, "openai", modelId, "chat"));
        (await client.DeleteAsync($"/api/admin/llm/models/{id}")).EnsureSuccessStatusCode();

        // Init without clearing also reports success.
        var kept = await client.PostAsJsonAsync("/api/admin/llm/providers/init", new { clear = false });
        Assert.True((await kept.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        var init = await client.PostAsJsonAsync("/api/admin/llm/providers/init", new { clear = true });
        var result = await init.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("Llm provider settings initialized successfully", result.GetProperty("message").GetString());

        // After clearing, the only listed provider is the seeded openai, whose id is its key, and
        // it is the default.
        var provider = Assert.Single(await ListAsync(client, "/api/admin/llm/providers"));
        Assert.Equal("openai", provider.GetProperty("id").GetString());
        Assert.True(provider.GetProperty("is_default").GetBoolean());
        // The seeded models hold the chat, embedding and TTS defaults.
        var models = await ListAsync(client, "/api/admin/llm/models");
        Assert.True(models.Single(m => m.GetProperty("model_id").GetString() == "gpt-4o-mini").GetProperty("is_default_chat").GetBoolean());
        Assert.True(models.Single(m => m.GetProperty("model_id").GetString() == "text-embedding-3-small").GetProperty("is_default_embedding").GetBoolean());
        Assert.True(models.Single(m => m.GetProperty("model_id").GetString() == "tts-1").GetProperty("is_default_tts").GetBoolean());
    }

    [Fact]
    public async Task An_admin_adds_lists_updates_disables_enables_and_deletes_a_model()
    {
        var client = await app.LoginAsync();
        var modelId = Unique("model");

        var id = await ReadIdAsync(await AddModelAsync(client, "openai", modelId, "chat"));
        var listed = Assert.Single(await ListAsync(client, $"/api/admin/llm/models?Provider=openai&Q={modelId}"));
        Assert.Equal("openai", listed.GetProperty("provider_name").GetString());
        Assert.False(listed.GetProperty("is_default_chat").GetBoolean());
        Assert.Equal(1, await client.GetFromJsonAsync<int>($"/api/admin/llm/models-count?Q={modelId}"));

        (await client.PutAsJsonAsync($"/api/admin/llm/models/{id}", new
        {
            provider = "openai", model_name = "Renamed", description = "updated", abilities = new[] { "chat", "embedding" }, max_input_token = 4000
        })).EnsureSuccessStatusCode();
        // The Abilities=embedding filter finds the model only because the update added that
        // ability.
        var updated = Assert.Single(await ListAsync(client, $"/api/admin/llm/models?Q={modelId}&Abilities=embedding"));
        Assert.Equal("Renamed", updated.GetProperty("model_name").GetString());
        Assert.Equal(4000, updated.GetProperty("max_input_token").GetInt32());

        (await client.PutAsync($"/api/admin/llm/models/{id}/disable", null)).EnsureSuccessStatusCode();
        // /api/providers/llm is the users' list, which leaves out disabled models.
        Assert.Empty(await ListAsync(client, $"/api/providers/llm?Q={modelId}"));
        (await client.PutAsync($"/api/admin/llm/models/{id}/enable", null)).EnsureSuccessStatusCode();
        Assert.Single(await ListAsync(client, $"/api/providers/llm?Q={modelId}"));

        Assert.Equal(id, await ReadIdAsync(await client.DeleteAsync($"/api/admin/llm/models/{id}")));
        Assert.Equal(0, await client.GetFromJsonAsync<int>($"/api/admin/llm/models-count?Q={modelId}"));
    }

    [Fact]
    public async Task A_default_model_needs_the_ability_and_can_be_neither_disabled_nor_deleted()
    {
        var client = await app.LoginAsync();
        var modelId = Unique("stt");
        var id = await ReadIdAsync(await AddModelAsync(client, "openai", modelId, "stt"));

        // Each default kind needs the matching ability, and this model only has stt, so all three
        // are refused. The message writes TTS in capitals, unlike the route.
        foreach (var (kind, message) in new[] { ("chat", "chat"), ("embedding", "embedding"), ("tts", "TTS") })
        {
            var refused = await client.PutAsync($"/api/admin/llm/models/{id}/default-{kind}", null);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal($"LLM model does not support {message}",
                (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }

        (await client.PutAsync($"/api/admin/llm/models/{id}/default-stt", null)).EnsureSuccessStatusCode();
        Assert.True(Assert.Single(await ListAsync(client, $"/api/admin/llm/models?Q={modelId}")).GetProperty("is_default_stt").GetBoolean());
        // Like a default provider, a default model can be neither disabled nor deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync($"/api/admin/llm/models/{id}/disable", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/admin/llm/models/{id}")).StatusCode);
    }

    [Fact]
    public async Task Users_list_the_enabled_models_by_filter_and_the_provider_options()
    {
        var client = await app.LoginAsync();

        var embedding = await ListAsync(client, "/api/providers/llm?Abilities=embedding");
        Assert.Contains(embedding, m => m.GetProperty("model_id").GetString() == "text-embedding-3-small");
        // Every model the Abilities filter returns lists embedding among its abilities.
        Assert.All(embedding, m => Assert.Contains("embedding", m.GetProperty("abilities").EnumerateArray().Select(a => a.GetString())));
        var chat = Assert.Single(await ListAsync(client, "/api/providers/llm?Provider=openai&Q=gpt-4o-mini"));
        Assert.Equal("openai", chat.GetProperty("provider").GetString());

        var options = await client.GetFromJsonAsync<JsonElement>("/api/providers/options");
        // Provider option keys are compared in this exact order.
        Assert.Equal(["openai", "azure_openai", "dathor", "ollama"],
            options.GetProperty("providers").EnumerateArray().Select(p => p.GetProperty("key").GetString()));
        Assert.Contains("function-calling", options.GetProperty("abilities").EnumerateArray().Select(a => a.GetProperty("key").GetString()));
    }

    [Fact]
    public async Task A_quick_prompt_is_the_answer_of_one_llm_call()
    {
        var client = await app.LoginAsync();
        var name = Unique("Tea sommelier");

        // language = 1 yields English, as the check on "Generate the prompt in 'English'" shows.
        var response = await client.PostAsJsonAsync("/api/ai/generate-prompt", new { name, description = "Recommends teas", language = 1 });

        response.EnsureSuccessStatusCode();
        var prompt = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("prompt").GetString()!;
        Assert.StartsWith("Echo: ", prompt);
        // Splitting on "Echo:" gives one more piece than there are occurrences, so 1 means exactly
        // one LLM call.
        Assert.Equal(1, prompt.Split("Echo:").Length - 1);
        Assert.Contains($"<agent_name>{name}</agent_name>", prompt);
        Assert.Contains("Generate the prompt in 'English'", prompt);
    }

    [Fact]
    public async Task An_advanced_prompt_chains_analysis_core_prompt_and_beautifying()
    {
        var client = await app.LoginAsync();

        // No language is given here, and the answer's text then contains "in Chinese".
        var response = await client.PostAsJsonAsync("/api/ai/generate-prompt-advanced", new { description = "Plans mountain hikes" });

        response.EnsureSuccessStatusCode();
        var prompt = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("prompt").GetString()!;
        // the beautifier's answer holds the core prompt's answer (which holds the analysis) and the analysis again
        Assert.StartsWith("Echo: \nYou are an expert in agent prompt beautification", prompt);
        Assert.Contains("Core Prompt: Echo: \nYou are an expert in prompt engineering", prompt);
        Assert.Contains("Echo: \nYou are an expert in agent design", prompt);
        Assert.Contains("in Chinese", prompt);
        // Four Echo: markers, counted as pieces minus one, match the nesting described above.
        Assert.Equal(4, prompt.Split("Echo:").Length - 1);
    }

    [Fact]
    public async Task A_prompt_without_name_description_or_initial_prompt_is_refused()
    {
        var client = await app.LoginAsync();

        foreach (var route in new[] { "/api/ai/generate-prompt", "/api/ai/generate-prompt-advanced" })
        {
            // A description of only whitespace counts as missing, like an empty name. The error
            // body is plain text, not JSON.
            var response = await client.PostAsJsonAsync(route, new { name = "", description = " " });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("At least one of Name, Description, or InitialPrompt must be provided.", await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// openai and dathor take the endpoint with /v1 added; azure_openai and ollama take the bare
    /// endpoint.
    /// </summary>
    [Theory]
    [InlineData("openai", "/v1")]
    [InlineData("dathor", "/v1")]
    [InlineData("azure_openai", "")]
    [InlineData("ollama", "")]
    public async Task A_provider_of_each_type_builds_its_kernel_and_reaches_the_llm(string type, string path)
    {
        var client = await app.LoginAsync();
        var provider = await ReadIdAsync(await client.PostAsJsonAsync("/api/admin/llm/providers",
            new { name = Unique(type), key = "sk-local", endpoint = app.LlmEndpoint + path, type }));
        var modelId = Unique(type);
        // The model is attached to the new provider by its id, so the kernel is built for this
        // provider type.
        var model = await ReadIdAsync(await AddModelAsync(client, provider, modelId, "chat"));
        // Keeps gpt-4o-mini's row id so it can be made the default chat model again in finally.
        var defaultChat = await ModelIdAsync(client, "gpt-4o-mini");

        (await client.PutAsync($"/api/admin/llm/models/{model}/default-chat", null)).EnsureSuccessStatusCode();
        try
        {
            // generate-prompt uses the default chat model, which is now the new one.
            var response = await client.PostAsJsonAsync("/api/ai/generate-prompt", new { name = "Guide" });

            response.EnsureSuccessStatusCode();
            Assert.StartsWith("Echo: ", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("prompt").GetString());
            // the stand-in lists the models (Azure: deployments) it was asked for
            using var llm = new HttpClient();
            // The endpoint lists the model ids it was asked for. Finding this unique id shows the
            // request went through the new provider's kernel.
            var seen = await llm.GetFromJsonAsync<JsonElement>(app.LlmEndpoint + "/v1/models");
            Assert.Contains(seen.GetProperty("data").EnumerateArray(), m => m.GetProperty("id").GetString() == modelId);
        }
        finally
        {
            (await client.PutAsync($"/api/admin/llm/models/{defaultChat}/default-chat", null)).EnsureSuccessStatusCode();
        }
    }
}
