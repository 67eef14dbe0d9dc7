/*
 * Provides admin endpoints for listing, counting, creating, updating, password-resetting,
 * disabling and enabling user accounts. Each one turns its input into an identity query or command
 * dispatched through Sender, and route ids are written onto commands so the URL decides which user
 * is affected.
 */
using NorsaTia.Application.Identity.Commands;
using NorsaTia.Application.Identity.Queries;
using NorsaTia.Infrastructure.Identity;
using Microsoft.AspNetCore.Mvc;

namespace NorsaTia.Application.Admin
{
    [Route("/api/admin")]
    public class AdminUsersController:AdminController
    {
        [HttpGet("users")]
        public async Task<IActionResult> GetUsers([FromQuery] GetUsersQuery query)
        {
            var users = await Sender.Send(query);
            return Ok(users);
        }

        [HttpGet("users-count")]
        public async Task<IActionResult> GetUsersCount([FromQuery] GetUsersCountQuery query)
        {
            var count = await Sender.Send(query);
            return Ok(count);
        }

        [HttpPost("users")]
        public async Task<IActionResult> CreateUser([FromBody] CreateUserCommand command)
        {
            // Accounts created by an admin always skip email verification, overriding whatever the
            // body sent for this flag.
            command.SkipEmailVerification = true;   
            var id = await Sender.Send(command);

            return Ok(id);
        }

        [HttpPut("users/{id}")]
        public async Task<IActionResult> UpdateUser([FromRoute] string id, [FromBody] UpdateUserCommand command)
        {
            // The route id replaces any UserId in the body before the command is sent, and the
            // password reset below does the same.
            command.UserId = id;
            await Sender.Send(command); 

            return Ok();
        }

        [HttpPost("users/{id}/reset-password")]
        public async Task<IActionResult> ResetPassword([FromRoute] string id, [FromBody] ResetPasswordCommand command)
        {
            command.UserId = id;
            await Sender.Send(command);
            return Ok();
        }

        [HttpPost("users/{id}/disable")]
        public async Task<IActionResult> DisableUser([FromRoute] string id)
        {
            var command = new DisableUserCommand { UserId = id };
            await Sender.Send(command);
            return Ok();
        }

        [HttpPost("users/{id}/enable")]
        public async Task<IActionResult> EnableUser([FromRoute] string id)
        {
            // Enabling maps to ActivateUserCommand, the counterpart of DisableUserCommand. Both
            // are POSTs that carry only the route id.
            var command = new ActivateUserCommand { UserId = id };
            await Sender.Send(command);
            return Ok();
        }
    }
}
