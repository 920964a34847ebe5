using System;
using System.Collections.Generic;

using SaleRequest = BririVex.Infrastructure.Services.SaleRequest;
using TenderRequest = BririVex.Infrastructure.Services.TenderRequest;

namespace BririVex.Api.Controllers
{
    public sealed partial class SalesAdminController
    {
        /// <summary>Convert a quotation into a real invoice — only the settlement is needed, the bill follows the quote.</summary>
        public sealed record ConvertRequest(Guid ClientDocumentId, IReadOnlyList<TenderRequest> Tenders);
    }
}
