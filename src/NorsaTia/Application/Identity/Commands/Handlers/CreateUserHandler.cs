/*
 * Registers a new user only after a license check confirms there is room for one more user. The
 * license check is sent through MediatR as its own command. Once it passes, the request fields are
 * copied into a registration request and the identity service's wrapped result is returned
 * unchanged.
 */
using NorsaTia.Services;
using MediatR;
using NorsaTia.Infrastructure.Wrapper;
using NorsaTia.Infrastructure.Identity.Requests;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Application.License.Commands;

namespace NorsaTia.Application.Identity.Commands.Handlers;

public class CreateUserHandler : IRequestHandler<CreateUserCommand, IResult<string>>
{
    private readonly IIdentityService identityService;
    private readonly ISender sender;

    public CreateUserHandler(IIdentityService identityService, ISender sender)
    {
        this.identityService = identityService;
        this.sender = sender;
    }

    public async Task<IResult<string>> Handle(CreateUserCommand request, CancellationToken cancellationToken)
    {
        //检查授权许可中支持的最大用户数
        var checkLicense = await sender.Send(new CheckLicenseCommand { AddUserCount = 1 });
        if (!checkLicense.IsValid)
        {
            // The first reported license error becomes the precondition message, and registration
            // is never attempted.
            throw new PreconditionException(checkLicense.Errors.First());
        }

        // A missing Origin is sent as an empty string, because the registration call takes a
        // non-null origin.
        return await identityService.RegisterAsync(new RegisterUserRequest()
        {
            UserName = request.UserName,
            DisplayName = request.DisplayName,
            Email = request.Email,
            Password = request.Password,
            WorkspaceId = request.WorkspaceId
        }, request.Origin ?? "", request.SkipEmailVerification);
    }
}
