/*
 * Positional records carry a scan's outcome. ScanResult holds the looked-up code, the quantity and
 * an optional fixed amount, and owns a read-only list of ScanCandidate entries. Each entry pairs
 * an item with an optional batch. Record semantics give value equality and immutability.
 */
using System;
using System.Collections.Generic;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// One matching item (and batch, when known) for a scanned code, with its
/// pricing, tax rates, landing cost, stock on hand and expiry.
/// </summary>
public sealed record ScanCandidate(
    Guid     ItemId,
    Guid?    BatchId,
    string?  Code,
    string?  Name,
    string?  LocalName,
    string?  Hsn,
    string?  Unit,
    decimal  Mrp,
    decimal  Price,
    decimal  GstPercent,
    decimal  CessPercent,
    bool     PriceIncludesTax,
    decimal  LandingCost,
    decimal  Stock,
    DateOnly? Expiry,
    string?  BatchNo);

/// <summary>
/// Result of interpreting a raw barcode-scan string: the code that was
/// looked up, the quantity, an optional fixed amount, and every candidate
/// item that matched.
/// </summary>
public sealed record ScanResult(
    string                     Code,
    decimal                    Qty,
    decimal?                   FixedAmount,
    IReadOnlyList<ScanCandidate> Candidates)
{
    /// <summary>
    /// This is computed on every read rather than stored, so it always agrees with Candidates. An
    /// empty list yields false.
    /// </summary>
    public bool Found => Candidates.Count > 0;
}
