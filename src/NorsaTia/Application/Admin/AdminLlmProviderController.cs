/*
 * Exposes admin HTTP endpoints for managing LLM providers and their models. Each action turns
 * route, query or body input into a query or command and dispatches it through the inherited
 * Sender, then wraps the handler's result in a 200 response. The controller holds no state of its
 * own, and lookup, persistence and any rules live in the handlers. Route ids are copied onto
 * commands, so the URL names the record being changed. Only the set-default actions attach the
 * caller's identity to the command before sending it.
 */
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;
using NorsaTia.Application.Admin.Llm.Commands;
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Entities;
using NorsaTia.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaTia.Application.Admin
{
    /// <summary>
    /// Every route below sits under /api/admin/llm, so the model list is GET /api/admin/llm/models
    /// and a provider's enable switch is PUT /api/admin/llm/providers/{id}/enable.
    /// </summary>
    [Route("/api/admin/llm")]
    public class AdminLlmProviderController:AdminController
    {
        [HttpGet("models")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<LlmProviderModelInfo>))]
        public async Task<IActionResult> GetModelsAsync([FromQuery] GetLlmProviderModelsQuery query)
        {
            // The query's fields are bound from the query string, and the handler's list is
            // returned unchanged as the body.
            var models = await Sender.Send(query);

            return Ok(models);
        }

        [HttpGet("models-count")]
        [ProducesResponseType(200, Type = typeof(int))]
        public async Task<IActionResult> GetModelsCountAsync([FromQuery] GetLlmProviderModelsCountQuery query)
        {
            // Takes its own query type from the query string and returns the handler's integer
            // count as the body.
            var count = await Sender.Send(query);

            return Ok(count);
        }

        [HttpPost("models")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]  
        public async Task<IActionResult> AddModelAsync([FromBody] AddLlmProviderModelCommand command)
        {
            // Returns whatever identifier the handler hands back for the new model.
            var id = await Sender.Send(command);

            return Ok(id);
        }

        [HttpPut("models/{id}")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> UpdateModelAsync([FromRoute] string id, [FromBody, AutoValidateNever] UpdateLlmProviderModelCommand command)
        {
            // AutoValidateNever skips automatic body validation at binding time, which would run
            // before this line. The route id is then written onto the command, overwriting any Id
            // sent in the body, before the command is dispatched.
            command.Id = id;
            var modelId = await Sender.Send(command);

            return Ok(modelId);
        }

        [HttpDelete("models/{id}")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> DeleteModelAsync([FromRoute] string id)
        {
            // Deletion needs only the route id, so the command is built here instead of being
            // bound from a body.
            var command = new DeleteLlmProviderModelCommand() { Id = id };

            var modelId = await Sender.Send(command);

            return Ok(modelId);
        }

        [HttpPut("models/{id}/disable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> DisableModelAsync([FromRoute] string id)
        {
            // Disable and enable share one status command and differ only in the IsDisabled flag,
            // which is true here and false in the enable action.
            var command = new UpdateLlmProviderModelStatusCommand() { Id = id, IsDisabled = true };

            var modelId = await Sender.Send(command);

            return Ok(modelId);
        }

        [HttpPut("models/{id}/enable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> EnableModelAsync([FromRoute] string id)
        {
            var command = new UpdateLlmProviderModelStatusCommand() { Id = id, IsDisabled = false };

            var modelId = await Sender.Send(command);

            return Ok(modelId);
        }


        [HttpPut("models/{id}/default-chat")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> SetDefaultChatModelAsync([FromRoute] string id)
        {
            var command = new SetDefaultLlmChatModelCommand() { Id = id };

            // Only the set-default commands carry the caller's ClaimsPrincipal, attached before
            // Send so the handler receives it along with the id. The action answers with an empty
            // 200 instead of an id.
            command.SetCurrentUser(this.User);

            await Sender.Send(command);

            return Ok();
        }

        [HttpPut("models/{id}/default-embedding")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> SetDefaultEmbeddingModelAsync([FromRoute] string id)
        {
            var command = new SetDefaultLlmEmbeddingModelCommand() { Id = id };
            command.SetCurrentUser(this.User);

            await Sender.Send(command);

            return Ok();
        }

        [HttpPut("models/{id}/default-tts")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> SetDefaultTtsModelAsync([FromRoute] string id)
        {
            var command = new SetDefaultLlmTtsModelCommand() { Id = id };
            command.SetCurrentUser(this.User);

            await Sender.Send(command);

            return Ok();
        }

        [HttpPut("models/{id}/default-stt")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> SetDefaultSttModelAsync([FromRoute] string id)
        {
            var command = new SetDefaultLlmSttModelCommand() { Id = id };
            command.SetCurrentUser(this.User);

            await Sender.Send(command);

            return Ok();
        }


        [HttpGet("providers")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<LlmProviderInfoModel>))]
        public async Task<IActionResult> GetProvidersAsync([FromQuery] GetLlmProvidersQuery query)
        {
            // Mirrors the model list: input comes from the query string and the handler's result
            // is returned as is.
            var providers = await Sender.Send(query);

            return Ok(providers);
        }

        [HttpGet("providers-count")]
        [ProducesResponseType(200, Type = typeof(int))]
        public async Task<IActionResult> GetProvidersCountAsync([FromQuery] GetLlmProvidersCountQuery query)
        {
            var count = await Sender.Send(query);

            return Ok(count);
        }

        [HttpPost("providers")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> AddProviderAsync([FromBody] AddLlmProviderCommand command)
        {
            var id = await Sender.Send(command);

            return Ok(id);
        }

        [HttpPut("providers/{id}")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> UpdateProviderAsync([FromRoute] string id, [FromBody, AutoValidateNever] UpdateLlmProviderCommand command)
        {
            // Follows the same order as the model update: validation is skipped at binding, the
            // route id overwrites the body's Id, and then the command is sent.
            command.Id = id;
            var providerId = await Sender.Send(command);

            return Ok(providerId);
        }

        [HttpDelete("providers/{id}")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> DeleteProviderAsync([FromRoute] string id)
        {
            var command = new DeleteLlmProviderCommand() { Id = id };

            var providerId = await Sender.Send(command);

            return Ok(providerId);
        }

        [HttpPut("providers/{id}/disable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> DisableProviderAsync([FromRoute] string id)
        {
            // Sends the provider status command with IsDisabled set to true. The enable action
            // below sends the same command with false.
            var command = new UpdateLlmProviderStatusCommand() { Id = id, IsDisabled = true };

            var providerId = await Sender.Send(command);

            return Ok(providerId);
        }

        [HttpPut("providers/{id}/enable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> EnableProviderAsync([FromRoute] string id)
        {
            var command = new UpdateLlmProviderStatusCommand() { Id = id , IsDisabled = false };

            var providerId = await Sender.Send(command);

            return Ok(providerId);
        }

        [HttpPut("providers/{id}/default")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> SetDefaultProviderAsync([FromRoute] string id)
        {
            var command = new SetDefaultLlmProviderCommand() { Id = id };
            // As with the default-model actions, the caller's identity is attached before sending
            // and no id is returned.
            command.SetCurrentUser(this.User);

            await Sender.Send(command);

            return Ok();
        }

        [HttpPost("providers/init")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> InitProvidersAsync(InitLlmModelSettingsCommand command)
        {
            // The handler returns a two-item tuple, with Item1 becoming Success and Item2 becoming
            // Message in an anonymous body. A failed initialisation therefore still answers 200,
            // with Success set to false.
            var result = await Sender.Send(command);

            return Ok(new { Success = result.Item1, Message = result.Item2 });
        }


    }
}
