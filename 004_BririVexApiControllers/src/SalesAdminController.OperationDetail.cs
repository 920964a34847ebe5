/*
 * Builds the back-office detail payload for one sales document. It sorts the document's lines,
 * then runs separate no-tracking queries and service calls that depend on the document kind, and
 * returns the results together in one anonymous object. Parts that apply to only one kind fall
 * back to null, an empty map or zero for the other kinds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Infrastructure;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    private async Task<object> ToOperationDetailDto(SalesDocument d)
    {
        // The sorted list replaces the entity's collection, so the returned document carries its
        // lines in LineNo order and the returnable loop allocates in that same order.
        d.Lines = d.Lines.OrderBy(l => l.LineNo).ToList();

        var cashier = await db.Users.AsNoTracking()
            .Where(u => u.Id == d.CashierId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync();

        // Unpaid part of the open bills booked against this document
        var openBills = await db.OpenBills.AsNoTracking()
            .Where(b => b.DocumentId == d.Id)
            .ToListAsync();
        // Each bill adds Amount minus Settled, and with no bills the sum is zero.
        var outstanding = openBills.Sum(b => b.Amount - b.Settled);

        // Other kinds get an empty map, so every lookup below finds zero already returned.
        var returnedQty = d.Kind == SalesKind.Sales
            ? await svc.ReturnedQtyAsync(d.Id)
            : new Dictionary<(Guid, Guid?), decimal>();

        var returns = d.Kind == SalesKind.Sales
            ? await db.SalesDocuments.AsNoTracking()
                .Where(x => x.ReferenceDocumentId == d.Id && x.Kind == SalesKind.SalesReturn && x.Status == DocumentStatus.Posted)
                .Select(x => new { x.Id, x.Number, x.Date, x.NetAmount })
                .ToListAsync()
            : null;

        var q = d.Kind == SalesKind.Quotation
            ? await db.QuotationTerms.AsNoTracking().FirstOrDefaultAsync(t => t.DocumentId == d.Id)
            : null;

        var creditNoteUsed = d.Kind == SalesKind.SalesReturn ? await svc.CreditNoteUsedAsync(d.Id) : 0m;

        // Returnable quantity per line: what is left after earlier returns, allocated to the lines in order.
        var remainingQty = d.Lines
            .GroupBy(l => (l.ItemId, l.BatchId))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qty) - returnedQty.GetValueOrDefault(g.Key));
        var returnable = new Dictionary<Guid, decimal>();
        foreach (var l in d.Lines)
        {
            var key = (l.ItemId, l.BatchId);
            // The take is capped by the line's own quantity and by what is left for its item and
            // batch, and never goes below zero. For example, two lines of 5 with 3 returned leave
            // 7, so the first line gets 5 and the second gets 2.
            var take = Math.Max(0, Math.Min(l.Qty, remainingQty[key]));
            returnable[l.Id] = take;
            remainingQty[key] -= take;
        }

        return new
        {
            document = d,
            cashier,
            outstanding,
            returns,
            returnable,
            validUntil = q?.ValidUntil,
            terms = q?.Terms,
            convertedInvoiceNo = q?.ConvertedInvoiceNo,
            convertedInvoiceId = q?.ConvertedInvoiceId,
            creditNoteUsed
        };
    }
}
