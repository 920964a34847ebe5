/*
 * Serves the tenant's own company record and its branch register over HTTP, checking every
 * incoming form before anything is written. Text fields pass through N (trim, blank becomes null)
 * or U (the same, then upper-cased), and the validators see the same normalised values that get
 * stored. The company save runs its checks in a fixed order, applies the whole record, writes an
 * audit entry only when the books-lock date changes, then commits once. Branch create and update
 * share ValidateBranch and Apply. Apply can demote other head-office rows, and those changes
 * commit in the same SaveChangesAsync as the edited branch.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// The tenant's own company: identity, tax IDs, address, bank, and
/// the invoice-print footer. Printed on every invoice; the GSTIN decides
/// CGST+SGST vs IGST on a bill.
///
/// Also the branch register: each branch carries its own address and GSTIN.
/// </summary>
[ApiController, Authorize, Route("api/company")]
public sealed class CompanyController(BririVexDbContext db, IRequestContext ctx) : ControllerBase
{
    /// <summary>
    /// Permission key shared by every settings endpoint here; Get and BranchList carry no
    /// Permission attribute, so any authorised login can call them.
    /// </summary>
    private const string CompanyPermission = "settings.company";

    private readonly BririVexDbContext _db = db;
    private readonly IRequestContext _ctx = ctx;
    /// <summary>
    /// Reading `.Value` on a null Guid? throws InvalidOperationException, so every action that
    /// touches Company assumes the request context has already resolved a company.
    /// </summary>
    private Guid Company => _ctx.CompanyId!.Value;

    /// <summary>
    /// Every validation failure leaves as 400 with a single `error` field, which is the shape the
    /// branch endpoints' 404 and 422 bodies also use.
    /// </summary>
    private IActionResult Bad(string m) => BadRequest(new { error = m });

    /// <summary>
    /// Whitespace-only or empty text becomes null, and anything else is trimmed; "  Chennai " is
    /// stored as "Chennai".
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Upper-cases after N, so " 33abcde… " is checked and stored in capitals and a lowercase entry
    /// still passes the tax-ID patterns.
    /// </summary>
    private static string? U(string? s) => N(s)?.ToUpperInvariant();

    /// <summary>The tenant itself, plus which branch this token is fixed to.</summary>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var c = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == Company);

        // BranchId is the branch fixed on the token; when it is null or matches no row, `branch`
        // is returned as null rather than failing the call.
        Branch? branch = await _db.Branches.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == _ctx.BranchId);
        if (c is null) return NotFound();

        return Ok(new
        {
            c.Id,
            c.Name,
            c.SubHeading,
            c.Gstin,
            c.Phone,
            c.Address.City,
            c.Address.StateCode,
            branch = branch is null ? null : new { branch.Id, branch.Code, branch.Name }
        });
    }

    /// <summary>The whole company record for the settings screen.</summary>
    [HttpGet("details")]
    [Permission(CompanyPermission, PermissionAction.View)]
    public async Task<IActionResult> Details()
    {
        var c = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == Company);
        if (c is null) return NotFound(new { error = "Company not found." });

        // Returns the address and bank as nested objects, so the settings screen can send them
        // straight back as AddressDto and BankDto to Update.
        return Ok(new
        {
            c.Id,
            c.Code,
            c.Name,
            c.SubHeading,
            address = AddressOut(c.Address),
            c.Email,
            c.Phone,
            c.AltPhone,
            c.Gstin,
            c.Pan,
            c.Fssai,
            c.Jurisdiction,
            bank = new { c.Bank.BankName, c.Bank.AccountName, c.Bank.AccountNumber, c.Bank.Ifsc, c.Bank.BranchName, c.Bank.UpiId },
            c.InvoiceFooter,
            c.InvoiceTerms,
            c.FinancialYearStartMonth,
            c.BooksLockedUpTo
        });
    }


    /// <summary>
    /// The whole company record as the settings screen sends it. Empty text
    /// reads back as null, which the invoice prints as "no terms".
    /// </summary>
    public sealed record CompanyDto(
        string Code, string Name, string? SubHeading, AddressDto? Address,
        string? Email, string? Phone, string? AltPhone,
        string? Gstin, string? Pan, string? Fssai, string? Jurisdiction,
        BankDto? Bank, string? InvoiceFooter, string? InvoiceTerms,
        int FinancialYearStartMonth, DateOnly? BooksLockedUpTo);

    /// <summary>
    /// City, State and StateCode are non-nullable in the record, but they are still run through N
    /// on save, so blank values are stored as null.
    /// </summary>
    public sealed record AddressDto(string? Line1, string? Line2, string? Line3, string City,
        string? District, string State, string StateCode, string Pincode);

    public sealed record BankDto(string? BankName, string? AccountName, string? AccountNumber,
        string? Ifsc, string? BranchName, string? UpiId);

    /// <summary>
    /// Whole-record save — identity, tax ids, and the invoice-print footer.
    /// </summary>
    [HttpPut]
    [Permission(CompanyPermission, PermissionAction.Edit)]
    public async Task<IActionResult> Update(CompanyDto d)
    {
        // Loaded with tracking, because Update edits this entity in place and SaveChangesAsync
        // writes only the changed columns.
        var c = await _db.Companies.FirstOrDefaultAsync(x => x.Id == Company);
        if (c is null) return NotFound(new { error = "Company not found." });


        if (string.IsNullOrWhiteSpace(d.Name))
            return Bad("Company name is required.");

        // AddressError lets a null address through, but the state-code check just below rejects
        // it, so Update never saves a company without an address.
        var e = AddressError(d.Address); if (e is not null) return Bad(e);

        // The GSTIN is the tax identifier; the state code on the address decides
        // CGST+SGST vs IGST, so the two must agree.
        if (N(d.Address?.StateCode) is null)
            return Bad("State code is required (it decides CGST+SGST or IGST).");


        // GstinError also compares the GSTIN prefix with the state code, so "33…" with state code
        // 29 is refused here.
        var gst = GstinError(U(d.Gstin), N(d.Address?.StateCode));
        if (gst is not null) return Bad(gst);

        var pan = U(d.Pan);


        if (pan is not null && !Regex.IsMatch(pan, @"^[A-Z]{5}[0-9]{4}[A-Z]$"))
            return Bad("PAN must be 10 characters like ABCDE1234F.");


        // The GSTIN already carries the PAN inside it (chars 3–12): a shop whose
        // PAN contradicts its own GSTIN will fail e-invoicing upstream.
        var gstin = U(d.Gstin);
        // Substring cannot go out of range: a non-null GSTIN at this point has already matched the
        // 15-character pattern in GstinError.
        if (gstin is not null && pan is not null && gstin.Substring(2, 10) != pan)
            return Bad("PAN does not match the PAN inside the GSTIN.");


        var fssai = N(d.Fssai);


        // Exactly fourteen digits, with no spaces or dashes, because N trims only the ends.
        if (fssai is not null && !Regex.IsMatch(fssai, @"^[0-9]{14}$"))

            return Bad("FSSAI licence number is 14 digits.");


        var em = N(d.Email);
        // A loose shape check: one @, no whitespace, and at least one dot after the @.
        if (em is not null && !Regex.IsMatch(em, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))

            return Bad("E-mail address is not valid.");



        var ifsc = U(d.Bank?.Ifsc);

        // Four letters, a literal zero, then six letters or digits, for eleven characters in
        // total.
        if (ifsc is not null && !Regex.IsMatch(ifsc, @"^[A-Z]{4}0[A-Z0-9]{6}$"))
            return Bad("IFSC must be 11 characters like SBIN0001234.");


        var upi = N(d.Bank?.UpiId);
        if (upi is not null && !Regex.IsMatch(upi, @"^[\w.\-]{2,}@[A-Za-z]{2,}$"))
            return Bad("UPI ID must look like name@bank.");


        // Range pattern: 0 and 13 are rejected, and 1 through 12 inclusive are accepted.
        if (d.FinancialYearStartMonth is < 1 or > 12)
            return Bad("Financial year start month must be 1–12.");



        // An invoice prints on one page; past a few paragraphs of terms the print
        // layout shears. Cap it here so the receipt never degrades at print time.

        if ((d.InvoiceTerms?.Length ?? 0) > 4000)
            return Bad("Terms are too long (max 4000 characters).");


        // An empty code keeps the stored one, while every other optional field is overwritten,
        // including with null.
        c.Code = N(d.Code) ?? c.Code;
        c.Name = d.Name.Trim();
        c.SubHeading = N(d.SubHeading);
        c.Address = ToAddress(d.Address);
        c.Email = N(d.Email);
        c.Phone = N(d.Phone);
        c.AltPhone = N(d.AltPhone);
        c.Gstin = U(d.Gstin);
        c.Pan = U(d.Pan);
        c.Fssai = N(d.Fssai);
        c.Jurisdiction = N(d.Jurisdiction);
        // A fresh BankDetails replaces the old one, so a null Bank in the request clears every
        // bank field.
        c.Bank = new BankDetails
        {
            BankName = N(d.Bank?.BankName),
            AccountName = N(d.Bank?.AccountName),
            AccountNumber = N(d.Bank?.AccountNumber),
            Ifsc = U(d.Bank?.Ifsc),
            BranchName = N(d.Bank?.BranchName),
            UpiId = N(d.Bank?.UpiId)
        };


        c.InvoiceFooter = N(d.InvoiceFooter);
        c.InvoiceTerms = N(d.InvoiceTerms);
        c.FinancialYearStartMonth = d.FinancialYearStartMonth;

        // Moving the lock is the owner's single decision about the whole
        // books — the audit line is the answer to "who back-dated last March".


        if (c.BooksLockedUpTo != d.BooksLockedUpTo)
            _db.AuditLogs.Add(new AuditLog
            {
                CompanyId = Company,
                UserId = _ctx.UserId,
                AtUtc = DateTime.UtcNow,
                Action = "books.lock",
                Detail = $"{c.BooksLockedUpTo} → {d.BooksLockedUpTo}"
            });


        c.BooksLockedUpTo = d.BooksLockedUpTo;

        // Writes the company changes and any audit row in one call.
        await _db.SaveChangesAsync();
        return NoContent();
    }

    private static object AddressOut(Address a) => new
    {
        a.Line1,
        a.Line2,
        a.Line3,
        a.City,
        a.District,
        a.State,
        a.StateCode,
        a.Pincode
    };

    /// <summary>The GSTIN shape and its check letter, so a typo is caught here.</summary>
    public static string? GstinError(string? gstin, string? stateCode)
    {
        if (gstin is null) return null;


        // The pattern fixes the layout: two digits, five letters, four digits, a letter, then a
        // character from 1–9 or A–Z, one letter or digit, and the check character.
        if (!Regex.IsMatch(gstin, @"^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z][A-Z0-9][0-9A-Z]$"))

            return "GSTIN must be 15 characters like 33ABCDE1234F1Z5.";

        // Each character's value is its index here, so '0'–'9' are 0–9 and 'A'–'Z' are 10–35.
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        int sum = 0;
        // Only the first fourteen characters feed the sum; the fifteenth is the one being checked.
        for (int i = 0; i < 14; i++)
        {
            int v = alphabet.IndexOf(gstin[i]);
            // Even positions are weighted 1 and odd positions 2, counting from zero.
            int f = i % 2 == 0 ? 1 : 2;
            int p = v * f;
            // Folds the product back into base 36: 'Z' at an odd position gives 35×2=70, which
            // adds 70/36=1 plus 70%36=34, so 35.
            sum += p / 36 + p % 36;
        }
        // The check value brings the total up to a multiple of 36: a sum%36 of 10 gives
        // alphabet[26]='Q', and a sum%36 of 0 gives (36−0)%36=0, so '0'.
        char expected = alphabet[(36 - (sum % 36)) % 36];
        if (gstin[14] != expected)
            return "GSTIN check digit is wrong — please re-check the number.";

        // Runs only after the shape and the check character have passed, so the state-code
        // mismatch message is shown only for an otherwise well-formed GSTIN.
        if (stateCode is not null && gstin[..2] != stateCode)
            return $"GSTIN starts with {gstin[..2]} but the state code is {stateCode}."
                   ;
        return null;
    }


    private static string? AddressError(AddressDto? a)
    {
        if (a is null) return null;
        // Only a present state code or pincode is checked; blank ones pass here and are stored as
        // null.
        if (N(a.StateCode) is { } sc && !Regex.IsMatch(sc, @"^[0-9]{2}$"))
            return "State code must be 2 digits (e.g. 33 for Tamil Nadu).";
        // Six digits and no leading zero, so 600001 passes and 060001 fails.
        if (N(a.Pincode) is { } pc && !Regex.IsMatch(pc, @"^[1-9][0-9]{5}$"))
            return "Pincode must be 6 digits.";
        return null;
    }

    /// <summary>
    /// A null DTO yields an empty Address rather than null, so reads such as c.Address.City do not
    /// dereference null.
    /// </summary>
    private static Address ToAddress(AddressDto? a) => a is null ? new()
    {
    }
    : new Address
    {
        Line1 = N(a.Line1),
        Line2 = N(a.Line2),
        Line3 = N(a.Line3),
        City = N(a.City),
        District = N(a.District),
        State = N(a.State),
        StateCode = N(a.StateCode),
        Pincode = N(a.Pincode)
    };


    // ---- Branches -------------------------------------------------------
    /// <summary>Every branch with its address.</summary>
    [HttpGet("branches")]
    [Permission(CompanyPermission, PermissionAction.View)]
    public async Task<IActionResult> Branches()
    {
        var rows = await _db.Branches.AsNoTracking().ToListAsync();
        // Sorted in memory after loading: descending on the bool puts the head office first, then
        // the rest follow by code.
        return Ok(rows.OrderByDescending(b => b.IsHeadOffice).ThenBy(b => b.Code)

            .Select(b => new
            {
                b.Id,

                b.Code,

                b.Name,

                address = AddressOut(b.Address),

                b.Address.City,

                b.Address.StateCode,

                b.Phone,

                b.Gstin,

                b.IsHeadOffice
            }));
    }


    /// <summary>The picker the toolbar uses. Code plus name is enough to choose by.</summary>
    /// <remarks>
    /// Readable with any tenant login, not just the head office: a cashier sits
    /// at a branch and picks it from this list.
    /// </remarks>
    [HttpGet("branch-list")]
    public async Task<IActionResult> BranchList()
    {
        var rows = await _db.Branches.AsNoTracking().ToListAsync();
        // Same head-office-first order as Branches, but the rest are sorted by name for the
        // picker.
        return Ok(rows.OrderByDescending(b => b.IsHeadOffice).ThenBy(b => b.Name)
            .Select(b => new { b.Id, b.Code, b.Name }));
    }

    public sealed record BranchDto(
        string Code, string Name, AddressDto? Address,
        string? Phone, string? Gstin, bool IsHeadOffice);

    /// <summary>Common branch validation: a unique code, a valid address, one head office.</summary>
    private async Task<string?> ValidateBranch(BranchDto d, Guid? id)
    {
        // The length limit applies after trimming, so "  AB  " counts as two characters.
        if (string.IsNullOrWhiteSpace(d.Code) || d.Code.Trim().Length > 6)
            return "Branch code: 1–6 characters.";
        if (string.IsNullOrWhiteSpace(d.Name)) return "Branch name is required.";

        var code = d.Code.Trim().ToUpperInvariant();


        // Compares the upper-cased code, because Apply stores codes that way; on create id is
        // null, so b.Id != id holds for every row and all of them are checked.
        if (await _db.Branches.AnyAsync(b => b.Code == code && b.Id != id))
            return $"Branch code '{code}' is already used.";


        if (AddressError(d.Address) is { } ae) return ae;
        if (GstinError(U(d.Gstin), N(d.Address?.StateCode)) is { } ge) return ge;


        // A branch that is not itself the head office needs another head office to exist, so the
        // last head office cannot be switched off and a first branch must be created as head
        // office.
        if (!d.IsHeadOffice && !await _db.Branches.AnyAsync(b => b.IsHeadOffice && b.Id != id))
            return "One branch must be the head office.";

        return null;
    }


    /// <summary>Copies the form onto a branch; a new head office demotes the old one.</summary>
    private async Task Apply(Branch b, BranchDto d)
    {
        b.Code = d.Code.Trim().ToUpperInvariant();
        b.Name = d.Name.Trim();
        b.Address = ToAddress(d.Address);
        b.Phone = N(d.Phone);
        b.Gstin = U(d.Gstin);
        b.IsHeadOffice = d.IsHeadOffice;


        // Runs after the flag is set, and the demoted rows are tracked, so the caller's single
        // SaveChangesAsync switches the head office in one write.
        if (d.IsHeadOffice)
        {
            var others = await _db.Branches.Where(x => x.Id != b.Id && x.IsHeadOffice).ToListAsync();
            foreach (var o in others) o.IsHeadOffice = false;
        }
    }

    /// <summary>Add a branch.</summary>
    [HttpPost("branches")]
    [Permission(CompanyPermission, PermissionAction.Create)]
    public async Task<IActionResult> CreateBranch(BranchDto d)
    {
        // Validates before anything is tracked, so a rejected form adds nothing to the context.
        if (await ValidateBranch(d, null) is { } err) return Bad(err);

        var b = new Branch { CompanyId = Company };
        // Apply may query and demote other branches, so it runs before the new branch is added.
        await Apply(b, d);
        _db.Branches.Add(b);
        await _db.SaveChangesAsync();
        // Reads b.Id after the save, once the row has been written.
        return Ok(new { id = b.Id });
    }

    /// <summary>Change a branch.</summary>
    [HttpPut("branches/{id:guid}")]
    [Permission(CompanyPermission, PermissionAction.Edit)]
    public async Task<IActionResult> UpdateBranch(Guid id, BranchDto d)
    {
        var b = await _db.Branches.FirstOrDefaultAsync(x => x.Id == id);
        if (b is null) return NotFound(new { error = "Branch not found." });
        // Passing the branch's own id lets it keep its code and, when it is already head office,
        // its head-office flag.
        if (await ValidateBranch(d, id) is { } err) return Bad(err);

        await Apply(b, d);
        await _db.SaveChangesAsync();
        return Ok(new { id = b.Id });
    }

    /// <summary>Remove a branch with no history on it.</summary>
    [HttpDelete("branches/{id:guid}")]
    [Permission(CompanyPermission, PermissionAction.Delete)]
    public async Task<IActionResult> DeleteBranch(Guid id)
    {
        var b = await _db.Branches.FirstOrDefaultAsync(x => x.Id == id);
        if (b is null) return NotFound(new { error = "Branch not found." });
        // Head office and the signed-in branch are refused with 422 before the history scan below
        // runs.
        if (b.IsHeadOffice) return UnprocessableEntity(new { error = "The head office cannot be deleted." });
        if (id == _ctx.BranchId)
            return UnprocessableEntity(new { error = "You are signed in to this branch." });


        // Any one of these tables referring to the branch blocks the delete; the checks stop at
        // the first match.
        if (await _db.Nodes.AnyAsync(x => x.BranchId == id)
            || await _db.SalesDocuments.AnyAsync(x => x.BranchId == id)
            || await _db.PurchaseDocuments.AnyAsync(x => x.BranchId == id)
            || await _db.StockMovements.AnyAsync(x => x.BranchId == id)
            || await _db.Vouchers.AnyAsync(x => x.BranchId == id))

            return UnprocessableEntity(new { error = "This branch has counters or transactions and cannot be deleted." });

        // Park the code: the unique index still holds the old one, and a new
        // branch may well want it. The name and address are not identity.
        b.Code = $"{b.Code}~{DateTime.UtcNow:HHmmss}";
        _db.Branches.Remove(b);
        await _db.SaveChangesAsync();
        return NoContent();
    }
}
