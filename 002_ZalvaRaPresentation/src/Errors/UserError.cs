namespace ZalvaRa.Presentation.Errors;

/// <summary>Recovery action offered with a user error.</summary>
public enum ErrorActionKind
{
    /// <summary>Leaves the error state with no further effect.</summary>
    Dismiss,

    /// <summary>The same as <see cref="Dismiss"/>, under the name the error panel shows it by.</summary>
    Close = Dismiss,

    /// <summary>Repeats the failed operation.</summary>
    Retry,

    /// <summary>Opens the settings surface.</summary>
    OpenSettings,

    /// <summary>Opens the journal with the failure filter.</summary>
    OpenJournal,

    /// <summary>Offers sending diagnostics to support.</summary>
    ContactSupport,
}

/// <summary>User-readable failure translated from a service-side code.</summary>
/// <param name="Code">Original code for correlation with the report.</param>
/// <param name="Title">Short heading for the error state.</param>
/// <param name="Guidance">Explanation of the recovery path.</param>
/// <param name="Action">Primary recovery action.</param>
/// <param name="TechnicalDetail">Code, exception type, time and field in a technical report.</param>
/// <param name="SecondaryAction">Fallback recovery action shown next to the primary.</param>
public sealed record UserError(
    string Code,
    string Title,
    string Guidance,
    ErrorActionKind Action,
    string TechnicalDetail,
    ErrorActionKind? SecondaryAction = null);
