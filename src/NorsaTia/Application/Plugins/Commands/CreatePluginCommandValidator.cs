/*
 * Declares the FluentValidation rules for plugin creation. They cover format and length limits,
 * enum ranges, bans on the Native type and the Global level, a body for published plugins, and a
 * database check that a workspace-level code name is unused.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Plugins.Commands;

public class CreatePluginCommandValidator : AbstractValidator<CreatePluginCommand>
{
    private readonly ApplicationDbContext _db;
    public CreatePluginCommandValidator(
        IStringLocalizer t,
        ApplicationDbContext db,
        ISender sender)
    {
        _db = db;
        // The pattern needs a leading letter, then letters, digits or underscores: "get_weather2"
        // passes, while "2fetch" and "get-weather" fail. WithMessage here replaces only the
        // Matches error.
        RuleFor(x => x.CodeName!).NotEmpty().MaximumLength(200).Matches(@"^[a-zA-Z][a-zA-Z0-9_]*$").WithMessage(t["The code name format is incorrect"]);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.Description).MaximumLength(500);
        RuleFor(x => x.Status).IsInEnum();
        RuleFor(x => x.Type).IsInEnum().NotEqual(AgentPluginType.Native).WithMessage(t["Native plugins are not allowed to be created"]);
        RuleFor(x => x.Level).IsInEnum().NotEqual(AgentPluginLevel.Global).WithMessage(t["Global plugins are not allowed to be created"]);
        RuleFor(x => x.AppId).MaximumLength(64);
        RuleFor(x => x.Body).NotEmpty().When(command => command.Status == AgentPluginStatus.Published).WithMessage("Body is required");

        // Uniqueness is queried only for Workspace-level plugins and only within the caller's
        // workspace, so the same code name may exist in other workspaces.
        RuleFor(x => x.CodeName!)
            .MustAsync(NoSameCodeNameForWorkspace)
            .When(x => x.Level == AgentPluginLevel.Workspace)
            .WithMessage(t["Plugin with the same code name already exists"]);
    }

    private async Task<bool> NoSameCodeNameForWorkspace(CreatePluginCommand cmd,
        string codeName,
        CancellationToken cancellationToken = default)
    {
        return !await _db.AgentPlugins.AsNoTracking()
            .Where(w => w.CodeName == codeName && w.WorkspaceId == cmd.CurrentWorkspaceId)
            .AnyAsync(cancellationToken);
    }
}
