using System;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Describes the "other side" of cash-vs-bank money movements.
/// </summary>
public sealed record MoneyLeg(string PayMode = "Cash", Guid? AccountId = null,
    string? InstrumentNo = null, DateOnly? InstrumentDate = null);
