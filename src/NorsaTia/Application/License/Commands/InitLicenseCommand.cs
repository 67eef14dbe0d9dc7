/*
 * Empty MediatR request with no fields and no result value.
 */
using NorsaTia.Infrastructure.Attributes;
using MediatR;

namespace NorsaTia.Application.License.Commands;

[RequestLogger(false)]
public class InitLicenseCommand : IRequest
{
}
