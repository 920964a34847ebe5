/*
 * Serves the ledger and party master endpoints. Account groups can be deleted only when they are
 * empty and not built in. Account ledgers are listed, validated, mapped and either removed or
 * deactivated. Each customer or supplier gets its own ledger in the debtor or creditor group,
 * sharing its code, name and opening balance. Create, update and delete change the party, its
 * ledger and its open bills together, and save them in one `SaveChangesAsync` call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Parties;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>Account ledgers and customer/supplier masters.</summary>
public sealed partial class MastersController
{
    // --- Account groups / ledgers ------------------------------------------

    [HttpDelete("account-groups/{id:guid}")]
    [Security.Permission("master.account-groups", Domain.Security.PermissionAction.Delete)]
    public async Task<IActionResult> DeleteAccountGroup(Guid id)
    {
        // Built-in groups and groups that still hold ledgers or sub-groups are refused, so the
        // hard delete below only removes a group that nothing points at.
        var g = await db.AccountGroups.FirstOrDefaultAsync(x => x.Id == id);
        if (g is null) return NotFound();
        if (g.IsSystem) return Bad("Built-in groups cannot be deleted.");
        var any = await db.Accounts.AnyAsync(a => a.GroupId == id) ||
                  await db.AccountGroups.AnyAsync(x => x.ParentId == id);
        if (any) return Bad("This group has ledgers or sub-groups.");
        db.AccountGroups.Remove(g);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpGet("accounts")]
    public async Task<IActionResult> Accounts([FromQuery] Guid? groupId, [FromQuery] string? q,
        [FromQuery] bool? bankOnly)
    {
        // Group names are loaded once into a dictionary instead of joined. A ledger whose group is
        // missing gets a null `groupName`.
        var groups = await db.AccountGroups.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name);
        var aq = db.Accounts.AsNoTracking();
        if (groupId is { } gid) aq = aq.Where(a => a.GroupId == gid);
        if (bankOnly == true) aq = aq.Where(a => a.IsBankOrCash);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The trimmed term is wrapped in % so it matches anywhere in the name or code. The
            // third `Like` argument declares backslash as the escape character.
            var p = "%" + PortableQueries.LikeEscape(q.Trim()) + "%";
            aq = aq.Where(a => EF.Functions.Like(a.Name, p, "\\") || EF.Functions.Like(a.Code, p, "\\"));
        }
        var list = await aq.OrderBy(a => a.Name).ToListAsync();
        // Every party ledger id is read into a set so each listed ledger can be flagged `isParty`
        // without a query per row.
        var partySet = (await db.Parties.AsNoTracking().Select(p => p.LedgerId).ToListAsync()).ToHashSet();
        return Ok(list.Select(a => new
        {
            a.Id,
            a.Code,
            a.Name,
            a.GroupId,
            groupName = groups.GetValueOrDefault(a.GroupId),
            a.IsBankOrCash,
            opening = Math.Abs(a.OpeningBalance),
            openingIsDebit = a.OpeningBalance >= 0,
            a.IsActive,
            system = a.System.ToString(),
            isParty = partySet.Contains(a.Id)
        }));
    }

    [HttpPost("accounts")]
    [Security.Permission("master.accounts", Domain.Security.PermissionAction.Create)]
    public async Task<IActionResult> CreateAccount(AccountDto d)
    {
        var err = await ValidateAccount(d, null);
        if (err is not null) return Bad(err);
        // `CompanyId` is set here because `MapAccount` never touches it.
        var a = new Account { CompanyId = Company };
        MapAccount(d, a);
        db.Accounts.Add(a);
        await db.SaveChangesAsync();
        return Ok(new { a.Id });
    }

    [HttpPut("accounts/{id:guid}")]
    [Security.Permission("master.accounts", Domain.Security.PermissionAction.Edit)]
    public async Task<IActionResult> UpdateAccount(Guid id, AccountDto d)
    {
        var a = await db.Accounts.FirstOrDefaultAsync(x => x.Id == id);
        if (a is null) return NotFound();
        var err = await ValidateAccount(d, id);
        if (err is not null) return Bad(err);
        // This runs after validation and compares with the trimmed name, so a built-in ledger can
        // still change group, flags or opening balance, but not its name.
        if (a.System != SystemAccount.None && a.Name != d.Name.Trim())
            return Bad("Built-in ledgers cannot be renamed.");
        MapAccount(d, a);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("accounts/{id:guid}")]
    [Security.Permission("master.accounts", Domain.Security.PermissionAction.Delete)]
    public async Task<IActionResult> DeleteAccount(Guid id)
    {
        var a = await db.Accounts.FirstOrDefaultAsync(x => x.Id == id);
        if (a is null) return NotFound();
        if (a.System != SystemAccount.None) return Bad("Built-in ledgers cannot be deleted.");
        // Party ledgers go through `DeleteParty`, which also removes the party and its open bills.
        if (await db.Parties.AnyAsync(p => p.LedgerId == id))
            return Bad("This is a customer/supplier ledger. Delete it from Ledger Master.");
        // Any voucher entry keeps the row. It is only flagged inactive and the call returns 200
        // with `deactivated` instead of 204.
        if (await db.VoucherEntries.AnyAsync(e => e.AccountId == id))
        {
            a.IsActive = false; // has transactions — deactivate instead of losing history
            await db.SaveChangesAsync();
            return Ok(new { deactivated = true });
        }
        db.Accounts.Remove(a);
        await db.SaveChangesAsync();
        return NoContent();
    }

    private async Task<string?> ValidateAccount(AccountDto d, Guid? id)
    {
        // Checks run in order and the first failure message is returned. On create `id` is null,
        // so the duplicate-name test matches every ledger.
        if (string.IsNullOrWhiteSpace(d.Name)) return "Ledger name is required.";
        if (!await db.AccountGroups.AnyAsync(g => g.Id == d.GroupId)) return "Choose the group.";
        if (d.Opening < 0) return "Enter the opening amount as a positive number and choose Dr / Cr.";
        if (await db.Accounts.AnyAsync(a => a.Name == d.Name.Trim() && a.Id != id))
            return "A ledger with this name already exists.";
        return null;
    }

    private static void MapAccount(AccountDto d, Account a)
    {
        a.Name = d.Name.Trim();
        // When `N` yields null, an existing code is kept, and a new ledger gets one built from its
        // name: "Cash in Hand" becomes "CASH_IN_HAND".
        a.Code = N(d.Code) ?? (string.IsNullOrEmpty(a.Code) ? a.Name.ToUpperInvariant().Replace(' ', '_') : a.Code);
        a.GroupId = d.GroupId;
        a.IsBankOrCash = d.IsBankOrCash;
        a.IsActive = d.IsActive;
        // Opening balances are stored signed, with debit positive and credit negative: 500 Cr is
        // stored as -500.
        a.OpeningBalance = d.OpeningIsDebit ? d.Opening : -d.Opening;
    }

    // --- Parties (Customer / Supplier) -------------------------------------

    private static object Flat(Party p, string? area) => new
    {
        p.Id,
        type = p.Type.ToString(),
        p.Code,
        p.Name,
        p.LocalName,
        p.ShortName,
        p.Mobile,
        p.AltPhone,
        p.Email,
        p.ContactPerson,
        p.Address.Line1,
        p.Address.Line2,
        p.Address.Line3,
        p.Address.City,
        p.Address.District,
        p.Address.State,
        p.Address.StateCode,
        p.Address.Pincode,
        p.AreaId,
        areaName = area,
        p.Gstin,
        p.Pan,
        p.Aadhaar,
        p.Bank.BankName,
        p.Bank.AccountName,
        p.Bank.AccountNumber,
        p.Bank.Ifsc,
        p.Bank.BranchName,
        p.Bank.UpiId,
        priceLevel = p.PriceLevel.ToString(),
        p.CreditLimit,
        p.CreditDays,
        p.OpeningBalance,
        p.OpeningIsDebit,
        p.DateOfBirth,
        p.Anniversary,
        p.MembershipCardNo,
        p.LoyaltyPoints,
        p.IsActive,
        p.LedgerId
    };

    /// <summary>
    /// `Flat` is given no area name here, so `areaName` is always null in this response.
    /// </summary>
    [HttpGet("parties/{id:guid}")]
    public async Task<IActionResult> Party(Guid id)
    {
        var p = await db.Parties.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return p is null ? NotFound() : Ok(Flat(p, null));
    }

    /// <summary>
    /// Any type other than `Supplier` is checked against the customer screen.
    /// </summary>
    private static string ScreenFor(PartyType t) => t == PartyType.Supplier ? "master.suppliers" : "master.customers";

    [HttpPost("parties")]
    public async Task<IActionResult> CreateParty(PartyDto d)
    {
        // The permission screen depends on the party type in the body, so the check runs inside
        // the method.
        if (!await Allowed(ScreenFor(d.Type), Domain.Security.PermissionAction.Create)) return Forbid();
        var err = await ValidateParty(d, null);
        if (err is not null) return Bad(err);
        // `FirstAsync` throws if no group has exactly the chosen name.
        var group = await db.AccountGroups.FirstAsync(g => g.Name == (d.Type == PartyType.Supplier ? "Sundry Creditors" : "Sundry Debtors"));
        var p = new Party { CompanyId = Company, Type = d.Type };
        // A code from the request is used as given, otherwise the next free one is generated.
        // Party and ledger get the same code.
        var code = N(d.Code) ?? await NextPartyCode(d.Type);
        var ledger = new Account { CompanyId = Company, GroupId = group.Id, Code = code, Name = d.Name.Trim() };
        p.LedgerId = ledger.Id;
        // The resolved code goes into `MapParty` through a `with` copy, so the party's code
        // matches its ledger's.
        MapParty(d with { Code = code }, p);
        // This runs after `MapParty` because it reads the party's mapped opening fields.
        ledger.OpeningBalance = p.OpeningIsDebit ? p.OpeningBalance : -p.OpeningBalance;
        db.Accounts.Add(ledger);
        db.Parties.Add(p);
        // This is called before the single save, so whatever it stages is committed together with
        // the party and its ledger.
        await SyncOpeningBill(p);
        await db.SaveChangesAsync();
        return Ok(new { p.Id, p.Code });
    }

    [HttpPut("parties/{id:guid}")]
    public async Task<IActionResult> UpdateParty(Guid id, PartyDto d)
    {
        var p = await db.Parties.FirstOrDefaultAsync(x => x.Id == id);
        if (p is null) return NotFound();
        // Permission comes from the stored type, not from `d.Type`.
        if (!await Allowed(ScreenFor(p.Type), Domain.Security.PermissionAction.Edit)) return Forbid();
        var err = await ValidateParty(d, id);
        if (err is not null) return Bad(err);
        // An empty code in the request keeps the party's current code.
        MapParty(d with { Code = N(d.Code) ?? p.Code }, p);
        var ledger = await db.Accounts.FirstOrDefaultAsync(a => a.Id == p.LedgerId);
        // When the ledger row is missing, only the party is updated.
        if (ledger is not null)
        {
            ledger.Name = p.Name;
            ledger.Code = p.Code;
            ledger.IsActive = p.IsActive;
            ledger.OpeningBalance = p.OpeningIsDebit ? p.OpeningBalance : -p.OpeningBalance;
        }
        await SyncOpeningBill(p);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("parties/{id:guid}")]
    public async Task<IActionResult> DeleteParty(Guid id)
    {
        var p = await db.Parties.FirstOrDefaultAsync(x => x.Id == id);
        if (p is null) return NotFound();
        if (!await Allowed(ScreenFor(p.Type), Domain.Security.PermissionAction.Delete)) return Forbid();
        // A party used by sales, purchases or vouchers is only flagged inactive. Its ledger's
        // `IsActive` is left unchanged.
        var used = await db.SalesDocuments.AnyAsync(s => s.CustomerId == id)
                   || await db.PurchaseDocuments.AnyAsync(x => x.SupplierId == id)
                   || await db.VoucherEntries.AnyAsync(e => e.AccountId == p.LedgerId);
        if (used)
        {
            p.IsActive = false;
            await db.SaveChangesAsync();
            return Ok(new { deactivated = true });
        }
        // An unused party is removed with its ledger and open bills in one save.
        var ledger = await db.Accounts.FirstOrDefaultAsync(a => a.Id == p.LedgerId);
        if (ledger is not null) db.Accounts.Remove(ledger);
        foreach (var ob in await db.OpenBills.Where(b => b.PartyId == id).ToListAsync())
            db.OpenBills.Remove(ob);
        db.Parties.Remove(p);
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// This only reads the next code and does not reserve it. `CreateParty` computes it again when
    /// no code is sent.
    /// </summary>
    [HttpGet("parties/next-code")]
    public async Task<IActionResult> NextCode([FromQuery] PartyType type) =>
        Ok(new { code = await NextPartyCode(type) });

    private async Task<string> NextPartyCode(PartyType type)
    {
        var prefix = type == PartyType.Supplier ? "S" : "C";
        // Codes are matched by prefix only, so a code starting with "C" or "S" counts whatever the
        // party's type. Deleted parties keep their codes, so they count too.
        var used = await db.Parties.IgnoreQueryFilters().Where(p => p.CompanyId == Company && p.Code.StartsWith(prefix)).Select(p => p.Code).ToListAsync();
        // "C0012" parses to 12. A code like "CX1", or one longer than seven characters, counts as
        // 0. With no matches the maximum is 0, so the first code is "C0001".
        var max = used.Select(c =>
                c.Length > 1 && c.Length <= 7 && int.TryParse(c.AsSpan(1), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // The "0000" format pads to four digits. Past 9999 the code simply grows, so 10000 gives
        // "C10000".
        return prefix + (max + 1).ToString("0000");
    }

    /// <summary>Shared checks. Empty codes are allowed — the server assigns them.</summary>
    private async Task<string?> ValidateParty(PartyDto d, Guid? id)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return "Name is required.";
        var mobile = N(d.Mobile);
        // A mobile number must be ten digits, the first being 6 to 9.
        if (mobile is not null && !global::System.Text.RegularExpressions.Regex.IsMatch(mobile, "^[6-9][0-9]{9}$"))
            return "Mobile must be a 10-digit Indian number.";
        var gstin = N(d.Gstin)?.ToUpperInvariant();
        // The GSTIN is upper-cased before matching: two digits, ten letters or digits, one more, a
        // literal Z, then one final letter or digit.
        if (gstin is not null && !global::System.Text.RegularExpressions.Regex.IsMatch(gstin,
            "^[0-9]{2}[A-Z0-9]{10}[0-9A-Z]Z[0-9A-Z]$"))
            return "GSTIN format is not valid (15 characters).";
        if (d.OpeningBalance < 0) return "Enter the opening balance as a positive number and choose Dr / Cr.";
        var code = N(d.Code);
        // Codes must be unique across all parties, customers and suppliers alike, deleted ones included.
        if (code is not null && await db.Parties.IgnoreQueryFilters().AnyAsync(p => p.CompanyId == Company && p.Code == code && p.Id != id))
            return $"Code {code} is already used.";
        // For a supplier, parties typed `Customer` are skipped, and for any other type, parties
        // typed `Supplier` are skipped. The same mobile can therefore sit on one customer and one
        // supplier.
        if (mobile is not null && await db.Parties.AnyAsync(p => p.Mobile == mobile && p.Id != id
                                                                  && (d.Type == PartyType.Supplier ? p.Type != PartyType.Customer : p.Type != PartyType.Supplier)))
            return "Another party already has this mobile number.";
        return null;
    }
}
