using System;
using System.IO;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The source of a main-quest location's arrival intro. The code base names no source record for
/// the intros, so no location resolves (the intro stays closed) and no original lore is read.
/// </summary>
public static class ArenaStoryLocationIntroRuntimeV01
{
    public sealed class Source
    {
        public string SourceName { get; init; } = "";
    }

    public static bool TryResolve(string locationId, out Source source)
    {
        source = null;
        return false;
    }

    public static string ReadOriginalLore(ArenaFileProvider provider, string locationName)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        throw new InvalidDataException("STORY_LOCATION_LORE_SOURCE_UNAVAILABLE:" + locationName);
    }
}
