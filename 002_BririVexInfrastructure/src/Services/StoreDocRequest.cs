using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Inventory;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>One requested line of a stock document.
/// <para><paramref name="BatchId"/> names the tracking unit (batch/lot/serial) when the item is tracked; leave it null to work on the whole item.</para>
/// <para><paramref name="UnitCost"/> is the transaction unit cost of the line, when given.</para></summary>
public sealed record StoreLineRequest(Guid ItemId, decimal Qty, Guid? BatchId = null, decimal? UnitCost = null,
    string? Reason = null, string? Remarks = null);

/// <summary>One requested line of a production output or material consumption (no per-line cost/reason).</summary>
public sealed record ProductionLineRequest(Guid ItemId, decimal Qty, Guid? BatchId = null);

/// <summary>A stock document to commit.</summary>
public sealed record StoreDocRequest(StoreDocKind Kind, IReadOnlyList<StoreLineRequest> Lines,
    DateOnly? Date = null, Guid? ToBranchId = null, string? Reason = null, string? Remarks = null);

/// <summary>A production run: the finished item produced and the material lines consumed.</summary>
/// <param name="Qty">Yield — units of the finished item produced.</param>
/// <param name="BatchNo">Optional code for the new batch.</param>
/// <param name="LotBarcode">Optional scannable code for the new batch.</param>
/// <param name="CreateBatch">When true, always open a new batch for the output.</param>
/// <param name="MfgDate">Optional manufacture date for the batch.</param>
/// <param name="ExpiryDate">Optional expiry date for the batch.</param>
public sealed record ProductionRequest(Guid FinishedItemId, decimal Qty, IReadOnlyList<ProductionLineRequest> Lines,
    DateOnly? Date = null, decimal OtherCost = 0m, string? BatchNo = null, string? LotBarcode = null,
    bool CreateBatch = false, DateOnly? MfgDate = null, DateOnly? ExpiryDate = null, string? Remarks = null);
