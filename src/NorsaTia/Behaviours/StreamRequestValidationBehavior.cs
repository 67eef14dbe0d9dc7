/*
 * MediatR stream pipeline step. It runs every FluentValidation validator for the request and
 * throws one ValidationException carrying all failures. If there are none, it streams the
 * handler's items through unchanged.
 */
using FluentValidation;
using MediatR;

namespace NorsaTia.Behaviours;

public class StreamRequestValidationBehavior<TRequest, TResponse>(IEnumerable<IValidator<TRequest>> validators) : IStreamPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull, IStreamRequest<TResponse>
{
    public async IAsyncEnumerable<TResponse> Handle(TRequest request, StreamHandlerDelegate<TResponse> next, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var failures = new List<FluentValidation.Results.ValidationFailure>();

        // As an async iterator, this validation runs on the first MoveNextAsync, not when Handle
        // is called. Validators are awaited one after another.
        foreach (var v in validators)
        {
            var r = await v.ValidateAsync(request, cancellationToken);
            failures.AddRange(r.Errors);
        }

        if (failures.Count != 0)
        {
            throw new ValidationException(failures);
        }

        await foreach (var item in next().WithCancellation(cancellationToken))
        {
            yield return item;
        }
    }
}
