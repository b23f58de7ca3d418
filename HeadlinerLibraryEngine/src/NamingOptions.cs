/*
 * Init-only naming switches, fixed once the object is built.
 */
namespace HeadlinerLibrary.Engine;

public sealed class NamingOptions
{
    public bool TitleFirst { get; init; }
    public ArtistStyle ArtistStyle { get; init; }
    public bool AddMissingTrack { get; init; }
}
