/*
 * Holds one machine's activation state; LicenseService loads it from its store, fills in trial
 * start, last-seen time and machine ID, then saves it after each change.
 */
namespace QSnapCraft.Licensing;

/// <summary>Persisted per-machine activation state. <b>Not</b> the settings file; see <see cref="LicenseStore"/>.</summary>
public sealed class LicenseRecord
{
    public int Schema { get; set; } = 1;
    public string MachineId { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public DateTime? ActivatedUtc { get; set; }
    public DateTime? TrialStartUtc { get; set; }
    /// <summary>
    /// Latest time observed; a clock more than thirty minutes behind it flags a clock anomaly.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    public LicenseRecord Clone() => new()
    {
        Schema = Schema,
        MachineId = MachineId,
        LicenseKey = LicenseKey,
        ActivatedUtc = ActivatedUtc,
        TrialStartUtc = TrialStartUtc,
        LastSeenUtc = LastSeenUtc,
    };
}
