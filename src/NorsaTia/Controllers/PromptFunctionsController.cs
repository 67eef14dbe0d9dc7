/*
 * Serves GET /api/prompt-functions, which returns an empty list of PromptFunctionModel items with
 * status 200.
 */
using NorsaTia.Models;
using Microsoft.AspNetCore.Mvc;

namespace NorsaTia.Controllers;

public class PromptFunctionsController : ApiController
{
    [HttpGet("/api/prompt-functions")]
    [ProducesResponseType<IEnumerable<PromptFunctionModel>>(StatusCodes.Status200OK)]
    public IActionResult Index()
    {
        List<PromptFunctionModel> prompts = [];
        return Ok(prompts);
    }
}
