/*
 * Describes one branch of a company, tied to it by CompanyId, with its own address, an optional
 * GSTIN and a head-office flag.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Organization;

public class Branch : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public Address Address { get; set; } = new();
    public string? Phone { get; set; }
    public string? Gstin { get; set; }
    public bool IsHeadOffice { get; set; }
}
