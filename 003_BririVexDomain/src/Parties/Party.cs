/*
 * Defines the company-scoped master records for trading parties, their loyalty point movements and
 * employees. One Party row holds customer and supplier details together, with GST, credit,
 * opening-balance, loyalty and bank fields. LoyaltyTransaction rows refer back to a party by
 * PartyId. Address and Bank always start as empty objects, so their fields can be set without null
 * checks.
 */
using BririVex.Domain.Common;
using BririVex.Domain.Catalog;
using BririVex.Domain.Organization;

namespace BririVex.Domain.Parties;

/// <summary>
/// Customer or Supplier — both side by side in the same record so a supplier can also be a customer.
/// </summary>
public class Party : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? LocalName { get; set; }
    public string? ShortName { get; set; }
    public PartyType Type { get; set; }
    public string? Mobile { get; set; }
    public string? AltPhone { get; set; }
    public string? Email { get; set; }
    public string? ContactPerson { get; set; }
    public Address Address { get; set; } = new();

    public Guid? AreaId { get; set; }

    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Aadhaar { get; set; }

    public PricingMode PriceLevel { get; set; }

    public decimal CreditLimit { get; set; }
    public int CreditDays { get; set; }
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// OpeningIsDebit defaults to true, so a new party's opening balance sits on the debit side
    /// until set otherwise.
    /// </summary>
    public bool OpeningIsDebit { get; set; } = true;

    public DateOnly? DateOfBirth { get; set; }
    public DateOnly? Anniversary { get; set; }

    /// <summary>
    /// LoyaltyPoints is a decimal, so fractional points are allowed.
    /// </summary>
    public decimal LoyaltyPoints { get; set; }

    /// <summary>Membership/Loyalty card number.</summary>
    public string? MembershipCardNo { get; set; }

    // Ledger id for this party.
    public Guid LedgerId { get; set; }
    public BankDetails Bank { get; set; } = new();
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Records one loyalty movement for a party, with earned and redeemed points kept in separate
/// fields; DocumentId is null when the movement isn't tied to a document.
/// </summary>
public class LoyaltyTransaction : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid PartyId { get; set; }
    public Guid? DocumentId { get; set; }
    public DateTime AtUtc { get; set; }
    /// <summary>Points earned this transaction.</summary>
    public decimal Earned { get; set; }
    /// <summary>Points redeemed.</summary>
    public decimal Redeemed { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Employee master with optional department, designation and salary-type links, payroll
/// identifiers, salary figures and a salesman flag.
/// </summary>
public class Employee : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Name in the local script.</summary>
    public string? LocalName { get; set; }

    public string? Gender { get; set; }

    public Guid? DepartmentId { get; set; }
    public Guid? DesignationId { get; set; }
    public Guid? SalaryTypeId { get; set; }

    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Aadhaar { get; set; }
    public string? Pan { get; set; }

    // Payroll identifiers.
    /// <summary>Universal Account Number — issued by EPFO.</summary>
    public string? Uan { get; set; }
    /// <summary>PF account number.</summary>
    public string? PfNo { get; set; }
    /// <summary>ESIC insurance number.</summary>
    public string? EsiNo { get; set; }

    /// <summary>
    /// Salary figures are plain decimals with no currency or period attached here.
    /// </summary>
    public decimal BasicSalary { get; set; }
    public decimal RentAmount { get; set; }

    public string? EbNo { get; set; }
    public bool IsSalesman { get; set; }

    public Address Address { get; set; } = new();
    public BankDetails Bank { get; set; } = new();
    public bool IsActive { get; set; } = true;
}
