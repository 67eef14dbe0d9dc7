/*
 * Replaces the automatic validation response with a 400 result whose body carries status_code,
 * message and the full errors dictionary.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Configuration;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Enums;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Results;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace NorsaTia.Validation;

public class FluentValidationAutoValidationResultFactory : IFluentValidationAutoValidationResultFactory
{
    public IActionResult CreateActionResult(ActionExecutingContext context, ValidationProblemDetails? validationProblemDetails)
    {
        int statusCode = 400;
        // The message is the first error text of the first field, falling back to the problem
        // detail; with no problem details both message and errors are null.
        string? message = validationProblemDetails?.Errors.First().Value.FirstOrDefault() ?? validationProblemDetails?.Detail;
        return new BadRequestObjectResult(new
        {
            status_code = statusCode,
            message = message,
            errors = validationProblemDetails?.Errors
        });
    }
}
