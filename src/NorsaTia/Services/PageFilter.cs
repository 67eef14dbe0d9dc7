/*
 * Paging contract: Page selects which page to return and Limit sets how many items each page
 * holds.
 */
using System.Text.Json.Serialization;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace NorsaTia.Services;

public interface IPageFilter
{
    int Page { get; set; }
    int Limit { get; set; }
}
