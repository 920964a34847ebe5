/*
 * Holds the central node's licence state, which is the trial start, activation key and clock
 * high-water mark. It also keeps one row per device that has logged in, for seat counting and
 * revocation.
 */
namespace BririVex.Domain.Security;

/// <summary>Stored on the central node only: the trial start and the activation key once bought.</summary>
public class LicenceRecord
{
    public int Id { get; set; }
    public DateTime TrialStartUtc { get; set; }

    /// <summary>The clock high-water mark — used to detect a system clock wound back to extend a trial.</summary>
    public DateTime LastSeenUtc { get; set; }

    /// <summary>The activation key once purchased.</summary>
    public string? LicenceKey { get; set; }
    /// <summary>
    /// Stays null until a key is activated.
    /// </summary>
    public DateTime? ActivatedUtc { get; set; }
}

/// <summary>
/// A device that has logged in, tracked for the multi-PC count and the revoke list.
/// </summary>
public class LicenceDevice
{
    /// <summary>
    /// Row identity, set to a new Guid when the object is built and separate from the
    /// client-supplied DeviceId string.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The stable per-device id the client writes once to a local file.</summary>
    public string DeviceId { get; set; } = "";

    public string Name { get; set; } = "";
    public string? UserAgent { get; set; }
    public bool IsMobile { get; set; }
    public string? LastUser { get; set; }
    public string? LastIp { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }

    /// <summary>A removed device no longer occupies a seat.</summary>
    public bool Removed { get; set; }
}
