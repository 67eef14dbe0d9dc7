/*
 * MediatR request for a license check that returns a LicenseCheckResult, carrying license content,
 * key and optional counts to add.
 */
using NorsaTia.Infrastructure.Attributes;
using EzGrid.License;
using MediatR;

namespace NorsaTia.Application.License.Commands;

[RequestLogger(false)]
public class CheckLicenseCommand : RequestCurrentUser, IRequest<LicenseCheckResult>
{
    public string Content { get; set; }
    public string Key { get; set; }
    public int? AddUserCount { get; set; }
    public int? AddAppCount { get; set; }
    public int? AddWorkspaceCount { get; set; }
}
