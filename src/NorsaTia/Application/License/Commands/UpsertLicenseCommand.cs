/*
 * MediatR request with no result value that carries license content and its key, the same pair
 * that CheckLicenseCommand carries.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Attributes;
using EzGrid.License;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.License.Commands;

[RequestLogger(false)]
public class UpsertLicenseCommand : IRequest
{
    public string Content { get; set; }
    public string Key { get; set; }
}
