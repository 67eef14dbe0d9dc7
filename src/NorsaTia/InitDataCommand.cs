/*
 * Seeds an installation. The request carries the first account's credentials and an initial
 * workspace; its handler creates that user, gives it a system-admin role carrying a permissions
 * claim, then sends a workspace-creation command on the user's behalf. The steps run in that order
 * because the role assignment needs the stored user and the workspace command needs the user's id.
 * If user creation fails, the errors are logged and the handler stops before any role or workspace
 * work.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using NorsaTia.Application.Workspaces.Commands;
using NorsaTia.Infrastructure.Identity;
using FluentScheduler;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace NorsaTia;

/// <summary>
/// Deserialized from JSON using the snake-case names given on each property. Every string defaults
/// to empty rather than null, and Workspace defaults to an empty instance.
/// </summary>
public class InitDataCommand : IRequest
{
    [JsonPropertyName("account")] public string Account { get; init; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; init; } = string.Empty;
    [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = string.Empty;
    [JsonPropertyName("workspace")] public InitWorkspace Workspace { get; init; } = new();
}

public class InitWorkspace
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
}

public class InitDataCommandHandler : IRequestHandler<InitDataCommand>
{
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<InitDataCommandHandler> _logger;
    private readonly ISender _sender;

    public InitDataCommandHandler(
        UserManager<ApplicationUser> userManager,
        RoleManager<ApplicationRole> roleManager,
        ILogger<InitDataCommandHandler> logger,
        ISender sender)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _logger = logger;
        _sender = sender;
    }

    public async Task Handle(InitDataCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Initialize user");

        var userId = string.Empty;

        // The seeded account is created already confirmed and activated.
        var newUser = new ApplicationUser
        {
            UserName = request.Account, Email = request.Email,
            DisplayName = request.DisplayName,
            EmailConfirmed = true, IsActivated = true
        };

        var createUserResult = await _userManager.CreateAsync(newUser, request.Password);
        if (!createUserResult.Succeeded)
        {
            _logger.LogError("Failed to create user: {@Errors}", createUserResult.Errors);
            return;
        }

        // The Id is read from the instance after CreateAsync succeeds, and the user is then
        // reloaded by that id for the role call.
        userId = newUser.Id;
        var user = await _userManager.FindByIdAsync(userId);

        _logger.LogInformation("Initialize user role");
        // The create result is not checked; the role is looked up by name afterwards rather than
        // taken from this call.
        await _roleManager.CreateAsync(new ApplicationRole("system-admin", "System admin"));
        var roleAdmin = await _roleManager.FindByNameAsync("system-admin");
        // The claim, of type permissions with value norsatia.*, is attached to the role, not
        // directly to the user.
        await _roleManager.AddClaimAsync(roleAdmin!, new Claim("permissions", "norsatia.*"));
        await _userManager.AddToRoleAsync(user!, "system-admin");

        _logger.LogInformation("Init workspace");

        // CurrentUserId ties the new workspace to the seeded user. The cancellation token is
        // passed only to this Send, not to the Identity calls above.
        var commandWorkspace = new CreateWorkspaceCommand
        {
            Name = request.Workspace.Name,
            Description = request.Workspace.Description,
            CurrentUserId = userId
        };
        await _sender.Send(commandWorkspace, cancellationToken);

        _logger.LogInformation("Initialization complete!");
    }
}
