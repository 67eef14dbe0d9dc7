/*
 * Empty MediatR request with no result value; it carries no data for whoever handles it.
 */
using System.Text.Json;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Attributes;
using EzGrid.License;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OpenAI;

namespace NorsaTia.Application.License.Commands;

[RequestLogger(false)]
public class SyncLicenseCommand : IRequest
{
}
