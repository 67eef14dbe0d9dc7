/*
 * Stores and searches a memory's partitions in PostgreSQL, one table per index, named by Table.
 * Every public method opens its own connection, and only UpsertDocumentAsync creates the table. A
 * document's rows are found by a tag made of the document-id tag name, the separator and the id.
 * This is the same form TagCollection.ToKeyValuePairs writes, and array containment (@>) tests it
 * against each row's tags.
 */
using System.Text.Json;
using Npgsql;

namespace NorsaTia.Memory;

/// <summary>
/// The partitions of each index in a table of its own, "km-{index}", created on the first write;
/// the embedding is a vector column, compared with the cosine distance operator &lt;=&gt;.
/// </summary>
internal class PostgresMemory(string connectionString)
{
    /// <summary>
    /// Identifiers cannot be SQL parameters, so the index name goes into the SQL text with any
    /// double quote doubled inside the quoted name. For example, index a"b gives "km-a""b".
    /// </summary>
    private static string Table(string index) => "\"km-" + index.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Replaces the stored partitions of the document with these.
    /// </summary>
    public async Task UpsertDocumentAsync(string index, string documentId, string sourceName,
        IList<(Citation.Partition Partition, float[] Embedding)> records, CancellationToken cancellationToken)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        // Table creation, the delete and the inserts commit together. If anything throws before
        // CommitAsync, disposing the uncommitted transaction rolls it back and leaves the
        // document's earlier rows in place.
        await using var tx = await conn.BeginTransactionAsync(cancellationToken);
        await ExecuteAsync(conn, $$"""
            CREATE TABLE IF NOT EXISTS {{Table(index)}} (
                id TEXT NOT NULL PRIMARY KEY,
                embedding vector NOT NULL,
                tags TEXT[] DEFAULT '{}'::TEXT[] NOT NULL,
                content TEXT DEFAULT '' NOT NULL,
                payload JSONB DEFAULT '{}'::JSONB NOT NULL)
            """, cancellationToken);
        // All of the document's earlier rows go first, so a re-import with fewer partitions leaves
        // none of the old ones behind.
        await ExecuteAsync(conn, $"DELETE FROM {Table(index)} WHERE tags @> @tags", cancellationToken,
            new NpgsqlParameter("tags", new[] { DocumentTag(documentId) }));
        var payload = JsonSerializer.Serialize(new { file = sourceName });
        foreach (var (partition, embedding) in records)
        {
            // Row ids are the document id, a slash and the zero-based partition number, such as
            // abc/0 and abc/1. All rows of the document share one payload holding the source name
            // under file.
            await ExecuteAsync(conn, $"""
                INSERT INTO {Table(index)} (id, embedding, tags, content, payload)
                VALUES (@id, @embedding, @tags, @content, @payload::jsonb)
                """, cancellationToken,
                new NpgsqlParameter("id", $"{documentId}/{partition.PartitionNumber}"),
                new NpgsqlParameter("embedding", embedding),
                new NpgsqlParameter("tags", partition.Tags.ToKeyValuePairs()),
                new NpgsqlParameter("content", partition.Text),
                new NpgsqlParameter("payload", payload));
        }

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The partitions that carry all the filter's tags, nearest to the embedding first.
    /// </summary>
    public async Task<List<(Citation.Partition Partition, string SourceName)>> SearchAsync(string index,
        float[] embedding, string[] filter, double minRelevance, int limit, CancellationToken cancellationToken)
    {
        var found = new List<(Citation.Partition, string)>();
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        // Relevance is one minus the cosine distance, so a distance of 0.2 gives 0.8. It is
        // computed in the inner query so that the outer WHERE and ORDER BY can use the alias.
        await using var cmd = new NpgsqlCommand($"""
            SELECT * FROM (
                SELECT tags, content, payload->>'file' AS file, 1 - (embedding <=> @embedding::vector) AS relevance
                FROM {Table(index)} WHERE tags @> @filter) AS t
            WHERE relevance >= @minRelevance
            ORDER BY relevance DESC
            LIMIT @limit
            """, conn)
        {
            Parameters =
            {
                new NpgsqlParameter("embedding", embedding),
                new NpgsqlParameter("filter", filter),
                new NpgsqlParameter("minRelevance", minRelevance),
                new NpgsqlParameter("limit", limit)
            }
        };
        try
        {
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Partition and section numbers are parsed from their reserved tags, so every row
                // must carry both. A payload without file gives an empty source name.
                var tags = TagCollection.FromKeyValuePairs(reader.GetFieldValue<string[]>(0));
                found.Add((new Citation.Partition
                {
                    Text = reader.GetString(1),
                    Relevance = (float)reader.GetDouble(3),
                    PartitionNumber = int.Parse(tags[Constants.ReservedFilePartitionNumberTag][0]!),
                    SectionNumber = int.Parse(tags[Constants.ReservedFileSectionNumberTag][0]!),
                    Tags = tags
                }, reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));
            }
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            // nothing was ever stored in this index
        }

        return found;
    }

    public async Task DeleteDocumentAsync(string index, string documentId, CancellationToken cancellationToken)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        try
        {
            await ExecuteAsync(conn, $"DELETE FROM {Table(index)} WHERE tags @> @tags", cancellationToken,
                new NpgsqlParameter("tags", new[] { DocumentTag(documentId) }));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable)
        {
        }
    }

    public async Task DeleteIndexAsync(string index, CancellationToken cancellationToken)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        // IF EXISTS makes deleting a missing index do nothing, while document deletes and searches
        // catch the undefined-table error instead.
        await ExecuteAsync(conn, $"DROP TABLE IF EXISTS {Table(index)}", cancellationToken);
    }

    private static string DocumentTag(string documentId) =>
        Constants.ReservedDocumentIdTag + Constants.ReservedEqualsChar + documentId;

    private static async Task ExecuteAsync(NpgsqlConnection conn, string sql, CancellationToken cancellationToken,
        params NpgsqlParameter[] parameters)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddRange(parameters);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
