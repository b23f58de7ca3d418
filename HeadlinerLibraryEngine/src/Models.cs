using System;
using System.Text.Json.Serialization;

namespace HeadlinerLibrary.Engine;

/// <summary>
/// Only Song files get a proposed path; every other kind goes under _Other.
/// </summary>
public enum FileKind { Song, Support, Ignored }

/// <summary>How a brand's own folder names should be shaped, set per brand.</summary>
public enum LayoutMode
{
    /// <summary>Pick the shape each brand most resembles, decided across its whole library.</summary>
    Auto     = 0,
    /// <summary>Top-level folder plus brand only.</summary>
    BrandOnly = 1,
    /// <summary>Top-level folder plus brand, containing a range folder.</summary>
    Range    = 2,
    /// <summary>Top-level folder plus brand, containing the disc itself.</summary>
    Disc     = 3,
    /// <summary>Top-level folder plus brand, then range, then disc -- the fullest form.</summary>
    RangeDisc = 4,
    /// <summary>Don't restructure at all -- keep the files where they currently sit.</summary>
    KeepFolders = 5,
}

/// <summary>How an artist's name should appear in the library.</summary>
public enum ArtistStyle
{
    FirstLast   = 0,
    KeepAsFound = 1,
}

/// <summary>
/// Variant is never chosen directly; it is set only when a move had to take an alt name.
/// </summary>
public enum PlanAction { Move, Duplicate, Variant, NeedsReview, Other }
