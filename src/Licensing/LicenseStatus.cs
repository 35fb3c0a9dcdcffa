namespace QSnapCraft.Licensing;

/// <summary>
/// Current license state of the running QSnapCraft instance.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Trial is active. The user has not activated and has not
    /// exhausted their free captures.
    /// </summary>
    TrialActive = 0,

    /// <summary>
    /// Trial is exhausted and no activation has been entered.
    /// </summary>
    NotActivated = 1,

    /// <summary>
    /// User has successfully activated and verified their
    /// machine-bound activation key.
    /// </summary>
    Activated = 2,
}
