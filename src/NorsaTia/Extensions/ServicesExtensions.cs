/*
 * Registers the application's data access, web, validation, mediator, actor and Swagger services.
 * Dapper is configured through process-wide static settings: underscore-aware name matching and
 * JSON type handlers. EF Core uses Npgsql with snake-case naming, and controllers and minimal APIs
 * share the same snake-case JSON settings. MediatR handlers and ordered pipeline components come
 * from the NorsaTia assemblies already loaded. A single actor system serves one lazily spawned
 * root DefaultActor.
 */
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorsaTia.Actors;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Infrastructure.Attributes;
using NorsaTia.Jobs;
using NorsaTia.Services;
using NorsaTia.Validation;
using NorsaTia.Filters;
using NorsaTia.Infrastructure;
using NorsaTia.Swagger;
using Dapper;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.WebEncoders;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using FluentValidation;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Configuration;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Enums;
using MediatR;
using MediatR.Pipeline;
using FluentScheduler;
using Proto;
using Proto.DependencyInjection;
using NorsaTia.Application.Memory.Services;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;

namespace NorsaTia.Extensions;

public static class ServicesExtensions
{
    public static IServiceCollection AddServices(this IServiceCollection services, IConfiguration config)
    {
        // This Dapper setting is static and applies to every query in the process, so a column
        // such as user_name maps to a UserName property.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        // Each handler makes Dapper route parameters and results of that type through
        // JsonTypeHandler.
        SqlMapper.AddTypeHandler(new JsonTypeHandler<AiAppSettings>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<AppContextSettings>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<AppPluginSettings>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<JsonDocument>());
        SqlMapper.AddTypeHandler(new JsonTypeHandler<AgentPluginFunctionModel>());

        services.AddHttpContextAccessor();
        services.AddSingleton<IStringLocalizer, JsonStringLocalizer>();
        services.AddSingleton<IdGenerator>();
        services.Configure<NorsaTia.Application.Admin.Llm.Commands.LlmSettings>(config.GetSection("LlmProviderSettings"));
        // Tables and columns use snake case, and EF migrations are recorded in
        // "__ef_migrations_history".
        services.AddDbContext<ApplicationDbContext>(options => options
            .UseNpgsql(config.GetConnectionString("Default"), x => x.MigrationsHistoryTable("__ef_migrations_history"))
            .UseSnakeCaseNamingConvention());

        services.AddControllers(options =>
            {
                // RequestCurrentUserResolver runs as a global filter on every controller action.
                options.Filters.Add<RequestCurrentUserResolver>();
                // Non-nullable reference properties are not treated as implicitly required, which
                // leaves requiredness to the validators.
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            })
            .AddJsonOptions(options => UseSnakeCase(options.JsonSerializerOptions));
        // Minimal API endpoints get the same snake-case JSON settings as controllers.
        services.ConfigureHttpJsonOptions(options => UseSnakeCase(options.SerializerOptions));
        services.AddFluentValidationAutoValidation(c =>
        {
            // With built-in model validation disabled, FluentValidation is the only source of
            // validation errors, reported through the custom result factory.
            c.DisableBuiltInModelValidation = true;
            c.OverrideDefaultResultFactoryWith<FluentValidationAutoValidationResultFactory>();
        });
        services.AddValidatorsFromAssembly(Assembly.GetExecutingAssembly());
        services.AddMediatorServices();

        services.AddScoped<IMemoryService, DefaultMemoryService>();
        // The actor system is bound to the root provider, so the props from DI() resolve
        // DefaultActor from it. Because DefaultActor is transient, each spawn gets a new instance.
        services.AddSingleton(sp => new ActorSystem().WithServiceProvider(sp));
        services.AddTransient<DefaultActor>();
        // The spawned actor's PID is registered as a singleton, so the actor is spawned on first
        // resolution and that same PID is shared afterwards.
        services.AddSingleton(sp => sp.GetRequiredService<ActorSystem>().Root.Spawn(
            sp.GetRequiredService<ActorSystem>().DI().PropsFor<DefaultActor>()));

        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new() { Title = "NorsaTia", Version = "1.0" });
            c.SwaggerDoc("admin", new() { Title = "NorsaTia admin", Version = "1.0" });
            // An API without a group goes into "v1" and group "admin" into "admin". Any other
            // group name matches neither document.
            c.DocInclusionPredicate((document, api) => document == (api.GroupName ?? "v1"));
            c.SchemaFilter<SwaggerExcludeSchemaFilter>();
        });

        return services;
    }

    /// <summary>
    /// Only the naming policy, encoder and reference handler are copied from
    /// SnakeCaseJsonOptions.Instance; all other settings keep their existing values.
    /// </summary>
    private static void UseSnakeCase(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = SnakeCaseJsonOptions.Instance.PropertyNamingPolicy;
        options.Encoder = SnakeCaseJsonOptions.Instance.Encoder;
        options.ReferenceHandler = SnakeCaseJsonOptions.Instance.ReferenceHandler;
    }

    private static IServiceCollection AddMediatorServices(
        this IServiceCollection services)
    {
        // Only assemblies already loaded when this runs are scanned: those whose full name starts
        // with "NorsaTia", plus the executing assembly.
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(em => em.FullName != null 
                         && (em.FullName.StartsWith("NorsaTia") || em == Assembly.GetExecutingAssembly()))
            .ToArray();
        
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssemblies(assemblies);
            
            cfg.RegisterMediatorOpenPipelines(assemblies);
        });

        return services;
    }
    
    /// <summary>
    /// Components are registered in sorted order, and MediatR runs them in registration order.
    /// Generic type definitions are added as open types, and concrete closed types directly.
    /// </summary>
    private static MediatRServiceConfiguration RegisterMediatorOpenPipelines(this MediatRServiceConfiguration cfg, params Assembly[] assemblies)
    {
        // Ensure pipelines are only registered for non-abstract classes
        var types = assemblies.SelectMany(em => em.GetTypes()).Where(t => t.IsClass && !t.IsAbstract);

        // A type qualifies if any of its interfaces has the given generic definition. Types are
        // sorted by ServiceOrderAttribute.Order, with 0 when the attribute is absent, then by full
        // name. For example, Order -1 comes before unattributed types, which come before Order 5,
        // and ties are broken alphabetically.
        IEnumerable<Type> GetOrderedTypes(Type type) => types
            .Where(em => em.GetInterfaces().Any(im => im.IsGenericType && im.GetGenericTypeDefinition() == type))
            .Select(ty => new {Type = ty, Order = ty.GetCustomAttribute<ServiceOrderAttribute>()?.Order ?? default})
            .OrderBy(em => em.Order)
            .ThenBy(em => em.Type.FullName)
            .Select(em => em.Type);
        
        foreach (var type in GetOrderedTypes(typeof(IRequestPreProcessor<>)))
        {
            if (type.IsGenericType)
            {
                cfg.AddOpenRequestPreProcessor(type);
            }
            else
            {
                cfg.AddRequestPreProcessor(type);
            }
        }

        foreach (var type in GetOrderedTypes(typeof(IRequestPostProcessor<,>)))
        {
            if (type.IsGenericType)
            {
                cfg.AddOpenRequestPostProcessor(type);
            }
            else
            {
                cfg.AddRequestPostProcessor(type);
            }
        }

        // Pipeline behaviors wrap handlers, and the order set above decides how they nest.
        foreach (var type in GetOrderedTypes(typeof(IPipelineBehavior<,>)))
        {
            if (type.IsGenericType)
            {
                cfg.AddOpenBehavior(type);
            }
            else
            {
                cfg.AddBehavior(type);
            }
        }

        // Stream behaviors follow the same ordering rule for streaming requests.
        foreach (var type in GetOrderedTypes(typeof(IStreamPipelineBehavior<,>)))
        {
            if (type.IsGenericType)
            {
                cfg.AddOpenStreamBehavior(type);
            }
            else
            {
                cfg.AddStreamBehavior(type);
            }
        }

        return cfg;
    }
}
