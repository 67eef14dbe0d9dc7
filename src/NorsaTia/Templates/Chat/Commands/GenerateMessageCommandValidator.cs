/*
 * Validates generate-message commands with FluentValidation: the generic base requires non-empty
 * Content for any GenerateMessageCommandDto subtype, and both command validators inherit that rule
 * and add non-empty AppId and ConversationId.
 */
using NorsaTia.Templates.Chat.Models;
using FluentValidation;

namespace NorsaTia.Templates.Chat.Commands;

/// <summary>
/// Generic over T so each subclass keeps the Content rule while its own rules see the concrete
/// command type.
/// </summary>
public class GenerateMessageCommandDtoValidator<T> : AbstractValidator<T> where T : GenerateMessageCommandDto
{
    public GenerateMessageCommandDtoValidator()
    {
        RuleFor(x => x.Content).NotEmpty();
    }
}

public class GenerateMessageCommandValidator : GenerateMessageCommandDtoValidator<GenerateMessageCommand>
{
    public GenerateMessageCommandValidator()
    {
        RuleFor(x => x.AppId).NotEmpty();
        RuleFor(x => x.ConversationId).NotEmpty();
    }

}

public class GenerateStreamMessageCommandValidator : GenerateMessageCommandDtoValidator<GenerateStreamMessageCommand>
{
    public GenerateStreamMessageCommandValidator()
    {
        RuleFor(x => x.AppId).NotEmpty();
        RuleFor(x => x.ConversationId).NotEmpty();
    }
}
