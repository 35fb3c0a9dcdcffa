namespace QSnapCraft.Licensing;

/// <summary>
/// Outcome of an activation attempt, kept separate from the UI wording.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>
    /// Explicit values keep each member's number fixed when members move.
    /// </summary>
    Success = 0,
    EmptyKey = 1,
    /// <summary>The input is 32 characters / a plain hex string — the machine-ID look, not key shape.</summary>
    PastingMachineId = 2,
    /// <summary>Right shape, wrong product prefix — it is another product's code.</summary>
    ForeignProduct = 3,
    WrongFormat = 4,
    /// <summary>Right format, but issued for another machine.</summary>
    NotForThisMachine = 5,
}
