/*
 * Covers login, token refresh, the profile and the identity endpoints' refusals, using the admin
 * account and the workspace set up on first start. app.LoginAsync returns a client that already
 * holds a bearer token. The refresh test replaces that header with the new token, so the profile
 * read shows the refreshed token works.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class IdentityTests(AppFixture app)
{
    [Fact]
    public async Task The_first_admin_logs_in_refreshes_the_token_and_reads_the_profile()
    {
        var client = await app.LoginAsync();

        var refreshed = await client.PostAsync("/api/tokens/refresh", null);
        refreshed.EnsureSuccessStatusCode();
        var token = (await refreshed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // Replaces the login token, so the request below succeeds only if the refreshed token is
        // valid.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var profile = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile");
        var user = profile.GetProperty("user_info");
        Assert.Equal("admin", user.GetProperty("account").GetString());
        Assert.Equal("Administrator", user.GetProperty("display_name").GetString());
        // The admin holds the wildcard permission norsatia.* and not a list of single permissions.
        Assert.Contains("norsatia.*", user.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        Assert.True(profile.GetProperty("can_create_workspace").GetBoolean());
    }

    [Fact]
    public async Task The_first_workspace_is_created_from_init_json()
    {
        var client = await app.LoginAsync();

        var workspaces = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile/workspaces");

        Assert.Contains(workspaces.EnumerateArray(), w => w.GetProperty("name").GetString() == "Default workspace");
    }

    [Fact]
    public async Task A_wrong_password_or_a_missing_token_is_refused()
    {
        var client = app.CreateClient();

        var wrong = await client.PostAsJsonAsync("/api/tokens", new { account = "admin", password = "not-the-password" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var anonymous = await client.GetAsync("/api/identity/profile");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // The 401 response still carries a JSON body with a message.
        Assert.Equal("Authentication Failed!", (await anonymous.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task An_empty_login_is_refused_by_its_validator()
    {
        // Empty fields fail validation before any password check, giving 400 instead of 401.
        var response = await app.CreateClient().PostAsJsonAsync("/api/tokens", new { account = "", password = "" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(400, body.GetProperty("status_code").GetInt32());
        // The errors object is keyed by the request property name Account, in Pascal case, while
        // the rest of the body uses snake_case.
        Assert.True(body.GetProperty("errors").TryGetProperty("Account", out _));
    }
}
