/*
 * Checks how Dapper.Smoothie turns C# predicate expressions and raw SQL fragments into WHERE
 * clauses, run against three rows in a PostgreSQL temporary table. Each test opens its own
 * connection through OpenAsync, which creates and fills the table. A temporary table lives only as
 * long as its session, so every connection sees a fresh copy and tests cannot see each other's
 * rows. The Names helpers turn a filter into the matching names in name order, so each assertion
 * compares a sorted list.
 */
using System.Linq.Expressions;
using Dapper;
using Dapper.Smoothie;
using Npgsql;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// The program's query builder (Dapper.Smoothie) on a temporary table of the test database.
/// </summary>
[Collection(AppCollection.Name)]
public class DapperSmoothieTests(AppFixture app)
{
    /// <summary>
    /// Properties match the smoothie_items columns only after snake_case conversion, e.g. StartOn
    /// to start_on and IsActive to is_active.
    /// </summary>
    public class SmoothieItem
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public bool IsActive { get; set; }
        public DateTime StartOn { get; set; }
        public DateTime EndOn { get; set; }
    }

    /// <summary>
    /// The returned connection's session owns the temporary table, so the table is dropped when the
    /// caller disposes the connection with await using.
    /// </summary>
    private async Task<NpgsqlConnection> OpenAsync()
    {
        _ = app.Services; // the program's start turns on Dapper's snake_case names
        var conn = new NpgsqlConnection(app.ConnectionString);
        await conn.OpenAsync();
        // Row a has size 0, is active and starts before it ends. Row b has size -1, is inactive
        // and starts after it ends. Row c has size 5, is active and starts and ends at the same
        // moment.
        await conn.ExecuteAsync("""
            CREATE TEMP TABLE smoothie_items (name text, size bigint, is_active boolean, start_on timestamp, end_on timestamp);
            INSERT INTO smoothie_items (name, size, is_active, start_on, end_on) VALUES
                ('a', 0, true, '2025-01-01', '2025-02-01'), ('b', -1, false, '2025-03-01', '2025-02-01'), ('c', 5, true, '2025-01-01', '2025-01-01');
            """);
        return conn;
    }

    /// <summary>
    /// Ordering by Name before projecting fixes the order of the result, so arrays compare
    /// reliably.
    /// </summary>
    private static string[] Names(DbSet<SmoothieItem> set) => set.OrderBy(i => i.Name).Query(i => i.Name).ToArray();

    private static string[] Names(NpgsqlConnection conn, Expression<Func<SmoothieItem, bool>> where) => Names(conn.Where(where));

    [Fact]
    public async Task Where_conditions_select_the_matching_rows()
    {
        await using var conn = await OpenAsync();
        var names = new[] { "c" };

        // Negation of an OR: a matches Name == "a" and c matches Size >= 5, so only b is left.
        Assert.Equal(["b"], Names(conn, i => !(i.Name == "a" || i.Size >= 5)));
        // Only b has a size below 5 and is inactive; a and c are both active.
        Assert.Equal(["b"], Names(conn, i => i.Size < 5 && !i.IsActive));
        // Compares two columns of one row: only a starts strictly before it ends, and c's equal
        // times fail the < test.
        Assert.Equal(["a"], Names(conn, i => i.StartOn < i.EndOn));
        Assert.Equal(["a", "b"], Names(conn, i => i.Size == 0 || i.Size == -1));
        // The captured array and its First() call are turned into the value "c" before querying,
        // not into SQL.
        Assert.Equal(["c"], Names(conn, i => i.Name == names.First()));
        // A raw SQL fragment is combined by And with an expression: the fragment keeps a and c,
        // and the size test keeps only c.
        Assert.Equal(["c"], Names(conn.DbSet<SmoothieItem>().And("name = 'a' or name = 'c'").And(i => i.Size == 5)));
    }
}
