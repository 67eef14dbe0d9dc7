/*
 * FluentValidation rules for adding an LLM provider. Name, endpoint and type must be non-empty,
 * and the type must equal the Key of one of the providers in the default model options. Each rule
 * reports a localized message under an llm: key.
 */
using NorsaTia.Application.Admin.Llm;
using NorsaTia.Application.Admin.Llm.Commands.Validators;
using NorsaTia.Services;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Validators;

public class AddLlmProviderCommandValidator
    : FluentValidation.AbstractValidator<AddLlmProviderCommand>
{
    public AddLlmProviderCommandValidator(IStringLocalizer localizer)
    {
        var options = LlmModelOptions.GetDefault(localizer);

        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer["llm:name_required"]);
        RuleFor(x => x.Endpoint).NotEmpty().WithMessage(localizer["llm:endpoint_required"]);
        RuleFor(x => x.Type).NotEmpty().WithMessage(localizer["llm:type_required"]);
        // Separate from the NotEmpty rule above, so an empty type fails both rules and produces
        // two messages.
        RuleFor(x => x.Type)
            .Must(x => options.Providers.Any(p => p.Key == x))
            .WithMessage(localizer["llm:provider_not_found"]);
    }
}
