/*
 * This machine's node: the id and short code that numbering series, change-log rows and the sync
 * client are keyed on. It is read from the "Node" configuration section when set (a counter uses
 * the id and code the server returned at registration); otherwise it is made once and kept in a
 * small file, so it never changes across restarts.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace BririVex.Infrastructure.Sync;

/// <summary>This machine's node id and code.</summary>
public sealed record NodeIdentity(Guid NodeId, string NodeCode)
{
    /// <summary>
    /// Node:Id and Node:Code from configuration when both are set; else the ids saved in
    /// <paramref name="file"/>, which is written on first use.
    /// </summary>
    public static NodeIdentity Load(IConfiguration cfg, string file)
    {
        if (Guid.TryParse(cfg["Node:Id"], out var id) && !string.IsNullOrWhiteSpace(cfg["Node:Code"]))
            return new NodeIdentity(id, cfg["Node:Code"]!.Trim());
        if (File.Exists(file))
            return JsonSerializer.Deserialize<NodeIdentity>(File.ReadAllText(file))!;
        var node = new NodeIdentity(Guid.NewGuid(), "01");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(node));
        return node;
    }
}
