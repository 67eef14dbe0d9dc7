/*
 * Applies the shared creation rules to CreateConversationCommand and also requires a non-empty
 * AppId.
 */
using FluentValidation;

namespace NorsaTia.Templates.Chat.Commands;

public class CreateConversationCommandValidator : CreateConversationCommandDtoValidator<CreateConversationCommand>
{
    public CreateConversationCommandValidator()
    {
        RuleFor(x => x.AppId).NotEmpty();
    }
}
