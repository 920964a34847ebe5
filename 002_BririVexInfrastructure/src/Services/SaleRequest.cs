using System;
using System.Collections.Generic;
using BririVex.Domain.Catalog;
using BririVex.Domain.Sales;

namespace BririVex.Infrastructure.Services;

/// <summary>Everything needed to ring and post one SALE / RETURN.</summary>
public sealed record SaleRequest(
    Guid ClientDocumentId,
    SalesKind Kind,
    IReadOnlyList<SaleLineRequest> Lines,
    IReadOnlyList<TenderRequest> Tenders,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? CustomerMobile = null,
    PricingMode PricingMode = PricingMode.Retail,
    InvoiceTaxType TaxType = InvoiceTaxType.IntraState,
    string? PlaceOfSupply = null,
    decimal BillDiscountAmount = 0m,
    decimal BillDiscountPercent = 0m,
    decimal LessAmount = 0m,
    decimal FreightAmount = 0m,
    decimal FreightGstPercent = 0m,
    decimal LoadingAmount = 0m,
    decimal LoadingGstPercent = 0m,
    Guid? SalesmanId = null,
    Guid? ReferenceDocumentId = null,
    bool Hold = false,
    string? Remarks = null,
    DateOnly? Date = null,
    Guid? ResumedHeldId = null);
