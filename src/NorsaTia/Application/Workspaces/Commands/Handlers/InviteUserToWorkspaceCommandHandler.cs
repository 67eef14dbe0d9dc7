/*
 * Invites a person by email to a workspace. It checks the id, confirms the workspace exists and
 * the caller holds workspace-admin there, then stores a Pending invitation carrying a random code.
 * Finally it emails an HTML message with a join link built from the configured base URL and that
 * code. The invitation is saved before the mail is sent, so a mail failure leaves the stored
 * invitation in place.
 */
using System.Net;
using System.Text.Json;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Email;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Settings;
using NorsaTia.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class InviteUserToWorkspaceCommandHandler : IRequestHandler<InviteUserToWorkspaceCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    private readonly IMailService _email;
    private readonly ServerSettings _serverSettings;

    public InviteUserToWorkspaceCommandHandler(ApplicationDbContext db, IDateTime time, IMailService email, IOptions<ServerSettings> serverSettingsOptions)
    {
        _db = db;
        _time = time;
        _email = email;
        _serverSettings = serverSettingsOptions.Value;
    }

    public async Task Handle(InviteUserToWorkspaceCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.WorkspaceId))
        {
            throw new PreconditionException("Workspace id is required");
        }

        var workspace = await _db.Workspaces.FindAsync([request.WorkspaceId], cancellationToken);
        if (workspace == null)
        {
            throw new NotFoundException("The workspace is not found");
        }
        var currentWorkspaceMember = await _db.WorkspaceUsers.FirstOrDefaultAsync(w => w.UserId == request.CurrentUserId && w.WorkspaceId == request.WorkspaceId, cancellationToken);
        if (currentWorkspaceMember == null || !currentWorkspaceMember.Roles.Contains("workspace-admin"))
        {
            throw new NotFoundException("Permission denied");
        }

        var newInvite = new WorkspaceUserInvitation
        {
            Name = request.Name,
            Email = request.Email,
            WorkspaceId = request.WorkspaceId,
            InviterId = request.CurrentUserId,
            CreatedOn = _time.Now,
            Status = WorkspaceUserInvitationStatus.Pending,
            Code = GenerateInviteCode(),
        };

        _db.Add(newInvite);
        await _db.SaveChangesAsync(cancellationToken);

        // The code needs no URL escaping, because GenerateInviteCode strips the Base64 characters
        // that are not URL-safe.
        var inviteLink = _serverSettings.BaseUrl + "/join/?code=" + newInvite.Code;
        // The invitee name and the workspace name are HTML-encoded because both are stored text
        // placed inside the HTML body.
        var mailBody = $"<p>Hi {WebUtility.HtmlEncode(request.Name)},</p>" +
                       $"<p>You have been invited to join workspace {WebUtility.HtmlEncode(workspace.Name)}.</p>" +
                       $"<p>Click <a href=\"{inviteLink}\">here</a> to join.</p>";

        await _email.SendAsync(new MailRequest
        {
            To = request.Email,
            Subject = "You have been invited to join a workspace",
            Body = mailBody
        });
    }

    /// <summary>
    /// Encodes the 16 bytes of a new GUID as Base64, which gives 24 characters ending in two '='
    /// padding characters. Removing '=', '+' and '/' leaves a code of at most 22 characters, whose
    /// length can vary.
    /// </summary>
    private static string GenerateInviteCode()
    {
        return Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            .Replace("=", "")
            .Replace("+", "")
            .Replace("/", "");
    }
}
