/*
 * Builds the Entity Framework Core model over PostgreSQL for the identity tables and the
 * application entities, and prepares the database at startup. Model building runs the base
 * identity setup, declares the vector extension, renames the identity tables, then applies the
 * entity configuration classes. InitDatabaseAsync checks the connection, ensures the vector
 * extension exists, migrates, and sends the license and model-setting init commands. It then seeds
 * from init.json only while no user exists. Each failure it handles is logged and ends the process
 * with exit code 1.
 */
using System.Reflection;
using System.Text.Json;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Identity;
using Dapper;
using FileInfo = NorsaTia.Entities.FileInfo;
using NorsaTia.Application.License.Commands;
using NorsaTia.Application.Admin.Llm.Commands;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;
using System.IO;

namespace NorsaTia.Data;

public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
    :IdentityDbContext<ApplicationUser, ApplicationRole, string>(options)
{
    public DbSet<AppInfo> Apps { get; set; }
    public DbSet<FavoriteApp> FavoriteApps { get; set; }
    public DbSet<Workspace> Workspaces { get; set; }
    public DbSet<WorkspaceRole> WorkspaceRoles { get; set; }
    public DbSet<WorkspaceUser> WorkspaceUsers { get; set; }
    public DbSet<WorkspaceUserInvitation> WorkspaceInvitations { get; set; }
    public DbSet<UserAction> UserActions { get; set; }
    public DbSet<MemoryCollection> MemoryCollections { get; set; }
    public DbSet<MemoryContent> MemoryContents { get; set; }
    public DbSet<FileInfo> Files { get; set; }
    public DbSet<VerificationCode> VerificationCodes { get; set; }
    public DbSet<AgentPlugin> AgentPlugins { get; set; }
    public DbSet<LicenseInfo> LicenseInfos { get; set; }
    public DbSet<UserAccessToken> UserAccessTokens { get; set; }
    public DbSet<ThirdParty> ThirdParties { get; set; }
    public DbSet<LlmProviderModelInfo> LlmProviderModels { get; set; }
    public DbSet<LlmProviderInfo> LlmProviders { get; set; }
    public DbSet<LlmConfig> LlmConfigs { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Must come first: it adds the identity entity types whose table names BuildAspNetIdentity
        // then rewrites.
        base.OnModelCreating(modelBuilder);
        // Puts the vector extension into the model so that migrations create it too.
        modelBuilder.HasPostgresExtension("vector");
        modelBuilder.BuildAspNetIdentity();
        // Picks up every IEntityTypeConfiguration in this assembly, such as the AgentPlugin,
        // FavoriteApp, AppInfo and FileInfo classes.
        modelBuilder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());
    }
    
    // one logger factory for every context, not a new one (never disposed) for each
    private static ILoggerFactory? _loggerFactory;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {

        // The builder adds no providers, so EF Core log messages go nowhere; sensitive data
        // logging is switched off as well.
        var loggerFactory = _loggerFactory ??= LoggerFactory.Create(builder =>
        {
        });

        optionsBuilder
            .UseLoggerFactory(loggerFactory)
            .EnableSensitiveDataLogging(false);
    }

    internal static async Task InitDatabaseAsync(WebApplication app)
    {
        // Apply database migration automatically. Note that this approach is not
        // recommended for production scenarios. Consider generating SQL scripts from
        // migrations instead.
        using var scope = app.Services.CreateScope();
        // Resolving from a scope lets the scoped DbContext be disposed when the method returns.
        var provider = scope.ServiceProvider;
        var logger = provider.GetRequiredService<ILogger<Program>>();
        var dbContext = provider.GetRequiredService<ApplicationDbContext>();
        var sender = provider.GetRequiredService<ISender>();
        
        // CanConnect reports false rather than throwing when the server is unreachable;
        // Environment.Exit never returns, so no later step runs without a connection.
        if (!dbContext.Database.CanConnect())
        {
            logger.LogError("Database connection failed");
            Environment.Exit(1);
        }
        
        var connection = dbContext.Database.GetDbConnection();
        
        // Dapper runs this raw query on the context's connection, opening it if it is closed;
        // EXISTS yields one boolean, so creation is tried only when the extension is absent.
        if (!await connection.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT * FROM pg_extension WHERE extname = 'vector')"))
        {
            logger.LogInformation("Create vector extension ...");
            try
            {
                await connection.ExecuteAsync(
                    "CREATE EXTENSION IF NOT EXISTS vector");
            }
            catch
            {
                logger.LogError("Failed to create vector extension, please contact the administrator of the database");
                Environment.Exit(1);
            }
        }
        
        try
        {
            // Migration comes before the init commands so their tables exist. Those two commands
            // are sent on every start, and only after them does an existing user end the method
            // and skip the seeding below.
            await dbContext.Database.MigrateAsync();
            await sender.Send(new InitLicenseCommand());
            await sender.Send(new InitLlmModelSettingsCommand());
            if (await dbContext.Users.AnyAsync())
            {
                logger.LogDebug("Database already initialized, skip init ...");
                return;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while migrating or initializing the database");
            Environment.Exit(1);
        }

        logger.LogInformation("read init data");
        try
        {
                var filePath = Path.Combine(AppContext.BaseDirectory, "init.json");
            var json = await File.ReadAllTextAsync(filePath);
            // Default options match JSON property names to InitDataCommand members
            // case-sensitively.
            var data = JsonSerializer.Deserialize<InitDataCommand>(json);
            // Environment.Exit in each check below stops the process, which is why later lines can
            // use data and data.Workspace without further null checks.
            if (data == null)
            {
                logger.LogError("init data is null");
                Environment.Exit(1);
            }

            if (data.Account.IsNullOrWhiteSpace())
            {
                logger.LogError("account is not allowed to be empty");
                Environment.Exit(1);
            }

            if (data.Password.IsNullOrWhiteSpace())
            {
                logger.LogError("password is not allowed to be empty");
                Environment.Exit(1);
            }
            
            if (data.Email.IsNullOrWhiteSpace())
            {
                logger.LogError("email is not allowed to be empty");
                Environment.Exit(1);
            }
            
            if (data.DisplayName.IsNullOrWhiteSpace())
            {
                logger.LogError("display name is not allowed to be empty");
                Environment.Exit(1);
            }

            if (data.Workspace == null)
            {
                logger.LogError("workspace is not allowed to be null");
                Environment.Exit(1);
            }
            
            if (data.Workspace.Name.IsNullOrWhiteSpace())
            {
                logger.LogError("workspace name is not allowed to be empty");
                Environment.Exit(1);
            }
            // Any exception from the handler of this request, like one from reading or parsing the
            // file, lands in the catch below.
            await sender.Send(data);
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while reading or deserializing the init data, please check the init.json file");
            Environment.Exit(1);
        }
    }

}
