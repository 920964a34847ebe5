/*
 * Holds the controller's employee create, read, update and delete actions, the pay-mode bank link
 * listing, and helpers for permission checks, party mapping and the party's opening-balance bill.
 * Create and update share the same steps: require a name, resolve the code, reject a code another
 * employee already uses, copy the request onto the tracked entity with MapEmployee, then save.
 * MapParty and SyncOpeningBill only change tracked entities, so a caller's later SaveChangesAsync
 * is what stores their work. Allowed reads the role's permissions from a cache keyed by the
 * caller's "role" claim.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Organization;
using BririVex.Domain.Parties;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController : ControllerBase
{
    /// <summary>Readable group order for the lookups screen.</summary>
    public static readonly (string Group, string Name)[] LookupGroups =
    [
        ("brand", "Brand"), ("size", "Size"), ("colour", "Colour"), ("style", "Style"),
        ("area", "Area"), ("department", "Department"), ("designation", "Designation"),
        ("salary-type", "Salary Type"), ("exp-category", "Expense Category"),
        ("income-category", "Income Category"), ("sales-person", "Sales Person"), ("bill-type", "Bill Type"),
        ("bill-counter", "Bill Counter"), ("return-type", "Return Type"),
        ("disc-type", "Discount Type"), ("po-type", "PO Type"),
        ("material-type", "Material Type"), ("ledger-status", "Ledger Status"),
    ];

    /// <summary>Every tender mode carrying money.</summary>
    private static readonly TenderType[] LinkableModes =
        [TenderType.Cheque, TenderType.BankTransfer, TenderType.Card, TenderType.Wallet, TenderType.Upi];

    private async Task<bool> Allowed(string screen, PermissionAction action)
    {
        var perms = await PermissionCache.GetAsync(HttpContext.RequestServices, User.FindFirst("role")?.Value);
        // If the role has no entry for the screen, every action on it is denied.
        if (!perms.TryGetValue(screen, out var p)) return false;
        // Any action other than View, Create, Edit or Delete falls through to the Approve flag.
        return action switch
        {
            PermissionAction.View => p.View,
            PermissionAction.Create => p.Create,
            PermissionAction.Edit => p.Edit,
            PermissionAction.Delete => p.Delete,
            _ => p.Approve,
        };
    }

    /// <summary>Generic code + name + local name master (group = brand, size, colour, …).</summary>
    public sealed record LookupDto(string Group, string Code, string Name, string? LocalName, int SortOrder,
        bool IsActive = true);

    private static void MapParty(PartyDto d, Party p)
    {
        p.Type = d.Type; p.Code = d.Code.Trim(); p.Name = d.Name.Trim();
        p.LocalName = N(d.LocalName); p.ShortName = N(d.ShortName);
        p.Mobile = N(d.Mobile); p.AltPhone = N(d.AltPhone); p.Email = N(d.Email);
        p.ContactPerson = N(d.ContactPerson);
        // The GSTIN is upper-cased once so the same value feeds both the state-code fallback and
        // p.Gstin.
        var gstin = N(d.Gstin)?.ToUpperInvariant();
        // With no state code given, the first two characters of the GSTIN are used, e.g. GSTIN
        // "29ABCDE…" gives StateCode "29"; an explicit state code always wins.
        p.Address = new Address { Line1 = N(d.Line1), Line2 = N(d.Line2), Line3 = N(d.Line3),
            City = N(d.City), District = N(d.District), State = N(d.State),
            StateCode = N(d.StateCode) ?? gstin?[..2], Pincode = N(d.Pincode) };
        p.AreaId = d.AreaId;
        p.Gstin = gstin;
        p.Pan = N(d.Pan)?.ToUpperInvariant(); p.Aadhaar = N(d.Aadhaar);
        // The bank details are replaced with a new object rather than merged, so any field the
        // request omits ends up unset.
        p.Bank = new BankDetails { BankName = N(d.BankName), AccountName = N(d.AccountName),
            AccountNumber = N(d.AccountNumber), Ifsc = N(d.Ifsc)?.ToUpperInvariant(),
            BranchName = N(d.BranchName), UpiId = N(d.UpiId) };
        p.PriceLevel = d.PriceLevel; p.CreditLimit = d.CreditLimit; p.CreditDays = d.CreditDays;
        p.OpeningBalance = d.OpeningBalance; p.OpeningIsDebit = d.OpeningIsDebit;
        p.DateOfBirth = d.DateOfBirth; p.Anniversary = d.Anniversary;
        p.MembershipCardNo = N(d.MembershipCardNo);
        p.IsActive = d.IsActive;
    }

    /// <summary>Keeps the party's opening-balance bill in step with its opening balance.</summary>
    private async Task SyncOpeningBill(Party p)
    {
        // The opening bill is found by the same key it is created with below: this party, no
        // linked document and bill number "Opening".
        var bill = await db.OpenBills.FirstOrDefaultAsync(b =>
            b.PartyId == p.Id && b.DocumentId == null && b.BillNo == "Opening");
        // A debit opening balance makes the bill receivable, and a credit one makes it payable.
        var receivable = p.OpeningIsDebit;
        if (p.OpeningBalance == 0)
        {
            // With a zero balance, a bill with nothing settled is deleted. A partly settled bill
            // is kept, with its amount cut to the settled sum so nothing stays outstanding.
            if (bill is not null && bill.Settled == 0) db.OpenBills.Remove(bill);
            else if (bill is not null) bill.Amount = bill.Settled;
            return;
        }
        if (bill is null)
        {
            // A new opening bill takes the current company and branch and is dated today.
            bill = new OpenBill { CompanyId = Company, BranchId = Branch, PartyId = p.Id, BillNo = "Opening",
                BillDate = DateOnly.FromDateTime(DateTime.Today) };
            db.OpenBills.Add(bill);
        }
        bill.IsReceivable = receivable;
        // The amount never drops below what is already settled, e.g. an opening balance of 500
        // against 700 settled gives an amount of 700.
        bill.Amount = Math.Max(p.OpeningBalance, bill.Settled);
    }

    [HttpGet("employees"), Permission("master.employees", PermissionAction.View)]
    public async Task<IActionResult> Employees()
    {
        // Every lookup is loaded once into an Id-to-Name map, so department and designation names
        // are resolved in memory rather than queried per employee. An unknown id gives a null
        // name.
        var look = await db.Lookups.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name);
        var rows = await db.Employees.AsNoTracking().OrderBy(e => e.Name).ToListAsync();
        // The salary type is returned as an id only, with no resolved name.
        return Ok(rows.Select(e => new
        {
            e.Id, e.Code, e.Name, e.LocalName, e.Gender,
            e.DepartmentId, departmentName = e.DepartmentId is { } d ? look.GetValueOrDefault(d) : null,
            e.DesignationId, designationName = e.DesignationId is { } g ? look.GetValueOrDefault(g) : null,
            e.SalaryTypeId,
            e.Address.Line1, e.Address.Line2, e.Address.City, e.Address.State, e.Address.Pincode,
            e.Phone, e.Email, e.Aadhaar, e.Pan, e.Uan, e.PfNo, e.EsiNo,
            e.Bank.BankName, e.Bank.AccountNumber, e.Bank.Ifsc,
            e.BasicSalary, e.RentAmount, e.EbNo, e.IsSalesman, e.IsActive,
        }));
    }

    /// <summary>Category tree.</summary>
    public sealed record CategoryDto(string Name, string? LocalName, Guid? ParentId, int SortOrder);

    /// <summary>Unit of measure master.</summary>
    public sealed partial record UnitDto(string Code, string Name, string? Uqc, int DecimalPlaces);

    [HttpPost("employees"), Permission("master.employees", PermissionAction.Create)]
    public async Task<IActionResult> CreateEmployee(EmployeeDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Name is required.");
        var e = new Employee { CompanyId = Company };
        var code = N(d.Code);
        if (code is null)
        {
            // With no code supplied, every code is loaded, the text after its first character is
            // parsed as a number (non-numeric counts as 0), and the maximum plus one is padded to
            // three digits. E.g. E007 and E012 give E013, and 999 gives E1000.
            var codes = await db.Employees.Select(x => x.Code).ToListAsync();
            var max = codes.Select(c => c.Length > 1 && int.TryParse(c[1..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
            code = "E" + (max + 1).ToString("000");
        }
        // The duplicate check covers both supplied and generated codes.
        if (await db.Employees.AnyAsync(x => x.Code == code))
            return Bad($"Code {code} is already used.");
        // The request is copied with the resolved code because MapEmployee assigns d.Code as
        // given.
        MapEmployee(d with { Code = code }, e);
        db.Employees.Add(e);
        await db.SaveChangesAsync();
        return Ok(new { e.Id, e.Code });
    }

    [HttpPut("employees/{id:guid}"), Permission("master.employees", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateEmployee(Guid id, EmployeeDto d)
    {
        var e = await db.Employees.FirstOrDefaultAsync(x => x.Id == id);
        if (e is null) return NotFound();
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Name is required.");
        // A blank code keeps the employee's current code.
        var code = N(d.Code) ?? e.Code;
        // The employee being updated is excluded, so keeping its own code is not a conflict.
        if (await db.Employees.AnyAsync(x => x.Code == code && x.Id != id))
            return Bad($"Code {code} is already used.");
        MapEmployee(d with { Code = code }, e);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("employees/{id:guid}"), Permission("master.employees", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteEmployee(Guid id)
    {
        var e = await db.Employees.FirstOrDefaultAsync(x => x.Id == id);
        if (e is null) return NotFound();
        // The row is removed outright rather than marked inactive.
        db.Employees.Remove(e);
        await db.SaveChangesAsync();
        return NoContent();
    }

    private static void MapEmployee(EmployeeDto d, Employee e)
    {
        // Code is not trimmed or checked here, so both callers resolve it before calling.
        e.Code = d.Code; e.Name = d.Name.Trim(); e.LocalName = N(d.LocalName); e.Gender = N(d.Gender);
        e.DepartmentId = d.DepartmentId; e.DesignationId = d.DesignationId; e.SalaryTypeId = d.SalaryTypeId;
        // The address and bank details are rebuilt on every save, and only these fields are set on
        // them.
        e.Address = new Address { Line1 = N(d.Line1), Line2 = N(d.Line2),
            City = N(d.City), State = N(d.State), Pincode = N(d.Pincode) };
        e.Phone = N(d.Phone); e.Email = N(d.Email); e.Aadhaar = N(d.Aadhaar);
        e.Pan = N(d.Pan)?.ToUpperInvariant(); e.Uan = N(d.Uan); e.PfNo = N(d.PfNo); e.EsiNo = N(d.EsiNo);
        e.Bank = new BankDetails { BankName = N(d.BankName), AccountNumber = N(d.AccountNumber),
            Ifsc = N(d.Ifsc)?.ToUpperInvariant() };
        e.BasicSalary = d.BasicSalary; e.RentAmount = d.RentAmount; e.EbNo = N(d.EbNo);
        e.IsSalesman = d.IsSalesman; e.IsActive = d.IsActive;
    }

    // -- pay mode → bank account links ----------------------------------------

    /// <summary>Stored bank account per money-carrying mode (null when unlinked).</summary>
    [HttpGet("paymode-links"), Permission("master.paymode-bank", PermissionAction.View)]
    public async Task<IActionResult> PayModeLinks()
    {
        var rows = new List<object>();
        // The settings store is read once per mode, and rows come back in LinkableModes order.
        foreach (var mode in LinkableModes)
        {
            var raw = await settings.GetAsync(Company, SettingsService.Keys.PayModeBank(mode.ToString()));
            // A stored value that does not parse as a Guid, including a missing one, is reported
            // as a null accountId.
            rows.Add(new { payMode = mode.ToString(), accountId = Guid.TryParse(raw, out var id) ? id : (Guid?)null });
        }
        return Ok(rows);
    }
}
