/*
 * Runs every registered FluentValidation validator for the request before the handler, collects
 * their failures and throws a ValidationException carrying them; the handler runs only when no
 * failure is reported.
 */
using FluentValidation;
using MediatR;

namespace NorsaTia.Behaviours;

public class RequestValidationBehavior<TRequest, TResponse>(IEnumerable<IValidator<TRequest>> validators) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull, IBaseRequest
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var result = new List<FluentValidation.Results.ValidationFailure>();

        // Validators run one after another, and all of them run even after an earlier one fails.
        foreach (var v in validators)
        {
            var r = await v.ValidateAsync(request, cancellationToken);
            if (!r.IsValid)
            {
                result.AddRange(r.Errors);
            }
        }

        var failures = result.Where(f => f != null).ToList();

        if (failures.Count != 0)
        {
            throw new ValidationException(failures);
        }

        return await next();
    }
}
