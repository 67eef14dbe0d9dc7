/*
 * Exposes two read-only endpoints: one queries LLM provider models through MediatR and maps them
 * to LlmProviderModel, the other returns the default model options built with the request's
 * localizer.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Models;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Controllers;

public class ProviderController : ApiController
{
    [HttpGet("/api/providers/llm")]
    [ProducesResponseType<IEnumerable<LlmProviderModel>>(StatusCodes.Status200OK)]
    public async Task<IActionResult> GetProviderModels([FromQuery] GetLlmProviderModelsQuery query)
    {
        // Client-supplied Limit and IsDisabled are overwritten, so at most 1000 models are
        // requested and IsDisabled is always false.
        query.Limit = 1000;
        query.IsDisabled = false;
        var models = (await Sender.Send(query)).Select(x => new LlmProviderModel()
        {
            Id = x.Id,
            Provider = x.Provider,
            ModelId = x.ModelId,
            ModelName = x.ModelName,
            IsDisabled = x.IsDisabled,
            Abilities = x.Abilities
        });
        
        return Ok(models);
    }
    
    [HttpGet("/api/providers/options")]
    [ProducesResponseType<LlmModelOptions>(StatusCodes.Status200OK)]
    public IActionResult GetProviders([FromServices] IStringLocalizer localizer)
    {
        return Ok(LlmModelOptions.GetDefault(localizer));
    }
}
