namespace DalreTia.Core;

/// <summary>
/// Confidence that a running process belongs to a known application.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics; the UI must map them to human labels rather
/// than showing enum names directly to the user.
/// </remarks>
public enum ApplicationMatchConfidence
{
    /// <summary>From the curated catalogue.</summary>
    Curated = 0,

    /// <summary>An exact identity match.</summary>
    Exact = 1,

    /// <summary>A plausible match whose identity could not be verified beyond name/path.</summary>
    Likely = 2
}
