/*
 * Serves the till's tax-rate lookup as a read-only query, and stores each pay mode's
 * ledger link as a company-wide setting row keyed by the pay mode's name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>
/// Lookup tables for the client: units of measure, tax rates and the ledger
/// linked to each pay mode.
/// </summary>
public sealed partial class MastersController : ControllerBase
{
    [HttpGet("taxrates")]
    public async Task<IActionResult> TaxRates() =>
        Ok((await db.TaxRates.AsNoTracking()
            .Select(t => new { t.Id, t.Name, t.GstPercent, t.CessPercent, t.IsExempt }).ToListAsync())
            .OrderBy(t => t.GstPercent).ThenBy(t => t.CessPercent));

    /// <summary>Point several pay modes at a bank / cash ledger.</summary>
    [HttpPut("paymodes/links"), Security.Permission("master.paymode-bank", Domain.Security.PermissionAction.Edit)]
    public async Task<IActionResult> SavePayModeLinks([FromBody] PayModeLinkDto[] links)
    {
        foreach (var l in links)
        {
            // Numeric text such as "2" also parses to a TenderType, so the LinkableModes check
            // decides which modes are accepted.
            if (!Enum.TryParse<TenderType>(l.PayMode, out var tender) || !LinkableModes.Contains(tender))
                return Bad($"Unknown pay mode {l.PayMode}.");
            // A null AccountId skips this check and clears the link.
            if (l.AccountId is { } aid && !await db.Accounts.AnyAsync(a => a.Id == aid && a.IsBankOrCash))
                return Bad("Link pay modes only to bank / cash ledgers.");
            // The key is built from the enum name, so it comes out the same whatever form PayMode
            // was sent in.
            var key = SettingsService.Keys.PayModeBank(tender.ToString());
            var row = db.Settings.Local.FirstOrDefault(s => s.Key == key && s.BranchId == null && s.NodeId == null)
                      ?? await db.Settings.FirstOrDefaultAsync(s => s.Key == key && s.BranchId == null && s.NodeId == null);
            row ??= db.Settings.Add(new Setting { CompanyId = Company, Key = key }).Entity;
            // An empty value stands for no link.
            row.Value = l.AccountId?.ToString() ?? "";
        }
        // Saving happens once, after the loop, so an invalid entry returns before this call writes
        // any link.
        await db.SaveChangesAsync();
        return NoContent();
    }
}
