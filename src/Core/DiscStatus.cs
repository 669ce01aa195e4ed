namespace LorbeNex.Core;

/// <summary>
/// The status of a LORVAVEX Mayhem disc image.
/// </summary>
public enum DiscStatus
{
    /// <summary>No disc image was found.</summary>
    Missing,

    /// <summary>The file could not be read or is not a disc image.</summary>
    NotADisc,

    /// <summary>The file is not recognized.</summary>
    UnknownVersion,

    /// <summary>The file is recognized but not yet checked by hash.</summary>
    NeedsHash,

    /// <summary>The file has been verified.</summary>
    Verified
}
