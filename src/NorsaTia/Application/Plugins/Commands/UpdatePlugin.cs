/*
 * Validates plugin update commands. It requires an Id, limits field lengths and checks the enum
 * values, and it refuses Native types and Global levels. The code name must start with a letter,
 * and Body is needed only when Status is Published.
 */
using NorsaTia.Entities;
using NorsaTia.Models;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Plugins.Commands;

public class UpdatePluginCommandValidator : AbstractValidator<UpdatePluginCommand>
{
    public UpdatePluginCommandValidator(IStringLocalizer t)
    {

        RuleFor(x => x.Id).NotEmpty();
        // "my_plugin1" passes, while "1plugin" and "my-plugin" fail; the custom message attaches
        // only to the Matches rule.
        RuleFor(x => x.CodeName).NotEmpty()
            .MaximumLength(200).Matches(@"^[a-zA-Z][a-zA-Z0-9_]*$").WithMessage(t["The code name format is incorrect"]);
        RuleFor(x => x.Name).NotEmpty()
            .MaximumLength(200);
        RuleFor(x => x.Description)
            .MaximumLength(500);
        RuleFor(x => x.Status).IsInEnum();
        RuleFor(x => x.Type).IsInEnum().NotEqual(AgentPluginType.Native).WithMessage(t["Native plugins are not allowed to be modified"]);
        RuleFor(x => x.Level).IsInEnum().NotEqual(AgentPluginLevel.Global).WithMessage(t["Global plugins are not allowed to be modified"]);
        RuleFor(x => x.AppId).MaximumLength(64);
        // When gates NotEmpty, so drafts may have an empty Body; this message is not localized.
        RuleFor(x => x.Body).NotEmpty().When(command => command.Status == AgentPluginStatus.Published).WithMessage("Body is required");
    }
}
