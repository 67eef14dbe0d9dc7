/*
 * Exercises the app and favourite-app routes over HTTP against the shared fixture, logging into
 * the admin's first workspace through the WorkspaceLogin extensions. All tests share one database,
 * so names and labels carry fresh GUIDs and a search only matches rows the test made itself.
 * NewApp builds the request body as a dictionary so a test can add or replace keys, such as
 * alias_id or settings, before sending. WorkspaceLogin also creates a second user who joins the
 * admin's workspace; the deletion test uses that user to check who may remove an app.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class AppsTests(AppFixture app)
{
    [Fact]
    public async Task An_app_is_created_read_and_updated()
    {
        var client = await app.LoginToWorkspaceAsync();

        // The label x is sent both as the app's label and, through NewApp, as ui_data.icon, which
        // is checked just below.
        var created = await client.PostAsJsonAsync("/api/apps", NewApp("Reader " + Guid.NewGuid(), labels: ["x"]));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        var info = await client.GetFromJsonAsync<JsonElement>($"/api/apps/{id}");
        Assert.StartsWith("Reader ", info.GetProperty("name").GetString());
        Assert.Equal("x", info.GetProperty("ui_data").GetProperty("icon").GetString());
        var details = await client.GetFromJsonAsync<JsonElement>($"/api/apps/{id}/details");
        // The details route returns the settings and context settings that were sent, such as
        // match_limit 3 from NewApp.
        Assert.Equal("openai", details.GetProperty("settings").GetProperty("provider").GetString());
        Assert.Equal(3, details.GetProperty("context_settings").GetProperty("match_limit").GetInt32());

        var update = NewApp("Renamed", status: 0, labels: ["y"]);
        // Replaces NewApp's settings object to add a temperature, so the update can be seen to
        // persist a field the create did not carry.
        update["settings"] = new { model = "gpt-4o-mini", provider = "openai", temperature = 0.5 };
        var updated = await client.PutAsJsonAsync($"/api/apps/{id}", update);
        updated.EnsureSuccessStatusCode();

        details = await client.GetFromJsonAsync<JsonElement>($"/api/apps/{id}/details");
        Assert.Equal("Renamed", details.GetProperty("name").GetString());
        Assert.Equal(0, details.GetProperty("status").GetInt32());
        Assert.Equal("y", details.GetProperty("labels")[0].GetString());
        // With precision 3, both values are rounded to three decimals before comparing, which
        // tolerates small floating-point drift in storage.
        Assert.Equal(0.5, details.GetProperty("settings").GetProperty("temperature").GetDouble(), 3);
        // An unknown id gives 404 on both read and update, not an empty body or a silent no-op.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/apps/no-such-app")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/apps/no-such-app", update)).StatusCode);
    }

    [Fact]
    public async Task The_app_list_filters_by_name_status_template_and_labels_and_pages()
    {
        var client = await app.LoginToWorkspaceAsync();
        var name = "Lister " + Guid.NewGuid();
        var label = Guid.NewGuid().ToString("N");
        // Creates four apps that share one name and one label: statuses 8, 8, 0, 8 and templates
        // chat, chat, chat, mcp-server. The totals below follow from this set: status=8 matches 3,
        // template=chat matches 3.
        foreach (var (status, template) in new[] { (8, "chat"), (8, "chat"), (0, "chat"), (8, "mcp-server") })
            (await client.PostAsJsonAsync("/api/apps", NewApp(name, status, template, [label]))).EnsureSuccessStatusCode();

        // Returns the parsed body, whose total counts every match while items holds only the
        // requested page.
        async Task<JsonElement> List(string query) =>
            await client.GetFromJsonAsync<JsonElement>("/api/apps?" + query);

        Assert.Equal(4, (await List($"q={name}")).GetProperty("total").GetInt64());
        Assert.Equal(3, (await List($"q={name}&status=8")).GetProperty("total").GetInt64());
        // Repeated status parameters are combined, so statuses 8 and 0 together cover all four
        // apps.
        Assert.Equal(4, (await List($"q={name}&status=8&status=0")).GetProperty("total").GetInt64());
        Assert.Equal(3, (await List($"q={name}&template=chat")).GetProperty("total").GetInt64());
        // The label filter alone finds all four, because the label is unique to this test.
        Assert.Equal(4, (await List($"labels={label}")).GetProperty("total").GetInt64());
        // A label no app carries gives zero even though the name matches, so the filters must all
        // hold at once.
        Assert.Equal(0, (await List($"q={name}&labels=other-{label}")).GetProperty("total").GetInt64());

        // Page 2 with limit 3 over 4 matches holds the single leftover item while total still
        // reports 4, which also shows that pages are numbered from 1.
        var page = await List($"q={name}&page=2&limit=3");
        Assert.Equal(4, page.GetProperty("total").GetInt64());
        Assert.Single(page.GetProperty("items").EnumerateArray());
        Assert.Equal(3, (await List($"q={name}&page=1&limit=3")).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task An_app_is_removed_by_its_creator_or_a_workspace_admin_and_no_one_else()
    {
        var admin = await app.LoginToWorkspaceAsync();
        var member = await app.NewWorkspaceMemberAsync(admin);

        var adminApp = await CreateAsync(admin, "Admin's " + Guid.NewGuid());
        var memberApp = await CreateAsync(member, "Member's " + Guid.NewGuid());
        var memberOtherApp = await CreateAsync(member, "Member's other " + Guid.NewGuid());

        // The member neither created adminApp nor is a workspace admin, so the delete is refused
        // with 403, not 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await member.DeleteAsync($"/api/apps/{adminApp}")).StatusCode);
        // The admin may remove an app the member created.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/apps/{memberApp}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await member.DeleteAsync($"/api/apps/{memberOtherApp}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/apps/no-such-app")).StatusCode);

        // The search Member's matches both of the member's app names. The next checks show that
        // removed apps drop out of the list, while the refused delete left adminApp readable.
        var listed = (await admin.GetFromJsonAsync<JsonElement>("/api/apps?q=Member's")).GetProperty("items")
            .EnumerateArray().Select(a => a.GetProperty("id").GetString()).ToList();
        Assert.DoesNotContain(memberApp, listed);
        Assert.DoesNotContain(memberOtherApp, listed);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/apps/{adminApp}")).StatusCode);
    }

    [Fact]
    public async Task Creating_an_app_is_refused_without_a_name_or_with_an_alias_in_use()
    {
        var client = await app.LoginToWorkspaceAsync();
        var alias = Guid.NewGuid().ToString("N");

        // An empty name fails validation. The error sits under errors with the key Name,
        // capitalised unlike the request field.
        var nameless = await client.PostAsJsonAsync("/api/apps", NewApp(""));
        Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);
        Assert.True((await nameless.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errors").TryGetProperty("Name", out _));

        var first = NewApp("Aliased");
        first["alias_id"] = alias;
        (await client.PostAsJsonAsync("/api/apps", first)).EnsureSuccessStatusCode();
        // Posting the same body again reuses the alias. The refusal carries a message field, not
        // an errors object.
        var second = await client.PostAsJsonAsync("/api/apps", first);
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        Assert.Equal("AliasId already exists.", (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Favourite_apps_are_added_pinned_first_unpinned_and_removed()
    {
        var client = await app.LoginToWorkspaceAsync();
        var first = await CreateAsync(client, "Fav one " + Guid.NewGuid());
        var second = await CreateAsync(client, "Fav two " + Guid.NewGuid());
        // Status 0 is the draft case. The next assertions show it is favourited without error yet
        // never listed among favourites.
        var draft = await CreateAsync(client, "Fav draft " + Guid.NewGuid(), status: 0);
        foreach (var id in new[] { first, second, draft })
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/favorite/apps", new { app_id = id })).StatusCode);

        // Keeps only this test's three apps, because the admin's favourites also hold apps
        // favourited by other tests.
        async Task<List<(string? Id, bool Pinned)>> Favourites() =>
            (await client.GetFromJsonAsync<JsonElement>("/api/favorite/apps")).EnumerateArray()
            .Select(f => (f.GetProperty("id").GetString(), f.GetProperty("is_pined").GetBoolean()))
            .Where(f => f.Item1 == first || f.Item1 == second || f.Item1 == draft).ToList();

        // Unpinned favourites come newest first, so second precedes first, and the status-0 draft
        // is absent.
        Assert.Equal([(second, false), (first, false)], await Favourites());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync($"/api/favorite/apps/{first}/pin", null)).StatusCode);
        // A pinned favourite moves ahead of unpinned ones whatever its age.
        Assert.Equal([(first, true), (second, false)], await Favourites());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/favorite/apps/{first}/pin")).StatusCode);
        // Unpinning restores the newest-first order.
        Assert.Equal([(second, false), (first, false)], await Favourites());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/favorite/apps/{second}")).StatusCode);
        Assert.Equal([(first, false)], await Favourites());
    }

    /// <summary>
    /// Creates an app from NewApp's defaults and returns its id. It fails the test through
    /// EnsureSuccessStatusCode if creation is refused.
    /// </summary>
    private static async Task<string> CreateAsync(HttpClient client, string name, int status = 8)
    {
        var response = await client.PostAsJsonAsync("/api/apps", NewApp(name, status));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Labels are sent as null unless given. The model and provider settings are fixed because the
    /// details and chat tests read them back.
    /// </summary>
    private static Dictionary<string, object?> NewApp(string name, int status = 8, string template = "chat", string[]? labels = null) => new()
    {
        ["name"] = name,
        ["description"] = "An app of the tests",
        ["template"] = template,
        ["status"] = status,
        ["settings"] = new { model = "gpt-4o-mini", provider = "openai" },
        ["context_settings"] = new { match_limit = 3 },
        ["ui_data"] = new { icon = "x" },
        ["labels"] = labels
    };
}

public static class WorkspaceLogin
{
    /// <summary>
    /// Logs in and switches to the user's first workspace, whose id the token then carries.
    /// </summary>
    public static async Task<HttpClient> LoginToWorkspaceAsync(this AppFixture app,
        string account = AppFixture.AdminAccount, string password = AppFixture.AdminPassword)
    {
        // Starts from the plain login token and then swaps it for a workspace token on the same
        // client.
        var client = await app.LoginAsync(account, password);
        var workspaces = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile/workspaces");
        // The first workspace in the profile list is used, so the admin and any member made by
        // NewWorkspaceMemberAsync end up in the same workspace.
        var token = await client.GetFromJsonAsync<JsonElement>($"/api/tokens/workspaces/{workspaces[0].GetProperty("id").GetString()}");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("token").GetString());
        return client;
    }

    /// <summary>
    /// A new user, made by the admin and added to the admin's workspace with no role, logged in there.
    /// </summary>
    public static async Task<HttpClient> NewWorkspaceMemberAsync(this AppFixture app, HttpClient admin)
    {
        // Twelve hex digits of a fresh GUID keep the user name unique across tests that share the
        // database.
        var account = "member" + Guid.NewGuid().ToString("N")[..12];
        const string password = "Member123456!";
        var created = await admin.PostAsJsonAsync("/api/admin/users",
            new { user_name = account, display_name = account, email = account + "@example.com", password });
        // The new user's id comes back in the data field of the admin route's response.
        var userId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetString();
        // The admin's first workspace is the one LoginToWorkspaceAsync later picks for the member,
        // so both clients act in one workspace.
        var workspaces = await admin.GetFromJsonAsync<JsonElement>("/api/identity/profile/workspaces");
        (await admin.PostAsJsonAsync($"/api/workspaces/{workspaces[0].GetProperty("id").GetString()}/members",
            new { user_ids = new[] { userId } })).EnsureSuccessStatusCode();
        return await app.LoginToWorkspaceAsync(account, password);
    }
}
