/*
 * Base for admin API controllers, carrying the admin group, permission and route attributes.
 */
using Microsoft.AspNetCore.Mvc;

namespace NorsaTia.Application.Admin;

[ApiExplorerSettings(GroupName = "admin")]
[ApiPermission("norsatia.admin.*")]
[Route("/api/admin")]
public class AdminController : ApiController
{
}
