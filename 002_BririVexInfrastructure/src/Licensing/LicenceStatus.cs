/*
 * The licence verdict LicenceService computes and LicenceController returns as JSON.
 */
namespace BririVex.Infrastructure.Licensing;

/// <summary>
/// State is one of trial, trialExpired, licensed, expired, tampered or terminal; Allowed is false
/// when changes must be refused, and Message says why to the operator.
/// </summary>
public sealed record LicenceStatus(
    string State,
    bool Allowed,
    string Product,
    string MachineId,
    int TrialDays,
    int DaysLeft,
    DateTime TrialStartUtc,
    DateTime TrialEndsUtc,
    string? LicensedTo,
    string? Plan,
    string? PlanName,
    int Seats,
    bool MobileAllowed,
    string[] Addons,
    string? LicenceId,
    DateTime? ExpiresUtc,
    string Message);
