/*
 * Loads one purchase document of the current branch and, after a read permission check, returns it
 * as a single JSON view. Item, unit, tax-rate, account, bill, party and voucher data come from
 * separate no-tracking queries and are then joined in memory. The summary adds an outstanding
 * balance, a converted flag, a locked flag and each voucher's entries with their totals.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// Purchase GET API.
/// </summary>
public sealed partial class PurchaseController : ControllerBase
{
    /// <summary>
    /// Read GET.
    /// </summary>
    /// <param name="id">Identifier.</param>
    /// <returns>Response.</returns>
    [HttpGet("{id:guid}")]
    [HttpGet("documents/{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Filtering by branch means a document from another branch gets the same 404 as a missing
        // id.
        PurchaseDocument? d = await posting.LoadAsync(id);
        if (d is null || d.BranchId != Branch)
        {
            return NotFound();
        }
        // Read access on any one of the three screens is enough. A denial always names the
        // register screen.
        if (!await CanAny(PermissionAction.View, RegisterScreen(d.Kind), EntryScreen(d.Kind), "purchase.barcode-print"))
        {
            return Denied(RegisterScreen(d.Kind), PermissionAction.View);
        }
        // Sorting the lines here also orders lineInfo, because lineInfo is projected from d.Lines
        // below.
        d.Lines = d.Lines.OrderBy(l => l.LineNo).ToList();
        List<Guid> itemIds = d.Lines.Select(l => l.ItemId).ToList();
        var items = await db.Items.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.LocalName, i.UnitId, i.TrackBatches, i.TrackExpiry, i.TaxRateId }).ToDictionaryAsync(i => i.Id);
        // Units and tax rates are loaded as whole tables and used only as lookups while building
        // each line.
        Dictionary<Guid, string> units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);
        Dictionary<Guid, decimal> cess = await db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.CessPercent);
        var bills = await db.OpenBills.AsNoTracking().Where(b => b.DocumentId == id).Select(b => new { b.Amount, b.Settled }).ToListAsync();
        string? refNumber = d.ReferenceDocumentId is Guid rid ? await db.PurchaseDocuments.AsNoTracking().Where(x => x.Id == rid).Select(x => x.Number).FirstOrDefaultAsync() : null;
        string? accountName = d.PaidFromAccountId is Guid pa ? await db.Accounts.AsNoTracking().Where(a => a.Id == pa).Select(a => a.Name).FirstOrDefaultAsync() : null;
        Party? party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == d.SupplierId);
        // Only purchase orders can be converted, and only by a purchase bill that references them
        // and is not cancelled.
        bool converted = d.Kind == PurchaseKind.Order &&
            await db.PurchaseDocuments.AnyAsync(x => x.ReferenceDocumentId == id && x.Kind == PurchaseKind.Bill && x.Status != DocumentStatus.Cancelled);
        List<Guid> ownVouchers = await db.Vouchers.AsNoTracking().Where(v => v.SourceDocumentId == id).Select(v => v.Id).ToListAsync();
        List<Guid> billIds = await db.OpenBills.AsNoTracking().Where(b => b.DocumentId == id).Select(b => b.Id).ToListAsync();
        // The document counts as locked when any allocation against its open bills comes from a
        // voucher that this document did not create. Its own vouchers are excluded, so they never
        // lock it.
        bool hasPaid = await db.BillAllocations.AnyAsync(a => billIds.Contains(a.OpenBillId) && !ownVouchers.Contains(a.VoucherId));
        Dictionary<Guid, string> accNames = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name);
        List<Voucher> vouchers = await db.Vouchers.AsNoTracking().Include(v => v.Entries).Where(v => v.SourceDocumentId == id).ToListAsync();
        // Vouchers are listed in creation order. An account missing from accNames shows as "—".
        // The debit and credit totals are summed over each voucher's entries.
        var voucherModels = vouchers.OrderBy(v => v.CreatedAtUtc).Select(v => new
        {
            v.Number,
            type = v.Type.ToString(),
            date = v.Date,
            v.Narration,
            entries = v.Entries.Select(e => new { account = accNames.GetValueOrDefault(e.AccountId) ?? "—", e.Debit, e.Credit }),
            debit = v.Entries.Sum(e => e.Debit),
            credit = v.Entries.Sum(e => e.Credit),
        }).ToList();
        // The balance is the sum of Amount minus Settled over the document's open bills: 1000 with
        // 400 settled gives 600, and no bills gives 0. The supplier address joins only its
        // non-blank parts, so "12 Main", "" and "Pune" give "12 Main, Pune".
        return Ok(new
        {
            document = d,
            status = d.Status.ToString(),
            kind = d.Kind.ToString(),
            balance = bills.Sum(b => b.Amount - b.Settled),
            reference = refNumber,
            paidFrom = accountName,
            converted,
            locked = hasPaid,
            vouchers = voucherModels,
            supplier = party is null ? null : new
            {
                party.Code,
                party.Name,
                party.Gstin,
                party.Mobile,
                address = string.Join(", ", new[] { party.Address.Line1, party.Address.Line2, party.Address.Line3, party.Address.City, party.Address.Pincode }.Where(x => !string.IsNullOrWhiteSpace(x))),
                state = party.Address.State,
                stateCode = party.Address.StateCode,
            },
            lineInfo = d.Lines.Select(l =>
            {
                // An item that was not found leaves it null, so that line gets an empty name and
                // unit, false tracking flags and a cess of 0.
                items.TryGetValue(l.ItemId, out var it);
                return new
                {
                    l.ItemId,
                    name = it?.LocalName ?? "",
                    unit = it is not null ? units.GetValueOrDefault(it.UnitId) ?? "" : "",
                    trackBatches = it is not null && it.TrackBatches,
                    trackExpiry = it is not null && it.TrackExpiry,
                    cessPercent = cess.TryGetValue(it?.TaxRateId ?? Guid.Empty, out decimal cp) ? cp : 0m,
                };
            }),
        });
    }
}
