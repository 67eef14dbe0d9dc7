/*
 * Contract for an app template: key, name and description, route registration, named resource
 * links and the model ability keys it lists.
 */
using Microsoft.AspNetCore.Routing;
using NorsaTia.Entities;
using System.Collections.Generic;

namespace NorsaTia.Templates;

public interface IAppTemplate
{
    public string Key { get; }
    public string Name { get; }
    public string Description { get; }

    void AddRoutes(IEndpointRouteBuilder app);

    Dictionary<string, ResourceLink> ResourceLinks { get; }

    string[] ModelAbilities { get; }
}
