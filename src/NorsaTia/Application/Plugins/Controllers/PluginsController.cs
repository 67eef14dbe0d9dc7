/*
 * Serves HTTP endpoints that list, read, create, update and delete agent plugins for the caller's
 * workspace, plus a fixed JSON schema for prompt plugins. Reads and deletes query
 * ApplicationDbContext directly. Create and update check the command's CurrentWorkspaceId and then
 * hand the command to Sender. A plugin is readable when it belongs to the current workspace or has
 * Global level. Deletion is narrower: the plugin must belong to the current workspace, and the
 * caller must be a workspace admin or owner or be the plugin's creator.
 */
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;
using NorsaTia.Application.Plugins.Commands;
using NorsaTia.Application.Plugins.Models;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Plugins.Controllers;

public class PluginsController : ApiController
{
    [HttpGet("/api/plugins")]
    [ProducesResponseType(typeof(List<PluginModel>), 200)]
    public async Task<IActionResult> GetPlugins([FromQuery] AgentPluginLevel? level,
        [FromQuery] AgentPluginStatus? status, [FromQuery] AgentPluginType? type, [FromQuery] string? keyword,
        [FromServices] ApplicationDbContext db)
    {
        // Base scope for the list: plugins of the current workspace plus every Global plugin from
        // any workspace. AsNoTracking fits because the results are only projected and returned.
        var query = db.AgentPlugins
            .AsNoTracking()
            .Where(w => w.WorkspaceId == CurrentWorkspaceId || w.Level == AgentPluginLevel.Global);

        // Each optional filter is ANDed onto the base scope, so a Level filter can only narrow it
        // and never widens it beyond the current workspace and Global plugins.
        if (level.HasValue)
        {
            query = query.Where(s => s.Level == level);
        }

        if (status.HasValue)
        {
            query = query.Where(s => s.Status == status);
        }

        if (type.HasValue)
        {
            query = query.Where(s => s.Type == type);
        }

        // A whitespace-only keyword is treated as absent. Otherwise only names containing the
        // keyword pass.
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query = query.Where(s => s.Name.Contains(keyword));
        }

        // Newest first by CreatedOn. Entities are mapped to PluginModel through FromDomain, so the
        // response shape is whatever that mapper produces.
        var result = await query.OrderByDescending(x => x.CreatedOn).Select(s => PluginModel.FromDomain(s))
            .ToListAsync();
        return Ok(result);
    }

    [HttpGet("/api/plugins/{id}")]
    [ProducesResponseType(typeof(PluginModel), 200)]
    public async Task<IActionResult> GetPlugin(Guid id, [FromServices] ApplicationDbContext db)
    {
        var plugin = await db.AgentPlugins.FindAsync(id);
        // The same visibility rule as the list. A plugin from another workspace that is not Global
        // gets 404 rather than 403, so the response does not reveal that the id exists.
        if (plugin is null || (plugin.WorkspaceId != CurrentWorkspaceId && plugin.Level != AgentPluginLevel.Global))
        {
            return NotFound();
        }

        return Ok(PluginModel.FromDomain(plugin));
    }

    /// <summary>
    /// Returns the raw AgentPlugin entity instead of PluginModel, so every property of the entity
    /// is serialized. It uses the same visibility check as GetPlugin.
    /// </summary>
    [HttpGet("/api/plugins/{id}/detail")]
    [ProducesResponseType(typeof(AgentPlugin), 200)]
    public async Task<IActionResult> GetPluginDetail(Guid id, [FromServices] ApplicationDbContext db)
    {
        var plugin = await db.AgentPlugins.FindAsync(id);
        if (plugin is null || (plugin.WorkspaceId != CurrentWorkspaceId && plugin.Level != AgentPluginLevel.Global))
        {
            return NotFound();
        }

        return Ok(plugin);
    }


    [HttpPost("/api/plugins")]
    [ProducesResponseType(typeof(Guid), 201)]
    public async Task<IActionResult> CreatePlugin([FromBody] CreatePluginCommand command)
    {
        // A missing or whitespace-only workspace on the command yields 403 before anything is
        // sent.
        if (command.CurrentWorkspaceId.IsNullOrWhiteSpace())
        {
            return Forbid();
        }

        var pluginId = await Sender.Send(command);
        // 201 with a Location of /api/plugins/{id} and the new id as the body.
        return Created($"/api/plugins/{pluginId}", pluginId);
    }

    [HttpPut("/api/plugins/{id}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> UpdatePlugin(Guid id, [FromBody, AutoValidateNever] UpdatePluginCommand command)
    {
        if (command.CurrentWorkspaceId.IsNullOrWhiteSpace())
        {
            return Forbid();
        }

        // The route id overwrites any Id in the body, so the URL alone decides which plugin is
        // updated.
        command.Id = id;
        await Sender.Send(command);
        return NoContent();
    }

    [HttpDelete("/api/plugins/{id}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeletePlugin(Guid id, [FromServices] ApplicationDbContext db)
    {
        // Checks run in this order: 403 without a workspace, then 404 if the plugin is missing or
        // outside the workspace, then the permission check.
        if (CurrentWorkspaceId.IsNullOrWhiteSpace())
        {
            return Forbid();
        }

        var plugin = await db.AgentPlugins.FindAsync(id);
        // Unlike the read endpoints, Global plugins owned by another workspace are not matched
        // here. For example, a Global plugin from workspace B that is visible from workspace A
        // returns 404 on delete from A.
        if (plugin is null || plugin.WorkspaceId != CurrentWorkspaceId)
        {
            return NotFound();
        }

        // Holding either the workspace-admin or the workspace-owner role in the current workspace
        // grants delete rights over any plugin in that workspace.
        var hasPermission = await db.WorkspaceUsers.AnyAsync(w =>
            w.WorkspaceId == CurrentWorkspaceId && w.UserId == CurrentUserId &&
            (w.Roles.Contains("workspace-admin") || w.Roles.Contains("workspace-owner")));

        // Without one of those roles, only the user recorded in CreatedBy may delete the plugin.
        // Everyone else gets 403.
        if (!hasPermission && plugin.CreatedBy != CurrentUserId)
        {
            return Forbid();
        }

        db.AgentPlugins.Remove(plugin);
        await db.SaveChangesAsync();

        return NoContent();
    }

    [HttpGet("/api/plugins-schemas/prompt-yaml")]
    public IActionResult GetPromptYamlSchema()
    {
        // A fixed JSON Schema draft-07 document returned as application/json. It describes a
        // prompt plugin definition and requires name, template, template_format (handlebars or
        // semantic-kernel), description and output_variable. Within execution_settings.default,
        // temperature is required.
        return Content(@"{
  ""$schema"": ""http://json-schema.org/draft-07/schema#"",
  ""title"": ""Prompt Plugin Schema"",
  ""type"": ""object"",
  ""properties"": {
    ""name"": {
      ""description"": ""The name of the function"",
      ""type"": ""string""
    },
    ""template"": {
      ""description"": ""The prompt template of the function"",
      ""type"": ""string""
    },
    ""template_format"": {
      ""description"": ""The format of the prompt template"",
      ""type"": ""string"",
      ""enum"": [""handlebars"", ""semantic-kernel""]
    },
    ""description"": {
      ""description"": ""The description of the function"",
      ""type"": ""string""
    },
    ""input_variables"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""properties"": {
          ""name"": {
            ""description"": ""The name of the input variable"",
            ""type"": ""string""
          },
          ""description"": {
            ""description"": ""The description of the input variable"",
            ""type"": ""string""
          },
          ""default"": {
            ""description"": ""The default value of the input variable"",
            ""type"": [""string"", ""number"", ""boolean"", ""object"", ""array""]
          },
          ""is_required"": {
            ""description"": ""Whether the input variable is required"",
            ""type"": ""boolean""
          }
        },
        ""required"": [""name"", ""description""]
      }
    },
    ""output_variable"": {
      ""type"": ""object"",
      ""properties"": {
        ""description"": {
          ""type"": ""string""
        }
      },
      ""required"": [""description""]
    },
    ""execution_settings"": {
      ""type"": ""object"",
      ""properties"": {
        ""default"": {
          ""type"": ""object"",
          ""properties"": {
            ""model_id"": {
              ""description"": ""The model id of LLM"",
              ""type"": ""string""
            },
            ""temperature"": {
              ""description"": ""The temperature of LLM model for completion"",
              ""type"": ""number""
            },
            ""top_p"": {
              ""description"": ""The top_p of LLM model for completion"",
              ""type"": ""number""
            },
            ""presence_penalty"": {
              ""description"": ""The presence_penalty of LLM model for completion"",
              ""type"": ""number""
            },
            ""frequency_penalty"": {
              ""description"": ""The frequency_penalty of LLM model for completion"",
              ""type"": ""number""
            },
            ""max_tokens"": {
              ""description"": ""The max_tokens of LLM model for completion"",
              ""type"": ""number""
            },
            ""stop_sequences"": {
              ""description"": ""The stop_sequences of LLM model for completion"",
              ""type"": ""array"",
              ""items"": {
                ""type"": ""string""
              }
            }
          },
          ""required"": [""temperature""]
        }
      }
    }
  },
  ""required"": [
    ""name"",
    ""template"",
    ""template_format"",
    ""description"",
    ""output_variable""
  ]
}
", contentType: "application/json");
    }
}
