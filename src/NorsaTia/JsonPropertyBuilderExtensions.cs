/*
 * Stores an EF Core property as a JSON string written and read with the given options. Its value
 * comparer compares, hashes and snapshots values by their serialized JSON. EF therefore sees a
 * change inside a mutable object whenever its JSON changes, and the snapshot is a deep copy made
 * by a JSON round trip.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia;

public static class JsonPropertyBuilderExtensions
{
    /// <summary>
    /// Stores the property as JSON written with the given options.
    /// </summary>
    public static PropertyBuilder<T> UseJsonSerializerOptions<T>(this PropertyBuilder<T> builder, JsonSerializerOptions options) =>
        builder.HasConversion(
            value => JsonSerializer.Serialize(value, options),
            json => JsonSerializer.Deserialize<T>(json, options)!,
            new ValueComparer<T>(
                (a, b) => JsonSerializer.Serialize(a, options) == JsonSerializer.Serialize(b, options),
                value => JsonSerializer.Serialize(value, options).GetHashCode(),
                value => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, options), options)!));
}
