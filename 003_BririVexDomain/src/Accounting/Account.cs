/*
 * Holds the chart of accounts: groups (with their nature: asset, liability, equity, income,
 * expense) and the ledger accounts under them. A ledger the posting services need by role (cash,
 * sales, output CGST …) is marked with its SystemAccount; every other ledger has None.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Accounting;

/// <summary>An account group, e.g. "Sundry Debtors" (Asset) under "Current Assets".</summary>
public class AccountGroup : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public AccountNature Nature { get; set; }
    public Guid? ParentId { get; set; }

    /// <summary>Sales, purchase and direct-expense groups count toward gross profit.</summary>
    public bool AffectsGrossProfit { get; set; }

    /// <summary>A built-in group, created at setup.</summary>
    public bool IsSystem { get; set; }
    public int PrintOrder { get; set; }
}

/// <summary>A ledger account. A party's ledger is the account its Party.LedgerId names.</summary>
public class Account : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid GroupId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The role this ledger plays for the posting services; None for an ordinary ledger.</summary>
    public SystemAccount System { get; set; }
    public bool IsBankOrCash { get; set; }

    /// <summary>Signed opening balance: positive is debit, negative is credit.</summary>
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
}
