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
    public sealed record AccountGroupDto(string Name, Guid? ParentId, AccountNature Nature, bool AffectsGrossProfit, int PrintOrder);
    /// <summary>
    /// The opening amount's side is carried separately by OpeningIsDebit, and IsActive defaults to
    /// true when omitted.
    /// </summary>
    public sealed record AccountDto(string Code, string Name, Guid GroupId, bool IsBankOrCash, decimal Opening, bool OpeningIsDebit, bool IsActive = true);
}
