/*
 * Immutable positional records nested in the controller carry the master-data fields for create
 * and edit requests, with no logic or validation of their own.
 */
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Parties;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController
{
    /// <summary>
    /// DecimalPlaces is a plain int, so no range is enforced here.
    /// </summary>
    public sealed record UnitDto(string Code, string Name, string Uqc, int DecimalPlaces);
    public sealed record AccountGroupDto(string Name, Guid? ParentId, AccountNature Nature, bool AffectsGrossProfit, int PrintOrder);
    /// <summary>
    /// The opening amount's side is carried separately by OpeningIsDebit, and IsActive defaults to
    /// true when omitted.
    /// </summary>
    public sealed record AccountDto(string Code, string Name, Guid GroupId, bool IsBankOrCash, decimal Opening, bool OpeningIsDebit, bool IsActive = true);
    /// <summary>
    /// Only the type, code, name, price level, credit and opening fields are non-nullable, and
    /// IsActive again defaults to true.
    /// </summary>
    public sealed record PartyDto(
        PartyType Type, string Code, string Name, string? LocalName, string? ShortName,
        string? Mobile, string? AltPhone, string? Email, string? ContactPerson,
        string? Line1, string? Line2, string? Line3, string? City, string? District, string? State, string? StateCode, string? Pincode, Guid? AreaId,
        string? Gstin, string? Pan, string? Aadhaar,
        string? BankName, string? AccountName, string? AccountNumber, string? Ifsc, string? BranchName, string? UpiId,
        PricingMode PriceLevel, decimal CreditLimit, int CreditDays, decimal OpeningBalance, bool OpeningIsDebit,
        DateOnly? DateOfBirth, DateOnly? Anniversary, string? MembershipCardNo,
        bool IsActive = true);
}
