/*
 * Defines the top-level company record that other records point to through CompanyId; unlike them,
 * it carries no company scope of its own. It holds identity, tax registrations, address, bank
 * details, invoice print text and financial-year settings.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Organization;

/// <summary>
/// A company (legal entity). Top-level tenant.
/// All masters and vouchers are owned by a single legal entity with its own GSTIN, address and FY start.
/// </summary>
public class Company : Entity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SubHeading { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? AltPhone { get; set; }

    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Fssai { get; set; }
    public string? Jurisdiction { get; set; }

    public Address Address { get; set; } = new();

    /// <summary>Bank account for invoice print (account holder, account no, branch, IFSC).</summary>
    public BankDetails Bank { get; set; } = new();

    /// <summary>File path of the company logo.</summary>
    public string? LogoPath { get; set; }

    /// <summary>Terms & conditions / footer printed on invoices.</summary>
    public string? InvoiceFooter { get; set; }

    /// <summary>Inclusion terms (e.g. "E. & O.E.", "No returns after 7 days").</summary>
    public string? InvoiceTerms { get; set; }

    /// <summary>
    /// Nullable, so a company can have no lock date at all.
    /// </summary>
    public DateOnly? BooksLockedUpTo { get; set; }

    /// <summary>Month the financial year starts. Default April.</summary>
    public int FinancialYearStartMonth { get; set; } = 4;
}
