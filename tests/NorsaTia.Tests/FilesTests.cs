/*
 * Exercises file storage end to end: uploads to /api/storage/upload, reading files back with and
 * without authentication, image thumbnails, the checks the download endpoint makes on URLs, and
 * the two IFileService implementations. The biz field of an upload decides where the file is
 * served from and whether it is cut to a thumbnail. UploadAsync posts a multipart form and returns
 * the url from the response. Png and Size make and measure images with ImageSharp so thumbnail
 * sizes can be checked. The local service test writes into the fixture's data folder. The remote
 * test starts a separate file server process on its own folder and kills it afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaTia.Files;
using NorsaTia.Files.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class FilesTests(AppFixture app)
{
    [Fact]
    public async Task An_uploaded_file_is_read_back_with_the_same_bytes()
    {
        var client = await app.LoginToWorkspaceAsync();
        var bytes = Encoding.UTF8.GetBytes("file of the tests " + Guid.NewGuid());

        // ChatFile uploads are served from the authenticated storage route, unlike the avatars and
        // icons below.
        var url = await UploadAsync(client, bytes, "notes.txt", "text/plain", "ChatFile");

        Assert.StartsWith("/api/storage/files/", url);
        var read = await client.GetAsync(url);
        Assert.Equal(bytes, await read.Content.ReadAsByteArrayAsync());
        // script-src 'none' stops an uploaded file that is opened in a browser from running
        // scripts.
        Assert.Equal("script-src 'none'", read.Headers.GetValues("Content-Security-Policy").Single());
        // Without credentials, or with an invalid token in the query, the file is refused; the
        // next line shows a valid bearer token passed as ?token= is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync(url + "?token=expired")).StatusCode);
        Assert.Equal(bytes, await app.CreateClient().GetByteArrayAsync(url + "?token=" + client.DefaultRequestHeaders.Authorization!.Parameter));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/storage/files/no-such-file")).StatusCode);
    }

    [Fact]
    public async Task An_avatar_is_cut_to_a_square_thumbnail_served_from_assets_and_becomes_the_users_avatar()
    {
        var admin = await app.LoginToWorkspaceAsync();
        var member = await app.NewWorkspaceMemberAsync(admin);

        // The source is 300 by 200, and the 200 by 200 result shows the thumbnail is cut to the
        // shorter side.
        var url = await UploadAsync(member, Png(300, 200), "me.png", "image/png", "UserAvatar");

        Assert.StartsWith("/_assets/user-avatars/", url);
        // Read with an unauthenticated client, so /_assets files need no token.
        Assert.Equal((200, 200), Size(await app.CreateClient().GetByteArrayAsync(url)));
        var me = await member.GetFromJsonAsync<JsonElement>("/api/identity/profile");
        // Finds the member by account through the admin user list to check the avatar url stored
        // for the user.
        var users = await admin.GetFromJsonAsync<JsonElement>(
            "/api/admin/users?q=" + me.GetProperty("user_info").GetProperty("account").GetString());
        Assert.Equal(url, users[0].GetProperty("avatar_url").GetString());
        // An HTML file sent as WorkspaceLogo is refused with 400.
        var page = new MultipartFormDataContent { { new StringContent("<p>Logo</p>"), "file", "logo.html" }, { new StringContent("WorkspaceLogo"), "biz" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await member.PostAsync("/api/storage/upload", page)).StatusCode);
    }

    [Fact]
    public async Task An_app_icon_is_served_from_assets_and_listed_in_the_apps_history_avatars()
    {
        var client = await app.LoginToWorkspaceAsync();
        // Creates an app to own the icon; its id is sent as the form's data field.
        var created = await client.PostAsJsonAsync("/api/apps", new
        {
            name = "Iconic", description = "An app of the tests", template = "chat", status = 8,
            settings = new { }, context_settings = new { }, ui_data = new { }
        });
        var appId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // 40 by 60 gives 40 by 40, again cut to the shorter side.
        var url = await UploadAsync(client, Png(40, 60), "icon.png", "image/png", "AppIcon", appId);

        Assert.StartsWith("/_assets/app-icons/", url);
        Assert.Equal((40, 40), Size(await app.CreateClient().GetByteArrayAsync(url)));
        // The uploaded icon is the app's only history avatar.
        Assert.Equal([url], await client.GetFromJsonAsync<string[]>($"/api/apps/{appId}/history_avatars"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/apps/no-such-app/history_avatars")).StatusCode);
    }

    [Fact]
    public async Task The_templates_list_shows_the_registered_app_templates_and_prompt_functions_are_empty()
    {
        var client = await app.LoginAsync();

        var templates = await client.GetFromJsonAsync<JsonElement>("/api/templates");

        // The endpoint's list is compared in order with the registered IAppTemplate services
        // sorted by Key, so the endpoint has to return them in the same order.
        var registered = app.Services.GetServices<NorsaTia.Templates.IAppTemplate>().OrderBy(t => t.Key).ToList();
        Assert.Equal(registered.Select(t => t.Key), templates.EnumerateArray().Select(t => t.GetProperty("key").GetString()));
        Assert.Equal(registered.Select(t => t.Name), templates.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.Equal(0, (await client.GetFromJsonAsync<JsonElement>("/api/prompt-functions")).GetArrayLength());
    }

    /// <summary>
    /// The cases cover loopback names and addresses, private IPv4 ranges, link-local addresses and
    /// an IPv4-mapped IPv6 loopback; all must give the same 400 and message.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1/file.txt")]
    [InlineData("http://localhost/file.txt")]
    [InlineData("http://[::1]/file.txt")]
    [InlineData("http://10.1.2.3/file.txt")]
    [InlineData("http://172.20.0.1/file.txt")]
    [InlineData("http://192.168.0.1/file.txt")]
    [InlineData("http://169.254.169.254/file.txt")]
    [InlineData("http://[::ffff:127.0.0.1]/file.txt")]
    [InlineData("http://[fe80::1]/file.txt")]
    public async Task A_download_from_a_private_or_loopback_address_is_refused(string url)
    {
        var client = await app.LoginAsync();

        var response = await client.GetAsync("/api/download?url=" + Uri.EscapeDataString(url));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Downloading content from private IP addresses is not allowed",
            (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("value").GetString());
    }

    [Fact]
    public async Task A_download_without_an_http_url_is_refused()
    {
        var client = await app.LoginAsync();

        // Both an empty URL and a non-HTTP scheme produce the same empty-URL message.
        foreach (var url in new[] { "", "ftp://files.example.com/a.txt" })
        {
            var response = await client.GetAsync("/api/download?url=" + Uri.EscapeDataString(url));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("URL cannot be empty", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("value").GetString());
        }
    }

    [Fact]
    public async Task The_local_file_service_keeps_files_on_its_virtual_disk_and_makes_thumbnails()
    {
        var files = app.Services.GetRequiredService<IFileService>();
        Assert.IsType<LocalFileService>(files);
        var bytes = Encoding.UTF8.GetBytes("local " + Guid.NewGuid());

        // The file is named a.TXT and the saved path ends in .txt, so the extension is lowercased.
        // The docs_1/ prefix names the virtual disk that maps to the upload folder under the data
        // folder.
        var path = await files.SaveAsync(new MemoryStream(bytes), "a.TXT", "tests");

        Assert.StartsWith("docs_1/tests/", path);
        Assert.EndsWith(".txt", path);
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "upload", path["docs_1/".Length..])));
        Assert.Equal(bytes, await ReadAsync(await files.GetAsync(path)));
        // A path climbing out of the disk with .. and a path on an unknown disk both return null
        // instead of throwing.
        Assert.Null(await files.GetAsync("docs_1/../../outside.txt"));
        Assert.Null(await files.GetAsync("no_such_disk/a.txt"));

        var thumbnail = new MemoryStream();
        // A 300 by 200 source with size 64 gives a square 64 by 64 thumbnail.
        await app.Services.GetRequiredService<IImageThumbnailGenerator>()
            .CreateThumbnailAsync(new MemoryStream(Png(300, 200)), "image/png", thumbnail, 64);
        Assert.Equal((64, 64), Size(thumbnail.ToArray()));
    }

    [Fact]
    public async Task With_a_file_server_url_the_remote_file_service_saves_and_reads_through_the_server()
    {
        var folder = Path.Combine(app.DataFolder, "file-server");
        // The root folder and token passed on the command line match the settings given to
        // AddFileServer below.
        var (server, url) = await AppFixture.StartStandInAsync("FileServer", "/api/files/none",
            $"--Root \"{folder}\" --AuthToken token-of-the-tests");
        try
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FileServerUrl"] = url,
                ["FileServerAuthToken"] = "token-of-the-tests"
            }).Build();
            // Setting FileServerUrl makes AddFileServer register RemoteFileService in place of the
            // local one.
            var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config)
                .AddFileServer(config).BuildServiceProvider();
            var files = services.GetRequiredService<IFileService>();
            Assert.IsType<RemoteFileService>(files);
            var bytes = Encoding.UTF8.GetBytes("remote " + Guid.NewGuid());

            var path = await files.SaveAsync(new MemoryStream(bytes), "b.txt", "tests");

            // Remote paths start with a slash and carry no disk prefix; trimming the slash gives
            // the path under the server's root.
            Assert.StartsWith("/tests/", path);
            Assert.True(File.Exists(Path.Combine(folder, path.TrimStart('/'))));
            Assert.Equal(bytes, await ReadAsync(await files.GetAsync(path)));
        }
        finally
        {
            // Kills the server's whole process tree even when an assertion above has failed.
            server.Kill(true);
        }
    }

    private static async Task<string> UploadAsync(HttpClient client, byte[] bytes, string fileName, string contentType,
        string biz, string? data = null)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new(contentType);
        var form = new MultipartFormDataContent { { file, "file", fileName }, { new StringContent(biz), "biz" } };
        // data is added only when given, e.g. the app id for AppIcon.
        if (data != null) form.Add(new StringContent(data), "data");
        var response = await client.PostAsync("/api/storage/upload", form);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString()!;
    }

    private static byte[] Png(int width, int height)
    {
        // Every pixel gets one colour; only the dimensions matter to the tests.
        using var image = new Image<Rgba32>(width, height, new Rgba32(200, 40, 90));
        var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    private static (int, int) Size(byte[] bytes)
    {
        // Identify reads the image's width and height without decoding its pixels.
        var info = Image.Identify(bytes);
        return (info.Width, info.Height);
    }

    private static async Task<byte[]> ReadAsync(Stream stream)
    {
        // Disposes the stream from the file service once it has been copied.
        await using (stream)
        {
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            return copy.ToArray();
        }
    }
}
