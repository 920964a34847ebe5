/*
 * Saves quotations as unpaid sales documents and returns the print-header data for the current
 * company, branch and signed-in user. SaveQuotation checks the request, cancels the quotation
 * being edited when one is named, posts the sale through posting with payment forced off, then
 * stores one QuotationTerms row for the new document. GetShop reads the company, branch and user
 * rows, reads every setting key declared on SettingsService.Keys, and lets each branch address
 * field override the company's. Both methods depend on Company, Branch and ctx.UserId for the
 * current request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Common;
using BririVex.Domain.Organization;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    public record QuotationRequest
    {
        /// <summary>
        /// A missing Sale is the only "empty" case rejected here, so a sale with no lines still goes
        /// to posting.
        /// </summary>
        public SaleRequest? Sale { get; init; }

        /// <summary>When set, the quotation being edited: it is cancelled
        /// (replaced) when this replacement is saved.</summary>
        public Guid? ReplacesId { get; init; }

        /// <summary>Printed at the foot of the quotation; not stock or accounts.</summary>
        public DateOnly? ValidUntil { get; init; }
        /// <summary>
        /// Blank or whitespace-only terms are stored as null; otherwise they are trimmed before
        /// saving.
        /// </summary>
        public string? Terms { get; init; }
    }

    // ---- Quotation documents ----
    /// <summary>Records a quotation: a saved, unpaid bill carrying its
    /// validity/terms. Optionally replaces (cancels) a quotation being edited.</summary>
    [HttpPost("quotations")]
    [Permission("sales.quotation", PermissionAction.Create)]
    public async Task<IActionResult> SaveQuotation([FromBody] QuotationRequest req)
    {
        if (req.Sale is null) return BadRequest(new { message = "Quotation is empty." });

        // A quotation is unpaid by definition, never held, resumed from no held bill.
        var sale = req.Sale with
        {
            Kind = SalesKind.Quotation,
            Hold = false,
            Tenders = Array.Empty<TenderRequest>(),
            ResumedHeldId = null
        };

        // The date defaults to today's local date and is used only for this check. ValidUntil on
        // the same day is accepted, and the day before is rejected.
        var date = sale.Date ?? DateOnly.FromDateTime(DateTime.Now);
        if (req.ValidUntil is { } until && until < date)
            return BadRequest(new { message = "'Valid until' is before the quotation date." });
        // Length is measured before trimming, so padding counts toward the 400 limit. A null Terms
        // compares as false and passes.
        if (req.Terms?.Length > 400)
            return BadRequest(new { message = "Terms are too long (max 400 characters)." });

        try
        {
            // The cancel of the edited quotation and the replacement commit together.
            await using var tx = await db.Database.BeginTransactionAsync();
            if (req.ReplacesId is { } old)
            {
                // Edit rights are required only when replacing an existing quotation. A fresh
                // quotation is not checked here.
                if (!await Can("sales.quotation", PermissionAction.Edit))
                    return Forbidden("sales.quotation", PermissionAction.Edit);

                // The quotation being edited is cancelled when still active and
                // the replacement recorded fresh.
                var target = await db.SalesDocuments.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == old && x.Kind == SalesKind.Quotation);
                // The lookup matches only quotations, so an id belonging to another kind of
                // document returns 404.
                if (target is null)
                    return NotFound(new { message = "Quotation being edited was not found." });

                // An already cancelled quotation is not cancelled again, but the replacement is
                // still posted.
                if (target.Status == DocumentStatus.Posted)
                {
                    await svc.CancelAsync(Company, Branch, ctx.UserId!.Value, old,
                        "Edited — replaced by a new quotation");
                }
            }

            // canOverridePrice passes on whether the user may create POS sales. The sale reaches
            // posting with no tenders and not held.
            var doc = await posting.PostAsync(Company, Branch, ctx.UserId!.Value, sale,
                canOverridePrice: await Can("sales.pos", PermissionAction.Create));

            // Validity period for the quotation letterhead, stored once per document.
            if (!await db.QuotationTerms.AnyAsync(t => t.DocumentId == doc.Id))
            {
                // The existence check keeps the terms row at one per document id. It is saved in
                // its own SaveChangesAsync after posting.
                db.QuotationTerms.Add(new QuotationTerms
                {
                    CompanyId = Company,
                    BranchId = Branch,
                    DocumentId = doc.Id,
                    ValidUntil = req.ValidUntil,
                    Terms = string.IsNullOrWhiteSpace(req.Terms) ? null : req.Terms.Trim(),
                });
                await db.SaveChangesAsync();
            }

            await tx.CommitAsync();
            return Ok(doc);
        }
        catch (PostingException ex)
        {
            // Only PostingException becomes a 422 with its message; any other exception
            // propagates.
            return UnprocessableEntity(new { message = ex.Message });
        }
    }

    // ---- Shop details (letterhead of prints) ----
    /// <summary>Company + current branch details for the print header.</summary>
    [HttpGet("shop")]
    public async Task<IActionResult> GetShop([FromServices] SettingsService settings)
    {
        // FirstAsync throws when a row is absent, and a null UserId matches no user, so these
        // cases raise errors rather than returning 404.
        var company = await db.Companies.AsNoTracking().FirstAsync(c => c.Id == Company);
        var branch = await db.Branches.AsNoTracking().FirstAsync(b => b.Id == Branch);
        var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == ctx.UserId);

        var settingValues = new Dictionary<string, string?>();
        // Every public static field of SettingsService.Keys is read as a key string, and each key
        // is fetched for the current branch, one call at a time. A field that is not a string
        // makes the cast throw.
        foreach (var key in typeof(SettingsService.Keys).GetFields().Select(f => (string?)f.GetValue(null)))
            settingValues[key!] = await settings.GetAsync(Company, key!, Branch);

        // Each address line uses the branch value, falling back to the company's, and blank lines
        // are dropped. The rights are fixed values, not taken from the user's permissions.
        return Ok(new
        {
            company = new
            {
                company.Name, company.SubHeading, company.Gstin, company.Fssai,
                company.Phone, company.Email, company.Pan,
                address = new[] { branch.Address.Line1 ?? company.Address.Line1,
                                  branch.Address.Line2 ?? company.Address.Line2,
                                  branch.Address.City ?? company.Address.City }.Where(s => !string.IsNullOrWhiteSpace(s)),
                stateCode = branch.Address.StateCode ?? company.Address.StateCode,
                state = branch.Address.State ?? company.Address.State,
                upiId = company.Bank.UpiId,
                bank = new { company.Bank.BankName, company.Bank.AccountNumber, company.Bank.Ifsc, company.Bank.BranchName },
                company.InvoiceFooter,
                company.InvoiceTerms,
            },
            branch = new { branch.Id, branch.Name, branch.Code },
            cashier = new { user.Id, user.FullName, user.UserName },
            settings = settingValues,
            rights = new
            {
                priceOverride = false,
                heldBills = false,
                reprint = true,
            },
        });
    }
}
