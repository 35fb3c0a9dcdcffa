namespace QSnapCraft.Licensing;

/// <summary>
/// Outcome of an activation attempt.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>
    /// Explicit values keep each member's number fixed when members move.
    /// </summary>
    Success = 0,
    EmptyKey = 1,
    PastingMachineId = 2,
    ForeignProduct = 3,
    WrongFormat = 4,
    NotForThisMachine = 5,
}
