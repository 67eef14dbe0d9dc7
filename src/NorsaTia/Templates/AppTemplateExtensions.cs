/*
 * Discovers app template types by reflection, lets each add its own services, registers each as an
 * IAppTemplate singleton, and later gives every registered template its own authorized route
 * group. AddAppTemplates must run at registration so that MapTemplateEndpoint can resolve the
 * templates when routes are built.
 */
using NorsaTia.Extensions;
using NorsaTia.Filters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace NorsaTia.Templates;

public static class AppTemplateExtensions
{
    /// <summary>
    /// 注册当前程序集中的应用模板
    /// </summary>
    public static void AddAppTemplates(this IServiceCollection services, IConfiguration config)
    {
        AddAppTemplates(services, config, Assembly.GetExecutingAssembly());
    }
    /// <summary>
    /// 注册指定程序集中的应用模板
    /// </summary>
    public static void AddAppTemplates(this IServiceCollection services, IConfiguration config, params Assembly[] assemblies)
    {
        // Only public, concrete types implementing IAppTemplate are taken, and the interface
        // itself is excluded.
        foreach (Type appType in assemblies.SelectMany(x => x.GetTypes().Where(t =>
        !t.IsAbstract && typeof(IAppTemplate).IsAssignableFrom(t) && t != typeof(IAppTemplate) && t.IsPublic
        )))
        {
            MethodInfo? configureServices = appType.GetMethod("ConfigureServices", BindingFlags.Static | BindingFlags.Public);
            // A template may declare a public static ConfigureServices(services, config); types
            // without one are still registered.
            configureServices?.Invoke(null, [services, config]);
            _ = services.AddSingleton(typeof(IAppTemplate), appType);
        }
    }



    public static IEndpointRouteBuilder MapTemplateEndpoint(this IEndpointRouteBuilder builder)
    {
        foreach (IAppTemplate template in builder.ServiceProvider.GetServices<IAppTemplate>())
        {
            // For a template whose Key is chat the group prefix is v1/chat/{app_id}; every route
            // in it runs the current-user filter and requires authorization.
            template.AddRoutes(builder
                .MapGroup("v1/" + template.Key + "/{app_id}")
                .AddEndpointFilter<RequestCurrentUserResolver>()
                .WithOpenApi()
                .WithTags("Template " + template.Key)
                .RequireAuthorization());
        }

        return builder;
    }
}
