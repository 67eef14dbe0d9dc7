/*
 * Derives a plugin's function list from its body and stores it in Metadata. OpenApi bodies are
 * parsed as an OpenAPI document, with one entry per operation. JavaScript bodies go through the
 * same Parse extension the handlers use, with one entry per returned kernel function. Native
 * plugins keep their metadata as is. When validate is set, every derived function must have a
 * non-blank name. The create and update handlers call it after the entity fields are set, so the
 * metadata is built from the body being saved.
 */
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using Microsoft.SemanticKernel.Plugins.OpenApi;
using NorsaTia.SemanticKernel;

namespace NorsaTia.Application.Plugins.Commands;

public static class PluginMetadataFiller
{
    public static async Task FillMetadataAsync(AgentPlugin plugin, bool validate = false)
    {
        switch (plugin.Type)
        {
            case AgentPluginType.OpenApi:
                // A null body leaves Metadata untouched, so on update the previous function list
                // survives.
                if (plugin.Body != null)
                {
                    var openApiDocumentParser = new OpenApiDocumentParser();
                    // The body is encoded as UTF-8 bytes because the parser reads from a stream;
                    // parse failures propagate whether or not validate is set.
                    using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(plugin.Body));
                    // Each operation becomes one API function. An operation without an id gets an
                    // empty name, which fails validation. The return description and schema come
                    // from the first response entry, or are null when there are none.
                    var apiList = (await openApiDocumentParser.ParseAsync(stream)).Operations.Select((s) => new AgentPluginFunctionModel
                    {
                        Name = s.Id ?? String.Empty,
                        Description = s.Description,
                        IsApi = true,
                        IsMcp = false,
                        Parameters = s.Parameters.Select(p => new AgentPluginFunctionParameter
                        {
                            Name = p.Name,
                            Description = p.Description,
                            Schema = p.Schema,
                            DefaultValue = p.DefaultValue,
                            IsRequired = p.IsRequired,
                        }).ToArray(),
                        ReturnParameters = new AgentPluginFunctionReturnParameter
                        {
                            Description = s.Responses.FirstOrDefault().Value?.Description,
                            Schema = s.Responses.FirstOrDefault().Value?.Schema
                        }
                    }).ToArray();

                    if (validate)
                    {
                        ValidateMetadata(apiList);
                    }

                    plugin.Metadata = new AgentPluginMetadata
                    {
                        FunctionList = apiList
                    };
                }
                break;
            case AgentPluginType.JavaScript:
                if (plugin.Body != null)
                {
                    // Load the plugin definition from the body
                    var functions = plugin.Body.Parse();
                    // A function counts as API or MCP when its metadata carries an "_api" or
                    // "_mcp" key; the key's value is not read.
                    var fs = functions.Select((s) => new AgentPluginFunctionModel
                    {
                        Name = s.Name,
                        Description = s.Description,
                        IsApi = s.Metadata.AdditionalProperties.ContainsKey("_api"),
                        IsMcp = s.Metadata.AdditionalProperties.ContainsKey("_mcp"),
                        Parameters = s.Metadata.Parameters.Select(p => new AgentPluginFunctionParameter
                        {
                            Name = p.Name,
                            Description = p.Description,
                            Schema = p.Schema,
                            DefaultValue = p.DefaultValue,
                            IsRequired = p.IsRequired,
                        }).ToArray(),
                        ReturnParameters = new AgentPluginFunctionReturnParameter
                        {
                            Description = s.Metadata.ReturnParameter.Description,
                            Schema = s.Metadata.ReturnParameter.Schema
                        }
                    }).ToArray();
                    if (validate)
                    {
                        ValidateMetadata(fs);
                    }
                    plugin.Metadata = new AgentPluginMetadata
                    {
                        FunctionList = fs
                    };
                }
                break;
            case AgentPluginType.Native:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private static void ValidateMetadata(IEnumerable<AgentPluginFunctionModel> functions)
    {
        foreach (var fn in functions)
        {
            // The check stops at the first blank name, so later functions are not checked and the
            // caller never assigns the new metadata.
            if (fn.Name.IsNullOrWhiteSpace())
            {
                throw new Infrastructure.Exceptions.PreconditionException("Function name is required");
            }
        }
    }
}
