using System;
using System.Collections.Generic;

using SaleRequest = BririVex.Infrastructure.Services.SaleRequest;
using TenderRequest = BririVex.Infrastructure.Services.TenderRequest;

namespace BririVex.Api.Controllers
{
    public sealed partial class SalesAdminController
    {
        /// <summary>A quotation: the sale it quotes, how long it stays valid, its terms and the quotation it replaces.</summary>
        public sealed record QuotationRequest(
            SaleRequest Sale, DateOnly? ValidUntil, string? Terms, Guid? ReplacesId);

        /// <summary>Convert a quotation into a real invoice — only the settlement is needed, the bill follows the quote.</summary>
        public sealed record ConvertRequest(Guid ClientDocumentId, IReadOnlyList<TenderRequest> Tenders);
    }
}
