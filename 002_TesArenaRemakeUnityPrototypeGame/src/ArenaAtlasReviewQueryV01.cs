using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The atlas review filters. An empty string leaves that filter open; Search matches part of an
/// entry's map, location, parent map or source template id, ignoring case.
/// </summary>
public sealed record ArenaAtlasReviewQueryV01(
    string Search,
    string ProvinceId,
    string LocationClass,
    string MapFamily,
    string ValidationDisposition,
    ArenaAtlasReviewExceptionFilterV01 ExceptionFilter);
