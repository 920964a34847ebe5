/*
 * Gives the authorized api/masters controller the record types that describe party and employee
 * request bodies. This part of the partial class holds only these two nested records.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BririVex.Domain.Catalog;
using BririVex.Domain.Parties;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController : ControllerBase
{
    /// <summary>
    /// Only Name is a non-nullable string, and every other text field may be null. The enums, money
    /// and day counts are value types, so a missing JSON member arrives as its default, for example
    /// CreditLimit 0. OpeningIsDebit says which side OpeningBalance is on.
    /// </summary>
    public sealed record PartyDto(
        PartyType Type, string? Code, string Name, string? LocalName, string? ShortName,
        string? Mobile, string? AltPhone, string? Email, string? ContactPerson,
        string? Line1, string? Line2, string? Line3, string? City, string? District,
        string? State, string? StateCode, string? Pincode, Guid? AreaId,
        string? Gstin, string? Pan, string? Aadhaar,
        string? BankName, string? AccountName, string? AccountNumber, string? Ifsc,
        string? BranchName, string? UpiId, PricingMode PriceLevel, decimal CreditLimit,
        int CreditDays, decimal OpeningBalance, bool OpeningIsDebit,
        DateOnly? DateOfBirth, DateOnly? Anniversary, string? MembershipCardNo, bool IsActive = true);

    /// <summary>
    /// As in PartyDto, IsActive defaults to true, so a body that leaves it out gives an active
    /// employee. BasicSalary and RentAmount carry no range limit on the record.
    /// </summary>
    public sealed record EmployeeDto(
        string? Code, string Name, string? LocalName, string? Gender,
        Guid? DepartmentId, Guid? DesignationId, Guid? SalaryTypeId,
        string? Line1, string? Line2, string? City, string? State, string? Pincode,
        string? Phone, string? Email, string? Aadhaar, string? Pan, string? Uan,
        string? PfNo, string? EsiNo, string? BankName, string? AccountNumber, string? Ifsc,
        decimal BasicSalary, decimal RentAmount, string? EbNo, bool IsSalesman, bool IsActive = true);
}
