/*
 * Resolves database connections by connection-string name. NpgsqlDbContext builds a new, unopened
 * NpgsqlConnection from configuration on every call, and the caller must open and dispose it.
 */
using System.Data;
using NorsaTia.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace NorsaTia.Database;

public interface IDbContext : ITransientService
{
    IDbConnection GetConnection(string name = "Default");
}

public class NpgsqlDbContext(IConfiguration configuration) : IDbContext
{
    public IDbConnection GetConnection(string name = "Default") =>
        new NpgsqlConnection(configuration.GetConnectionString(name));
}
