/*
 * Integration tests drive the workspace HTTP API through clients from the shared app fixture, and
 * check workspace, role, membership, invitation, token-switch and admin routes by their status
 * codes and JSON bodies. Helpers build the common setup. NewUserAsync has the admin create an
 * account and returns a client signed in as that account, CreateWorkspaceAsync and CreateRoleAsync
 * post and assert 201, and InviteAsync posts an invitation and then pulls the join code out of the
 * .eml file written under the fixture's data folder. Each test makes its own workspace and users
 * with Unique names, so tests share one server and database without reading each other's rows. Two
 * tests reach past the API, one reading mail files and one updating the workspace_users table
 * through Npgsql.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// The collection attribute groups this class with the other tests that share the AppCollection
/// fixture, and xUnit passes that AppFixture in through the primary constructor.
/// </summary>
[Collection(AppCollection.Name)]
public class WorkspaceTests(AppFixture app)
{
    /// <summary>
    /// Id is the value the admin user-create route returns, Email is the address invitation mails
    /// are matched on, and Client is signed in as this user.
    /// </summary>
    private record Member(string Id, string Email, HttpClient Client);

    /// <summary>
    /// Appends the first 12 hex digits of a dashless GUID ("N" format gives 32). For example,
    /// Unique("ws") gives "ws" followed by 12 hex characters, so names, keys and emails don't
    /// collide between tests or reruns.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A new user (made by the admin) and a client signed in as that user, with no workspace in the token.
    /// </summary>
    private async Task<Member> NewUserAsync()
    {
        // One unique string serves as the user name, the display name and the local part of the
        // email, and with "pass-" in front it is the password, so the login at the end can rebuild
        // it.
        var account = Unique("w");
        var email = account + "@example.com";
        // LoginAsync() with no arguments is used throughout as the admin client, and creating
        // users goes through that admin's admin route.
        var created = await (await app.LoginAsync()).PostAsJsonAsync("/api/admin/users",
            new { user_name = account, display_name = account, email, password = "pass-" + account });
        created.EnsureSuccessStatusCode();
        // The create response wraps the new user's id in a "data" property.
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetString()!;
        // Signing in after creation gives a token with no workspace selected, and the permission
        // tests start from that state.
        return new Member(id, email, await app.LoginAsync(account, "pass-" + account));
    }

    /// <summary>
    /// Returns the whole created body, from which callers read "id" and, in one test, "created_by".
    /// </summary>
    private static async Task<JsonElement> CreateWorkspaceAsync(HttpClient client, string name)
    {
        var response = await client.PostAsJsonAsync("/api/workspaces", new { name, description = "about " + name });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Returns the key it was given, so a caller can keep a Unique key in one line; with no
    /// permissions passed, an empty array is posted.
    /// </summary>
    private static async Task<string> CreateRoleAsync(HttpClient client, string workspaceId, string key, params string[] permissions)
    {
        var response = await client.PostAsJsonAsync($"/api/workspaces/{workspaceId}/roles", new { key, name = "Role " + key, permissions });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return key;
    }

    /// <summary>
    /// Returns the status instead of asserting it, so each test states the 204 it expects.
    /// </summary>
    private static async Task<HttpStatusCode> AddRoleMemberAsync(HttpClient client, string workspaceId, string roleKey, string userId) =>
        (await client.PostAsJsonAsync($"/api/workspaces/{workspaceId}/roles/{roleKey}/members", new { user_ids = new[] { userId } })).StatusCode;

    /// <summary>
    /// Reads the "message" property of an error body so tests can compare the exact text of a 400.
    /// </summary>
    private static async Task<string> MessageAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString()!;

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so a refused listing fails the calling
    /// test.
    /// </summary>
    private static async Task<JsonElement> InvitationsAsync(HttpClient client, string workspaceId) =>
        await client.GetFromJsonAsync<JsonElement>($"/api/workspaces/{workspaceId}/invitations");

    /// <summary>
    /// Invites the email and returns the code of the link in the mail it was sent.
    /// </summary>
    private async Task<string> InviteAsync(HttpClient client, string workspaceId, string email, string name = "Guest")
    {
        (await client.PostAsJsonAsync($"/api/workspaces/{workspaceId}/invitations", new { name, email })).EnsureSuccessStatusCode();
        // Single needs exactly one mail in the shared mail folder that contains "To: " plus this
        // address, which unique emails per test provide. A second invitation to the same address
        // in one run would make Single throw.
        var mail = Directory.GetFiles(Path.Combine(app.DataFolder, "mail"), "*.eml").Select(File.ReadAllText)
            .Single(m => m.Contains("To: " + email));
        // quoted-printable body: soft line breaks, "=" written as "=3D"
        var body = mail.Replace("=\r\n", "").Replace("=3D", "=");
        // The subject is checked on the raw mail and the greeting on the decoded body.
        Assert.Contains("Subject: You have been invited to join a workspace", mail);
        // The name is HTML-encoded in the mail, so the caller passing "Tom & Jerry" expects "<p>Hi
        // Tom &amp; Jerry,</p>".
        Assert.Contains($"<p>Hi {WebUtility.HtmlEncode(name)},</p>", body);
        // The code is the run of letters and digits after "/join/?code=" in the decoded link.
        return Regex.Match(body, @"/join/\?code=([A-Za-z0-9]+)").Groups[1].Value;
    }

    [Fact]
    public async Task A_workspace_is_created_read_counted_updated_and_deleted()
    {
        var admin = await app.LoginAsync();
        var name = Unique("ws");

        var workspace = await CreateWorkspaceAsync(admin, name);
        var id = workspace.GetProperty("id").GetString()!;
        // The profile route nests the caller's id under user_info, and it must equal the
        // workspace's created_by.
        var adminId = (await admin.GetFromJsonAsync<JsonElement>("/api/identity/profile")).GetProperty("user_info").GetProperty("user_id").GetString();
        Assert.Equal(adminId, workspace.GetProperty("created_by").GetString());

        Assert.Equal(name, (await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}")).GetProperty("name").GetString());

        var stats = await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/stats");
        // A new workspace counts one user, its creator, and no apps.
        Assert.Equal(1, stats.GetProperty("user_count").GetInt32());
        Assert.Equal(0, stats.GetProperty("app_count").GetInt32());
        // This reads as "admin", the account name behind the fixture's default login.
        Assert.Equal("admin", stats.GetProperty("created_by_user_name").GetString());

        // PUT answers 204 with no body, so the new values are checked by reading the workspace
        // again.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/workspaces/{id}", new { name = name + "-renamed", description = "changed" })).StatusCode);
        var updated = await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}");
        Assert.Equal(name + "-renamed", updated.GetProperty("name").GetString());
        Assert.Equal("changed", updated.GetProperty("description").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}")).StatusCode);
        // After the delete, the id gives 404 to its own creator.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/workspaces/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_workspace_needs_the_create_permission_and_a_name()
    {
        var user = await NewUserAsync();
        // A freshly created user lacks the create permission, so the request is refused before the
        // body is looked at.
        var refused = await user.Client.PostAsJsonAsync("/api/workspaces", new { name = Unique("ws") });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var admin = await app.LoginAsync();
        // A body without a name is a 400 with this exact message, and the update at the end shows
        // that an empty name is refused the same way.
        var nameless = await admin.PostAsJsonAsync("/api/workspaces", new { description = "no name" });
        Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);
        Assert.Equal("workspace name is required", await MessageAsync(nameless));

        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString();
        var emptyUpdate = await admin.PutAsJsonAsync($"/api/workspaces/{id}", new { name = "" });
        Assert.Equal(HttpStatusCode.BadRequest, emptyUpdate.StatusCode);
        Assert.Equal("workspace name is required", await MessageAsync(emptyUpdate));
    }

    [Fact]
    public async Task Roles_of_a_workspace_are_created_read_updated_and_deleted()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString();

        // Order() sorts the keys, so the check doesn't depend on the order the server lists them
        // in.
        var keys = (await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/roles")).EnumerateArray().Select(r => r.GetProperty("key").GetString());
        // Every new workspace starts with exactly these two built-in roles.
        Assert.Equal(["workspace-admin", "workspace-owner"], keys.Order());

        // The permission pattern carries a {workspace} placeholder instead of a concrete id.
        await CreateRoleAsync(admin, id!, "editor", "norsatia.workspaces.{workspace}.admin.secrets.*");
        var role = await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/roles/editor");
        Assert.Equal("Role editor", role.GetProperty("name").GetString());

        // The update replaces the permission list, so afterwards the first entry is the users
        // pattern and not the secrets one.
        var updated = await admin.PutAsJsonAsync($"/api/workspaces/{id}/roles/editor",
            new { name = "Editors", description = "edit", permissions = new[] { "norsatia.workspaces.{workspace}.admin.users.*" } });
        updated.EnsureSuccessStatusCode();
        role = await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/roles/editor");
        Assert.Equal("Editors", role.GetProperty("name").GetString());
        Assert.Equal("norsatia.workspaces.{workspace}.admin.users.*", role.GetProperty("permissions")[0].GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/roles/editor")).StatusCode);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/roles")).EnumerateArray(),
            r => r.GetProperty("key").GetString() == "editor");
    }

    [Fact]
    public async Task A_member_holds_the_permissions_of_a_role_only_while_in_it()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        // A Unique key keeps this role apart from other tests' roles, while the permission opens
        // the workspace's secrets route.
        var key = await CreateRoleAsync(admin, id, Unique("keeper"), "norsatia.workspaces.{workspace}.admin.secrets.*");
        var user = await NewUserAsync();

        // Without the role the secrets route is 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.GetAsync($"/api/workspaces/{id}/secrets")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, await AddRoleMemberAsync(admin, id, key, user.Id));
        // The same client, without signing in again, gets 200 once it is in the role.
        Assert.Equal(HttpStatusCode.OK, (await user.Client.GetAsync($"/api/workspaces/{id}/secrets")).StatusCode);

        // Removing the user from the role takes the access away again.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/roles/{key}/members/{user.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.GetAsync($"/api/workspaces/{id}/secrets")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, await AddRoleMemberAsync(admin, id, key, user.Id));
        Assert.Equal(HttpStatusCode.OK, (await user.Client.GetAsync($"/api/workspaces/{id}/secrets")).StatusCode);
        // Deleting the whole role also takes the access away from its remaining member.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/roles/{key}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.GetAsync($"/api/workspaces/{id}/secrets")).StatusCode);
    }

    [Fact]
    public async Task A_role_grants_nothing_in_another_workspace_with_a_role_of_the_same_key()
    {
        var admin = await app.LoginAsync();
        var key = Unique("keeper");
        var granting = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        // Only the role in the first workspace carries the secrets permission.
        await CreateRoleAsync(admin, granting, key, "norsatia.workspaces.{workspace}.admin.secrets.*");
        var other = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        // The second workspace gets a role with the same key but no permissions.
        await CreateRoleAsync(admin, other, key);
        var user = await NewUserAsync();

        Assert.Equal(HttpStatusCode.NoContent, await AddRoleMemberAsync(admin, other, key, user.Id));

        // Membership of the same key in the other workspace must not pick up the first workspace's
        // grant.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.GetAsync($"/api/workspaces/{other}/secrets")).StatusCode);
    }

    [Fact]
    public async Task A_workspace_admin_updates_the_workspace_but_only_the_owner_deletes_it()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        var user = await NewUserAsync();
        (await admin.PostAsJsonAsync($"/api/workspaces/{id}/members", new { user_ids = new[] { user.Id } })).EnsureSuccessStatusCode();

        // Plain membership allows neither renaming the workspace nor creating roles.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.PutAsJsonAsync($"/api/workspaces/{id}", new { name = "by a member" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.PostAsJsonAsync($"/api/workspaces/{id}/roles", new { key = "x", name = "x", permissions = Array.Empty<string>() })).StatusCode);

        // Adding the user to the built-in workspace-admin role is what opens the update route.
        Assert.Equal(HttpStatusCode.NoContent, await AddRoleMemberAsync(admin, id, "workspace-admin", user.Id));
        Assert.Equal(HttpStatusCode.NoContent, (await user.Client.PutAsJsonAsync($"/api/workspaces/{id}", new { name = "by the workspace admin" })).StatusCode);
        // Deleting stays 403 for a workspace admin, because only the owner may delete.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Client.DeleteAsync($"/api/workspaces/{id}")).StatusCode);
        // The admin reads the name set by the workspace admin, which shows that the update was
        // applied.
        Assert.Equal("by the workspace admin", (await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}")).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Members_are_added_and_removed_but_the_owner_stays()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        var adminId = (await admin.GetFromJsonAsync<JsonElement>("/api/identity/profile")).GetProperty("user_info").GetProperty("user_id").GetString();
        var user = await NewUserAsync();

        // A non-member gets 404 for the workspace, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await user.Client.GetAsync($"/api/workspaces/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync($"/api/workspaces/{id}/members", new { user_ids = new[] { user.Id } })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.Client.GetAsync($"/api/workspaces/{id}")).StatusCode);
        // Two users counted means the creator plus the added member.
        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/stats")).GetProperty("user_count").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/members/{user.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await user.Client.GetAsync($"/api/workspaces/{id}")).StatusCode);

        // Removing the owner's membership still answers 204, yet the count below stays at 1, so
        // the owner remains a member.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/members/{adminId}")).StatusCode);
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>($"/api/workspaces/{id}/stats")).GetProperty("user_count").GetInt32());
    }

    [Fact]
    public async Task An_invited_user_reads_the_invitation_from_the_mail_and_accepts_it()
    {
        var admin = await app.LoginAsync();
        var name = Unique("ws");
        var id = (await CreateWorkspaceAsync(admin, name)).GetProperty("id").GetString()!;
        var user = await NewUserAsync();

        // A name with an ampersand exercises the HTML encoding checked in InviteAsync.
        var code = await InviteAsync(admin, id, user.Email, "Tom & Jerry");
        var listed = (await InvitationsAsync(admin, id)).EnumerateArray().Single();
        Assert.Equal(user.Email, listed.GetProperty("email").GetString());
        // Status 0 is a pending invitation.
        Assert.Equal(0, listed.GetProperty("status").GetInt32());

        // A client with no login reads the invitation by its code alone.
        var invitation = await app.CreateClient().GetFromJsonAsync<JsonElement>($"/api/identity/workspace-invitations/{code}");
        Assert.Equal(id, invitation.GetProperty("workspace_id").GetString());
        Assert.Equal(name, invitation.GetProperty("workspace_name").GetString());
        Assert.Equal(user.Email, invitation.GetProperty("email").GetString());

        (await user.Client.PostAsJsonAsync("/api/identity/workspace-invitations", new { code, response = 0 })).EnsureSuccessStatusCode();

        // Response 0 accepts, and the user can then open the workspace.
        Assert.Equal(HttpStatusCode.OK, (await user.Client.GetAsync($"/api/workspaces/{id}")).StatusCode);
        // Status 1 marks it accepted; [0] is the only invitation in this workspace.
        Assert.Equal(1, (await InvitationsAsync(admin, id))[0].GetProperty("status").GetInt32());
        // After acceptance the code lookup answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await app.CreateClient().GetAsync($"/api/identity/workspace-invitations/{code}")).StatusCode);
        // Answering an already accepted invitation is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.Client.PostAsJsonAsync("/api/identity/workspace-invitations", new { code, response = 1 })).StatusCode);
    }

    [Fact]
    public async Task An_invitation_is_rejected_or_cancelled_and_then_closed()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        var user = await NewUserAsync();

        var rejected = await InviteAsync(admin, id, user.Email);
        (await user.Client.PostAsJsonAsync("/api/identity/workspace-invitations", new { code = rejected, response = 1 })).EnsureSuccessStatusCode();
        // Response 1 rejects, which sets status 2.
        Assert.Equal(2, (await InvitationsAsync(admin, id))[0].GetProperty("status").GetInt32());
        // Rejecting leaves the user outside the workspace.
        Assert.Equal(HttpStatusCode.NotFound, (await user.Client.GetAsync($"/api/workspaces/{id}")).StatusCode);

        var cancelled = await InviteAsync(admin, id, Unique("guest") + "@example.com");
        // The test takes [0] to be the newer invitation, so the listing is expected to put it
        // ahead of the rejected one.
        var invitationId = (await InvitationsAsync(admin, id))[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/workspaces/{id}/invitations/{invitationId}")).StatusCode);
        // Cancelling by id sets status -1.
        Assert.Equal(-1, (await InvitationsAsync(admin, id))[0].GetProperty("status").GetInt32());
        // A cancelled code looks up as 204, the same as an accepted one.
        Assert.Equal(HttpStatusCode.NoContent, (await app.CreateClient().GetAsync($"/api/identity/workspace-invitations/{cancelled}")).StatusCode);

        var again = await admin.DeleteAsync($"/api/workspaces/{id}/invitations/{invitationId}");
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        // The second cancel is a 400 with this exact message.
        Assert.Equal("invitation is cannot be cancelled", await MessageAsync(again));
        // int.MaxValue is used as an id that no invitation has, giving 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/workspaces/{id}/invitations/{int.MaxValue}")).StatusCode);
    }

    [Fact]
    public async Task A_user_switches_to_a_workspace_only_as_its_member()
    {
        var admin = await app.LoginAsync();
        var id = (await CreateWorkspaceAsync(admin, Unique("ws"))).GetProperty("id").GetString()!;
        var user = await NewUserAsync();

        // Asking for a workspace token as a non-member is a 400 with this message, not a 403.
        var refused = await user.Client.GetAsync($"/api/tokens/workspaces/{id}");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("You are not a member of this workspace.", await MessageAsync(refused));

        (await admin.PostAsJsonAsync($"/api/workspaces/{id}/members", new { user_ids = new[] { user.Id } })).EnsureSuccessStatusCode();
        // Once the user is a member, the same route returns a token for that workspace.
        var token = (await user.Client.GetFromJsonAsync<JsonElement>($"/api/tokens/workspaces/{id}")).GetProperty("token").GetString();

        var switched = app.CreateClient();
        // A separate client carries only the switched token, so the profile below reflects that
        // token alone.
        switched.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(id, (await switched.GetFromJsonAsync<JsonElement>("/api/identity/profile")).GetProperty("current_workspace_id").GetString());

        // a membership that is not joined (status 0) gives no workspace token
        await using (var conn = new NpgsqlConnection(app.ConnectionString))
        {
            // Writing status 0 straight into workspace_users leaves the membership row in place
            // but not joined.
            await conn.OpenAsync();
            await new NpgsqlCommand($"UPDATE workspace_users SET status = 0 WHERE workspace_id = '{id}' AND user_id = '{user.Id}'", conn).ExecuteNonQueryAsync();
        }
        // With that status the token route refuses again, even though the row exists.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.Client.GetAsync($"/api/tokens/workspaces/{id}")).StatusCode);

        // a removed member refreshes to a token without the workspace, a disabled user to none
        (await admin.DeleteAsync($"/api/workspaces/{id}/members/{user.Id}")).EnsureSuccessStatusCode();
        // The refresh is sent with the switched token after the user was removed from the
        // workspace.
        var refreshed = app.CreateClient();
        refreshed.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await (await switched.PostAsync("/api/tokens/refresh", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        // The refreshed token's profile has an empty current_workspace_id, so the workspace was
        // dropped from it.
        Assert.Equal("", (await refreshed.GetFromJsonAsync<JsonElement>("/api/identity/profile")).GetProperty("current_workspace_id").GetString());
        (await admin.PostAsync($"/api/admin/users/{user.Id}/disable", null)).EnsureSuccessStatusCode();
        // After the account is disabled, the same switched token can no longer refresh at all.
        Assert.Equal(HttpStatusCode.Unauthorized, (await switched.PostAsync("/api/tokens/refresh", null)).StatusCode);
    }

    [Fact]
    public async Task An_admin_lists_counts_creates_updates_disables_and_enables_workspaces()
    {
        var admin = await app.LoginAsync();
        var name = Unique("adminws");

        // The admin route answers with the created workspace's id at the top level.
        var created = await admin.PostAsJsonAsync("/api/admin/workspaces", new { name });
        created.EnsureSuccessStatusCode();
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        // Filtering with q set to the unique name must match exactly this one workspace.
        Assert.Equal(id, (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/workspaces?q={name}")).EnumerateArray().Single().GetProperty("id").GetString());
        // The count route returns a bare integer, which GetFromJsonAsync<int> reads directly.
        Assert.Equal(1, await admin.GetFromJsonAsync<int>($"/api/admin/workspaces-count?q={name}"));
        var stats = (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/workspaces/stats?q={name}")).EnumerateArray().Single();
        Assert.Equal("admin", stats.GetProperty("created_by_user_name").GetString());
        // The creator holds both built-in roles, and the check expects owner before admin in this
        // order, without sorting.
        Assert.Equal(["workspace-owner", "workspace-admin"], stats.GetProperty("users")[0].GetProperty("roles").EnumerateArray().Select(r => r.GetString()));

        (await admin.PutAsJsonAsync($"/api/admin/workspaces/{id}", new { name = name + "x", description = "by the admin" })).EnsureSuccessStatusCode();
        // The renamed workspace is found by its new name, and the admin's description is stored.
        Assert.Equal("by the admin", (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/workspaces?q={name}x")).EnumerateArray().Single().GetProperty("description").GetString());

        (await admin.PutAsync($"/api/admin/workspaces/{id}/disable", null)).EnsureSuccessStatusCode();
        // After disable the listing flags the workspace with is_disabled.
        Assert.True((await admin.GetFromJsonAsync<JsonElement>($"/api/admin/workspaces?q={name}")).EnumerateArray().Single().GetProperty("is_disabled").GetBoolean());
        // The isDisabled filter combines with q, so the count is 1 only for this workspace.
        Assert.Equal(1, await admin.GetFromJsonAsync<int>($"/api/admin/workspaces-count?q={name}&isDisabled=true"));

        (await admin.PutAsync($"/api/admin/workspaces/{id}/enable", null)).EnsureSuccessStatusCode();
        // Enabling clears the flag, and the same filtered count drops to 0.
        Assert.Equal(0, await admin.GetFromJsonAsync<int>($"/api/admin/workspaces-count?q={name}&isDisabled=true"));
    }

    [Fact]
    public async Task The_admin_workspace_routes_refuse_a_user_without_the_admin_permission()
    {
        var user = await NewUserAsync();

        // The array starts all three requests before any of them is awaited, so they run at once
        // and are checked one by one.
        foreach (var call in new[]
                 {
                     user.Client.GetAsync("/api/admin/workspaces"),
                     user.Client.PostAsJsonAsync("/api/admin/workspaces", new { name = Unique("ws") }),
                     user.Client.PutAsync("/api/admin/workspaces/any/disable", null)
                 })
        {
            // The disable call names "any", which is not a workspace id, and is still refused with
            // 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await call).StatusCode);
        }
    }
}
