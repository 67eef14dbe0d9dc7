/*
 * Serves admin HTTP endpoints under /api/admin that list, count, create, update, disable and
 * enable workspaces. Each one passes a request object to Sender, inherited from AdminController,
 * and returns 200 OK with its result. The stats endpoint also reads the injected
 * ApplicationDbContext to add the creator's name, owner and admin members, and an integration
 * flag.
 */
using NorsaTia.Application.Workspaces.Commands;
using NorsaTia.Application.Workspaces.Queries;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;

namespace NorsaTia.Application.Admin;

[Route("/api/admin")]
public class AdminWorkspaceController : AdminController
{
	[HttpGet("workspaces")]
	[ProducesResponseType(typeof(IEnumerable<Workspace>), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetWorkspaces([FromQuery] GetWorkspacesQuery query)
	{
		var workspaces = await Sender.Send(query);
		return Ok(workspaces);
	}
	[HttpGet("workspaces/stats")]
	[ProducesResponseType(typeof(IEnumerable<WorkspaceDto>), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetWorkspacesStats([FromQuery] GetWorkspacesQuery query, [FromServices] ApplicationDbContext db)
	{
		var workspaces = await Sender.Send(query);
		// This Select is deferred, so its database lookups run while the response is serialized:
		// one user lookup per workspace, one per listed member, and one ThirdParties check per
		// workspace.
		var workspaceStats = workspaces.Select(workspace => new WorkspaceDto
		{
			Id = workspace.Id,
			Name = workspace.Name,
			Description = workspace.Description,
			Avatar = workspace.Avatar,
			IsDisabled = workspace.IsDisabled,
			CreatedOn = workspace.CreatedOn,
            CreatedBy = workspace.CreatedBy,
            CreatedByUserName = db.Users.FirstOrDefault(u => u.Id == workspace.CreatedBy)?.UserName ?? "Unknown",
			Users = db.WorkspaceUsers.Where(u => u.WorkspaceId == workspace.Id && u.Roles.Any(r => r == "workspace-owner" || r == "workspace-admin")).ToList().Select(u =>
			{
				// A membership with no matching user row is still listed, with a null name,
				// display name and avatar.
				var user = db.Users.FirstOrDefault(user => user.Id == u.UserId);
                return new WorkspaceUserDto
				{
					Id = u.UserId,
					UserName = user?.UserName,
					UserDisplayName = user?.DisplayName,
					AvatarUrl = user?.AvatarUrl,
					Roles = u.Roles,
				};
            }).ToList(),
			IsIntegrated = db.ThirdParties.Any(i => i.WorkspaceId == workspace.Id && i.IsDisabled == false)
		});
		return Ok(workspaceStats);
	}

	[HttpGet("workspaces-count")]
	[ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetWorkspacesCount([FromQuery] GetWorkspacesCountQuery query)
	{
		var count = await Sender.Send(query);
		return Ok(count);
	}

	[HttpPost("workspaces")]
	[ProducesResponseType(typeof(Workspace), StatusCodes.Status200OK)]
	public async Task<IActionResult> CreateWorkspace([FromBody] CreateWorkspaceCommandDto command)
	{
		// The body DTO is turned into the command through ToCommand before dispatch.
		var createdWorkspace = await Sender.Send(command.ToCommand());
		return Ok(createdWorkspace);
	}

	[HttpPut("workspaces/{id}")]
	[ProducesResponseType(typeof(Workspace), StatusCodes.Status200OK)]
	public async Task<IActionResult> UpdateWorkspace([FromRoute] string id, [FromBody, AutoValidateNever] UpdateWorkspaceCommand command)
	{
		// The route id overwrites any Id sent in the body, and AutoValidateNever skips automatic
		// validation of that body.
		command.Id = id;
		await Sender.Send(command);
		return Ok();
	}

	[HttpPut("workspaces/{id}/disable")]
	[ProducesResponseType(StatusCodes.Status200OK)]
	public async Task<IActionResult> DisableWorkspace([FromRoute] string id)
	{
		// Disable and enable send the same command and differ only in the IsDisabled flag.
		await Sender.Send(new UpdateWorkspaceStatusCommand
		{
			Id = id,
			IsDisabled = true
		});
		return Ok();
	}

	[HttpPut("workspaces/{id}/enable")]
	[ProducesResponseType(StatusCodes.Status200OK)]
	public async Task<IActionResult> EnableWorkspace([FromRoute] string id)
	{
		await Sender.Send(new UpdateWorkspaceStatusCommand
		{
			Id = id,
			IsDisabled = false
		});
		return Ok();
	}
}
