/*
 * Drives the account, identity, access-token, third-party and secrets HTTP routes end to end
 * through the shared app fixture, reading every reply as a raw JsonElement with snake_case
 * property names, so a renamed JSON field fails a test even when the status code is right. Each
 * test makes its own user, token name or app with a random suffix, so the tests can share the
 * fixture's app state without clashing. The helpers create users through the admin route and sign
 * in to the default workspace by swapping the bearer token for a workspace token. They also build
 * external tokens the way a third-party caller would. The password-reset test reads mail from .eml
 * files in the fixture's data folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// The collection attribute gives this class the one AppFixture shared by every class in
/// AppCollection.Name, and xUnit runs tests of one collection one after another, not in parallel.
/// </summary>
[Collection(AppCollection.Name)]
public class AccountTests(AppFixture app)
{
    /// <summary>
    /// Id stays empty until CreateUserAsync fills it in from the create response; Account is sent
    /// as the user name, and the email and password are both built from it.
    /// </summary>
    private record User(string Id, string Account, string Email, string Password);

    /// <summary>
    /// A new user, made through the admin route (the Debug build skips the licence check).
    /// </summary>
    private async Task<User> CreateUserAsync(HttpClient admin)
    {
        // "u" plus the first twelve hex characters of a new Guid, for example "u3f2a9c0d41b7",
        // keeps account names distinct across tests and runs, and the email and password inherit
        // that uniqueness.
        var account = "u" + Guid.NewGuid().ToString("N")[..12];
        var user = new User("", account, account + "@example.com", "pass-" + account);
        // The display name "User " + account is what the profile test later reads back before
        // renaming it.
        var response = await admin.PostAsJsonAsync("/api/admin/users",
            new { user_name = user.Account, display_name = "User " + account, email = user.Email, password = user.Password });
        response.EnsureSuccessStatusCode();
        // The create reply wraps the new user id in a "data" property, and `with` returns a copy
        // of the record carrying that id.
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetString()!;
        return user with { Id = id };
    }

    /// <summary>
    /// A fresh client with no credentials is used for each call, so the status depends only on the
    /// account and password given; tests expect OK or Unauthorized from it after password changes,
    /// resets and disabling.
    /// </summary>
    private async Task<HttpStatusCode> LoginStatusAsync(string account, string password) =>
        (await app.CreateClient().PostAsJsonAsync("/api/tokens", new { account, password })).StatusCode;

    /// <summary>
    /// The admin, signed in to the first workspace.
    /// </summary>
    private async Task<(HttpClient Client, string WorkspaceId)> LoginToWorkspaceAsync()
    {
        // The argument-less LoginAsync signs in as the admin account, as the access-token test
        // confirms from the profile.
        var client = await app.LoginAsync();
        var workspaces = await client.GetFromJsonAsync<JsonElement>("/api/identity/profile/workspaces");
        // First throws if no workspace named "Default workspace" is listed, which fails the test
        // before any workspace route is called.
        var workspaceId = workspaces.EnumerateArray().First(w => w.GetProperty("name").GetString() == "Default workspace")
            .GetProperty("id").GetString()!;
        // The workspace token replaces the bearer header on the same client, so every later call
        // on it runs inside that workspace; tests that need a caller without a workspace take a
        // fresh app.LoginAsync() instead.
        var token = (await client.GetFromJsonAsync<JsonElement>($"/api/tokens/workspaces/{workspaceId}")).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (client, workspaceId);
    }

    private static async Task<JsonElement> ProfileAsync(HttpClient client) =>
        await client.GetFromJsonAsync<JsonElement>("/api/identity/profile");

    [Fact]
    public async Task A_user_updates_the_profile_and_deletes_the_avatar()
    {
        // The admin creates the user, then a second client signs in with the new credentials, so
        // the profile calls below run as that user and not as the admin.
        var user = await CreateUserAsync(await app.LoginAsync());
        var client = await app.LoginAsync(user.Account, user.Password);
        Assert.Equal("User " + user.Account, (await ProfileAsync(client)).GetProperty("user_info").GetProperty("display_name").GetString());

        // The email is sent unchanged, and gender 2 and the avatar path must come back from the
        // profile exactly as sent.
        var updated = await client.PutAsJsonAsync("/api/identity/profile",
            new { display_name = "Renamed", email = user.Email, gender = 2, avatar_url = "/_assets/avatar/a.png" });
        updated.EnsureSuccessStatusCode();

        var info = (await ProfileAsync(client)).GetProperty("user_info");
        Assert.Equal("Renamed", info.GetProperty("display_name").GetString());
        Assert.Equal(2, info.GetProperty("gender").GetInt32());
        Assert.Equal("/_assets/avatar/a.png", info.GetProperty("avatar_url").GetString());

        (await client.DeleteAsync("/api/identity/profile/avatar")).EnsureSuccessStatusCode();

        // After the avatar is deleted, avatar_url must still be present and be JSON null;
        // GetProperty throws if the property is left out entirely.
        Assert.Equal(JsonValueKind.Null, (await ProfileAsync(client)).GetProperty("user_info").GetProperty("avatar_url").ValueKind);
    }

    [Fact]
    public async Task A_user_changes_the_password_only_with_the_current_one()
    {
        var user = await CreateUserAsync(await app.LoginAsync());
        var client = await app.LoginAsync(user.Account, user.Password);

        // A wrong current password must be refused with 400 and the message below, and it must
        // leave the password untouched, as the successful change that follows proves.
        var wrong = await client.PostAsJsonAsync("/api/identity/change-password",
            new { current_password = "not-the-password", new_password = "changed-123456" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("Current Password is incorrect.", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        var changed = await client.PostAsJsonAsync("/api/identity/change-password",
            new { current_password = user.Password, new_password = "changed-123456" });
        changed.EnsureSuccessStatusCode();

        // Once the change succeeds, the old password is refused and only the new one signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginStatusAsync(user.Account, user.Password));
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(user.Account, "changed-123456"));
    }

    [Fact]
    public async Task A_forgotten_password_is_reset_with_the_code_from_the_mail()
    {
        var user = await CreateUserAsync(await app.LoginAsync());
        var client = app.CreateClient();

        var sent = await client.PostAsJsonAsync("/api/identity/forgot-password", new { email = user.Email });
        sent.EnsureSuccessStatusCode();
        // The forgot-password reply carries only the code lifetime in seconds, and the test
        // expects 300.
        Assert.Equal(300, (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("expired_seconds").GetInt32());

        // Single throws unless exactly one mail in the folder is addressed to this user; the
        // random account name keeps other tests' mails from matching.
        var mail = Directory.GetFiles(Path.Combine(app.DataFolder, "mail"), "*.eml")
            .Select(File.ReadAllText).Single(m => m.Contains("To: " + user.Email));
        // Groups[1].Value is an empty string when the pattern does not match, so a changed mail
        // text shows up as a failed reset further down.
        var code = Regex.Match(mail, @"Your verification code is: (\d{6})").Groups[1].Value;

        // The wrong code is picked to differ from the real one: "000000", or "111111" when the
        // real code happens to be "000000".
        var wrongCode = await client.PostAsJsonAsync("/api/identity/reset-password",
            new { email = user.Email, password = "reset-123456", verification_code = code == "000000" ? "111111" : "000000" });
        Assert.Equal(HttpStatusCode.BadRequest, wrongCode.StatusCode);
        // an address without an account is answered as a wrong code is
        var unknown = await client.PostAsJsonAsync("/api/identity/reset-password",
            new { email = "nobody-" + user.Email, password = "reset-123456", verification_code = code });
        // Status and full body are compared as one tuple, so an unknown address cannot be told
        // apart from a wrong code by either the status or the message.
        Assert.Equal((wrongCode.StatusCode, await wrongCode.Content.ReadAsStringAsync()), (unknown.StatusCode, await unknown.Content.ReadAsStringAsync()));

        var reset = await client.PostAsJsonAsync("/api/identity/reset-password",
            new { email = user.Email, password = "reset-123456", verification_code = code });
        reset.EnsureSuccessStatusCode();

        // After the reset the new password signs in and the one the user was created with is
        // refused.
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(user.Account, "reset-123456"));
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginStatusAsync(user.Account, user.Password));
    }

    [Fact]
    public async Task A_forgotten_password_for_an_unknown_email_is_answered_as_for_a_known_one()
    {
        var response = await app.CreateClient().PostAsJsonAsync("/api/identity/forgot-password", new { email = "nobody-" + Guid.NewGuid().ToString("N") + "@example.com" });

        // The body is compared as an exact string, so an unknown email must get the same bytes a
        // known one gets, including the 300-second lifetime.
        Assert.Equal((HttpStatusCode.OK, "{\"expired_seconds\":300}"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task A_personal_access_token_signs_in_with_X_Api_Key_until_it_is_deleted()
    {
        // Access tokens are created from a workspace session, since the next test shows that
        // creating one without a workspace is refused.
        var (client, workspaceId) = await LoginToWorkspaceAsync();
        var name = "token-" + Guid.NewGuid().ToString("N");

        var created = await client.PostAsJsonAsync("/api/access-tokens", new { name, remark = "for the test" });
        created.EnsureSuccessStatusCode();
        // The create reply body is the raw token text, not JSON.
        var token = await created.Content.ReadAsStringAsync();

        var list = await client.GetFromJsonAsync<JsonElement>("/api/access-tokens");
        // The listing must show the same token value next to its name.
        Assert.Contains(list.EnumerateArray(), t => t.GetProperty("name").GetString() == name && t.GetProperty("token").GetString() == token);

        var apiClient = app.CreateClient();
        // The token goes only in the X-Api-Key header; this client has no bearer token at all.
        apiClient.DefaultRequestHeaders.Add("X-Api-Key", token);
        var profile = await ProfileAsync(apiClient);
        // The key signs in as the admin who created it, and into the workspace that was current
        // when it was created.
        Assert.Equal("admin", profile.GetProperty("user_info").GetProperty("account").GetString());
        Assert.Equal(workspaceId, profile.GetProperty("current_workspace_id").GetString());

        // Tokens are deleted by name with 204, after which the same key gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/access-tokens/{name}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await apiClient.GetAsync("/api/identity/profile")).StatusCode);
    }

    [Fact]
    public async Task A_personal_access_token_needs_a_workspace_and_a_new_name()
    {
        var noWorkspace = await app.LoginAsync();
        // This admin client holds no workspace token, so the request is refused with 400
        // "Workspace not found" instead of a token being created.
        var refused = await noWorkspace.PostAsJsonAsync("/api/access-tokens", new { name = "token-" + Guid.NewGuid().ToString("N") });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Workspace not found", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        var (client, _) = await LoginToWorkspaceAsync();
        var name = "token-" + Guid.NewGuid().ToString("N");
        (await client.PostAsJsonAsync("/api/access-tokens", new { name })).EnsureSuccessStatusCode();
        // A second token with a name already in use is refused with 400.
        var again = await client.PostAsJsonAsync("/api/access-tokens", new { name });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("Access token already exists", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task An_admin_lists_updates_disables_enables_and_resets_a_user()
    {
        var admin = await app.LoginAsync();
        var user = await CreateUserAsync(admin);

        // Filtering by the unique account name must yield exactly one row, which Single enforces,
        // and users-count with the same filter must return the bare number 1.
        var users = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users?q={user.Account}");
        Assert.Equal(user.Id, users.EnumerateArray().Single().GetProperty("id").GetString());
        Assert.Equal(1, await admin.GetFromJsonAsync<int>($"/api/admin/users-count?q={user.Account}"));

        (await admin.PutAsJsonAsync($"/api/admin/users/{user.Id}", new { display_name = "By the admin", email = user.Email, gender = 1 })).EnsureSuccessStatusCode();
        var row = (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users?q={user.Account}")).EnumerateArray().Single();
        Assert.Equal("By the admin", row.GetProperty("display_name").GetString());

        (await admin.PostAsync($"/api/admin/users/{user.Id}/disable", null)).EnsureSuccessStatusCode();
        // The disabled flag appears in the user listing, and while it is set the user's password
        // login gets 401.
        Assert.True((await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users?q={user.Account}")).EnumerateArray().Single().GetProperty("is_disabled").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginStatusAsync(user.Account, user.Password));

        (await admin.PostAsync($"/api/admin/users/{user.Id}/enable", null)).EnsureSuccessStatusCode();
        // Enabling again restores login with the unchanged password.
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(user.Account, user.Password));

        (await admin.PostAsJsonAsync($"/api/admin/users/{user.Id}/reset-password", new { password = "by-admin-123456" })).EnsureSuccessStatusCode();
        // The admin reset sets a new password without knowing the current one.
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(user.Account, "by-admin-123456"));
    }

    [Fact]
    public async Task A_user_with_a_used_email_is_not_created()
    {
        var admin = await app.LoginAsync();
        var user = await CreateUserAsync(admin);

        // The user name differs and only the email repeats, so the refusal, whose message names
        // that email, comes from the email alone.
        var response = await admin.PostAsJsonAsync("/api/admin/users",
            new { user_name = "other" + user.Account, display_name = "Other", email = user.Email, password = "other-123456" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal($"Email {user.Email} is already registered.", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_user_without_the_admin_permission_is_refused()
    {
        // The admin's real workspace id is used so that the 403 from the secrets route comes from
        // the missing permission and not from an unknown workspace.
        var (admin, workspaceId) = await LoginToWorkspaceAsync();
        var user = await CreateUserAsync(admin);
        var client = await app.LoginAsync(user.Account, user.Password);

        // All four requests start when the array is built and are then awaited in turn; each must
        // return 403 with the same message.
        foreach (var call in new[]
                 {
                     client.GetAsync("/api/admin/users"),
                     client.PostAsync($"/api/admin/users/{user.Id}/enable", null),
                     client.GetAsync("/api/admin/license"),
                     client.GetAsync($"/api/workspaces/{workspaceId}/secrets")
                 })
        {
            var response = await call;
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("You are not authorized to access this resource.", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
    }

    /// <summary>
    /// When no body is given, an empty JSON object is sent; the reply must succeed and its body is
    /// returned parsed.
    /// </summary>
    private static async Task<JsonElement> PutAsync(HttpClient client, string url, object? body = null)
    {
        var response = await client.PutAsJsonAsync(url, body ?? new { });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Runs the routes of one app under <paramref name="prefix"/> ("/api" or "/api/admin"): update, disable, enable,
    /// reset the token, and returns the app as the last call left it.
    /// </summary>
    private static async Task<JsonElement> ManageThirdPartyAsync(HttpClient client, string prefix, string id)
    {
        // The rename reply returns the app with its new name under "name", though the request
        // field is app_name.
        Assert.Equal("renamed", (await PutAsync(client, $"{prefix}/third-parties/{id}", new { app_name = "renamed" })).GetProperty("name").GetString());
        Assert.True((await PutAsync(client, $"{prefix}/third-parties/{id}/disable")).GetProperty("is_disabled").GetBoolean());
        var enabled = await PutAsync(client, $"{prefix}/third-parties/{id}/enable");
        Assert.False(enabled.GetProperty("is_disabled").GetBoolean());
        // Resetting must issue a hash_token different from the one before and 32 characters long.
        var reset = await PutAsync(client, $"{prefix}/third-parties/{id}/reset-token");
        Assert.NotEqual(enabled.GetProperty("hash_token").GetString(), reset.GetProperty("hash_token").GetString());
        Assert.Equal(32, reset.GetProperty("hash_token").GetString()!.Length);
        return reset;
    }

    /// <summary>
    /// The MD5 input is hashToken, appId, userId and expiredTime run together with no separator, so
    /// hashToken "h", appId "a1", userId "external-1" and expiry 100 hash "ha1external-1100"; the
    /// lowercase hex digest travels in the JSON together with those three values, and the JSON is
    /// base64-encoded behind "ex-".
    /// </summary>
    private static string ExternalToken(string appId, string hashToken, string userId, long expiredTime)
    {
        var hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes($"{hashToken}{appId}{userId}{expiredTime}")));
        var json = JsonSerializer.Serialize(new { hash, app_id = appId, user_id = userId, expired_time = expiredTime });
        return "ex-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    private async Task<HttpResponseMessage> ExternalProfileAsync(string token)
    {
        var client = app.CreateClient();
        // The external token goes in the ordinary bearer header, recognised by its "ex-" prefix.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await client.GetAsync("/api/identity/profile");
    }

    [Fact]
    public async Task A_workspace_manages_its_third_party_app_and_an_external_user_signs_in_with_it()
    {
        var (client, workspaceId) = await LoginToWorkspaceAsync();
        var created = await client.PostAsJsonAsync("/api/third-parties", new { app_name = "integration" });
        created.EnsureSuccessStatusCode();
        // The create reply body is the new app id as raw text.
        var id = await created.Content.ReadAsStringAsync();

        var app3 = await ManageThirdPartyAsync(client, "/api", id);
        Assert.Equal(workspaceId, app3.GetProperty("workspace_id").GetString());

        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // The token uses the hash_token returned by the last reset, so the reset token is the one
        // in force, and it is valid for one hour from now.
        var signedIn = await ExternalProfileAsync(ExternalToken(id, app3.GetProperty("hash_token").GetString()!, "external-1", expires));
        signedIn.EnsureSuccessStatusCode();
        var profile = await signedIn.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(workspaceId, profile.GetProperty("current_workspace_id").GetString());
        // An external user is signed in as the app's creator and in the app's workspace.
        Assert.Equal(app3.GetProperty("created_by").GetString(), profile.GetProperty("user_info").GetProperty("user_id").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/third-parties/{id}")).StatusCode);
        // After the app is deleted its routes answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/third-parties/{id}/enable", new { })).StatusCode);
    }

    [Fact]
    public async Task An_external_token_is_refused_when_its_hash_or_time_is_wrong_or_the_app_is_disabled()
    {
        var (client, _) = await LoginToWorkspaceAsync();
        var id = await (await client.PostAsJsonAsync("/api/third-parties", new { app_name = "checked" })).Content.ReadAsStringAsync();
        // Enabling an app that is already enabled is used here only to read its current
        // hash_token.
        var hashToken = (await PutAsync(client, $"/api/third-parties/{id}/enable")).GetProperty("hash_token").GetString()!;
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

        // Each of these is refused with 401: a hash made with the wrong hash token, an expiry one
        // hour in the past, and a value that is not base64 after the "ex-" prefix.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ExternalProfileAsync(ExternalToken(id, "another-hash-token", "external-2", expires))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ExternalProfileAsync(ExternalToken(id, hashToken, "external-2", DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds()))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ExternalProfileAsync("ex-not-base64")).StatusCode);

        await PutAsync(client, $"/api/third-parties/{id}/disable");
        // A correct, unexpired token is refused too once its app is disabled.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ExternalProfileAsync(ExternalToken(id, hashToken, "external-2", expires))).StatusCode);
    }

    [Fact]
    public async Task An_admin_manages_a_third_party_app_of_any_workspace()
    {
        var (_, workspaceId) = await LoginToWorkspaceAsync();
        var admin = await app.LoginAsync();

        // The admin route takes the workspace in workspace_id and refuses an unknown one with 400.
        var unknown = await admin.PostAsJsonAsync("/api/admin/third-parties", new { app_name = "nowhere", workspace_id = "no-such-workspace" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Workspace not found", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        var created = await admin.PostAsJsonAsync("/api/admin/third-parties", new { app_name = "by-admin", workspace_id = workspaceId });
        created.EnsureSuccessStatusCode();
        var id = await created.Content.ReadAsStringAsync();

        // The admin route runs the same update, disable, enable and reset sequence under the
        // /api/admin prefix and keeps the app in the workspace it was created for.
        Assert.Equal(workspaceId, (await ManageThirdPartyAsync(admin, "/api/admin", id)).GetProperty("workspace_id").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/third-parties/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/admin/third-parties/{id}/enable", new { })).StatusCode);
    }

    [Fact]
    public async Task A_user_keeps_secrets_per_workspace_and_a_workspace_keeps_its_own()
    {
        // The random key keeps this test's secrets apart from values stored by other tests.
        var (client, workspaceId) = await LoginToWorkspaceAsync();
        var key = "key_" + Guid.NewGuid().ToString("N");

        (await client.PutAsJsonAsync("/api/secrets", new Dictionary<string, string> { [key] = "user value" })).EnsureSuccessStatusCode();
        // The /api/secrets store belongs to the user within the current workspace.
        Assert.Equal("user value", (await client.GetFromJsonAsync<Dictionary<string, string>>("/api/secrets"))![key]);

        var noWorkspace = await app.LoginAsync();
        // Without a workspace the user's secrets read as empty, while a write is refused with 404.
        Assert.Empty((await noWorkspace.GetFromJsonAsync<Dictionary<string, string>>("/api/secrets"))!);
        Assert.Equal(HttpStatusCode.NotFound, (await noWorkspace.PutAsJsonAsync("/api/secrets", new Dictionary<string, string>())).StatusCode);

        (await client.PutAsJsonAsync($"/api/workspaces/{workspaceId}/secrets", new Dictionary<string, string> { [key] = "workspace value" })).EnsureSuccessStatusCode();
        Assert.Equal("workspace value", (await client.GetFromJsonAsync<Dictionary<string, string>>($"/api/workspaces/{workspaceId}/secrets"))![key]);
        // Writing the same key to the workspace store leaves the user's value unchanged, so the
        // two stores are separate.
        Assert.Equal("user value", (await client.GetFromJsonAsync<Dictionary<string, string>>("/api/secrets"))![key]);

        // An unknown workspace id gets 404 on the workspace secrets route.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/workspaces/no-such-workspace/secrets", new Dictionary<string, string>())).StatusCode);
    }

    [Fact]
    public async Task The_licence_admin_answers_with_the_refusal_of_the_licence_check()
    {
        var admin = await app.LoginAsync();

        var license = await admin.GetFromJsonAsync<JsonElement>("/api/admin/license");
        // With no licence installed, the licence admin reports it as not valid and gives this
        // message.
        Assert.False(license.GetProperty("is_valid").GetBoolean());
        Assert.Equal("License does not exist", license.GetProperty("message").GetString());

        // The upload is two lines: a key line, then base64 content.
        using var upload = new MultipartFormDataContent
        {
            { new StringContent("licence-key\n" + Convert.ToBase64String("licence content"u8.ToArray())), "file", "license.lic" }
        };
        // The update is refused with 400, and the licence state read right after it is unchanged.
        var updated = await admin.PutAsync("/api/admin/license", upload);
        Assert.Equal(HttpStatusCode.BadRequest, updated.StatusCode);
        Assert.Equal("License update error", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        Assert.Equal("License does not exist", (await admin.GetFromJsonAsync<JsonElement>("/api/admin/license")).GetProperty("message").GetString());

        using var unreadable = new MultipartFormDataContent { { new StringContent("only one line"), "file", "license.lic" } };
        // A file with a single line cannot be read, so the check answers not valid with the
        // read-error message.
        var check = await (await admin.PostAsync("/api/admin/license/check", unreadable)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(check.GetProperty("is_valid").GetBoolean());
        Assert.Equal("License read error, please select the correct certificate file", check.GetProperty("message").GetString());

        // The Debug build, which the tests run, skips the check itself (SmartApp.IS_DEV).
        using var readable = new MultipartFormDataContent { { new StringContent("licence-key\n" + Convert.ToBase64String("licence content"u8.ToArray())), "file", "license.lic" } };
        // A file of the same two-line shape that the update refused passes the check here.
        Assert.True((await (await admin.PostAsync("/api/admin/license/check", readable)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("is_valid").GetBoolean());
    }
}
