/*
 * Fetches the Swagger documents from the shared app and checks their shape: the v1 document lists
 * the token route and a workspace-create schema with no current-user field, and admin routes sit
 * in a separate admin document.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class OpenApiTests(AppFixture app)
{
    [Fact]
    public async Task The_document_lists_the_routes_and_leaves_out_the_current_user()
    {
        var document = await app.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json");

        Assert.True(document.GetProperty("paths").TryGetProperty("/api/tokens", out _));
        var workspace = document.GetProperty("components").GetProperty("schemas")
            .GetProperty("CreateWorkspaceCommandDto").GetProperty("properties");
        Assert.True(workspace.TryGetProperty("name", out _));
        // Neither a current_user_id nor a user property may appear beside name.
        Assert.False(workspace.TryGetProperty("current_user_id", out _));
        Assert.False(workspace.TryGetProperty("user", out _));

        var admin = await app.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/admin/swagger.json");
        Assert.True(admin.GetProperty("paths").TryGetProperty("/api/admin/users", out _));
    }
}
