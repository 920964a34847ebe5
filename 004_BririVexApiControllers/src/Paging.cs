/*
 * Paging helpers shared by the list endpoints: page and size defaults, a page slice of a query or
 * list, column totals over rows read by property name, and one call that sorts, slices and wraps
 * rows with their facet counts and totals.
 */
using System.Reflection;

namespace BririVex.Api.Controllers;

/// <summary>One page of rows, the count of every filtered row, and optional stats and totals.</summary>
public sealed record PageResult<T>(IReadOnlyList<T> Items, int Total, int Page, int Size, object? Stats, object? Kpi);

public static class Paging
{
    /// <summary>Pages are numbered from 1; a missing or lower page is the first.</summary>
    public static int Page(int? page) => page is > 0 ? page.Value : 1;

    /// <summary>A missing or non-positive size is 50 rows.</summary>
    public static int Size(int? size) => size is > 0 ? size.Value : 50;

    public static IQueryable<T> PageOf<T>(this IQueryable<T> rows, int page, int size) => rows.Skip((page - 1) * size).Take(size);

    public static IEnumerable<T> PageOf<T>(this IEnumerable<T> rows, int page, int size) => rows.Skip((page - 1) * size).Take(size);

    /// <summary>
    /// Sums the named columns over the rows. Names are matched to properties ignoring case, so the
    /// camelCase names a client sees find PascalCase properties; nulls and missing columns add 0.
    /// </summary>
    public static Dictionary<string, decimal> SumOf(IEnumerable<object> rows, params string[] props)
    {
        var sums = props.ToDictionary(p => p, _ => 0m);
        foreach (var row in rows)
            foreach (var p in props)
                if (Prop(row.GetType(), p)?.GetValue(row) is { } v)
                    sums[p] += Convert.ToDecimal(v);
        return sums;
    }

    /// <summary>
    /// Sorts by the named column (ignoring case; an unknown or blank name keeps the given order),
    /// cuts the requested page and wraps it with the facet counts as Stats and the totals as Kpi.
    /// </summary>
    public static PageResult<T> ToPage<T>(IReadOnlyList<T> rows, int? page, int? size, string? sort, bool desc,
        Dictionary<string, int>? facets, Dictionary<string, decimal>? totals)
    {
        IEnumerable<T> ordered = rows;
        if (!string.IsNullOrWhiteSpace(sort) && rows.Count > 0 && Prop(rows[0]!.GetType(), sort) is { } prop)
            ordered = desc ? rows.OrderByDescending(r => prop.GetValue(r)) : rows.OrderBy(r => prop.GetValue(r));
        int p = Page(page), s = Size(size);
        return new PageResult<T>(ordered.PageOf(p, s).ToList(), rows.Count, p, s, facets, totals);
    }

    private static PropertyInfo? Prop(Type type, string name)
        => type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
}
