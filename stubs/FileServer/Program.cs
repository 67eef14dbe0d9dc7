// Stand-in for the remote file server that RemoteFileService (src/NorsaTia/Files/Services) calls when FileServerUrl is set.
// It answers the two routes that service uses, keeping the files in a folder of this machine:
//  - POST /api/files/upload (multipart: file, category) stores the file and answers
//    {"id","name","url_path":"/api/files/<category>/<id><ext>","group":"<category>"};
//  - GET /api/files/{path} streams a stored file back.
// When AuthToken is set, both refuse a request whose Authorization header is not that token.
// Start: dotnet run --project stubs/FileServer -- --urls http://127.0.0.1:5198 --Root /tmp/files --AuthToken secret
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5198");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var root = Path.GetFullPath(app.Configuration["Root"] ?? Path.Combine(Path.GetTempPath(), "file-server"));
var token = app.Configuration["AuthToken"];

app.Use((ctx, next) => string.IsNullOrEmpty(token) || ctx.Request.Headers.Authorization == token
    ? next()
    : Results.Unauthorized().ExecuteAsync(ctx));

app.MapPost("/api/files/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return Results.BadRequest("file is missing");
    var category = form["category"].ToString();
    var id = Guid.NewGuid().ToString("N");
    var relative = Path.Combine(category, id + Path.GetExtension(file.FileName).ToLowerInvariant());
    var path = Path.GetFullPath(Path.Combine(root, relative));
    if (!path.StartsWith(root + Path.DirectorySeparatorChar)) return Results.BadRequest("bad category");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    await using (var target = File.Create(path)) await file.CopyToAsync(target);
    return Results.Json(new { id, name = file.FileName, url_path = "/api/files/" + relative.Replace('\\', '/'), group = category });
});

app.MapGet("/api/files/{**path}", (string path) =>
{
    var full = Path.GetFullPath(Path.Combine(root, path));
    return full.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(full)
        ? Results.File(full, "application/octet-stream")
        : Results.NotFound();
});

app.Run();
