/*
 * Builds item searches and decimal sums that give the same results on SQL Server and SQLite: user
 * text is escaped before it goes into LIKE patterns that name backslash as the escape character,
 * and sums take a provider-specific path.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Portable-expression helpers so queries behave consistently on
/// SQL Server and SQLite.
/// </summary>
public static class PortableQueries
{
    /// <summary>Escapes the LIKE wildcards so user input is matched literally.</summary>
    public static string LikeEscape(string text)
        => text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");

    /// <summary>Item lookup: code prefix or (local) name substring.</summary>
    public static IQueryable<Item> WhereMatches(this IQueryable<Item> items, string text)
    {
        // Backslash is escaped first so the backslashes added for the other wildcards are not
        // doubled, turning 50%_off into 50\%\_off. Empty or blank text yields patterns of only %
        // that match every item, and null text throws on Trim.
        var esc = LikeEscape(text.Trim());
        var prefix = esc + "%";
        var any = "%" + esc + "%";
        return items.Where(i =>
            EF.Functions.Like(i.Code, prefix, "\\")
            || EF.Functions.Like(i.Name, any, "\\")
            || (i.LocalName != null && EF.Functions.Like(i.LocalName, any, "\\")));
    }

    /// <summary>
    /// Server-side aggregation where the provider allows it. SQLite cannot
    /// server-aggregate SUM over decimal (no decimal type), so the values are
    /// streamed from the query and summed exactly in memory — no row is
    /// materialised into the domain model.
    /// </summary>
    public static async Task<decimal> SumExactAsync(this IQueryable<decimal> query,
                                                    DbContext db,
                                                    CancellationToken ct = default)
    {
        if (db.Database.IsSqlite())
        {
            decimal total = 0m;
            // Values are added in C# decimal arithmetic, so an empty query returns 0 and an
            // overflowing total throws OverflowException.
            await foreach (var v in query.AsAsyncEnumerable().WithCancellation(ct))
                total += v;
            return total;
        }
        return await query.SumAsync(ct);   // SQL Server: server-side, exact
    }
}
