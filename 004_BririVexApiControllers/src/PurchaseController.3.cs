/*
 * Serves three read-only endpoints over purchase documents, all using no-tracking queries on the
 * shared db context and returning anonymous JSON shapes. The list applies a date window and
 * optional filters to one kind of document. It then makes batched lookups for reference numbers,
 * bill balances and conversions, fetches the rows, and zeroes the money fields of cancelled rows
 * in memory. The single view gathers the voucher, account names, items, units and tax rates into
 * dictionaries keyed by id. The outstanding view nets the quantities invoiced against an order by
 * the returns, per item.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Purchasing;
using BririVex.Infrastructure.Persistence;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    /// <summary>List with filters (company, date range, fiscal year, supplier, q).</summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? companyId, [FromQuery] Guid? locationId,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] Guid? fiscalYearId,
        [FromQuery] Guid? supplierId, [FromQuery] string? q,
        [FromQuery] PurchaseKind kind = PurchaseKind.Bill, CancellationToken ct = default)
    {
        // Missing dates default to a window from 14 days ago to today, so a call with no dates
        // covers 15 calendar days inclusive.
        var f = from ?? DateOnly.FromDateTime(DateTime.Today).AddDays(-14);
        var t = to ?? DateOnly.FromDateTime(DateTime.Today);
        // ids stays an unexecuted query, and each later use runs it in the database as a subquery
        // or as the final fetch. A null filter parameter makes its clause true for every row.
        var ids = db.PurchaseDocuments.AsNoTracking()
            .Where(d => d.Kind == kind)
            .Where(d => d.Date >= f && d.Date <= t)
            .Where(d => companyId == null || d.CompanyId == companyId)
            .Where(d => locationId == null || d.LocationId == locationId)
            .Where(d => fiscalYearId == null || d.FiscalYearId == fiscalYearId)
            .Where(d => supplierId == null || d.SupplierId == supplierId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Both sides are lower-cased so the match ignores case. The supplier name is matched
            // through a correlated subquery, so a document whose supplier row is missing can still
            // match on its number.
            var s = q.Trim().ToLower();
            ids = ids.Where(d => d.Number.ToLower().Contains(s)
                || d.SupplierInvoiceNo != null && d.SupplierInvoiceNo.ToLower().Contains(s)
                || db.Suppliers.Any(x => x.Id == d.SupplierId && x.Name.ToLower().Contains(s)));
        }
        var ti = kind == PurchaseKind.Bill;
        // Without any filter, return only the most recent 100 instead of everything ever.
        bool all = companyId == null && locationId == null && from == null && to == null
            && fiscalYearId == null && supplierId == null && string.IsNullOrWhiteSpace(q);
        // These reference ids use the same filters but not the text search, so refs can hold
        // numbers for documents outside the searched set. Rows only look up their own
        // ReferenceDocumentId, so those extra entries never appear.
        var refIds = await db.PurchaseDocuments.AsNoTracking()
            .Where(d => d.Kind == kind && d.Date >= f && d.Date <= t)
            .Where(d => companyId == null || d.CompanyId == companyId)
            .Where(d => locationId == null || d.LocationId == locationId)
            .Where(d => fiscalYearId == null || d.FiscalYearId == fiscalYearId)
            .Where(d => supplierId == null || d.SupplierId == supplierId)
            .Where(d => d.ReferenceDocumentId != null)
            .Select(d => (Guid)d.ReferenceDocumentId!)
            .Distinct()
            .ToListAsync(ct);
        // Balances are taken as at the window's end date t, not today, and are keyed by document
        // id.
        var balance = await db.PurchaseBillBalances(ids.Select(d => d.Id), asOf: t, ct);
        var refs = await db.PurchaseDocuments.AsNoTracking().Where(d => refIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.Number, ct);
        var converted = await db.PurchaseConvertedMap(ids.Select(d => d.Id), ct);
        // Rows come newest first, and the cap is applied after ordering. It is 100 rows when no
        // filter was given (kind does not count as one) and 1000 otherwise. Supplier name and
        // GSTIN come from correlated subqueries, so a missing supplier gives null and the row is
        // kept.
        var raw = await ids.OrderByDescending(d => d.Date)
            .Select(d => new
            {
                d.Id, d.Number, d.Date, d.SupplierId,
                SupplierName = db.Suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
                SupplierGstin = db.Suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Gstin).FirstOrDefault(),
                d.SupplierInvoiceNo, d.SupplierInvoiceDate, d.DueDate, d.Status,
                d.IsTaxInvoice, d.IsInterState,
                d.TaxableAmount,
                d.CgstAmount,
                d.SgstAmount,
                d.IgstAmount,
                d.CessAmount,
                d.FreightAmount,
                d.DiscountAmount,
                d.SpecialDiscount,
                d.NetAmount,
                d.PaidAmount,
                d.ReferenceDocumentId,
                d.Remarks,
                items = d.ItemLines.Count(),
            })
            .Take(all ? 100 : 1000)
            .ToArrayAsync(ct);
        // Runs in memory on the fetched rows. A cancelled bill keeps its number, status and item
        // count, but a NetAmount of 500 and tax of 90 show as net 0 and tax 0. Otherwise discount
        // is DiscountAmount plus SpecialDiscount, and tax is CGST + SGST + IGST + cess.
        var rows = raw.Select(d =>
        {
            // a cancelled invoice contributes nothing to the totals
            var cancelled = d.Status == DocumentStatus.Cancelled;
            // reference is null when there is no referenced id or its number was not found.
            // balance and convertedTo fall back to their defaults when the id is absent.
            return new
            {
                d.Id, d.Number, d.Date, d.SupplierId, d.SupplierName, d.SupplierGstin,
                d.SupplierInvoiceNo, d.SupplierInvoiceDate, d.DueDate, status = d.Status.ToString(),
                d.IsTaxInvoice, d.IsInterState,
                d.items,
                taxable = cancelled ? 0 : d.TaxableAmount,
                cgst = cancelled ? 0 : d.CgstAmount,
                sgst = cancelled ? 0 : d.SgstAmount,
                igst = cancelled ? 0 : d.IgstAmount,
                cess = cancelled ? 0 : d.CessAmount,
                freight = cancelled ? 0 : d.FreightAmount,
                discount = cancelled ? 0 : d.DiscountAmount + d.SpecialDiscount,
                net = cancelled ? 0 : d.NetAmount,
                paid = cancelled ? 0 : d.PaidAmount,
                // outstanding on the supplier's bill-wise account
                balance = cancelled ? 0 : balance.GetValueOrDefault(d.Id),
                d.Remarks,
                reference = d.ReferenceDocumentId is Guid r ? refs.GetValueOrDefault(r) : null,
                convertedTo = converted.GetValueOrDefault(d.Id),
                tax = cancelled ? 0 : d.CgstAmount + d.SgstAmount + d.IgstAmount + d.CessAmount,
            };
        }).ToArray();
        return Ok(rows);
    }

    /// <summary>One invoice with lines + linked voucher.</summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        // Item lines are loaded eagerly because they feed both the item lookup and the line
        // projection. An unknown id returns 404 before any other query runs.
        var d = await db.PurchaseDocuments.AsNoTracking().Include(x => x.ItemLines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (d is null) return NotFound();
        // Voucher-entry account names → full Dr/Cr picture for preview + reprint.
        var v = d.AccountingVoucherId == null ? null
            : await db.Vouchers.AsNoTracking().Include(x => x.Entries)
                .FirstOrDefaultAsync(x => x.Id == d.AccountingVoucherId, ct);
        // With no voucher the entry list is empty, so the account query matches nothing and
        // Voucher is null in the result. An account missing from accNames shows as "?".
        var entries = v?.Entries ?? [];
        var accIds = entries.Select(e => e.AccountId).Distinct().ToList();
        var accNames = await db.Accounts.AsNoTracking().Where(a => accIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        // Per item: unit, batch/expiry tracking and cess rate for each line.
        var itemIds = d.ItemLines.Select(l => l.ItemId).Distinct().ToList();
        var items = await db.Items.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.LocalName, i.UnitId, i.TrackBatches, i.TrackExpiry, i.TaxRateId }).ToDictionaryAsync(i => i.Id, ct);
        // Units and tax rates are read in full rather than filtered. Each line looks them up by
        // its item's UnitId and TaxRateId, falling back to "NOS" and the default cess value.
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
        var cess = await db.TaxRates.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.CessPercent, ct);
        // Unlike the list, the balance here is taken as at the invoice's own date, and a cancelled
        // document reports 0.
        var pb = await db.PurchaseBillBalances(new[] { d.Id }, asOf: d.Date, ct);
        // ReferenceNumber runs one more query, awaited inside the initializer, only when a
        // reference exists. Both branches of the lines conditional must build the same anonymous
        // type. So the fallback for an unknown item repeats the same names in the same order, with
        // a null cast to string?, false flags and 0m.
        return Ok(new
        {
            d.Id,
            d.Number,
            d.Date,
            d.SupplierId,
            d.SupplierInvoiceNo,
            d.SupplierInvoiceDate,
            d.ReferenceDocumentId,
            ReferenceNumber = d.ReferenceDocumentId == null ? null
                : await db.PurchaseDocuments.AsNoTracking().Where(q => q.Id == d.ReferenceDocumentId)
                    .Select(q => (string?)q.Number).FirstOrDefaultAsync(ct),
            d.DueDate,
            Status = d.Status.ToString(),
            d.IsTaxInvoice,
            d.IsInterState,
            d.TaxableAmount,
            d.CgstAmount,
            d.SgstAmount,
            d.IgstAmount,
            d.CessAmount,
            d.FreightAmount,
            d.DiscountAmount,
            d.SpecialDiscount,
            d.RoundOff,
            d.NetAmount,
            d.PaidAmount,
            d.Remarks,
            d.AccountingVoucherId,
            Voucher = v is null ? null : new
            {
                type = v.Type.ToString(), v.Number, v.Date, v.Narration,
                entries = v.Entries.Select(e => new { account = accNames.GetValueOrDefault(e.AccountId, "?"), e.Debit, e.Credit }),
                debit = v.Entries.Sum(e => e.Debit), credit = v.Entries.Sum(e => e.Credit),
            },
            lines = d.ItemLines.Select(l => items.TryGetValue(l.ItemId, out var it)
                ? new { l.Id, it.LocalName, unit = units.GetValueOrDefault(it.UnitId, "NOS"), it.TrackBatches, it.TrackExpiry, cessPercent = cess.GetValueOrDefault(it.TaxRateId) }
                : new { l.Id, LocalName = (string?)null, unit = "NOS", TrackBatches = false, TrackExpiry = false, cessPercent = 0m }),
            // bill-wise due on this invoice's supplier account, as at the invoice date
            BalanceDue = d.Status == DocumentStatus.Cancelled ? 0 : pb.GetValueOrDefault(d.Id),
        });
    }

    /// <summary>
    /// Per line of a purchase order, the quantity still open: what its Purchase Invoices
    /// took per item, less what was returned, capped at the line's own quantity.
    /// </summary>
    [HttpGet("{id:guid}/outstanding")]
    public async Task<IActionResult> OutstandingFromOrder(Guid id, CancellationToken ct)
    {
        var po = await db.PurchaseDocuments.AsNoTracking().Include(x => x.ItemLines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (po is null) return NotFound();
        // returned holds return lines (ItemId, Qty, FreeQty) recorded against this id; they are
        // filtered per item in memory.
        var returned = await db.PurchaseReturnedByInvoice([id], ct);
        // Counts only non-cancelled PurchaseInvoice documents that reference this order. Their
        // lines are fetched and then grouped in memory. Each item's figure is invoiced Qty+FreeQty
        // minus returned Qty+FreeQty, so it can be negative. An item that was returned but never
        // invoiced gets no entry.
        var left = (await db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.Kind == PurchaseKind.Bill && x.ReferenceDocumentId == id
                && x.Status != DocumentStatus.Cancelled)
            .SelectMany(x => x.ItemLines)
            .ToListAsync(ct))
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qty + l.FreeQty)
                - returned.Where(r => r.ItemId == g.Key).Sum(r => r.Qty + r.FreeQty));
        // returnable clamps each line between 0 and the line's own Qty+FreeQty. Take a line of 10
        // plus 2 free: if 8 were invoiced and 3 returned, left is 5, so returnable is 5. If 2 were
        // invoiced and 3 returned, left is -1, so returnable is 0. Lines sharing an item each use
        // the whole per-item figure. A cancelled order gives an empty OpenQty, but its lines still
        // carry returnable values.
        return Ok(new
        {
            lines = po.ItemLines.Select(l => new
            {
                line = l,
                returnable = Math.Max(0m, Math.Min(l.Qty + l.FreeQty,
                    left.GetValueOrDefault(l.ItemId))),
            }),
            OpenQty = po.Status == DocumentStatus.Cancelled ? new Dictionary<Guid, decimal>() : left,
        });
    }
}
