/*
 * Turns a tracked entity into JSON, and writes such JSON back onto a tracked entity, using only
 * the EF Core model rather than per-type code. Serialize records every non-shadow property by name
 * except SyncKeyHash and nests owned references as sub-objects. Apply reverses this: it skips
 * shadow and key properties and any name absent from the JSON, and it creates a missing owned
 * instance before filling it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace BririVex.Infrastructure.Sync;

/// <summary>
/// Reflects an entity + its owned children into a JSON-safe dictionary and
/// writes such a dictionary back. Schema-driven: new tables sync with zero
/// sync-code changes.
/// </summary>
public static class EntitySnapshot
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    // Fields that must never travel between sites (key material is per-company).
    private static readonly HashSet<string> NeverSynced = ["SyncKeyHash"];

    public static string Serialize(EntityEntry entry) =>
        JsonSerializer.Serialize(ToDictionary(entry), Json);

    private static Dictionary<string, object?> ToDictionary(EntityEntry entry)
    {
        var dict = new Dictionary<string, object?>();

        foreach (var p in entry.Properties)
        {
            if (p.Metadata.IsShadowProperty()) continue;
            if (NeverSynced.Contains(p.Metadata.Name)) continue;
            // CurrentValue is used, so the snapshot holds pending edits: a price changed from 5 to
            // 6 is logged as 6.
            dict[p.Metadata.Name] = p.CurrentValue;
        }

        foreach (var r in entry.References)
        {
            if (r.TargetEntry is { } t && t.Metadata.IsOwned())
                dict[r.Metadata.Name] = ToDictionary(t);
        }

        return dict;
    }

    public static void Apply(EntityEntry entry, JsonElement json)
    {
        foreach (var p in entry.Properties)
        {
            if (p.Metadata.IsShadowProperty() || p.Metadata.IsPrimaryKey()) continue;
            if (!json.TryGetProperty(p.Metadata.Name, out var v)) continue;
            // Each value is deserialized to the property's own CLR type, and a JSON null sets the
            // property to null.
            p.CurrentValue = v.ValueKind is JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize(v, p.Metadata.ClrType, Json);
        }

        foreach (var r in entry.References)
        {
            if (!r.Metadata.TargetEntityType.IsOwned()) continue;
            if (!json.TryGetProperty(r.Metadata.Name, out var v)) continue;
            if (v.ValueKind != JsonValueKind.Object) continue;
            // A missing owned instance is created first, and its values are applied only if EF
            // then exposes a target entry for it.
            r.CurrentValue ??= Activator.CreateInstance(r.Metadata.TargetEntityType.ClrType);
            if (r.TargetEntry is { } t) Apply(t, v);
        }
    }
}
