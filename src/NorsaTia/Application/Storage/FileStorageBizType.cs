/*
 * Purposes a stored file can serve, from avatars and logos to chat files, knowledge-base documents
 * and SVG icons; numbering starts at 1, so 0 matches no member.
 */
using NorsaTia.Application.Storage;
using NorsaTia.Application.Workspaces;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Storage;

public enum FileStorageBizType
{
    UserAvatar = 1,
    WorkspaceLogo = 2,
    AppIcon = 3,
    ChatFile = 4,
    KbDocument = 5,
    KbContentImage = 6,
    ExtensionIconSvg = 7,
    ChatIconSvg = 8
}
