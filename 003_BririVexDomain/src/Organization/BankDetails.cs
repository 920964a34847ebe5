/*
 * Holds optional bank account and UPI details, embedded in the company, party and employee
 * records.
 */
namespace BririVex.Domain.Organization;

public class BankDetails
{
    public string? BankName { get; set; }
    public string? AccountName { get; set; }
    public string? AccountNumber { get; set; }
    public string? Ifsc { get; set; }
    public string? BranchName { get; set; }
    public string? UpiId { get; set; }
}
