/*
 * Validation rules for updating a provider model. Id, model name, abilities and provider must be
 * non-empty, and every listed ability must match the Key of an ability in the default model
 * options.
 */
using NorsaTia.Application.Admin.Llm;
using NorsaTia.Application.Admin.Llm.Commands.Validators;
using NorsaTia.Services;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Validators;

public class UpdateLlmProviderModelCommandValidator
    : FluentValidation.AbstractValidator<UpdateLlmProviderModelCommand>
{
    public UpdateLlmProviderModelCommandValidator(IStringLocalizer localizer)
    {
        var options = LlmModelOptions.GetDefault(localizer);

        RuleFor(x => x.Id).NotEmpty().WithMessage(localizer["llm:id_required"]);
        RuleFor(x => x.ModelName).NotEmpty().WithMessage(localizer["llm:model_name_required"]);
        RuleFor(x => x.Abilities).NotEmpty().WithMessage(localizer["llm:abilities_required"]);
        RuleFor(x => x.Provider).NotEmpty().WithMessage(localizer["llm:provider_required"]);
        // Checked per element, exactly as when a model is added: one unknown ability key fails the
        // command even when the other keys are valid.
        RuleForEach(x => x.Abilities).Must(x => options.Abilities.Any(a => a.Key == x)).WithMessage(localizer["llm:ability_not_found"]);
    }
}
