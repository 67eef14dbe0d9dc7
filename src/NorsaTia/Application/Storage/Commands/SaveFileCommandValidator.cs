/*
 * Rules for SaveFileCommand: the content type and temp path must be non-empty and the size
 * positive. Data is required only for the ExtensionIconSvg and ChatIconSvg business types.
 */
using FluentValidation;

namespace NorsaTia.Application.Storage.Commands;

public class SaveFileCommandValidator : AbstractValidator<SaveFileCommand> {
    public SaveFileCommandValidator() {
        RuleFor(x => x.ContentType).NotEmpty();
        RuleFor(x => x.FileSize).GreaterThan(0);
        RuleFor(x => x.TempFilePath).NotEmpty();
        RuleFor(x => x.Data).NotEmpty()
            .When(x => x.Biz is
                FileStorageBizType.ExtensionIconSvg
                or FileStorageBizType.ChatIconSvg);
    }
}
