/*
 * Returns every registered IAppTemplate, ordered by Key and projected to AppTemplateModel with its
 * key, name, description and model abilities.
 */
using NorsaTia.Models;
using NorsaTia.Templates;
using Microsoft.AspNetCore.Mvc;

namespace NorsaTia.Controllers;

public class TemplatesController : ApiController
{
    [HttpGet("/api/templates")]
    [ProducesResponseType<IEnumerable<AppTemplateModel>>(StatusCodes.Status200OK)]
    public IActionResult GetTemplates([FromServices] IEnumerable<IAppTemplate> templates)
    {
        // Ordering by Key gives a stable list regardless of registration order.
        var list = templates.OrderBy(x => x.Key).Select(s => new AppTemplateModel
        {
            Key = s.Key,
            Name = s.Name,
            Description = s.Description,
            ModelAbilities = s.ModelAbilities
        });

        return Ok(list);
    }
}
