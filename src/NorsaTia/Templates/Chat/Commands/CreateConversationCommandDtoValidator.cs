/*
 * Declares FluentValidation rules for conversation creation, generic over any type derived from
 * CreateConversationCommandDto so that subclasses inherit them and can add their own.
 */
using FluentValidation;
using NorsaTia.Entities;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

public class CreateConversationCommandDtoValidator<T> : AbstractValidator<T> where T : CreateConversationCommandDto
{
    public CreateConversationCommandDtoValidator()
    {
        RuleFor(x => x.Title).MaximumLength(50);
        RuleFor(x => x.Description).MaximumLength(500);
        RuleFor(x => x.Settings).NotNull().When(x => x.Scene is ConversationScene.Preview or ConversationScene.Smart);
        // Plugin settings are accepted only for Preview, and every other scene must leave them
        // null.
        RuleFor(x => x.PluginSettings).Null().When(x => x.Scene is not ConversationScene.Preview);
    }
}
