/*
 * Holds an offer or scheme; its rules are kept as JSON. A sales line names the scheme it was
 * billed under through SalesLine.SchemeId.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>An offer / scheme whose rules are stored as JSON.</summary>
public class Scheme : Entity
{
    public string RulesJson { get; set; } = "";
}
