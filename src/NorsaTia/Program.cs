/*
 * Sets up logging and registers the application's services on the builder, builds the app and
 * initialises the database. It then adds middleware in a fixed order and maps the endpoints before
 * serving.
 */
using NorsaTia;
using NorsaTia.Data;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.License;
using NorsaTia.Security;
using NorsaTia.Templates;
using Serilog;
using Serilog.Events;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

builder.Configuration.AddSerilog("NorsaTia");
builder.Host.UseSerilog();

builder.Services.RegisterAppSettings(builder.Configuration);
builder.Services.RegisterServicesByLifetime();
builder.Services.AddServices(builder.Configuration);
builder.Services.AddIdentity(builder.Configuration);
builder.Services.ConfigureUseArgon2Password<ApplicationUser>();
builder.Services.AddRedisCache(builder.Configuration);
builder.Services.AddSSE(builder.Configuration);
builder.Services.AddFileServer(builder.Configuration);
builder.Services.AddLicense();
builder.Services.AddEventConsumers(builder.Configuration);
builder.Services.AddAppTemplates(builder.Configuration);
builder.Services.AddJobs(builder.Configuration);

var app = builder.Build();
ServicesHelper.Services = app.Services;

await ApplicationDbContext.InitDatabaseAsync(app);

// The exception middleware comes first so that it wraps everything added after it. Authentication
// must precede authorization so the user is known when policies run.
app.UseMiddleware<ExceptionMiddleware>();
app.UseSerilogRequestLogging(options =>
{
    options.EnrichDiagnosticContext = LogExtensions.EnrichFromRequest;
    options.GetLevel = LogExtensions.GetLevel(LogEventLevel.Verbose, "/api/sse");
});
app.UseResponseCompression();
// The directory is created if missing, because PhysicalFileProvider throws when its root does not
// exist.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Directory.CreateDirectory("wwwroot").FullName) });
app.UseSwagger();
app.UseAuthentication();
app.UseAuthorization();
app.UseSSE(builder.Configuration);
app.UseJobs(builder.Configuration);
app.MapControllers();
app.MapTemplateEndpoint();

app.Run();
